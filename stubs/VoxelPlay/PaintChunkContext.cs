// Stand-in for Voxel Play's PaintChunkContext: the scratch a 3D terrain generator paints one chunk
// with (graph step values, the density and id "halo" one voxel around the chunk) and the tree and
// vegetation requests it gathers until they are flushed.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class PaintChunkContext {

        public float[] stepValues;
        public float[] densityHalo;
        public float[] voxelIDHalo;
        public float[] waterIDHalo;
        public float[] treeIDHalo;
        public float[] vegetationIDHalo;
        public readonly List<BatchedTreeRequest> treeRequests = new List<BatchedTreeRequest>();
        public readonly List<BatchedVegetationRequest> vegRequests = new List<BatchedVegetationRequest>();
        public int vegetationCreatedCount;

        /// <summary>Scratch for a graph of stepCount steps and a cubic halo haloEdge cells wide.</summary>
        public PaintChunkContext(int stepCount, int haloEdge) {
            int volume = haloEdge * haloEdge * haloEdge;
            stepValues = new float[stepCount];
            densityHalo = new float[volume];
            voxelIDHalo = new float[volume];
            waterIDHalo = new float[volume];
            treeIDHalo = new float[volume];
            vegetationIDHalo = new float[volume];
        }

        public void ClearBatches() {
            treeRequests.Clear();
            vegRequests.Clear();
            vegetationCreatedCount = 0;
        }
    }
}
