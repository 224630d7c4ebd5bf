// Stand-in for Voxel Play's ParticleBurstStyle: the look of a particle burst (nothing is drawn).
namespace VoxelPlay {

    public enum ParticleBurstStyle {
        Flame = 0
    }
}
