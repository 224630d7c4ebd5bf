/*
 * Internal enum of four water column states; BelowMinimum is 0, the default.
 */
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal enum WaterColumnState
    {
        BelowMinimum,
        SurfaceBelowChunk,
        MissingSurface,
        Available
    }
}
