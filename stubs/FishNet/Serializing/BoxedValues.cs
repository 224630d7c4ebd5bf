// Part of the FishNet stand-in: writes and reads a value known only by its type (an RPC argument,
// a SyncVar's value): the built-in forms for primitives, strings and vectors, else the
// GenericWriter<T>/GenericReader<T> that the generated serializers set.
using System;
using System.Reflection;
using FishNet.Connection;
using UnityEngine;

namespace FishNet.Serializing
{
    internal static class BoxedValues
    {
        private static readonly MethodInfo GenericWrite = typeof(Writer).GetMethod(nameof(Writer.Write));
        private static readonly MethodInfo GenericRead = typeof(Reader).GetMethod(nameof(Reader.Read));

        internal static void Write(Writer writer, Type type, object value)
        {
            if (type == typeof(float)) writer.WriteSingle((float)value);
            else if (type == typeof(double)) writer.WriteDouble((double)value);
            else if (type == typeof(int)) writer.WriteInt32((int)value);
            else if (type == typeof(uint)) writer.WriteUInt32((uint)value);
            else if (type == typeof(long)) writer.WriteInt64((long)value);
            else if (type == typeof(ulong)) writer.WriteUInt64((ulong)value);
            else if (type == typeof(ushort)) writer.WriteUInt16((ushort)value);
            else if (type == typeof(byte)) writer.WriteUInt8Unpacked((byte)value);
            else if (type == typeof(bool)) writer.WriteBoolean((bool)value);
            else if (type == typeof(string)) writer.WriteString((string)value);
            else if (type == typeof(Vector3))
            {
                var v = (Vector3)value;
                writer.WriteSingle(v.x);
                writer.WriteSingle(v.y);
                writer.WriteSingle(v.z);
            }
            else if (type == typeof(NetworkConnection)) writer.WriteInt32(value is NetworkConnection c ? c.ClientId : -1);
            else GenericWrite.MakeGenericMethod(type).Invoke(writer, new[] { value });
        }

        internal static object Read(Reader reader, Type type)
        {
            if (type == typeof(float)) return reader.ReadSingle();
            if (type == typeof(double)) return reader.ReadDouble();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(uint)) return reader.ReadUInt32();
            if (type == typeof(long)) return reader.ReadInt64();
            if (type == typeof(ulong)) return reader.ReadUInt64();
            if (type == typeof(ushort)) return reader.ReadUInt16();
            if (type == typeof(byte)) return reader.ReadUInt8Unpacked();
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(string)) return reader.ReadStringAllocated();
            if (type == typeof(Vector3)) return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (type == typeof(NetworkConnection)) return reader.ReadInt32();
            return GenericRead.MakeGenericMethod(type).Invoke(reader, null);
        }
    }
}
