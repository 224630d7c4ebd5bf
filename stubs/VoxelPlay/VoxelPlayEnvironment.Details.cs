// Stand-in for Voxel Play's VoxelPlayEnvironment (streaming): each frame, within the frame's time
// budget, the chunks around the player (visibleChunksDistance across, visibleChunksVerticalDistance
// up and down) are made nearest first; the world's detail generators get Init at start,
// ExploreArea around the player when it enters another chunk and DoWork while they have work.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        // Three: a dedicated server anchored at the origin holds the ground of the built-in world
        // (chunk 3), as the network root's sample scan of 7 chunks (3 up, 3 down) around its anchor expects.
        [Tooltip("Chunks made above and below the player's chunk")]
        public int visibleChunksVerticalDistance = 3;

        /// <summary>Chunk centre around which the detail generators last explored.</summary>
        [NonSerialized]
        public Vector3d currentAnchorPos;
        bool detailAreaExplored;

        void InitDetailGenerators() {
            detailAreaExplored = false;
            if (world == null || world.detailGenerators == null) return;
            foreach (VoxelPlayDetailGenerator generator in world.detailGenerators) {
                if (generator != null && generator.enabled) generator.Init();
            }
        }

        Transform GetAnchor() {
            if (distanceAnchor != null) return distanceAnchor;
            if (characterController != null) return characterController.transform;
            return cameraMain != null ? cameraMain.transform : null;
        }

        /// <summary>Makes the missing chunks around the player, nearest rings first, until endTime.</summary>
        void UpdateChunkStreaming(long endTime) {
            Transform anchor = GetAnchor();
            if (anchor == null || !generateAroundCamera) return;
            GetChunkCoordinates(anchor.position, out int cx, out int cy, out int cz);
            for (int r = 0; r <= visibleChunksDistance; r++) {
                for (int z = -r; z <= r; z++) {
                    for (int x = -r; x <= r; x++) {
                        if (Math.Max(Math.Abs(x), Math.Abs(z)) != r) continue;
                        for (int y = -visibleChunksVerticalDistance; y <= visibleChunksVerticalDistance; y++) {
                            VoxelChunk chunk = GetChunk(cx + x, cy + y, cz + z, false);
                            if (chunk != null && chunk.isPopulated) continue;
                            if (stopWatch.ElapsedMilliseconds >= endTime) return;
                            GetChunk(cx + x, cy + y, cz + z, true);
                        }
                    }
                }
            }
        }

        void UpdateDetailGenerators(long endTime) {
            if (!enableDetailGenerators || world == null || world.detailGenerators == null) return;
            Transform anchor = GetAnchor();
            if (anchor != null) {
                Vector3d anchorChunk = GetChunkPosition(anchor.position);
                if (!detailAreaExplored || anchorChunk != currentAnchorPos) {
                    foreach (VoxelPlayDetailGenerator generator in world.detailGenerators) {
                        if (generator != null && generator.enabled) generator.ExploreArea(anchorChunk, detailAreaExplored, endTime);
                    }
                    currentAnchorPos = anchorChunk;
                    detailAreaExplored = true;
                }
            }
            foreach (VoxelPlayDetailGenerator generator in world.detailGenerators) {
                if (generator != null && generator.enabled && generator.pendingWorkCount > 0) generator.DoWork(endTime);
            }
        }
    }
}
