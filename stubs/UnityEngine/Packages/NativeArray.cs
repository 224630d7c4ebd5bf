// Stand-in for Unity.Collections.NativeArray<T>: a fixed-length buffer (backed by a managed array here)
// that must be disposed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public partial struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        T[] m_Buffer;

        /// <summary>
        /// The allocator and options are ignored, so the buffer is always zeroed even for
        /// UninitializedMemory, which in Unity leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = (T[])array.Clone();
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.ToArray(), allocator) { }

        public bool IsCreated => m_Buffer != null;
        public int Length => m_Buffer?.Length ?? 0;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        /// <summary>
        /// Only this copy of the struct loses its buffer, and other copies keep reading and writing
        /// the same array; in Unity every copy shares the native memory that Dispose frees.
        /// </summary>
        public void Dispose() => m_Buffer = null;
        public T[] ToArray() => (T[])m_Buffer.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Buffer, m_Buffer.Length);
        public void CopyFrom(NativeArray<T> array) => Array.Copy(array.m_Buffer, m_Buffer, m_Buffer.Length);
        public void CopyTo(T[] array) => Array.Copy(m_Buffer, array, m_Buffer.Length);
        public void CopyTo(NativeArray<T> array) => Array.Copy(m_Buffer, array.m_Buffer, m_Buffer.Length);
        public Span<T> AsSpan() => m_Buffer;
        public ReadOnlySpan<T> AsReadOnlySpan() => m_Buffer;
        public NativeArray<T> GetSubArray(int start, int length)
        {
            // The sub-array gets its own copied buffer, so writes to it never reach the parent,
            // unlike Unity, where it is a view over the parent's memory.
            var sub = new T[length];
            Array.Copy(m_Buffer, start, sub, 0, length);
            return new NativeArray<T> { m_Buffer = sub };
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Array.Copy(src.m_Buffer, dst.m_Buffer, src.Length);
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, dst.m_Buffer, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.m_Buffer, dst, src.Length);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => m_Buffer?.GetHashCode() ?? 0;
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}
