/*
 * Gates formula execution and voxel edits for actors inside dungeon instances. IsAllowed and
 * IsLegalTarget are stateless checks, one rejecting terrain effects unless the constructor flag
 * permits them and the other keeping targets in the caster's instance. Voxel edits depend on
 * shared per-instance state: RegisterAuthoredBounds must add boxes for an instance before
 * CanModifyVoxel can return true there. The static IsLoadoutChangeAllowed reads only the lifecycle
 * value and combat flag it is given.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;



namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Dungeon-scoped formula and authoring policy. Denies voxel/world targeting,
    /// validates instance-local authored geometry, and enforces lifecycle gating
    /// for loadout changes. Used as an opt-in IFormulaDomainPolicy override for
    /// DungeonInstance actors to contain V1 dungeon design to non-voxel content.
    /// </summary>
    public sealed class DungeonFormulaPolicy : IFormulaDomainPolicy
    {
        private readonly bool _allowVoxelTargeting;
        /// <summary>
        /// Boxes per instance in registration order; entries are only ever added, and
        /// CanModifyVoxel uses the first box containing a point.
        /// </summary>
        private readonly Dictionary<DungeonInstanceId, List<DungeonAabb>> _authoredBounds = new Dictionary<DungeonInstanceId, List<DungeonAabb>>();

        public DungeonFormulaPolicy(bool allowVoxelTargeting = false)
        {
            _allowVoxelTargeting = allowVoxelTargeting;
        }

        public bool AllowVoxelTargeting => _allowVoxelTargeting;

        /// <summary>
        /// The payload is not consulted; every opcode other than TerrainEffect is allowed.
        /// </summary>
        public bool IsAllowed(FormulaOpcode opcode, ContentHandle payload)
        {
            // Dungeon denies voxel/world targeting opcodes unless explicitly allowed.
            if (opcode == FormulaOpcode.TerrainEffect && !_allowVoxelTargeting)
            {
                return false;
            }

            return true;
        }

        public bool IsLegalTarget(
            DungeonInstanceId casterInstance, EntityId caster,
            DungeonInstanceId targetInstance, EntityId target)
        {
            if (!caster.IsValid || !target.IsValid)
            {
                return false;
            }

            // Dungeon targeting is instance-local. Caster and target must share the same
            // valid DungeonInstanceId. Cross-instance (including global world) targeting
            // is denied.
            if (casterInstance.IsValid)
            {
                // Example: caster and target both in instance 5 is legal; caster in 5 and target
                // in 6 or outside any instance is not. When the caster's instance is invalid, only
                // a target with an invalid instance passes.
                return targetInstance == casterInstance;
            }

            // Caster is not in a dungeon instance; only targets outside any instance are legal.
            return !targetInstance.IsValid;
        }

        public void RegisterAuthoredBounds(DungeonInstanceId instanceId, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
        {
            if (!instanceId.IsValid)
            {
                throw new ArgumentException("InstanceId must be valid.", nameof(instanceId));
            }

            // The first registration for an instance creates its list; later calls append, so
            // overlapping boxes are accepted.
            if (!_authoredBounds.TryGetValue(instanceId, out var bounds))
            {
                bounds = new List<DungeonAabb>();
                _authoredBounds[instanceId] = bounds;
            }

            bounds.Add(new DungeonAabb(minX, minY, minZ, maxX, maxY, maxZ));
        }

        public bool CanModifyVoxel(DungeonInstanceId instanceId, int x, int y, int z, bool isAuthoring = false)
        {
            if (!instanceId.IsValid || !_authoredBounds.TryGetValue(instanceId, out var bounds))
            {
                return false;
            }

            // Only the first registered box containing the point decides, so a point on that box's
            // hull is denied in gameplay even if a later box holds it in its interior.
            for (var i = 0; i < bounds.Count; i++)
            {
                var box = bounds[i];
                if (box.Contains(x, y, z))
                {
                    // Authoring can edit the hull (perimeter). Gameplay is restricted to
                    // the interior region (preventing destructible walls / trapdoors).
                    if (isAuthoring)
                    {
                        return true;
                    }

                    // Example: for box (0,0,0)-(10,10,10), point (5,5,5) is editable in gameplay
                    // but (0,5,5) is not. A box one or two cells thick on any axis has no
                    // interior, so gameplay can edit none of it.
                    return !box.IsPerimeter(x, y, z);
                }
            }

            return false;
        }

        public static bool IsLoadoutChangeAllowed(DungeonLifecycle lifecycle, bool inCombat)
        {
            // Combat blocks changes in every lifecycle state.
            if (inCombat)
            {
                return false;
            }

            switch (lifecycle)
            {
                case DungeonLifecycle.Forming:
                case DungeonLifecycle.Exploring:
                case DungeonLifecycle.Extracted:
                    return true;

                case DungeonLifecycle.Boss:
                case DungeonLifecycle.Collapsing:
                case DungeonLifecycle.Failed:
                case DungeonLifecycle.Cleanup:
                // Any lifecycle value not listed falls through to default and is denied.
                default:
                    return false;
            }
        }

        private readonly struct DungeonAabb
        {
            public DungeonAabb(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
            {
                // Swapped corners are reordered, so (10,0,0)-(0,5,5) yields min (0,0,0) and max
                // (10,5,5).
                MinX = Math.Min(minX, maxX);
                MinY = Math.Min(minY, maxY);
                MinZ = Math.Min(minZ, maxZ);
                MaxX = Math.Max(minX, maxX);
                MaxY = Math.Max(minY, maxY);
                MaxZ = Math.Max(minZ, maxZ);
            }

            public int MinX { get; }
            public int MinY { get; }
            public int MinZ { get; }
            public int MaxX { get; }
            public int MaxY { get; }
            public int MaxZ { get; }

            public bool Contains(int x, int y, int z)
            {
                return x >= MinX && x <= MaxX &&
                       y >= MinY && y <= MaxY &&
                       z >= MinZ && z <= MaxZ;
            }

            /// <summary>
            /// Assumes the point is already inside; a point on any face, edge or corner counts as
            /// perimeter.
            /// </summary>
            public bool IsPerimeter(int x, int y, int z)
            {
                return x == MinX || x == MaxX ||
                       y == MinY || y == MaxY ||
                       z == MinZ || z == MaxZ;
            }
        }
    }
}
