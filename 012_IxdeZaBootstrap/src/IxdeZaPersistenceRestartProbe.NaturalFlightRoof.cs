using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>A roof voxel found above the owner: where it is, what it is and whether the owner passes through it.</summary>
        private sealed class NaturalFlightRoof
        {
            public Vector3 Pose;
            public Vector3 Center;
            public VoxelChunk Chunk;
            public int Cell;
            public string Name;
            public bool PassThrough;
        }
    }
}
