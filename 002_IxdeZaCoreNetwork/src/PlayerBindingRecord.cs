/*
 * Defines three binding lifecycle stages, plus an immutable record that joins a verified principal
 * to an actor reservation reference in one of those stages. The constructor rejects an invalid
 * principal, an invalid reference, or a lifecycle number outside 1 to 3. A default record bypasses
 * those checks and holds lifecycle zero.
 */
using System;

namespace IxdeZa.Core.Network
{
    public enum PlayerBindingLifecycle : byte
    {
        Pending = 1,
        Active = 2,
        Tombstoned = 3,
        // Other names that callers use for the same lifecycle stages.
        Reserved = Pending,
        PendingOwnerState = Pending,
        Retired = Tombstoned
    }

    /// <summary>
    /// One verifier-principal directory record. The principal and the actor
    /// reservation reference are both required to be valid in every lifecycle.
    /// </summary>
    public readonly struct PlayerBindingRecord : IEquatable<PlayerBindingRecord>
    {
        public PlayerBindingRecord(
            VerifiedPrincipal principal,
            ActorReservationReference reference,
            PlayerBindingLifecycle lifecycle)
        {
            if (!principal.IsValid)
                throw new ArgumentException("A verified principal is required.", nameof(principal));
            if (!reference.IsValid)
                throw new ArgumentException("A valid reservation reference is required.", nameof(reference));
            // Casts such as (PlayerBindingLifecycle)0 or (PlayerBindingLifecycle)4 throw here. The
            // aliases pass because they share the values 1 and 3.
            if (!IsDefinedLifecycle(lifecycle))
                throw new ArgumentOutOfRangeException(nameof(lifecycle));

            Principal = principal;
            Reference = reference;
            Lifecycle = lifecycle;
        }

        public VerifiedPrincipal Principal { get; }

        public ActorReservationReference Reference { get; }

        public PlayerBindingLifecycle Lifecycle { get; }

        public bool Equals(PlayerBindingRecord other) =>
            Principal == other.Principal &&
            Reference == other.Reference &&
            Lifecycle == other.Lifecycle;

        public override bool Equals(object obj) =>
            obj is PlayerBindingRecord other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Principal.GetHashCode();
                hash = hash * 397 ^ Reference.GetHashCode();
                // The lifecycle enters the hash as its byte value, which is 1 to 3 for any
                // constructed record.
                return hash * 397 ^ (byte)Lifecycle;
            }
        }

        public static bool operator ==(PlayerBindingRecord left, PlayerBindingRecord right) =>
            left.Equals(right);

        public static bool operator !=(PlayerBindingRecord left, PlayerBindingRecord right) =>
            !left.Equals(right);

        /// <summary>
        /// Reserved, PendingOwnerState and Retired are equal to Pending or Tombstoned, so they are
        /// accepted without being listed.
        /// </summary>
        public static bool IsDefinedLifecycle(PlayerBindingLifecycle lifecycle) =>
            lifecycle == PlayerBindingLifecycle.Pending ||
            lifecycle == PlayerBindingLifecycle.Active ||
            lifecycle == PlayerBindingLifecycle.Tombstoned;
    }
}
