using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
    {
    internal sealed partial class NativeOwnedPaintBindingsPreparation
        {
        private sealed partial class TreeModelInstallation
            {
            /// <summary>
            /// Walks _models alongside the image's model entries and the recorded _torches and
            /// _bits arrays, then every biome's role array, and throws on the first difference;
            /// Passive is called once per model and once at the end.
            /// </summary>
            private void RequireStagedData()
                {
                for (int m = 0; m < _models.Length; m++)
                    {
                    Passive();
                    ModelDefinition model = _models[m];
                    NativeTreeModelImage.Model expect = _image.Models[m];
                    // The torches test parses as (model.torches != null) != expect.Torches, so a
                    // torches array exists exactly when the image says so, and the next test also
                    // requires that array to be empty. bits must be the same array object that was
                    // recorded, be non-null, and have the expected length.
                    if (model == null
                        || !VoxelPlay4RuntimeWorldOwnership.Owns(_world, model)
                        || !expect.Header.Matches(model)
                        || !ReferenceEquals(model.modelGameObject, null)
                        || model.torches != null != expect.Torches
                        || model.torches != null && model.torches.Length != 0
                        || model.torches != _torches[m]
                        || model.bits != _bits[m]
                        || model.bits == null
                        || model.bits.Length != expect.Bits.Length)
                        throw new InvalidOperationException("Effective owned tree model header or shape differs.");
                    // Each bit is compared with its image entry after its key is resolved;
                    // _image.Check(false) runs on every bit.
                    for (int b = 0; b < model.bits.Length; b++)
                        {
                        _image.Check(false);
                        NativeEffectiveModelInputs.TreeBit bit = expect.Bits[b];
                        if (!bit.Matches(model.bits[b], Resolve(bit.Key), _properties))
                            throw new InvalidOperationException("Effective owned tree bit differs.");
                        }
                    }
                // A biome's recorded array may be null only when the image says it has no trees,
                // and a non-null array must hold exactly expect.Count roles.
                for (int b = 0; b < _biomes.Length; b++)
                    {
                    NativeTreeModelImage.Biome expect = _image.Biomes[b];
                    BiomeTree[] current = _arrays[b];
                    if (current != null != expect.HasTrees
                        || current != null && current.Length != expect.Count)
                        throw new InvalidOperationException("Tree role array marker differs.");
                    if (current == null) continue;
                    for (int r = 0; r < current.Length; r++)
                        {
                        _image.Check(false);
                        // Roles of all biomes share one flat list in the image, and each biome
                        // owns a slice that starts at expect.Start. For example, Start 4 with
                        // three roles reads Roles[4], Roles[5] and Roles[6].
                        NativeTreeModelImage.Role role = _image.Roles[expect.Start + r];
                        // The tree must be the same object as the staged model at role.Model.
                        // Probability is compared as raw float bits, so 0.0f and -0.0f count as
                        // different.
                        if (!ReferenceEquals(current[r].tree, _models[role.Model])
                            || BitConverter.SingleToInt32Bits(current[r].probability) != role.Probability)
                            throw new InvalidOperationException("Effective owned ordered tree role differs.");
                        }
                    }
                Passive();
                }

            /// <summary>
            /// Destroys only the slots whose _registered flag is false; a null _models array means
            /// nothing was created.
            /// </summary>
            internal void DestroyUnregistered()
                {
                if (_models == null) return;
                for (int m = 0; m < _models.Length; m++)
                    if (!_registered[m] && _models[m] != null)
                        UnityEngine.Object.DestroyImmediate(_models[m]);
                }

            /// <summary>
            /// Verifies the retirement proof against _child first, then refuses to release while
            /// any native reference, model slot or biome slot is still set. Only after every check
            /// passes does it clear arrays, dispose the reservation and return the image loan.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
                {
                if (proof == null)
                    throw new InvalidOperationException("Tree target lease requires exact native retirement proof.");
                proof.RequireRetired(_child);
                if (_child != null || _world != null || _terrain != null)
                    throw new InvalidOperationException("Tree target native objects remain live.");
                if (_models != null)
                    foreach (ModelDefinition model in _models)
                        if (model != null)
                            throw new InvalidOperationException("Tree target model remains live.");
                if (_biomes != null)
                    foreach (BiomeDefinition bio in _biomes)
                        if (bio != null)
                            throw new InvalidOperationException("Tree target biome remains live.");
                // The _cleared flag makes the array clearing and field resets run once, even if
                // Release is called again.
                if (!_cleared)
                    {
                    // Array.Clear empties the shared array objects themselves, so any other
                    // reference to those arrays now sees empty slots.
                    if (_arrays != null)
                        foreach (BiomeTree[] a in _arrays)
                            if (a != null) Array.Clear(a, 0, a.Length);
                    if (_bits != null)
                        foreach (ModelBit[] b in _bits)
                            if (b != null) Array.Clear(b, 0, b.Length);
                    _bits = null;
                    _torches = null;
                    _arrays = null;
                    _oldArrays = null;
                    _models = null;
                    _registered = null;
                    _biomes = null;
                    _worldBiomes = null;
                    _default = null;
                    _properties = null;
                    if (_keys != null) _keys.Clear();
                    _keys = null;
                    _cleared = true;
                    }
                // The default state is released before the reservation is disposed, and the image
                // is returned only while _loan records that it was borrowed.
                ReleaseDefault();
                if (_ticket != null)
                    {
                    _ticket.Dispose();
                    _ticket = null;
                    }
                if (_loan)
                    {
                    _image.Return();
                    _loan = false;
                    }
                _image = null;
                _owner = null;
                _child = null;
                _world = null;
                _terrain = null;
                }

            /// <summary>
            /// Holds the references and counters used while a default voxel definition is replaced.
            /// Clear drops only the reference fields and leaves Index, Count, Version, Assigned and
            /// Initialized unchanged.
            /// </summary>
            private sealed class DefaultAssignment
                {
                internal VoxelDefinition OldDefault;
                internal VoxelDefinition Expected;
                internal VoxelDefinition SourceAsset;
                internal NativeTreeDefaultValue ImageContext;
                internal VoxelDefinition[] Table;
                internal FieldInfo VersionField;
                internal IDisposable Receipt;
                internal int Index;
                internal int Count;
                internal int Version;
                internal bool Assigned;
                internal bool Initialized;

                internal void Clear()
                    {
                    OldDefault = Expected = SourceAsset = null;
                    ImageContext = null;
                    Table = null;
                    VersionField = null;
                    Receipt = null;
                    }
                }
            }

        private sealed partial class TreeRingInstallation
            {
            // CachedNULL ordinary-write pre-staging
            private IDisposable _lookupCacheQualification;
            /// <summary>
            /// Reservation sized for the dictionary growth plus the record;
            /// _lookupCacheQualification is the fixed reservation paid before the runtime checks.
            /// </summary>
            private IDisposable _lookupCacheGrowth;
            private CachedChunk _lookupCachedRecord;
            /// <summary>
            /// The dictionary captured at admission; a repeat Prepare call must be handed this same
            /// object.
            /// </summary>
            private Dictionary<long, CachedChunk> _lookupAdmissionCache;
            /// <summary>
            /// Entries and buckets arrays captured just before growth, so both the old and the new
            /// backing stay reachable.
            /// </summary>
            private object _lookupOldEntries;
            private object _lookupOldBuckets;
            private FieldInfo _lookupVersionField;
            /// <summary>
            /// Count and capacity captured at admission, the capacity needed to hold one more
            /// record, and the prime capacity the dictionary is expected to reach.
            /// </summary>
            private int _lookupInitialCount;
            private int _lookupInitialCapacity;
            private int _lookupRequiredCapacity;
            private int _lookupFinalCapacity;
            /// <summary>
            /// Tracks the dictionary's private _version field through growth and the single Add, so
            /// any other mutation can be detected.
            /// </summary>
            private int _lookupExpectedVersion;
            private bool _lookupRecordPublished;

            // immediate native vegetation installation under tree authority
            private IDisposable _immediateTicket;
            /// <summary>
            /// Reflected fields: index 0 is the child's operation array, 1 and 2 are its first and
            /// last indexes, and 3 to 7 are the per-row position, definition, remaining, direction
            /// and modified fields.
            /// </summary>
            private FieldInfo[] _immediateFields;
            private Array _immediateOld;
            private Array _immediateNew;
            private VoxelDefinition[] _immediateDefinitions;
            /// <summary>
            /// Image rows and keys held by reference, so RequireImmediateImage can detect the image
            /// swapping them.
            /// </summary>
            private NativeDeferredVegetationRow[] _immediateRows;
            private string[] _immediateKeys;
            private int _immediateFirst;
            private int _immediateLast;
            private int _immediateCount;
            private bool _immediatePublished;

            // implementation-exact PathCache table growth
            private PathPrefix[] _pathPlan;
            /// <summary>
            /// Path growth history; PathObservedGrowth reports its count minus one.
            /// </summary>
            private PathGeneration[] _pathHistory;
            private int[] _pathScratch;
            private bool[] _pathSeen;
            private int _pathHistoryCount;
            private int _pathPendingPrefix;
            private object _pathPendingOld;
            private object _pathUnexpectedTable;
            private object _pathComparer;
            private bool _pathGrowLocks;
            private PathPrefix _pathInitial;
            private FieldInfo _pathKeyField;
            private FieldInfo _pathValueField;
            private FieldInfo _pathHashField;
            private FieldInfo _pathNextField;
            private long _pathPaidBytes;

            private NativeOwnedPaintBindingsPreparation _owner;
            private NativeTreeRingImage _image;
            private readonly VoxelPlayEnvironment _child;
            private readonly WorldDefinition _world;
            private readonly TerrainDefaultGenerator _terrain;
            private IDisposable _ticket;
            private IDisposable _lookupTicket;
            private NativeConditionalWriteLookup _lookupWitness;
            private IEqualityComparer<long> _lookupComparer;
            private Array _original;
            private Array _rows;
            private int _first;
            private int _last;
            private VoxelChunk[] _pool, _chunks, _effectChunks;
            private CurrentChunkDataInstallation[] _currentAdoptions;
            private CurrentChunkDataGroupInstallation _currentGroup;
            private int[] _currentGroupMembers;
            private Voxel[][] _voxels;
            private Dictionary<long, CachedChunk> _cache;
            private object _height;
            private IDictionary _columns;
            private object[] _heightBuffers;
            private object _cacheBuckets, _cacheEntries, _heightBuckets, _heightEntries, _path, _pathTables, _pathBuckets, _pathLocks, _pathCounts;
            private int _pathBudget;
            private Transform _chunksRoot;
            private StepData[] _steps, _stepFacts;
            private PlannedSlot[] _plannedSlots;
            private int _used, _loaded, _cursor, _cacheCount, _columnCount, _initialLoaded, _acquired, _heightCount;
            private bool _fetch, _loan, _published;

            /// <summary>
            /// Runs in two modes. If either reservation already exists, it re-verifies every
            /// captured value and both reservations, then returns without reserving again.
            /// Otherwise it performs admission: it reserves, qualifies the runtime and layout,
            /// predicts growth, reserves for that growth, and rechecks that the cache did not
            /// change meanwhile.
            /// </summary>
            private void PrepareCachedNullWriteLookup(Dictionary<long, CachedChunk> cache)
                {
                if (_lookupCacheQualification != null || _lookupCacheGrowth != null)
                    {
                    // A half-finished admission, such as only one reservation present or no
                    // version field captured, is rejected here, as is any drift in the cache's
                    // identity, comparer, count, capacity or version, or a witness hash already
                    // present.
                    if (_lookupCacheQualification == null || _lookupCacheGrowth == null
                        || _lookupVersionField == null || !ReferenceEquals(_lookupAdmissionCache, cache)
                        || !ReferenceEquals(cache.Comparer, _lookupComparer)
                        || cache.Count != _lookupInitialCount
                        || cache.EnsureCapacity(0) != _lookupInitialCapacity
                        || (int)_lookupVersionField.GetValue(cache) != _lookupExpectedVersion
                        || cache.ContainsKey(_lookupWitness.Hash)
                        || !_lookupWitness.Same(_image.ConditionalWriteLookup))
                        throw new InvalidOperationException("CachedNULL paid preflight is incomplete or its exact admission state changed.");
                    _owner._budget.RequireExactReservation(_lookupCacheQualification);
                    _owner._budget.RequireExactReservation(_lookupCacheGrowth);
                    return;
                    }
                _lookupAdmissionCache = cache;
                // The qualification reservation is stored before the checks below run, so if a
                // check throws, the reservation remains for RefundCachedNullWriteLookup to
                // dispose.
                _lookupCacheQualification = _owner._budget.ReserveAuthorityProof(8192L);
                // Admission proceeds only on one exact editor version string, on the Linux editor
                // platform, in a 64-bit process, and with one exact core-library module identity.
                if (!string.Equals(Application.unityVersion, "6000.6.4f1", StringComparison.Ordinal)
                    || Application.platform != RuntimePlatform.LinuxEditor
                    || IntPtr.Size != 8
                    || typeof(object).Assembly.ManifestModule.ModuleVersionId != new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))
                    throw new NotSupportedException("CachedNULL lookup target runtime is unqualified.");
                // CachedChunk must derive directly from object and declare exactly two instance
                // fields, chunk of type VoxelChunk and octree of type Octree.
                FieldInfo[] roots = typeof(CachedChunk).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (typeof(CachedChunk).BaseType != typeof(object) || roots.Length != 2)
                    throw new NotSupportedException("CachedNULL record is outside its two-reference32-byte profile.");
                foreach (FieldInfo field in roots)
                    {
                    QualifyLookupField(field);
                    if (!(field.Name == "chunk" && field.FieldType == typeof(VoxelChunk))
                        && !(field.Name == "octree" && field.FieldType == typeof(Octree)))
                        throw new NotSupportedException("CachedNULL record field layout changed.");
                    }
                // Reads the private _entries array of the dictionary. Its element type must
                // declare four fields, hashCode, next, key and value, and NativeDeferredLayout
                // must report a size of 24 for it.
                FieldInfo entries = typeof(Dictionary<long, CachedChunk>).GetField("_entries", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                QualifyLookupField(entries);
                Type entryType = entries.FieldType.GetElementType();
                FieldInfo[] fields = entryType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fields.Length != 4 || NativeDeferredLayout.Size(entryType) != 24)
                    throw new NotSupportedException("CachedNULL dictionary managed entry stride changed.");
                foreach (FieldInfo field in fields)
                    {
                    QualifyLookupField(field);
                    if (!(field.Name == "hashCode" && field.FieldType == typeof(int))
                        && !(field.Name == "next" && field.FieldType == typeof(int))
                        && !(field.Name == "key" && field.FieldType == typeof(long))
                        && !(field.Name == "value" && field.FieldType == typeof(CachedChunk)))
                        throw new NotSupportedException("CachedNULL dictionary entry fields changed.");
                    }
                _lookupVersionField = typeof(Dictionary<long, CachedChunk>).GetField("_version", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                QualifyLookupField(_lookupVersionField);
                if (_lookupVersionField.FieldType != typeof(int))
                    throw new NotSupportedException("CachedNULL dictionary version type changed.");
                // The core library's HashHelpers.primes table must be an int array whose first
                // value is 3; its values are used to predict the capacity that growth will
                // produce.
                FieldInfo primes = typeof(object).Assembly.GetType("System.Collections.HashHelpers", true)
                    .GetField("primes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                QualifyLookupField(primes);
                int[] values = primes.GetValue(null) as int[];
                if (primes.FieldType != typeof(int[]) || values == null || values.Length == 0 || values[0] != 3)
                    throw new NotSupportedException("CachedNULL dictionary prime profile unavailable.");
                _lookupInitialCount = cache.Count;
                _lookupInitialCapacity = cache.EnsureCapacity(0);
                // One slot more than the current count plus one per image chunk leaves room for
                // the witness record. For example, count 10 with 5 chunks gives 16. The checked
                // addition throws on overflow.
                _lookupRequiredCapacity = checked(_lookupInitialCount + unchecked(_image.Chunks.Length) + 1);
                int exactPrime = 0, previousPrime = 0;
                // Requires the table to be strictly ascending and picks the first prime at or
                // above the required capacity. For a required capacity of 16, a table containing
                // 11, 17, 23 yields 17.
                foreach (int value in values)
                    {
                    _owner.CheckExpiry();
                    if (value <= previousPrime) throw new NotSupportedException("CachedNULL dictionary prime profile unordered.");
                    if (exactPrime == 0 && value >= _lookupRequiredCapacity) exactPrime = value;
                    previousPrime = value;
                    }
                if (exactPrime == 0)
                    throw new NotSupportedException("CachedNULL dictionary requested capacity exceeds qualified prime table.");
                // Capacity never shrinks: an initial capacity of 23 against a prime of 17 stays at
                // 23, and in that case no growth bytes are reserved.
                _lookupFinalCapacity = Math.Max(_lookupInitialCapacity, exactPrime);
                _lookupExpectedVersion = (int)_lookupVersionField.GetValue(cache);
                // Reserves 32 bytes, plus 128 + 28 × old capacity + 28 × new capacity when growth
                // happens. For example, 11 growing to 17 gives 32 + 128 + 308 + 476 = 944.
                long growthBytes = checked(32L
                    + (_lookupFinalCapacity > _lookupInitialCapacity
                        ? checked(128L + 28L * _lookupInitialCapacity + 28L * _lookupFinalCapacity) : 0L));
                _lookupCacheGrowth = _owner._budget.ReserveAuthorityProof(growthBytes);
                // Repeats the admission checks after the second reservation, and also confirms the
                // child still points at this same dictionary.
                if (!ReferenceEquals(NativeTreeRingLayout.Cache(_child), cache)
                    || !ReferenceEquals(cache.Comparer, _lookupComparer)
                    || cache.Count != _lookupInitialCount
                    || cache.EnsureCapacity(0) != _lookupInitialCapacity
                    || (int)_lookupVersionField.GetValue(cache) != _lookupExpectedVersion
                    || cache.ContainsKey(_lookupWitness.Hash))
                    throw new InvalidOperationException("CachedNULL cache changed during target admission.");
                Array.Clear(roots, 0, roots.Length);
                Array.Clear(fields, 0, fields.Length);
                roots = null;
                fields = null;
                entryType = null;
                values = null;
                }

            /// <summary>
            /// Rejects a missing field, a FieldInfo whose runtime type is not RuntimeFieldInfo, or
            /// a field name longer than 64 characters.
            /// </summary>
            private static void QualifyLookupField(FieldInfo field)
                {
                if (field == null || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64)
                    throw new NotSupportedException("CachedNULL lookup descriptor exceeds pinned FieldInfo128/name160 profile.");
                }

            /// <summary>
            /// Checks only while the witness State is 1 and a version field has been captured; in
            /// every other case it passes silently.
            /// </summary>
            private void RequireCachedNullCacheVersion()
                {
                if (_lookupWitness.State == 1 && _lookupVersionField != null
                    && (int)_lookupVersionField.GetValue(_cache) != _lookupExpectedVersion)
                    throw new InvalidOperationException("CachedNULL target dictionary version changed.");
                }

            /// <summary>
            /// Before growth, the count must have risen by exactly the number of image chunks since
            /// admission while the capacity stayed at its admitted value. After that it grows to
            /// the predicted prime, re-reads the backing arrays, adds the empty record, and
            /// rechecks everything.
            /// </summary>
            private void MaterializeCachedNullWriteLookup()
                {
                RequireState();
                RequireOriginal();
                if (_cache.Count != checked(_lookupInitialCount + unchecked(_image.Chunks.Length))
                    || _cache.EnsureCapacity(0) != _lookupInitialCapacity
                    || !ReferenceEquals(_cache.Comparer, _lookupComparer)
                    || _cache.ContainsKey(_lookupWitness.Hash))
                    throw new InvalidOperationException("CachedNULL target cache departed from paid staging profile.");
                // Keeps the pre-growth entries and buckets, because EnsureCapacity may replace
                // both arrays.
                _lookupOldEntries = _cacheEntries;
                _lookupOldBuckets = _cacheBuckets;
                _lookupCachedRecord = new CachedChunk();
                int oldVersion = _lookupExpectedVersion;
                // EnsureCapacity returns the resulting capacity, which must equal the predicted
                // prime exactly, and growth must not change the count.
                if (_cache.EnsureCapacity(_lookupRequiredCapacity) != _lookupFinalCapacity
                    || _cache.Count != checked(_lookupInitialCount + unchecked(_image.Chunks.Length))
                    || _cache.ContainsKey(_lookupWitness.Hash))
                    throw new InvalidOperationException("CachedNULL dictionary growth differs from its paid exact prime.");
                // Growth may leave the version unchanged or raise it by exactly one; any other
                // change is refused.
                int afterGrowthVersion = (int)_lookupVersionField.GetValue(_cache);
                if (afterGrowthVersion != oldVersion && afterGrowthVersion != oldVersion + 1)
                    throw new InvalidOperationException("CachedNULL dictionary growth version transition is unsupported.");
                _lookupExpectedVersion = afterGrowthVersion;
                // _entries and _buckets are re-read after growth, and RequireAliases runs before
                // the Add.
                _cacheEntries = Read(_cache, "_entries");
                _cacheBuckets = Read(_cache, "_buckets");
                RequireAliases();
                // Add would throw on an existing key; the witness hash was shown to be absent just
                // above. The published flag is set immediately after the Add.
                _cache.Add(_lookupWitness.Hash, _lookupCachedRecord);
                _lookupRecordPublished = true;
                // The Add must raise the version by exactly one, and the new value becomes the
                // expected version.
                if ((int)_lookupVersionField.GetValue(_cache) != _lookupExpectedVersion + 1)
                    throw new InvalidOperationException("CachedNULL dictionary record publication version changed.");
                _lookupExpectedVersion = (int)_lookupVersionField.GetValue(_cache);
                RememberState();
                RequireState();
                RequireCachedNullWriteLookup();
                }

            /// <summary>
            /// The published record must be the same CachedChunk instance, of exactly that type,
            /// stored under the witness hash, with both chunk and octree still null.
            /// </summary>
            private void RequireCachedNullWriteLookup()
                {
                RequireCachedNullCacheVersion();
                CachedChunk record;
                if (!_lookupRecordPublished || _lookupCachedRecord == null
                    || _lookupCachedRecord.GetType() != typeof(CachedChunk)
                    || !_cache.TryGetValue(_lookupWitness.Hash, out record)
                    || !ReferenceEquals(record, _lookupCachedRecord)
                    || !ReferenceEquals(record.chunk, null) || record.octree != null)
                    throw new InvalidOperationException("CachedNULL target lookup record identity/kind/raw references changed.");
                }

            /// <summary>
            /// While the witness State is 1, it refuses if the child now holds a different
            /// dictionary, then nulls the child's cachedChunks field and empties the dictionary.
            /// The lookup references are dropped in every case; the reservations are left to
            /// RefundCachedNullWriteLookup.
            /// </summary>
            private void ClearCachedNullWriteLookup()
                {
                if (_lookupWitness.State == 1)
                    {
                    Dictionary<long, CachedChunk> cache = NativeTreeRingLayout.Cache(_child);
                    if (cache != null)
                        {
                        // _cache is used when set, and otherwise the dictionary captured at
                        // admission stands in for it.
                        if (!ReferenceEquals(cache, _cache ?? _lookupAdmissionCache))
                            throw new InvalidOperationException("Dead cachedNULL child cache owner changed.");
                        }
                    if (_child != null)
                        NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "cachedChunks").SetValue(_child, null);
                    (_cache ?? _lookupAdmissionCache)?.Clear();
                    }
                _lookupCachedRecord = null;
                _lookupAdmissionCache = null;
                _lookupOldEntries = null;
                _lookupOldBuckets = null;
                _lookupVersionField = null;
                }

            /// <summary>
            /// Disposes the growth reservation and then the qualification reservation, each only
            /// once; calling it again does nothing.
            /// </summary>
            private void RefundCachedNullWriteLookup()
                {
                if (_lookupCacheGrowth != null)
                    {
                    _lookupCacheGrowth.Dispose();
                    _lookupCacheGrowth = null;
                    }
                if (_lookupCacheQualification != null)
                    {
                    _lookupCacheQualification.Dispose();
                    _lookupCacheQualification = null;
                    }
                }

            internal NativeTreeRingImage ImmediateImage { get { return _image; } }

            /// <summary>
            /// A single-use operation. It reserves budget, checks that the child's existing
            /// operation array is untouched, resolves each image key to an owned voxel definition,
            /// and builds a new 20000-slot array. It rechecks everything, then publishes the array
            /// and header into the child and verifies the result.
            /// </summary>
            internal void InstallImmediateVegetationRing()
                {
                // Refuses a second run, either after a reservation has been taken or after
                // publication, and refuses an image without exactly 20000 rows or without keys.
                if (_immediateTicket != null || _immediatePublished
                    || _image.PlantRows == null || _image.PlantRows.Length != 20000
                    || _image.PlantKeys == null)
                    throw new InvalidOperationException("Immediate vegetation installation is closed or unavailable.");
                long payloadBytes = 0L;
                foreach (string key in _image.PlantKeys)
                    {
                    if (key == null) throw new InvalidOperationException("Immediate vegetation NULL key is unsupported.");
                    payloadBytes = checked(payloadBytes + Encoding.UTF8.GetByteCount(key));
                    }
                // Reserves a fixed 2568192 bytes, plus 512 per key, plus 4 per UTF-8 byte of the
                // keys. For example, 3 keys totalling 30 bytes give 2568192 + 1536 + 120 =
                // 2569848. Any null key throws before this point.
                long budgetBytes = checked(2568192L + 512L * unchecked(_image.PlantKeys.Length) + 4L * payloadBytes);
                _immediateTicket = _owner._budget.ReserveAuthorityProof(budgetBytes);
                _immediateFields = NativeImmediateVegetationLayout.Prepare();
                _immediateRows = _image.PlantRows;
                _immediateKeys = _image.PlantKeys;
                _immediateFirst = _image.PlantFirst;
                _immediateLast = _image.PlantLast;
                _immediateCount = _image.PlantCount;
                NativeImmediateVegetationLayout.Header(_immediateFirst, _immediateLast, _immediateCount);
                // The current array must have the exact field type and 20000 slots, first and last
                // must both be -1, and the queue count must be 0. RequireImmediateOld then checks
                // every slot.
                _immediateOld = _immediateFields[0].GetValue(_child) as Array;
                if (_immediateOld == null || _immediateOld.GetType() != _immediateFields[0].FieldType
                    || _immediateOld.Length != 20000
                    || (int)_immediateFields[1].GetValue(_child) != -1
                    || (int)_immediateFields[2].GetValue(_child) != -1
                    || _child.vegetationInCreationQueueCount != 0)
                    throw new InvalidOperationException("Immediate vegetation target header/backing is not pristine.");
                RequireImmediateOld();

                _immediateDefinitions = new VoxelDefinition[_immediateKeys.Length];
                // Each key is compared with every earlier key by ordinal comparison, so n keys
                // cost n(n−1)/2 comparisons, and any duplicate throws.
                for (int k = 0; k < _immediateKeys.Length; k++)
                    {
                    _image.Check(false);
                    for (int p = 0; p < k; p++)
                        if (string.Equals(_immediateKeys[p], _immediateKeys[k], StringComparison.Ordinal))
                            throw new InvalidOperationException("Immediate vegetation duplicate stable key.");
                    // Takes the first binding whose declared key matches; its definition must sit
                    // at its own index within both voxelDefinitionsCount and the voxelDefinitions
                    // array.
                    foreach (VoxelPlay4Binding binding in _owner._bindings.VoxelBindings)
                        {
                        if (!string.Equals(_owner._content.GetDeclaration(binding.Content).Key.Value, _immediateKeys[k], StringComparison.Ordinal)) continue;
                        VoxelDefinition definition = binding.Definition;
                        if (definition == null || definition.index >= _child.voxelDefinitionsCount
                            || definition.index >= _child.voxelDefinitions.Length
                            || !ReferenceEquals(_child.voxelDefinitions[(int)definition.index], definition))
                            throw new InvalidOperationException("Immediate vegetation target VD is not exact owned binding.");
                        _immediateDefinitions[k] = definition;
                        break;
                        }
                    if (_immediateDefinitions[k] == null)
                        throw new InvalidOperationException("Immediate vegetation stable key lacks genuine owned target definition.");
                    }

                // Built with the same element type as the reflected field, so the array can later
                // be assigned back to that field.
                _immediateNew = Array.CreateInstance(_immediateFields[0].FieldType.GetElementType(), 20000);
                for (int o = 0; o < _immediateRows.Length; o++)
                    {
                    _image.Check(false);
                    NativeDeferredVegetationRow row = _immediateRows[o];
                    // A key of -1 stands for a null definition, and any other value must be a
                    // valid index into _immediateDefinitions.
                    if (row.Key < -1 || row.Key >= _immediateDefinitions.Length)
                        throw new InvalidOperationException("Immediate vegetation NULL/key ordinal is malformed.");
                    // For a value-type element, GetValue returns a boxed copy. The fields are set
                    // on that box and then written back with SetValue; skipping the write-back
                    // would lose them.
                    object op = _immediateNew.GetValue(o);
                    _immediateFields[3].SetValue(op, row.Position);
                    _immediateFields[4].SetValue(op, row.Key < 0 ? null : _immediateDefinitions[row.Key]);
                    _immediateFields[5].SetValue(op, row.Remaining);
                    _immediateFields[6].SetValue(op, row.Direction);
                    _immediateFields[7].SetValue(op, row.Modified);
                    _immediateNew.SetValue(op, o);
                    }
                _image.Check(true);

                // Runs the current-chunk checks, the image and old-array checks, and the new-row
                // comparison just before publication, so nothing is written if any of them fails.
                RequireCurrent();
                _owner._currentChunkDataGroupInstallation.RequireInstalled();
                RequireImmediateImage();
                RequireImmediateOld();
                RequireImmediateRows(_immediateNew);
                // Publication must happen before either deferred sibling installation exists.
                if (_owner._deferredVoxelWriteInstallation != null || _owner._deferredVegetationInstallation != null)
                    throw new InvalidOperationException("Immediate vegetation deferred sibling order changed.");
                // The published flag is set before the child fields are written; the array goes in
                // first, then first, last and the queue count.
                _immediatePublished = true;
                _immediateFields[0].SetValue(_child, _immediateNew);
                _immediateFields[1].SetValue(_child, _immediateFirst);
                _immediateFields[2].SetValue(_child, _immediateLast);
                _child.vegetationInCreationQueueCount = _immediateCount;
                RequireImmediateVegetationRing();
                }

            /// <summary>
            /// The image must still hold the same row and key arrays with an unchanged header. Each
            /// resolved definition must still occupy its own slot in the child and still be bound
            /// under the same stable key.
            /// </summary>
            private void RequireImmediateImage()
                {
                if (!ReferenceEquals(_image.PlantRows, _immediateRows)
                    || !ReferenceEquals(_image.PlantKeys, _immediateKeys)
                    || _immediateRows.Length != 20000
                    || _image.PlantFirst != _immediateFirst || _image.PlantLast != _immediateLast
                    || _image.PlantCount != _immediateCount
                    || _immediateKeys.Length != _immediateDefinitions.Length)
                    throw new InvalidOperationException("Immediate vegetation portable identity/header changed.");
                for (int k = 0; k < _immediateDefinitions.Length; k++)
                    {
                    _image.Check(false);
                    VoxelDefinition definition = _immediateDefinitions[k];
                    bool same = false;
                    if (definition == null || definition.index >= _child.voxelDefinitionsCount
                        || definition.index >= _child.voxelDefinitions.Length
                        || !ReferenceEquals(_child.voxelDefinitions[(int)definition.index], definition))
                        throw new InvalidOperationException("Immediate vegetation owned definition identity changed.");
                    // Several bindings may share a definition; the search stops at the first one
                    // whose declared key matches.
                    foreach (VoxelPlay4Binding binding in _owner._bindings.VoxelBindings)
                        {
                        if (!ReferenceEquals(binding.Definition, definition)) continue;
                        same = string.Equals(_owner._content.GetDeclaration(binding.Content).Key.Value, _immediateKeys[k], StringComparison.Ordinal);
                        if (same) break;
                        }
                    if (!same) throw new InvalidOperationException("Immediate vegetation owned stable key changed.");
                    }
                }

            /// <summary>
            /// The original array must still be installed with a -1/-1/0 header. Every slot is read
            /// with key -1 and must have a null definition, zero position, remaining and direction,
            /// and modified set to false.
            /// </summary>
            private void RequireImmediateOld()
                {
                if (!ReferenceEquals(_immediateFields[0].GetValue(_child), _immediateOld)
                    || (int)_immediateFields[1].GetValue(_child) != -1
                    || (int)_immediateFields[2].GetValue(_child) != -1
                    || _child.vegetationInCreationQueueCount != 0)
                    throw new InvalidOperationException("Immediate vegetation OLD target identity/header changed.");
                for (int o = 0; o < _immediateOld.Length; o++)
                    {
                    _image.Check(false);
                    object op = _immediateOld.GetValue(o);
                    NativeDeferredVegetationRow old = NativeImmediateVegetationLayout.Read(op, -1, _immediateFields);
                    if (_immediateFields[4].GetValue(op) != null
                        || !NativeTreeRingLayout.Same(old.Position, default(Vector3d))
                        || old.Remaining != 0 || old.Direction != 0 || old.Modified)
                        throw new InvalidOperationException("Immediate vegetation OLD target has retained nondefault data.");
                    }
                }

            /// <summary>
            /// Compares each slot at index o with image row o: the definition must be the exact
            /// same reference, or null for key -1, and the rest of the decoded row must match.
            /// </summary>
            private void RequireImmediateRows(Array rows)
                {
                for (int o = 0; o < rows.Length; o++)
                    {
                    _image.Check(false);
                    object op = rows.GetValue(o);
                    NativeDeferredVegetationRow row = _immediateRows[o];
                    if (row.Key < -1 || row.Key >= _immediateDefinitions.Length
                        || !ReferenceEquals(_immediateFields[4].GetValue(op), row.Key < 0 ? null : _immediateDefinitions[row.Key])
                        || !NativeImmediateVegetationLayout.Read(op, row.Key, _immediateFields).Same(row))
                        throw new InvalidOperationException("Immediate vegetation target raw row/VD alias changed.");
                    }
                }

            /// <summary>
            /// Verifies that the child still holds the published array and header, then re-runs the
            /// image and row checks.
            /// </summary>
            internal void RequireImmediateVegetationRing()
                {
                if (!_immediatePublished || !ReferenceEquals(_immediateFields[0].GetValue(_child), _immediateNew)
                    || (int)_immediateFields[1].GetValue(_child) != _immediateFirst
                    || (int)_immediateFields[2].GetValue(_child) != _immediateLast
                    || _child.vegetationInCreationQueueCount != _immediateCount)
                    throw new InvalidOperationException("Immediate vegetation installed backing/header changed.");
                RequireImmediateImage();
                RequireImmediateRows(_immediateNew);
                }

            /// <summary>
            /// Acts only when a reservation exists. It refuses if the child's array field holds
            /// anything other than null, the old array or the new array, then nulls that field and
            /// drops the local references; the reservation is disposed separately by
            /// RefundImmediateVegetationTarget.
            /// </summary>
            private void ClearImmediateVegetationTarget()
                {
                if (_immediateTicket == null) return;
                if (_immediateFields != null)
                    {
                    object current = _immediateFields[0].GetValue(_child);
                    if (current != null && !ReferenceEquals(current, _immediateOld) && !ReferenceEquals(current, _immediateNew))
                        throw new InvalidOperationException("Dead immediate vegetation array owner changed.");
                    _immediateFields[0].SetValue(_child, null);
                    }
                _immediateOld = null;
                _immediateNew = null;
                _immediateRows = null;
                _immediateKeys = null;
                if (_immediateDefinitions != null) Array.Clear(_immediateDefinitions, 0, _immediateDefinitions.Length);
                _immediateDefinitions = null;
                if (_immediateFields != null) Array.Clear(_immediateFields, 0, _immediateFields.Length);
                _immediateFields = null;
                }

            private void RefundImmediateVegetationTarget()
                {
                if (_immediateTicket != null)
                    {
                    _immediateTicket.Dispose();
                    _immediateTicket = null;
                    }
                }

            /// <summary>
            /// Returns the generation of the last planned path step, or -1 when no plan exists.
            /// </summary>
            internal int PathPredictedGrowth
                {
                get
                    {
                    return _pathPlan != null ? _pathPlan[_pathPlan.Length - 1].Generation : -1;
                    }
                }

            /// <summary>
            /// With an empty history this returns -1.
            /// </summary>
            internal int PathObservedGrowth
                {
                get
                    {
                    return _pathHistoryCount - 1;
                    }
                }

            internal long PathPaidBytes
                {
                get
                    {
                    return _pathPaidBytes;
                    }
                }

            /// <summary>
            /// Rounds up to a multiple of 8, for example 13 becomes 20 &amp; ~7 = 16 while 16 stays
            /// 16; the addition is checked for overflow.
            /// </summary>
            private static int Aligned(int bytes)
                {
                return checked(bytes + 7) & ~7;
                }
            }
        }
    }
