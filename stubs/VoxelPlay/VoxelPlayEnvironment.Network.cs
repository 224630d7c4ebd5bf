// Stand-in for Voxel Play's VoxelPlayEnvironment: the spawn height, the loading flag and the
// neighbour voxel lookup that the game's network composition root and its process probes read.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        /// <summary>True once the environment has initialized and its forced chunks are ready.</summary>
        public bool initialLoadingComplete => initialized && IsForcedChunksReady();

        /// <summary>
        /// Height of a body's centre standing on the walkable surface under x/z, clearance above
        /// its feet. The search starts at the given height or just above the terrain, whichever
        /// is higher; with no surface found it stands on the terrain height.
        /// </summary>
        public float GetSpawnCenterY(float x, float z, float clearance, float currentY) {
            float terrain = GetTerrainHeight(x, z);
            float probe = Mathf.Max(currentY, terrain + 1f);
            return TryFindWalkSurfaceFeetY(x, z, probe, out float feetY) ? feetY + clearance : terrain + clearance;
        }

        /// <summary>The chunk and voxel index of the voxel at an offset from another voxel; false when there is no chunk.</summary>
        public bool GetVoxelIndex(VoxelChunk chunk, int voxelIndex, int offsetX, int offsetY, int offsetZ, out VoxelChunk otherChunk, out int otherVoxelIndex, bool createChunkIfNotExists = false) {
            if (chunk == null) {
                otherChunk = null;
                otherVoxelIndex = 0;
                return false;
            }
            Vector3d position = GetVoxelPosition(chunk, voxelIndex);
            return GetVoxelIndex(new Vector3d(position.x + offsetX, position.y + offsetY, position.z + offsetZ), out otherChunk, out otherVoxelIndex, createChunkIfNotExists);
        }
    }
}
