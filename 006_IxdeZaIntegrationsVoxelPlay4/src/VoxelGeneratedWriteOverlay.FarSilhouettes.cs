using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelGeneratedWriteOverlay
    {
        private VoxelGeneratedFarSilhouettes _farSilhouettes;

        /// <summary>
        /// Feeds the far silhouettes every write the overlay holds and every one registered later,
        /// so distant structures show before their chunks exist. Null stops the feed.
        /// </summary>
        public void TrackFarSilhouettes(VoxelGeneratedFarSilhouettes silhouettes)
        {
            _farSilhouettes = silhouettes;
            if (silhouettes == null) return;
            foreach (KeyValuePair<ChunkCoord, Entry> pair in _entries)
            {
                var cells = new int[pair.Value.Cells.Count];
                var definitions = new VoxelDefinition[cells.Length];
                int index = 0;
                foreach (KeyValuePair<int, VoxelDefinition> cell in pair.Value.Cells)
                {
                    cells[index] = cell.Key;
                    definitions[index++] = cell.Value;
                }
                silhouettes.Note(pair.Key.X, pair.Key.Y, pair.Key.Z, cells, definitions);
            }
        }

        /// <summary>Hands one registration to the tracked silhouettes; they read the arrays later on a
        /// worker, so they get copies.</summary>
        private void NoteFarSilhouettes(int chunkX, int chunkY, int chunkZ, int[] localIndices, VoxelDefinition[] definitions)
        {
            _farSilhouettes?.Note(chunkX, chunkY, chunkZ, (int[])localIndices.Clone(), (VoxelDefinition[])definitions.Clone());
        }
    }
}
