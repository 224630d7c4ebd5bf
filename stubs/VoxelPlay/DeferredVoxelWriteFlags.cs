// Stand-in for Voxel Play's DeferredVoxelWriteFlags: how a voxel write queued for a chunk is
// applied when the chunk is ready. Names the project uses for the same rule are aliases.
using System;

namespace VoxelPlay {

    [Flags]
    public enum DeferredVoxelWriteFlags : uint {
        None = 0,
        Force = 1 << 0,
        ForceOverridePriority = 1 << 1,
        ForceWater = 1 << 2,
        HalfTop = 1 << 3,
        DisableTrees = 1 << 4,
        Clear = 1 << 5,
        ClearsTrees = 1 << 6,
        OnlyPlaceIfTargetIsEmpty = 1 << 7,
        OnlyPlaceIfSourceIsEmpty = 1 << 8,
        OnlyPlaceIfCurrentSourceIsInVoxels = 1 << 9,
        DoesNotOverwriteTerrain = 1 << 10,
        CreateChunk = 1 << 11,
        RedrawNow = 1 << 12,
        DontUpdateMesh = 1 << 13,
        AlwaysRebuildMesh = 1 << 14,
        NeighborRefresh = 1 << 15,
        AffectAboveAndBelow = 1 << 16,
        CanReplaceTree = 1 << 17,
        ClearColorizationEmitters = 1 << 18,
        ClearLightSources = 1 << 19,
        DontCheckAdjacentNodes = 1 << 20,
        DontOverrideOriginalChunk = 1 << 21,
        SpareInvisibleEntities = 1 << 22,
        WithCollider = 1 << 23,

        Overwrite = Force,
        HalfTopLayer = HalfTop,
        SkipTreeCreation = DisableTrees,
        ClearVoxel = Clear,
        ClearsVoxel = Clear,
        Erase = Clear
    }
}
