/*
 * Wraps a non-empty GUID as a reservation identifier with value equality, ordering and "D"-format
 * text. The constructor throws on Guid.Empty, so only Invalid or another default instance reports
 * IsValid false.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A non-empty GUID addressing one bounded world-entry reservation.
    /// The value is never an account, session, entity, or capability.
    /// </summary>
    public readonly struct ReservationId : IEquatable<ReservationId>,
        IComparable<ReservationId>
    {
        /// <summary>
        /// Same as default(ReservationId): it holds Guid.Empty and prints as "invalid".
        /// </summary>
        public static readonly ReservationId Invalid = default;

        public ReservationId(Guid value)
        {
            if (value == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(value), "Reservation IDs must be non-empty GUIDs.");

            Value = value;
        }

        public Guid Value { get; }

        public bool IsValid => Value != Guid.Empty;

        /// <summary>
        /// Follows Guid.CompareTo, which gives a stable total order for sorting with no
        /// creation-time meaning.
        /// </summary>
        public int CompareTo(ReservationId other) => Value.CompareTo(other.Value);

        public bool Equals(ReservationId other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is ReservationId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => !IsValid ? "invalid" : Value.ToString("D");

        public static bool operator ==(ReservationId left, ReservationId right) =>
            left.Equals(right);

        public static bool operator !=(ReservationId left, ReservationId right) =>
            !left.Equals(right);
    }
}
