/*
 * Holds one world's player-to-actor reservation records together with a schema version and a
 * generation. All validation happens in the constructor, and the records are exposed read-only.
 * The constructor walks the input once. It enforces a count limit, the same world for every
 * record, strictly increasing actor order, and uniqueness of players, actors and reservations,
 * then keeps a private array copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Save section that binds player reservations to runtime actors.
    /// </summary>
    public sealed class WorldActorBindings
    {
        public const ushort CurrentSchemaVersion = 1;

        /// <summary>
        /// Wraps an array copied from the input, so later changes to the caller's sequence do not
        /// reach this object.
        /// </summary>
        private readonly ReadOnlyCollection<ActorReservationReference> _bindings;

        public WorldActorBindings(
            ushort schemaVersion,
            WorldId worldId,
            ulong generation,
            IEnumerable<ActorReservationReference> bindings)
        {
            // A schema version of zero and a generation of zero are both refused.
            if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (!worldId.IsValid) throw new ArgumentException("A valid world ID is required.", nameof(worldId));
            if (generation == 0) throw new ArgumentOutOfRangeException(nameof(generation));
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));

            var values = new List<ActorReservationReference>();
            var players = new HashSet<PlayerId>();
            var actors = new HashSet<EntityId>();
            var reservations = new HashSet<ReservationId>();
            EntityId previousActor = default(EntityId);

            foreach (var binding in bindings)
            {
                // The count is checked before adding, so at most 4096 bindings are accepted and
                // the 4097th throws.
                if (values.Count == 4096)
                    throw new ArgumentOutOfRangeException(nameof(bindings), "The bindings exceed the record limit.");
                if (!binding.IsValid)
                    throw new ArgumentException("Every actor binding must be complete.", nameof(bindings));
                if (binding.WorldId != worldId)
                    throw new ArgumentException("Every actor binding must belong to the bindings world.", nameof(bindings));
                // No order check is made while previousActor reports invalid, as its default does
                // on the first pass. After that, each actor ID must compare greater than the one
                // before, which keeps the list sorted by actor.
                if (previousActor.IsValid && binding.ActorId.CompareTo(previousActor) <= 0)
                    throw new ArgumentException("Actor bindings must be in strictly increasing actor order.", nameof(bindings));
                if (!players.Add(binding.PlayerId))
                    throw new ArgumentException("A player appears more than once in the actor bindings.", nameof(bindings));
                if (!actors.Add(binding.ActorId))
                    throw new ArgumentException("An actor appears more than once in the actor bindings.", nameof(bindings));
                if (!reservations.Add(binding.ReservationId))
                    throw new ArgumentException("A reservation appears more than once in the actor bindings.", nameof(bindings));

                values.Add(binding);
                previousActor = binding.ActorId;
            }

            // Properties are assigned only after every binding has passed its checks.
            SchemaVersion = schemaVersion;
            WorldId = worldId;
            Generation = generation;
            _bindings = Array.AsReadOnly(values.ToArray());
        }

        public ushort SchemaVersion { get; }
        public WorldId WorldId { get; }
        public ulong Generation { get; }
        public IReadOnlyList<ActorReservationReference> Bindings { get { return _bindings; } }
    }
}
