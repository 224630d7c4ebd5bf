/*
 * Field-only value types for voxel cells, light queue nodes, micro-voxel records and property
 * containers. Records point at one another through int alias, index and key fields instead of
 * object references. They have no behavior, so any rule on their values is kept by the code that
 * fills them.
 */
using System;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Unknown is the first member and has value 0, so a default-initialized field of this type
    /// reads as Unknown until it is set.
    /// </summary>
    internal enum NativeBeforeImageLineage
    {
        Unknown,
        InitialBaseline,
        AcceptedJournal
    }

    /// <summary>
    /// Key is a ushort, while the key fields of NativeReadyBinding and NativeReadyCell are int, so
    /// storing one of those keys here needs an explicit cast.
    /// </summary>
    internal struct NativeCurrentCell
    {
        internal Voxel Value;
        internal ushort Key;
    }

    internal struct NativeReadyBinding
    {
        internal NativeReadyWriteDefinitionFacts Facts;
        internal int Key;
        internal byte CachedLight;
    }

    /// <summary>
    /// Carries one cell twice, as Initial beside Projected, each with its own int key, so a
    /// consumer can compare the starting and projected state of a cell from this struct alone.
    /// </summary>
    internal struct NativeReadyCell
    {
        internal int Alias;
        internal int Index;
        internal Voxel Initial;
        internal Voxel Projected;
        internal int InitialKey;
        internal int ProjectedKey;
    }

    /// <summary>
    /// Light is a full int, unlike the byte CachedLight in NativeReadyBinding, so the type puts no
    /// 0 to 255 bound on a node's value.
    /// </summary>
    internal struct NativeLightQueueNode
    {
        internal int Member;
        internal int Index;
        internal int Light;
    }

    internal struct NativeMicroInstanceValue
    {
        internal int PrototypeAlias;
        internal int DefinitionKey;
        internal int Layout;
        internal int Height;
        internal int Flags;
        internal int GridAlias;
        internal int PaletteAlias;
        internal int ColorAlias;
        internal int Count;
    }

    internal struct NativeMicroPrototypeValue
    {
        internal int SideAlias;
        internal int FaceHashAlias;
        internal int Flags;
        internal int MinY;
        internal int MaxY;
        internal int CenterX;
        internal int CenterY;
        internal int CenterZ;
        internal int ExtentX;
        internal int ExtentY;
        internal int ExtentZ;
    }

    internal struct NativeMicroSideValue
    {
        internal int Vertices;
        internal int UVs;
        internal int Colors;
    }

    /// <summary>
    /// Every field is an int, and bucket and entry storage are reached through alias values rather
    /// than held as arrays. That keeps the struct unmanaged and copyable by value.
    /// </summary>
    internal struct NativeMicroMapValue
    {
        internal int BucketAlias;
        internal int EntryAlias;
        internal int Count;
        internal int FreeList;
        internal int FreeCount;
        internal int Version;
        internal int ComparerTag;
        internal int KeyView;
        internal int ValueView;
        internal int SyncAlias;
    }

    internal struct NativeMicroListValue
    {
        internal int Kind;
        internal int ArrayAlias;
        internal int Size;
        internal int Version;
        internal int SyncAlias;
    }

    internal struct NativeMicroEntryValue
    {
        internal int Hash;
        internal int Next;
        internal int Key;
        internal int MicroAlias;
    }

    internal struct NativePropertyContainer
    {
        internal int Kind;
        internal int HashAlias;
        internal int EntryAlias;
        internal int InitialSize;
        internal int NextFree;
    }

    /// <summary>
    /// Next is an int link rather than a reference, so entries chain through indices that the
    /// filling code must keep in range.
    /// </summary>
    internal struct NativePropertyEntry
    {
        internal int SourceKey;
        internal int Next;
        internal int InnerAlias;
        internal int StringAlias;
        internal int FloatBits;
        internal int KeyOrdinal;
    }
}
