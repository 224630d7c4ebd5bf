// Stand-in for Voxel Play's ColliderTypes: what a ray cast may hit. The stand-in world has only
// voxels to hit, so every value looks at voxels.
using System;

namespace VoxelPlay {

    [Flags]
    public enum ColliderTypes {
        OnlyVoxels = 1,
        IgnorePlayer = 2,
        BoxCollider = 4,
        MicroVoxelCollider = 8,
        AnyCollider = OnlyVoxels | IgnorePlayer | BoxCollider | MicroVoxelCollider,

        All = AnyCollider,
        Simple = OnlyVoxels,
        Voxel = OnlyVoxels,
        VoxelCollider = OnlyVoxels,
        Cube = OnlyVoxels
    }
}
