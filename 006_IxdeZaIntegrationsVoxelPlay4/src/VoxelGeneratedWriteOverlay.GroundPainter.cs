using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelGeneratedWriteOverlay
    {
        /// <summary>
        /// A painter the game hangs on the overlay (the abyss ground): it runs on every chunk the
        /// overlay completes, before the registered writes, and says whether it changed the chunk.
        /// Null when no painter is attached.
        /// </summary>
        public Func<VoxelChunk, bool> GroundPainter { get; set; }
    }
}
