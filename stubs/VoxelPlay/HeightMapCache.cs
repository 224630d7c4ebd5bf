// Stand-in for Voxel Play's HeightMapCache: the terrain columns of recently used chunk columns
// (16x16 HeightMapInfo each), least recently used dropped first once maxColumns are held.
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class HeightMapCache {

        class Entry {
            public long key;
            public HeightMapInfo[] heights;
            public bool ready;
            public bool filling;
            public Entry prev, next;
        }

        readonly Dictionary<long, Entry> columns = new Dictionary<long, Entry>();
        Entry head, tail;
        int maxColumns;
        long evictions;

        public HeightMapCache(int maxColumns) {
            this.maxColumns = maxColumns > 0 ? maxColumns : 1;
        }

        static long Key(int chunkX, int chunkZ) {
            return ((long)chunkX << 32) | (uint)chunkZ;
        }

        static void Locate(double x, double z, out int chunkX, out int chunkZ, out int index) {
            int ix = FastMath.FloorToInt(x), iz = FastMath.FloorToInt(z);
            chunkX = ix >> 4;
            chunkZ = iz >> 4;
            index = (iz & 15) * 16 + (ix & 15);
        }

        /// <summary>The cached column holding x/z and the position of x/z in it; false when not cached.</summary>
        public bool TryGet(double x, double z, out HeightMapInfo[] heights, out int index) {
            Locate(x, z, out int cx, out int cz, out index);
            if (columns.TryGetValue(Key(cx, cz), out Entry entry) && entry.ready) {
                MoveToFront(entry);
                heights = entry.heights;
                return true;
            }
            heights = null;
            return false;
        }

        /// <summary>The column holding x/z, filled by fill(originX, originZ, heights) when not cached.</summary>
        public HeightMapInfo[] GetOrFill(double x, double z, System.Action<int, int, HeightMapInfo[]> fill, out int index) {
            if (TryGet(x, z, out HeightMapInfo[] heights, out index)) return heights;
            Locate(x, z, out int cx, out int cz, out index);
            Entry entry = new Entry { key = Key(cx, cz), heights = new HeightMapInfo[256], filling = true };
            fill(cx * 16, cz * 16, entry.heights);
            entry.filling = false;
            entry.ready = true;
            columns[entry.key] = entry;
            MoveToFront(entry);
            while (columns.Count > maxColumns && tail != null) {
                Entry last = tail;
                Unlink(last);
                columns.Remove(last.key);
                evictions++;
            }
            return entry.heights;
        }

        public void Clear() {
            columns.Clear();
            head = tail = null;
        }

        void Unlink(Entry entry) {
            if (entry.prev != null) entry.prev.next = entry.next; else if (head == entry) head = entry.next;
            if (entry.next != null) entry.next.prev = entry.prev; else if (tail == entry) tail = entry.prev;
            entry.prev = entry.next = null;
        }

        void MoveToFront(Entry entry) {
            if (head == entry) return;
            Unlink(entry);
            entry.next = head;
            if (head != null) head.prev = entry;
            head = entry;
            if (tail == null) tail = entry;
        }
    }
}
