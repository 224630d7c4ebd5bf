/*
 * Wraps another ability world query and adds one rule: Healing Light may target only a different
 * actor when caster and target are both in a session-local set of friendly players and the
 * target's health, read from the bound authority, is above the health stat's minimum. Line of
 * sight and voxel lookups pass straight to the wrapped query, which defaults to a permissive one.
 * Until BindAuthority is called every Healing Light target is refused; it accepts the same
 * authority again but not a different one.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Ability-only environment. The launch party is a session-local allow
    /// list installed at explicit actor bindings; content enables friendly-fire
    /// legality without storing this non-permanent relationship statelessly.
    /// </summary>
    public sealed class IsekaiAbilityWorldQuery : IAbilityWorldQuery
    {
        private readonly IAbilityWorldQuery _environment;
        private readonly ContentHandle _healingLight;
        private readonly ContentHandle _health;
        /// <summary>
        /// Health threshold a Healing Light target must exceed, read once from the health stat's
        /// definition.
        /// </summary>
        private readonly int _minimumHealth;
        private AbilityAuthority _authority;
        private readonly HashSet<EntityId> _friendlyPlayers = new HashSet<EntityId>();

        public IsekaiAbilityWorldQuery(
            ActiveWorldPackSet packSet, IAbilityWorldQuery environment = null)
        {
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));
            // Without an environment the base checks pass through the permissive query, leaving
            // only the Healing Light rule.
            _environment = environment ?? PermissiveAbilityWorldQuery.Instance;
            _healingLight = packSet.Content.Resolve(BuiltInWorldPackIds.HealingLightAbility);
            _health = packSet.Content.Resolve(BuiltInWorldPackIds.Health);
            _minimumHealth = packSet.GetStat(BuiltInWorldPackIds.Health).Minimum;
        }

        public int FriendlyPlayerCount => _friendlyPlayers.Count;

        public void BindAuthority(AbilityAuthority authority)
        {
            // Rebinding the same authority is allowed and a different one throws; null throws
            // after this check.
            if (_authority != null && !ReferenceEquals(_authority, authority))
                throw new InvalidOperationException("The Isekai ability query is already bound.");
            _authority = authority
                ?? throw new ArgumentNullException(nameof(authority));
        }

        public bool RegisterFriendlyPlayer(EntityId actor)
        {
            if (!actor.IsValid)
                throw new ArgumentException(
                    "Friendly player actor must be valid.", nameof(actor));
            // False when the actor was already registered.
            return _friendlyPlayers.Add(actor);
        }

        /// <summary>
        /// An invalid actor returns false here instead of throwing.
        /// </summary>
        public bool UnregisterFriendlyPlayer(EntityId actor) =>
            actor.IsValid && _friendlyPlayers.Remove(actor);

        public bool IsLegalEntityTarget(
            EntityId sourceActor, EntityId targetActor, ContentHandle ability)
        {
            if (!_environment.IsLegalEntityTarget(sourceActor, targetActor, ability))
                return false;
            // Every other ability keeps the environment's verdict.
            if (ability != _healingLight) return true;
            // Healing Light: no self-target, both actors must be friendly players, and the target
            // must be known to the bound authority with a health resource; any failure refuses it.
            if (sourceActor == targetActor || !_friendlyPlayers.Contains(sourceActor)
                || !_friendlyPlayers.Contains(targetActor) || _authority == null
                || !_authority.TryGetActor(targetActor, out AbilityActorRuntimeSnapshot target)
                || !target.TryGetResource(_health, out int health))
                return false;
            // Example: with minimum 0, a target at 0 health is refused and one at 1 is accepted.
            return health > _minimumHealth;
        }

        public bool HasLineOfSight(
            EntityId sourceActor, AbilityVector origin,
            AbilityTarget target, AbilityVector resolvedPosition)
        {
            return _environment.HasLineOfSight(
                sourceActor, origin, target, resolvedPosition);
        }

        public bool TryResolveVoxel(
            VoxelAddress voxel, out AbilityVector position, out uint revision)
        {
            return _environment.TryResolveVoxel(voxel, out position, out revision);
        }
    }
}
