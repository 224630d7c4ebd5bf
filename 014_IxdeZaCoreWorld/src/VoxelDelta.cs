using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// The writes one accepted command made to one chunk, moving it from BaseRevision to Revision.
/// The writes are copied, so the delta never shares the caller's list.
/// </summary>
public sealed class VoxelDelta
{
    public VoxelDelta(ChunkCoord chunk, uint baseRevision, uint revision, IReadOnlyList<VoxelWrite> writes)
    {
        if (writes is null) throw new ArgumentNullException(nameof(writes));
        Chunk = chunk;
        BaseRevision = baseRevision;
        Revision = revision;
        Writes = Array.AsReadOnly(ChunkRevisionStore.CopyToArray(writes));
    }

    public ChunkCoord Chunk { get; }
    public uint BaseRevision { get; }
    public uint Revision { get; }
    public IReadOnlyList<VoxelWrite> Writes { get; }
}
