// Stand-in for Voxel Play's TerrainDefaultGenerator: the moisture texture of a legacy graph.
using UnityEngine;

namespace VoxelPlay {

    public partial class TerrainDefaultGenerator {

        /// <summary>Moisture texture of a legacy (pre-graph) generator; none by default.</summary>
        public Texture2D moisture;

        /// <summary>The moisture texture that a legacy graph samples, or null when moisture is noise.</summary>
        public Texture2D GetResolvedLegacyMoistureTexture() {
            return moisture;
        }
    }
}
