// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeUtility (sizes and raw memory of unmanaged types).
using System;
using System.Runtime.CompilerServices;
using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe partial class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => SysUnsafe.SizeOf<T>();
        /// <summary>
        /// Marshal.SizeOf gives the marshalled size, which can differ from the in-memory size Unity
        /// reports: a bool counts 4 bytes here and 1 in Unity.
        /// </summary>
        public static int SizeOf(Type type) => System.Runtime.InteropServices.Marshal.SizeOf(type);
        /// <summary>
        /// Derived from the size, not the layout: a 12-byte struct of three floats gets 8 here,
        /// though its real alignment, which Unity returns, is 4.
        /// </summary>
        public static int AlignOf<T>() where T : struct => Math.Min(8, SysUnsafe.SizeOf<T>());
        public static bool IsUnmanaged<T>() => !RuntimeHelpers.IsReferenceOrContainsReferences<T>();
        public static bool IsBlittable<T>() where T : struct => !RuntimeHelpers.IsReferenceOrContainsReferences<T>();
        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);
        public static void MemMove(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);
        public static void MemClear(void* destination, long size) => new Span<byte>(destination, checked((int)size)).Clear();
        public static int MemCmp(void* ptr1, void* ptr2, long size)
            => new ReadOnlySpan<byte>(ptr1, checked((int)size)).SequenceCompareTo(new ReadOnlySpan<byte>(ptr2, checked((int)size)));
        public static T ReadArrayElement<T>(void* source, int index) => SysUnsafe.Read<T>((byte*)source + (long)index * SysUnsafe.SizeOf<T>());
        public static void WriteArrayElement<T>(void* destination, int index, T value) => SysUnsafe.Write((byte*)destination + (long)index * SysUnsafe.SizeOf<T>(), value);
        public static void* AddressOf<T>(ref T output) where T : struct => SysUnsafe.AsPointer(ref output);
        public static ref T AsRef<T>(void* ptr) where T : struct => ref SysUnsafe.AsRef<T>(ptr);
    }
}
