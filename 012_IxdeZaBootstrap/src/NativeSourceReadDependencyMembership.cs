using System;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeSourceReadDependencyMembership
    {
        /// <summary>
        /// The ring must share this membership's models and budget, and every row's alias must
        /// still name the ring chunk centred on the row's coordinate.
        /// </summary>
        private void RequireRing(NativeTreeRingImage ring)
        {
            if (ring == null || !ReferenceEquals(ring.Models, _models) || !ReferenceEquals(ring.Budget, _budget) || ring.Chunks == null)
                throw new InvalidOperationException("Source dependency ring provenance differs.");
            for (int i = 0; i < _count; i++)
            {
                Row row = _rows[i];
                if (row.Alias < 0 || row.Alias >= ring.Chunks.Length)
                    throw new InvalidOperationException("Source dependency alias lies outside its ring.");
                Vector3d position = ring.Chunks[row.Alias].Position;
                if (position.x != row.Coordinate.X * 16d + 8d || position.y != row.Coordinate.Y * 16d + 8d ||
                    position.z != row.Coordinate.Z * 16d + 8d)
                    throw new InvalidOperationException("Source dependency alias no longer names its ring chunk.");
            }
        }
    }
}
