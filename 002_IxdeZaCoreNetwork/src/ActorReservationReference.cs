/*
 * Holds one immutable reference that ties a world, a player, an actor entity ID and a reservation
 * ID to the nonzero revision that created the claim. The constructor rejects any invalid part, and
 * IsValid re-checks the same five conditions, so a default instance reports false. Equality
 * compares all five fields. Two references that differ only in CreationRevision are therefore
 * distinct keys.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A durable pointer to one externally reserved actor entity. The
    /// referenced entity is a world-owned reservation, never a home
    /// authentication view, chunk, script object, node, item, or credential.
    /// </summary>
    public readonly struct ActorReservationReference : IEquatable<ActorReservationReference>
    {
        public ActorReservationReference(
            WorldId worldId,
            PlayerId playerId,
            EntityId actorId,
            ReservationId reservationId,
            ulong creationRevision)
        {
            // Each check throws before any property is assigned, so a failed construction never
            // yields a partly filled value. When several arguments are bad, the first one in
            // parameter order is reported.
            if (!worldId.IsValid)
                throw new ArgumentException("A valid world ID is required.", nameof(worldId));
            if (!playerId.IsValid)
                throw new ArgumentException("A valid player ID is required.", nameof(playerId));
            if (!actorId.IsValid)
                throw new ArgumentException("A valid externally reserved actor ID is required.", nameof(actorId));
            if (!reservationId.IsValid)
                throw new ArgumentException("A valid reservation ID is required.", nameof(reservationId));
            // Zero is the unset revision, which is what a default instance holds.
            if (creationRevision == 0UL)
                throw new ArgumentOutOfRangeException(nameof(creationRevision));

            WorldId = worldId;
            PlayerId = playerId;
            ActorId = actorId;
            ReservationId = reservationId;
            CreationRevision = creationRevision;
        }

        public WorldId WorldId { get; }

        public PlayerId PlayerId { get; }

        public EntityId ActorId { get; }

        public ReservationId ReservationId { get; }

        /// <summary>
        /// The per-world monotonic ownership/accounting revision that created
        /// this durable claim. It has no cross-world ordering meaning.
        /// </summary>
        public ulong CreationRevision { get; }

        /// <summary>
        /// The constructor enforces the same five rules, so only an instance that bypassed it, such
        /// as a default one, can fail this.
        /// </summary>
        public bool IsValid =>
            WorldId.IsValid &&
            PlayerId.IsValid &&
            ActorId.IsValid &&
            ReservationId.IsValid &&
            CreationRevision != 0UL;

        public bool Equals(ActorReservationReference other) =>
            WorldId == other.WorldId &&
            PlayerId == other.PlayerId &&
            ActorId == other.ActorId &&
            ReservationId == other.ReservationId &&
            CreationRevision == other.CreationRevision;

        public override bool Equals(object obj) =>
            obj is ActorReservationReference other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Each step is (hash * 397) ^ next, because * binds tighter than ^. The unchecked
                // block lets the multiplication wrap instead of throwing in a checked build.
                int hash = WorldId.GetHashCode();
                hash = hash * 397 ^ PlayerId.GetHashCode();
                hash = hash * 397 ^ ActorId.GetHashCode();
                hash = hash * 397 ^ ReservationId.GetHashCode();
                return hash * 397 ^ CreationRevision.GetHashCode();
            }
        }

        public static bool operator ==(ActorReservationReference left, ActorReservationReference right) =>
            left.Equals(right);

        public static bool operator !=(ActorReservationReference left, ActorReservationReference right) =>
            !left.Equals(right);
    }
}
