// Stand-in for Voxel Play's WorldDefinition: the settings of a world that the environment uses
// when it makes chunks (seed, terrain generator, detail generators, biomes, extra voxels).
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/World Definition", fileName = "WorldDefinition", order = 101)]
    public partial class WorldDefinition : ScriptableObject {

        public int seed;
        public bool infinite = true;
        /// <summary>Half size of a finite world, in voxels.</summary>
        public Vector3 extents = new Vector3(1024, 1024, 1024);
        public VoxelPlayTerrainGenerator terrainGenerator;
        public VoxelPlayDetailGenerator[] detailGenerators;
        public BiomeDefinition[] biomes;
        public BiomeDefinition defaultBiome;
        /// <summary>Voxel definitions registered with the world besides those of its biomes.</summary>
        public VoxelDefinition[] moreVoxels;
    }
}
