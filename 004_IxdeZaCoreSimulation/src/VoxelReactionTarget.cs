/*
 * ReplaceBoth's 3 is the bitwise OR of ReplacePrimary 1 and ReplaceSecondary 2; the other names
 * alias those two.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum VoxelReactionTarget : byte
{
    ReplacePrimary = 1,
    ReplaceSecondary = 2,
    ReplaceBoth = 3,
    Self = ReplacePrimary,
    Sender = ReplacePrimary,
    Neighbor = ReplaceSecondary,
    Displacer = ReplaceSecondary
}
