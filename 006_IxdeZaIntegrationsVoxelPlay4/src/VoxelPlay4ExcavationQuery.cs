/*
 * Answers read-only questions about loaded Voxel Play terrain around a target point for route
 * planning. TryPlanDescent tries four horizontal staircases that climb outward from the target.
 * Each step's body column is tested with TryGetBodyClearance, and a clear exit that is still
 * roofed over is rejected with HasSolidCeiling. All voxel reads go through TryRead, which treats
 * out-of-range coordinates and unloaded or unpopulated chunks as unreadable rather than as empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Read-only route evidence shared by authored excavation and clean-tunnel checks.</summary>
    public sealed class VoxelPlay4ExcavationQuery
    {
        private readonly VoxelPlay.VoxelPlayEnvironment _environment;

        public VoxelPlay4ExcavationQuery(VoxelPlay.VoxelPlayEnvironment environment)
        {
            _environment = environment ?? throw new System.ArgumentNullException(nameof(environment));
        }

        /// <summary>Scan all horizontal directions; empty ground at the first sample only ends that direction.</summary>
        public bool TryPlanDescent(AbilityVector targetCenter, int agentHeight, int maxSteps,
            out AbilityVector[] route)
        {
            // The route stays empty on every false return, including rejected arguments.
            route = Array.Empty<AbilityVector>();
            if (!targetCenter.IsFinite
                || agentHeight < 1 || agentHeight > 8
                || maxSteps < 1 || maxSteps > 64)
                return false;
            var origin = new Vector3((float)targetCenter.X, (float)targetCenter.Y, (float)targetCenter.Z);
            foreach (var direction in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                var candidate = new List<AbilityVector>();
                // The inclusive bound allows up to maxSteps + 1 samples per direction, each one
                // unit further out and one unit higher. For target (0,10,0) heading right, step 0
                // stands at (1,9.5,0) on ground read at y 9, and step 1 stands at (2,10.5,0) on
                // ground read at y 10.
                for (var step = 0; step <= maxSteps; step++)
                {
                    var point = origin + direction * (step + 1) + Vector3.up * (step - 0.5f);
                    // Unloaded ground, air, non-solid voxels and types without a positive pathfind
                    // cost abandon this direction and move on to the next.
                    if (!TryRead(point + Vector3.down * 0.5f, out var ground, out _)
                        || !ground.hasContent || !ground.isSolid
                        || ground.type == null || ground.type.pathfindCost <= 0)
                        break;
                    var feet = new AbilityVector(point.x, point.y, point.z);
                    // The body check covers one layer more than the agent's height. A false result
                    // abandons the direction, while a solid voxel in the column only means the
                    // climb must continue.
                    if (!TryGetBodyClearance(feet, agentHeight + 1, out var obstruction))
                        break;
                    candidate.Add(feet);
                    if (!obstruction.HasValue)
                    {
                        // A clear column with a loaded solid roof within 24 layers directly above
                        // the checked column is not an exit, so the direction is dropped.
                        if (HasSolidCeiling(feet, agentHeight + 1, 24))
                            break;
                        // The route is reversed so it starts at the clear exit and ends beside the
                        // target, e.g. [(2,10.5,0),(1,9.5,0)] in the example above.
                        candidate.Reverse();
                        route = candidate.ToArray();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Return true only when a loaded solid voxel blocks upward movement.</summary>
        public bool HasSolidCeiling(AbilityVector feet, int startOffset,
            int checkDistance = 24)
        {
            if (!feet.IsFinite || startOffset < 0 || checkDistance < 1)
                return false;
            // Samples run from startOffset to startOffset + checkDistance - 1. Unreadable voxels
            // are skipped, so an unloaded region never counts as a ceiling.
            for (var offset = startOffset; offset < startOffset + checkDistance; offset++)
            {
                var point = new Vector3((float)feet.X, (float)feet.Y + offset + 0.5f, (float)feet.Z);
                if (TryRead(point, out var voxel, out _) && voxel.hasContent && voxel.isSolid)
                    return true;
            }
            return false;
        }

        /// <summary>Check whether the body column fits, reporting the highest blocking voxel address.</summary>
        public bool TryGetBodyClearance(AbilityVector feet, int height,
            out VoxelAddress? obstruction)
        {
            obstruction = null;
            if (!feet.IsFinite
                || height < 1 || height > 8)
                return false;
            // Scanning from the top layer down makes the first solid hit, the one kept, the
            // highest blocker. Any unreadable layer fails the whole check.
            for (var layer = height - 1; layer >= 0; layer--)
            {
                var point = new Vector3((float)feet.X, (float)feet.Y + layer + 0.5f, (float)feet.Z);
                if (!TryRead(point, out var voxel, out var address))
                    return false;
                if (voxel.hasContent && voxel.isSolid && !obstruction.HasValue)
                    obstruction = address;
            }
            return true;
        }

        private bool TryRead(Vector3 point, out Voxel voxel, out VoxelAddress address)
        {
            voxel = default;
            address = default;
            // Coordinates of magnitude 32768 or more are refused before the environment is
            // queried.
            if (Mathf.Abs(point.x) >= 32768f
                || Mathf.Abs(point.y) >= 32768f
                || Mathf.Abs(point.z) >= 32768f
                || !_environment.GetVoxelIndex((Vector3d)point, out var chunk, out var index, false)
                || chunk == null || !chunk.isPopulated || chunk.voxels == null)
                return false;
            voxel = chunk.voxels[index];
            // Chunk coordinates come from flooring the chunk position divided by 16, so x -8 maps
            // to -1 and x 24 maps to 1.
            address = new VoxelAddress(
                new ChunkCoord((int)Math.Floor(chunk.position.x / 16d),
                    (int)Math.Floor(chunk.position.y / 16d),
                    (int)Math.Floor(chunk.position.z / 16d)), index);
            return true;
        }
    }
}
