/*
 * Mirrors the four light queues that VoxelPlayEnvironment keeps in private fields, through
 * reflection whose shape is verified up front. NativeLightQueueLayout resolves and checks those
 * fields once. NativeLightQueueGraph then either Captures the live queues into a
 * NativeLightQueueValues snapshot, or Builds fresh private lists and node arrays from one. Scan
 * re-reads the object graph field by field to prove that it still matches. Chunk references are
 * stored as indices into a caller-supplied members array, so a snapshot only makes sense with that
 * same array. The receipt classes record every guarded array by reference, so a later Require
 * fails if any slot was swapped.
 */
using System;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds reflected handles for the private queue fields. Index 0 is the spread node kind and
    /// index 1 the removal node kind, and Roots follows the environment field order, so root i has
    /// kind i &amp; 1.
    /// </summary>
    sealed class NativeLightQueueLayout
    {
        internal const long Metadata = 65536L;
        const BindingFlags InstanceFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic;
        internal FieldInfo[] Roots = new FieldInfo[4];
        internal FieldInfo[] Values = new FieldInfo[2];
        internal FieldInfo[] Count = new FieldInfo[2];
        internal FieldInfo[] Chunk = new FieldInfo[2];
        internal FieldInfo[] Index = new FieldInfo[2];
        internal Type[] Nodes = new Type[2];
        internal Type[] Lists = new Type[2];
        internal FieldInfo Light;

        /// <summary>
        /// Accepts only a non-static field declared directly on owner, of exactly the expected type
        /// and backed by the runtime's own FieldInfo class. Anything else throws
        /// NotSupportedException naming the field.
        /// </summary>
        static FieldInfo Field(Type owner, string name, Type expected)
        {
            FieldInfo f = owner.GetField(name, InstanceFlags);
            if (f == null || f.IsStatic || f.DeclaringType != owner || f.FieldType != expected ||
                f.GetType().FullName != "System.Reflection.RuntimeFieldInfo")
            {
                throw new NotSupportedException("CURRENT light queue native field changed: " + name);
            }
            return f;
        }

        /// <summary>
        /// Bounds the managed footprint of the helper types. It starts at 13 fields and 32 bytes of
        /// metadata, then adds each type's declared instance field count and 16 bytes plus 8 per
        /// field. For example, a type with 5 fields adds 5 to the count and 56 bytes.
        /// </summary>
        internal static void QualifyManaged()
        {
            int fields = 13;
            long metadata = 32L;
            Type[] helpers = { typeof(NativeLightQueueLayout), typeof(NativeLightQueueLayoutReceipt),
                typeof(NativeLightQueueNode), typeof(NativeLightQueueValues), typeof(NativeLightQueueReceipt),
                typeof(NativeLightQueueGraph), typeof(NativeCurrentLightQueueImage),
                typeof(NativeLightQueueWork),
                typeof(NativeCurrentBoundarySource.LightQueueSource),
                typeof(NativeCurrentBoundarySource.LightQueueSource.PassiveLease),
                typeof(NativeCurrentBoundarySource.LightQueueSource.PrepareCleanup)
            };
            foreach (Type type in helpers)
            {
                FieldInfo[] items = type.GetFields(InstanceFlags);
                // The fetched FieldInfo array is cleared in the finally, whether or not the
                // profile check throws.
                try
                {
                    fields = checked(fields + items.Length); metadata = checked(metadata + 16L + 8L * items.Length);
                    foreach (FieldInfo field in items)
                    {
                        // Among value types only int, long and bool pass; reference-typed fields
                        // are allowed, while pointers and other structs are rejected.
                        if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64 ||
                            field.FieldType.IsPointer || (field.FieldType.IsValueType && field.FieldType != typeof(int) &&
                            field.FieldType != typeof(long) && field.FieldType != typeof(bool)))
                        {
                            throw new NotSupportedException(
                                "CURRENT queue helper field profile unsupported.");
                        }
                    }
                }
                finally { Array.Clear(items, 0, items.Length); }
            }
            // The totals include the starting values, so the helpers together may add at most 147
            // fields.
            if (fields > 160 || metadata > 2048L)
            {
                throw new NotSupportedException("CURRENT queue helper metadata quote exceeded.");
            }
        }

        internal static NativeLightQueueLayout Create()
        {
            // Requires a 64-bit process, a core library whose module version id equals the fixed
            // GUID, and a 12-byte NativeLightQueueNode, which is the per-node size the snapshot
            // charges assume.
            if (IntPtr.Size != 8 || typeof(object).Assembly.ManifestModule.ModuleVersionId != new Guid(
                    "fe1d7a67-0f4f-4d07-8f96-3f4439913bcb") || UnsafeUtility.SizeOf<NativeLightQueueNode>() != 12)
            {
                throw new NotSupportedException("CURRENT light queue runtime/portable layout unsupported.");
            }
            NativeLightQueueLayout l = new NativeLightQueueLayout();
            Type env = typeof(VoxelPlayEnvironment);
            l.Nodes[0] = env.GetNestedType("LightmapAddNode", BindingFlags.NonPublic);
            l.Nodes[1] = env.GetNestedType("LightmapRemovalNode", BindingFlags.NonPublic);
            // The parameterless generic SizeOf is closed over each private node type at run time,
            // because those types can't be named in code.
            MethodInfo size = typeof(UnsafeUtility).GetMethod("SizeOf",
                BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            for (int i = 0; i < 2; i++)
            {
                Type node = l.Nodes[i];
                // Each private node must be a sequential struct of exactly 16 bytes, which matches
                // the 16-byte per-element charge in Capture and Build.
                if (node == null || !node.IsValueType || !node.IsLayoutSequential ||
                    (int)size.MakeGenericMethod(node).Invoke(null, null) != 16)
                {
                    throw new NotSupportedException("CURRENT private light node stride unsupported.");
                }
                FieldInfo[] nested = node.GetFields(InstanceFlags);
                // The spread node must declare exactly two instance fields and the removal node
                // three; the extra one is light, resolved below from Nodes[1].
                try { if (nested.Length != (i == 0 ? 2 : 3)) { throw new NotSupportedException("CURRENT private light node fields changed.");} }
                finally { Array.Clear(nested, 0, nested.Length); }
                l.Lists[i] = typeof(FastList<>).MakeGenericType(node);
                nested = l.Lists[i].GetFields(InstanceFlags);
                // FastList over the node type must have exactly two instance fields, values and
                // count.
                try { if (nested.Length != 2) { throw new NotSupportedException("CURRENT private light list fields changed.");} }
                finally { Array.Clear(nested, 0, nested.Length); }
                l.Values[i] = Field(l.Lists[i], "values", node.MakeArrayType());
                l.Count[i] = Field(l.Lists[i], "count", typeof(int));
                l.Chunk[i] = Field(node, "chunk", typeof(VoxelChunk));
                l.Index[i] = Field(node, "voxelIndex", typeof(int));
            }
            l.Light = Field(l.Nodes[1], "light", typeof(int));
            string[] names = { "sunLightmapSpreadQueue", "sunLightmapRemovalQueue",
                "torchLightmapSpreadQueue", "torchLightmapRemovalQueue" };
            // The names alternate spread and removal, so i & 1 picks the list type: both spread
            // queues use Lists[0] and both removal queues use Lists[1].
            for (int i = 0; i < 4; i++)
            {
                l.Roots[i] = Field(env, names[i], l.Lists[i & 1]);
            }
            return l;
        }
    }

    /// <summary>
    /// Remembers a layout and each of its arrays and elements by reference. Require throws if any
    /// of them has since been replaced, because the layout's arrays remain writable through its
    /// internal fields.
    /// </summary>
    sealed class NativeLightQueueLayoutReceipt
    {
        NativeLightQueueLayout _layout;
        FieldInfo[] _roots, _values, _counts, _chunks, _indices;
        Type[] _nodes, _lists;
        FieldInfo _r0, _r1, _r2, _r3, _v0, _v1, _c0, _c1, _h0, _h1, _i0, _i1, _light;
        Type _n0, _n1, _l0, _l1;
        internal NativeLightQueueLayoutReceipt(NativeLightQueueLayout l)
        {
            _layout = l;
            _roots = l.Roots; _values = l.Values; _counts = l.Count; _chunks = l.Chunk; _indices = l.Index;
            _nodes = l.Nodes; _lists = l.Lists;
            _r0 = l.Roots[0]; _r1 = l.Roots[1]; _r2 = l.Roots[2]; _r3 = l.Roots[3];
            _v0 = l.Values[0]; _v1 = l.Values[1]; _c0 = l.Count[0]; _c1 = l.Count[1];
            _h0 = l.Chunk[0]; _h1 = l.Chunk[1]; _i0 = l.Index[0]; _i1 = l.Index[1];
            _light = l.Light;
            _n0 = l.Nodes[0]; _n1 = l.Nodes[1]; _l0 = l.Lists[0]; _l1 = l.Lists[1];
        }
        internal void Require(NativeLightQueueLayout l)
        {
            NativeBoundaryLayout.Need(
                ReferenceEquals(l, _layout) && ReferenceEquals(l.Roots, _roots) && ReferenceEquals(l.Values, _values) &&
                ReferenceEquals(l.Count, _counts) && ReferenceEquals(l.Chunk, _chunks) &&
                ReferenceEquals(l.Index, _indices) && ReferenceEquals(l.Nodes, _nodes) &&
                ReferenceEquals(l.Lists, _lists) && ReferenceEquals(l.Roots[0], _r0) &&
                ReferenceEquals(l.Roots[1], _r1) && ReferenceEquals(l.Roots[2], _r2) &&
                ReferenceEquals(l.Roots[3], _r3) && ReferenceEquals(l.Values[0], _v0) &&
                ReferenceEquals(l.Values[1], _v1) && ReferenceEquals(l.Count[0], _c0) &&
                ReferenceEquals(l.Count[1], _c1) && ReferenceEquals(l.Chunk[0], _h0) &&
                ReferenceEquals(l.Chunk[1], _h1) && ReferenceEquals(l.Index[0], _i0) &&
                ReferenceEquals(l.Index[1], _i1) && ReferenceEquals(l.Light, _light) &&
                ReferenceEquals(l.Nodes[0], _n0) && ReferenceEquals(l.Nodes[1], _n1) &&
                ReferenceEquals(l.Lists[0], _l0) && ReferenceEquals(l.Lists[1], _l1));
        }
    }

    /// <summary>
    /// Owns one snapshot of the four queues plus the live objects it was read from or built into.
    /// _lists and _arrays hold the distinct list and backing objects by snapshot index, and _chunks
    /// holds the chunk reference seen in each node slot.
    /// </summary>
    sealed class NativeLightQueueGraph
    {
        internal readonly VoxelPlayEnvironment Environment;
        internal readonly NativeLightQueueLayout Layout;
        readonly NativeLightQueueLayoutReceipt _layoutReceipt;
        internal NativeLightQueueValues Snapshot;
        internal NativeLightQueueReceipt Receipt;
        object[] _roots = new object[4], _lists = new object[4];
        Array[] _arrays = new Array[4];
        VoxelChunk[][] _chunks = new VoxelChunk[4][];
        internal NativeLightQueueGraph(VoxelPlayEnvironment env,
            NativeLightQueueLayout layout, NativeLightQueueLayoutReceipt receipt)
        {
            Environment = env; Layout = layout; _layoutReceipt = receipt;
        }

        /// <summary>
        /// Reads the four live queues into a new Snapshot, charging storage as it finds lists and
        /// arrays. It must run before any non-capture Scan, which needs the Receipt set at the end.
        /// </summary>
        internal void Capture(VoxelChunk[] members, NativeStorageBudget budget,
            NativeStorageBudget.GrowingReservation storage)
        {
            _layoutReceipt.Require(Layout);
            storage.Add(4096L);
            Snapshot = new NativeLightQueueValues();
            for (int i = 0; i < 4; i++)
            {
                object list = Layout.Roots[i].GetValue(Environment);
                NativeBoundaryLayout.Need(list != null && list.GetType() == Layout.Lists[i & 1]);
                // Two roots can hold the same list object, and a reference search reuses its
                // index. For example, if both spread roots share one list, Roots[0] and Roots[2]
                // are both 0 and Lists ends at 3.
                int lid = -1;
                for (int j = 0; j < Snapshot.Lists; j++) if (ReferenceEquals(list, _lists[j])) { lid = j; }
                if (lid < 0)
                {
                    // A new list costs 32 bytes and takes the kind of the first root that reaches
                    // it; later roots sharing it must match that kind, as checked below.
                    storage.Add(32L); lid = Snapshot.Lists++; _lists[lid] = list; Snapshot.ListKind[lid] = (byte)(i & 1);
                    Array a = Layout.Values[i & 1].GetValue(list) as Array;
                    NativeBoundaryLayout.Need(a != null && a.GetType() == Layout.Nodes[i & 1].MakeArrayType());
                    // Backing arrays are deduplicated the same way, so lists that share one array
                    // also share one node copy.
                    int bid = -1; for (int j = 0; j < Snapshot.Backings; j++) if (ReferenceEquals(a, _arrays[j])) { bid = j; }
                    if (bid < 0)
                    {
                        // Charges per element 16 bytes for the private node, 12 for the snapshot
                        // node and 8 for the chunk reference kept in _chunks.
                        storage.Add(checked(NativeBoundaryLayout.ArrayBytes(16, a.Length) +
                            NativeBoundaryLayout.ArrayBytes(12, a.Length) + NativeBoundaryLayout.ArrayBytes(8, a.Length)));
                        bid = Snapshot.Backings++; _arrays[bid] = a; Snapshot.BackingKind[bid] = (byte)(i & 1);
                        Snapshot.Nodes[bid] = new NativeLightQueueNode[a.Length]; _chunks[bid] = new VoxelChunk[a.Length];
                    }
                    NativeBoundaryLayout.Need(Snapshot.BackingKind[bid] == (i & 1));
                    Snapshot.Backing[lid] = bid;
                }
                NativeBoundaryLayout.Need(Snapshot.ListKind[lid] == (i & 1));
                Snapshot.Roots[i] = lid; _roots[i] = list;
            }
            // Scan in capture mode fills Counts, Nodes and _chunks, handing each boxed value it
            // reads to work.Keep.
            using (NativeLightQueueWork work = NativeLightQueueWork.Create(budget, Snapshot, 1, true))
            {
                work.Begin();
                Scan(members, work, true);
            }
            Receipt = new NativeLightQueueReceipt(Snapshot);
        }

        /// <summary>
        /// Walks the same graph in two modes. With capture it records what it reads into Snapshot;
        /// otherwise every value must equal the recorded one or NativeBoundaryLayout.Need fails.
        /// Passing globals as false skips comparing the environment fields, which Build leaves
        /// untouched.
        /// </summary>
        internal void Scan(VoxelChunk[] members, NativeLightQueueWork work,
            bool capture = false, bool globals = true)
        {
            _layoutReceipt.Require(Layout);
            NativeBoundaryLayout.Need(Snapshot != null);
            // Outside capture, the Snapshot's arrays must be the ones the Receipt recorded, so the
            // comparisons below run against the original data.
            if (!capture) { Receipt.Require(Snapshot); }
            for (int i = 0; i < 4; i++)
            {
                NativeBoundaryLayout.Need((!globals || ReferenceEquals(Layout.Roots[i].GetValue(Environment), _roots[i])) &&
                    ReferenceEquals(_roots[i], _lists[Snapshot.Roots[i]]));
            }
            for (int i = 0; i < Snapshot.Lists; i++)
            {
                int k = Snapshot.ListKind[i], b = Snapshot.Backing[i];
                NativeBoundaryLayout.Need(ReferenceEquals(Layout.Values[k].GetValue(_lists[i]), _arrays[b]));
                object cv = Layout.Count[k].GetValue(_lists[i]); work.Keep(cv);
                // A count may range from 0 to the backing length; for example, count 3 over an
                // 8-slot array is valid.
                int count = (int)cv; NativeBoundaryLayout.Need(count >= 0 && count <= _arrays[b].Length);
                if (capture) { Snapshot.Counts[i] = count; }
                else { NativeBoundaryLayout.Need(Snapshot.Counts[i] == count); }
            }
            for (int b = 0; b < Snapshot.Backings; b++)
            {
                int k = Snapshot.BackingKind[b]; NativeBoundaryLayout.Need(_arrays[b].Length == Snapshot.Nodes[b].Length);
                // Every slot up to the array length is read, including those past count, so stale
                // entries must also reference member chunks and must stay unchanged.
                for (int i = 0; i < _arrays[b].Length; i++)
                {
                    object node = _arrays[b].GetValue(i); work.Keep(node);
                    VoxelChunk chunk = (VoxelChunk)Layout.Chunk[k].GetValue(node);
                    object iv = Layout.Index[k].GetValue(node); work.Keep(iv);
                    int idx = (int)iv;
                    // Spread nodes have no light field, so their light is recorded as 0, which
                    // RequireShape enforces for kind 0 backings.
                    int light = 0; if (k == 1)
                    {
                        object lv = Layout.Light.GetValue(node); work.Keep(lv); light = (int)lv;
                    }
                    int m = -1;
                    // A non-null chunk must still be a live Unity object and must appear in
                    // members, and the search keeps the last match. A null chunk is stored as
                    // Member -1.
                    if (chunk != null)
                    {
                        NativeBoundaryLayout.Need((UnityEngine.Object)chunk != null);
                        for (int j = 0; j < members.Length; j++) if (ReferenceEquals(chunk, members[j])) { m = j; }
                        NativeBoundaryLayout.Need(m >= 0);
                    }
                    if (capture)
                    {
                        _chunks[b][i] = chunk;
                        Snapshot.Nodes[b][i] = new NativeLightQueueNode { Member = m, Index = idx, Light = light };
                    }
                    else
                    {
                        // Both the chunk reference and the decoded member, index and light must
                        // equal what capture or Build recorded.
                        NativeLightQueueNode s = Snapshot.Nodes[b][i];
                        NativeBoundaryLayout.Need(ReferenceEquals(chunk, _chunks[b][i]) && m == s.Member && idx == s.Index && light == s.Light);
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Capture. It validates values against members.Length, keeps a paid copy as
        /// Snapshot, and creates new private lists and node arrays holding the same data. It does
        /// not write the environment fields; Root exposes the new lists.
        /// </summary>
        internal void Build(NativeLightQueueValues values, VoxelChunk[] members,
            NativeStorageBudget budget, NativeStorageBudget.GrowingReservation storage)
        {
            _layoutReceipt.Require(Layout);
            values.RequireShape(members.Length);
            storage.Add(4096L);
            Snapshot = values.Copy(storage);
            for (int b = 0; b < values.Backings; b++)
            {
                int n = values.Nodes[b].Length;
                // Each backing gets a fresh private array, charged 16 bytes per private node plus
                // 8 per chunk reference.
                storage.Add(checked(NativeBoundaryLayout.ArrayBytes(16, n) +
                    NativeBoundaryLayout.ArrayBytes(8, n)));
                _arrays[b] = Array.CreateInstance(Layout.Nodes[values.BackingKind[b]], n);
                _chunks[b] = new VoxelChunk[n];
            }
            using (NativeLightQueueWork work = NativeLightQueueWork.Create(budget, values, 1, false))
            {
                work.Begin();
                for (int i = 0; i < values.Lists; i++)
                {
                    storage.Add(136L);
                    // Each list is constructed with one boxed int argument 0, then its values
                    // field is pointed at its backing array, so lists with the same Backing index
                    // share one array.
                    object empty = 0; work.Keep(empty);
                    object list = Activator.CreateInstance(Layout.Lists[values.ListKind[i]], empty);
                    _lists[i] = list; Layout.Values[values.ListKind[i]].SetValue(list, _arrays[values.Backing[i]]);
                }
                for (int b = 0; b < values.Backings; b++)
                {
                    for (int i = 0; i < values.Nodes[b].Length; i++)
                    {
                        int k = values.BackingKind[b]; NativeLightQueueNode value = values.Nodes[b][i];
                        // The node is a boxed struct, so reflection sets fields on the box and
                        // SetValue then copies the finished struct into the slot; storing it
                        // before the fields are set would leave an unfilled node. Member -1
                        // becomes a null chunk.
                        object node = Activator.CreateInstance(Layout.Nodes[k]); work.Keep(node);
                        VoxelChunk member = value.Member < 0 ? null : members[value.Member];
                        _chunks[b][i] = member;
                        Layout.Chunk[k].SetValue(node, member);
                        object idx = value.Index; work.Keep(idx); Layout.Index[k].SetValue(node, idx);
                        if (k == 1) { object light = value.Light; work.Keep(light); Layout.Light.SetValue(node, light); }
                        _arrays[b].SetValue(node, i);
                    }
                }
            }
            storage.Add(128L + NativeBoundaryLayout.ArrayBytes(8, 4));
            object[] counts = new object[4];
            // Counts are set only after the arrays are filled, and slots past each count were
            // filled above as well.
            for (int i = 0; i < values.Lists; i++)
            {
                counts[i] = values.Counts[i];
                Layout.Count[values.ListKind[i]].SetValue(_lists[i], counts[i]);
            }
            // Queues that shared a list in the snapshot also share one list object here.
            for (int i = 0; i < 4; i++) { _roots[i] = _lists[values.Roots[i]]; }
            Receipt = new NativeLightQueueReceipt(Snapshot);
            // The finished graph is checked against Snapshot with globals off, because the
            // environment fields were not changed.
            using (NativeLightQueueWork work = NativeLightQueueWork.Create(budget, Snapshot, 1, true))
            {
                work.Begin();
                Scan(members, work, false, false);
            }
        }

        internal object Root(int q) { return _roots[q]; }

        /// <summary>
        /// Throws unless all four queue fields on env are null.
        /// </summary>
        internal static void RequireDeadRoots(VoxelPlayEnvironment env, NativeLightQueueLayout layout)
        {
            for (int i = 0; i < 4; i++)
            {
                NativeBoundaryLayout.Need(layout.Roots[i].GetValue(env) == null);
            }
        }

        /// <summary>
        /// Releases the graph's snapshot, receipt and object references, after which neither Scan
        /// nor Root can be used.
        /// </summary>
        internal void Drop()
        {
            Snapshot = null; Receipt = null; _roots = _lists = null; _arrays = null; _chunks = null;
        }
    }

    /// <summary>
    /// Plain data form of the queues. Roots maps each of the four queues to a list index, and
    /// Counts, ListKind and Backing describe up to four distinct lists. Nodes holds up to four
    /// backing arrays, each of kind 0 (spread) or 1 (removal).
    /// </summary>
    sealed class NativeLightQueueValues
    {
        internal int[] Roots = new int[4], Counts = new int[4], Backing = new int[4];
        internal byte[] ListKind = new byte[4], BackingKind = new byte[4];
        internal int Lists, Backings;
        internal NativeLightQueueNode[][] Nodes = new NativeLightQueueNode[4][];

        /// <summary>
        /// Charges 1024 bytes plus a 12-byte-per-node array for each used backing. Clone copies the
        /// node structs into a new array, so the copy shares no array with this instance.
        /// </summary>
        internal NativeLightQueueValues Copy(NativeStorageBudget.GrowingReservation payment)
        {
            payment.Add(1024L);
            NativeLightQueueValues v = new NativeLightQueueValues();
            Array.Copy(Roots, v.Roots, 4); Array.Copy(Counts, v.Counts, 4);
            Array.Copy(Backing, v.Backing, 4); Array.Copy(ListKind, v.ListKind, 4);
            Array.Copy(BackingKind, v.BackingKind, 4); v.Lists = Lists; v.Backings = Backings;
            for (int i = 0; i < Backings; i++)
            {
                payment.Add(NativeBoundaryLayout.ArrayBytes(12, Nodes[i].Length));
                v.Nodes[i] = (NativeLightQueueNode[])Nodes[i].Clone();
            }
            return v;
        }

        /// <summary>
        /// Checks internal consistency against the number of member chunks. For example, with
        /// members 5 a node's Member may be -1 through 4.
        /// </summary>
        internal void RequireShape(int members)
        {
            NativeBoundaryLayout.Need(Lists >= 1 && Lists <= 4 && Backings >= 1 && Backings <= 4 &&
                Roots != null && Roots.Length == 4 && Counts != null && Counts.Length == 4 &&
                Backing != null && Backing.Length == 4 && ListKind != null && ListKind.Length == 4 &&
                BackingKind != null && BackingKind.Length == 4 && Nodes != null && Nodes.Length == 4);
            for (int q = 0; q < 4; q++)
            {
                // Each root must point to a used list of the matching kind: kind 0 for queues 0
                // and 2, and kind 1 for queues 1 and 3.
                NativeBoundaryLayout.Need(Roots[q] >= 0 && Roots[q] < Lists && ListKind[Roots[q]] == (q & 1));
            }
            for (int i = 0; i < Lists; i++)
            {
                NativeBoundaryLayout.Need(ListKind[i] <= 1 && Backing[i] >= 0 && Backing[i] < Backings &&
                    BackingKind[Backing[i]] == ListKind[i] && Nodes[Backing[i]] != null &&
                    Counts[i] >= 0 && Counts[i] <= Nodes[Backing[i]].Length);
            }
            for (int b = 0; b < 4; b++)
            {
                // Unused backing slots must be empty, so Backings alone decides how many node
                // arrays exist.
                if (b >= Backings) { NativeBoundaryLayout.Need(Nodes[b] == null); continue; }
                NativeBoundaryLayout.Need(BackingKind[b] <= 1 && Nodes[b] != null);
                for (int i = 0; i < Nodes[b].Length; i++)
                {
                    NativeLightQueueNode n = Nodes[b][i];
                    NativeBoundaryLayout.Need(n.Member >= -1 && n.Member < members &&
                        (BackingKind[b] == 1 || n.Light == 0));
                }
            }
        }

        /// <summary>
        /// Throws unless other matches field for field. All four slots of each small array are
        /// compared, including unused ones, and node arrays must agree on presence, length and
        /// every element.
        /// </summary>
        internal void Same(NativeLightQueueValues other)
        {
            NativeBoundaryLayout.Need(other != null && Lists == other.Lists && Backings == other.Backings &&
                Lists >= 1 && Lists <= 4 && Backings >= 1 && Backings <= 4 && other.Roots != null &&
                other.Roots.Length == 4 && other.Counts != null && other.Counts.Length == 4 &&
                other.Backing != null && other.Backing.Length == 4 && other.ListKind != null &&
                other.ListKind.Length == 4 && other.BackingKind != null && other.BackingKind.Length == 4 &&
                other.Nodes != null && other.Nodes.Length == 4);
            for (int q = 0; q < 4; q++)
            {
                NativeBoundaryLayout.Need(Roots[q] == other.Roots[q] && Counts[q] == other.Counts[q] &&
                    Backing[q] == other.Backing[q] && ListKind[q] == other.ListKind[q] &&
                    BackingKind[q] == other.BackingKind[q]);
            }
            for (int b = 0; b < 4; b++)
            {
                NativeBoundaryLayout.Need((Nodes[b] == null) == (other.Nodes[b] == null));
                if (Nodes[b] == null) { continue; }
                NativeBoundaryLayout.Need(Nodes[b].Length == other.Nodes[b].Length);
                for (int i = 0; i < Nodes[b].Length; i++)
                {
                    NativeLightQueueNode o = Nodes[b][i], n = other.Nodes[b][i];
                    NativeBoundaryLayout.Need(o.Member == n.Member && o.Index == n.Index && o.Light == n.Light);
                }
            }
        }
    }

    /// <summary>
    /// Records a values object and each array it owns by reference. Require fails if the object or
    /// any of those arrays was replaced, but it does not compare element contents.
    /// </summary>
    sealed class NativeLightQueueReceipt
    {
        NativeLightQueueValues _values;
        int[] _roots, _counts, _backing;
        byte[] _listKind, _backingKind;
        NativeLightQueueNode[][] _nodes;
        NativeLightQueueNode[] _n0, _n1, _n2, _n3;
        internal NativeLightQueueReceipt(NativeLightQueueValues v)
        {
            _values = v;
            _roots = v.Roots; _counts = v.Counts; _backing = v.Backing;
            _listKind = v.ListKind; _backingKind = v.BackingKind; _nodes = v.Nodes;
            _n0 = v.Nodes[0]; _n1 = v.Nodes[1]; _n2 = v.Nodes[2]; _n3 = v.Nodes[3];
        }
        internal void Require(NativeLightQueueValues v)
        {
            NativeBoundaryLayout.Need(ReferenceEquals(v, _values) && ReferenceEquals(v.Roots, _roots) &&
                ReferenceEquals(v.Counts, _counts) && ReferenceEquals(v.Backing, _backing) &&
                ReferenceEquals(v.ListKind, _listKind) && ReferenceEquals(v.BackingKind, _backingKind) &&
                ReferenceEquals(v.Nodes, _nodes) && ReferenceEquals(v.Nodes[0], _n0) &&
                ReferenceEquals(v.Nodes[1], _n1) && ReferenceEquals(v.Nodes[2], _n2) &&
                ReferenceEquals(v.Nodes[3], _n3));
        }
    }
}
