/*
 * Keeps a bounded list of undo entries, each holding raw data copies of the chunks an edit
 * touched. A caller Captures chunks before changing them, can add more with CaptureAdditional
 * during the edit, and Commits the entry afterwards. Undo removes the newest entry, writes its
 * saved data back and redraws the chunks. Once more than capacity entries are committed, the
 * oldest are dropped.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelWorkshopUndoHistory
    {
        private readonly VoxelPlayEnvironment environment;
        private readonly int capacity;
        private readonly List<PendingEntry> entries = new List<PendingEntry>();

        public sealed class PendingEntry
        {
            internal string label;
            internal readonly List<ChunkSnapshot> snapshots = new List<ChunkSnapshot>();
        }

        internal sealed class ChunkSnapshot
        {
            public VoxelChunk chunk;
            public byte[] payload;
            public int length;
        }

        public int Count { get { return entries.Count; } }
        public string LastLabel
        {
            get { return entries.Count == 0 ? "None" : entries[entries.Count - 1].label; }
        }

        public VoxelWorkshopUndoHistory(VoxelPlayEnvironment environment, int capacity = 32)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            this.environment = environment;
            // A capacity below 1 is raised to 1, so the newest committed entry is always kept.
            this.capacity = Math.Max(1, capacity);
        }

        public PendingEntry Capture(IList<VoxelChunk> chunks, string label)
        {
            // A null, empty or whitespace label becomes "Voxel edit". A null chunk list yields an
            // empty entry, which Commit then drops.
            PendingEntry entry = new PendingEntry { label = string.IsNullOrWhiteSpace(label) ? "Voxel edit" : label };
            if (chunks == null) return entry;
            for (int i = 0; i < chunks.Count; i++) CaptureAdditional(entry, chunks[i]);
            return entry;
        }

        public void CaptureAdditional(PendingEntry entry, VoxelChunk chunk)
        {
            if (entry == null || chunk == null) return;
            // A chunk already in the entry is skipped, compared by reference, so its first
            // captured state is the one restored.
            for (int i = 0; i < entry.snapshots.Count; i++) if (entry.snapshots[i].chunk == chunk) return;
            // The chunk's raw data is read into the buffer the environment provides, and the
            // returned length marks how much of the buffer is valid.
            byte[] payload = environment.GetChunkRawBuffer(chunk, true, true);
            int length = environment.GetChunkRawData(chunk, payload, true, true);
            // Chunks that yield no data are not recorded.
            if (length <= 0) return;
            entry.snapshots.Add(new ChunkSnapshot { chunk = chunk, payload = payload, length = length });
        }

        public void Commit(PendingEntry entry)
        {
            // Entries with no snapshots are ignored, so an edit that captured nothing leaves no
            // undo step.
            if (entry == null || entry.snapshots.Count == 0) return;
            entries.Add(entry);
            while (entries.Count > capacity) entries.RemoveAt(0);
        }

        public bool Undo(out string label)
        {
            if (entries.Count == 0) { label = "None"; return false; }
            int index = entries.Count - 1;
            PendingEntry entry = entries[index];
            entries.RemoveAt(index);
            label = entry.label;
            // Restores the chunks in reverse capture order, then marks each one changed and
            // redraws it. The entry was already removed, so nothing is kept for a redo.
            for (int i = entry.snapshots.Count - 1; i >= 0; i--)
            {
                ChunkSnapshot snapshot = entry.snapshots[i];
                if (snapshot.chunk == null) continue;
                environment.SetChunkRawData(snapshot.chunk, snapshot.payload, snapshot.length, true, true, true);
                environment.RegisterChunkChanges(snapshot.chunk);
                environment.ChunkRedraw(snapshot.chunk, true, true, true, true);
            }
            return true;
        }

        public void Clear() { entries.Clear(); }
    }
}
