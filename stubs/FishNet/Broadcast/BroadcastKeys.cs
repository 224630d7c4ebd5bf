// Part of the FishNet stand-in: the key that names a broadcast type on the wire, a 32-bit FNV-1a
// hash of the type's full name, so that both peers derive it alike.
using System;

namespace FishNet.Broadcast
{
    internal static partial class BroadcastKeys
    {
        internal static uint Of<T>() => Cache<T>.Key;

        private static uint Compute(Type type)
        {
            uint hash = 2166136261;
            foreach (char c in type.FullName ?? type.Name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        private static class Cache<T>
        {
            internal static readonly uint Key = Compute(typeof(T));
        }
    }
}
