/*
 * Value types carrying projectile data. A target pairs a valid actor with a finite position and a
 * revision. An impact ties a projectile effect to its target, its impact position and a server
 * tick under a sequence number. A pose holds an effect's position, direction, speed and end.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The constructor rejects an invalid actor or non-finite position;
    /// default(IxdeZaAbilityProjectileTarget) skips both checks.
    /// </summary>
    public readonly struct IxdeZaAbilityProjectileTarget
    {
        public IxdeZaAbilityProjectileTarget(EntityId actor, Vector3 position, uint revision)
        {
            if (!actor.IsValid) throw new ArgumentException("Projectile target actor must be valid.", nameof(actor));
            if (!IsFinite(position)) throw new ArgumentException("Projectile target position must be finite.", nameof(position));
            Actor = actor; Position = position; Revision = revision;
        }
        public EntityId Actor { get; }
        public Vector3 Position { get; }
        public uint Revision { get; }
        /// <summary>
        /// Each component must be neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Impacts are ordered by their sequence number and tick; the target field may be a default
    /// target that skipped validation.
    /// </summary>
    public readonly struct IxdeZaAbilityProjectileImpact
    {
        public IxdeZaAbilityProjectileImpact(ulong sequence, AbilityEffectRuntimeEvent projectile, IxdeZaAbilityProjectileTarget target,
            Vector3 position, ulong serverTick)
        {
            Sequence = sequence;
            // The projectile effect is the only impact field checked; a null effect throws, while
            // the position and tick are stored as given.
            Projectile = projectile ?? throw new ArgumentNullException(nameof(projectile));
            Target = target;
            Position = position;
            ServerTick = serverTick;
        }
        public ulong Sequence { get; }
        public AbilityEffectRuntimeEvent Projectile { get; }
        public IxdeZaAbilityProjectileTarget Target { get; }
        public Vector3 Position { get; }
        public ulong ServerTick { get; }
    }

    public readonly struct IxdeZaAbilityProjectilePose
    {
        public IxdeZaAbilityProjectilePose(AbilityEffectRuntimeEvent effect, Vector3 position, Vector3 direction,
            float speed, IxdeZaAbilityProjectileEnd end)
        {
            Effect = effect;  Position = position;  Direction = direction;
            Speed = speed;  End = end;
        }
        public AbilityEffectRuntimeEvent Effect { get; }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public float Speed { get; }
        public IxdeZaAbilityProjectileEnd End { get; }
    }
}
