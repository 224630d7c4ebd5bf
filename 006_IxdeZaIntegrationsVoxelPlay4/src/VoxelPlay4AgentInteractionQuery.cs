/*
 * Answers two spatial questions about a voxel addressed by chunk and local index in a Voxel Play
 * environment: where its centre lies, and whether it can be seen from a point. Both find the chunk
 * from the address's chunk coordinates and refuse a missing or unpopulated chunk, an out-of-range
 * index or an empty voxel. CanSee then raycasts toward the target, stepping past non-solid voxels
 * until it reaches the target or something blocks it.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4AgentInteractionQuery
    {
        private readonly VoxelPlayEnvironment _environment;
        public VoxelPlay4AgentInteractionQuery(VoxelPlayEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }
        public bool TryGetCenter(VoxelAddress address, out AbilityVector center)
        {
            center = default;
            // Chunk coordinates are scaled by 16 to give a world position inside that chunk.
            VoxelChunk chunk = _environment.GetChunk(new Vector3d(address.Chunk.X * 16.0, address.Chunk.Y * 16.0, address.Chunk.Z * 16.0), false);
            if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length || !chunk.voxels[address.LocalIndex].hasContent) return false;
            Vector3d p = _environment.GetVoxelPosition(chunk, address.LocalIndex);
            center = new AbilityVector(p.x, p.y, p.z);
            return true;
        }
        public bool CanSee(AbilityVector origin, VoxelAddress address)
        {
            if (!origin.IsFinite) return false;
            VoxelChunk chunk = _environment.GetChunk(new Vector3d(address.Chunk.X * 16.0, address.Chunk.Y * 16.0, address.Chunk.Z * 16.0), false);
            if (chunk == null || !chunk.isPopulated || address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length || !chunk.voxels[address.LocalIndex].hasContent) return false;
            Vector3 o = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
            Vector3 toTarget = (Vector3)_environment.GetVoxelPosition(chunk, address.LocalIndex) - o;
            // A target within 0.01 units of the origin does not count as seen.
            if (toTarget.sqrMagnitude < 0.0001f) return false;

            Vector3 currentPos = o;
            Vector3 dir = toTarget.normalized;
            // The extra 0.1 lets the final cast run slightly beyond the target's centre.
            float maxDist = toTarget.magnitude + 0.1f;
            float traveled = 0f;
            while (traveled < maxDist)
            {
                float dist = maxDist - traveled;
                if (!_environment.RayCast((Vector3d)currentPos, dir, out VoxelHitInfo hit, dist, traceDistance: 0,
                    blockMask: ColliderTypes.BoxCollider, layerMask: -1,
                    ignoreInvisibleVoxels: false, ignoreTransparentVoxels: false, ignoreWater: IgnoreWaterOption.Ignore))
                    return false;
                // Reaching the target voxel itself means line of sight.
                if (hit.chunk == chunk && hit.voxelIndex == address.LocalIndex) return true;

                // startDef belongs to the target voxel and endDef to the voxel hit. Names are
                // matched by substring, so a bark target blocked by leaves, or the reverse, counts
                // as visible.
                VoxelDefinition startDef = _environment.GetVoxelDefinition(chunk.voxels[address.LocalIndex].typeIndex);
                VoxelDefinition endDef = _environment.GetVoxelDefinition(hit.voxel.typeIndex);
                if (startDef != null && endDef != null)
                {
                    string startN = startDef.name;
                    string endN = endDef.name;
                    bool startBark = startN == "VoxelTree1Bark" || startN == "VoxelForestBark" || startN.Contains("Bark");
                    bool startLeaves = startN == "VoxelTree1Leaves" || startN == "VoxelForestLeaves" || startN.Contains("Leaves");
                    bool endBark = endN == "VoxelTree1Bark" || endN == "VoxelForestBark" || endN.Contains("Bark");
                    bool endLeaves = endN == "VoxelTree1Leaves" || endN == "VoxelForestLeaves" || endN.Contains("Leaves");
                    if ((startBark && endLeaves) || (startLeaves && endBark)) return true;
                }

                if (endDef != null && !endDef.isSolid)
                {
                    // Step forward past the non-solid voxel to find next solid block
                    float step = Mathf.Max(hit.distance + 0.05f, 0.05f);
                    // Distance is measured from the origin: with maxDist 5.1 and a non-solid hit
                    // at 2.0, the next cast starts at 2.05 with 3.05 left.
                    traveled += step;
                    if (traveled >= maxDist) break;
                    currentPos = o + dir * traveled;
                    continue;
                }
                // Any other solid voxel blocks the view.
                return false;
            }
            return false;
        }
    }
}
