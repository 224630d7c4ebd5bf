// Stand-in for Voxel Play's TerrainDefaultGenerator: a heightmap terrain. The altitude of each
// column comes from the generator's steps (or plain noise when it has none); cells below the
// surface get the biome's voxels and empty cells below the water level get water.
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Terrain Generators/Default Terrain Generator", fileName = "TerrainDefaultGenerator", order = 101)]
    public partial class TerrainDefaultGenerator : VoxelPlayTerrainGenerator {
    }
}
