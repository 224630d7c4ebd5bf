// Part of the FishNet stand-in: the writers and readers that FishNet provides for built-in types
// (the elements of byte[], int[], uint[] and ulong[] arrays, and the plain field types).
using System;
using System.Collections.Generic;

namespace FishNet.Serializing
{
    internal static partial class BuiltInSerializers
    {
        private static readonly Dictionary<Type, Delegate> Writers = new Dictionary<Type, Delegate>
        {
            { typeof(byte), new Action<Writer, byte>((w, v) => w.WriteUInt8Unpacked(v)) },
            { typeof(bool), new Action<Writer, bool>((w, v) => w.WriteBoolean(v)) },
            { typeof(ushort), new Action<Writer, ushort>((w, v) => w.WriteUInt16(v)) },
            { typeof(int), new Action<Writer, int>((w, v) => w.WriteInt32(v)) },
            { typeof(uint), new Action<Writer, uint>((w, v) => w.WriteUInt32(v)) },
            { typeof(long), new Action<Writer, long>((w, v) => w.WriteInt64(v)) },
            { typeof(ulong), new Action<Writer, ulong>((w, v) => w.WriteUInt64(v)) },
            { typeof(float), new Action<Writer, float>((w, v) => w.WriteSingle(v)) },
            { typeof(double), new Action<Writer, double>((w, v) => w.WriteDouble(v)) },
            { typeof(string), new Action<Writer, string>((w, v) => w.WriteString(v)) },
        };

        private static readonly Dictionary<Type, Delegate> Readers = new Dictionary<Type, Delegate>
        {
            { typeof(byte), new Func<Reader, byte>(r => r.ReadUInt8Unpacked()) },
            { typeof(bool), new Func<Reader, bool>(r => r.ReadBoolean()) },
            { typeof(ushort), new Func<Reader, ushort>(r => r.ReadUInt16()) },
            { typeof(int), new Func<Reader, int>(r => r.ReadInt32()) },
            { typeof(uint), new Func<Reader, uint>(r => r.ReadUInt32()) },
            { typeof(long), new Func<Reader, long>(r => r.ReadInt64()) },
            { typeof(ulong), new Func<Reader, ulong>(r => r.ReadUInt64()) },
            { typeof(float), new Func<Reader, float>(r => r.ReadSingle()) },
            { typeof(double), new Func<Reader, double>(r => r.ReadDouble()) },
            { typeof(string), new Func<Reader, string>(r => r.ReadStringAllocated()) },
        };

        /// <summary>
        /// GetWriter and GetReader give null for every type but these ten, Vector3 and Quaternion
        /// among them, unlike FishNet, which has built-in writers and readers for those Unity types
        /// too.
        /// </summary>
        internal static Action<Writer, T> GetWriter<T>() =>
            Writers.TryGetValue(typeof(T), out Delegate write) ? (Action<Writer, T>)write : null;

        internal static Func<Reader, T> GetReader<T>() =>
            Readers.TryGetValue(typeof(T), out Delegate read) ? (Func<Reader, T>)read : null;
    }
}
