/*
 * Keeps a separate voxel edit table for each valid dungeon instance id, keyed by voxel address, so
 * edits written under one id are never visible under another. Writes create an instance's table on
 * first use. Reads and counts treat unknown or invalid ids as empty, and release or clear drops
 * tables so later writes start fresh.
 */
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Holds voxel edits for each dungeon instance, separately from the Overworld.
    /// `OverworldRevision` returns this adapter's own isolated counter.
    ///
    /// IMPORTANT: dungeons are NEVER mirrored into the Overworld. Distinct
    /// DungeonInstanceIds with identical buildsets, positions, and policy
    /// get disjoint edit sets by construction.
    /// </summary>
    public sealed class DungeonVoxelInstanceAdapter
    {
        /// <summary>
        /// Inner tables exist only after a successful write, so HasInstance stays false for an id
        /// that has only been read or counted.
        /// </summary>
        private readonly Dictionary<DungeonInstanceId, Dictionary<VoxelAddress, ContentHandle>> _instances = new Dictionary<DungeonInstanceId, Dictionary<VoxelAddress, ContentHandle>>();
        /// <summary>
        /// Starts at 1, and nothing in this class changes it, so OverworldRevision reads 1 here.
        /// </summary>
        private ulong _overworldRevision = 1UL;

        public ulong OverworldRevision => _overworldRevision;

        public bool TrySetVoxel(DungeonInstanceId instanceId, VoxelAddress address, ContentHandle voxel)
        {
            if (!instanceId.IsValid) return false;
            if (!_instances.TryGetValue(instanceId, out Dictionary<VoxelAddress, ContentHandle> edits))
            {
                edits = new Dictionary<VoxelAddress, ContentHandle>();
                _instances[instanceId] = edits;
            }
            // Writing the same address twice keeps only the latest handle, and the edit count does
            // not grow.
            edits[address] = voxel;
            return true;
        }

        public bool TryGetVoxel(DungeonInstanceId instanceId, VoxelAddress address, out ContentHandle voxel)
        {
            if (!instanceId.IsValid || !_instances.TryGetValue(instanceId, out Dictionary<VoxelAddress, ContentHandle> edits))
            {
                voxel = default;
                return false;
            }
            return edits.TryGetValue(address, out voxel);
        }

        public bool HasInstance(DungeonInstanceId instanceId)
            => instanceId.IsValid && _instances.ContainsKey(instanceId);

        public int GetEditCount(DungeonInstanceId instanceId)
        {
            return instanceId.IsValid && _instances.TryGetValue(instanceId, out Dictionary<VoxelAddress, ContentHandle> edits)
                ? edits.Count
                : 0;
        }

        /// <summary>Drops one instance's edits.</summary>
        public bool ReleaseInstance(DungeonInstanceId instanceId)
        {
            if (!instanceId.IsValid)
            {
                return false;
            }

            // Returns false for an id with no table; after a true return, the next TrySetVoxel for
            // that id starts from an empty table.
            return _instances.Remove(instanceId);
        }

        public void ClearAll()
        {
            _instances.Clear();
        }
    }
}
