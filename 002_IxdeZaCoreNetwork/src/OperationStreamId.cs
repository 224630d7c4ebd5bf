/*
 * Wraps a non-empty GUID as a stream identifier that can be compared, ordered and printed. The
 * constructor throws on Guid.Empty, so only Invalid or another default instance holds an empty
 * value.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A non-empty random correlation stream for local supervision requests.
    /// It is deliberately independent of a world or account identifier.
    /// </summary>
    public readonly struct OperationStreamId : IEquatable<OperationStreamId>,
        IComparable<OperationStreamId>
    {
        public static readonly OperationStreamId Invalid = default;

        public OperationStreamId(Guid value)
        {
            if (value == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(value), "Operation stream IDs must be non-empty GUIDs.");

            Value = value;
        }

        public Guid Value { get; }

        public bool IsValid => Value != Guid.Empty;

        /// <summary>
        /// Ordering is delegated to Guid.CompareTo. It gives a stable total order for sorting but
        /// carries no meaning about when a stream was created.
        /// </summary>
        public int CompareTo(OperationStreamId other) => Value.CompareTo(other.Value);

        public bool Equals(OperationStreamId other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is OperationStreamId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// An invalid value prints as "invalid" rather than as all-zero GUID text.
        /// </summary>
        public override string ToString() => !IsValid ? "invalid" : Value.ToString("D");

        public static bool operator ==(OperationStreamId left, OperationStreamId right) =>
            left.Equals(right);

        public static bool operator !=(OperationStreamId left, OperationStreamId right) =>
            !left.Equals(right);
    }
}
