// Stand-in for Voxel Play's FastList<T>: a growable list whose backing array and count are open fields.
using System;

namespace VoxelPlay {

    public partial class FastList<T> {
        public T[] values;
        public int count;

        public FastList() : this(4) { }

        public FastList(int capacity) {
            values = new T[capacity > 0 ? capacity : 4];
        }

        public int Add(T value) {
            if (count >= values.Length) Array.Resize(ref values, values.Length * 2);
            values[count] = value;
            return count++;
        }

        public void Clear() {
            Array.Clear(values, 0, count);
            count = 0;
        }
    }
}
