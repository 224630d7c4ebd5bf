using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

public sealed partial class ChunkRevisionStore
{
    /// <summary>The client form: an admitted replica row is clean, because it matches the server.</summary>
    internal PublicationAdmission TryBeginPublication(
        InMemoryVoxelBackend backend,
        ChunkCoord chunk,
        uint revision,
        out PublicationScope scope) =>
        TryBeginPublication(backend, chunk, revision, dirty: false, out scope);

    /// <summary>
    /// One sift-down step of the max-heap over the row buffer, ordered by coordinate, so the
    /// heapsort leaves the rows in ascending ChunkCoord order.
    /// </summary>
    void SiftDirtyRows(int root, int count)
    {
        var rows = _dirtyRows!;
        while (true)
        {
            var largest = root;
            var left = 2 * root + 1;
            var right = left + 1;
            if (left < count && rows[left].Coordinate.CompareTo(rows[largest].Coordinate) > 0) largest = left;
            if (right < count && rows[right].Coordinate.CompareTo(rows[largest].Coordinate) > 0) largest = right;
            if (largest == root) return;
            (rows[root], rows[largest]) = (rows[largest], rows[root]);
            root = largest;
        }
    }

    public readonly partial struct MutationScope
    {
        public bool IsEntered => _scope.IsEntered;
        public void Dispose() => _scope.Dispose();
    }
}
