// Stand-in for Voxel Play's VoxelPlayEnvironment (detail generators): Init of the world's detail
// generators, and each frame ExploreArea around the player when it enters another chunk and
// DoWork while they have work, within the frame's time budget.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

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

        void UpdateDetailGenerators() {
            if (!enableDetailGenerators || world == null || world.detailGenerators == null) return;
            long endTime = stopWatch.ElapsedMilliseconds + maxCPUTimePerFrame;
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
