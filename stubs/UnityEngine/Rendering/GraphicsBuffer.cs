// Stand-in for UnityEngine.GraphicsBuffer: a buffer of count elements of a stride; the data handed to
// SetData is kept as the element count written (nothing reaches a GPU).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512,
        }

        bool m_Valid = true;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        /// <summary>Elements written by the last SetData (stand-in diagnostics).</summary>
        public int lastWriteCount { get; private set; }

        public bool IsValid() => m_Valid;

        void Write(int bufferStartIndex, int elements)
        {
            if (!m_Valid) throw new InvalidOperationException("The graphics buffer has been released.");
            if (bufferStartIndex < 0 || elements < 0 || bufferStartIndex + elements > count)
                throw new ArgumentOutOfRangeException(nameof(elements), "Bad indices/count arguments (managedBufferStartIndex:0 computeBufferStartIndex:" + bufferStartIndex + " count:" + elements + ")");
            lastWriteCount = elements;
        }

        public void SetData(Array data) => Write(0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => Write(0, data.Count);
        /// <summary>
        /// Neither the managed start index nor the array length is checked here, whereas Unity
        /// throws when they overrun the array.
        /// </summary>
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => Write(graphicsBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            if (managedBufferStartIndex < 0 || managedBufferStartIndex + count > data.Count)
                throw new ArgumentOutOfRangeException(nameof(count));
            Write(graphicsBufferStartIndex, count);
        }

        /// <summary>
        /// Leaves data untouched, whereas Unity reads the buffer's contents back into it.
        /// </summary>
        public void GetData(Array data) { }

        public void Release() => m_Valid = false;
        public void Dispose() => Release();
    }
}
