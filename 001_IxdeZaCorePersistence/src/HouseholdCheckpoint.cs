using System;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Saved household state: its storage containers, kept as a workstation checkpoint on the
    /// household's grid, and the respawn anchor. Either part may be absent.
    /// </summary>
    public sealed class HouseholdCheckpoint
    {
        public HouseholdCheckpoint(int chunkEdge, WorkstationCheckpoint containers, RespawnAnchorSaveState respawn)
        {
            if (chunkEdge <= 0) throw new ArgumentOutOfRangeException(nameof(chunkEdge));
            if (containers != null && containers.ChunkEdge != chunkEdge)
                throw new ArgumentException("Household containers use another grid.", nameof(containers));
            ChunkEdge = chunkEdge;
            Containers = containers;
            Respawn = respawn;
        }

        public int ChunkEdge { get; }
        public WorkstationCheckpoint Containers { get; }
        public RespawnAnchorSaveState Respawn { get; }
    }
}
