/*
 * Captures VoxelPlay's private deferred voxel-write containers through reflection as plain rows,
 * slots and headers that can be compared field by field. The nested and generic container types
 * are resolved once in static fields. Qualify checks the runtime profile and field shapes before
 * anything is read. Header, Child, Slot and WriteRow then turn each container, its backing arrays
 * and their elements into NativeDeferredNode, NativeDeferredSlot and NativeDeferredWriteRow
 * values. Object references become integers supplied by caller callbacks, and
 * NativeDeferredReferenceComparer gives identity-based equality for keying objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap {
/// <summary>
/// Plain copy of one deferred write, with the voxel type replaced by an integer key supplied by the
/// caller.
/// </summary>
internal struct NativeDeferredWriteRow {
    internal int Index;
    internal int Key;
    internal int Flags;
    internal Color32 Color;
    internal byte Water, Rotation;
    /// <summary>
    /// Compares every field, each Color32 channel separately, so two rows are the same only when
    /// all bytes of the copy match.
    /// </summary>
    internal bool Same(NativeDeferredWriteRow row) {
        return Index == row.Index && Key == row.Key && Flags == row.Flags &&
            Color.r == row.Color.r && Color.g == row.Color.g && Color.b == row.Color.b && Color.a == row.Color.a &&
            Water == row.Water && Rotation == row.Rotation;
    }
}

/// <summary>
/// Value form of one backing-array element; which fields are filled depends on the array kind (see
/// Slot), and Alias is -1 when the element carries no reference.
/// </summary>
internal struct NativeDeferredSlot {
    internal long Key; internal int Hash, Next, Alias, X, Y, Z;
    internal bool Same(NativeDeferredSlot row) {
        return Key == row.Key && Hash == row.Hash && Next == row.Next && Alias == row.Alias &&
            X == row.X && Y == row.Y && Z == row.Z;
    }
}

/// <summary>
/// Header of one container or array: Kind indexes NativeDeferredLayout.Types, A and B hold the
/// alias numbers of its first and second backing arrays or -1, and for array kinds Header sets only
/// Length.
/// </summary>
internal struct NativeDeferredNode {
    internal int Kind, Length, Count, Version, FreeList, FreeCount, Head, Tail, Last, A, B;
    internal NativeDeferredWriteRow[] Writes;
    internal NativeDeferredVegetationRow[] Plants;
    internal NativeDeferredSlot[] Slots;
    internal Array Snapshot;
    internal bool SameHeader(NativeDeferredNode node) {
        return Kind == node.Kind && Length == node.Length && Count == node.Count && Version == node.Version &&
            FreeList == node.FreeList && FreeCount == node.FreeCount && Head == node.Head && Tail == node.Tail &&
            Last == node.Last && A == node.A && B == node.B;
    }
}

internal static class NativeDeferredLayout {
    internal const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Private VoxelPlayEnvironment fields that serve as roots; Root(env, i) reads Names[i], and
    /// index 6 is the stack wrapper whose declared type becomes Wrapper.
    /// </summary>
    internal static readonly string[] Names = {
        "pendingDeferredVoxelWrites", "pendingDeferredVoxelWriteChunks",
        "pendingDeferredVoxelWriteChunkSet", "readyDeferredVoxelWriteHashes",
        "readyDeferredVoxelWriteHashSet", "deferredVoxelWriteRefreshChunks",
        "deferredWriteListStack"
    };
    internal static readonly Type Write = typeof(VoxelPlayEnvironment).GetNestedType("DeferredVoxelWrite", BindingFlags.NonPublic);
    internal static readonly Type Create = typeof(VoxelPlayEnvironment).GetNestedType("DeferredVoxelWriteChunk", BindingFlags.NonPublic);
    internal static readonly Type List = typeof(List<>).MakeGenericType(Write);
    internal static readonly Type Map = typeof(Dictionary<,>).MakeGenericType(typeof(long), List);
    /// <summary>
    /// Static fields initialize in textual order, so Wrapper, Stack and Entry are resolved through
    /// Field while CachedFields is still null and take the direct GetField path.
    /// </summary>
    internal static readonly Type Wrapper = Field(typeof(VoxelPlayEnvironment), Names[6]).FieldType;
    internal static readonly Type Stack = Field(Wrapper, "stack").FieldType;
    internal static readonly Type Entry = Field(Map, "_entries").FieldType.GetElementType();
    internal static readonly Type LongSlot = Field(typeof(HashSet<long>), "_slots").FieldType.GetElementType();
    internal static readonly Type ChunkSlot = Field(typeof(HashSet<VoxelChunk>), "_slots").FieldType.GetElementType();
    /// <summary>
    /// Position in this array is the kind number used throughout: 0 dictionary, 1 list, 2 and 3
    /// queues, 4 and 5 hash sets, 6 wrapper, 7 stack, 8 to 15 backing array types. Kind matches the
    /// exact runtime type, so subclasses are rejected.
    /// </summary>
    internal static readonly Type[] Types = {
        Map, List, typeof(Queue<>).MakeGenericType(Create), typeof(Queue<long>), typeof(HashSet<long>),
        typeof(HashSet<VoxelChunk>), Wrapper, Stack, Write.MakeArrayType(), Entry.MakeArrayType(),
        typeof(int[]), Create.MakeArrayType(), typeof(long[]), LongSlot.MakeArrayType(), ChunkSlot.MakeArrayType(), List.MakeArrayType()
    };
    /// <summary>
    /// Holds the instance fields of kinds 0 to 7 (null for array kinds) and is what Qualify counts;
    /// it must initialize after Types.
    /// </summary>
    private static readonly FieldInfo[][] Fields = BuildFields();
    private static readonly FieldInfo[] CachedFields = CacheFields();

    /// <summary>
    /// Flat list of every instance field of the direct container and element types plus the
    /// environment's root fields, searched linearly by Field. Need throws during type
    /// initialization if more than 128 fields turn up.
    /// </summary>
    static FieldInfo[] CacheFields() {
        List<FieldInfo> all = new List<FieldInfo>(128);
        Type[] direct = { Map, List, Types[2], Types[3], Types[4], Types[5], Wrapper, Stack, Write, Create, Entry, LongSlot, ChunkSlot };
        foreach (Type type in direct) all.AddRange(type.GetFields(Flags));
        for (int i = 0; i < Names.Length; ++i) all.Add(typeof(VoxelPlayEnvironment).GetField(Names[i], Flags));
        Need(all.Count <= 128, "descriptor bound exceeded");
        return all.ToArray();
    }
    static FieldInfo[][] BuildFields() {
        FieldInfo[][] result = new FieldInfo[Types.Length][];
        for (int i = 0; i < result.Length; ++i) if (!Types[i].IsArray) result[i] = Types[i].GetFields(Flags);
        return result;
    }
    internal static FieldInfo Field(Type owner, string name) {
        // Matches on DeclaringType, so a field requested through a derived owner misses the cache
        // and falls back to GetField; an unknown name throws rather than returning null.
        if (CachedFields != null) for (int i = 0; i < CachedFields.Length; ++i) if (CachedFields[i].DeclaringType == owner && CachedFields[i].Name == name) return CachedFields[i];
        return owner.GetField(name, Flags) ?? throw new InvalidOperationException("Unknown deferred field: " + name);
    }
    internal static object Read(object owner, string name) { return Field(owner.GetType(), name).GetValue(owner); }
    /// <summary>
    /// Unboxes straight to int, so a field of any other type throws InvalidCastException.
    /// </summary>
    internal static int Int(object owner, string name) { return (int)Read(owner, name); }
    internal static void Set(object owner, string name, object value) { Field(owner.GetType(), name).SetValue(owner, value); }
    internal static void Need(bool value, string reason) { if (!value) throw new InvalidOperationException("Deferred graph: " + reason); }
    /// <summary>
    /// A null value throws NullReferenceException at GetType.
    /// </summary>
    internal static int Kind(object value) { for (int i = 0; i < Types.Length; ++i) if (value.GetType() == Types[i]) return i; throw new InvalidOperationException("Unsupported deferred concrete type."); }
    /// <summary>
    /// Invokes UnsafeUtility.SizeOf&lt;T&gt; through reflection because the type is known only at
    /// run time.
    /// </summary>
    internal static int Size(Type type) { return (int)typeof(UnsafeUtility).GetMethod("SizeOf", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null).MakeGenericMethod(type).Invoke(null, null); }
    /// <summary>
    /// Throws unless the exact runtime profile matches: platform, 64-bit pointers and core library
    /// module id, then struct sizes, field counts and field types. Run it before any capture, since
    /// every Read below assumes these private names and types.
    /// </summary>
    internal static void Qualify() {
        Need(Application.unityVersion == "6000.6.4f1" && Application.platform == RuntimePlatform.LinuxEditor && IntPtr.Size == 8 &&
            typeof(object).Assembly.ManifestModule.ModuleVersionId == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"), "unknown runtime profile");
        Need(Size(Write) == 32 && Write.GetFields(Flags).Length == 7 && Create.GetFields(Flags).Length == 4 &&
            Size(Create) <= 24 && Size(Entry) <= 24 && Size(ChunkSlot) <= 16 && Size(LongSlot) <= 16 &&
            UnsafeUtility.SizeOf<NativeDeferredWriteRow>() <= 64 && UnsafeUtility.SizeOf<NativeDeferredSlot>() <= 128 &&
            UnsafeUtility.SizeOf<NativeDeferredNode>() <= 128, "unqualified native/DTO stride");
        // Expected field counts for kinds 0 to 7 in Types order, for example 10 for the dictionary
        // and 1 for the wrapper.
        int[] counts = { 10, 4, 6, 6, 8, 8, 1, 4 };
        for (int i = 0; i < counts.Length; ++i) Need(Fields[i].Length == counts[i], "native/BCL field shape changed");
        Need(Field(Write, "voxelIndex").FieldType == typeof(int) && Field(Write, "typeIndex").FieldType == typeof(ushort) &&
            Field(Write, "microVoxels").FieldType == typeof(MicroVoxels) && Field(Write, "color").FieldType == typeof(Color32) &&
            Field(Write, "flags").FieldType == typeof(DeferredVoxelWriteFlags) && Field(Write, "waterLevel").FieldType == typeof(byte) &&
            Field(Write, "rotation").FieldType == typeof(byte), "native write field types changed");
    }
    internal static object Root(VoxelPlayEnvironment env, int i) { return Field(typeof(VoxelPlayEnvironment), Names[i]).GetValue(env); }
    /// <summary>
    /// Returns a container's backing array: branch 0 is the dictionary's entries or a set's slots,
    /// and branch 1 is their int bucket array. Array kinds return null.
    /// </summary>
    internal static object Child(object value, int kind, int branch) {
        switch (kind) {
            case 0: return Read(value, branch == 0 ? "_entries" : "_buckets");
            case 1: return Read(value, "_items");
            case 2: case 3: case 7: return Read(value, "_array");
            case 4: case 5: return Read(value, branch == 0 ? "_slots" : "_buckets");
            case 6: return Read(value, "stack");
            default: return null;
        }
    }
    /// <summary>
    /// 2 for the dictionary and both hash sets, 1 for the other container kinds, 0 for arrays,
    /// matching the branches Child answers.
    /// </summary>
    internal static int Branches(int kind) { return kind == 0 || kind == 4 || kind == 5 ? 2 : (kind < 8 ? 1 : 0); }
    /// <summary>
    /// Rejects containers holding state outside the captured fields: cached key or value views,
    /// sync roots, serialization info, or a non-default comparer. For the dictionary, any stored
    /// comparer at all is rejected.
    /// </summary>
    internal static void External(object value, int kind) {
        if (kind == 0) Need(Read(value, "_keys") == null && Read(value, "_values") == null && Read(value, "_syncRoot") == null, "cached dictionary views/sync state");
        if (kind == 1 || kind == 2 || kind == 3 || kind == 7) Need(Read(value, "_syncRoot") == null, "external sync state");
        if (kind == 4 || kind == 5) Need(Read(value, "_siInfo") == null, "serialization state");
        if (kind == 0) Need(Read(value, "_comparer") == null, "unobserved explicit/nondefault dictionary comparer");
        if (kind == 4) Need(Read(value, "_comparer") == EqualityComparer<long>.Default, "nondefault long set comparer");
        if (kind == 5) Need(Read(value, "_comparer") == EqualityComparer<VoxelChunk>.Default, "nondefault chunk comparer");
    }
    /// <summary>
    /// Arrays get only Length. Containers pass External first, then copy version, count, free list,
    /// queue head and tail, and set last index, by kind. Kind 6 has no _version, so its Version
    /// stays 0. The alias callback numbers each backing array, and B stays -1 for single-branch
    /// kinds.
    /// </summary>
    internal static NativeDeferredNode Header(object value, int kind, Func<object, int> alias) {
        NativeDeferredNode n = new NativeDeferredNode { Kind = kind, A = -1, B = -1 };
        if (kind >= 8) { n.Length = ((Array)value).Length; return n; }
        External(value, kind);
        if (kind != 6) n.Version = Int(value, "_version");
        if (kind == 0) { n.Count = Int(value, "_count"); n.FreeList = Int(value, "_freeList"); n.FreeCount = Int(value, "_freeCount"); }
        if (kind == 1 || kind == 2 || kind == 3 || kind == 7) n.Count = Int(value, "_size");
        if (kind == 2 || kind == 3) { n.Head = Int(value, "_head"); n.Tail = Int(value, "_tail"); }
        if (kind == 4 || kind == 5) { n.Count = Int(value, "_count"); n.Last = Int(value, "_lastIndex"); n.FreeList = Int(value, "_freeList"); }
        n.A = alias(Child(value, kind, 0));
        if (Branches(kind) == 2) n.B = alias(Child(value, kind, 1));
        return n;
    }
    /// <summary>
    /// Maps a voxel type index to the content key of the first binding whose Definition is the same
    /// object. Returns null for an out-of-range index, a null definition, or an unbound one.
    /// </summary>
    internal static string Key(VoxelPlayEnvironment env, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content, ushort index) {
        if (index >= env.voxelDefinitionsCount || index >= env.voxelDefinitions.Length) return null;
        VoxelDefinition value = env.voxelDefinitions[index];
        // The cast tests for a missing reference, and the second test goes through
        // VoxelDefinition's own equality operator.
        if ((object)value == null || value == null) return null;
        for (int i = 0; i < bindings.VoxelBindings.Count; ++i) if ((object)bindings.VoxelBindings[i].Definition == (object)value) return content.GetDeclaration(bindings.VoxelBindings[i].Content).Key.Value;
        return null;
    }
    /// <summary>
    /// Copies one write with the given key in place of typeIndex. Nonnull microVoxels throws
    /// because the row has no place for it. Each unboxing relies on the field types Qualify
    /// checked.
    /// </summary>
    internal static NativeDeferredWriteRow WriteRow(object row, int key) {
        Need(Read(row, "microVoxels") == null, "nonnull MicroVoxels is unsupported");
        return new NativeDeferredWriteRow {
            Index = Int(row, "voxelIndex"), Key = key, Color = (Color32)Read(row, "color"),
            Flags = (int)Read(row, "flags"), Water = (byte)Read(row, "waterLevel"), Rotation = (byte)Read(row, "rotation")
        };
    }
    /// <summary>
    /// True only for an all-zero write including typeIndex 0; the key -1 is not compared. Because
    /// WriteRow runs first, nonnull microVoxels throws here too.
    /// </summary>
    internal static bool Default(object row) { NativeDeferredWriteRow n = WriteRow(row, -1);
        return n.Index == 0 && (ushort)Read(row, "typeIndex") == 0 && n.Color.r == 0 && n.Color.g == 0 && n.Color.b == 0 && n.Color.a == 0 && n.Flags == 0 && n.Water == 0 && n.Rotation == 0; }
    /// <summary>
    /// Compares typeIndex directly and the other fields through rows built with the same key 0, so
    /// the key never decides the result.
    /// </summary>
    internal static bool RawWriteSame(object a, object b) {
        return (ushort)Read(a, "typeIndex") == (ushort)Read(b, "typeIndex") && WriteRow(a, 0).Same(WriteRow(b, 0));
    }
    /// <summary>
    /// Element by array kind: 9 dictionary entry with hash, next, key and its list's alias; 10
    /// bucket value; 11 chunk request with hash and coordinates; 12 long; 13 and 14 set slots, with
    /// 14 numbering its chunk through the chunk callback; 15 a list aliased by reference. Other
    /// kinds return zeros with Alias -1.
    /// </summary>
    internal static NativeDeferredSlot Slot(object value, int kind, Func<object, int> alias, Func<VoxelChunk, int> chunk) {
        NativeDeferredSlot s = new NativeDeferredSlot { Alias = -1 };
        switch (kind) {
            case 9: s.Hash = Int(value, "hashCode"); s.Next = Int(value, "next"); s.Key = (long)Read(value, "key"); s.Alias = alias(Read(value, "value")); break;
            case 10: s.Key = (int)value; break;
            case 11: s.Key = (long)Read(value, "hash"); s.X = Int(value, "chunkX"); s.Y = Int(value, "chunkY"); s.Z = Int(value, "chunkZ"); break;
            case 12: s.Key = (long)value; break;
            case 13: s.Hash = Int(value, "hashCode"); s.Next = Int(value, "next"); s.Key = (long)Read(value, "value"); break;
            case 14: s.Hash = Int(value, "hashCode"); s.Next = Int(value, "next"); s.Alias = chunk((VoxelChunk)Read(value, "value")); break;
            case 15: s.Alias = alias(value); break;
        }
        return s;
    }
}

/// <summary>
/// Compares by reference and hashes with the runtime identity hash, so instances of types that
/// override Equals or GetHashCode stay distinct.
/// </summary>
internal sealed class NativeDeferredReferenceComparer : IEqualityComparer<object> {
    internal static readonly NativeDeferredReferenceComparer Instance = new NativeDeferredReferenceComparer();
    public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
    public int GetHashCode(object value) { return RuntimeHelpers.GetHashCode(value); }
}

/// <summary>
/// Element totals for a checked size estimate; each R row costs 192 when Vegetation is set, else
/// 128.
/// </summary>
internal struct NativeDeferredCounts {
    internal long R, L, O, A, U;
    internal bool Vegetation;
    /// <summary>
    /// Example: Vegetation false, R 10, L 2, O 1, bindings 3, A 4, U 100 gives 131072 + 1280 + 2048
    /// + 512 + 1536 + 1024 + 400 = 137872. Checked arithmetic throws OverflowException instead of
    /// wrapping.
    /// </summary>
    internal long Source(int bindings) {
        return checked(131072L + (Vegetation ? 192L : 128L) * R + 1024L * L + 512L * O + 512L * bindings + 256L * A + 4L * U);
    }
    /// <summary>
    /// Uses the same R, L, O and A weights on a 65536 base, without the bindings and U terms.
    /// </summary>
    internal long Old { get { return checked(65536L + (Vegetation ? 192L : 128L) * R + 1024L * L + 512L * O + 256L * A); } }
}
}
