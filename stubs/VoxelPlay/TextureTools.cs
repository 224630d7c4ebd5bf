// Stand-in for Voxel Play's TextureTools (texture scaling and packing helpers). Textures are blank
// placeholders here, so it keeps no shared state; the game only looks its static state up by name
// when it compares the engine's globals before and after an experiment.
namespace VoxelPlay {

    public static class TextureTools {
    }
}
