using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// One recovered revision row: a zero revision erases the row, and Dirty says whether the chunk
/// still awaits a save.
/// </summary>
public readonly struct ChunkRevisionRecoveryValue
{
    public ChunkRevisionRecoveryValue(ChunkCoord coordinate, uint revision, bool dirty)
    {
        Coordinate = coordinate;
        Revision = revision;
        Dirty = dirty;
    }

    public ChunkCoord Coordinate { get; }
    public uint Revision { get; }
    public bool Dirty { get; }
}
