using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Where a player respawns: the dimension, the anchor voxel's address and the voxel content
    /// that must still stand there. default is the absent anchor and reports IsValid false.
    /// </summary>
    public readonly struct RespawnAnchorSaveState
    {
        public RespawnAnchorSaveState(ContentKey dimension, VoxelAddress anchor, ContentKey anchorVoxel)
        {
            if (!dimension.IsValid) throw new ArgumentException("A respawn dimension is required.", nameof(dimension));
            if (!anchorVoxel.IsValid) throw new ArgumentException("A respawn anchor voxel is required.", nameof(anchorVoxel));
            Dimension = dimension;
            Anchor = anchor;
            AnchorVoxel = anchorVoxel;
        }

        public ContentKey Dimension { get; }
        public VoxelAddress Anchor { get; }
        public ContentKey AnchorVoxel { get; }
        public bool IsValid => Dimension.IsValid;
    }
}
