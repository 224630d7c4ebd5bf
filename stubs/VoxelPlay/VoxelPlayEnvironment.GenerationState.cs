// Stand-in for Voxel Play's VoxelPlayEnvironment: the generation state the game reads by name
// (the thread that made the environment, the tree and vegetation request rings, deferred vegetation
// and the chunks waiting for a tree or vegetation refresh, the biome search cursor). The stand-in
// plants at once, so its rings and sets stay empty.
using System.Collections.Generic;
using System.Threading;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        Thread mainThread;
        int treeRequestFirst, treeRequestLast;
        int vegetationRequestFirst, vegetationRequestLast;
        int pendingDeferredVegetationCount;

        /// <summary>Counts the chunk resets (a world started or disposed); work begun under an earlier count is stale.</summary>
        int worldGeneration;
        readonly HashSet<VoxelChunk> treeChunkRefreshRequests = new HashSet<VoxelChunk>();
        readonly HashSet<VoxelChunk> vegetationChunkRefreshRequests = new HashSet<VoxelChunk>();

        /// <summary>Index of the biome that the last biome search matched; the next search starts there.</summary>
        static int biomeStartLoop;

        /// <summary>The first biome from the cursor on (wrapping) that matches, which becomes the cursor.</summary>
        BiomeDefinition FindBiome(System.Func<BiomeDefinition, bool> matches) {
            BiomeDefinition[] biomes = world.biomes;
            int count = biomes.Length;
            int start = biomeStartLoop >= 0 && biomeStartLoop < count ? biomeStartLoop : 0;
            for (int k = 0; k < count; k++) {
                int index = (start + k) % count;
                BiomeDefinition biome = biomes[index];
                if (biome != null && matches(biome)) {
                    biomeStartLoop = index;
                    return biome;
                }
            }
            return null;
        }
    }
}
