// Stand-in for Voxel Play's FastHashSet<T>: a small hash map keyed by int (chunk voxel index),
// rows kept in one array in insertion order; a removed row keeps its slot with a negative key.
using System;
using System.Collections;
using System.Collections.Generic;

namespace VoxelPlay {

    public partial class FastHashSet<T> : IEnumerable<KeyValuePair<int, T>> {

        public struct DictionaryEntry {
            public int key;
            public int next;
            public T value;
        }

        public DictionaryEntry[] entries;
        int[] hashes;
        int initialsize;
        int nextfree;

        public FastHashSet() : this(16) { }

        public FastHashSet(int initialSize) {
            initialsize = Math.Max(4, initialSize);
            Clear();
        }

        /// <summary>Rows used so far, removed ones included (their key is negative).</summary>
        public int Count => nextfree;

        public void Clear() {
            entries = new DictionaryEntry[initialsize];
            hashes = new int[initialsize];
            nextfree = 0;
        }

        int Find(int key) {
            if (key < 0) return -1;
            for (int row = hashes[key % hashes.Length] - 1; row >= 0; row = entries[row].next - 1) {
                if (entries[row].key == key) return row;
            }
            return -1;
        }

        public bool ContainsKey(int key) => Find(key) >= 0;

        public bool TryGetValue(int key, out T value) {
            int row = Find(key);
            value = row >= 0 ? entries[row].value : default(T);
            return row >= 0;
        }

        public T this[int key] {
            get { TryGetValue(key, out T value); return value; }
            set { Add(key, value, true); }
        }

        public void Add(int key, T value, bool updateIfExists = true) {
            if (key < 0) throw new ArgumentOutOfRangeException(nameof(key));
            int row = Find(key);
            if (row >= 0) {
                if (updateIfExists) entries[row].value = value;
                return;
            }
            if (nextfree == entries.Length) Grow();
            int bucket = key % hashes.Length;
            entries[nextfree] = new DictionaryEntry { key = key, value = value, next = hashes[bucket] };
            hashes[bucket] = ++nextfree;
        }

        public bool Remove(int key) {
            int row = Find(key);
            if (row < 0) return false;
            int bucket = key % hashes.Length;
            if (hashes[bucket] - 1 == row) {
                hashes[bucket] = entries[row].next;
            } else {
                for (int r = hashes[bucket] - 1; r >= 0; r = entries[r].next - 1) {
                    if (entries[r].next - 1 == row) { entries[r].next = entries[row].next; break; }
                }
            }
            entries[row].key = -1;
            entries[row].next = 0;
            entries[row].value = default(T);
            return true;
        }

        void Grow() {
            DictionaryEntry[] old = entries;
            int used = nextfree;
            entries = new DictionaryEntry[old.Length * 2];
            hashes = new int[old.Length * 2];
            nextfree = 0;
            for (int row = 0; row < used; row++) {
                if (old[row].key < 0) {
                    entries[nextfree++] = old[row];
                    continue;
                }
                int bucket = old[row].key % hashes.Length;
                entries[nextfree] = new DictionaryEntry { key = old[row].key, value = old[row].value, next = hashes[bucket] };
                hashes[bucket] = ++nextfree;
            }
        }

        public IEnumerator<KeyValuePair<int, T>> GetEnumerator() {
            for (int row = 0; row < nextfree; row++) {
                if (entries[row].key >= 0) yield return new KeyValuePair<int, T>(entries[row].key, entries[row].value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
