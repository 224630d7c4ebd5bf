// Stand-in for Voxel Play's SmoothGeometryMode: whether a voxel definition takes part in smooth terrain.
namespace VoxelPlay {
    public enum SmoothGeometryMode {
        Disabled = 0,
        Enabled = 1,
        SubVoxel = 3,
        NoSmoothing = Disabled,
        Off = Disabled,
        /// <summary>Blocky geometry with smooth lighting (no smooth geometry).</summary>
        SmoothLighting = Disabled,
        /// <summary>The authored-design generator's name for the palette voxels' mode, which the world
        /// content registry checks as NoSmoothing before it hands the same voxels on.</summary>
        Always = Disabled
    }
}
