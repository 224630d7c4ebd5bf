/*
 * Binds by reflection to VoxelPlayEnvironment's private tree-request ring, chunk pool and chunk
 * cache, and keeps thread-bound images of that ring along with their ownership state.
 * NativeTreeRingLayout resolves every engine field when the class is first used and throws if any
 * is missing. Qualify checks sizes and key bit widths, Coordinates and Hash turn a chunk-centre
 * position into integer chunk coordinates and a packed 64-bit key, and RequireMember checks that a
 * chunk is present in both pool and cache. NativeTreeRingImage counts loans and deferred
 * dependents and can hand all its contents to a receiver through MoveTo.
 * NativeSourceReadDependencyMembership.Capture records directory chunks not already covered by the
 * plan or the ring's operands, and pays for that record from a budget reservation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>VoxelPlay4 TREE request and POOL storage binder.</summary>
    internal static class NativeTreeRingLayout
    {
        /// <summary>
        /// Ring requires the engine's treeRequests array to have exactly this length, and Header
        /// rejects first or last indexes outside -1 through Capacity - 1.
        /// </summary>
        internal const int Capacity = 20000;
        /// <summary>
        /// Public and non-public instance members are both searched, so the engine's private fields
        /// are found.
        /// </summary>
        private const BindingFlags Flags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// If the nested type is absent, RowType is null and Field throws for the row fields below;
        /// because these are static initializers, that error surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        internal static readonly Type RowType = typeof(VoxelPlayEnvironment).GetNestedType("TreeRequest", BindingFlags.NonPublic);
        internal static readonly FieldInfo Array = Field(typeof(VoxelPlayEnvironment), "treeRequests");
        internal static readonly FieldInfo First = Field(typeof(VoxelPlayEnvironment), "treeRequestFirst");
        internal static readonly FieldInfo Last = Field(typeof(VoxelPlayEnvironment), "treeRequestLast");
        internal static readonly FieldInfo Chunk = Field(RowType, "chunk");
        internal static readonly FieldInfo Model = Field(RowType, "tree");
        internal static readonly FieldInfo Original = Field(RowType, "chunkOriginalPosition");
        internal static readonly FieldInfo Root = Field(RowType, "rootPosition");

        /// <summary>
        /// Throws an exception naming the field instead of returning null, so a renamed or removed
        /// engine field fails at binding time rather than later at a read.
        /// </summary>
        internal static FieldInfo Field(Type type, string name)
        {
            FieldInfo result = type == null ? null : type.GetField(name, Flags);
            if (result == null) throw new InvalidOperationException(
                "Pinned TREE field unavailable: " + name);
            return result;
        }
        /// <summary>
        /// The field is looked up again on the runtime type of owner on every call. A null owner
        /// throws at GetType, and private fields declared only on a base type are not found with
        /// these flags.
        /// </summary>
        internal static object Read(object owner, string name)
        {
            return Field(owner.GetType(), name).GetValue(owner);
        }
        /// <summary>
        /// The unboxing cast throws InvalidCastException if the field is not exactly an int.
        /// </summary>
        internal static int Integer(object owner, string name)
        {
            return (int)Read(owner, name);
        }
        internal static bool Boolean(object owner, string name)
        {
            return (bool)Read(owner, name);
        }
        /// <summary>
        /// Requires a 64-bit process and a sequential engine row with exactly four fields of the
        /// expected types. The engine row must be exactly 64 bytes and the local row and fact
        /// structs at most 64 bytes. RowType is non-public, so its size is obtained by invoking the
        /// generic SizeOf through reflection.
        /// </summary>
        internal static void Qualify()
        {
            // Type.EmptyTypes selects the parameterless generic SizeOf<T>(), which
            // MakeGenericMethod then closes over RowType.
            MethodInfo size = typeof(Unity.Collections.LowLevel.Unsafe.UnsafeUtility).GetMethod(
                "SizeOf", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (IntPtr.Size != 8 || RowType == null || !RowType.IsLayoutSequential ||
                RowType.GetFields(Flags).Length != 4 || Chunk.FieldType != typeof(VoxelChunk) ||
                Model.FieldType != typeof(ModelDefinition) || Original.FieldType != typeof(Vector3d) ||
                Root.FieldType != typeof(Vector3d) || Array.FieldType != RowType.MakeArrayType() ||
                First.FieldType != typeof(int) || Last.FieldType != typeof(int) ||
                size == null || (int)size.MakeGenericMethod(RowType).Invoke(null, null) != 64 ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeTreeRingRow>() > 64 ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeTreeChunkFact>() > 64)
                throw new InvalidOperationException("Pinned TREE storage layout exceeds its prepaid bounds.");
            // A second size gate applies to the voxel, height-map and step structures, with
            // StepData allowed up to 512 bytes.
            if (Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Voxel>() > 64 ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<HeightMapInfo>() > 64 ||
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<StepData>() > 512)
                throw new InvalidOperationException("Pinned TREE storage layout exceeds its prepaid bounds.");
            // Native POOL identity is an exact POD hash, not a shortcut around
            // the existing hash-keyed cache membership test.
            FieldInfo xz = typeof(VoxelPlayEnvironment).GetField("CHUNK_KEY_XZ_BITS", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo y = typeof(VoxelPlayEnvironment).GetField("CHUNK_KEY_Y_BITS", BindingFlags.Static | BindingFlags.NonPublic);
            // GetRawConstantValue reads the compiled constants. 24 bits for x, 16 for y and 24 for
            // z add up to the 64 bits that Hash packs, so any other widths would make Hash
            // disagree with the engine's cache keys.
            if (xz == null || y == null || (int)xz.GetRawConstantValue() != 24 ||
                (int)y.GetRawConstantValue() != 16)
                throw new InvalidOperationException("Pinned native chunk hash layout changed.");
        }

        /// <summary>
        /// Returns the engine's live array itself, not a copy, after checking its exact array type
        /// and its Capacity length.
        /// </summary>
        internal static Array Ring(VoxelPlayEnvironment env)
        {
            Array value = Array.GetValue(env) as Array;
            if (value == null || value.GetType() != RowType.MakeArrayType() ||
                value.Length != Capacity) throw new InvalidOperationException(
                    "Native TREE backing ring changed.");
            return value;
        }
        /// <summary>
        /// Accepts -1 as the lowest value of first and last, and accepts a count from 0 through
        /// 1048576.
        /// </summary>
        internal static void Header(int first, int last, int count)
        {
            if (first < -1 || first >= Capacity || last < -1 || last >= Capacity ||
                count < 0 || count > 1048576) throw new InvalidOperationException(
                    "Native TREE raw header exceeds bounds.");
        }
        /// <summary>
        /// Compares raw bit patterns, not using ==. Two identical NaNs therefore count as the same,
        /// while 0.0 and -0.0 count as different.
        /// </summary>
        internal static bool Same(Vector3d a, Vector3d b)
        {
            return BitConverter.DoubleToInt64Bits(a.x) == BitConverter.DoubleToInt64Bits(b.x) &&
                   BitConverter.DoubleToInt64Bits(a.y) == BitConverter.DoubleToInt64Bits(b.y) &&
                   BitConverter.DoubleToInt64Bits(a.z) == BitConverter.DoubleToInt64Bits(b.z);
        }
        /// <summary>
        /// Accepts only the centres of 16-unit chunks. For (24, -8, 8): dx = floor(1.5) = 1, dy =
        /// floor(-0.5) = -1, dz = 0, and 1*16+8 = 24, -1*16+8 = -8, 0*16+8 = 8 all match, giving
        /// (1, -1, 0). A position of 20 fails because 1*16+8 is not 20. Infinity fails the range
        /// test.
        /// </summary>
        internal static void Coordinates(Vector3d position, out int x, out int y, out int z)
        {
            double dx = Math.Floor(position.x / 16d);
            double dy = Math.Floor(position.y / 16d);
            double dz = Math.Floor(position.z / 16d);
            // The TREE POOL search uses floating-point equality. The native
            // POOL hash must not acquire wider range or `Math.Floor(NaN)`
            // behavior, so only finite coordinates representable by its
            // pinned unsigned fields and still exactly reconstructible as
            // chunk origins are accepted.
            if (double.IsNaN(dx) || double.IsNaN(dy) || double.IsNaN(dz) ||
                dx < -(1 << 23) || dx > (1 << 23) - 1 || dz < -(1 << 23) || dz > (1 << 23) - 1 ||
                dy < -(1 << 15) || dy > (1 << 15) - 1 ||
                position.x != dx * 16d + 8d ||
                position.y != dy * 16d + 8d ||
                position.z != dz * 16d + 8d)
                throw new InvalidOperationException(
                    "TREE pool position is not a finite unique native chunk coordinate.");
            // The range checks above guarantee each double is an integer that fits, so these casts
            // are exact.
            x = (int)dx;
            y = (int)dy;
            z = (int)dz;
        }
        /// <summary>
        /// Shifts x and z up by 2^23 and y up by 2^15 so that each becomes non-negative. It then
        /// packs x into bits 40-63, y into bits 24-39 and z into bits 0-23. For (1, -1, 0) that
        /// gives 8388609 &lt;&lt; 40 | 32767 &lt;&lt; 24 | 8388608.
        /// </summary>
        internal static long Hash(Vector3d position)
        {
            int x, y, z;
            Coordinates(position, out x, out y, out z);
            return ((long)(x + 8388608) & 16777215L) << 40 |
                   ((long)(y + 32768) & 65535L) << 24 |
                   ((long)(z + 8388608) & 16777215L);
        }
        /// <summary>
        /// Reads the private pool field by name on each call; the cast throws if its type differs.
        /// </summary>
        internal static VoxelChunk[] Pool(VoxelPlayEnvironment env)
        {
            return (VoxelChunk[])Read(env, "chunksPool");
        }
        /// <summary>
        /// Reads the private cache dictionary on each call. Its keys are compared against Hash, so
        /// they must use the layout that Qualify pins.
        /// </summary>
        internal static Dictionary<long, CachedChunk> Cache(VoxelPlayEnvironment env)
        {
            return (Dictionary<long, CachedChunk>)Read(env, "cachedChunks");
        }
        /// <summary>
        /// Throws unless every one of these holds: the chunk sits at its own poolIndex below
        /// chunksPoolLoadIndex, its position matches the given bits exactly, it owns this exact
        /// 4096-entry (16^3) voxel array, and the cache entry under Hash(position) points to this
        /// same chunk. Hash itself throws if the position is not a chunk centre.
        /// </summary>
        internal static void RequireMember(VoxelPlayEnvironment env, VoxelChunk chunk,
            Vector3d position, Voxel[] voxels)
        {
            VoxelChunk[] pool = Pool(env);
            Dictionary<long, CachedChunk> cache = Cache(env);
            int loaded = Integer(env, "chunksPoolLoadIndex");
            CachedChunk cached;
            if (chunk == null || pool == null || chunk.poolIndex < 0 ||
                chunk.poolIndex >= loaded || chunk.poolIndex >= pool.Length ||
                !ReferenceEquals(pool[chunk.poolIndex], chunk) ||
                !Same(chunk.position, position) || !ReferenceEquals(chunk.voxels, voxels) ||
                voxels == null || voxels.Length != 4096 ||
                !cache.TryGetValue(Hash(position), out cached) || cached == null ||
                !ReferenceEquals(cached.chunk, chunk))
                throw new InvalidOperationException(
                    "TREE chunk lost exact pool/cache/current-position/buffer membership.");
        }
        /// <summary>
        /// Reads the Dictionary's private _entries and _buckets arrays, requires them to be the
        /// same length, and reports that length as the capacity.
        /// </summary>
        internal static int DictionaryCapacity(object dictionary)
        {
            Array entries = Read(dictionary, "_entries") as Array;
            int[] buckets = Read(dictionary, "_buckets") as int[];
            if (entries == null || buckets == null || entries.Length != buckets.Length)
                throw new InvalidOperationException("TREE dictionary has an unsupported backing layout.");
            return entries.Length;
        }
    }

    /// <summary>Exact image of one pinned fixed-capacity TREE ring plus fact rows.</summary>
    internal sealed class NativeTreeRingImage : IDisposable
    {
        /// <summary>
        /// Captured at construction. Check, Dispose and RequireExclusiveRetirement all reject calls
        /// made from any other thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        internal readonly NativeStorageBudget Budget;
        internal readonly NativeTreeModelImage Models;
        /// <summary>
        /// Header values are fixed at construction and passed unchanged to every transfer receiver.
        /// </summary>
        internal readonly int First, Last, Count;
        internal NativeTreeRingRow[] Rows;
        internal NativeTreeChunkFact[] Chunks;
        internal NativeConditionalWriteLookup ConditionalWriteLookup;
        internal NativeNextVegetationDestination NextPlantDestination;
        internal NativeVegetationOrientationOperand[] OrientationReads;
        internal NativeVegetationOrientationHeader OrientationHeader;
        internal bool OrientationResult;
        internal NativeExplicitVegetationGrowthRead[] GrowthReads;
        internal NativeExplicitVegetationGrowthHeader GrowthHeader;
        internal NativeDerivedGrowthValue DerivedGrowth;
        internal NativeReadyWriteEnvelope ReadyWrite;
        internal NativeWholeTreeEnvelope WholeTree;
        internal NativeDeferredVegetationRow[] PlantRows;
        internal string[] PlantKeys;
        internal int PlantFirst;
        internal int PlantLast;
        internal int PlantCount;
        private IDisposable _ticket;
        private bool _loan, _closed, _dependency;
        private NativeCurrentValueTransfer _receiver;
        private int _deferredDependents;
        /// <summary>
        /// WholeTree takes precedence, then ReadyWrite, then growth plus orientation reads. With
        /// growth enabled, ReachedCount 3 and an orientation count of 2, the count is 5.
        /// </summary>
        internal int OperandCount
        {
            get { return WholeTree == null ? (ReadyWrite == null
                ? (GrowthHeader.Enabled ? GrowthHeader.ReachedCount : 0) + OrientationHeader.Count
                : ReadyWrite.Header.U) : WholeTree.Header.U; }
        }
        /// <summary>
        /// In the growth-plus-orientation mode, indexes below ReachedCount come from GrowthReads
        /// and the rest are shifted down: with ReachedCount 3, index 4 reads OrientationReads[1].
        /// In the other two modes, the metadata alias is turned into a coordinate through Chunks.
        /// </summary>
        internal ChunkCoord OperandCoordinate(int index)
        {
            return WholeTree == null ? (ReadyWrite == null
                ? (GrowthHeader.Enabled && index < GrowthHeader.ReachedCount
                    ? GrowthReads[index].Coordinate
                    : OrientationReads[index - (GrowthHeader.Enabled
                        ? GrowthHeader.ReachedCount : 0)].Coordinate)
                : ReadyCoordinate(ReadyWrite.Metadata[index].Alias))
                : ReadyCoordinate(WholeTree.Metadata[index].Alias);
        }
        /// <summary>
        /// Uses the same mode order and index split as OperandCoordinate.
        /// </summary>
        internal int OperandAlias(int index)
        {
            return WholeTree == null ? (ReadyWrite == null
                ? (GrowthHeader.Enabled && index < GrowthHeader.ReachedCount
                    ? GrowthReads[index].Alias
                    : OrientationReads[index - (GrowthHeader.Enabled
                        ? GrowthHeader.ReachedCount : 0)].Alias)
                : ReadyWrite.Metadata[index].Alias)
                : WholeTree.Metadata[index].Alias;
        }
        /// <summary>
        /// The alias indexes Chunks, and Coordinates throws if the stored position is not a chunk
        /// centre.
        /// </summary>
        internal ChunkCoord ReadyCoordinate(int alias)
        {
            int x, y, z;
            NativeTreeRingLayout.Coordinates(Chunks[alias].Position, out x, out y, out z);
            return new ChunkCoord(x, y, z);
        }
        /// <summary>
        /// Builds a fresh enabled value from the root alias or the selected alias when an envelope
        /// exists. Otherwise it returns the stored NextPlantDestination, which may be disabled.
        /// </summary>
        internal NativeNextVegetationDestination GroupDestination
        {
            get { return WholeTree == null ? (ReadyWrite == null ? NextPlantDestination :
                new NativeNextVegetationDestination
                {
                    Enabled = true,
                    Coordinate = ReadyCoordinate(ReadyWrite.Header.SelectedAlias),
                    Alias = ReadyWrite.Header.SelectedAlias
                }) : new NativeNextVegetationDestination
                {
                    Enabled = true,
                    Coordinate = ReadyCoordinate(WholeTree.Header.RootAlias),
                    Alias = WholeTree.Header.RootAlias
                }; }
        }
        /// <summary>
        /// Retirement needs an open image on its own thread with no loan, no deferred dependents,
        /// and exactly the given model image.
        /// </summary>
        internal void RequireExclusiveRetirement(NativeTreeModelImage models)
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId || _closed ||
                _loan || _deferredDependents != 0 || !ReferenceEquals(Models, models))
                throw new InvalidOperationException(
                    "Ring retirement requires its private unloaned image graph.");
        }
        /// <summary>
        /// Check runs first so that a closed or foreign-thread image cannot gain dependents;
        /// checked arithmetic throws OverflowException at int.MaxValue.
        /// </summary>
        internal void RetainDeferred()
        {
            Check(false);
            _deferredDependents = checked(_deferredDependents + 1);
        }
        /// <summary>
        /// Unlike RetainDeferred, this performs no thread or closed-state check before
        /// incrementing.
        /// </summary>
        internal void AddTransferredDeferred()
        {
            _deferredDependents += 1;
        }
        /// <summary>
        /// Throws rather than letting the count go negative.
        /// </summary>
        internal void ReleaseDeferred()
        {
            if (_deferredDependents < 1) throw new InvalidOperationException(
                "Deferred ring dependency underflow.");
            _deferredDependents -= 1;
        }
        /// <summary>
        /// A primary image (no receiver) retains its model image and records that in _dependency,
        /// so that Dispose releases it. A receiver image starts without that retain; MoveTo adds
        /// it.
        /// </summary>
        internal NativeTreeRingImage(NativeStorageBudget budget, NativeTreeModelImage models,
            int first, int last, int count, IDisposable ticket,
            NativeCurrentValueTransfer receiver = null)
        {
            Budget = budget; Models = models; First = first; Last = last; Count = count;
            _ticket = ticket; _receiver = receiver;
            if (receiver == null) { models.RetainRingImage(); _dependency = true; }
        }
        /// <summary>
        /// Requires exactly one deferred dependent. The new image shares budget and header but has
        /// no ticket or arrays until MoveTo fills it.
        /// </summary>
        internal NativeTreeRingImage NewTransferReceiver(NativeCurrentValueTransfer owner,
            NativeTreeModelImage models)
        {
            RequireTransfer();
            return new NativeTreeRingImage(Budget, models, First, Last, Count, null, owner);
        }
        /// <summary>
        /// Like NewTransferReceiver, but requires exactly three deferred dependents.
        /// </summary>
        internal NativeTreeRingImage NewCombinedTransferReceiver(
            NativeCurrentValueTransfer owner, NativeTreeModelImage models)
        {
            RequireCombinedTransfer();
            return new NativeTreeRingImage(Budget, models, First, Last, Count, null,
                owner);
        }
        internal void RequireTransfer()
        {
            RequireTransferChildren(1);
        }
        internal void RequireCombinedTransfer()
        {
            RequireTransferChildren(3);
        }
        /// <summary>
        /// Requires the deferred count to equal children exactly, no live loan, and a held model
        /// retain.
        /// </summary>
        private void RequireTransferChildren(int children)
        {
            Check(false);
            if ((children != 1 && children != 3) || _loan || _deferredDependents != children || !_dependency)
                throw new InvalidOperationException("Ring transfer requires exact unloaned dependency graph.");
        }
        /// <summary>
        /// Hands every array, envelope, header and the ticket to the receiver and clears them here.
        /// It then moves the model retain: it releases it on this image's Models and adds it to the
        /// receiver's. _deferredDependents is not moved, so this closed image's Dispose still
        /// throws until its own count is released.
        /// </summary>
        internal void MoveTo(NativeTreeRingImage receiver)
        {
            receiver.WholeTree = WholeTree; WholeTree = null;
            receiver.ReadyWrite = ReadyWrite; ReadyWrite = null;
            receiver.Rows = Rows; receiver.Chunks = Chunks; receiver._ticket = _ticket;
            receiver.ConditionalWriteLookup = ConditionalWriteLookup;
            receiver.NextPlantDestination = NextPlantDestination;
            NextPlantDestination = default(NativeNextVegetationDestination);
            receiver.DerivedGrowth = DerivedGrowth;
            DerivedGrowth = null;
            receiver.GrowthReads = GrowthReads;
            receiver.GrowthHeader = GrowthHeader;
            GrowthReads = null;
            GrowthHeader = default(NativeExplicitVegetationGrowthHeader);
            receiver.OrientationReads = OrientationReads;
            receiver.OrientationHeader = OrientationHeader;
            receiver.OrientationResult = OrientationResult;
            OrientationReads = null;
            OrientationHeader = default(NativeVegetationOrientationHeader);
            OrientationResult = false;
            receiver.PlantRows = PlantRows;
            receiver.PlantKeys = PlantKeys;
            receiver.PlantFirst = PlantFirst;
            receiver.PlantLast = PlantLast;
            receiver.PlantCount = PlantCount;
            PlantRows = null;
            PlantKeys = null;
            PlantFirst = PlantLast = PlantCount = 0;
            ConditionalWriteLookup = default(NativeConditionalWriteLookup);
            Rows = null; Chunks = null; _ticket = null;
            Models.ReleaseRingImage(); receiver.Models.AddTransferredRingImage();
            _dependency = false; _closed = true; receiver._dependency = true;
        }
        /// <summary>
        /// A receiver image also requires its transfer owner to be published. The callback flag is
        /// passed through to the model check.
        /// </summary>
        internal void Check(bool callback)
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId || _closed)
                throw new InvalidOperationException("TREE image is closed or belongs to another thread.");
            if (_receiver != null) _receiver.RequirePublished();
            Models.Check(callback);
        }
        /// <summary>
        /// Only one loan at a time is allowed; Return clears it without any checks.
        /// </summary>
        internal void Loan()
        {
            Check(false);
            if (_loan) throw new InvalidOperationException("TREE image already has a live target.");
            _loan = true;
        }
        internal void Return() { _loan = false; }
        /// <summary>
        /// Checks the thread, the loan and the deferred count before the closed test, so even a
        /// closed image throws in those states. Otherwise repeated calls do nothing. The ticket is
        /// disposed and the model retain released only if this image still holds them.
        /// </summary>
        public void Dispose()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId || _loan || _deferredDependents != 0)
                throw new InvalidOperationException("TREE image retains a live target or foreign thread.");
            if (_closed) return;
            WholeTree = null; ReadyWrite = null; Rows = null; Chunks = null;
            DerivedGrowth = null;
            GrowthReads = null; GrowthHeader = default(NativeExplicitVegetationGrowthHeader);
            OrientationReads = null;
            OrientationHeader = default(NativeVegetationOrientationHeader);
            OrientationResult = false;
            PlantRows = null; PlantKeys = null; PlantFirst = PlantLast = PlantCount = 0;
            NextPlantDestination = default(NativeNextVegetationDestination);
            ConditionalWriteLookup = default(NativeConditionalWriteLookup);
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            if (_dependency) { Models.ReleaseRingImage(); _dependency = false; }
            _closed = true;
        }
    }
    internal sealed partial class NativeSourceReadDependencyMembership
    {
        /// <summary>
        /// Pairs a chunk coordinate with its index in the ring's Chunks array.
        /// </summary>
        private readonly struct Row
        {
            internal readonly ChunkCoord Coordinate;
            internal readonly int Alias;
            internal Row(ChunkCoord coordinate, int alias) { Coordinate = coordinate; Alias = alias; }
        }
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private NativeStorageBudget _budget;
        private IDisposable _payment;
        private NativeCurrentValueTransfer _capability;
        private VoxelPlayEnvironment _source;
        private NativeTreeModelImage _models;
        private object _custodian;
        private Row[] _rows;
        private int _count;
        private bool _closed, _disposing;
        /// <summary>
        /// Every accessor goes through RequireLive, which also asks the capability to confirm this
        /// exact membership on each call.
        /// </summary>
        internal int Count { get { RequireLive(); return _count; } }
        internal ChunkCoord Coordinate(int index) { RequireIndex(index); return _rows[index].Coordinate; }
        internal int Alias(int index) { RequireIndex(index); return _rows[index].Alias; }

        /// <summary>
        /// Order matters. Arguments, the capability, the budget identity and the directory binding
        /// are checked before 4648 is reserved from the budget. The payment is owned by the
        /// membership as soon as it exists. Registration happens last, so a capture that fails
        /// part-way is never registered.
        /// </summary>
        internal static NativeSourceReadDependencyMembership Capture(
            VoxelPlayEnvironment source, NativeTreeRingImage ring,
            global::IxdeZa.Core.World.VoxelTemplatePlan plan,
            NativeTemplatePotentialReadDirectory directory,
            NativeCurrentValueTransfer capability,
            NativeStorageBudget budget, object custodian)
        {
            if (source == null || ring == null || directory == null ||
                capability == null || custodian == null) throw new ArgumentNullException();
            capability.RequireSourceDependencyCapture(source, directory, budget);
            if (!ReferenceEquals(ring.Budget, budget))
                throw new InvalidOperationException("Source dependency original budget differs.");
            directory.RequirePresentSourcesBoundTo(source, budget);
            // Reserved before the try block. If constructing the membership throws, the catch
            // block disposes this payment directly.
            IDisposable payment = budget.ReserveAuthorityProof(4648L);
            NativeSourceReadDependencyMembership membership = null;
            try
            {
                membership = new NativeSourceReadDependencyMembership
                {
                    _budget = budget, _payment = payment, _capability = capability,
                    _source = source, _models = ring.Models, _custodian = custodian,
                    _rows = new Row[256]
                };
                // Ownership now lies with the membership; clearing the local keeps the catch block
                // from disposing the payment a second time.
                payment = null;
                int total = directory.Count;
                for (int i = 0; i < total; i++)
                {
                    ChunkCoord coordinate = directory.GetCoordinate(i);
                    VoxelChunk present = directory.GetPresentSource(i);
                    int alias = -1;
                    // Scans every chunk fact using ordinary == on chunk centres, so coordinate (1,
                    // -1, 0) matches position (24, -8, 8). A second match throws.
                    for (int j = 0; j < ring.Chunks.Length; j++)
                    {
                        Vector3d position = ring.Chunks[j].Position;
                        if (position.x == coordinate.X * 16d + 8d &&
                            position.y == coordinate.Y * 16d + 8d &&
                            position.z == coordinate.Z * 16d + 8d)
                        {
                            if (alias != -1) throw new InvalidOperationException(
                                "Source dependency alias is duplicated.");
                            alias = j;
                        }
                    }
                    if (alias < 0 || present == null) throw new InvalidOperationException(
                        "Source dependency existing TREE alias unavailable.");
                    // Confirms that the live chunk still sits in the pool and cache at the
                    // position the ring recorded, and still owns its voxel buffer.
                    NativeTreeRingLayout.RequireMember(source, present,
                        ring.Chunks[alias].Position, present.voxels);
                    // A coordinate counts as already covered if the plan reads it, if it is the
                    // enabled group destination, or if it is any operand's coordinate.
                    bool owned = plan.ReadRevisions.ContainsKey(coordinate) ||
                        (ring.GroupDestination.Enabled &&
                        ring.GroupDestination.Coordinate == coordinate);
                    for (int j = 0; j < ring.OperandCount; j++)
                        owned |= ring.OperandCoordinate(j) == coordinate;
                    // Only uncovered coordinates are recorded. The array holds 256 rows, so a
                    // 257th would throw IndexOutOfRangeException and take the cleanup path.
                    if (!owned)
                        membership._rows[membership._count++] = new Row(coordinate, alias);
                }
                // The directory binding and the ring are checked again after the loop, before the
                // membership is registered.
                directory.RequirePresentSourcesBoundTo(source, budget);
                ring.Check(false);
                capability.RegisterSourceDependencies(membership, budget);
                return membership;
            }
            catch (Exception error)
            {
                // If cleanup throws too, ConstructionFailure keeps the membership or payment and
                // the custodian so disposal can be retried. Otherwise throw; rethrows the original
                // error with its stack trace intact.
                try
                {
                    if (membership != null) membership.DisposeOwned(custodian);
                    else if (payment != null) payment.Dispose();
                }
                catch (Exception cleanup)
                {
                    throw new ConstructionFailure(error, cleanup, membership, payment, custodian);
                }
                throw;
            }
        }
        /// <summary>
        /// The source, the ring's model image and the budget must all be the same instances
        /// captured or last moved to.
        /// </summary>
        internal void RequireSource(VoxelPlayEnvironment source, NativeTreeRingImage ring,
            NativeStorageBudget budget)
        {
            RequireLive();
            if (!ReferenceEquals(source, _source) || !ReferenceEquals(ring.Models, _models) ||
                !ReferenceEquals(budget, _budget)) throw new InvalidOperationException(
                "Foreign source dependency provenance.");
            RequireRing(ring);
        }
        /// <summary>
        /// The image must be the current custodian, and it must point back to this membership.
        /// </summary>
        internal void RequireImage(NativeRequiredCurrentChunkDataGroupImage image)
        {
            RequireLive();
            if (!ReferenceEquals(_custodian, image) ||
                !ReferenceEquals(image.SourceDependencies, this))
                throw new InvalidOperationException("Source dependency image custody differs.");
            RequireRing(image.Ring);
        }
        /// <summary>
        /// Linear search; both the coordinate and the alias must match.
        /// </summary>
        internal bool Contains(ChunkCoord coordinate, int alias)
        {
            RequireLive();
            for (int i = 0; i < _count; i++) if (_rows[i].Coordinate == coordinate &&
                _rows[i].Alias == alias) return true;
            return false;
        }
        /// <summary>
        /// The receiver must be a data-group image that refers to this membership, with a ring on
        /// the given models, and those models must share budget and Content with the current ones.
        /// When the original is such an image, the receiver must be the capability's dependency
        /// receiver; otherwise the models must not change. Only then do custody and models switch.
        /// </summary>
        internal void Move(object original, object receiver, NativeTreeModelImage models)
        {
            RequireLive();
            NativeRequiredCurrentChunkDataGroupImage image =
                receiver as NativeRequiredCurrentChunkDataGroupImage;
            if (!ReferenceEquals(_custodian, original) || receiver == null ||
                models == null || !ReferenceEquals(models.Budget, _budget) ||
                !ReferenceEquals(models.Content, _models.Content) || image == null ||
                !ReferenceEquals(image.Ring.Models, models) ||
                !ReferenceEquals(image.SourceDependencies, this)) throw new InvalidOperationException(
                "Source dependency move custody or model differs.");
            NativeRequiredCurrentChunkDataGroupImage previous = original as
                NativeRequiredCurrentChunkDataGroupImage;
            if (previous != null)
            {
                if (!ReferenceEquals(previous.SourceDependencies, this) ||
                    !ReferenceEquals(previous.Ring.Models, _models) ||
                    !image.IsDependencyReceiver(_capability))
                    throw new InvalidOperationException(
                        "Source dependency exact transfer receiver differs.");
            }
            else if (!ReferenceEquals(models, _models))
            {
                throw new InvalidOperationException(
                    "Source dependency initial image model differs.");
            }
            _custodian = receiver;
            _models = models;
        }
        private void RequireIndex(int index)
        {
            RequireLive();
            // The unsigned cast rejects negative indexes in the same comparison as the upper
            // bound.
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException("index");
        }
        private void RequireLive()
        {
            // A null _payment marks a disposed membership, and _disposing blocks use while cleanup
            // is running.
            if (_thread != Thread.CurrentThread.ManagedThreadId || _closed || _disposing ||
                _payment == null) throw new InvalidOperationException(
                "Source dependency owner is closed or foreign.");
            _capability.RequireExactSourceDependencies(this, _budget);
        }
        /// <summary>
        /// Calls from anyone other than the custodian are silently ignored. State is cleared before
        /// the payment is disposed; if that disposal throws, _payment and _custodian stay set, so a
        /// later call with the same custodian retries it.
        /// </summary>
        internal void DisposeOwned(object custodian)
        {
            if (!ReferenceEquals(custodian, _custodian)) return;
            if (_thread != Thread.CurrentThread.ManagedThreadId || _disposing)
                throw new InvalidOperationException(
                    "Source dependency cleanup is foreign or active.");
            if (_payment == null) return;
            _disposing = true;
            try
            {
                _closed = true; _rows = null; _source = null; _models = null;
                _capability = null; _budget = null; _count = 0;
                _payment.Dispose(); _payment = null; _custodian = null;
            }
            finally { _disposing = false; }
        }
        /// <summary>
        /// Both exceptions are kept as an AggregateException inner exception. In Capture, either
        /// the owner or the payment is set, never both, and Dispose retries whichever one is held.
        /// </summary>
        internal sealed class ConstructionFailure : Exception, IDisposable
        {
            private NativeSourceReadDependencyMembership _owner;
            private IDisposable _payment;
            private object _custodian;
            internal IDisposable CleanupOwner { get { return this; } }

            internal ConstructionFailure(Exception error, Exception cleanup,
                NativeSourceReadDependencyMembership owner, IDisposable payment, object custodian)
                : base("Source dependency construction cleanup retained.",
                    new AggregateException(error, cleanup))
            {
                _owner = owner; _payment = payment; _custodian = custodian;
            }

            public void Dispose()
            {
                if (_owner != null) { _owner.DisposeOwned(_custodian); _owner = null; }
                if (_payment != null) { _payment.Dispose(); _payment = null; }
                _custodian = null;
            }
        }
    }

    /// <summary>
    /// Immutable grouping of a chunk coordinate, voxel index, position, model row and flag; the
    /// constructor performs no validation.
    /// </summary>
    internal readonly struct NativeTreePlacementAddress
    {
        internal readonly ChunkCoord Coordinate;
        internal readonly int VoxelIndex;
        internal readonly Vector3d Position;
        internal readonly int ModelY;
        internal readonly bool Bottom;
        internal NativeTreePlacementAddress(ChunkCoord coordinate, int index,
            Vector3d position, int modelY, bool bottom)
        { Coordinate = coordinate; VoxelIndex = index; Position = position;
          ModelY = modelY; Bottom = bottom; }
    }
    /// <summary>
    /// Immutable stamp and flag pair, stored without validation.
    /// </summary>
    internal readonly struct NativeTreeResolveStamp
    { internal readonly int Stamp; internal readonly bool Clear;
      internal NativeTreeResolveStamp(int stamp, bool clear)
      { Stamp = stamp; Clear = clear; } }
}
