// Stand-in for Voxel Play's Terrain3DGenerator smooth-terrain switch (the stand-in builds no meshes).
namespace VoxelPlay {

    public partial class Terrain3DGenerator {
        public bool enableSmoothTerrain;
    }
}
