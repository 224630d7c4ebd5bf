/*
 * Wraps a general environment melee query with the pack's combat rules. Building one requires the
 * active root pack to be Isekai with a combat profile. A target is legal only if the environment
 * allows it, the profile targets hostiles only, and the target is a known hostile creature of one
 * of four types. Line of sight is left entirely to the environment query.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Adds the Isekai pack's engagement rules to generic environmental targeting.
    /// </summary>
    public sealed class IsekaiMeleeWorldQuery : IMeleeWorldQuery
    {
        private readonly ActiveWorldPackSet _packSet;
        private readonly CreatureInteractionAuthority _creatures;
        private readonly IMeleeWorldQuery _environment;

        public IsekaiMeleeWorldQuery(
            ActiveWorldPackSet packSet,
            CreatureInteractionAuthority creatures,
            IMeleeWorldQuery environment)
        {
            _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
            _creatures = creatures ?? throw new ArgumentNullException(nameof(creatures));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            if (_packSet.RootManifest.Id != BuiltInWorldPackIds.Isekai ||
                _packSet.CombatProfile == null)
            {
                throw new ArgumentException(
                    "Isekai melee targeting requires the active Isekai combat profile.",
                    nameof(packSet));
            }
        }

        /// <summary>
        /// Every condition must hold: the environment allows the target, the policy is
        /// HostilesOnly, the creature is known to the authority and is still hostile. A forest
        /// sprite is never on the list, so it cannot be struck even while hostile.
        /// </summary>
        public bool IsLegalTarget(EntityId actor, EntityId target)
        {
            if (!_environment.IsLegalTarget(actor, target) ||
                _packSet.CombatProfile.Definition.Targets != CombatTargetPolicy.HostilesOnly ||
                !_creatures.TryGetSnapshot(target, out var creature) ||
                creature.Resolution != CreatureInteractionResolution.Hostile)
            {
                return false;
            }
            return creature.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature ||
                creature.CreatureKey == BuiltInWorldPackIds.GoblinScoutCreature ||
                creature.CreatureKey == BuiltInWorldPackIds.RuinGolemCreature ||
                creature.CreatureKey == BuiltInWorldPackIds.ShadowChimeraCreature;
        }

        /// <summary>
        /// This pack adds no sight rules of its own.
        /// </summary>
        public bool HasLineOfSight(
            EntityId actor, AbilityVector origin, EntityId target, AbilityVector targetPosition)
        {
            return _environment.HasLineOfSight(actor, origin, target, targetPosition);
        }
    }
}
