// Stand-in for FishNet.Serializing.GenericReader<T>: the one read delegate per type that
// messages and arrays are read through. Built-in types come preset; others are set at start by
// the generated serializers through SetRead.
using System;

namespace FishNet.Serializing
{
    public static partial class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; } = BuiltInSerializers.GetReader<T>();

        public static void SetRead(Func<Reader, T> read) => Read = read;
    }
}
