// Stand-in for Voxel Play's side texture slices of one texture rotation of a voxel definition.
namespace VoxelPlay {

    public struct TextureRotationIndices {
        public int forward, right, back, left;
    }
}
