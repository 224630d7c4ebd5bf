/*
 * Defines byte enums for how an authored design fits and is founded on the terrain, and an
 * internal enum of primitive write routes.
 */
using System.Security.Cryptography;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum VoxelAuthoredDesignFit : byte
    {
        None = 0,
        RequireFlatSurface = 1,
        /// <summary>
        /// Flatten and RequireFlatSurface share value 1, so comparisons cannot tell them apart.
        /// </summary>
        Flatten = RequireFlatSurface,
        Anchored = None
    }

    public enum VoxelAuthoredDesignFoundation : byte
    {
        Surface = 0,
        Absolute = 1,
        AnchorGround = Surface
    }

    internal enum VoxelPrimitiveWriteRoute
    {
        Set = 0,
        SetTinted = 1,
        FastOpaque = 2,
        FastWater = 3
    }
}
