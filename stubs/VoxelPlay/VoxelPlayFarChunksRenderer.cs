// Stand-in for Voxel Play's far-chunk renderer (the distant terrain drawn past the chunks in view).
// The stand-in draws nothing, so it keeps no shared state; the game only looks its static state up
// by name when it compares the engine's globals before and after an experiment.
namespace VoxelPlay {

    public static class VoxelPlayFarChunksRenderer {
    }
}
