/*
 * Wraps another ability world query so that entity targeting first passes a dungeon-instance check
 * and only then reaches the inner query. Line-of-sight and voxel resolution go straight to the
 * inner query unchanged. The lookup delegate maps each actor to its instance, and the policy
 * decides from both instances and both actors whether the pair may interact.
 */
using System;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// A decorator over <see cref="IAbilityWorldQuery"/> that checks dungeon instance boundaries before deferring entity targeting to the inner query.
    /// </summary>
    public sealed class DungeonFormulaWorldQuery : IAbilityWorldQuery
    {
        private readonly IAbilityWorldQuery _innerQuery;
        /// <summary>
        /// Called twice per targeting check, once for the source actor and once for the target
        /// actor.
        /// </summary>
        private readonly Func<IxdeZa.Core.Kernel.EntityId, DungeonInstanceId> _instanceLookup;
        private readonly DungeonFormulaPolicy _policy;

        public DungeonFormulaWorldQuery(
            IAbilityWorldQuery innerQuery,
            Func<IxdeZa.Core.Kernel.EntityId, DungeonInstanceId> instanceLookup,
            DungeonFormulaPolicy? policy = null)
        {
            _innerQuery = innerQuery ?? throw new ArgumentNullException(nameof(innerQuery));
            _instanceLookup = instanceLookup ?? throw new ArgumentNullException(nameof(instanceLookup));
            // A null policy falls back to one built with false, so _policy is never null after
            // construction.
            _policy = policy ?? new DungeonFormulaPolicy(false);
        }

        public bool IsLegalEntityTarget(
            IxdeZa.Core.Kernel.EntityId sourceActor,
            IxdeZa.Core.Kernel.EntityId targetActor,
            IxdeZa.Core.Kernel.ContentHandle ability)
        {
            // First, verify dungeon boundaries
            DungeonInstanceId sourceInstance = _instanceLookup(sourceActor);
            DungeonInstanceId targetInstance = _instanceLookup(targetActor);

            // A policy denial short-circuits, so the inner query is not called for a pair the
            // policy rejects.
            if (!_policy.IsLegalTarget(sourceInstance, sourceActor, targetInstance, targetActor))
            {
                return false; // Denied due to instance boundaries
            }

            // Then, defer to the inner query
            return _innerQuery.IsLegalEntityTarget(sourceActor, targetActor, ability);
        }

        public bool HasLineOfSight(
            IxdeZa.Core.Kernel.EntityId sourceActor,
            AbilityVector origin,
            AbilityTarget target,
            AbilityVector resolvedPosition)
        {
            // No instance check is applied here; line of sight is decided by the inner query
            // alone.
            return _innerQuery.HasLineOfSight(sourceActor, origin, target, resolvedPosition);
        }

        public bool TryResolveVoxel(
            IxdeZa.Core.Kernel.VoxelAddress voxel,
            out AbilityVector position,
            out uint revision)
        {
            return _innerQuery.TryResolveVoxel(voxel, out position, out revision);
        }
    }
}
