// Stand-in for Voxel Play's Terrain3DGenerator paint hooks: what a chunk paint may add (ores,
// vegetation, trees), the column heights it paints over, and the flush of the trees and plants it
// asked for. The stand-in paints on one thread; its paint fills the density halo as it goes.
namespace VoxelPlay {

    public partial class Terrain3DGenerator {

        PaintChunkContext defaultContext = new PaintChunkContext(0, 18);

        protected virtual bool PaintOresEnabled => env == null || env.enableOres;
        protected virtual bool PaintVegetationEnabled => env == null || env.enableVegetation;
        protected virtual bool PaintTreesEnabled => env == null || env.enableTrees;
        protected virtual bool PaintHaloMultithreaded => false;

        /// <summary>The 16 x 16 columns of the chunk whose lowest corner is (chunkMinX, chunkMinZ), x fastest.</summary>
        protected virtual void GetPaintHeights(double chunkMinX, double chunkMinZ, out HeightMapInfo[] heights) {
            heights = new HeightMapInfo[VoxelPlayEnvironment.CHUNK_SIZE * VoxelPlayEnvironment.CHUNK_SIZE];
            GetColumnInfo(chunkMinX, chunkMinZ, heights);
        }

        /// <summary>Places the trees and plants gathered while painting, then empties the batches.</summary>
        protected virtual void FlushPaintRequests(PaintChunkContext ctx) {
            if (ctx == null) return;
            if (env != null) {
                foreach (BatchedTreeRequest request in ctx.treeRequests) env.RequestTreeCreation(request.chunk, request.position, request.tree);
                foreach (BatchedVegetationRequest request in ctx.vegRequests) {
                    if (request.chunk != null) env.CreateVegetation(request.chunk, request.voxelIndex, request.vd, false);
                    else env.RequestVegetationCreation(request.position, request.vd);
                }
            }
            ctx.ClearBatches();
        }

        /// <summary>Marks a biome as painted somewhere (the stand-in keeps no biome records).</summary>
        protected virtual void StampPaintBiome(BiomeDefinition biome) { }

        /// <summary>Fills the density halo around the chunk (the stand-in's paint has filled it already).</summary>
        protected virtual void DispatchPaintHalo() { }
    }
}
