/*
 * Enumerates the ushort-backed outcomes of resolving a creative block pick, with failure cases
 * numbered 1 to 6 and Resolved at 7.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
    public enum CreativeBlockPickResolution : ushort
    {
        Unspecified = 0,
        InvalidVoxelKey = 1,
        UnknownVoxel = 2,
        TargetIsNotVoxel = 3,
        UnmappedVoxel = 4,
        IncoherentCatalogs = 5,
        MappedItemInactiveOrMismatched = 6,
        Resolved = 7
    }
}
