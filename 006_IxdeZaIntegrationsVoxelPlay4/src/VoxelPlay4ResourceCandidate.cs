/*
 * Immutable value pairing a voxel's address, its content handle and its center position, each
 * stored unchanged by the constructor and exposed read-only.
 */
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public readonly struct VoxelPlay4ResourceCandidate
    {
        public VoxelPlay4ResourceCandidate(VoxelAddress address, ContentHandle voxel, AbilityVector center)
        {
            Address = address; Voxel = voxel; Center = center;
        }
        public VoxelAddress Address { get; }
        public ContentHandle Voxel { get; }
        public AbilityVector Center { get; }
    }
}
