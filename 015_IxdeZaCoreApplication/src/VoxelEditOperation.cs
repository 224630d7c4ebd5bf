namespace IxdeZa.Core.Application
{
    /// <summary>
    /// Byte-backed with explicit values, so the stored numbers stay fixed.
    /// </summary>
    public enum VoxelEditOperation : byte
    {
        Break = 0,
        Place = 1,
        // Other names that callers use for the same operations.
        ClearContent = Break,
        RemoveVoxel = Break,
        PlaceContent = Place,
        CreateVoxel = Place
    }
}
