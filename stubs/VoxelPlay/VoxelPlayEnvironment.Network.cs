// Stand-in for Voxel Play's VoxelPlayEnvironment: the spawn height and the loading flag that the
// game's network composition root and its process probes read.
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
    }
}
