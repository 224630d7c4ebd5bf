/*
 * Wraps a non-empty GUID as a world identifier with value equality, ordering and "D"-format text.
 * The constructor throws on Guid.Empty, so only Invalid or another default instance reports
 * IsValid false.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A non-empty GUID addressing one isolated world instance. It is not a
    /// hosting target, credential, database connection, or geometry bounds.
    /// </summary>
    public readonly struct WorldId : IEquatable<WorldId>, IComparable<WorldId>
    {
        /// <summary>
        /// Same as default(WorldId): it holds Guid.Empty and prints as "invalid".
        /// </summary>
        public static readonly WorldId Invalid = default;

        public WorldId(Guid value)
        {
            if (value == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(value), "World IDs must be non-empty GUIDs.");

            Value = value;
        }

        public Guid Value { get; }

        public bool IsValid => Value != Guid.Empty;

        /// <summary>
        /// Follows Guid.CompareTo, which gives a stable total order for sorting with no
        /// creation-time meaning.
        /// </summary>
        public int CompareTo(WorldId other) => Value.CompareTo(other.Value);

        public bool Equals(WorldId other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is WorldId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => !IsValid ? "invalid" : Value.ToString("D");

        public static bool operator ==(WorldId left, WorldId right) => left.Equals(right);

        public static bool operator !=(WorldId left, WorldId right) => !left.Equals(right);
    }
}
