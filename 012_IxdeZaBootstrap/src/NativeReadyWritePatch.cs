using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>The new value of one cell that a READY write projection produces.</summary>
    internal struct NativeReadyWritePatch
    {
        internal int Alias;
        internal int Index;
        internal Voxel Voxel;
        internal bool Changed;
    }
}
