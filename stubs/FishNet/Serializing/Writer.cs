// Stand-in for FishNet.Serializing.Writer: the growing byte buffer that messages are written
// into. Integers are packed (little-endian base-128, signed values zigzag-mapped first); a
// string or an array starts with its length as a packed Int32, -1 for null.
using System;
using System.Buffers.Binary;
using System.Text;

namespace FishNet.Serializing
{
    public partial class Writer
    {
        private byte[] _buffer = new byte[256];

        /// <summary>Bytes written so far.</summary>
        public int Length { get; private set; }

        internal void Reset() => Length = 0;

        internal ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);

        public void Write<T>(T value)
        {
            Action<Writer, T> write = GenericWriter<T>.Write;
            if (write == null) throw new InvalidOperationException($"No writer is registered for {typeof(T).FullName}.");
            write(this, value);
        }

        public void WriteUInt8Unpacked(byte value)
        {
            Reserve(1);
            _buffer[Length++] = value;
        }

        public void WriteBoolean(bool value) => WriteUInt8Unpacked(value ? (byte)1 : (byte)0);

        public void WriteUInt16(ushort value)
        {
            Reserve(2);
            BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(Length), value);
            Length += 2;
        }

        public void WriteInt32(int value) => WriteUInt64((uint)((value << 1) ^ (value >> 31)));

        public void WriteUInt32(uint value) => WriteUInt64(value);

        public void WriteInt64(long value) => WriteUInt64((ulong)((value << 1) ^ (value >> 63)));

        public void WriteUInt64(ulong value)
        {
            Reserve(10);
            while (value >= 0x80)
            {
                _buffer[Length++] = (byte)(value | 0x80);
                value >>= 7;
            }
            _buffer[Length++] = (byte)value;
        }

        public void WriteSingle(float value)
        {
            Reserve(4);
            BinaryPrimitives.WriteSingleLittleEndian(_buffer.AsSpan(Length), value);
            Length += 4;
        }

        public void WriteDouble(double value)
        {
            Reserve(8);
            BinaryPrimitives.WriteDoubleLittleEndian(_buffer.AsSpan(Length), value);
            Length += 8;
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Reserve(count);
            Length += Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, Length);
        }

        /// <summary>Writes the element count, then each element through its registered writer.</summary>
        public void WriteArray<T>(T[] value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            WriteInt32(value.Length);
            if (value.Length == 0) return;
            Action<Writer, T> write = GenericWriter<T>.Write;
            if (write == null) throw new InvalidOperationException($"No writer is registered for {typeof(T).FullName}.");
            for (int i = 0; i < value.Length; i++) write(this, value[i]);
        }

        internal void WriteUInt32Unpacked(uint value)
        {
            Reserve(4);
            BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(Length), value);
            Length += 4;
        }

        private void Reserve(int count)
        {
            int needed = Length + count;
            if (needed <= _buffer.Length) return;
            int size = _buffer.Length;
            while (size < needed) size *= 2;
            Array.Resize(ref _buffer, size);
        }
    }
}
