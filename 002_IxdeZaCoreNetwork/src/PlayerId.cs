/*
 * Wraps a non-empty GUID as a player identifier with value equality, ordering and "D"-format text.
 * The constructor throws on Guid.Empty, so only Invalid or another default instance reports
 * IsValid false.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A non-empty GUID addressing one independent player. It is not a display
    /// name, actor ID, or authorization credential.
    /// </summary>
    public readonly struct PlayerId : IEquatable<PlayerId>, IComparable<PlayerId>
    {
        /// <summary>
        /// Same as default(PlayerId): it holds Guid.Empty and prints as "invalid".
        /// </summary>
        public static readonly PlayerId Invalid = default;

        public PlayerId(Guid value)
        {
            if (value == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(value), "Player IDs must be non-empty GUIDs.");

            Value = value;
        }

        public Guid Value { get; }

        public bool IsValid => Value != Guid.Empty;

        /// <summary>
        /// Follows Guid.CompareTo, which gives a stable total order for sorting with no
        /// creation-time meaning.
        /// </summary>
        public int CompareTo(PlayerId other) => Value.CompareTo(other.Value);

        public bool Equals(PlayerId other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is PlayerId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => !IsValid ? "invalid" : Value.ToString("D");

        public static bool operator ==(PlayerId left, PlayerId right) => left.Equals(right);

        public static bool operator !=(PlayerId left, PlayerId right) => !left.Equals(right);
    }
}
