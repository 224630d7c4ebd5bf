// Stand-in for FishNet.Serializing.GenericWriter<T>: the one write delegate per type that
// messages and arrays are written through. Built-in types come preset; others are set at start by
// the generated serializers through SetWrite.
using System;

namespace FishNet.Serializing
{
    public static partial class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; } = BuiltInSerializers.GetWriter<T>();

        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }
}
