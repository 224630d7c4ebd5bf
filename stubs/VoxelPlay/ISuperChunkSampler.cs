// Stand-in for Voxel Play's ISuperChunkSampler: what far "super chunks" are built from, column by
// column (solid intervals, water, a tree). The stand-in draws nothing; a sampler only answers.
namespace VoxelPlay {

    public interface ISuperChunkSampler {
        /// <summary>Fills intervals top down and returns how many it wrote.</summary>
        int SampleColumn(double x, double z, ColumnInterval[] intervals, out double waterY, out ushort waterTypeIndex);

        bool TryGetTree(double x, double z, double groundY, out SuperChunkTreeCandidate tree);
    }
}
