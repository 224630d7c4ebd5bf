// Stand-in for FishNet.Serializing.Reader: reads back, in the same order and widths, what a
// Writer wrote. Running past the end or meeting a malformed length throws.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace FishNet.Serializing
{
    public partial class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _end;
        private int _position;

        internal Reader(ArraySegment<byte> segment)
        {
            _buffer = segment.Array ?? Array.Empty<byte>();
            _position = segment.Offset;
            _end = segment.Offset + segment.Count;
        }

        internal int Remaining => _end - _position;

        public T Read<T>()
        {
            Func<Reader, T> read = GenericReader<T>.Read;
            if (read == null) throw new InvalidOperationException($"No reader is registered for {typeof(T).FullName}.");
            return read(this);
        }

        public byte ReadUInt8Unpacked()
        {
            Require(1);
            return _buffer[_position++];
        }

        public bool ReadBoolean() => ReadUInt8Unpacked() != 0;

        public ushort ReadUInt16()
        {
            Require(2);
            ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(_position));
            _position += 2;
            return value;
        }

        public int ReadInt32()
        {
            uint zigzag = ReadUInt32();
            return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }

        public uint ReadUInt32()
        {
            ulong value = ReadPacked(5);
            if (value > uint.MaxValue) throw new InvalidDataException("A packed UInt32 is out of range.");
            return (uint)value;
        }

        public long ReadInt64()
        {
            ulong zigzag = ReadUInt64();
            return (long)(zigzag >> 1) ^ -(long)(zigzag & 1);
        }

        public ulong ReadUInt64() => ReadPacked(10);

        public float ReadSingle()
        {
            Require(4);
            float value = BinaryPrimitives.ReadSingleLittleEndian(_buffer.AsSpan(_position));
            _position += 4;
            return value;
        }

        public double ReadDouble()
        {
            Require(8);
            double value = BinaryPrimitives.ReadDoubleLittleEndian(_buffer.AsSpan(_position));
            _position += 8;
            return value;
        }

        public string ReadStringAllocated()
        {
            int count = ReadCount();
            if (count < 0) return null;
            string value = Encoding.UTF8.GetString(_buffer, _position, count);
            _position += count;
            return value;
        }

        /// <summary>Reads an element count, then each element through its registered reader.</summary>
        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadCount();
            if (count < 0) return null;
            if (count == 0) return Array.Empty<T>();
            Func<Reader, T> read = GenericReader<T>.Read;
            if (read == null) throw new InvalidOperationException($"No reader is registered for {typeof(T).FullName}.");
            var value = new T[count];
            for (int i = 0; i < count; i++) value[i] = read(this);
            return value;
        }

        public byte[] ReadUInt8ArrayAndSizeAllocated()
        {
            int count = ReadCount();
            if (count < 0) return null;
            var value = new byte[count];
            Buffer.BlockCopy(_buffer, _position, value, 0, count);
            _position += count;
            return value;
        }

        /// <summary>A length prefix: -1 for null, otherwise no more than the bytes left.</summary>
        private int ReadCount()
        {
            int count = ReadInt32();
            if (count < -1 || count > Remaining) throw new InvalidDataException("A length prefix exceeds the data left.");
            return count;
        }

        private ulong ReadPacked(int maximumBytes)
        {
            ulong value = 0;
            for (int i = 0; i < maximumBytes; i++)
            {
                byte next = ReadUInt8Unpacked();
                value |= (ulong)(next & 0x7F) << (7 * i);
                if ((next & 0x80) == 0) return value;
            }
            throw new InvalidDataException("A packed integer is too long.");
        }

        private void Require(int count)
        {
            if (_end - _position < count) throw new EndOfStreamException("The message ended before all of its fields were read.");
        }
    }
}
