using System;
using System.Collections.Generic;

namespace IxdeZa.Core.World;

/// <summary>
/// The chunk deltas of one accepted command, in commit order. Replicas apply them all or none.
/// </summary>
public sealed class VoxelDeltaBatch
{
    public VoxelDeltaBatch(IEnumerable<VoxelDelta> deltas)
    {
        var copy = ChunkRevisionStore.CopyToArray(deltas ?? throw new ArgumentNullException(nameof(deltas)));
        foreach (var delta in copy)
            if (delta is null) throw new ArgumentException("A voxel batch holds no null delta.", nameof(deltas));
        Deltas = Array.AsReadOnly(copy);
    }

    public IReadOnlyList<VoxelDelta> Deltas { get; }
    public int Count => Deltas.Count;
}
