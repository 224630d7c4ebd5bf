/*
 * Checks that stored value records still match the live micro-voxel objects they describe. It
 * reads private fields of Dictionary and List through reflection and compares them field by field.
 * NativeCurrentMicroLayout resolves and vets those private fields once, and Qualify checks struct
 * sizes and field counts, so a different runtime layout fails with NotSupportedException.
 * NativeMicroGraph rebuilds compact records from the live objects, turning each object reference
 * into its index in a directory list, and RequireCore compares them with a
 * NativeCurrentMicroValues, throwing on the first difference or once the Stopwatch deadline
 * passes. NativeCurrentMicroImage holds such values with their storage reservation, bound to the
 * thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Bootstrap
{
    internal static class NativeMicroGraph
    {
        /// <summary>
        /// Deadline guard called inside every comparison loop. `end` is a raw Stopwatch timestamp,
        /// so a caller must build it from Stopwatch.GetTimestamp plus a tick count, not from
        /// DateTime ticks.
        /// </summary>
        internal static void Tick(long end) { if (Stopwatch.GetTimestamp() >= end) throw new TimeoutException("Original CURRENT Micro expiry elapsed."); }
        /// <summary>
        /// Maps an object reference to its position in a directory list, using identity rather than
        /// Equals. Null becomes -1, so a null field and a null stored alias compare equal. A
        /// non-null object missing from the directory throws, so every directory must already hold
        /// every object its records point to.
        /// </summary>
        internal static int Find<T>(List<T> directory, T value, long end) where T : class
        {
            if (value == null) return -1;
            for (int i = 0; i < directory.Count; i++) { Tick(end); if (ReferenceEquals(directory[i], value)) return i; }
            throw new InvalidOperationException("CURRENT Micro native reference alias changed.");
        }
        /// <summary>
        /// Each grid is 64 words of 64 bits, 4096 cells. The stored count must equal the number of
        /// set bits, which is what makes `count` a trustworthy occupancy figure.
        /// </summary>
        internal static void ValidateGridCount(MicroVoxels value, long end)
        {
            Need(value.gridData != null && value.gridData.Length == 64);
            int bits = 0;
            // Clears the lowest set bit on each pass, so the loop runs once per set bit. For
            // example, 0b1011 becomes 0b1010, then 0b1000, then 0, which adds 3.
            foreach (ulong w in value.gridData) { Tick(end); ulong x = w; while (x != 0UL) { x &= x - 1UL; bits++; } }
            Need(bits == value.count);
        }
        /// <summary>
        /// Every structural mismatch in RequireCore funnels through here, so callers see a single
        /// InvalidOperationException type for "live data differs from the stored values".
        /// </summary>
        internal static void Need(bool valid) { if (!valid) throw new InvalidOperationException("CURRENT Micro physical source graph changed."); }
        /// <summary>
        /// Compares bit patterns instead of using ==. This makes a NaN equal to an identical NaN,
        /// and makes +0 and -0 count as different, so the match is exact at the bit level.
        /// </summary>
        internal static bool Float(float a, float b) { return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b); }
        /// <summary>
        /// ComparerTag is compared even though MapValue always writes 0. RequireMap rejects any map
        /// with a custom comparer, so a stored record with any other tag fails here.
        /// </summary>
        internal static bool Same(NativeMicroMapValue a, NativeMicroMapValue b) { return a.BucketAlias == b.BucketAlias && a.EntryAlias == b.EntryAlias && a.Count == b.Count && a.FreeList == b.FreeList && a.FreeCount == b.FreeCount && a.Version == b.Version && a.ComparerTag == b.ComparerTag && a.KeyView == b.KeyView && a.ValueView == b.ValueView && a.SyncAlias == b.SyncAlias; }
        internal static bool Same(NativeMicroEntryValue a, NativeMicroEntryValue b) { return a.Hash == b.Hash && a.Next == b.Next && a.Key == b.Key && a.MicroAlias == b.MicroAlias; }
        internal static bool Same(NativeMicroInstanceValue a, NativeMicroInstanceValue b) { return a.PrototypeAlias == b.PrototypeAlias && a.DefinitionKey == b.DefinitionKey && a.Layout == b.Layout && a.Height == b.Height && a.Flags == b.Flags && a.GridAlias == b.GridAlias && a.PaletteAlias == b.PaletteAlias && a.ColorAlias == b.ColorAlias && a.Count == b.Count; }
        internal static bool Same(NativeMicroPrototypeValue a, NativeMicroPrototypeValue b) { return a.SideAlias == b.SideAlias && a.FaceHashAlias == b.FaceHashAlias && a.Flags == b.Flags && a.MinY == b.MinY && a.MaxY == b.MaxY && a.CenterX == b.CenterX && a.CenterY == b.CenterY && a.CenterZ == b.CenterZ && a.ExtentX == b.ExtentX && a.ExtentY == b.ExtentY && a.ExtentZ == b.ExtentZ; }
        internal static bool Same(NativeMicroSideValue a, NativeMicroSideValue b) { return a.Vertices == b.Vertices && a.UVs == b.UVs && a.Colors == b.Colors; }
        internal static bool Same(NativeMicroListValue a, NativeMicroListValue b) { return a.Kind == b.Kind && a.ArrayAlias == b.ArrayAlias && a.Size == b.Size && a.Version == b.Version && a.SyncAlias == b.SyncAlias; }
        /// <summary>
        /// RequireMap runs first, so the reflection reads below only ever see a plain
        /// Dictionary&lt;int, MicroVoxels&gt; with no custom comparer. The bucket and entry arrays
        /// and the sync object are recorded as directory indices. KeyView and ValueView only record
        /// whether the cached Keys/Values collections have been created (1) or not (0).
        /// </summary>
        internal static NativeMicroMapValue MapValue(NativeMicroSourceDirectories o, Dictionary<int, MicroVoxels> map, long end)
        {
            NativeCurrentMicroLayout.RequireMap(map);
            return new NativeMicroMapValue { BucketAlias = Find(o.Integers, (int[])NativeCurrentMicroLayout.Buckets.GetValue(map), end), EntryAlias = Find(o.Entries, (Array)NativeCurrentMicroLayout.Entries.GetValue(map), end), Count = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.Count, map), FreeList = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.FreeList, map), FreeCount = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.FreeCount, map), Version = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.Version, map), ComparerTag = 0, KeyView = NativeCurrentMicroLayout.Keys.GetValue(map) != null ? 1 : 0, ValueView = NativeCurrentMicroLayout.Values.GetValue(map) != null ? 1 : 0, SyncAlias = Find(o.Syncs, NativeCurrentMicroLayout.Sync.GetValue(map), end) };
        }
        /// <summary>
        /// Reads one slot of the dictionary's private entry array, including slots that are free.
        /// The stored value is resolved against the Instances directory, so a free slot with a null
        /// value gets alias -1.
        /// </summary>
        internal static NativeMicroEntryValue EntryValue(NativeMicroSourceDirectories o, Array entries, int index, long end)
        {
            object e = entries.GetValue(index);
            try { return new NativeMicroEntryValue { Hash = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.EntryHash, e), Next = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.EntryNext, e), Key = NativeCurrentMicroLayout.Integer(NativeCurrentMicroLayout.EntryKey, e), MicroAlias = Find(o.Instances, (MicroVoxels)NativeCurrentMicroLayout.EntryValue.GetValue(e), end) }; } finally { e = null; }
        }
        /// <summary>
        /// Packs three booleans into Flags: needsMeshDataUpdate = 1, isShared = 2, placedInCell =
        /// 4. For example, a shared instance placed in a cell gives 2 | 4 = 6. Arrays and the
        /// prototype become directory indices, and secondaryType is looked up by identity in
        /// Definitions.
        /// </summary>
        internal static NativeMicroInstanceValue InstanceValue(NativeMicroSourceDirectories o, MicroVoxels value, long end) { return new NativeMicroInstanceValue { PrototypeAlias = Find(o.Prototypes, value.prototype, end), DefinitionKey = Find(o.Definitions, value.secondaryType, end), Layout = (int)value.layout, Height = value.secondaryTypeHeight, Flags = (value.needsMeshDataUpdate ? 1 : 0) | (value.isShared ? 2 : 0) | (value.placedInCell ? 4 : 0), GridAlias = Find(o.Words, value.gridData, end), PaletteAlias = Find(o.Colors, value.palette, end), ColorAlias = Find(o.Bytes, value.colorIndices, end), Count = value.count }; }
        /// <summary>
        /// Bounds centre and extents are stored as raw float bits, so Same compares them exactly,
        /// in the same way as Float. Flags packs hasColors = 1 and isSlab = 2.
        /// </summary>
        internal static NativeMicroPrototypeValue PrototypeValue(NativeMicroSourceDirectories o, MicroVoxelsPrototype value, long end)
        { Vector3 center = value.bounds.center; Vector3 ext = value.bounds.extents; return new NativeMicroPrototypeValue { SideAlias = Find(o.Sides, value.sidesVertexData, end), FaceHashAlias = Find(o.Words, value.faceHashes, end), Flags = (value.hasColors ? 1 : 0) | (value.isSlab ? 2 : 0), MinY = value.slabMinY, MaxY = value.slabMaxY, CenterX = BitConverter.SingleToInt32Bits(center.x), CenterY = BitConverter.SingleToInt32Bits(center.y), CenterZ = BitConverter.SingleToInt32Bits(center.z), ExtentX = BitConverter.SingleToInt32Bits(ext.x), ExtentY = BitConverter.SingleToInt32Bits(ext.y), ExtentZ = BitConverter.SingleToInt32Bits(ext.z) }; }
        /// <summary>
        /// All three per-side lists are resolved in the shared Lists directory, which holds
        /// Vector3, Vector2 and Color32 lists together, so the alias alone does not tell the kind.
        /// ListValue records the kind separately.
        /// </summary>
        internal static NativeMicroSideValue SideValue(NativeMicroSourceDirectories o, MicroVoxelsPrototype.SideVertexData value, long end) { return new NativeMicroSideValue { Vertices = Find<object>(o.Lists, value.vertices, end), UVs = Find<object>(o.Lists, value.uvs, end), Colors = Find<object>(o.Lists, value.colors, end) }; }
        /// <summary>
        /// The kind is 0 for List&lt;Vector3&gt;, 1 for List&lt;Vector2&gt; and 2 for
        /// List&lt;Color32&gt;. It picks both the private fields to read and the directory that
        /// must contain the backing array.
        /// </summary>
        internal static NativeMicroListValue ListValue(NativeMicroSourceDirectories o, object value, long end)
        {
            int kind = NativeCurrentMicroLayout.ListKind(value); Array items = NativeCurrentMicroLayout.Items(value, kind);
            // Resolved before the size check. A null backing array finds as -1 here and is then
            // rejected on the next line.
            int alias = kind == 0 ? Find(o.Vertices, (Vector3[])items, end) : kind == 1 ? Find(o.UVs, (Vector2[])items, end) : Find(o.Colors, (Color32[])items, end);
            // The list's logical size must lie within its backing array. For example, _size 5 with
            // an _items length of 8 passes, while 9 or -1 throws.
            int size = NativeCurrentMicroLayout.ListSize(value, kind); if (items == null || size < 0 || size > items.Length) throw new InvalidOperationException("CURRENT Micro list count/backing invalid.");
            return new NativeMicroListValue { Kind = kind, ArrayAlias = alias, Size = size, Version = NativeCurrentMicroLayout.ListVersion(value, kind), SyncAlias = Find(o.Syncs, NativeCurrentMicroLayout.ListSync(value, kind), end) };
        }
        /// <summary>
        /// A byte estimate charged against the storage budget: 256 per map, 64 per list, and 128
        /// per entry slot, counting the full array length rather than the live count. For example,
        /// 2 maps, 3 lists and entry arrays of length 3 and 7 give 512 + 192 + 1280 = 1984. checked
        /// arithmetic turns overflow into OverflowException.
        /// </summary>
        internal static long BoxBytes(NativeMicroSourceDirectories o)
        {
            long bytes = checked(256L * o.Maps.Count + 64L * o.Lists.Count);
            foreach (Array entry in o.Entries) bytes = checked(bytes + 128L * entry.Length);
            return bytes;
        }
        /// <summary>
        /// Charges the estimate to the growing reservation before comparing anything, so the charge
        /// stays even if the comparison then throws. A zero estimate skips Add.
        /// </summary>
        internal static void Require(NativeMicroSourceDirectories o, NativeCurrentMicroValues s, long end, IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation storage)
        {
            long bytes = BoxBytes(o); if (bytes > 0L) storage.Add(bytes); RequireCore(o, s, end);
        }
        /// <summary>
        /// In this overload no bytes are charged here. The lease's RequirePass is called on the
        /// directories and values before the comparison runs.
        /// </summary>
        internal static void RequirePrepaid(NativeMicroSourceDirectories o, NativeCurrentMicroValues s, long end, NativeCurrentMicroSource.PassiveExportLease lease)
        {
            lease.RequirePass(o, s); RequireCore(o, s, end);
        }
        /// <summary>
        /// Same as the lease overload, but the prepaid check is done by the
        /// NativeCurrentMicroPrepared owner before RequireCore runs.
        /// </summary>
        internal static void RequirePrepaid(NativeMicroSourceDirectories o, NativeCurrentMicroValues s, long end, NativeCurrentMicroPrepared owner)
        {
            owner.RequirePrepaidPass(o, s); RequireCore(o, s, end);
        }
        /// <summary>
        /// Comparison order is fixed: shape, then object records, then raw array contents. Any
        /// difference throws through Need, and the deadline through Tick.
        /// </summary>
        private static void RequireCore(NativeMicroSourceDirectories o, NativeCurrentMicroValues s, long end)
        {
            // Every stored array must be exactly as long as its directory, and Version must be 1.
            // Sync objects only need to match in number, because the syncs are compared only as
            // aliases inside map and list records.
            Need(s != null && s.Version == 1 && s.Maps.Length == o.Maps.Count && s.Entries.Length == o.Entries.Count && s.Instances.Length == o.Instances.Count && s.Prototypes.Length == o.Prototypes.Count && s.Sides.Length == o.Sides.Count && s.Lists.Length == o.Lists.Count && s.Integers.Length == o.Integers.Count && s.Words.Length == o.Words.Count && s.Vertices.Length == o.Vertices.Count && s.UVs.Length == o.UVs.Count && s.Colors.Length == o.Colors.Count && s.Bytes.Length == o.Bytes.Count && s.DefinitionKeys.Length == o.Definitions.Count && s.SyncCount == o.Syncs.Count);
            for (int i = 0; i < o.Maps.Count; i++) { Tick(end); Need(Same(MapValue(o, o.Maps[i], end), s.Maps[i])); }
            for (int i = 0; i < o.Entries.Count; i++)
            {
                Need(o.Entries[i].Length == s.Entries[i].Length);
                for (int j = 0; j < o.Entries[i].Length; j++) { Tick(end); Need(Same(EntryValue(o, o.Entries[i], j, end), s.Entries[i][j])); }
            }
            // The grid bit count is checked before the record comparison, so an instance whose
            // count disagrees with its grid fails even if the stored record repeats the same wrong
            // count.
            for (int i = 0; i < o.Instances.Count; i++) { Tick(end); ValidateGridCount(o.Instances[i], end); Need(Same(InstanceValue(o, o.Instances[i], end), s.Instances[i])); }
            for (int i = 0; i < o.Prototypes.Count; i++) { Tick(end); Need(Same(PrototypeValue(o, o.Prototypes[i], end), s.Prototypes[i])); }
            for (int i = 0; i < o.Sides.Count; i++)
            {
                Need(o.Sides[i].Length == s.Sides[i].Length);
                for (int j = 0; j < o.Sides[i].Length; j++) { Tick(end); Need(Same(SideValue(o, o.Sides[i][j], end), s.Sides[i][j])); }
            }
            for (int i = 0; i < o.Lists.Count; i++) { Tick(end); Need(Same(ListValue(o, o.Lists[i], end), s.Lists[i])); }
            // The lengths of the outer arrays are checked without Tick, so an empty inner array
            // never reaches the deadline check. Only per-element work is timed.
            for (int i = 0; i < o.Integers.Count; i++) { Need(o.Integers[i].Length == s.Integers[i].Length); for (int j = 0; j < o.Integers[i].Length; j++) { Tick(end); Need(o.Integers[i][j] == s.Integers[i][j]); } }
            for (int i = 0; i < o.Words.Count; i++) { Need(o.Words[i].Length == s.Words[i].Length); for (int j = 0; j < o.Words[i].Length; j++) { Tick(end); Need(o.Words[i][j] == s.Words[i][j]); } }
            // Vectors are compared one component at a time with Float, so -0 against +0, or two
            // different NaN payloads, count as a change.
            for (int i = 0; i < o.Vertices.Count; i++) { Need(o.Vertices[i].Length == s.Vertices[i].Length); for (int j = 0; j < o.Vertices[i].Length; j++) { Tick(end); Vector3 a = o.Vertices[i][j], b = s.Vertices[i][j]; Need(Float(a.x, b.x) && Float(a.y, b.y) && Float(a.z, b.z)); } }
            for (int i = 0; i < o.UVs.Count; i++) { Need(o.UVs[i].Length == s.UVs[i].Length); for (int j = 0; j < o.UVs[i].Length; j++) { Tick(end); Vector2 a = o.UVs[i][j], b = s.UVs[i][j]; Need(Float(a.x, b.x) && Float(a.y, b.y)); } }
            // Color32 is compared channel by channel, all four bytes.
            for (int i = 0; i < o.Colors.Count; i++) { Need(o.Colors[i].Length == s.Colors[i].Length); for (int j = 0; j < o.Colors[i].Length; j++) { Tick(end); Color32 a = o.Colors[i][j], b = s.Colors[i][j]; Need(a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a); } }
            for (int i = 0; i < o.Bytes.Count; i++) { Need(o.Bytes[i].Length == s.Bytes[i].Length); for (int j = 0; j < o.Bytes[i].Length; j++) { Tick(end); Need(o.Bytes[i][j] == s.Bytes[i][j]); } }
        }
    }
    /// <summary>
    /// Holds one set of comparable values together with the storage reservation that paid for them.
    /// Every use must be on the creating thread, and passive loans must all be returned before
    /// Dispose will release anything.
    /// </summary>
    internal sealed class NativeCurrentMicroImage : NativeCurrentMicroValues, IDisposable
    {
        internal readonly IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget Budget;
        private IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation _storage;
        private readonly long _end;
        private bool _closed;
        private int _passiveLoans;
        /// <summary>
        /// Captured by the field initializer during construction, so the creating thread becomes
        /// the only thread allowed to use or dispose the image.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        internal NativeCurrentMicroImage(IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget budget, IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation storage, long end) { Budget = budget; _storage = storage; _end = end; }
        internal long OriginalEnd { get { return _end; } }
        internal IxdeZa.Integrations.VoxelPlay4.NativeStorageBudget.GrowingReservation PassiveStorage { get { return _storage; } }
        /// <summary>
        /// Calls Check first, so a closed, expired or foreign-thread image cannot be lent. The loan
        /// counter is checked, so overflow throws rather than wrapping.
        /// </summary>
        internal void AddPassiveLoan() { Check(); _passiveLoans = checked(_passiveLoans + 1); }
        /// <summary>
        /// Does not call Check, so a loan can still be returned after the deadline has passed. It
        /// requires the owning thread and a positive count, so an extra return throws instead of
        /// going negative.
        /// </summary>
        internal void ReturnPassiveLoan() { if (_thread != Thread.CurrentThread.ManagedThreadId || _passiveLoans <= 0) throw new InvalidOperationException("CURRENT Micro passive image loan ownership changed."); _passiveLoans--; }
        /// <summary>
        /// The order matters: closed state, thread and a null reservation are tested first. Then
        /// the reservation must still belong to Budget, and only then is the deadline tested, which
        /// throws TimeoutException instead of InvalidOperationException.
        /// </summary>
        internal void Check() { if (_closed || _thread != Thread.CurrentThread.ManagedThreadId || _storage == null) throw new InvalidOperationException("CURRENT Micro image closed/foreign thread."); _storage.RequireTransferOwner(Budget); if (Stopwatch.GetTimestamp() >= _end) throw new TimeoutException("Original CURRENT Micro expiry elapsed."); }
        /// <summary>
        /// Copy charges go to the same reservation that Dispose later releases.
        /// </summary>
        internal void ReserveCopy(long bytes) { Check(); _storage.Add(bytes); }
        /// <summary>
        /// The thread and loan checks come before the `_closed` test, so even a repeated Dispose
        /// from another thread, or while loans are live, throws. Otherwise, a second Dispose
        /// returns quietly.
        /// </summary>
        public void Dispose()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT Micro image foreign-thread cleanup.");
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT Micro image has live passive loans.");
            if (_closed) return;
            // Clears the inherited arrays so that later readers see null instead of stale data,
            // then disposes the reservation once.
            MemberRoots = null; MemberFlags = null; Maps = null; Entries = null; Instances = null; Prototypes = null; Sides = null; Lists = null; Integers = null; Words = null; Vertices = null; UVs = null; Colors = null; Bytes = null; DefinitionKeys = null;
            if (_storage != null) { _storage.Dispose(); _storage = null; }
            _closed = true;
        }
    }
    /// <summary>
    /// Resolves the private fields of Dictionary&lt;int, MicroVoxels&gt; and of the three List
    /// types once, in static initializers. A field that is missing or has a different shape throws
    /// NotSupportedException there, which reaches callers as TypeInitializationException on the
    /// first use of this class.
    /// </summary>
    internal static class NativeCurrentMicroLayout
    {
        /// <summary>
        /// DeclaredOnly keeps each lookup to the exact type, so fields inherited from a base class
        /// are never matched.
        /// </summary>
        private const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;
        internal static readonly Type MapType = typeof(Dictionary<int, MicroVoxels>);
        internal static readonly System.Reflection.FieldInfo Buckets = Field(MapType, "_buckets", typeof(int[]));
        /// <summary>
        /// The expected type is null because the entry struct type is not public. EntryType is
        /// taken from this field's array element type instead.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo Entries = Field(MapType, "_entries", null);
        internal static readonly System.Reflection.FieldInfo Count = Field(MapType, "_count", typeof(int));
        internal static readonly System.Reflection.FieldInfo FreeList = Field(MapType, "_freeList", typeof(int));
        internal static readonly System.Reflection.FieldInfo FreeCount = Field(MapType, "_freeCount", typeof(int));
        internal static readonly System.Reflection.FieldInfo Version = Field(MapType, "_version", typeof(int));
        internal static readonly System.Reflection.FieldInfo Comparer = Field(MapType, "_comparer", typeof(IEqualityComparer<int>));
        internal static readonly System.Reflection.FieldInfo Keys = Field(MapType, "_keys", typeof(Dictionary<int, MicroVoxels>.KeyCollection));
        internal static readonly System.Reflection.FieldInfo Values = Field(MapType, "_values", typeof(Dictionary<int, MicroVoxels>.ValueCollection));
        internal static readonly System.Reflection.FieldInfo Sync = Field(MapType, "_syncRoot", typeof(object));
        internal static readonly Type EntryType = Entries.FieldType.GetElementType();
        internal static readonly System.Reflection.FieldInfo EntryHash = Field(EntryType, "hashCode", typeof(int));
        internal static readonly System.Reflection.FieldInfo EntryNext = Field(EntryType, "next", typeof(int));
        internal static readonly System.Reflection.FieldInfo EntryKey = Field(EntryType, "key", typeof(int));
        internal static readonly System.Reflection.FieldInfo EntryValue = Field(EntryType, "value", typeof(MicroVoxels));
        internal static readonly System.Reflection.FieldInfo KeyOwner = Field(typeof(Dictionary<int, MicroVoxels>.KeyCollection), "_dictionary", MapType);
        internal static readonly System.Reflection.FieldInfo ValueOwner = Field(typeof(Dictionary<int, MicroVoxels>.ValueCollection), "_dictionary", MapType);
        internal static readonly System.Reflection.FieldInfo V3Items = Field(typeof(List<Vector3>), "_items", typeof(Vector3[]));
        internal static readonly System.Reflection.FieldInfo V3Size = Field(typeof(List<Vector3>), "_size", typeof(int));
        internal static readonly System.Reflection.FieldInfo V3Version = Field(typeof(List<Vector3>), "_version", typeof(int));
        internal static readonly System.Reflection.FieldInfo V3Sync = Field(typeof(List<Vector3>), "_syncRoot", typeof(object));
        internal static readonly System.Reflection.FieldInfo V2Items = Field(typeof(List<Vector2>), "_items", typeof(Vector2[]));
        internal static readonly System.Reflection.FieldInfo V2Size = Field(typeof(List<Vector2>), "_size", typeof(int));
        internal static readonly System.Reflection.FieldInfo V2Version = Field(typeof(List<Vector2>), "_version", typeof(int));
        internal static readonly System.Reflection.FieldInfo V2Sync = Field(typeof(List<Vector2>), "_syncRoot", typeof(object));
        internal static readonly System.Reflection.FieldInfo ColorItems = Field(typeof(List<Color32>), "_items", typeof(Color32[]));
        internal static readonly System.Reflection.FieldInfo ColorSize = Field(typeof(List<Color32>), "_size", typeof(int));
        internal static readonly System.Reflection.FieldInfo ColorVersion = Field(typeof(List<Color32>), "_version", typeof(int));
        internal static readonly System.Reflection.FieldInfo ColorSync = Field(typeof(List<Color32>), "_syncRoot", typeof(object));
        /// <summary>
        /// Accepts a field only if it is an instance field declared on `owner`, has the expected
        /// type when one is given, is backed by the runtime's own FieldInfo class, and has a name
        /// of at most 64 characters.
        /// </summary>
        private static System.Reflection.FieldInfo Field(Type owner, string name, Type expected)
        {
            if (owner == null) throw new NotSupportedException("CURRENT Micro missing exact native type.");
            System.Reflection.FieldInfo f = owner.GetField(name, F);
            if (f == null || f.IsStatic || f.DeclaringType != owner || (expected != null && f.FieldType != expected || f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || f.Name.Length > 64)) throw new NotSupportedException("CURRENT Micro native field profile changed: " + name);
            return f;
        }
        /// <summary>
        /// A 64-bit process is required, and each record struct has a fixed upper size. Vector3,
        /// Vector2, Color32 and Bounds must have their usual sizes of 12, 8, 4 and 24 bytes.
        /// </summary>
        internal static int Qualify()
        {
            if (IntPtr.Size != 8 || !Entries.FieldType.IsArray || EntryType == null || !EntryType.IsValueType || EntryHash.FieldType != typeof(int) || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroMapValue>() > 40 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroEntryValue>() > 16 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroInstanceValue>() > 36 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroPrototypeValue>() > 44 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroSideValue>() > 12 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeMicroListValue>() > 20 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Vector3>() != 12 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Vector2>() != 8 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Color32>() != 4 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Bounds>() != 24 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<MicroVoxelsPrototype.SideVertexData>() > 24) throw new NotSupportedException("CURRENT Micro raw stride/profile unsupported.");
            // EntryType is only known at run time, so the generic, parameterless SizeOf<T> is
            // found and closed over it through reflection. The entry must be at most 24 bytes.
            System.Reflection.MethodInfo sizes = typeof(Unity.Collections.LowLevel.Unsafe.UnsafeUtility).GetMethod("SizeOf", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null); if (sizes == null || (int)sizes.MakeGenericMethod(EntryType).Invoke(null, null) > 24) throw new NotSupportedException("CURRENT Micro native dictionary entry exceeds separately-paid24.");
            // Each Check returns its count only when the field count matches exactly. When all of
            // them pass, the sum is 146, which is under the limit of 160.
            int tokens = 0 + Check(MapType, 10) + Check(EntryType, 4) + Check(typeof(MicroVoxels), 11) + Check(typeof(MicroVoxelsPrototype), 7) + Check(typeof(MicroVoxelsPrototype.SideVertexData), 3) + Check(typeof(List<Vector3>), 4) + Check(typeof(List<Vector2>), 4) + Check(typeof(List<Color32>), 4) + Check(typeof(Dictionary<int, MicroVoxels>.KeyCollection), 1) + Check(typeof(Dictionary<int, MicroVoxels>.ValueCollection), 1) + Check(typeof(NativeCurrentMicroValues), 17) + Check(typeof(NativeMicroMapValue), 10) + Check(typeof(NativeMicroEntryValue), 4) + Check(typeof(NativeMicroInstanceValue), 9) + Check(typeof(NativeMicroPrototypeValue), 11) + Check(typeof(NativeMicroSideValue), 3) + Check(typeof(NativeMicroListValue), 5) + Check(typeof(NativeCurrentMicroSource), 18) + Check(typeof(NativeMicroSourceDirectories), 14) + Check(typeof(NativeCurrentMicroImage), 6);
            if (tokens > 160) throw new NotSupportedException("CURRENT Micro metadata occurrence fee exceeded."); return tokens;
        }
        private static int Check(Type type, int count)
        {
            // The fields array is cleared in finally whether the checks pass or throw.
            System.Reflection.FieldInfo[] fields = type.GetFields(F); try { if (fields.Length != count) throw new NotSupportedException("CURRENT Micro closed field count changed: " + type.Name); foreach (System.Reflection.FieldInfo f in fields) if (f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || f.Name.Length > 64) throw new NotSupportedException("CURRENT Micro metadata wrapper/name profile changed."); return fields.Length; } finally { Array.Clear(fields, 0, fields.Length); }
        }
        internal static int Integer(System.Reflection.FieldInfo f, object value) { return (int)f.GetValue(value); }
        /// <summary>
        /// Requires the exact dictionary type with no custom comparer. Cached Keys/Values
        /// collections, when present, must be the exact collection types and must point back to
        /// this same map. A sync root, when present, must be a plain object.
        /// </summary>
        internal static void RequireMap(Dictionary<int, MicroVoxels> map)
        {
            if (map == null || map.GetType() != MapType || Comparer.GetValue(map) != null) throw new NotSupportedException("CURRENT Micro map type/custom comparer unsupported.");
            object keys = Keys.GetValue(map), vals = Values.GetValue(map), sync = Sync.GetValue(map);
            if ((keys != null && (keys.GetType() != typeof(Dictionary<int, MicroVoxels>.KeyCollection) || KeyOwner.GetValue(keys) != (object)map)) || (vals != null && (vals.GetType() != typeof(Dictionary<int, MicroVoxels>.ValueCollection) || ValueOwner.GetValue(vals) != (object)map)) || (sync != null && sync.GetType() != typeof(object))) throw new NotSupportedException("CURRENT Micro cached view/sync owner unsupported.");
        }
        /// <summary>
        /// Uses exact type equality, so a subclass of List&lt;T&gt; is rejected rather than read
        /// through the base class's private fields.
        /// </summary>
        internal static int ListKind(object list) { if (list.GetType() == typeof(List<Vector3>)) return 0; if (list.GetType() == typeof(List<Vector2>)) return 1; if (list.GetType() == typeof(List<Color32>)) return 2; throw new NotSupportedException("CURRENT Micro list subclass/provider unsupported."); }
        /// <summary>
        /// Any kind other than 0 or 1 reads the Color32 fields. ListKind returns only 0, 1 or 2, so
        /// callers must pass its result.
        /// </summary>
        internal static Array Items(object list, int kind) { return (Array)(kind == 0 ? V3Items : kind == 1 ? V2Items : ColorItems).GetValue(list); }
        internal static int ListSize(object list, int kind) { System.Reflection.FieldInfo f = kind == 0 ? V3Size : kind == 1 ? V2Size : ColorSize; return Integer(f, list); }
        internal static int ListVersion(object list, int kind) { System.Reflection.FieldInfo f = kind == 0 ? V3Version : kind == 1 ? V2Version : ColorVersion; return Integer(f, list); }
        /// <summary>
        /// A sync root, when present, must be a plain object. Anything else throws, as RequireMap
        /// does for maps.
        /// </summary>
        internal static object ListSync(object list, int kind) { System.Reflection.FieldInfo f = kind == 0 ? V3Sync : kind == 1 ? V2Sync : ColorSync; object v = f.GetValue(list); if (v != null && v.GetType() != typeof(object)) throw new NotSupportedException("CURRENT Micro list sync provider unsupported."); return v; }
    }
}
