/*
 * Captures a bounded snapshot of the collection objects reachable from a fixed set of VoxelPlay
 * environment roots: seven roots, or two in vegetation mode. It stores them as id-indexed node
 * headers and row arrays, and can later verify them or rebuild them. Precount walks the roots
 * first and produces ceilings. Capture then interns each object reached through Add, fills write
 * or vegetation rows with interned string keys in ReadWrites, and checks the result with
 * ValidateStructure. RequireSource compares a capture with the live environment; PortableCopy,
 * SealPortable and RequirePortable make, pin and check a copy without native references;
 * ConstructInto builds fresh objects, which RequireTarget verifies.
 */
namespace IxdeZa.Bootstrap
{
    internal sealed class NativeDeferredGraph
    {
        /// <summary>
        /// Node headers indexed by alias id. Add hands out ids densely in discovery order. In a
        /// captured graph the array is sized to the precounted ceiling, so only the first Count
        /// entries are meaningful.
        /// </summary>
        internal NativeDeferredNode[] Nodes;
        /// <summary>
        /// The live object behind each id. These entries keep the instances that the alias map and
        /// the later identity checks refer to. A portable copy leaves this null.
        /// </summary>
        internal object[] Pins;
        /// <summary>
        /// Distinct definition key strings. Write and vegetation rows store an index into this
        /// array instead of the string. Only the first KeyCount entries are used, and capacity
        /// equals the number of voxel bindings.
        /// </summary>
        internal string[] Keys;
        internal int Count;
        internal int KeyCount;
        /// <summary>
        /// Ids of the root nodes in root order; ValidateStructure fixes the kind expected at each
        /// position.
        /// </summary>
        internal int[] Roots;
        /// <summary>
        /// Indexed by the id of a list backing array, this holds the largest Count among list (kind
        /// 1) nodes using that array. Rows at or beyond this index are treated as inactive and must
        /// hold default contents instead of a bound key.
        /// </summary>
        internal int[] MaximumOwners;

        /// <summary>
        /// Maps each captured object to its id through NativeDeferredReferenceComparer. Add uses it
        /// to reuse the id of an object met again, which also ends recursion on a reference cycle.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<object, int> _aliases;
        private global::VoxelPlay.VoxelPlayEnvironment _env;
        private IxdeZaPackRuntimeBindings _bindings;
        private global::IxdeZa.Core.Content.FrozenContentRegistry _content;
        private global::System.Func<global::VoxelPlay.VoxelChunk, int> _chunk;
        private global::System.Action _check;
        /// <summary>
        /// Ceilings from Precount. Add and Key require the running totals R, L, O and U to stay at
        /// or below these.
        /// </summary>
        private NativeDeferredCounts _admitted;
        /// <summary>
        /// When set, each header read during capture must be empty, as RequireOldHeader enforces,
        /// and ValidateStructure requires a zero vegetation counter.
        /// </summary>
        private bool _strictOld;
        /// <summary>
        /// Running totals built during capture: kind 8 array elements (R), list nodes (L), elements
        /// of other backing arrays (O) and UTF-8 bytes of distinct keys (U). They feed ImageBytes
        /// and TargetBytes and are carried into portable copies.
        /// </summary>
        internal long R; internal long L; internal long O; internal long U;
        internal bool Vegetation { get; private set; }
        /// <summary>
        /// Vegetation counter read from the environment at capture. RequireSource requires it
        /// unchanged, and ValidateStructure requires it to equal the summed owner list counts.
        /// </summary>
        internal int PendingCount { get; private set; }
        private int RootCount => this.Vegetation ? 2 : 7;
        /// <summary>
        /// Root, TypeFor and RootCount all dispatch on Vegetation, so the admitted counts fix a
        /// graph's profile for its whole life.
        /// </summary>
        private object Root(global::VoxelPlay.VoxelPlayEnvironment env, int i) => this.Vegetation ? NativeDeferredVegetationLayout.Root(env, i) : NativeDeferredLayout.Root(env, i);
        private global::System.Type TypeFor(int kind) => NativeDeferredGraph.ProfileType(kind, this.Vegetation);
        /// <summary>
        /// Returns the concrete type for a kind index in the chosen profile, requiring the index to
        /// be in range and its entry non-null. Callers that discard the result use the call only
        /// for this requirement.
        /// </summary>
        private static global::System.Type ProfileType(int kind, bool vegetation)
        {
            global::System.Type[] profile = vegetation ? NativeDeferredVegetationLayout.Types : NativeDeferredLayout.Types;
            NativeDeferredLayout.Need(kind >= 0 && kind < profile.Length && profile[kind] != null, "unavailable closed-profile node kind");
            return profile[kind];
        }
        /// <summary>
        /// Maps an object to its kind. The standard profile defers to NativeDeferredLayout.Kind,
        /// while the vegetation profile compares the exact runtime type against its table, so a
        /// subclass is not matched.
        /// </summary>
        private static int ProfileKind(object value, bool vegetation)
        {
            if (!vegetation) return NativeDeferredLayout.Kind(value);
            for (int i = 0; i < NativeDeferredVegetationLayout.Types.Length; i++) if (value.GetType() == NativeDeferredVegetationLayout.Types[i]) return i;
            throw new global::System.InvalidOperationException("Unavailable vegetation concrete node type.");
        }

        /// <summary>
        /// First pass over the roots, producing upper bounds rather than exact counts. CountOne
        /// keeps no identity map, so an object reached along two paths is counted once per path.
        /// With old set it also requires each container it meets to be empty. Capture sizes its
        /// arrays from A and checks its running totals against these figures.
        /// </summary>
        internal static NativeDeferredCounts Precount(global::VoxelPlay.VoxelPlayEnvironment env, IxdeZaPackRuntimeBindings bindings, global::IxdeZa.Core.Content.FrozenContentRegistry content, global::System.Action check, bool old, bool vegetation = false)
        {
            var result = new NativeDeferredCounts { Vegetation = vegetation };
            // With old set in vegetation mode, the pending counter must already be zero.
            if (vegetation && old) NativeDeferredLayout.Need(NativeDeferredVegetationLayout.Counter(env) == 0, "OLD vegetation counter is active");
            for (int i = 0; i < (vegetation ? 2 : 7); i++)
                CountOne(vegetation ? NativeDeferredVegetationLayout.Root(env, i) : NativeDeferredLayout.Root(env, i), env, bindings, content, check, old, ref result);
            return result;
        }

        private static void CountOne(object value, global::VoxelPlay.VoxelPlayEnvironment env, IxdeZaPackRuntimeBindings bindings, global::IxdeZa.Core.Content.FrozenContentRegistry content, global::System.Action check, bool old, ref NativeDeferredCounts result)
        {
            // A null child adds nothing; check runs once for each non-null object visited.
            if (value == null) return; check();
            // A counts every reference reached, shared or not. Checked arithmetic fails on
            // overflow instead of wrapping.
            int kind = ProfileKind(value,result.Vegetation); result.A = checked(result.A + 1L);
            NativeDeferredLayout.External(value, kind);
            // Kind 1 is a list, and under old its _size must be zero.
            if (kind == 1) { result.L = checked(result.L + 1L); if (old) NativeDeferredLayout.Need(NativeDeferredLayout.Int(value, "_size") == 0, "OLD list has active contents"); }
            // For kind 0 the active count is _count minus _freeCount, because freed entries stay
            // below the high-water mark; kinds 4 and 5 use _count directly. For example, _count 5
            // with _freeCount 5 passes, while _count 5 with _freeCount 3 does not.
            if (old && (kind == 0 || kind == 4 || kind == 5)) NativeDeferredLayout.Need(NativeDeferredLayout.Int(value, "_count") - (kind == 0 ? NativeDeferredLayout.Int(value, "_freeCount") : 0) == 0, "OLD graph has active membership");
            if (old && (kind == 2 || kind == 3)) NativeDeferredLayout.Need(NativeDeferredLayout.Int(value, "_size") == 0, "OLD queue has active contents");
            // Kinds below 8 are headers, and the walk recurses into each branch the layout
            // reports. Kinds 8 and above are arrays whose elements are scanned below.
            if (kind < 8)
            {
                for (int i = 0; i < NativeDeferredLayout.Branches(kind); i++) CountOne(NativeDeferredLayout.Child(value, kind, i), env, bindings, content, check, old, ref result);
                return;
            }
            var array = (global::System.Array)value;
            // Only zero-based, single-dimension arrays are accepted, which matches the plain
            // 0..Length indexing used here and in Add.
            NativeDeferredLayout.Need(array.Rank == 1 && array.GetLowerBound(0) == 0, "nonvector backing");
            // Kind 8 arrays add their full length to R and all other arrays add to O, so inactive
            // tail rows are counted too.
            if (kind == 8) result.R = checked(result.R + array.Length); else result.O = checked(result.O + array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                check(); object child = array.GetValue(i);
                if (kind == 8)
                {
                    string writeKey;
                    // Each row is read with key -1, since no key table exists yet. Its key string
                    // is then resolved so that its UTF-8 bytes can be added to U.
                    if (result.Vegetation) { NativeDeferredVegetationLayout.Read(child, -1); writeKey = NativeDeferredVegetationLayout.Key(child, bindings, content); }
                    else { NativeDeferredLayout.WriteRow(child, -1); writeKey = NativeDeferredLayout.Key(env, bindings, content, (ushort)NativeDeferredLayout.Read(child, "typeIndex")); }
                    // A null key costs nothing. U is charged per row here, so a key shared by many
                    // rows is counted repeatedly, while Key later charges each distinct string
                    // only once.
                    if (writeKey != null)
                        result.U = checked(result.U + global::System.Text.Encoding.UTF8.GetByteCount(writeKey));
                }
                // Kind 9 elements lead on through their value field, and kind 15 elements are
                // themselves objects to walk. Other array kinds are not followed.
                if (kind == 9 || kind == 15) CountOne(kind == 9 ? NativeDeferredLayout.Read(child, "value") : child, env, bindings, content, check, old, ref result);
            }
        }

        /// <summary>
        /// Second pass, which builds the graph within the ceilings from Precount. Roots are
        /// interned first, and each Add recurses through the header and slot callbacks, so ids
        /// follow depth-first discovery order. Structure is validated before MaximumOwners is
        /// derived. Row keys are read only after that, because ReadWrites uses MaximumOwners to
        /// decide which rows may be unbound.
        /// </summary>
        internal static NativeDeferredGraph Capture(global::VoxelPlay.VoxelPlayEnvironment env, IxdeZaPackRuntimeBindings bindings, global::IxdeZa.Core.Content.FrozenContentRegistry content,
            NativeDeferredCounts admitted, global::System.Func<global::VoxelPlay.VoxelChunk, int> chunk, global::System.Action check, bool strictOld=false)
        {
            long bound = admitted.A;
            // The alias bound must cover at least the roots and be no more than 262144, which
            // keeps the checked int casts below in range.
            NativeDeferredLayout.Need(bound >= (admitted.Vegetation ? 2 : 7) && bound <= 262144L, "alias capacity not affordable/qualified");
            var graph = new NativeDeferredGraph { _env = env, _bindings = bindings, _content = content, _chunk = chunk, _check = check, _admitted = admitted, _strictOld = strictOld, Vegetation = admitted.Vegetation,
                PendingCount = admitted.Vegetation ? NativeDeferredVegetationLayout.Counter(env) : 0,
                Nodes = new NativeDeferredNode[checked((int)bound)], Pins = new object[checked((int)bound)], MaximumOwners = new int[checked((int)bound)],
                Roots = new int[admitted.Vegetation ? 2 : 7],
                Keys = new string[bindings.VoxelBindings.Count],
                _aliases = new global::System.Collections.Generic.Dictionary<object, int>(checked((int)bound), NativeDeferredReferenceComparer.Instance) };
            // Reads the dictionary's private _entries array to require that the capacity it
            // allocated is at most 3 × bound + 7; for a bound of 100 that is 307 entries.
            NativeDeferredLayout.Need(((global::System.Array)NativeDeferredLayout.Read(graph._aliases, "_entries")).Length <= checked(3L * bound + 7L), "identity map prime exceeds paid bound");
            for (int i = 0; i < graph.RootCount; i++)
            {
                // Each root must exist, since Add returns -1 only for null.
                graph.Roots[i] = graph.Add(graph.Root(env, i));
                NativeDeferredLayout.Need(graph.Roots[i] >= 0, "missing native root");
            }
            graph.ValidateStructure();
            // Several list nodes may share one backing array, and the owner count kept is the
            // largest. For lists of sizes 3 and 5 on one array the value is 5, so rows 0 to 4
            // count as active.
            for (int i = 0; i < graph.Count; i++) if (graph.Nodes[i].Kind == 1) { NativeDeferredNode n = graph.Nodes[i]; graph.MaximumOwners[n.A] = global::System.Math.Max(graph.MaximumOwners[n.A], n.Count); }
            // ReadWrites can tell active rows from inactive ones only after every list is known.
            for (int i = 0; i < graph.Count; i++) if (graph.Nodes[i].Kind == 8) graph.ReadWrites(i);
            graph.ValidateStructure();
            return graph;
        }

        /// <summary>
        /// Lookup-only counterpart of Add, used when re-reading a live graph. Any object not seen
        /// at capture is rejected instead of being given a new id, and null maps to -1.
        /// </summary>
        private int Find(object value)
        {
            if (value == null) return -1;
            NativeDeferredLayout.Need(_aliases.TryGetValue(value, out int id), "new unadmitted physical alias");
            return id;
        }

        /// <summary>
        /// Interns one object and, through the callbacks passed to Header and Slot, every object it
        /// references. An object already seen returns its existing id, and each new id is checked
        /// against the node capacity set from the precount.
        /// </summary>
        private int Add(object value)
        {
            if (value == null) return -1;
            if (_aliases.TryGetValue(value, out int existing)) return existing;
            _check(); NativeDeferredLayout.Need(Count < Nodes.Length, "precount alias bound changed");
            // The id is registered before the header is read, so a reference back to this object
            // during the recursion resolves to this id instead of recursing again. Nodes[id] is
            // filled only at the end.
            int id = Count++; _aliases.Add(value, id); Pins[id] = value;
            int kind = ProfileKind(value, this.Vegetation);
            // Lists are counted as they are interned, so L cannot pass the precounted list
            // ceiling.
            if (kind == 1) { L = checked(L + 1L); NativeDeferredLayout.Need(L <= _admitted.L, "list shape exceeded prepaid ceiling"); }
            NativeDeferredNode n = NativeDeferredLayout.Header(value, kind, Add);
            // Under strict old mode the freshly read header must be empty.
            if (_strictOld) RequireOldHeader(n);
            if (kind >= 8)
            {
                var source = (global::System.Array)value;
                if (kind == 8) { R = checked(R + source.Length); NativeDeferredLayout.Need(R <= _admitted.R, "write backing exceeded prepaid ceiling"); } else { O = checked(O + source.Length); NativeDeferredLayout.Need(O <= _admitted.O, "other backing exceeded prepaid ceiling"); }
                // A shallow clone of the backing array is kept. Later checks compare both the live
                // array and this snapshot against the derived rows and slots.
                n.Snapshot = (global::System.Array)source.Clone();
                // Row arrays for kind 8 are only allocated here; ReadWrites fills them once
                // MaximumOwners is known.
                if (kind == 8) {
                    if (this.Vegetation) n.Plants = new NativeDeferredVegetationRow[source.Length];
                    else n.Writes = new NativeDeferredWriteRow[source.Length];
                } else {
                    n.Slots = new NativeDeferredSlot[source.Length];
                    // Slots of other backing arrays are decoded from the snapshot. Decoding may
                    // intern referenced objects through Add and map chunks through the chunk
                    // callback.
                    for (int i = 0; i < source.Length; i++) { _check(); n.Slots[i] = NativeDeferredLayout.Slot(n.Snapshot.GetValue(i), kind, Add, _chunk); }
                }
            }
            Nodes[id] = n; return id;
        }

        /// <summary>
        /// Interns a key string by a linear ordinal search and returns its index, or -1 for null.
        /// Each distinct string is charged once to U, and the table cannot grow beyond the number
        /// of voxel bindings.
        /// </summary>
        private int Key(string value)
        {
            if (value == null) return -1;
            for (int i = 0; i < KeyCount; i++) if (Keys[i] == value) return i;
            NativeDeferredLayout.Need(KeyCount < Keys.Length, "key count exceeds frozen binding vector");
            U = checked(U + global::System.Text.Encoding.UTF8.GetByteCount(value));
            NativeDeferredLayout.Need(U <= _admitted.U, "key bytes exceeded prepaid ceiling");
            Keys[KeyCount] = value; return KeyCount++;
        }

        /// <summary>
        /// Fills the typed rows of one kind 8 node from its snapshot. A row must either resolve to
        /// a key, or sit at or beyond MaximumOwners for this array and hold default contents. With
        /// MaximumOwners 4, an unbound default row 6 is accepted, while an unbound row 2 is
        /// rejected.
        /// </summary>
        private void ReadWrites(int id)
        {
            NativeDeferredNode n = Nodes[id]; var array = (global::System.Array)Pins[id];
            for (int i = 0; i < array.Length; i++) {
                _check();
                object source = n.Snapshot.GetValue(i);
                if (Vegetation) {
                    int k = Key(NativeDeferredVegetationLayout.Key(source, _bindings, _content));
                    NativeDeferredLayout.Need(k >= 0 || i >= MaximumOwners[id] && NativeDeferredVegetationLayout.Default(source), "ACTIVE null/unbound or nondefault inactive vegetation");
                    n.Plants[i] = NativeDeferredVegetationLayout.Read(source, k);
                } else {
                    int k = Key(NativeDeferredLayout.Key(_env, _bindings, _content, (ushort)NativeDeferredLayout.Read(source, "typeIndex")));
                    NativeDeferredLayout.Need(k >= 0 || i >= MaximumOwners[id] && NativeDeferredLayout.Default(source), "ACTIVE unbound or nondefault inactive unbound write");
                    n.Writes[i] = NativeDeferredLayout.WriteRow(source, k);
                }
            }
        }

        /// <summary>
        /// Checks that the live environment still matches the capture. It requires the same
        /// environment instance, the same root objects, an unchanged vegetation counter, and every
        /// header and array element equal to what was recorded. Headers are re-read with Find, so
        /// any object reachable now but not at capture is rejected.
        /// </summary>
        internal void RequireSource(global::VoxelPlay.VoxelPlayEnvironment env)
        {
            NativeDeferredLayout.Need(ReferenceEquals(env, _env), "foreign graph environment");
            for (int i = 0; i < RootCount; i++) NativeDeferredLayout.Need(ReferenceEquals(Root(env, i), Pins[Roots[i]]), "root identity changed");
            if (Vegetation) NativeDeferredLayout.Need(NativeDeferredVegetationLayout.Counter(env) == PendingCount, "vegetation counter changed");
            for (int i = 0; i < Count; i++) { _check(); NativeDeferredNode n = Nodes[i]; TypeFor(n.Kind); var value = Pins[i];
                NativeDeferredLayout.Need(NativeDeferredLayout.Header(value, n.Kind, Find).SameHeader(n), "header/backing drift");
                if (n.Kind < 8) continue; var array = (global::System.Array)value;
                // Slots of non-row arrays are decoded from both the live element and the snapshot,
                // and both must match the stored slot.
                for (int j = 0; j < array.Length; j++) { _check();
                    object child = array.GetValue(j);
                    if (n.Kind == 8)
                    {
                        // Vegetation rows must match both the raw snapshot and the typed row.
                        // Their key must still resolve to the same string, or an unbound row must
                        // still be null, inactive and default.
                        if (Vegetation) { var row = n.Plants[j]; string original = NativeDeferredVegetationLayout.Key(child, _bindings, _content); NativeDeferredLayout.Need(NativeDeferredVegetationLayout.RawSame(child, n.Snapshot.GetValue(j)) && NativeDeferredVegetationLayout.Read(child, row.Key).Same(row), "raw vegetation before-image changed"); NativeDeferredLayout.Need(row.Key < 0 ? original == null && j >= MaximumOwners[i] && NativeDeferredVegetationLayout.Default(child) : original == Keys[row.Key], "vegetation definition association changed"); continue; }
                        // Standard write rows get the same three checks: raw equality with the
                        // snapshot, typed equality with the stored row, and the key association.
                        NativeDeferredLayout.Need(NativeDeferredLayout.RawWriteSame(child, n.Snapshot.GetValue(j)), "raw write changed");
                        NativeDeferredLayout.Need(NativeDeferredLayout.WriteRow(child, n.Writes[j].Key).Same(n.Writes[j]), "source typed write differs from its before-image");
                        string originalKey = NativeDeferredLayout.Key(env, _bindings, _content, (ushort)NativeDeferredLayout.Read(child, "typeIndex"));
                        NativeDeferredLayout.Need(n.Writes[j].Key < 0 ? originalKey == null && j >= MaximumOwners[i] && NativeDeferredLayout.Default(child) : originalKey == Keys[n.Writes[j].Key], "write definition association changed");
                    }
                    else NativeDeferredLayout.Need(NativeDeferredLayout.Slot(child, n.Kind, Find, _chunk).Same(n.Slots[j]) && NativeDeferredLayout.Slot(n.Snapshot.GetValue(j), n.Kind, Find, _chunk).Same(n.Slots[j]), "raw slot/alias changed");
                } }
            _check();
        }

        /// <summary>
        /// Weighted size estimate built from the capture totals. With R 10, L 1, O 0, U 0, Count 3
        /// and KeyCount 0 it gives 131072 + 960 + 1024 + 768 = 133824; checked arithmetic fails on
        /// overflow.
        /// </summary>
        internal long ImageBytes => checked(128L*1024+96L*R+1024L*L+512L*O+4L*U+256L*Count+256L*KeyCount);
        /// <summary>
        /// Same shape as ImageBytes, but charged per binding instead of per key, and at 192 instead
        /// of 128 per write row in vegetation mode.
        /// </summary>
        internal long TargetBytes(int bindings) => checked(128L*1024 + (this.Vegetation ? 192L : 128L)*R + 1024L*L + 512L*O + 4L*U + 512L*bindings + 256L*Count);

        /// <summary>
        /// Builds a graph holding only ids, headers, rows and keys. It has no pinned objects, alias
        /// map, environment, bindings, callbacks or admitted ceilings, and its arrays are trimmed
        /// to Count. Node snapshots are dropped, which is what SealPortable requires.
        /// </summary>
        internal NativeDeferredGraph PortableCopy(global::System.Action check)
        {
            var copy = new NativeDeferredGraph { Vegetation = this.Vegetation, PendingCount = this.PendingCount, Count = Count, KeyCount = KeyCount, R = R, L = L, O = O, U = U, Nodes = new NativeDeferredNode[Count], Roots = (int[])Roots.Clone(), MaximumOwners = new int[Count], Keys = new string[KeyCount] };
            global::System.Array.Copy(MaximumOwners, copy.MaximumOwners, Count);
            // Each key is rebuilt from its characters, so the copy holds distinct string instances
            // that are equal to the source keys.
            for (int i = 0; i < KeyCount; i++) { check(); copy.Keys[i]=new string(Keys[i].ToCharArray()); }
            // NativeDeferredNode is a value type (UnsafeUtility.SizeOf requires one), so clearing
            // Snapshot on the local changes only the copy. The row arrays are cloned, so later
            // writes to the source rows do not reach the copy.
            for (int i = 0; i < Count; i++) { check(); var n = Nodes[i]; n.Snapshot = null; if (n.Writes!=null) n.Writes=(NativeDeferredWriteRow[])n.Writes.Clone(); if (n.Plants!=null) n.Plants=(NativeDeferredVegetationRow[])n.Plants.Clone(); if (n.Slots!=null) n.Slots=(NativeDeferredSlot[])n.Slots.Clone(); copy.Nodes[i]=n; }
            return copy;
        }

        /// <summary>
        /// Records the references and scalars of a portable graph at sealing time, so
        /// RequirePortable can detect a swapped array or a changed count afterwards. Clear drops
        /// the held references.
        /// </summary>
        internal sealed class PortableSeal
        {
            internal NativeDeferredGraph Graph; internal NativeDeferredNode[] Nodes; internal int[] Roots; internal int[] Maximum; internal string[] Keys; internal PortableNodeSeal[] Rows;
            internal int Count, KeyCount, Pending, RootLength; internal bool Vegetation; internal long R, L, O, U;
            internal void Clear() { Graph = null; Nodes = null; Roots = null; Maximum = null; Keys = null; Rows = null; }
        }
        /// <summary>
        /// Per-node record of the row array references and their lengths, with -1 standing for a
        /// null array, plus that node's owner maximum.
        /// </summary>
        internal struct PortableNodeSeal { internal NativeDeferredWriteRow[] Writes; internal NativeDeferredVegetationRow[] Plants; internal NativeDeferredSlot[] Slots; internal int WriteLength, PlantLength, SlotLength, Maximum; }

        /// <summary>
        /// Pins a portable graph. It requires the struct size limits, and that each node holds at
        /// most one row array and no snapshot. PortableCopy output meets this, whereas nodes from
        /// Capture keep snapshots for their arrays.
        /// </summary>
        internal PortableSeal SealPortable()
        {
            NativeDeferredLayout.Need(global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeDeferredNode>() <= 128 && global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<PortableNodeSeal>() <= 48 &&
                global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeDeferredWriteRow>() <= 64 && global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeDeferredVegetationRow>() <= 64 && global::Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeDeferredSlot>() <= 40, "combined identity-seal layout exceeds I");
            for (int i = 0; i < Count; i++) { var n = Nodes[i]; NativeDeferredLayout.Need((n.Writes!=null?1:0)+(n.Plants!=null?1:0)+(n.Slots!=null?1:0) <= 1 && object.ReferenceEquals(n.Snapshot,null), "combined portable node is not one-array closed profile"); }
            var result = new PortableSeal { Graph = this, Nodes = Nodes, Roots = Roots, Maximum = MaximumOwners, Keys = Keys, Rows = new PortableNodeSeal[Count], Count = Count, KeyCount = KeyCount, Pending = PendingCount, Vegetation = Vegetation, RootLength = Roots.Length, R = R, L = L, O = O, U = U };
            for (int i = 0; i < Count; i++) result.Rows[i] = new PortableNodeSeal { Writes = Nodes[i].Writes, Plants = Nodes[i].Plants, Slots = Nodes[i].Slots, WriteLength = Nodes[i].Writes == null ? -1 : Nodes[i].Writes.Length, PlantLength = Nodes[i].Plants == null ? -1 : Nodes[i].Plants.Length, SlotLength = Nodes[i].Slots == null ? -1 : Nodes[i].Slots.Length, Maximum = MaximumOwners[i] };
            return result;
        }
        /// <summary>
        /// Called on the source graph with the portable copy and its seal. It requires that the
        /// copy still holds the sealed arrays and scalars, carries no native construction state,
        /// and equals this graph in every scalar, root, key, node header and row. It then validates
        /// the copy's structure. passive, when given, replaces the source's check callback.
        /// </summary>
        internal void RequirePortable(NativeDeferredGraph value, PortableSeal seal, global::System.Action passive = null)
        {
            passive = passive ?? _check;
            NativeDeferredLayout.Need(value != null && seal != null && object.ReferenceEquals(value, seal.Graph) && ReferenceEquals(value.Nodes, seal.Nodes) && ReferenceEquals(value.Roots, seal.Roots) && ReferenceEquals(value.MaximumOwners, seal.Maximum) && ReferenceEquals(value.Keys, seal.Keys) && value.Count == seal.Count && value.KeyCount == seal.KeyCount && value.PendingCount == seal.Pending && value.Vegetation == seal.Vegetation && value.R == seal.R && value.L == seal.L && value.O == seal.O && value.U == seal.U && value.Nodes.Length == seal.Count && value.MaximumOwners.Length == seal.Count && value.Keys.Length == seal.KeyCount && value.Roots.Length == seal.RootLength, "combined portable graph top identity/header changed");
            // A default _admitted has every ceiling at zero and Vegetation false, which is what
            // PortableCopy leaves.
            NativeDeferredLayout.Need(value.Pins == null && value._env == null && value._bindings == null && value._content == null && value._chunk == null && value._check == null && value._aliases == null && !value._strictOld && value._admitted.R == 0 && value._admitted.L == 0 && value._admitted.O == 0 && value._admitted.A == 0 && value._admitted.U == 0 && !value._admitted.Vegetation, "combined portable graph retained native construction state");
            NativeDeferredLayout.Need(Count == value.Count && KeyCount == value.KeyCount && PendingCount == value.PendingCount && Vegetation == value.Vegetation && R == value.R && L == value.L && O == value.O && U == value.U && Roots.Length == value.Roots.Length, "combined portable graph scalar changed");
            for (int i = 0; i < Roots.Length; i++) { passive(); NativeDeferredLayout.Need(Roots[i] == value.Roots[i], "combined portable root changed"); }
            // Keys are compared ordinally, matching how Key found them.
            for (int i = 0; i < KeyCount; i++) { passive(); NativeDeferredLayout.Need(string.Equals(Keys[i], value.Keys[i], global::System.StringComparison.Ordinal), "combined portable key changed"); }
            for (int i = 0; i < Count; i++) { passive(); NativeDeferredNode first=Nodes[i], second=value.Nodes[i]; PortableNodeSeal row=seal.Rows[i];
                // Lengths are compared against the seal for both graphs, so the element loops
                // below stay within each graph's row arrays.
                NativeDeferredLayout.Need(first.SameHeader(second) && object.ReferenceEquals(second.Snapshot, null) && MaximumOwners[i]==row.Maximum && value.MaximumOwners[i]==row.Maximum && ReferenceEquals(second.Writes, row.Writes) && ReferenceEquals(second.Plants, row.Plants) && ReferenceEquals(second.Slots, row.Slots) && (second.Writes == null ? -1 : second.Writes.Length) == row.WriteLength && (second.Plants == null ? -1 : second.Plants.Length) == row.PlantLength && (second.Slots == null ? -1 : second.Slots.Length) == row.SlotLength && (first.Writes == null ? -1 : first.Writes.Length) == row.WriteLength && (first.Plants == null ? -1 : first.Plants.Length) == row.PlantLength && (first.Slots == null ? -1 : first.Slots.Length) == row.SlotLength, "combined portable node identity/header changed");
                for (int j = 0; j < row.WriteLength; j++) { passive(); NativeDeferredLayout.Need(first.Writes[j].Same(second.Writes[j]), "combined portable raw write changed"); }
                for (int j = 0; j < row.PlantLength; j++) { passive(); NativeDeferredLayout.Need(first.Plants[j].Same(second.Plants[j]), "combined portable raw vegetation changed"); }
                for (int j = 0; j < row.SlotLength; j++) { passive(); NativeDeferredLayout.Need(first.Slots[j].Same(second.Slots[j]), "combined portable raw slot changed"); }
            }
            value.ValidateStructure(passive);
        }

        /// <summary>
        /// Strict old capture expects empty containers. A kind 0 map may hold only freed entries,
        /// so Count must equal FreeCount, and kinds 1 to 5 must have Count 0.
        /// </summary>
        private static void RequireOldHeader(NativeDeferredNode n)
        {
            if (n.Kind == 0) NativeDeferredLayout.Need(n.Count == n.FreeCount, "OLD map gained active membership");
            if (n.Kind == 1 || n.Kind == 2 || n.Kind == 3 || n.Kind == 4 || n.Kind == 5) NativeDeferredLayout.Need(n.Count == 0, "OLD container gained active payload");
        }

        /// <summary>
        /// Checks the node table for internal consistency without touching live objects: root
        /// kinds, backing kinds and capacities, queue cursors, and for hash containers the full
        /// bucket chains, free lists and per-entry hashes. passive replaces the stored callback. On
        /// a portable copy that callback is null, so check calls are skipped when none is given.
        /// </summary>
        internal void ValidateStructure(global::System.Action passive = null)
        {
            global::System.Action check = passive ?? _check;
            NativeDeferredLayout.Need(Roots != null && Roots.Length == RootCount, "closed-profile root count changed");
            // Root positions have fixed kinds. With seven roots the sequence is 0, 2, 4, 3, 4, 5,
            // 6. With two vegetation roots the last-position test comes first, giving 0 then 6.
            for (int i = 0; i < Roots.Length; i++)
                NativeDeferredLayout.Need(Roots[i] >= 0 && Roots[i] < Count && Nodes[Roots[i]].Kind == (i == Roots.Length - 1 ? 6 : i == 0 ? 0 : i == 1 ? 2 : i == 2 ? 4 : i == 3 ? 3 : i == 4 ? 4 : 5), "closed-profile root kind changed");
            for (int i = 0; i < Count; i++)
            {
                if (check != null) check(); NativeDeferredNode n = Nodes[i]; TypeFor(n.Kind);
                if (n.Kind >= 8) continue;
                // Only hash kinds 0, 4 and 5 may lack a backing array, and any backing id must be
                // inside the graph.
                NativeDeferredLayout.Need(n.A >= 0 || n.Kind == 0 || n.Kind == 4 || n.Kind == 5, "missing required backing"); if (n.A >= 0) NativeDeferredLayout.Need(n.A < Count, "backing alias outside graph");
                // A kind 6 wrapper must point at a kind 7 stack and has no count or capacity of
                // its own.
                if (n.Kind == 6) { NativeDeferredLayout.Need(Nodes[n.A].Kind == 7, "pool wrapper does not own Stack"); continue; }
                // Capacity is the backing array length, or 0 when there is no backing.
                int capacity = n.A < 0 ? 0 : Nodes[n.A].Length; NativeDeferredLayout.Need(n.Count >= 0 && n.Count <= capacity, "invalid count/capacity");
                // Each header kind has one allowed backing kind: 0→9, 1→8, 2→11, 3→12, 4→13, 5→14
                // and 7→15.
                int expected = n.Kind == 0 ? 9 : n.Kind == 1 ? 8 : n.Kind == 2 ? 11 : n.Kind == 3 ? 12 : n.Kind == 4 ? 13 : n.Kind == 5 ? 14 : 15;
                if (n.A >= 0) NativeDeferredLayout.Need(Nodes[n.A].Kind == expected, "wrong native backing type");
                // Queues are rings where head plus count wraps to tail. With capacity 8, head 6
                // and count 3, (6 + 3) % 8 = 1 must be the tail. An empty backing requires all
                // three values to be zero.
                if (n.Kind == 2 || n.Kind == 3) NativeDeferredLayout.Need(capacity == 0 ? n.Count == 0 && n.Head == 0 && n.Tail == 0 : n.Head >= 0 && n.Head < capacity && n.Tail >= 0 && n.Tail < capacity && (((long)n.Head + n.Count) % capacity) == n.Tail, "queue cursor/size mismatch");
                if (n.Kind != 0 && n.Kind != 4 && n.Kind != 5) continue;
                // Entries and buckets must be allocated together, and an unallocated table must be
                // empty.
                NativeDeferredLayout.Need((n.A == -1) == (n.B == -1), "half-allocated hash backing"); if (n.A < 0) { NativeDeferredLayout.Need(n.Count == 0 && (n.Kind == 0 ? n.FreeCount == 0 : n.Last == 0), "unallocated active hash table"); continue; }
                NativeDeferredLayout.Need(Nodes[n.B].Kind == 10 && Nodes[n.B].Length == capacity, "bucket capacity mismatch");
                // A kind 5 set must not share its entry or bucket array with another hash
                // container, because ConstructInto rewrites that set's buckets and chains in
                // place.
                if (n.Kind == 5) for (int other = 0; other < Count; other++) if (other != i && (Nodes[other].Kind == 0 || Nodes[other].Kind == 4 || Nodes[other].Kind == 5)) NativeDeferredLayout.Need(Nodes[other].B != n.B && Nodes[other].A != n.A, "refresh hash backing shared with another container cannot be independently rebucketed");
                // high is the high-water mark of used slots (Count for kind 0, Last for sets), and
                // active excludes freed slots. For kind 0 with Count 6 and FreeCount 2, high is 6
                // and active is 4.
                int high=n.Kind==0?n.Count:n.Last, active=n.Kind==0?n.Count-n.FreeCount:n.Count; NativeDeferredLayout.Need(high>=0&&high<=capacity&&active>=0&&active<=high, "hash high-water/free-count mismatch");
                var slots=Nodes[n.A].Slots; var buckets=Nodes[n.B].Slots; int visited=0;
                // Buckets hold a 1-based slot index with 0 meaning empty, and chains follow Next
                // until -1. The guard bounds each walk to high steps, so a cycle fails instead of
                // looping. Each slot met must hash to its bucket, and the total met must equal
                // active.
                for (int bucket=0; bucket<capacity; bucket++) { int cursor=checked((int)buckets[bucket].Key)-1, guard=0; while(cursor!=-1){ if (check != null) check(); NativeDeferredLayout.Need(cursor>=0 && cursor<high && ++guard<=high,"cyclic/outside hash chain"); NativeDeferredSlot s=slots[cursor]; NativeDeferredLayout.Need(s.Hash>=0 && s.Hash%capacity==bucket,"bucket/hash mismatch"); visited++; cursor=s.Next; } }
                NativeDeferredLayout.Need(visited==active,"bucket membership count mismatch");
                // Every slot below high with a non-negative hash must be reached exactly once from
                // its own bucket. Long-keyed tables (kinds 0 and 4) must store the default long
                // hash masked to non-negative. Map entries must point to a list node, and kind 5
                // entries to a chunk alias.
                for (int s=0; s<high; s++) { if (check != null) check(); NativeDeferredSlot x=slots[s]; if(x.Hash>=0){ int cursor=checked((int)buckets[x.Hash%capacity].Key)-1, guard=0, count=0; while(cursor!=-1){ if (check != null) check(); NativeDeferredLayout.Need(cursor>=0 && cursor<high && ++guard<=high,"cyclic active chain"); if(cursor==s)count++; cursor=slots[cursor].Next; } NativeDeferredLayout.Need(count==1,"active entry not uniquely reachable"); if(n.Kind==0 || n.Kind==4) NativeDeferredLayout.Need(x.Hash==((global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(x.Key))&int.MaxValue),"active long key/hash mismatch"); if(n.Kind==0) NativeDeferredLayout.Need(x.Alias>=0 && x.Alias<Count && Nodes[x.Alias].Kind==1,"active dictionary row has no list"); if(n.Kind==5) NativeDeferredLayout.Need((x.Alias >= 0), "active refresh row has no genuine chunk"); } }
                // Freed slots form a chain from FreeList through exactly high minus active slots,
                // each with a negative hash, ending at -1.
                int free=high-active; int walk=n.FreeList; for(int ordinal=0;ordinal<free;ordinal++){ if (check != null) check(); NativeDeferredLayout.Need(walk>=0 && walk<high && slots[walk].Hash<0,"invalid free chain"); walk=slots[walk].Next;} NativeDeferredLayout.Need(free==0 || walk==-1,"free chain termination mismatch");
            }
            // In vegetation mode, the counts of the lists reached from active entries of the first
            // root map are summed. With two active lists of sizes 3 and 4, PendingCount must be 7,
            // and it must be 0 under strict old mode.
            if (Vegetation) { long pending=0; var roots=Nodes[Roots[0]]; for(int c=0;c<roots.Count;c++){ if (check != null) check(); var s=Nodes[roots.A].Slots[c]; if(s.Hash>=0) pending=checked(pending+Nodes[s.Alias].Count);} NativeDeferredLayout.Need(PendingCount>=0 && pending==PendingCount && (!_strictOld || PendingCount==0),"vegetation pending counter differs from logical owner counts"); }
        }

        /// <summary>
        /// Rebuilds a fresh object graph into objects, indexed by id, and copies the root objects
        /// into roots. Objects are created in one pass and wired together in a second, so
        /// references to later or cyclic ids find an existing instance. Row keys select target
        /// definitions, and chunk maps stored chunk aliases to target chunks. Kind 5 sets are then
        /// rehashed because their stored hashes came from the source chunks.
        /// </summary>
        internal void ConstructInto(object[] objects, object[] roots, global::VoxelPlay.VoxelDefinition[] definitions, global::System.Func<int, global::VoxelPlay.VoxelChunk> chunk, global::System.Action check)
        {
            ValidateStructure(check);
            NativeDeferredLayout.Need(objects.Length==Count && roots.Length==RootCount,"construction vector profile changed");
            // Arrays are created with the recorded length and element type; other nodes are
            // created through a parameterless constructor, which may be non-public.
            for (int i=0;i<Count;i++) { check(); var n=Nodes[i]; objects[i]=n.Kind>=8 ? global::System.Array.CreateInstance(TypeFor(n.Kind).GetElementType(),n.Length) : global::System.Activator.CreateInstance(TypeFor(n.Kind),true); }
            // Row elements start as default instances and get fields set only when bound, so
            // inactive rows stay default. Write rows take typeIndex from the target definition at
            // the row key, not from the source index. Fields are set on the boxed element before
            // SetValue stores it.
            for (int i=0;i<Count;i++) { check(); var n=Nodes[i]; var value=objects[i]; if(n.Kind<8){ SetHeader(value,n,objects); continue;} var array=(global::System.Array)value; for(int j=0;j<array.Length;j++){ check(); if(n.Kind==8 && Vegetation){ var row=n.Plants[j]; var child=global::System.Activator.CreateInstance(NativeDeferredVegetationLayout.Row); if(row.Key>=0){ NativeDeferredLayout.Set(child,"position",row.Position); NativeDeferredLayout.Set(child,"vd",definitions[row.Key]); NativeDeferredLayout.Set(child,"growRemaining",row.Remaining); NativeDeferredLayout.Set(child,"growDirection",row.Direction); NativeDeferredLayout.Set(child,"allowModified",row.Modified); } array.SetValue(child,j);} else if(n.Kind==8){ var row=n.Writes[j]; var child=global::System.Activator.CreateInstance(NativeDeferredLayout.Write); if(row.Key>=0){ var definition=definitions[row.Key]; NativeDeferredLayout.Set(child,"voxelIndex",row.Index); NativeDeferredLayout.Set(child,"typeIndex",definition.index); NativeDeferredLayout.Set(child,"color",row.Color); NativeDeferredLayout.Set(child,"flags",(global::VoxelPlay.DeferredVoxelWriteFlags)row.Flags); NativeDeferredLayout.Set(child,"waterLevel",row.Water); NativeDeferredLayout.Set(child,"rotation",row.Rotation);} array.SetValue(child,j);} else array.SetValue(BuildSlot(n.Slots[j],n.Kind,objects,chunk),j);} }
            // Chunk-keyed sets need their hashes and chains recomputed against the target chunks.
            // This runs after every slot array has been filled.
            for(int i=0;i<Count;i++) if(Nodes[i].Kind==5) Rehash(Nodes[i],objects,chunk);
            for(int i=0;i<RootCount;i++) roots[i]=objects[Roots[i]];
        }
        /// <summary>
        /// Maps -1 to null and any other id to the built object.
        /// </summary>
        private static object Ref(object[] values,int id)=>id<0?null:values[id];
        /// <summary>
        /// Writes one container's header fields from its node and links backing arrays by id; kind
        /// 6 sets only its stack field.
        /// </summary>
        private static void SetHeader(object value,NativeDeferredNode n,object[] objects){
            if(n.Kind==6){NativeDeferredLayout.Set(value,"stack",Ref(objects,n.A));return;}
            NativeDeferredLayout.Set(value,"_version",n.Version);
            if(n.Kind==0){NativeDeferredLayout.Set(value,"_entries",Ref(objects,n.A));NativeDeferredLayout.Set(value,"_buckets",Ref(objects,n.B));NativeDeferredLayout.Set(value,"_count",n.Count);NativeDeferredLayout.Set(value,"_freeList",n.FreeList);NativeDeferredLayout.Set(value,"_freeCount",n.FreeCount);}
            if(n.Kind==1){NativeDeferredLayout.Set(value,"_items",Ref(objects,n.A));NativeDeferredLayout.Set(value,"_size",n.Count);}
            if(n.Kind==2||n.Kind==3||n.Kind==7){NativeDeferredLayout.Set(value,"_array",Ref(objects,n.A));NativeDeferredLayout.Set(value,"_size",n.Count);}
            if(n.Kind==2||n.Kind==3){NativeDeferredLayout.Set(value,"_head",n.Head);NativeDeferredLayout.Set(value,"_tail",n.Tail);}
            if(n.Kind==4||n.Kind==5){NativeDeferredLayout.Set(value,"_slots",Ref(objects,n.A));NativeDeferredLayout.Set(value,"_buckets",Ref(objects,n.B));NativeDeferredLayout.Set(value,"_count",n.Count);NativeDeferredLayout.Set(value,"_lastIndex",n.Last);NativeDeferredLayout.Set(value,"_freeList",n.FreeList);}
        }
        /// <summary>
        /// Builds one array element from a stored slot. Bucket (10) and queue (12) elements are the
        /// stored key itself, as int and long respectively, and kind 15 is a reference by id. Other
        /// kinds are new element instances with their fields set, and kind 14 takes its value from
        /// the target chunk for its alias.
        /// </summary>
        private object BuildSlot(NativeDeferredSlot f,int kind,object[] objects,global::System.Func<int,global::VoxelPlay.VoxelChunk> chunk){
            if(kind==10) return checked((int)f.Key); if(kind==12) return f.Key; if(kind==15) return Ref(objects,f.Alias);
            var child=global::System.Activator.CreateInstance(TypeFor(kind).GetElementType());
            if(kind==11) {NativeDeferredLayout.Set(child,"hash",f.Key);NativeDeferredLayout.Set(child,"chunkX",f.X);NativeDeferredLayout.Set(child,"chunkY",f.Y);NativeDeferredLayout.Set(child,"chunkZ",f.Z); return child;}
            NativeDeferredLayout.Set(child,"hashCode",f.Hash);NativeDeferredLayout.Set(child,"next",f.Next);
            if(kind==9){NativeDeferredLayout.Set(child,"key",f.Key);NativeDeferredLayout.Set(child,"value",Ref(objects,f.Alias));}
            if(kind==13){NativeDeferredLayout.Set(child,"value",f.Key);}
            if(kind==14){NativeDeferredLayout.Set(child,"value",chunk(f.Alias));}
            return child;
        }
        /// <summary>
        /// Rebuilds a chunk-keyed set's buckets and chains from its active slots in ascending index
        /// order, pushing each slot onto the front of its bucket. If slots 2 and 5 share bucket 3,
        /// slot 2 gets next -1 and bucket value 3, then slot 5 gets next 2 and bucket value 6, so
        /// chains run from high index to low. GetValue returns a boxed element, which is changed
        /// and then written back with SetValue.
        /// </summary>
        private void Rehash(NativeDeferredNode n,object[] objects,global::System.Func<int,global::VoxelPlay.VoxelChunk> chunk){
            if(n.A<0)return; var array=(global::System.Array)objects[n.A]; var buckets=(int[])objects[n.B];
            global::System.Array.Clear(buckets,0,buckets.Length);
            for(int i=0;i<n.Last;i++){ var s=Nodes[n.A].Slots[i]; if(s.Hash>=0){ int h=global::System.Collections.Generic.EqualityComparer<global::VoxelPlay.VoxelChunk>.Default.GetHashCode(chunk(s.Alias))&int.MaxValue; int bucket=h%buckets.Length; object child=array.GetValue(i); NativeDeferredLayout.Set(child,"hashCode",h); NativeDeferredLayout.Set(child,"next",buckets[bucket]-1); array.SetValue(child,i); buckets[bucket]=i+1; } }
        }

        /// <summary>
        /// Verifies a graph built by ConstructInto. Each object must have the exact type, and a
        /// header that, resolved by reference against objects, equals the node. Rows are checked
        /// against the target definitions. Chunk-keyed sets are checked against the hashes and
        /// chains Rehash produces, not the captured ones.
        /// </summary>
        internal void RequireTarget(object[] objects,global::VoxelPlay.VoxelDefinition[] definitions,global::System.Func<int,global::VoxelPlay.VoxelChunk> chunk,global::System.Action check){
            ValidateStructure(check);
            NativeDeferredLayout.Need(objects!=null && objects.Length==Count,"target graph identity vector changed");
            for(int i=0;i<Count;i++){ check(); var n=Nodes[i]; var value=objects[i]; NativeDeferredLayout.Need(value!=null && value.GetType()==TypeFor(n.Kind),"target concrete type changed");
                // Child references are resolved by a linear reference search over objects, and an
                // object outside the vector is rejected.
                NativeDeferredNode h=NativeDeferredLayout.Header(value,n.Kind,candidate=>{ if(candidate==null) return -1; for(int j=0;j<Count;j++) if(ReferenceEquals(objects[j],candidate)) return j; throw new global::System.InvalidOperationException("Deferred target acquired an unknown alias."); });
                NativeDeferredLayout.Need(h.SameHeader(n),"target header/alias changed");
                if(n.Kind<8) continue; var array=(global::System.Array)value;
                for(int j=0;j<array.Length;j++){ check(); var child=array.GetValue(j);
                    // Bound vegetation rows must reference the definition at their key, and
                    // unbound ones must be inactive and default.
                    if(n.Kind==8 && Vegetation){ var w=n.Plants[j]; if(w.Key<0) NativeDeferredLayout.Need(j>=MaximumOwners[i] && NativeDeferredVegetationLayout.Default(child),"inactive vegetation default changed"); else NativeDeferredLayout.Need(NativeDeferredLayout.Read(child,"vd")==(object)definitions[w.Key] && NativeDeferredVegetationLayout.Read(child,w.Key).Same(w),"target vegetation key/raw data changed"); continue; }
                    // Bound write rows must carry the target definition's index as typeIndex.
                    if(n.Kind==8){ var w=n.Writes[j]; if(w.Key<0) NativeDeferredLayout.Need(j>=MaximumOwners[i] && NativeDeferredLayout.Default(child),"inactive default storage changed"); else NativeDeferredLayout.Need((ushort)NativeDeferredLayout.Read(child,"typeIndex")==definitions[w.Key].index && NativeDeferredLayout.WriteRow(child,w.Key).Same(w),"target write key/raw data changed"); continue; }
                    // The owning set of each entry is found by backing id. An active entry below
                    // its Last must carry the target chunk's hash. Its next must match the order
                    // Rehash builds: the nearest earlier active slot in the same bucket, or -1.
                    // Other entries must keep their captured hash and next.
                    if(n.Kind==14){
                        var expected=n.Slots[j];
                        NativeDeferredLayout.Need(ReferenceEquals(NativeDeferredLayout.Read(child,"value"),chunk(expected.Alias)),"refresh physical alias changed");
                        NativeDeferredNode refresh=default;
                        for(int k=0;k<Count;k++) if(Nodes[k].Kind==5 && Nodes[k].A==i){ refresh=Nodes[k]; break; }
                        if(j<refresh.Last && expected.Hash>=0){
                            int nextHash=global::System.Collections.Generic.EqualityComparer<global::VoxelPlay.VoxelChunk>.Default.GetHashCode(chunk(expected.Alias))&int.MaxValue;
                            NativeDeferredLayout.Need(NativeDeferredLayout.Int(child,"hashCode")==nextHash,"child refresh hash changed");
                            int expectedNext=-1;
                            for(int prior=0;prior<j;prior++){ check(); if(n.Slots[prior].Hash>=0 && ((global::System.Collections.Generic.EqualityComparer<global::VoxelPlay.VoxelChunk>.Default.GetHashCode(chunk(n.Slots[prior].Alias))&int.MaxValue)%n.Length)==(nextHash%n.Length)) expectedNext=prior; }
                            NativeDeferredLayout.Need(NativeDeferredLayout.Int(child,"next")==expectedNext,"child refresh chain changed");
                        } else NativeDeferredLayout.Need(NativeDeferredLayout.Int(child,"hashCode")==expected.Hash && NativeDeferredLayout.Int(child,"next")==expected.Next,"inactive refresh storage changed");
                        continue;
                    }
                    // A refresh bucket must hold one more than the highest active slot index that
                    // maps to it, or 0 when none does, which matches the final head after Rehash.
                    if(n.Kind==10 && IsRefreshBucket(i)){
                        int expected=0; NativeDeferredNode owner=default;
                        for(int o=0;o<Count;o++) if(Nodes[o].Kind==5 && Nodes[o].B==i){ owner=Nodes[o]; break; }
                        for(int s=0;s<owner.Last;s++){ check(); var slot=Nodes[owner.A].Slots[s]; if(slot.Hash>=0 && (global::System.Collections.Generic.EqualityComparer<global::VoxelPlay.VoxelChunk>.Default.GetHashCode(chunk(slot.Alias))&int.MaxValue)%n.Length==j) expected=s+1; }
                        NativeDeferredLayout.Need((int)child==expected,"child refresh bucket changed"); continue;
                    }
                    // All other slots are decoded and compared directly. The chunk callback here
                    // rejects any non-null chunk.
                    NativeDeferredLayout.Need(NativeDeferredLayout.Slot(child,n.Kind,candidate=>{ if(candidate==null)return -1; for(int k=0;k<Count;k++) if(ReferenceEquals(objects[k],candidate))return k; throw new global::System.InvalidOperationException("Deferred target slot has unknown alias."); },candidate=>{ if((object)candidate==null)return -1; throw new global::System.InvalidOperationException("Unexpected chunk slot."); }).Same(n.Slots[j]),"target raw slot changed");
                }
            }check();
        }
        /// <summary>
        /// Linear search for a kind 5 set whose bucket array has this id.
        /// </summary>
        private bool IsRefreshBucket(int id){ for(int i=0;i<Count;i++) if(Nodes[i].Kind==5 && Nodes[i].B==id) return true; return false; }

        /// <summary>
        /// Drops the references held by a captured graph: pinned objects, node table, keys, alias
        /// map, environment, bindings and callbacks. Counts and totals are left unchanged.
        /// </summary>
        internal void Clear()
        {
            if (Pins != null) global::System.Array.Clear(Pins, 0, Pins.Length);
            Pins = null; Nodes = null; Roots = null; MaximumOwners = null; Keys = null;
            _aliases?.Clear(); _aliases = null; _env = null; _bindings = null; _content = null; _chunk = null; _check = null;
        }
    }
}
