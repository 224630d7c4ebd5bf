using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>One voxel cell of a chunk alias as a READY write projection reads it.</summary>
    internal struct NativeReadyWriteCell
    {
        internal int Alias;
        internal int Index;
        internal Voxel Value;
    }
}
