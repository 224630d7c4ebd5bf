/*
 * Redraws the neighbouring water-surface chunks whenever a chunk with water in its surface layer
 * renders, while hooked to the environment's chunk-render event between Attach and Detach. A chunk
 * qualifies when the voxel layer at the environment's water level holds water. Each redrawn
 * neighbour enters a skip set so its next render is ignored rather than starting another round.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4WaterSurfaceSeamPolicy : IDisposable
    {
        private readonly VoxelPlayEnvironment _environment;
        /// <summary>
        /// Guards the event subscription so repeated Attach or Detach calls add or remove the
        /// handler once.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Chunks just redrawn by this policy, whose next render event is consumed; this stops
        /// redraws bouncing between adjacent water chunks.
        /// </summary>
        private readonly HashSet<VoxelChunk> _skipNextRender = new HashSet<VoxelChunk>();

        public VoxelPlay4WaterSurfaceSeamPolicy(VoxelPlayEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public void Attach()
        {
            if (_attached) return;
            _environment.OnChunkRender += OnChunkRender;
            _attached = true;
        }

        public void Detach()
        {
            if (!_attached) return;
            _environment.OnChunkRender -= OnChunkRender;
            _skipNextRender.Clear();
            _attached = false;
        }

        public void Dispose() => Detach();

        public static bool IsSurfaceWaterChunk(VoxelPlayEnvironment environment, VoxelChunk chunk)
        {
            if (environment == null || chunk == null || !chunk.isPopulated || chunk.voxels == null)
                return false;
            if (!environment.hasWater)
                return false;

            // A chunk spans 16 voxels per axis; one Y layer holds 16 * 16 voxels.
            const int ChunkSize = 16;
            const int LayerSize = ChunkSize * ChunkSize;
            // Treats position as the chunk centre, so subtracting half a chunk gives its bottom Y.
            double yBase = chunk.position.y - 8d;
            // Example: position.y 8 and waterLevel 10.5 give yBase 0 and local Y 10, so indices
            // 2560 to 2815 are scanned.
            int surfaceLocalY = (int)Math.Floor(environment.waterLevel - yBase);
            if (surfaceLocalY < 0 || surfaceLocalY >= ChunkSize)
                return false;

            int row = surfaceLocalY * LayerSize;
            int end = row + LayerSize;
            for (int idx = row; idx < end; idx++)
            {
                if (chunk.voxels[idx].GetWaterLevel() > 0)
                    return true;
            }
            return false;
        }

        public static bool IsRefreshCandidate(VoxelPlayEnvironment environment, VoxelChunk neighbour)
        {
            return neighbour != null
                && neighbour.isPopulated
                && neighbour.isRendered
                && IsSurfaceWaterChunk(environment, neighbour);
        }

        private void OnChunkRender(VoxelChunk chunk)
        {
            if (chunk == null) return;
            // Remove both tests and consumes the skip, so only one render is ignored.
            if (_skipNextRender.Remove(chunk)) return;
            if (!IsSurfaceWaterChunk(_environment, chunk)) return;
            const double SpanXZd = 16d;
            for (int z = -1; z <= 1; z++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    if (x == 0 && z == 0) continue;
                    // Same Y, offset one chunk in X, Z or both.
                    var neighboursPos = new Vector3d(chunk.position.x + (x * SpanXZd), chunk.position.y, chunk.position.z + (z * SpanXZd));
                    if (!_environment.GetChunk(neighboursPos, out VoxelChunk neighbour, false)) continue;
                    if (!IsRefreshCandidate(_environment, neighbour)) continue;
                    // Add returns false when the neighbour already awaits its skipped render, so
                    // it is not redrawn twice.
                    if (!_skipNextRender.Add(neighbour)) continue;
                    _environment.ChunkRedraw(neighbour, false, false, true, true);
                }
            }
        }
    }
}
