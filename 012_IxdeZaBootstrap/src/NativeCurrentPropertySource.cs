using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Built only through Capture or CaptureForComposedMicro; it keeps live engine objects
    /// referenced until DropPins runs from DropFailedCapture.
    /// </summary>
    internal sealed class NativeCurrentPropertySource : IDisposable
    {
        /// <summary>
        /// Set by the field initializer on the thread that runs the constructor; ThreadOnly
        /// compares every later caller against it.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Taken from VoxelPlayEnvironment.instance at capture; Passive demands the same instance
        /// stays initialized and keeps the same world reference.
        /// </summary>
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        /// <summary>
        /// _members, _positions, _buffers and _roots are parallel arrays indexed by member ordinal,
        /// holding what each chunk had at capture time so later checks can detect a swapped
        /// position, voxel buffer or property root.
        /// </summary>
        private VoxelChunk[] _members;
        private Vector3d[] _positions;
        private Voxel[][] _buffers;
        private FastHashSet<FastHashSet<VoxelProperty>>[] _roots;
        private VoxelPlay4PropertyBinding[] _bindings;
        /// <summary>
        /// Growing reservation owned by this source; every registry append, temporary array and
        /// revalidation adds its estimated size here.
        /// </summary>
        private NativeStorageBudget.GrowingReservation _storage;
        private NativeStorageBudget _budget;
        /// <summary>
        /// Stopwatch timestamp fixed once at capture; Passive throws TimeoutException once the
        /// current timestamp reaches it.
        /// </summary>
        private long _end;
        /// <summary>
        /// Built once by CaptureValues; its alias fields index the four registries below in their
        /// insertion order.
        /// </summary>
        private NativeCurrentPropertyValues _snapshot;
        /// <summary>
        /// When false, any member with micro voxel data is rejected, both at capture and on every
        /// RequireCurrent.
        /// </summary>
        private readonly bool _allowMicro;
        /// <summary>
        /// Registries that deduplicate by reference: a value's index here is its alias in the
        /// snapshot. _containers holds outer and inner sets together, and _entryArrays holds both
        /// entry array types, so both are List&lt;object&gt;.
        /// </summary>
        private List<object> _containers;
        private List<object> _entryArrays;
        private List<int[]> _hashArrays;
        private List<string> _strings;
        /// <summary>
        /// Passive refuses to run once either flag is set; _retired comes from RetireSource or a
        /// failed capture, _closed from DropFailedCapture.
        /// </summary>
        private bool _retired, _closed;
        /// <summary>
        /// Count of leases registered by PreparePassiveExport; while it is not zero, RetireSource
        /// and Dispose both throw.
        /// </summary>
        private int _passiveLoans;

        private NativeCurrentPropertySource(bool allowMicro = false)
        { _allowMicro = allowMicro; }

        /// <summary>
        /// Throws for any thread other than the one that constructed the source; there is no
        /// locking, so this is the only guard against concurrent use.
        /// </summary>
        private void ThreadOnly()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("CURRENT property fence belongs to its owner thread.");
        }

        /// <summary>
        /// Context and deadline guard, called inside nearly every loop so a long scan stops as soon
        /// as the environment is torn down, the world is replaced, the source is closed or retired,
        /// or time runs out.
        /// </summary>
        private void Passive()
        {
            ThreadOnly();
            if (_closed || _retired || _environment == null || !_environment.initialized || !ReferenceEquals(_environment.world, _world) || _world == null)
                throw new InvalidOperationException("CURRENT physical property source context changed.");
            if (Stopwatch.GetTimestamp() >= _end)
                throw new TimeoutException("Original CURRENT property expiry elapsed.");
        }

        /// <summary>
        /// Strict entry point: members using micro voxels are rejected.
        /// </summary>
        internal static NativeCurrentPropertySource Capture(
            VoxelChunk[] members, VoxelPlay4PropertyBinding[] bindings,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            return CaptureCore(members, bindings, budget, deadline, false);
        }

        /// <summary>
        /// Same capture, but members with micro voxel state are allowed here and on every later
        /// RequireCurrent.
        /// </summary>
        internal static NativeCurrentPropertySource CaptureForComposedMicro(
            VoxelChunk[] members, VoxelPlay4PropertyBinding[] bindings,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            return CaptureCore(members, bindings, budget, deadline, true);
        }

        /// <summary>
        /// Builds, fills and validates a source; on any failure it releases whatever was reserved
        /// and rethrows, so callers get either a fully checked source or an exception.
        /// </summary>
        private static NativeCurrentPropertySource CaptureCore(
            VoxelChunk[] members, VoxelPlay4PropertyBinding[] bindings,
            NativeStorageBudget budget, NativeDeadline deadline, bool allowMicro)
        {
            // Requires 1 to 256 members and non-null bindings, budget and deadline; an empty
            // bindings array passes this check.
            if (members == null || members.Length == 0 || members.Length > 256
                || bindings == null || budget == null || deadline == null)
                throw new ArgumentException("CURRENT properties require bounded genuine members/bindings/ledger.");
            // Reserved before the source exists, so the catch block always has something to
            // release.
            var storage = budget.ReserveGrowing(32 * 1024);
            NativeCurrentPropertySource source = null;
            try
            {
                // From here the source owns the reservation; storage is set to null a few lines
                // later so the catch block releases it through DropFailedCapture and not a second
                // time directly.
                source = new NativeCurrentPropertySource(allowMicro);
                source._storage = storage; source._budget = budget;
                source._environment = VoxelPlayEnvironment.instance;
                storage = null;
                if (source._environment == null || !source._environment.initialized
                    || source._environment.world == null)
                    throw new InvalidOperationException("CURRENT property source must be the initialized native singleton.");
                source._world = source._environment.world;
                // The deadline computes a single expiry here, and every later Passive check on
                // this source uses that value.
                source._end = deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp, Stopwatch.Frequency);
                source.Passive();
                // Fixed size estimate for the parallel arrays: 168 plus 48 per member plus 16 per
                // binding, e.g. 4 members and 2 bindings add 168 + 192 + 32 = 392.
                source._storage.Add(168L + 48L * members.Length + 16L * bindings.Length);
                // Members and bindings are cloned, so later changes to the caller's arrays cannot
                // alter what was captured.
                source._members = (VoxelChunk[])members.Clone();
                source._positions = new Vector3d[members.Length];
                source._buffers = new Voxel[members.Length][];
                source._roots = new FastHashSet<FastHashSet<VoxelProperty>>[members.Length];
                source._bindings = (VoxelPlay4PropertyBinding[])bindings.Clone();
                for (int m = 0; m < members.Length; m++)
                {
                    source.Passive();
                    var chunk = source._members[m];
                    // Each chunk needs a voxel buffer of exactly 4096 entries; the same bound caps
                    // outer property keys in CaptureValues.
                    if (chunk == null || (!allowMicro && (chunk.microVoxels != null || chunk.usesMicroVoxels)) || chunk.voxels == null || chunk.voxels.Length != 4096)
                        throw new InvalidOperationException("CURRENT property member is missing or has unsupported micro state.");
                    // Duplicate members are found by reference with a pairwise scan; at the
                    // 256-member limit that is 32640 comparisons.
                    for (int e = 0; e < m; e++)
                        if (ReferenceEquals(source._members[e], chunk))
                            throw new InvalidOperationException("CURRENT property members duplicate a physical object.");
                    // Position and buffer reference are recorded first and then passed to
                    // RequireMember; RequireCurrent repeats the same call with these stored values
                    // as the baseline.
                    source._positions[m] = chunk.position;
                    source._buffers[m] = chunk.voxels;
                    NativeTreeRingLayout.RequireMember(source._environment, chunk, source._positions[m], source._buffers[m]);
                    // A chunk may have a null root; Container then returns -1 and that member's
                    // MemberRoots slot stays -1.
                    source._roots[m] = chunk.voxelsProperties;
                }
                source._containers = new List<object>();
                source._entryArrays = new List<object>();
                source._hashArrays = new List<int[]>();
                source._strings = new List<string>();
                // The snapshot is checked against the live graph right after it is built, so a
                // graph that changed during capture is never returned.
                source.CaptureValues();
                source.RequireCurrent();
                return source;
            }
            catch (Exception)
            {
                // The cleanup-failure exception carries the source once it exists, or else the
                // bare reservation.
                IDisposable owner = source != null ? (IDisposable)source : storage;
                // Marking the source retired makes Passive reject any further use, even if cleanup
                // fails partway.
                if (source != null) source._retired = true;
                // If cleanup itself throws, a NativeModelCaptureCleanupFailure replaces the
                // original exception; otherwise the bare throw rethrows the original with its
                // stack.
                try { source?.DropFailedCapture(); storage?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(owner); }
                throw;
            }
        }

        /// <summary>
        /// Grows a registry list by doubling its capacity before an Add would need more room, and
        /// charges 32 + stride * new capacity. Starting from capacity 0 it jumps to 4 for 32 + 8 *
        /// 4 = 64, then 8 for 96. Because capacity is set here, the list never grows on its own
        /// without being charged; checked arithmetic turns overflow into an OverflowException.
        /// </summary>
        private void Ensure<T>(List<T> values, int stride)
        {
            if (values.Count < values.Capacity) return;
            int count = values.Capacity == 0 ? 4 : checked(values.Capacity * 2);
            _storage.Add(checked(32L + (long)stride * count));
            values.Capacity = count;
        }

        /// <summary>
        /// Returns the alias of a container, appending it at the end if this exact object is not
        /// yet registered; null gives -1. The append order becomes the snapshot's container order.
        /// </summary>
        private int Container(object value)
        {
            if (value == null) return -1;
            for (int i = 0; i < _containers.Count; i++)
            {
                Passive();
                if (ReferenceEquals(_containers[i], value)) return i;
            }
            // Each newly registered container is charged 48, plus growth through Ensure.
            _storage.Add(48);
            Ensure(_containers, 8);
            _containers.Add(value);
            return _containers.Count - 1;
        }

        /// <summary>
        /// Same identity registry for bucket arrays; there is no null check, because CaptureValues
        /// rejects null bucket arrays before calling it.
        /// </summary>
        private int HashArray(int[] value)
        {
            for (int i = 0; i < _hashArrays.Count; i++)
            {
                Passive();
                if (ReferenceEquals(_hashArrays[i], value)) return i;
            }
            // Charged 32 + 4 bytes per bucket, e.g. 16 buckets add 96.
            _storage.Add(32L + 4L * value.Length);
            Ensure(_hashArrays, 8);
            _hashArrays.Add(value);
            return _hashArrays.Count - 1;
        }

        /// <summary>
        /// Registers an entry array by identity. Its per-slot stride depends on its exact runtime
        /// type: 16 for outer entries, 24 for inner ones; any other type throws
        /// NotSupportedException.
        /// </summary>
        private int EntryArray(object value)
        {
            for (int i = 0; i < _entryArrays.Count; i++)
            {
                Passive();
                if (ReferenceEquals(_entryArrays[i], value)) return i;
            }
            int stride = value is FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[] ? 16
                : value is FastHashSet<VoxelProperty>.DictionaryEntry[] ? 24 : -1;
            if (stride < 0) throw new NotSupportedException("CURRENT property native backing type changed.");
            // E.g. an inner entry array of 8 slots is charged 32 + 24 * 8 = 224.
            _storage.Add(32L + (long)stride * ((Array)value).Length);
            Ensure(_entryArrays, 8);
            _entryArrays.Add(value);
            return _entryArrays.Count - 1;
        }

        /// <summary>
        /// Registers a string by reference, not by contents, so two equal strings held in different
        /// objects get separate aliases; null returns -1.
        /// </summary>
        private int Text(string value)
        {
            if (value == null) return -1;
            for (int i = 0; i < _strings.Count; i++)
            {
                Passive();
                if (ReferenceEquals(_strings[i], value)) return i;
            }
            // Size estimate rounded up to a multiple of 8: a 5-character string gives 24 + 2 * 6 =
            // 36, plus 7 = 43, masked down to 40.
            _storage.Add((24 + 2L * (value.Length + 1) + 7) & ~7L);
            Ensure(_strings, 8);
            _strings.Add(value);
            return _strings.Count - 1;
        }

        /// <summary>
        /// Three phases: check the bindings and register their key strings; walk every container
        /// starting from the member roots while checking headers and chains; then charge the
        /// snapshot and fill it from the registries. Registry contents must not change between the
        /// walk and the fill, since aliases are looked up again by reference.
        /// </summary>
        private void CaptureValues()
        {
            // Called before any container is inspected.
            NativeCurrentPropertyLayout.Qualify();
            for (int b = 0; b < _bindings.Length; b++)
            {
                Passive();
                if (!_bindings[b].Key.IsValid)
                    throw new InvalidOperationException("CURRENT property stable key missing.");
                // Pairwise check that no two bindings share a Key or a RuntimeId, so the
                // key-to-runtime-ID mapping is one-to-one.
                for (int p = 0; p < b; p++)
                    if (_bindings[p].Key == _bindings[b].Key || _bindings[p].RuntimeId == _bindings[b].RuntimeId)
                        throw new InvalidOperationException("CURRENT property binding is not bijective.");
                // Key strings are registered before any stored property strings, so binding keys
                // take the lowest string aliases.
                Text(_bindings[b].Key.Value);
            }
            // Roots go in member order; null roots are skipped and a root shared by several
            // members is registered once.
            foreach (var root in _roots) Container(root);
            // The bound is re-read on every pass because registering an outer set's values appends
            // inner containers, so this single loop works as a worklist over the whole graph.
            for (int ci = 0; ci < _containers.Count; ci++)
            {
                Passive();
                // Flat 128 charged per container visited, on top of what its arrays are charged.
                _storage.Add(128);
                var container = _containers[ci];
                // Kind 0 is handled as an outer set; any other kind goes through the inner-set
                // casts.
                int kind = NativeCurrentPropertyLayout.Kind(container);
                var hashes = NativeCurrentPropertyLayout.Hashes(container, kind);
                object entries;
                int entryCount;
                if (kind == 0)
                {
                    var outer = (FastHashSet<FastHashSet<VoxelProperty>>)container;
                    var values = outer.entries;
                    entries = values; if (values == null) throw new InvalidOperationException("CURRENT property outer backing missing.");
                    // Every slot of the outer entry array is visited, not just reachable ones, so
                    // inner sets left in unused slots are registered and snapshotted too.
                    foreach (var entry in values)
                    {
                        Passive();
                        Container(entry.value);
                    }
                    entryCount = values.Length;
                }
                else
                {
                    var values = ((FastHashSet<VoxelProperty>)container).entries;
                    entries = values; if (values == null) throw new InvalidOperationException("CURRENT property inner backing missing.");
                    foreach (var entry in values)
                    {
                        Passive();
                        // Likewise every inner slot's stringValue is registered; null strings are
                        // skipped by Text.
                        Text(entry.value.stringValue);
                    }
                    entryCount = values.Length;
                }
                int initial = NativeCurrentPropertyLayout.Initial(container, kind);
                int next = NativeCurrentPropertyLayout.Next(container, kind);
                // Header rules: a non-empty bucket array the same length as the entry array, an
                // initial size in 1..length and a next-free index in 0..length. With 8 entries,
                // initial must be 1..8 and next 0..8.
                if (hashes == null || hashes.Length == 0 || hashes.Length != entryCount
                    || initial <= 0 || initial > entryCount || next < 0 || next > entryCount)
                    throw new InvalidOperationException("CURRENT property capacity/header unsupported.");
                HashArray(hashes);
                EntryArray(entries);
                // Charges the temporary reachability flags: 32 plus one per slot.
                _storage.Add(32L + entryCount);
                var reachable = new bool[entryCount];
                try
                {
                    // Follows every bucket chain. Each index must lie below next and may be
                    // visited only once across all chains, which rejects cycles, slots shared by
                    // two chains and links into unallocated slots.
                    for (int bucket = 0; bucket < hashes.Length; bucket++)
                    {
                        Passive();
                        for (int idx = hashes[bucket]; idx != -1;)
                        {
                            Passive();
                            if (idx < 0 || idx >= next || reachable[idx])
                                throw new InvalidOperationException("CURRENT property reachability cycle/duplicate/out-of-range.");
                            reachable[idx] = true;
                            int key; int following;
                            if (kind == 0)
                            {
                                var entry = ((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])entries)[idx];
                                key = entry.key; following = entry.next;
                                // A reachable outer entry must carry a key in 0..4095 and a
                                // non-null, non-empty inner set.
                                if (key < 0 || key >= 4096 || entry.value == null)
                                    throw new InvalidOperationException("CURRENT reachable outer property slot invalid.");
                                if (entry.value.Count == 0)
                                    throw new InvalidOperationException("CURRENT property reachable empty inner is unsupported.");
                            }
                            else
                            {
                                var entry = ((FastHashSet<VoxelProperty>.DictionaryEntry[])entries)[idx];
                                key = entry.key; following = entry.next;
                                // A reachable inner key must be the RuntimeId of some binding, or
                                // Binding throws.
                                Binding(key, true);
                            }
                            // Placement check: bucket = (key & 0x7fffffff) % bucket count. With 8
                            // buckets, key 13 must sit in bucket 5.
                            if (((key & 0x7fffffff) % hashes.Length) != bucket)
                                throw new InvalidOperationException("CURRENT property bucket/key placement invalid.");
                            idx = following;
                        }
                    }
                    // Second sweep over all inner slots: an unreachable slot with key -1 is
                    // allowed, but any other key, reachable or not, must still map to a binding.
                    if (kind == 1)
                    {
                        var values = (FastHashSet<VoxelProperty>.DictionaryEntry[])entries;
                        for (int i = 0; i < values.Length; i++)
                        {
                            Passive();
                            Binding(values[i].key, reachable[i]);
                        }
                    }
                }
                finally
                {
                    Array.Clear(reachable, 0, reachable.Length);
                }
            }
            // Charge for the snapshot's own arrays: 224 fixed, 20 per container record, 8 per
            // reference slot, 4 per entry kind and member root. E.g. 3 containers, 3 bucket
            // arrays, 3 entry arrays, 2 strings, 1 binding and 1 member give 224 + 60 + 72 + 12 +
            // 4 = 372 before the per-array terms. Every entry array is costed at 24 per slot
            // whatever its kind.
            long required = 224 + 20L * _containers.Count + 8L * (_hashArrays.Count + _entryArrays.Count
                + _strings.Count + _bindings.Length) + 4L * _entryArrays.Count + 4L * _members.Length;
            foreach (var values in _hashArrays) required = checked(required + 32 + 4L * values.Length);
            foreach (var value in _entryArrays) required = checked(required + 32 + 24L * ((Array)value).Length);
            foreach (var value in _strings) required = checked(required + ((24 + 2L * (value.Length + 1) + 7) & ~7L));
            _storage.Add(required);
            // Version must be 1 for RequireValues to accept the snapshot.
            _snapshot = new NativeCurrentPropertyValues
            {
                Version = 1,
                Containers = new NativePropertyContainer[_containers.Count],
                Buckets = new int[_hashArrays.Count][],
                Entries = new NativePropertyEntry[_entryArrays.Count][],
                EntryKinds = new int[_entryArrays.Count],
                Keys = new string[_bindings.Length],
                Strings = new string[_strings.Count],
                MemberRoots = new int[_members.Length]
            };
            for (int i = 0; i < _hashArrays.Count; i++)
            {
                Passive();
                // Bucket values are cloned, so the snapshot keeps the capture-time contents that
                // RequireValues compares the live arrays against.
                _snapshot.Buckets[i] = (int[])_hashArrays[i].Clone();
            }
            // Container records must be filled before the entry loop below, because EntryReachable
            // reads NextFree from _snapshot.Containers.
            for (int i = 0; i < _containers.Count; i++)
            {
                Passive();
                var source = _containers[i];
                int kind = NativeCurrentPropertyLayout.Kind(source);
                object backing = kind == 0
                    ? ((FastHashSet<FastHashSet<VoxelProperty>>)source).entries
                    : (object)((FastHashSet<VoxelProperty>)source).entries;
                // Aliases are looked up again by reference; if a container's arrays were replaced
                // after the walk, FindHashes or FindEntries throws.
                _snapshot.Containers[i] = new NativePropertyContainer
                {
                    Kind = kind,
                    HashAlias = FindHashes(NativeCurrentPropertyLayout.Hashes(source, kind)),
                    EntryAlias = FindEntries(backing),
                    InitialSize = NativeCurrentPropertyLayout.Initial(source, kind),
                    NextFree = NativeCurrentPropertyLayout.Next(source, kind)
                };
            }
            for (int i = 0; i < _entryArrays.Count; i++)
            {
                Passive();
                var backing = _entryArrays[i];
                // Exact type comparison: outer arrays get EntryKinds 0, inner arrays 1, and any
                // other type throws.
                bool outer = backing.GetType() == typeof(FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[]);
                if (!outer && backing.GetType() != typeof(FastHashSet<VoxelProperty>.DictionaryEntry[]))
                    throw new InvalidOperationException("CURRENT property entry backing type changed.");
                _snapshot.EntryKinds[i] = outer ? 0 : 1;
                _snapshot.Entries[i] = new NativePropertyEntry[((Array)backing).Length];
                FillEntries(i, backing, outer);
            }
            // string.Copy gives the snapshot its own string objects, so RequireValues compares the
            // registered strings with these copies by contents.
            for (int i = 0; i < _strings.Count; i++) { Passive(); _snapshot.Strings[i] = string.Copy(_strings[i]); }
            // Keys point at the snapshot's copies through each binding key's alias, not at the
            // bindings' own strings.
            for (int i = 0; i < _bindings.Length; i++) _snapshot.Keys[i] = _snapshot.Strings[FindText(_bindings[i].Key.Value)];
            // Root aliases follow member order; a null root gives -1.
            for (int i = 0; i < _roots.Length; i++) _snapshot.MemberRoots[i] = FindContainer(_roots[i]);
        }

        private int Binding(int runtime, bool reachable)
        { return Binding(runtime, reachable, _end); }

        /// <summary>
        /// Returns the index of the binding whose RuntimeId equals runtime, with a deadline tick
        /// per step. The only unmatched value it accepts is -1 on an unreachable slot, which
        /// returns -1; anything else without a binding throws.
        /// </summary>
        private int Binding(int runtime, bool reachable, long validationEnd)
        {
            if (runtime == -1 && !reachable) return -1;
            for (int i = 0; i < _bindings.Length; i++)
            {
                ValuesStep(validationEnd);
                if (_bindings[i].RuntimeId == runtime) return i;
            }
            throw new InvalidOperationException("CURRENT stored property runtime ID has no stable binding.");
        }

        private bool EntryReachable(object entries, int slot)
        { return EntryReachable(entries, slot, _end); }

        /// <summary>
        /// Re-walks the chains of each registered container whose entries array is this exact
        /// object, to tell whether slot is linked from a bucket. It relies on _snapshot.Containers
        /// already holding NextFree, and stops with an exception once a chain runs longer than next
        /// steps. It returns false when no owner links the slot.
        /// </summary>
        private bool EntryReachable(object entries, int slot, long validationEnd)
        {
            for (int owner = 0; owner < _containers.Count; owner++)
            {
                ValuesStep(validationEnd);
                var container = _containers[owner];
                int kind = NativeCurrentPropertyLayout.Kind(container);
                var foundEntries = kind == 0
                    ? (object)((FastHashSet<FastHashSet<VoxelProperty>>)container).entries
                    : ((FastHashSet<VoxelProperty>)container).entries;
                if (!ReferenceEquals(entries, foundEntries)) continue;
                var hashes = NativeCurrentPropertyLayout.Hashes(container, kind);
                int next = _snapshot.Containers[owner].NextFree;
                for (int bucket = 0; bucket < hashes.Length; bucket++)
                {
                    ValuesStep(validationEnd);
                    int idx = hashes[bucket]; int scanned = 0;
                    while (idx != -1)
                    {
                        ValuesStep(validationEnd);
                        // More than next steps in one chain can only mean a cycle, since each link
                        // must point below next.
                        if (idx < 0 || idx >= next || ++scanned > next) throw new InvalidOperationException("CURRENT property chain drift during capture.");
                        if (idx == slot) return true;
                        idx = kind == 0
                            ? ((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])entries)[idx].next
                            : ((FastHashSet<VoxelProperty>.DictionaryEntry[])entries)[idx].next;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Converts one registered entry array into snapshot entries slot by slot. Outer slots
        /// store the inner container alias and leave StringAlias and KeyOrdinal at -1 and FloatBits
        /// at 0. Inner slots store the string alias, the float's raw bits so that NaN values
        /// compare exactly, and the binding ordinal, which can be -1 only for an unreachable key
        /// -1.
        /// </summary>
        private void FillEntries(int alias, object entries, bool outer)
        {
            var target = _snapshot.Entries[alias];
            for (int i = 0; i < target.Length; i++)
            {
                Passive();
                if (outer)
                {
                    var entry = ((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])entries)[i];
                    target[i] = new NativePropertyEntry { SourceKey = entry.key, Next = entry.next,
                        InnerAlias = FindContainer(entry.value), StringAlias = -1, KeyOrdinal = -1 };
                }
                else
                {
                    var entry = ((FastHashSet<VoxelProperty>.DictionaryEntry[])entries)[i];
                    target[i] = new NativePropertyEntry { SourceKey = entry.key, Next = entry.next, InnerAlias = -1,
                        StringAlias = FindText(entry.value.stringValue),
                        FloatBits = BitConverter.SingleToInt32Bits(entry.value.floatValue),
                        KeyOrdinal = Binding(entry.key, EntryReachable(entries, i)) };
                }
            }
        }

        /// <summary>
        /// One validation step: the source's context guard plus NativeMicroGraph.Tick against the
        /// given deadline, which a lease may set earlier than _end.
        /// </summary>
        private void ValuesStep(long validationEnd)
        { Passive(); NativeMicroGraph.Tick(validationEnd); }

        private void RequireValues()
        { RequireValues(_end); }

        /// <summary>
        /// Compares the live graph with the snapshot in a fixed order and throws on the first
        /// difference: array counts, member roots, container headers and aliases, every bucket
        /// value, every entry field, registered strings by ordinal contents, and binding keys.
        /// </summary>
        private void RequireValues(long validationEnd)
        {
            if (_snapshot == null || _snapshot.Version != 1
                || _snapshot.Containers.Length != _containers.Count
                || _snapshot.Buckets.Length != _hashArrays.Count
                || _snapshot.Entries.Length != _entryArrays.Count
                || _snapshot.Strings.Length != _strings.Count
                || _snapshot.Keys.Length != _bindings.Length
                || _snapshot.MemberRoots.Length != _members.Length)
                throw new InvalidOperationException("CURRENT property snapshot shape changed.");
            // A member whose root was null must still have a null root, since FindContainer maps
            // null to -1.
            for (int i = 0; i < _roots.Length; i++)
                if (_snapshot.MemberRoots[i] != FindContainer(_roots[i], validationEnd))
                    throw new InvalidOperationException("CURRENT property root alias changed.");
            for (int i = 0; i < _containers.Count; i++)
            {
                ValuesStep(validationEnd);
                var container = _containers[i];
                int kind = NativeCurrentPropertyLayout.Kind(container);
                var expected = _snapshot.Containers[i];
                var backing = kind == 0 ? (object)((FastHashSet<FastHashSet<VoxelProperty>>)container).entries
                    : ((FastHashSet<VoxelProperty>)container).entries;
                if (expected.Kind != kind
                    || expected.HashAlias != FindHashes(NativeCurrentPropertyLayout.Hashes(container, kind), validationEnd)
                    || expected.EntryAlias != FindEntries(backing, validationEnd)
                    || expected.InitialSize != NativeCurrentPropertyLayout.Initial(container, kind)
                    || expected.NextFree != NativeCurrentPropertyLayout.Next(container, kind))
                    throw new InvalidOperationException("CURRENT property native container/header changed.");
            }
            for (int i = 0; i < _hashArrays.Count; i++)
            {
                // Bucket arrays are compared by length first, then value by value, so any
                // relinking of chains is caught.
                if (_hashArrays[i].Length != _snapshot.Buckets[i].Length)
                    throw new InvalidOperationException("CURRENT property bucket capacity changed.");
                for (int j = 0; j < _hashArrays[i].Length; j++)
                {
                    ValuesStep(validationEnd);
                    if (_hashArrays[i][j] != _snapshot.Buckets[i][j])
                        throw new InvalidOperationException("CURRENT property bucket changed.");
                }
            }
            for (int i = 0; i < _entryArrays.Count; i++)
            {
                var backing = _entryArrays[i];
                var expected = _snapshot.Entries[i];
                int kind = _snapshot.EntryKinds[i];
                if (((Array)backing).Length != expected.Length)
                    throw new InvalidOperationException("CURRENT property entry capacity changed.");
                for (int j = 0; j < expected.Length; j++)
                {
                    ValuesStep(validationEnd);
                    var actual = expected[j];
                    if (kind == 0)
                    {
                        var entry = ((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])backing)[j];
                        // Besides the live fields, outer snapshot entries must keep their
                        // placeholder values: StringAlias -1, KeyOrdinal -1 and FloatBits 0.
                        if (entry.key != actual.SourceKey || entry.next != actual.Next
                            || FindContainer(entry.value, validationEnd) != actual.InnerAlias
                            || actual.StringAlias != -1 || actual.KeyOrdinal != -1 || actual.FloatBits != 0)
                            throw new InvalidOperationException("CURRENT property outer entry changed.");
                        // The non-empty rule for reachable outer entries is re-applied against the
                        // live chains, not the captured reachability.
                        if (EntryReachable(backing, j, validationEnd)
                            && (entry.value == null || entry.value.Count == 0))
                            throw new InvalidOperationException("CURRENT property reachable empty inner is unsupported.");
                    }
                    else
                    {
                        var entry = ((FastHashSet<VoxelProperty>.DictionaryEntry[])backing)[j];
                        // Inner slots are rechecked with the live reachability, so a slot that
                        // becomes linked while holding an unbound key fails here.
                        if (entry.key != actual.SourceKey || entry.next != actual.Next || actual.InnerAlias != -1
                            || FindText(entry.value.stringValue, validationEnd) != actual.StringAlias
                            || BitConverter.SingleToInt32Bits(entry.value.floatValue) != actual.FloatBits
                            || Binding(entry.key, EntryReachable(backing, j, validationEnd), validationEnd) != actual.KeyOrdinal)
                            throw new InvalidOperationException("CURRENT property inner entry changed.");
                    }
                }
            }
            for (int i = 0; i < _strings.Count; i++)
            {
                ValuesStep(validationEnd);
                if (!string.Equals(_strings[i], _snapshot.Strings[i], StringComparison.Ordinal))
                    throw new InvalidOperationException("CURRENT property string value changed.");
            }
            for (int i = 0; i < _bindings.Length; i++)
            {
                ValuesStep(validationEnd);
                // Snapshot keys and binding keys are strings, so != here compares contents.
                if (_snapshot.Keys[i] != _bindings[i].Key.Value)
                    throw new InvalidOperationException("CURRENT property binding value changed.");
            }
        }

        private int FindContainer(object value)
        { return FindContainer(value, _end); }

        /// <summary>
        /// Identity lookup in the container registry; null gives -1, and any object not registered
        /// during capture throws.
        /// </summary>
        private int FindContainer(object value, long validationEnd)
        {
            if (value == null) return -1;
            for (int i = 0; i < _containers.Count; i++)
            {
                ValuesStep(validationEnd);
                if (ReferenceEquals(value, _containers[i])) return i;
            }
            throw new InvalidOperationException("CURRENT property object alias changed.");
        }

        private int FindHashes(int[] value)
        { return FindHashes(value, _end); }

        /// <summary>
        /// Identity lookup for bucket arrays; a null or newly allocated array matches nothing and
        /// throws.
        /// </summary>
        private int FindHashes(int[] value, long validationEnd)
        {
            for (int i = 0; i < _hashArrays.Count; i++)
            {
                ValuesStep(validationEnd);
                if (ReferenceEquals(value, _hashArrays[i])) return i;
            }
            throw new InvalidOperationException("CURRENT property bucket alias changed.");
        }

        private int FindEntries(object value)
        { return FindEntries(value, _end); }

        /// <summary>
        /// Identity lookup for entry arrays, with the same rule: only arrays seen during capture
        /// are accepted.
        /// </summary>
        private int FindEntries(object value, long validationEnd)
        {
            for (int i = 0; i < _entryArrays.Count; i++)
            {
                ValuesStep(validationEnd);
                if (ReferenceEquals(value, _entryArrays[i])) return i;
            }
            throw new InvalidOperationException("CURRENT property entry alias changed.");
        }

        private int FindText(string value)
        { return FindText(value, _end); }

        /// <summary>
        /// Identity lookup for strings; null gives -1, and an equal string in a different object
        /// still throws.
        /// </summary>
        private int FindText(string value, long validationEnd)
        {
            if (value == null) return -1;
            for (int i = 0; i < _strings.Count; i++)
            {
                ValuesStep(validationEnd);
                if (ReferenceEquals(value, _strings[i])) return i;
            }
            throw new InvalidOperationException("CURRENT property string alias changed.");
        }

        /// <summary>
        /// Single guard step for outside callers that iterate over an export.
        /// </summary>
        internal void RequireExportStep()
        { Passive(); }

        /// <summary>
        /// Full live check, then proof that the image uses this source's budget; image.Check runs
        /// before and after the element comparison.
        /// </summary>
        internal void RequireExport(NativeCurrentPropertyImage image)
        {
            RequireCurrent();
            if (image == null || !ReferenceEquals(image.Budget, _budget))
                throw new InvalidOperationException("CURRENT property export ledger changed.");
            image.Check();
            NativeCurrentPropertyComparison.Require(image, _snapshot, this, null);
            image.Check();
        }

        /// <summary>
        /// Builds a deep copy of the snapshot inside a new image that takes over a fresh budget
        /// reservation; the live graph is checked before and after the copy.
        /// </summary>
        internal NativeCurrentPropertyImage ExportMemberProperties()
        {
            RequireCurrent();
            const long growth = 32 * 1024;
            var payment = _budget.ReserveGrowing(growth);
            NativeCurrentPropertyImage image = null;
            try
            {
                image = new NativeCurrentPropertyImage(payment, _end, _budget);
                // Once the image owns the payment, the catch block disposes the image, not the
                // payment.
                payment = null;
                var data = _snapshot;
                // Same size formula as the final charge in CaptureValues, term for term, applied
                // to the snapshot's arrays.
                long reserve = 224
                    + 20L * data.Containers.Length
                    + 4L * data.MemberRoots.Length
                    + 4L * data.EntryKinds.Length
                    + 8L * (data.Buckets.Length + data.Entries.Length + data.Keys.Length + data.Strings.Length);
                foreach (var bucket in data.Buckets) reserve = checked(reserve + 32 + (long)4 * bucket.Length);
                foreach (var entries in data.Entries) reserve = checked(reserve + 32 + (long)24 * entries.Length);
                foreach (var value in data.Strings) reserve = checked(reserve + ((24 + 2L * (value.Length + 1) + 7) & ~7L));
                image.ReserveExport(reserve);
                image.Version = 1;
                image.Containers = (NativePropertyContainer[])data.Containers.Clone();
                image.MemberRoots = (int[])data.MemberRoots.Clone();
                image.EntryKinds = (int[])data.EntryKinds.Clone();
                image.Buckets = new int[data.Buckets.Length][];
                image.Entries = new NativePropertyEntry[data.Entries.Length][];
                image.Strings = new string[data.Strings.Length];
                image.Keys = new string[data.Keys.Length];
                for (int i = 0; i < data.Buckets.Length; i++) { Passive(); image.Buckets[i] = (int[])data.Buckets[i].Clone(); }
                for (int i = 0; i < data.Entries.Length; i++) { Passive(); image.Entries[i] = (NativePropertyEntry[])data.Entries[i].Clone(); }
                for (int i = 0; i < data.Strings.Length; i++) { Passive(); image.Strings[i] = string.Copy(data.Strings[i]); }
                // Each image key points at the image's own copy of the string with the same alias
                // as the binding key.
                for (int i = 0; i < data.Keys.Length; i++)
                    image.Keys[i] = image.Strings[FindText(_bindings[i].Key.Value)];
                RequireCurrent();
                image.Check();
                return image;
            }
            catch
            {
                IDisposable owner = image ?? (IDisposable)payment;
                try { owner?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(owner); }
                throw;
            }
        }

        /// <summary>
        /// Order matters: check the arguments and the image, reserve, build the lease, run its
        /// first validation in Capture, and only then register the loan on both sides. The lease
        /// flags record each registration, so Dispose undoes only those that happened.
        /// </summary>
        internal PassiveExportLease PreparePassiveExport(NativeCurrentPropertyImage image, int maximumPasses)
        {
            // At least one extra validation pass must be granted.
            if (maximumPasses <= 0) throw new ArgumentOutOfRangeException("maximumPasses");
            RequireExport(image);
            var payment = _budget.ReserveGrowing(32 * 1024);
            PassiveExportLease lease = null;
            try
            {
                PassiveExportLease.Qualify();
                lease = new PassiveExportLease(this, image, payment, maximumPasses);
                payment = null;
                lease.Capture();
                // Checked increment, so overflow throws before the lease is marked registered with
                // the source.
                _passiveLoans = checked(_passiveLoans + 1);
                lease._sourceRegistered = true;
                image.AddPassiveLoan();
                lease._imageRegistered = true;
                return lease;
            }
            catch
            {
                IDisposable owner = lease ?? (IDisposable)payment;
                try { owner?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(owner); }
                throw;
            }
        }

        /// <summary>
        /// Pins the source's captured state, the internals of its four registry lists and the
        /// engine's chunk pool and cache fields, and checks that none of them changed each time a
        /// validation credit is spent.
        /// </summary>
        internal sealed class PassiveExportLease : IDisposable
        {
            private NativeCurrentPropertySource _source;
            private NativeCurrentPropertyImage _image;
            private NativeStorageBudget.GrowingReservation _storage;
            /// <summary>
            /// Reservations held by the source and image when the lease was built; RequireReceipts
            /// insists neither has been replaced.
            /// </summary>
            private NativeStorageBudget.GrowingReservation _sourceStorage, _imageStorage;
            private NativeStorageBudget _budget;
            private readonly long _end;
            /// <summary>
            /// Remaining repeat validations; RequireCurrent spends one per call.
            /// </summary>
            private int _credits;
            internal bool _sourceRegistered, _imageRegistered;
            /// <summary>
            /// True only while a validation run is in progress; RequireStep refuses callbacks
            /// outside one.
            /// </summary>
            private bool _closed, _validating;
            private NativeCurrentPropertyValues _snapshot;
            /// <summary>
            /// Shallow copies of the snapshot's and image's top-level array references, compared by
            /// reference later to detect swapped arrays.
            /// </summary>
            private NativeCurrentPropertyValues _sourceReceipt, _imageReceipt;
            private VoxelPlayEnvironment _environment;
            private WorldDefinition _world;
            private VoxelChunk[] _members, _sourceMembers;
            private Vector3d[] _positions, _sourcePositions;
            private Voxel[][] _buffers, _sourceBuffers;
            private FastHashSet<FastHashSet<VoxelProperty>>[] _roots, _sourceRoots;
            private VoxelPlay4PropertyBinding[] _bindings, _sourceBindings;
            /// <summary>
            /// Copies of the source registries' contents, taken by Pin and compared element by
            /// element by Directory.
            /// </summary>
            private object[] _containers, _entries;
            private int[][] _hashes;
            private string[] _strings;
            /// <summary>
            /// Indexed by registry ordinal, 0 to 3 for containers, entry arrays, hash arrays and
            /// strings: the list object, its backing array, and its size and version as read by
            /// reflection.
            /// </summary>
            private object[] _lists;
            private Array[] _backings;
            private int[] _sizes, _versions;
            /// <summary>
            /// Slots 0 to 11 hold three List fields per ordinal; slots 12 to 15 hold the
            /// environment's pool, cache and load-index fields and the cache dictionary's comparer
            /// field.
            /// </summary>
            private System.Reflection.FieldInfo[] _fields;
            /// <summary>
            /// Every nested array and string reference of the snapshot and then the image, in the
            /// order Nested walks them.
            /// </summary>
            private object[] _nested;
            private VoxelChunk[] _pool;
            private Dictionary<long, CachedChunk> _cache;
            private int _loaded;
            private bool _allowMicro;
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            internal PassiveExportLease(NativeCurrentPropertySource source, NativeCurrentPropertyImage image,
                NativeStorageBudget.GrowingReservation payment, int credits)
            { _source = source; _image = image; _storage = payment; _budget = source._budget;
                // The lease deadline is the earlier of the source's and the image's.
                _end = Math.Min(source._end, image.OriginalEnd); _credits = credits; }
            private void ThreadOnly()
            { if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("CURRENT property passive lease belongs to its owner thread."); }
            private void Tick()
            { NativeMicroGraph.Tick(_end); }
            private static void Need(bool valid)
            { if (!valid) throw new InvalidOperationException("CURRENT property passive source/image/receipt changed."); }
            /// <summary>
            /// Resolves a field declared directly on type with exactly the expected field type, and
            /// throws NotSupportedException for any other profile.
            /// </summary>
            private static System.Reflection.FieldInfo Field(Type type, string name, Type expected)
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field == null || field.IsStatic || field.DeclaringType != type || field.FieldType != expected
                    || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64)
                    throw new NotSupportedException("CURRENT property passive descriptor profile unsupported.");
                return field;
            }
            /// <summary>
            /// Checks the lease's own field layout: at most 48 instance fields, names up to 64
            /// characters, and value-type fields only of int, bool or long.
            /// </summary>
            internal static void Qualify()
            {
                var fields = typeof(PassiveExportLease).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                try
                {
                    if (fields.Length > 48) throw new NotSupportedException("CURRENT property passive wrapper quote exceeded.");
                    foreach (var field in fields)
                    {
                        if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64
                            || (field.FieldType.IsValueType && field.FieldType != typeof(int)
                                && field.FieldType != typeof(bool) && field.FieldType != typeof(long)))
                            throw new NotSupportedException("CURRENT property passive metadata/inline layout unsupported.");
                    }
                }
                finally { Array.Clear(fields, 0, fields.Length); }
            }
            /// <summary>
            /// Records every reference it will later compare, charges for the pins, and then runs
            /// one full validation that uses no credit.
            /// </summary>
            internal void Capture()
            {
                ThreadOnly(); Tick();
                _sourceStorage = _source._storage; _imageStorage = _image.PassiveStorage;
                _environment = _source._environment; _world = _source._world;
                _allowMicro = _source._allowMicro;
                _snapshot = _source._snapshot;
                _sourceMembers = _source._members; _sourcePositions = _source._positions;
                _sourceBuffers = _source._buffers; _sourceRoots = _source._roots; _sourceBindings = _source._bindings;
                // Fixed charge: 320 + 48 per member + 16 per binding + 448 from the constant
                // terms.
                _storage.Add(320 + 48L * _sourceMembers.Length + 16L * _sourceBindings.Length
                    + 160 + 32 + 32 + 128 + 96);
                _sourceReceipt = Receipt(_snapshot); _imageReceipt = Receipt(_image);
                _members = (VoxelChunk[])_sourceMembers.Clone();
                _positions = (Vector3d[])_sourcePositions.Clone();
                _buffers = (Voxel[][])_sourceBuffers.Clone();
                _roots = (FastHashSet<FastHashSet<VoxelProperty>>[])_sourceRoots.Clone();
                _bindings = (VoxelPlay4PropertyBinding[])_sourceBindings.Clone();
                _lists = new object[4]; _backings = new Array[4];
                _sizes = new int[4]; _versions = new int[4]; _fields = new System.Reflection.FieldInfo[16];
                // Ordinals 0 to 3 use _fields slots 0-2, 3-5, 6-8 and 9-11 respectively.
                _containers = Pin(_source._containers, 0);
                _entries = Pin(_source._entryArrays, 1);
                _hashes = Pin(_source._hashArrays, 2);
                _strings = Pin(_source._strings, 3);
                _fields[12] = Field(typeof(VoxelPlayEnvironment), "chunksPool", typeof(VoxelChunk[]));
                _fields[13] = Field(typeof(VoxelPlayEnvironment), "cachedChunks",
                    typeof(Dictionary<long, CachedChunk>));
                _fields[14] = Field(typeof(VoxelPlayEnvironment), "chunksPoolLoadIndex", typeof(int));
                _fields[15] = Field(typeof(Dictionary<long, CachedChunk>), "_comparer",
                    typeof(IEqualityComparer<long>));
                _pool = (VoxelChunk[])_fields[12].GetValue(_environment);
                _cache = (Dictionary<long, CachedChunk>)_fields[13].GetValue(_environment);
                _loaded = (int)_fields[14].GetValue(_environment);
                // The cache must be exactly a Dictionary<long, CachedChunk> whose _comparer field
                // reads null.
                Need(_pool != null && _cache != null && _cache.GetType() == typeof(Dictionary<long, CachedChunk>)
                    && _fields[15].GetValue(_cache) == null);
                int count = checked(NestedCount(_snapshot) + NestedCount(_image));
                _storage.Add(32 + 8L * count);
                _nested = new object[count]; int at = 0;
                Nested(_snapshot, ref at, true); Nested(_image, ref at, true);
                // Each validation is costed at 288 + 64 per container, for the credits plus the
                // run below. E.g. 10 containers and 3 credits charge 4 * 928 = 3712.
                long step = checked(288L + 64L * _containers.Length);
                _storage.Add(checked((_credits + 1L) * step));
                _validating = true;
                try { RequireReceipts(); _source.RequireValues(_end); NativeCurrentPropertyComparison.RequirePrepaid(_image, _snapshot, this); }
                finally { _validating = false; }
            }
            /// <summary>
            /// Records the list's backing array, size and version through reflection and returns a
            /// copy of its elements. It requires Count to equal the size field and Capacity to
            /// equal the backing length.
            /// </summary>
            private T[] Pin<T>(List<T> list, int ordinal) where T : class
            {
                Tick(); Need(list.GetType() == typeof(List<T>));
                int at = ordinal * 3;
                _fields[at] = Field(typeof(List<T>), "_items", typeof(T[]));
                _fields[at + 1] = Field(typeof(List<T>), "_size", typeof(int));
                _fields[at + 2] = Field(typeof(List<T>), "_version", typeof(int));
                _lists[ordinal] = list;
                _backings[ordinal] = (Array)_fields[at].GetValue(list);
                _sizes[ordinal] = (int)_fields[at + 1].GetValue(list);
                _versions[ordinal] = (int)_fields[at + 2].GetValue(list);
                Need(_backings[ordinal] != null && list.Count == _sizes[ordinal]
                    && list.Capacity == _backings[ordinal].Length);
                _storage.Add(32 + 8L * list.Count);
                return list.ToArray();
            }
            /// <summary>
            /// Re-reads the same list through the pinned fields: the backing array, size, version
            /// and every element must match the pin. Any Add or Clear on the source list changes
            /// the version or size and fails here.
            /// </summary>
            private void Directory<T>(List<T> list, T[] pins, int ordinal) where T : class
            {
                Tick();
                int at = ordinal * 3;
                Need(ReferenceEquals(list, _lists[ordinal]) && ReferenceEquals(_fields[at].GetValue(list), _backings[ordinal])
                    && (int)_fields[at + 1].GetValue(list) == _sizes[ordinal]
                    && (int)_fields[at + 2].GetValue(list) == _versions[ordinal]
                    && list.Count == pins.Length && pins.Length == _sizes[ordinal]
                    && list.Capacity == _backings[ordinal].Length);
                for (int i = 0; i < pins.Length; i++) { Tick(); Need(ReferenceEquals(list[i], pins[i])); }
            }
            /// <summary>
            /// Copies only the top-level references, so ReceiptSame can detect a replaced array but
            /// not edits inside one.
            /// </summary>
            private static NativeCurrentPropertyValues Receipt(NativeCurrentPropertyValues source)
            {
                return new NativeCurrentPropertyValues
                {
                    Version = source.Version, Containers = source.Containers, Buckets = source.Buckets,
                    Entries = source.Entries, EntryKinds = source.EntryKinds, Keys = source.Keys,
                    Strings = source.Strings, MemberRoots = source.MemberRoots
                };
            }
            private static void ReceiptSame(NativeCurrentPropertyValues source, NativeCurrentPropertyValues receipt)
            {
                Need(source != null && source.Version == receipt.Version
                    && ReferenceEquals(source.Containers, receipt.Containers)
                    && ReferenceEquals(source.Buckets, receipt.Buckets)
                    && ReferenceEquals(source.Entries, receipt.Entries)
                    && ReferenceEquals(source.EntryKinds, receipt.EntryKinds)
                    && ReferenceEquals(source.Keys, receipt.Keys)
                    && ReferenceEquals(source.Strings, receipt.Strings)
                    && ReferenceEquals(source.MemberRoots, receipt.MemberRoots));
            }
            private static int NestedCount(NativeCurrentPropertyValues source)
            { return checked(source.Buckets.Length + source.Entries.Length + source.Keys.Length + source.Strings.Length); }
            /// <summary>
            /// Capture mode stores value at the cursor; verify mode demands the same reference
            /// there. Both advance the cursor.
            /// </summary>
            private void One(object value, ref int at, bool capture)
            {
                Tick();
                if (capture) _nested[at] = value; else Need(ReferenceEquals(value, _nested[at]));
                at = checked(at + 1);
            }
            private void Nested(NativeCurrentPropertyValues source, ref int at, bool capture)
            {
                foreach (var value in source.Buckets) One(value, ref at, capture);
                foreach (var value in source.Entries) One(value, ref at, capture);
                foreach (var value in source.Keys) One(value, ref at, capture);
                foreach (var value in source.Strings) One(value, ref at, capture);
            }
            /// <summary>
            /// Full consistency check of the lease against the live source, image, registry lists
            /// and engine tables; Need throws on the first mismatch.
            /// </summary>
            private void RequireReceipts()
            {
                Tick(); _source.Passive(); _image.Check(); _storage.RequireTransferOwner(_budget);
                Need(ReferenceEquals(_source._environment, _environment)
                    && ReferenceEquals(_source._world, _world) && _source._allowMicro == _allowMicro
                    && ReferenceEquals(_source._budget, _budget) && ReferenceEquals(_image.Budget, _budget)
                    && ReferenceEquals(_source._storage, _sourceStorage)
                    && ReferenceEquals(_image.PassiveStorage, _imageStorage)
                    && ReferenceEquals(_source._snapshot, _snapshot));
                _sourceStorage.RequireTransferOwner(_budget); _imageStorage.RequireTransferOwner(_budget);
                Need(ReferenceEquals(_source._members, _sourceMembers) && ReferenceEquals(_source._positions, _sourcePositions)
                    && ReferenceEquals(_source._buffers, _sourceBuffers) && ReferenceEquals(_source._roots, _sourceRoots)
                    && ReferenceEquals(_source._bindings, _sourceBindings) && _sourceMembers.Length == _members.Length
                    && _sourcePositions.Length == _members.Length && _sourceBuffers.Length == _members.Length
                    && _sourceRoots.Length == _members.Length && _sourceBindings.Length == _bindings.Length);
                ReceiptSame(_snapshot, _sourceReceipt); ReceiptSame(_image, _imageReceipt);
                // Verifies the nested references in capture order, then requires the cursor to end
                // exactly at the array length, so no array was added or dropped.
                int at = 0; Nested(_snapshot, ref at, false); Nested(_image, ref at, false);
                Need(at == _nested.Length);
                Directory(_source._containers, _containers, 0); Directory(_source._entryArrays, _entries, 1);
                Directory(_source._hashArrays, _hashes, 2); Directory(_source._strings, _strings, 3);
                Need(ReferenceEquals(_fields[12].GetValue(_environment), _pool)
                    && ReferenceEquals(_fields[13].GetValue(_environment), _cache)
                    && (int)_fields[14].GetValue(_environment) == _loaded
                    && _fields[15].GetValue(_cache) == null);
                for (int i = 0; i < _members.Length; i++)
                {
                    Tick(); var member = _members[i];
                    Need(ReferenceEquals(member, _sourceMembers[i])
                        && NativeTreeRingLayout.Same(_positions[i], _sourcePositions[i])
                        && ReferenceEquals(_buffers[i], _sourceBuffers[i]) && ReferenceEquals(_roots[i], _sourceRoots[i])
                        && member != null && ReferenceEquals(member.voxelsProperties, _roots[i])
                        && (_allowMicro || (!member.usesMicroVoxels && member.microVoxels == null)));
                    // Each member must still sit at its poolIndex below the load index, keep its
                    // position and 4096-entry buffer, and be the chunk that the cache holds under
                    // its position's hash.
                    Need(member.poolIndex >= 0 && member.poolIndex < _loaded && member.poolIndex < _pool.Length
                        && ReferenceEquals(_pool[member.poolIndex], member) && NativeTreeRingLayout.Same(member.position, _positions[i])
                        && ReferenceEquals(member.voxels, _buffers[i]) && _buffers[i] != null && _buffers[i].Length == 4096
                        && _cache.TryGetValue(NativeTreeRingLayout.Hash(_positions[i]), out CachedChunk cached)
                        && cached != null && ReferenceEquals(cached.chunk, member));
                }
                for (int i = 0; i < _bindings.Length; i++)
                {
                    Tick();
                    Need(_bindings[i].RuntimeId == _sourceBindings[i].RuntimeId
                        && string.Equals(_bindings[i].Key.Value, _sourceBindings[i].Key.Value, StringComparison.Ordinal));
                }
            }
            /// <summary>
            /// Lets a caller prove it shares the lease's environment, world, budget and micro
            /// setting, and the same bindings in the same order.
            /// </summary>
            internal void RequireParentContext(VoxelPlayEnvironment environment, WorldDefinition world,
                NativeStorageBudget budget, IxdeZaPackRuntimeBindings bindings, bool allowMicro)
            {
                ThreadOnly();
                Need(!_closed && ReferenceEquals(_environment, environment) && ReferenceEquals(_world, world)
                    && ReferenceEquals(_budget, budget) && _allowMicro == allowMicro
                    && bindings.PropertyBindings.Count == _bindings.Length);
                for (int i = 0; i < _bindings.Length; i++)
                {
                    Tick();
                    Need(bindings.PropertyBindings[i].RuntimeId == _bindings[i].RuntimeId
                        && bindings.PropertyBindings[i].Key == _bindings[i].Key);
                }
            }
            /// <summary>
            /// Guard for callbacks during a validation run; it also re-runs the source's Passive
            /// check.
            /// </summary>
            internal void RequireStep()
            {
                ThreadOnly(); Need(!_closed && _validating); Tick(); _source.Passive();
            }
            /// <summary>
            /// Also pins which image and snapshot a comparison pass may use.
            /// </summary>
            internal void RequirePass(NativeCurrentPropertyValues actual, NativeCurrentPropertyValues expected)
            { RequireStep(); Need(ReferenceEquals(actual, _image) && ReferenceEquals(expected, _snapshot)); }
            /// <summary>
            /// Checks that at least minimum credits remain without spending any.
            /// </summary>
            internal void RequireCredits(int minimum)
            {
                ThreadOnly(); if (_closed || minimum < 0 || _credits < minimum) throw new InvalidOperationException("CURRENT family passive validation credit unavailable.");
            }
            /// <summary>
            /// Spends a credit before validating, so a run that throws still uses up its credit.
            /// </summary>
            internal void RequireCurrent()
            {
                ThreadOnly();
                if (_closed) throw new InvalidOperationException("CURRENT property passive lease closed.");
                if (_credits <= 0) throw new InvalidOperationException("CURRENT property passive validation credit exhausted.");
                _credits--; _validating = true;
                try { RequireReceipts(); _source.RequireValues(_end); NativeCurrentPropertyComparison.RequirePrepaid(_image, _snapshot, this); }
                finally { _validating = false; }
            }
            /// <summary>
            /// Idempotent release: clears every pin, returns the image loan and then the source
            /// loan, and disposes the lease's own reservation last. The source loan must still be
            /// positive or this throws.
            /// </summary>
            public void Dispose()
            {
                ThreadOnly(); if (_closed) return;
                _credits = 0; _validating = false;
                var source = _source; var image = _image;
                _snapshot = null; _sourceReceipt = null; _imageReceipt = null;
                _sourceStorage = null; _imageStorage = null;
                _environment = null; _world = null; if (_members != null) Array.Clear(_members, 0, _members.Length);
                _members = null; _positions = null; if (_buffers != null) Array.Clear(_buffers, 0, _buffers.Length);
                _buffers = null; if (_roots != null) Array.Clear(_roots, 0, _roots.Length); _roots = null;
                if (_bindings != null) Array.Clear(_bindings, 0, _bindings.Length); _bindings = null;
                _sourceMembers = null; _sourcePositions = null; _sourceBuffers = null; _sourceRoots = null; _sourceBindings = null;
                if (_containers != null) Array.Clear(_containers, 0, _containers.Length); _containers = null;
                if (_entries != null) Array.Clear(_entries, 0, _entries.Length); _entries = null;
                if (_hashes != null) Array.Clear(_hashes, 0, _hashes.Length); _hashes = null;
                if (_strings != null) Array.Clear(_strings, 0, _strings.Length); _strings = null;
                if (_lists != null) Array.Clear(_lists, 0, _lists.Length); _lists = null;
                if (_backings != null) Array.Clear(_backings, 0, _backings.Length); _backings = null;
                _sizes = null; _versions = null;
                if (_fields != null) Array.Clear(_fields, 0, _fields.Length); _fields = null;
                if (_nested != null) Array.Clear(_nested, 0, _nested.Length); _nested = null;
                _pool = null; _cache = null;
                if (_imageRegistered) { image.ReturnPassiveLoan(); _imageRegistered = false; }
                if (_sourceRegistered)
                {
                    source.ThreadOnly();
                    if (source._passiveLoans <= 0) throw new InvalidOperationException("CURRENT property passive source loan changed.");
                    source._passiveLoans--; _sourceRegistered = false;
                }
                _source = null; _image = null; source = null; image = null;
                _budget = null;
                if (_storage != null) { _storage.Dispose(); _storage = null; }
                _closed = true;
            }
        }

        /// <summary>
        /// Charges 32 per member and 64 per container on every call, checks that each member still
        /// points at its captured root and keeps the allowed micro state, re-runs RequireMember
        /// against the captured position and buffer, and then compares values.
        /// </summary>
        internal void RequireCurrent()
        {
            Passive();
            _storage.Add(32L * _members.Length + 64L * _containers.Count);
            for (int i = 0; i < _members.Length; i++)
            {
                var chunk = _members[i];
                if (chunk == null || !ReferenceEquals(chunk.voxelsProperties, _roots[i])
                    || (!_allowMicro && (chunk.microVoxels != null || chunk.usesMicroVoxels)))
                    throw new InvalidOperationException("CURRENT physical property member/graph pointer changed.");
                NativeTreeRingLayout.RequireMember(_environment, chunk, _positions[i], _buffers[i]);
            }
            RequireValues();
        }

        /// <summary>
        /// Requires no outstanding leases and a non-null proof, passes the environment to the
        /// proof, and then demands that the environment, world and every member slot already be
        /// null before marking the source retired.
        /// </summary>
        internal void RetireSource(NativeWorkerRetirementProof proof)
        {
            ThreadOnly();
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT property source has live passive loans.");
            if (proof == null) throw new ArgumentNullException("proof");
            proof.RequireRetired(_environment);
            if (_environment != null || _world != null)
                throw new InvalidOperationException("CURRENT property source native objects remain live.");
            foreach (var chunk in _members)
                if (chunk != null) throw new InvalidOperationException("CURRENT property member remains native-live.");
            for (int i = 0; i < _members.Length; i++)
            {
                var chunk = _members[i];
                if ((object)chunk != null && chunk.voxelsProperties != null && !ReferenceEquals(chunk.voxelsProperties, _roots[i]))
                    throw new InvalidOperationException("CURRENT retired property member has a foreign graph.");
            }
            for (int i = 0; i < _members.Length; i++)
                if ((object)_members[i] != null) _members[i].voxelsProperties = null;
            _retired = true;
        }

        /// <summary>
        /// Drops every reference to engine objects and empties the registries; the snapshot is
        /// released too.
        /// </summary>
        private void DropPins()
        {
            _environment = null; _world = null;
            if (_members != null) Array.Clear(_members, 0, _members.Length); _members = null;
            if (_buffers != null) Array.Clear(_buffers, 0, _buffers.Length); _buffers = null;
            _positions = null;
            if (_roots != null) Array.Clear(_roots, 0, _roots.Length); _roots = null;
            if (_bindings != null) Array.Clear(_bindings, 0, _bindings.Length); _bindings = null;
            _containers?.Clear(); _containers = null;
            _entryArrays?.Clear(); _entryArrays = null;
            _hashArrays?.Clear(); _hashArrays = null;
            _strings?.Clear(); _strings = null;
            _snapshot = null;
        }

        /// <summary>
        /// Also disposes the reservation, detaches the budget and marks the source closed, after
        /// which Dispose returns at once.
        /// </summary>
        private void DropFailedCapture()
        {
            DropPins();
            if (_storage != null) { _storage.Dispose(); _storage = null; }
            _budget = null;
            _closed = true;
        }

        /// <summary>
        /// Live leases block disposal even after closing; an open source must have been retired
        /// first, or this throws.
        /// </summary>
        public void Dispose()
        {
            ThreadOnly();
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT property source has live passive loans.");
            if (_closed) return;
            if (!_retired) throw new InvalidOperationException("CURRENT property pins require exact source retirement/death before release.");
            DropFailedCapture();
        }
    }
}
