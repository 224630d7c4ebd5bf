/*
 * Captures the numeric inputs that a VoxelPlay terrain generator reads for 2D columns: step
 * settings, noise and moisture sample arrays, biomes, zones and the selected biome keys. It
 * fingerprints them with a streamed SHA-256 and can later prove they are unchanged before copying
 * them into frozen column snapshots. Every capture entry point goes through CaptureCore, which
 * reserves storage-budget tickets and records an ordered list of pinned references and the digest.
 * CaptureCore can also enroll the cave policy state and the environment's private height-map
 * cache, both read through reflection. RequireCurrent replays the same scan in validate mode and
 * re-checks enrolled cave and height state, and the copy and before-paint methods call it before
 * and after their work. Budget tickets, frozen snapshots and seed captures are owned disposables
 * released in Dispose or on failure, and each instance is bound to the thread that created it.
 */
namespace IxdeZa.Bootstrap {
using System; using System.Collections.Generic; using System.Diagnostics; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Threading;
using UnityEngine; using VoxelPlay; using IxdeZa.Core.Content; using IxdeZa.Integrations.VoxelPlay4;
/// <summary>
/// An instance moves from capture to repeated validation and copying. Once a before-paint call
/// reaches phase 3, every method guarded by CheckAlive refuses, leaving only detachment of the
/// result and disposal.
/// </summary>
internal sealed class NativeRootColumnInputs : IDisposable {
    /// <summary>
    /// _thread is fixed at construction. CheckAlive, Dispose and the nested result types compare it
    /// with the calling thread and throw when called from any other thread.
    /// </summary>
    private readonly int _thread=Thread.CurrentThread.ManagedThreadId; private VoxelPlayEnvironment _environment; private WorldDefinition _world;
    private TerrainDefaultGenerator _terrain; private VoxelPlay4WorldGenerationPreset _preset; private VoxelPlay4WorldContentRegistry _registry;
    /// <summary>
    /// _pins and _digest come from one Scan in capture mode. _keys holds the distinct selected
    /// biome keys in preset order, and _hex is the lowercase hex form of _digest that Digest
    /// returns.
    /// </summary>
    private FrozenContentRegistry _content; private NativeStorageBudget _budget; private SourcePin[] _pins; private ContentKey[] _keys; private byte[] _digest; private string _hex;
    /// <summary>
    /// _retained is the budget ticket for the estimated retained bytes. ScratchBytes is reserved
    /// again around each validation pass and released when that pass ends.
    /// </summary>
    private IDisposable _retained; private bool _closed,_disposing; private const long ScratchBytes=65536L; private bool _beforePaintBusy;
    /// <summary>
    /// _beforePaintPhase is 0 when idle, 1 while snapshots and encodings are prepared, 2 while
    /// operands are re-verified, 3 during the native paint call, 4 when completed, and 5 when
    /// painting was reached but the call then threw.
    /// </summary>
    private int _beforePaintPhase; private BeforePaintResult _beforePaintResult; private IDisposable _beforePaintPendingMetadata;
    private NativeRootSeedInputs _beforePaintSeed;
    private const BindingFlags Fields=BindingFlags.Instance|BindingFlags.Public;
    /// <summary>
    /// Live records liveness at capture time. A destroyed Unity object at the same position
    /// therefore fails validation even though the reference itself is unchanged.
    /// </summary>
    private readonly struct SourcePin { internal readonly object Reference; internal readonly bool Live; internal SourcePin(object value){Reference=value;Live=IsLive(value);} }
    /// <summary>
    /// Raised when cleanup after a failure also throws. Both exceptions are kept in an
    /// AggregateException, and CleanupOwner hands the partly released instance to the caller, who
    /// still owns its disposal.
    /// </summary>
    internal sealed class ConstructionFailure:Exception { internal NativeRootColumnInputs CleanupOwner{get;} internal ConstructionFailure(Exception original,Exception cleanup,NativeRootColumnInputs owner):base("Numeric source construction retains cleanup ownership.",new AggregateException(original,cleanup)){CleanupOwner=owner;} }
    /// <summary>
    /// Buffers encoded values in a 4096-byte block and feeds only full or flushed blocks to
    /// SHA-256, so many small writes cost one TransformBlock per block. An instance reused through
    /// Reset must be finished before the next pass.
    /// </summary>
    private sealed class StreamHash:IDisposable {
        private readonly System.Security.Cryptography.SHA256 _hash; private readonly byte[] _buffer; private int _used;
        /// <summary>
        /// prepared selects SHA256Managed explicitly, which matches the type check in
        /// PreparedValidation.Initialize; otherwise the platform default SHA256 is used.
        /// </summary>
        internal StreamHash(bool prepared=false){_hash=prepared?(System.Security.Cryptography.SHA256)new System.Security.Cryptography.SHA256Managed():System.Security.Cryptography.SHA256.Create();_buffer=new byte[4096];}
        internal void Reset(){_used=0;_hash.Initialize();}
        /// <summary>
        /// Writes four bytes, least significant first, flushing whenever the buffer fills in the
        /// middle of a value; for example, 0x01020304 is written as 04 03 02 01.
        /// </summary>
        internal void Int(int value){for(int i=0;i<4;i++){if(_used==_buffer.Length)Flush();_buffer[_used++]=unchecked((byte)(value>>(8*i)));}}
        /// <summary>
        /// Hashes the raw IEEE bits rather than the numeric value, so 0f and -0f produce different
        /// digests; NaN and infinities are refused outright.
        /// </summary>
        internal void Float(float value){if(float.IsNaN(value)||float.IsInfinity(value))throw new InvalidOperationException("Nonfinite native column input.");FloatBits bits;bits=default(FloatBits);bits.Value=value;Int(bits.Bits);}
        /// <summary>
        /// Length-prefixes the UTF-8 bytes so adjacent strings cannot run together; "ab" becomes
        /// Int(2) followed by two bytes. The 512-byte cap means the bytes always fit once the
        /// buffer has been flushed, since the block holds 4096.
        /// </summary>
        internal void Text(string value){int count=Encoding.UTF8.GetByteCount(value);if(count>512)throw new InvalidOperationException("Native field/key encoding cap exceeded.");Int(count);if(_buffer.Length-_used<count)Flush();_used+=Encoding.UTF8.GetBytes(value,0,value.Length,_buffer,_used);}
        private void Flush(){ if(_used>0)_hash.TransformBlock(_buffer,0,_used,_buffer,0); _used=0; }
        /// <summary>
        /// Flushes pending bytes, then finalizes with an empty tail block; the digest is read from
        /// the Hash property afterwards.
        /// </summary>
        internal byte[] Finish(){Flush();_hash.TransformFinalBlock(_buffer,0,0);return _hash.Hash;}
        public void Dispose(){_hash.Dispose();}
    }
    /// <summary>
    /// Work meter for height-cache inspection and copying. Each Tick adds units and enforces both a
    /// cap of one hundred million units and a Stopwatch deadline held in End. Copies of this struct
    /// count independently, except while the owner is constructing, when every copy adds into the
    /// owner's shared _heightConstructionWork total.
    /// </summary>
    private struct HeightWork {
        internal long Used,End; internal NativeRootColumnInputs Owner;
        internal void Tick(long count=1L){
            // Checked addition throws OverflowException instead of wrapping. While constructing,
            // the running total starts from the shared counter, so a fresh HeightWork created
            // partway through construction continues the same budget.
            Used=checked((Owner._heightConstructing?Owner._heightConstructionWork:Used)+count);
            if(Owner._heightConstructing)Owner._heightConstructionWork=Used;
            // A negative count is rejected only after it has been added, and while constructing
            // the cap applies to the shared total.
            if(count<0L||Used>100000000L)RejectHeight();
            // End is compared with raw Stopwatch timestamps, so it must be expressed in Stopwatch
            // ticks, as BeginHeightCapture computes it.
            if(Stopwatch.GetTimestamp()>=End)throw new TimeoutException("Original height-cache observation allowance expired.");
        }
    }

    /// <summary>
    /// Runs a native paint of a detached chunk after freezing everything it depends on: a
    /// parent-height column snapshot, the seed context and an encoding of the chunk's voxels. The
    /// voxels are re-encoded and compared byte for byte just before painting, and chunk identity is
    /// checked again afterwards. The outcome is held in a BeforePaintResult that
    /// DetachCompletedBeforePaintResult hands over.
    /// </summary>
    internal void CaptureAndPaintInitializedBeforeChunk(VoxelPlay.VoxelChunk chunk, VoxelPlay4ChunkCodec codec,
        bool diagnostic, bool tint, float width, int? cursor,
        IReadOnlyDictionary<BiomeDefinition, ContentKey> keys,
        VoxelFrozenNativeBiomeContext nativeContext) {
        // Requires height enrollment with an original deadline and no leftover state from an
        // earlier call, because each call leaves its result owned by this instance.
        CheckAlive(); if(_beforePaintBusy||_beforePaintResult!=null||_beforePaintPendingMetadata!=null||_beforePaintSeed!=null||!_heightEnrolled||_heightOriginalDeadline==null||codec==null)throw new InvalidOperationException("Before-paint source is unavailable or retains a previous operation.");
        // Requires a 64-bit process and a marshaled control layout no larger than 432 bytes, since
        // 80 is added before the comparison with 512.
        if(IntPtr.Size!=8||Marshal.SizeOf<BeforePaintControlLayout>()+80>512)throw new InvalidOperationException("Before-paint control graph exceeds its qualified storage model.");
        // The cast to the layered generator happens only after RequireBeforePaintChunk has
        // confirmed the generator type.
        RequireCurrent();RequireBeforePaintChunk(chunk,Time.frameCount);VoxelPlay4LayeredTerrainGenerator layered=(VoxelPlay4LayeredTerrainGenerator)_terrain;
        codec.RequireInitializedPaintSourceBindings(_environment,_content);
        // Identity and flag values are taken before any work. They are compared after the snapshot
        // copy, before painting and after painting, to detect changes made by code that runs in
        // between.
        int beforeFrame=Time.frameCount;Voxel[] beforeCells=chunk.voxels;Vector3d beforePosition=chunk.position;bool beforeSmooth=chunk.hasSmoothCandidate;bool beforeAbove=chunk.isAboveSurface;
        // Busy is set before the first reservation so that nested CheckAlive calls tolerate the
        // result, seed and pending fields this method fills in.
        _beforePaintBusy=true;_beforePaintPhase=1;
        try{
            // The metadata ticket is first held in _beforePaintPendingMetadata, so a throw before
            // the result object exists still leaves it for ClearBeforePaintOwnedStorage. Once the
            // result takes ownership, the pending field is cleared.
            _beforePaintPendingMetadata=_budget.ReserveAuthorityProof(1024L);
            _beforePaintResult=new BeforePaintResult(_budget,_beforePaintPendingMetadata,beforePosition,beforeSmooth,beforeAbove);
            // The world seed is reinterpreted as uint without overflow checks, so a negative seed
            // maps to a large unsigned value.
            _beforePaintPendingMetadata=null;_beforePaintSeed=NativeRootSeedInputs.Capture(_environment,unchecked((uint)_world.seed),_budget);
            if(_beforePaintSeed.ContextHash!=nativeContext.SeedContextHash)throw new InvalidOperationException("Before-paint seed differs from the copied source context.");
            // The size is computed and reserved before copying, because the copy core rejects any
            // paidBytes that differs from the current retained-byte figure.
            long snapshotPayload=InitializedFullColumnWithParentHeightCacheRetainedBytes();
            _beforePaintResult.SnapshotTicket=_budget.ReserveAuthorityProof(snapshotPayload);
            // Calls the core directly, because the public copy methods refuse while
            // _beforePaintBusy is set. Because out writes straight into the result field, a
            // snapshot created before a later failure stays there for BeforePaintResult.Dispose to
            // close.
            CopyInitializedFullColumnWithParentHeightCacheCore(tint,width,cursor,keys,nativeContext,snapshotPayload,out _beforePaintResult.SnapshotValue,false);
            RequireBeforePaintChunk(chunk,beforeFrame);
            if(!ReferenceEquals(beforeCells,chunk.voxels)||!BeforePositionEqual(beforePosition,chunk.position)||chunk.hasSmoothCandidate!=beforeSmooth||chunk.isAboveSurface!=beforeAbove)throw new InvalidOperationException("Before-paint operands changed during source copy.");
            codec.RequireInitializedPaintSourceBindings(_environment,_content);
            // This first encoding of the voxels is kept as the before bytes that are later
            // installed into the child; its budget allocation comes back through BeforeTicket.
            _beforePaintResult._beforeBytes=codec.EncodeOwnedFence(chunk.voxels,null!,null!,_budget,out _beforePaintResult.BeforeTicket);
            // The phase 2 meter ends at whichever is earlier, _heightEnd or the value from the
            // original deadline's CaptureSharedExpiry, so re-verification cannot outlast either.
            _beforePaintPhase=2; var work=new HeightWork{Owner=this,End=Math.Min(_heightEnd,_heightOriginalDeadline.CaptureSharedExpiry(Stopwatch.GetTimestamp,Stopwatch.Frequency))};
            // Full revalidation of the column source runs while scratch bytes are reserved for its
            // duration.
            work.Tick(); using(_budget.ReserveAuthorityProof(ScratchBytes))RequireCurrentCore(null);
            _beforePaintSeed.RequireCurrent();_beforePaintResult.SnapshotValue.RequireInitializedBeforePaintHistory(_terrain,_environment);
            RequireBeforePaintChunk(chunk,beforeFrame);codec.RequireInitializedPaintSourceBindings(_environment,_content);
            // Second encoding, taken immediately before painting. It must match the first byte for
            // byte, which catches edits to voxel contents that reference checks cannot see.
            _beforePaintResult.CompareBytes=codec.EncodeOwnedFence(chunk.voxels,null!,null!,_budget,out _beforePaintResult.CompareTicket);
            if(!BeforeBytesEqual(_beforePaintResult._beforeBytes,_beforePaintResult.CompareBytes)||!ReferenceEquals(beforeCells,chunk.voxels)||!BeforePositionEqual(beforePosition,chunk.position)||chunk.hasSmoothCandidate!=beforeSmooth||chunk.isAboveSurface!=beforeAbove)throw new InvalidOperationException("Before-paint cells or operands changed before invocation.");
            // The comparison copy is released as soon as it has been used, leaving only the first
            // encoding in the result.
            _beforePaintResult.ClearComparison();RequireBeforePaintChunk(chunk,beforeFrame);work.Tick();
            // Phase 3 is entered before the call. From here on a failure no longer clears storage:
            // the instance stays consumed and only Dispose releases it.
            _beforePaintPhase=3;bool painted=diagnostic?layered.PaintNativeChunkForDiagnostics(chunk):((VoxelPlayTerrainGenerator)layered).PaintChunk(chunk);
            // After painting, only the voxel array reference and the position must be unchanged;
            // the smooth and above-surface flags may change and are recorded by Complete.
            work.Tick();RequireBeforePaintChunk(chunk,beforeFrame);if(!ReferenceEquals(beforeCells,chunk.voxels)||!BeforePositionEqual(beforePosition,chunk.position))throw new InvalidOperationException("Before-paint source identity changed during native execution.");
            // The seed capture is released before Complete, so DetachCompletedBeforePaintResult,
            // which requires a null seed, can succeed.
            _beforePaintSeed.Dispose();_beforePaintSeed=null;work.Tick();_beforePaintResult.Complete(painted,chunk.hasSmoothCandidate,chunk.isAboveSurface);_beforePaintPhase=4;
        } catch {
            // A failure before painting undoes everything and returns to phase 0, so the source
            // can be used again. A failure after painting marks phase 5, which CheckAlive treats
            // as consumed.
            if(_beforePaintPhase>=3)
                _beforePaintPhase=5;
            else {
                ClearBeforePaintOwnedStorage();
                _beforePaintPhase=0;
            }
            throw;
        } finally {
            // Cleared on every exit so that Dispose, which refuses while busy, can run afterwards.
            _beforePaintBusy=false;
        }
    }
    /// <summary>
    /// Transfers ownership of the completed result to the caller exactly once. The phase stays 4,
    /// so the source itself accepts nothing further except Dispose.
    /// </summary>
    internal BeforePaintResult DetachCompletedBeforePaintResult() {
        if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Before-paint result belongs to its capture thread.");
        if(_closed||_disposing||_beforePaintBusy||_beforePaintPhase!=4||_beforePaintResult==null||_beforePaintSeed!=null||_beforePaintPendingMetadata!=null)
            throw new InvalidOperationException("No completed before-paint result is available for transfer.");
        BeforePaintResult result=_beforePaintResult;_beforePaintResult=null;return result;
    }
    /// <summary>
    /// Admits only a chunk painted synchronously, in the same frame, by this instance's own layered
    /// generator. Multi-threaded generation, trees, vegetation, ores and detail generators must be
    /// off, and the environment component disabled. The chunk must be owned by the world and hold
    /// exactly 4096 voxels with no property or micro-voxel arrays. It must also be unpopulated,
    /// unmodified, not a cloud, at a finite position, and not the chunk the environment returns for
    /// that position.
    /// </summary>
    private void RequireBeforePaintChunk(VoxelChunk chunk,int frame) {
        VoxelPlay4LayeredTerrainGenerator layered=null;
        bool accepted = Time.frameCount==frame && _environment!=null && _world!=null && ReferenceEquals(_environment.world,_world) && ReferenceEquals(_world.terrainGenerator,_terrain);
        if(accepted){
            layered=_terrain as VoxelPlay4LayeredTerrainGenerator;
            accepted = (object)layered!=null && ((VoxelPlayTerrainGenerator)_terrain).isInitialized && _environment.initialized && ReferenceEquals(VoxelPlayEnvironment.instance,_environment) && !((Behaviour)_environment).enabled && !_environment.multiThreadGeneration && !_environment.enableTrees && !_environment.enableVegetation && !_environment.enableOres && !_environment.enableDetailGenerators && VoxelPlay4RuntimeWorldOwnership.Owns(_world,_world) && VoxelPlay4RuntimeWorldOwnership.Owns(_world,_terrain) && VoxelPlay4RuntimeWorldOwnership.Owns(_world,_environment) && chunk!=null && VoxelPlay4RuntimeWorldOwnership.Owns(_world,chunk) && chunk.voxels!=null && chunk.voxels.Length==4096 && chunk.voxelsProperties==null && chunk.microVoxels==null && !chunk.isPopulated && !chunk.modified && !chunk.isCloud && BeforePositionFinite(chunk.position) && !ReferenceEquals(_environment.GetChunk(chunk.position,false),chunk);
        }
        if(!accepted)throw new InvalidOperationException("Before-paint source requires the exact owned detached synchronous flat lane.");
        // Generator-specific checks run only after all the shared conditions have passed.
        layered.RequirePlainBeforePaintSource();
    }
    private static bool BeforePositionFinite(Vector3d p){return !double.IsNaN(p.x)&&!double.IsInfinity(p.x)&&!double.IsNaN(p.y)&&!double.IsInfinity(p.y)&&!double.IsNaN(p.z)&&!double.IsInfinity(p.z);}
    /// <summary>
    /// double.Equals treats NaN as equal to NaN and 0.0 as equal to -0.0; positions are already
    /// required to be finite by RequireBeforePaintChunk.
    /// </summary>
    private static bool BeforePositionEqual(Vector3d a,Vector3d b){return a.x.Equals(b.x)&&a.y.Equals(b.y)&&a.z.Equals(b.z);}
    /// <summary>
    /// A null on either side counts as unequal, so a missing encoding fails the comparison.
    /// </summary>
    private static bool BeforeBytesEqual(byte[] a,byte[] b){if(a==null||b==null||a.Length!=b.Length)return false;for(int i=0;i<a.Length;i+= 1)if(a[i]!=b[i])return false;return true;}
    /// <summary>
    /// Releases the result, the seed and the pending metadata in that order, and nulls each field
    /// so a repeated call does nothing.
    /// </summary>
    private void ClearBeforePaintOwnedStorage(){
        if(_beforePaintResult!=null){_beforePaintResult.Dispose();_beforePaintResult=null;}
        if(_beforePaintSeed!=null){_beforePaintSeed.Dispose();_beforePaintSeed=null;}
        if(_beforePaintPendingMetadata!=null){_beforePaintPendingMetadata.Dispose();_beforePaintPendingMetadata=null;}
    }
    /// <summary>
    /// Requires cave enrollment. The hash returned is the one computed by CaptureCaves, not
    /// recomputed on read.
    /// </summary>
    internal string CavesInputsHash{get{CheckAlive();if(!_cavesEnrolled)RejectCaves();return _cavesHash;}}
    internal void RequireCavesCurrent(){CheckAlive();if(!_cavesEnrolled)RejectCaves();RequireCurrent();}
    /// <summary>
    /// Re-inspects the cave policy state and compares by reference every captured object, along
    /// with the counters and version stamps of the mask dictionary and origin queue. Any add,
    /// remove or reorder is therefore rejected even if the contents look alike.
    /// </summary>
    private void RequireCavesCurrentCore(){CavesShape observed=InspectCaves(_environment,_terrain,_preset);
        if(!ReferenceEquals(observed.Policy,_cavesShape.Policy)||!ReferenceEquals(observed.Profile,_cavesShape.Profile)||!ReferenceEquals(observed.Candidates,_cavesShape.Candidates)||!ReferenceEquals(observed.Masks,_cavesShape.Masks)||!ReferenceEquals(observed.Order,_cavesShape.Order)||!ReferenceEquals(observed.QueueArray,_cavesShape.QueueArray)||!ReferenceEquals(observed.Buckets,_cavesShape.Buckets)||!ReferenceEquals(observed.Entries,_cavesShape.Entries)||!ReferenceEquals(observed.BoundWorld,_cavesShape.BoundWorld)||observed.Count!=_cavesShape.Count||observed.Unique!=_cavesShape.Unique||observed.Head!=_cavesShape.Head||observed.Tail!=_cavesShape.Tail||observed.QueueVersion!=_cavesShape.QueueVersion||observed.DictionaryVersion!=_cavesShape.DictionaryVersion||observed.DictionaryCount!=_cavesShape.DictionaryCount||observed.FreeCount!=_cavesShape.FreeCount||observed.FreeList!=_cavesShape.FreeList||observed.Seed!=_cavesShape.Seed||observed.Water!=_cavesShape.Water)RejectCaves();
        // Checks each position: the ring buffer must still hold the same origin at each index and
        // map it to the very same mask array.
        for(int i=0;i<observed.Count;i+= 1)if(CaveOrigin(observed,i)!=_cavesPins[i].Origin||!ReferenceEquals(CaveMask(observed,i),_cavesPins[i].Mask))RejectCaves();
        // The rehash covers profile values and mask bits, which catches in-place edits to mask
        // arrays that the reference checks miss.
        if(HashCaves(observed)!=_cavesHash)RejectCaves();
    }
    /// <summary>
    /// The retained size is the base column size plus the cave image size fixed at capture.
    /// </summary>
    internal long InitializedFullColumnWithCavesRetainedBytes(){RequireCavesCurrent();return checked(VoxelFrozenColumnInputs.InitializedFullColumnRetainedBytes(_terrain,_world)+_cavesRetainedBytes);}
    internal void CopyInitializedFullColumnWithCaves(bool tint,float width,int? cursor,IReadOnlyDictionary<BiomeDefinition,ContentKey> keys,VoxelFrozenNativeBiomeContext nativeContext,long paidBytes,out VoxelFrozenColumnInputs snapshot){snapshot=null;
        // paidBytes must equal the current figure. Computing that figure also revalidates the
        // whole source before the copy begins.
        if(paidBytes!=InitializedFullColumnWithCavesRetainedBytes())RejectCaves();
        snapshot=VoxelFrozenColumnInputs.CaptureInitializedFullColumn(_terrain,_world,tint,width,cursor,keys,_hex,nativeContext);
        // Revalidates after attaching, so a change during the copy is reported even though the
        // snapshot already exists.
        AttachOwnedCavesImage(snapshot);RequireCavesCurrent();}
    private void AttachOwnedCavesImage(VoxelFrozenColumnInputs snapshot){
        // Mask descriptors carry an origin and an alias id. The alias resolver returns the first
        // pinned array for that alias, so shared masks are stored once.
        snapshot.CaptureOwnedCavesImage(CavesValues(_cavesShape),_cavesShape.Count,_cavesShape.Unique,i=>new VoxelFrozenCavesMask(_cavesPins[i].Origin,_cavesPins[i].AliasId),CavesMaskAlias,_cavesHash);}
    /// <summary>
    /// Pin and alias arrays are cleared before release so they no longer reference the masks.
    /// </summary>
    private void ClearCavesSource(){if(_cavesPins!=null){Array.Clear(_cavesPins,0,_cavesPins.Length);_cavesPins=null;}if(_cavesAliasFirst!=null){Array.Clear(_cavesAliasFirst,0,_cavesAliasFirst.Length);_cavesAliasFirst=null;}_cavesShape=default(CavesShape);_cavesHash=null;_cavesRetainedBytes=0L;}
    /// <summary>
    /// Holds reflection handles into HeightMapCache, its nested Entry class and the
    /// Dictionary&lt;long, Entry&gt; internals. Each handle is checked for exact field type and
    /// each type for exact field count, so a layout change is rejected instead of misread.
    /// </summary>
    private sealed class HeightMetadata {
        internal Type Entry,MapType; internal MethodInfo SizeOf; internal FieldInfo Cache,Columns,Head,Tail,Max,Evictions,EntryKey,Heights,Ready,Filling,Prev,Next,Entries,Buckets,Count,FreeCount,FreeList,Version,Hash,Chain,Key,Value,Comparer,RegistryBiomes,RegistryEntries,Declarations;
        private static FieldInfo Field(Type type,string name,Type expected){ FieldInfo i=type.GetField(name,HeightFields); if(i==null||expected!=null&&i.FieldType!=expected)RejectHeight(); return i; }
        private static void FieldCount(Type type,int expected){ if(type.GetFields(HeightFields).Length!=expected)RejectHeight(); }
        internal void Initialize(){
            // Stops unless running on one exact Unity editor build under 64-bit Mono, with the
            // expected base types and a ushort-backed ContentKind.
            if(Application.unityVersion!="6000.6.4f1"||IntPtr.Size!=8||Type.GetType("Mono.Runtime")==null||typeof(HeightMapCache).BaseType!=typeof(object)||typeof(Array).BaseType!=typeof(object)||typeof(ValueType).BaseType!=typeof(object)||typeof(ContentKey).BaseType!=typeof(ValueType)||Enum.GetUnderlyingType(typeof(ContentKind))!=typeof(ushort))throw new NotSupportedException("Height-cache SOURCE requires qualified Unity6000.6.4f1 Mono.");
            Entry=typeof(HeightMapCache).GetNestedType("Entry",BindingFlags.NonPublic); if(Entry==null||Entry.BaseType!=typeof(object)||!Entry.IsClass)RejectHeight();
            // Builds the closed Dictionary type over the nested Entry type, which is non-public
            // and so cannot be named here in source.
            MapType=typeof(Dictionary<long,object>).GetGenericTypeDefinition().MakeGenericType(typeof(long),Entry); if(MapType.BaseType!=typeof(object))RejectHeight();
            Cache=Field(typeof(VoxelPlayEnvironment),"heightMapCache",typeof(HeightMapCache)); Columns=Field(typeof(HeightMapCache),"columns",MapType); Head=Field(typeof(HeightMapCache),"head",Entry); Tail=Field(typeof(HeightMapCache),"tail",Entry); Max=Field(typeof(HeightMapCache),"maxColumns",typeof(int)); Evictions=Field(typeof(HeightMapCache),"evictions",typeof(long)); FieldCount(typeof(HeightMapCache),5);
            EntryKey=Field(Entry,"key",typeof(long)); Heights=Field(Entry,"heights",typeof(HeightMapInfo[])); Ready=Field(Entry,"ready",typeof(bool)); Filling=Field(Entry,"filling",typeof(bool)); Prev=Field(Entry,"prev",Entry); Next=Field(Entry,"next",Entry); FieldCount(Entry,6);
            // The dictionary's private entry array must be one-dimensional, with an element type
            // that is the nested Dictionary<,> entry struct holding exactly hashCode, next, key
            // and value.
            Entries=Field(MapType,"_entries",null); if(!Entries.FieldType.IsArray||Entries.FieldType.GetArrayRank()!=1)RejectHeight(); Type node=Entries.FieldType.GetElementType(); if(!node.IsValueType||node.DeclaringType!=typeof(Dictionary<,>))RejectHeight(); Hash=Field(node,"hashCode",typeof(int)); Chain=Field(node,"next",typeof(int)); Key=Field(node,"key",typeof(long)); Value=Field(node,"value",Entry); FieldCount(node,4);
            Buckets=Field(MapType,"_buckets",typeof(int[])); Count=Field(MapType,"_count",typeof(int)); FreeCount=Field(MapType,"_freeCount",typeof(int)); FreeList=Field(MapType,"_freeList",typeof(int)); Version=Field(MapType,"_version",typeof(int)); Comparer=Field(MapType,"_comparer",typeof(IEqualityComparer<long>));
            RegistryBiomes=Field(typeof(VoxelPlay4WorldContentRegistry),"_biomes",typeof(Dictionary<ContentKey,Lazy<BiomeDefinition>>)); RegistryEntries=Field(typeof(Dictionary<ContentKey,Lazy<BiomeDefinition>>),"_entries",null); if(!RegistryEntries.FieldType.IsArray||RegistryEntries.FieldType.GetArrayRank()!=1)RejectHeight(); Declarations=Field(typeof(FrozenContentRegistry),"_declarations",typeof(ContentDeclaration[]));
            Field(typeof(HeightMapInfo),"height",typeof(float));Field(typeof(HeightMapInfo),"moisture",typeof(float));Field(typeof(HeightMapInfo),"biomeMixingWeight",typeof(float));Field(typeof(HeightMapInfo),"biome",typeof(BiomeDefinition));Field(typeof(HeightMapInfo),"biomeSecondary",typeof(BiomeDefinition));FieldCount(typeof(HeightMapInfo),5);
            // UnsafeUtility.SizeOf is looked up by name in the UnityEngine assembly; if it is
            // absent, or is not a generic method definition, the height source is rejected.
            Type unsafeType=typeof(UnityEngine.Object).Assembly.GetType("Unity.Collections.LowLevel.Unsafe.UnsafeUtility");SizeOf=unsafeType==null?null:unsafeType.GetMethod("SizeOf",BindingFlags.Static|BindingFlags.Public,null,Type.EmptyTypes,null);
            if(SizeOf==null||!SizeOf.IsGenericMethodDefinition)RejectHeight();
            // Bounds the unmanaged size of each internal struct. HeightCell and ContentKey must
            // match their figure exactly; every other struct must stay within its ceiling.
            Stride<HeightSlot>(24);Stride<HeightNode>(56);Stride<HeightArray>(16);Stride<HeightCell>(20,true);Stride<HeightBiome>(40);Stride<HeightBinding>(48);Stride<HeightRole>(16);Stride<HeightMapInfo>(40);Stride<ContentKey>(8,true);Stride<HeightOwnerPayload>(512);Stride<HeightMetadataPayload>(512-2*IntPtr.Size);
            if((int)SizeOf.MakeGenericMethod(node).Invoke(null,null)>24)RejectHeight();
        }
        /// <summary>
        /// Rejects any size that is zero or negative, and, when exact is set, any size other than
        /// the ceiling; for example, Stride&lt;HeightCell&gt;(20,true) accepts only 20.
        /// </summary>
        private void Stride<T>(int ceiling,bool exact=false)where T:struct{int n=(int)SizeOf.MakeGenericMethod(typeof(T)).Invoke(null,null);if(n<=0||(exact?n!=ceiling:n>ceiling))RejectHeight();}
    }
    private static void RejectHeight() { throw new InvalidOperationException("Parent height-cache SOURCE is unsupported or changed."); }
    /// <summary>
    /// D is the dictionary capacity (entry array length) and N the number of resident entries (Used
    /// minus Free). A counts distinct height arrays, C the cells at 256 per array, B distinct biome
    /// aliases, R distinct selected keys, and O the world biome roles plus one for the default
    /// biome.
    /// </summary>
    private struct HeightShape { internal object Cache,Map,Head,Tail,Comparer; internal Array Entries; internal int[] Buckets; internal BiomeDefinition[] Roles; internal Dictionary<ContentKey,Lazy<BiomeDefinition>> Registrations; internal ContentDeclaration[] Declarations; internal int D,N,A,C,B,R,O,Used,Free,FreeList,Version,Max; internal long Evictions; }
    /// <summary>
    /// A Hash below zero marks a free slot.
    /// </summary>
    private struct HeightSlot { internal long Key; internal object Value; internal int Hash,Next; }
    /// <summary>
    /// Prev and Next are the native linked-list neighbours, Slot is the entry's dictionary index,
    /// and ArrayId is its index in _heightArrays.
    /// </summary>
    private struct HeightNode { internal object Native,Prev,Next; internal HeightMapInfo[] Array; internal long Key; internal int Slot,ArrayId; internal bool Ready,Filling; }
    private struct HeightArray { internal HeightMapInfo[] Native; internal int Offset,Length; }
    /// <summary>
    /// Height, moisture and mix weight are stored as raw float bits; Primary and Secondary are
    /// biome alias ids, or -1 when there is no biome.
    /// </summary>
    private struct HeightCell { internal int Height,Moisture,Mix,Primary,Secondary; }
    private struct HeightBiome { internal BiomeDefinition Native; internal UnityEngine.Object Source; internal Type RuntimeType; internal ContentKey Key; internal int BindingId; internal bool Alive,SourceAlive; }
    private struct HeightBinding { internal ContentKey Key; internal Lazy<BiomeDefinition> Lazy; internal BiomeDefinition Loaded,Source; internal ContentDeclaration Declaration; internal bool Created,LoadedAlive,SourceAlive; }
    /// <summary>
    /// Alias is the biome alias id or -1; Flags is 1 only for the trailing default-biome role.
    /// </summary>
    private struct HeightRole { internal BiomeDefinition Native; internal int Alias,Flags; }
    /// <summary>
    /// Mirrors the fields of HeightMetadata as a struct whose unmanaged size Initialize bounds.
    /// </summary>
    private struct HeightMetadataPayload {
        internal Type Entry,MapType; internal MethodInfo SizeOf;
        internal FieldInfo Cache,Columns,Head,Tail,Max,Evictions,EntryKey,Heights,Ready,Filling,Prev,Next,Entries,Buckets,Count,FreeCount,FreeList,Version,Hash,Chain,Key,Value,Comparer,RegistryBiomes,RegistryEntries,Declarations;
    }
    /// <summary>
    /// Carries whichever disposable object failed to dispose, so the caller can still release it.
    /// </summary>
    internal sealed class PreparedConstructionFailure:InvalidOperationException { internal readonly IDisposable CleanupOwner; internal PreparedConstructionFailure(Exception error,IDisposable cleanup):base("Prepared COLUMN construction cleanup remains owned.",error){CleanupOwner=cleanup;} }
    /// <summary>
    /// Reusable current-state check for sources without height or cave enrollment. It keeps its own
    /// SHA256Managed stream and the budget ticket reserved for it, and validates through the
    /// owner's core without creating a new hash on each call.
    /// </summary>
    internal sealed class PreparedValidation:IDisposable {
        private NativeRootColumnInputs _source; private StreamHash _hash; private IDisposable _ticket; private bool _closed,_busy; private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        internal PreparedValidation(NativeRootColumnInputs source,IDisposable ticket){_source=source;_ticket=ticket;}
        internal void Initialize(){
            // Requires the Linux editor on one Unity build, a 64-bit process, a specific core
            // library module id and the expected SHA type hierarchy. The first validation runs
            // immediately, so a source that is already stale fails construction.
            if(Application.unityVersion!="6000.6.4f1"||Application.platform!=RuntimePlatform.LinuxEditor||IntPtr.Size!=8||typeof(object).Assembly.ManifestModule.ModuleVersionId!=new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb")||typeof(SHA256Managed).BaseType!=typeof(SHA256)||typeof(SHA256).BaseType!=typeof(HashAlgorithm))throw new NotSupportedException("Prepared COLUMN hash runtime is not qualified.");
            _hash=new StreamHash(true);RequireCurrent();
        }
        /// <summary>
        /// _busy refuses reentry. A source carrying height or cave enrollment is rejected, and the
        /// reusable hash is passed to the core, which resets it before scanning.
        /// </summary>
        internal void RequireCurrent(){RequireThread();if(_closed)throw new ObjectDisposedException("PreparedValidation");if(_busy)throw new InvalidOperationException("Prepared COLUMN validation is busy.");_busy=true;try{if(_source._heightEnrolled||_source._cavesEnrolled)throw new InvalidOperationException("Prepared COLUMN profile changed to height/cave enrollment.");_source.RequireCurrentCore(_hash);}finally{_busy=false;}}
        private void RequireThread(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Prepared COLUMN belongs to its owner thread.");}
        /// <summary>
        /// Closing drops the source reference and releases the hash and the ticket; any later
        /// RequireCurrent throws ObjectDisposedException.
        /// </summary>
        public void Dispose(){RequireThread();if(_busy)throw new InvalidOperationException("Prepared COLUMN validation is busy.");_closed=true;_source=null;if(_hash!=null){_hash.Dispose();_hash=null;}if(_ticket!=null){_ticket.Dispose();_ticket=null;}}
    }
    /// <summary>
    /// Holds the policy, profile and candidate objects, the mask dictionary and origin queue with
    /// their private arrays, counters and version stamps, and the seed, bound world, water level
    /// and identity.
    /// </summary>
    private struct CavesShape {
        internal IxdeZa.Integrations.VoxelPlay4.VoxelPlay4CavePolicy Policy;
        internal IxdeZa.Integrations.VoxelPlay4.VoxelPlay4CaveProfile Profile;
        internal IxdeZa.Integrations.VoxelPlay4.VoxelPlay4CaveCandidates Candidates;
        internal Dictionary<Vector3Int,bool[]> Masks;
        internal Queue<Vector3Int> Order;
        internal Vector3Int[] QueueArray;
        internal Array Buckets,Entries;
        internal int Count,Unique,Head,Tail,QueueVersion,DictionaryVersion,DictionaryCount,FreeCount,FreeList;
        internal int? Seed;
        internal WorldDefinition BoundWorld;
        internal int Water;
        internal uint Identity;
    }
    /// <summary>
    /// AliasId numbers distinct mask arrays in order of first appearance; entries that share one
    /// array share an id.
    /// </summary>
    private struct CavesSourcePin { internal Vector3Int Origin; internal int AliasId; internal bool[] Mask; }
    private bool _heightEnrolled,_heightBusy;
    /// <summary>
    /// A growable list of the distinct biome references met while sizing the height source, with
    /// each array backed by its own budget ticket.
    /// </summary>
    private BiomeDefinition[] _heightAliasCurrent,_heightAliasReplacement;
    private IDisposable _heightAliasCurrentTicket,_heightAliasReplacementTicket;
    private bool _cavesEnrolled;
    private long _heightEnd; private HeightShape _heightShape; private HeightMetadata _heightMetadata;
    private HeightSlot[] _heightSlots; private int[] _heightBuckets; private HeightNode[] _heightNodes; private HeightArray[] _heightArrays;
    private HeightCell[] _heightCells; private HeightBiome[] _heightBiomes; private HeightBinding[] _heightBindings; private HeightRole[] _heightRoles;
    private int _heightBiomeCount;
    /// <summary>
    /// _heightConstructionWork is the shared work total used while _heightConstructing is set.
    /// _heightOriginalDeadline is the caller's deadline, kept for later copy and before-paint
    /// checks.
    /// </summary>
    private int _heightAliasCount; private long _heightConstructionWork;private bool _heightConstructing;private NativeDeadline _heightOriginalDeadline;
    private const BindingFlags HeightFields=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
    /// <summary>
    /// Seed capture held only while a parent-height copy is running; while it is set, the
    /// retained-byte query, and therefore a second copy, is refused.
    /// </summary>
    private NativeRootSeedInputs _heightCopySeed;
    private CavesShape _cavesShape; private CavesSourcePin[] _cavesPins; private int[] _cavesAliasFirst; private string _cavesHash;private long _cavesRetainedBytes;
    /// <summary>
    /// Scratch reservation owned by the instance during enrolled construction and released once
    /// capture completes.
    /// </summary>
    private IDisposable _constructionScratch;
    private static void RejectCaves(){throw new InvalidOperationException("Effective Caves source is unavailable or changed.");}
    /// <summary>
    /// Resolves a private instance field and requires its exact type.
    /// </summary>
    private static FieldInfo CaveField(Type owner,string name,Type expected){FieldInfo f=owner.GetField(name,BindingFlags.Instance|BindingFlags.NonPublic);if(f==null||f.FieldType!=expected)RejectCaves();return f;}
    /// <summary>
    /// Reflection handles into the cave policy, its candidates, and the Queue&lt;Vector3Int&gt; and
    /// Dictionary&lt;Vector3Int,bool[]&gt; internals. They are static readonly and resolved on
    /// first use, so a mismatch thrown during that initialization surfaces as
    /// TypeInitializationException.
    /// </summary>
    private static class CaveMetadata {
        private static FieldInfo DictionaryEntries(){
            FieldInfo f=typeof(Dictionary<Vector3Int,bool[]>).GetField("_entries",BindingFlags.Instance|BindingFlags.NonPublic);
            if(f==null||!f.FieldType.IsArray||f.FieldType.GetArrayRank()!=1)RejectCaves();
            Type e=f.FieldType.GetElementType();
            // The entry struct must be the nested Dictionary<,> Entry, with exactly the fields
            // hashCode, next, key and value of the expected types.
            if(!e.IsValueType||e.Name!="Entry"||e.DeclaringType!=typeof(Dictionary<,>)||e.GetFields(HeightFields).Length!=4||e.GetField("hashCode")?.FieldType!=typeof(int)||e.GetField("next")?.FieldType!=typeof(int)||e.GetField("key")?.FieldType!=typeof(Vector3Int)||e.GetField("value")?.FieldType!=typeof(bool[]))
                RejectCaves();
            return f;
        }
        internal static readonly FieldInfo Candidates=CaveField(typeof(VoxelPlay4CavePolicy),"_candidates",typeof(VoxelPlay4CaveCandidates));
        internal static readonly FieldInfo Masks=CaveField(typeof(VoxelPlay4CavePolicy),"_masks",typeof(Dictionary<Vector3Int,bool[]>));
        internal static readonly FieldInfo Order=CaveField(typeof(VoxelPlay4CavePolicy),"_order",typeof(Queue<Vector3Int>));
        internal static readonly FieldInfo Seed=CaveField(typeof(VoxelPlay4CavePolicy),"_seed",typeof(int?));
        internal static readonly FieldInfo World=CaveField(typeof(VoxelPlay4CavePolicy),"_world",typeof(WorldDefinition));
        internal static readonly FieldInfo Water=CaveField(typeof(VoxelPlay4CavePolicy),"_waterLevel",typeof(int));
        internal static readonly FieldInfo CandidateProfile=CaveField(typeof(VoxelPlay4CaveCandidates),"_profile",typeof(VoxelPlay4CaveProfile));
        internal static readonly FieldInfo CandidateIdentity=CaveField(typeof(VoxelPlay4CaveCandidates),"_identity",typeof(uint));
        internal static readonly FieldInfo QueueArray=CaveField(typeof(Queue<Vector3Int>),"_array",typeof(Vector3Int[]));
        internal static readonly FieldInfo Head=CaveField(typeof(Queue<Vector3Int>),"_head",typeof(int));
        internal static readonly FieldInfo Tail=CaveField(typeof(Queue<Vector3Int>),"_tail",typeof(int));
        internal static readonly FieldInfo Size=CaveField(typeof(Queue<Vector3Int>),"_size",typeof(int));
        internal static readonly FieldInfo QueueVersion=CaveField(typeof(Queue<Vector3Int>),"_version",typeof(int));
        internal static readonly FieldInfo Buckets=CaveField(typeof(Dictionary<Vector3Int,bool[]>),"_buckets",typeof(int[]));
        internal static readonly FieldInfo Entries=DictionaryEntries();
        internal static readonly FieldInfo DictionaryVersion=CaveField(typeof(Dictionary<Vector3Int,bool[]>),"_version",typeof(int));
        internal static readonly FieldInfo DictionaryCount=CaveField(typeof(Dictionary<Vector3Int,bool[]>),"_count",typeof(int));
        internal static readonly FieldInfo FreeCount=CaveField(typeof(Dictionary<Vector3Int,bool[]>),"_freeCount",typeof(int));
        internal static readonly FieldInfo FreeList=CaveField(typeof(Dictionary<Vector3Int,bool[]>),"_freeList",typeof(int));
    }
    private static bool CaveFinite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    private static bool CaveFinite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
    /// <summary>
    /// Maps a logical queue position onto the ring buffer: with 8 slots, Head 6 and index 3, the
    /// origin is read from slot 1.
    /// </summary>
    private static Vector3Int CaveOrigin(CavesShape shape,int index){return shape.QueueArray[(shape.Head+index)%shape.QueueArray.Length];}
    /// <summary>
    /// Each queued origin must map to a non-null mask of 4096 elements.
    /// </summary>
    private static bool[] CaveMask(CavesShape shape,int index){bool[] m;if(!shape.Masks.TryGetValue(CaveOrigin(shape,index),out m)||m==null||m.Length!=4096)RejectCaves();return m;}
    /// <summary>
    /// Reads the live cave policy through reflection into a CavesShape and rejects any state
    /// outside the admitted ranges. A null policy is accepted only when the preset has no caves,
    /// and it yields a shape with Count 0.
    /// </summary>
    private static CavesShape InspectCaves(VoxelPlayEnvironment environment,TerrainDefaultGenerator terrain,VoxelPlay4WorldGenerationPreset preset){
        VoxelFrozenCavesImage.RequireRoleStorage<CavesSourcePin>();
        if(terrain.GetType()!=typeof(VoxelPlay4LayeredTerrainGenerator))RejectCaves();
        WorldDefinition world=environment.world;Vector3 c=world.center,e=world.extents;if(!CaveFinite(c.x)||!CaveFinite(c.y)||!CaveFinite(c.z)||!CaveFinite(e.x)||!CaveFinite(e.y)||!CaveFinite(e.z))RejectCaves();
        CavesShape shape=new CavesShape {Policy=((VoxelPlay4LayeredTerrainGenerator)terrain).Caves};
        if(shape.Policy==null){if(preset.Caves!=null)RejectCaves();return shape;}
        if(shape.Policy.GetType()!=typeof(VoxelPlay4CavePolicy))RejectCaves();
        // The policy's profile must be the preset's own profile object, not merely an equal one.
        shape.Profile=shape.Policy.Profile;if(shape.Profile==null||!ReferenceEquals(shape.Profile,preset.Caves)||shape.Profile.GetType()!=typeof(VoxelPlay4CaveProfile))RejectCaves();
        VoxelPlay4CaveProfile p=shape.Profile;
        // Profile limits: probability and verticality in [0,1], linearity in [0,3], lengths from 1
        // to 4096 with max at least min, and surface offset from -10 to 10. Cover runs from 0 to
        // 32, reaches from 1 to 256, radius from 1 to 6, and the identity may be at most 512
        // strict UTF-8 bytes.
        if(!p.Identity.IsValid||new UTF8Encoding(false,true).GetByteCount(p.Identity.Value)>512||!CaveFinite(p.SpawnProbability)||p.SpawnProbability<0||p.SpawnProbability>1||!CaveFinite(p.Linearity)||p.Linearity<0||p.Linearity>3||!CaveFinite(p.Verticality)||p.Verticality<0||p.Verticality>1||p.MinLength<1||p.MaxLength<p.MinLength||p.MaxLength>4096||p.SurfaceOffset<-10||p.SurfaceOffset>10||p.MinimumCover<0||p.MinimumCover>32||p.HorizontalReach<1||p.HorizontalReach>256||p.VerticalReach<1||p.VerticalReach>256||p.Radius<1||p.Radius>6)RejectCaves();
        shape.Candidates=(VoxelPlay4CaveCandidates)CaveMetadata.Candidates.GetValue(shape.Policy);if(shape.Candidates==null||shape.Candidates.GetType()!=typeof(VoxelPlay4CaveCandidates)||!ReferenceEquals(CaveMetadata.CandidateProfile.GetValue(shape.Candidates),p))RejectCaves();
        // Recomputes the candidates' identity from the profile identity string, mixing the low
        // byte and then the high byte of each char by xor and multiply. The result must equal the
        // stored _identity.
        uint h=2166136261u;foreach(char ch in p.Identity.Value){h=(h^(byte)ch)*16777619u;h=(h^(byte)(ch>>8))*16777619u;}shape.Identity=(uint)CaveMetadata.CandidateIdentity.GetValue(shape.Candidates);if(shape.Identity!=h)RejectCaves();
        shape.Masks=(Dictionary<Vector3Int,bool[]>)CaveMetadata.Masks.GetValue(shape.Policy);shape.Order=(Queue<Vector3Int>)CaveMetadata.Order.GetValue(shape.Policy);if(shape.Masks==null||shape.Masks.GetType()!=typeof(Dictionary<Vector3Int,bool[]>)||shape.Order==null||shape.Order.GetType()!=typeof(Queue<Vector3Int>))RejectCaves();
        // At most 64 masks are cached, and the order queue must hold one origin per mask.
        shape.Count=shape.Masks.Count;if(shape.Count<0||shape.Count>64||shape.Order.Count!=shape.Count)RejectCaves();
        shape.QueueArray=(Vector3Int[])CaveMetadata.QueueArray.GetValue(shape.Order);shape.Head=(int)CaveMetadata.Head.GetValue(shape.Order);shape.Tail=(int)CaveMetadata.Tail.GetValue(shape.Order);int size=(int)CaveMetadata.Size.GetValue(shape.Order);shape.QueueVersion=(int)CaveMetadata.QueueVersion.GetValue(shape.Order);int qd=shape.QueueArray==null?-1:shape.QueueArray.Length;
        // The queue internals must describe a consistent ring: array length at most 64 and at
        // least Count, with Tail equal to (Head + Count) mod length. For example, length 8, Head 6
        // and Count 4 give Tail 2; an empty array needs Head and Tail of 0.
        if(qd<0||qd>64||size!=shape.Count||qd<shape.Count||(qd==0?shape.Head!=0||shape.Tail!=0:shape.Head<0||shape.Head>=qd||shape.Tail<0||shape.Tail>=qd||(shape.Head+shape.Count)%qd!=shape.Tail))RejectCaves();
        shape.Buckets=(Array)CaveMetadata.Buckets.GetValue(shape.Masks);shape.Entries=(Array)CaveMetadata.Entries.GetValue(shape.Masks);shape.DictionaryVersion=(int)CaveMetadata.DictionaryVersion.GetValue(shape.Masks);shape.DictionaryCount=(int)CaveMetadata.DictionaryCount.GetValue(shape.Masks);shape.FreeCount=(int)CaveMetadata.FreeCount.GetValue(shape.Masks);shape.FreeList=(int)CaveMetadata.FreeList.GetValue(shape.Masks);
        // Buckets and entries must be both present or both absent. There may be at most 89
        // buckets, matching the entry length, and the used count minus the free count must equal
        // the mask count.
        if((shape.Buckets==null)!=(shape.Entries==null)||(shape.Buckets==null?shape.Count!=0||shape.DictionaryCount!=0||shape.FreeCount!=0:shape.Buckets.Length<1||shape.Buckets.Length>89||shape.Buckets.Length<shape.Count||shape.Buckets.Length!=shape.Entries.Length||shape.DictionaryCount<0||shape.DictionaryCount>shape.Entries.Length||shape.FreeCount<0||shape.FreeCount>shape.DictionaryCount||shape.DictionaryCount-shape.FreeCount!=shape.Count))RejectCaves();
        // A non-empty free list must start inside the used range; -1 marks an empty list.
        if(shape.FreeList<-1||(shape.FreeCount>0&&(shape.FreeList<0||shape.FreeList>=shape.DictionaryCount)))RejectCaves();
        shape.Seed=(int?)CaveMetadata.Seed.GetValue(shape.Policy);shape.BoundWorld=(WorldDefinition)CaveMetadata.World.GetValue(shape.Policy);shape.Water=(int)CaveMetadata.Water.GetValue(shape.Policy);
        // An unseeded policy must be unbound and empty. A seeded one must be bound to this
        // environment's world, with the same seed and water level.
        if(shape.Seed==null){if((object)shape.BoundWorld!=null||shape.Count!=0)RejectCaves();}
        else if(shape.BoundWorld==null||!ReferenceEquals(shape.BoundWorld,world)||shape.Seed.Value!=world.seed||shape.Water!=environment.waterLevel)RejectCaves();
        // Origins must be distinct multiples of 16 on every axis. Unique counts distinct mask
        // arrays by reference, so two origins sharing one array count once.
        for(int i=0;i<shape.Count;i+=1){Vector3Int o=CaveOrigin(shape,i);if((o.x&15)!=0||(o.y&15)!=0||(o.z&15)!=0)RejectCaves();bool[] m=CaveMask(shape,i);bool duplicate=false;for(int j=0;j<i;j+=1){if(CaveOrigin(shape,j)==o)RejectCaves();if(ReferenceEquals(CaveMask(shape,j),m))duplicate=true;}if(!duplicate)shape.Unique+=1;}
        return shape;
    }
    /// <summary>
    /// Flattens the profile and world values for hashing and freezing. Doubles go in as raw 64-bit
    /// patterns, and a missing profile yields zeros and nulls.
    /// </summary>
    private VoxelFrozenCavesInputs CavesValues(CavesShape shape){VoxelPlay4CaveProfile p=shape.Profile;WorldDefinition w=_world;return new VoxelFrozenCavesInputs(shape.Policy!=null,p==null?null:p.Identity.Value,p==null?null:p.ConfigHash.ToString(),p==null?0L:BitConverter.DoubleToInt64Bits(p.SpawnProbability),p==null?0L:BitConverter.DoubleToInt64Bits(p.Linearity),p==null?0L:BitConverter.DoubleToInt64Bits(p.Verticality),p==null?0:p.MinLength,p==null?0:p.MaxLength,p==null?0:p.SurfaceOffset,p==null?0:p.MinimumCover,p==null?0:p.HorizontalReach,p==null?0:p.VerticalReach,p==null?0:p.Radius,shape.Identity,shape.Seed.HasValue,shape.Seed,shape.Water,w.seed,_environment.waterLevel,w.infinite,w.center,w.extents,_hex);}
    /// <summary>
    /// Re-inspects the live state instead of reusing the earlier admission, and rejects if the
    /// count or the distinct-mask count has moved since the budget estimate was made.
    /// </summary>
    private void CaptureCaves(CavesShape admitted){CavesShape shape=InspectCaves(_environment,_terrain,_preset);if(shape.Count!=admitted.Count||shape.Unique!=admitted.Unique)RejectCaves();_cavesEnrolled=true;_cavesShape=shape;_cavesRetainedBytes=VoxelFrozenCavesImage.RetainedBytes(shape.Count,shape.Unique);_cavesPins=new CavesSourcePin[shape.Count];_cavesAliasFirst=new int[shape.Unique];int unique=0;
        // Assigns alias ids by first appearance: masks m0, m1, m0 get ids 0, 1, 0, with
        // _cavesAliasFirst = [0, 1].
        for(int i=0;i<shape.Count;i+=1){bool[] m=CaveMask(shape,i);int aliasId=-1;for(int j=0;j<i;j+=1)if(_cavesPins[j].Mask==m){aliasId=_cavesPins[j].AliasId;break;}if(aliasId<0){aliasId=unique++;_cavesAliasFirst[aliasId]=i;}_cavesPins[i]=new CavesSourcePin{Origin=CaveOrigin(shape,i),AliasId=aliasId,Mask=m};}
        // The hash reads _cavesPins, so it is computed only after every pin is set; the final
        // check confirms the live state still matches.
        _cavesHash=HashCaves(shape);RequireCavesCurrentCore();}
    /// <summary>
    /// Resolves an alias to the mask array of its first position.
    /// </summary>
    private bool[] CavesMaskAlias(int alias){return _cavesPins[_cavesAliasFirst[alias]].Mask;}
    private string HashCaves(CavesShape shape){return VoxelFrozenCavesImage.Hash(CavesValues(shape),shape.Count,shape.Unique,i=>new VoxelFrozenCavesMask(_cavesPins[i].Origin,_cavesPins[i].AliasId),(alias,bit)=>CavesMaskAlias(alias)[bit]);}
    /// <summary>
    /// Requires an idle height enrollment and revalidates the whole source. Max must be positive
    /// and residents no more than Max before the base column plus the parent-height image is sized.
    /// </summary>
    internal long InitializedFullColumnWithParentHeightCacheRetainedBytes(){CheckAlive();if(!_heightEnrolled||_heightBusy||_heightCopySeed!=null||_heightOriginalDeadline==null)RejectHeight();RequireCurrent();HeightShape s=_heightShape;if(s.Max<=0||s.N>s.Max)RejectHeight();return checked(VoxelFrozenColumnInputs.InitializedFullColumnRetainedBytes(_terrain,_world)+VoxelFrozenColumnInputs.ParentHeightImageRetainedBytes(s.D,s.N,s.A,s.C,s.O,s.R));}
    internal long InitializedFullColumnWithCavesAndParentHeightCacheRetainedBytes(){long parent=InitializedFullColumnWithParentHeightCacheRetainedBytes();RequireCavesCurrent();return checked(parent+_cavesRetainedBytes);}
    internal void CopyInitializedFullColumnWithCavesAndParentHeightCache(bool tint,float width,int? cursor,IReadOnlyDictionary<BiomeDefinition,ContentKey> keys,VoxelFrozenNativeBiomeContext nativeContext,long paidBytes,out VoxelFrozenColumnInputs snapshot){if(_beforePaintBusy)throw new InvalidOperationException("Column source is executing a before-paint operation.");CopyInitializedFullColumnWithParentHeightCacheCore(tint,width,cursor,keys,nativeContext,paidBytes,out snapshot,true);}
    /// <summary>
    /// Ticks around an explicit check of the caller's original deadline, so an expired deadline
    /// stops the copy even when the meter's own End has not yet passed.
    /// </summary>
    private void ParentCopyClock(ref HeightWork work){work.Tick();if(_heightOriginalDeadline.IsExpired)throw new TimeoutException("Original parent height-cache copy deadline expired.");work.Tick();}
    /// <summary>
    /// Turns a biome alias id into the first role index whose biome is the same object. An alias of
    /// -1 stays -1, and an alias with no role is rejected.
    /// </summary>
    private int ParentRoleForAlias(int alias,ref HeightWork work){if(alias<0)return -1;if(alias>=_heightBiomeCount)RejectHeight();BiomeDefinition native=_heightBiomes[alias].Native;for(int i=0;i<_heightRoles.Length;i+=1){work.Tick();if(ReferenceEquals(native,_heightRoles[i].Native))return i;}RejectHeight();return -1;}
    /// <summary>
    /// The copy arguments must describe the current environment. Tinting and transition width must
    /// match bit for bit, and the cursor must be absent when tinting is on and equal to the static
    /// BiomeHistoryCursor when it is off. The keys map must be a plain Dictionary with the default
    /// comparer, and the context must match the world seed and the underground-zone flag and carry
    /// a 64-character seed hash.
    /// </summary>
    private Array CheckParentCopyContext(bool tint,float width,int? cursor,IReadOnlyDictionary<BiomeDefinition,ContentKey> keys,VoxelFrozenNativeBiomeContext context,FieldInfo generationField,ref HeightWork work)
    { work.Tick();if(_environment.enableBiomeTinting!=tint||BitConverter.SingleToInt32Bits(_environment.biomeTransitionWidth)!=BitConverter.SingleToInt32Bits(width)||(tint?cursor.HasValue:(!cursor.HasValue||cursor.Value!=(int)VoxelFrozenColumnInputs.BiomeHistoryCursor.GetValue(null)))||!context.IsPresent||context.WorldSeed!=_world.seed||context.Enabled!=_environment.hasUndergroundZones||ParentContextHashInvalid(context.SeedContextHash)||keys==null||keys.GetType()!=typeof(Dictionary<BiomeDefinition,ContentKey>)||((Dictionary<BiomeDefinition,ContentKey>)keys).Comparer!=EqualityComparer<BiomeDefinition>.Default||generationField==null||generationField.FieldType!=typeof(int))RejectHeight();
        // Each non-null role must appear in keys with the key captured for its alias. A destroyed
        // Unity object passes the reference null check but fails Unity's overloaded one, so it is
        // rejected rather than skipped.
        int mapped=0;for(int i=0;i<_heightRoles.Length;i+=1){work.Tick();HeightRole role=_heightRoles[i];if((object)role.Native==null)continue;work.Tick(keys.Count+1L);if(role.Native==null||role.Alias<0)RejectHeight();ContentKey key;if(!keys.TryGetValue(role.Native,out key))RejectHeight();ValidateHeightKey(key,ref work);if(!HeightKeyEqual(key,_heightBiomes[role.Alias].Key,ref work))RejectHeight();
            // Repeated roles for one biome object count once; two different biome objects sharing
            // a key are rejected.
            bool duplicate=false;for(int j=0;j<i;j+=1){work.Tick();HeightRole previous=_heightRoles[j];if(ReferenceEquals(previous.Native,role.Native)){duplicate=true;break;}if(previous.Alias>=0&&HeightKeyEqual(_heightBiomes[previous.Alias].Key,key,ref work))RejectHeight();}
            if(!duplicate)mapped+=1;}
        // The distinct-biome count must equal keys.Count, so keys cannot carry extra entries.
        if(mapped!=keys.Count)RejectHeight();
        // Reads the environment's private underground zone array. Each entry must match the
        // declared context, with float bounds compared by bit pattern, so -0f and 0f differ.
        Array zones=typeof(VoxelPlayEnvironment).GetField("undergroundZones",HeightFields)?.GetValue(_environment) as Array;
        if(zones==null||zones.Length!=context.Count||zones.Length>4096)RejectHeight();
        Type zoneType=zones.GetType().GetElementType();
        FieldInfo yMin=zoneType.GetField("yMin",HeightFields),yMax=zoneType.GetField("yMax",HeightFields),moMin=zoneType.GetField("moistureMin",HeightFields),moMax=zoneType.GetField("moistureMax",HeightFields),biome=zoneType.GetField("biome",HeightFields),index=zoneType.GetField("biomeIndex",HeightFields);
        // The zone element type is identified by its full name and must have exactly six fields of
        // the expected types.
        if(zoneType.FullName!="VoxelPlay.VoxelPlayEnvironment+UndergroundZoneEntry"||zoneType.GetFields(HeightFields).Length!=6||yMin?.FieldType!=typeof(float)||yMax?.FieldType!=typeof(float)||moMin?.FieldType!=typeof(float)||moMax?.FieldType!=typeof(float)||biome?.FieldType!=typeof(BiomeDefinition)||index?.FieldType!=typeof(int))RejectHeight();
        for(int i=0;i<zones.Length;i+=1){work.Tick();object zone=zones.GetValue(i);VoxelFrozenUndergroundZone declared=context.EntryAt(i);int zoneIndex=(int)index.GetValue(zone);if(zoneIndex<0||zoneIndex>=_world.biomes.Length||zoneIndex!=declared.BiomeIndex||!ReferenceEquals(biome.GetValue(zone),_world.biomes[zoneIndex])||BitConverter.SingleToInt32Bits((float)yMin.GetValue(zone))!=BitConverter.SingleToInt32Bits(declared.YMin)||BitConverter.SingleToInt32Bits((float)yMax.GetValue(zone))!=BitConverter.SingleToInt32Bits(declared.YMax)||BitConverter.SingleToInt32Bits((float)moMin.GetValue(zone))!=BitConverter.SingleToInt32Bits(declared.MoistureMin)||BitConverter.SingleToInt32Bits((float)moMax.GetValue(zone))!=BitConverter.SingleToInt32Bits(declared.MoistureMax))RejectHeight();}
        // The array reference is returned so the caller can confirm the same array is still
        // present after copying.
        return zones;
    }
    private static int HeightInt(FieldInfo field,object value){return (int)field.GetValue(value);}
    private HeightWork NewHeightWork(){return new HeightWork{End=_heightEnd,Owner=this};}
    /// <summary>
    /// Starts construction metering by converting the caller's remaining time into Stopwatch ticks
    /// with decimal arithmetic. With 2 s remaining (20,000,000 TimeSpan ticks) and a 1 GHz
    /// Stopwatch, ticks is 2,000,000,000 and End is now plus that, saturating at long.MaxValue
    /// instead of overflowing.
    /// </summary>
    private void BeginHeightCapture(NativeDeadline original){
        _heightOriginalDeadline=original;_heightConstructing=true;
        long now=Stopwatch.GetTimestamp();TimeSpan allowance=original.Remaining;if(allowance<=TimeSpan.Zero)throw new TimeoutException("Original height-cache deadline expired.");
        decimal ticks=decimal.Floor(allowance.Ticks*(decimal)Stopwatch.Frequency/10000000m);if(ticks<=0m)throw new TimeoutException("Original height-cache deadline expired.");
        _heightEnd=ticks>=long.MaxValue-now?long.MaxValue:checked(now+(long)ticks);var initial=NewHeightWork();initial.Tick();PreflightHeightKeys(ref initial);
    }
    /// <summary>
    /// At most 256 listed keys, each valid and well formed; the default key after the list may be
    /// invalid and is then skipped.
    /// </summary>
    private void PreflightHeightKeys(ref HeightWork work){
        work.Tick();if(_preset==null||_preset.BiomeKeys.Count>256)RejectHeight();
        for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid){if(i<_preset.BiomeKeys.Count)RejectHeight();continue;}ValidateHeightKey(key,ref work);}
    }
    /// <summary>
    /// Sizes the height source before any budget is reserved. It reads the cache and dictionary
    /// counters, counts distinct selected keys, and collects every distinct biome reachable from
    /// loaded keys, roles and resident cells into the alias workspace so that B is known. Resident
    /// entries must be ready, not filling, and hold 256-cell arrays; an array shared by several
    /// entries counts once in A.
    /// </summary>
    private HeightShape InspectHeightSource(){
        var plan=NewHeightWork();plan.Tick();_heightMetadata=new HeightMetadata();_heightMetadata.Initialize();var z=_heightMetadata;
        var s=new HeightShape {Cache=z.Cache.GetValue(_environment),Roles=_world.biomes,Registrations=(Dictionary<ContentKey,Lazy<BiomeDefinition>>)z.RegistryBiomes.GetValue(_registry),Declarations=(ContentDeclaration[])z.Declarations.GetValue(_content)};
        if(s.Cache==null||s.Cache.GetType()!=typeof(HeightMapCache)||s.Roles==null||s.Registrations==null||s.Declarations==null)RejectHeight();
        s.Map=z.Columns.GetValue(s.Cache);if(s.Map==null||s.Map.GetType()!=z.MapType)RejectHeight();
        s.Entries=(Array)z.Entries.GetValue(s.Map);s.Buckets=(int[])z.Buckets.GetValue(s.Map);if(s.Entries==null||s.Buckets==null||s.Entries.Rank!=1||s.Entries.GetLowerBound(0)!=0||s.Entries.Length!=s.Buckets.Length)RejectHeight();
        s.D=s.Entries.Length;s.Used=HeightInt(z.Count,s.Map);s.Free=HeightInt(z.FreeCount,s.Map);s.FreeList=HeightInt(z.FreeList,s.Map);s.Version=HeightInt(z.Version,s.Map);s.Head=z.Head.GetValue(s.Cache);s.Tail=z.Tail.GetValue(s.Cache);s.Max=HeightInt(z.Max,s.Cache);s.Evictions=(long)z.Evictions.GetValue(s.Cache);
        // Counts must be consistent with each other. A custom key comparer is refused, while a
        // null comparer is accepted as the default.
        s.Comparer=z.Comparer.GetValue(s.Map);if(s.Used<0||s.Used>s.D||s.Free<0||s.Free>s.Used||s.Max<0||s.Evictions<0||(s.Comparer!=null&&!ReferenceEquals(s.Comparer,EqualityComparer<long>.Default)))RejectHeight();
        // O includes one extra role for the default biome, which may be null.
        s.N=s.Used-s.Free;s.O=checked(s.Roles.Length+1);
        for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid)continue;ValidateHeightKey(key,ref plan);bool duplicate=false;for(int j=0;j<i;j+=1)if(HeightKeyEqual(key,KeyAt(_preset,j),ref plan)){duplicate=true;break;}if(!duplicate)s.R=checked(s.R+1);}
        // Allocates the first alias workspace, of 32 entries, before anything is counted.
        GrowHeightAliases(ref plan);
        // Every valid key, duplicates included, must already be registered with its lazy value
        // created; nothing is loaded here.
        for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid)continue;ChargeHeightLookup(s,key,ref plan);Lazy<BiomeDefinition> lazy;if(!s.Registrations.TryGetValue(key,out lazy)||lazy==null||!lazy.IsValueCreated)RejectHeight();CountHeightAlias(lazy.Value,ref plan);}
        for(int i=0;i<s.O;i+=1){plan.Tick();BiomeDefinition native=i<s.Roles.Length?s.Roles[i]:_world.defaultBiome;if((object)native==null&&i<s.Roles.Length)RejectHeight();CountHeightAlias(native,ref plan);}
        // Shared arrays are found by comparing with every earlier resident slot. This is quadratic
        // in Used, but each read is charged to the meter.
        int resident=0;for(int i=0;i<s.Used;i+=1){HeightSlot slot=ReadHeightSlot(s,i,ref plan);if(slot.Hash<0)continue;resident+=1;if(slot.Value==null||slot.Value.GetType()!=z.Entry)RejectHeight();HeightMapInfo[] array=(HeightMapInfo[])z.Heights.GetValue(slot.Value);if(array==null||array.Length!=256||!(bool)z.Ready.GetValue(slot.Value)||(bool)z.Filling.GetValue(slot.Value))RejectHeight();bool shared=false;for(int j=0;j<i;j+=1){HeightSlot previous=ReadHeightSlot(s,j,ref plan);if(previous.Hash>=0&&previous.Value!=null&&ReferenceEquals(array,z.Heights.GetValue(previous.Value))){shared=true;break;}}if(!shared){s.A=checked(s.A+1);for(int k=0;k<array.Length;k+=1){plan.Tick();HeightMapInfo cell=array[k];CountHeightAlias(cell.biome,ref plan);CountHeightAlias(cell.biomeSecondary,ref plan);}}}
        // The resident count must equal Used minus Free.
        if(resident!=s.N)RejectHeight();s.C=checked(s.A*256);s.B=_heightAliasCount;plan.Tick();return s;
    }
    /// <summary>
    /// Workspace cost is a fixed 552 bytes plus 8 per slot, so the first 32-slot array reserves 808
    /// bytes.
    /// </summary>
    private static long HeightAliasWorkspaceBytes(int capacity){return checked(552L+8L*capacity);}
    /// <summary>
    /// Doubles capacity (32, 64, 128, ...), reserving the new ticket before allocating. The old
    /// array is cleared and its ticket released only after the copy, and the replacement fields are
    /// non-null only during the swap, so a failure leaves them for RefundHeightAliasWorkspace.
    /// </summary>
    private void GrowHeightAliases(ref HeightWork work){work.Tick();if(_heightAliasReplacement!=null||_heightAliasReplacementTicket!=null)RejectHeight();int capacity=_heightAliasCurrent==null?32:checked(_heightAliasCurrent.Length*2);work.Tick(capacity);_heightAliasReplacementTicket=_budget.ReserveAuthorityProof(HeightAliasWorkspaceBytes(capacity));_heightAliasReplacement=new BiomeDefinition[capacity];for(int i=0;i<_heightAliasCount;i+=1){work.Tick();_heightAliasReplacement[i]=_heightAliasCurrent[i];}if(_heightAliasCurrent!=null){work.Tick(_heightAliasCurrent.Length);Array.Clear(_heightAliasCurrent,0,_heightAliasCurrent.Length);}if(_heightAliasCurrentTicket!=null){_heightAliasCurrentTicket.Dispose();_heightAliasCurrentTicket=null;}_heightAliasCurrent=_heightAliasReplacement;_heightAliasReplacement=null;_heightAliasCurrentTicket=_heightAliasReplacementTicket;_heightAliasReplacementTicket=null;}
    private bool HasCountedHeightAlias(BiomeDefinition native,ref HeightWork work){for(int i=0;i<_heightAliasCount;i+=1){work.Tick();if(ReferenceEquals(_heightAliasCurrent[i],native))return true;}return false;}
    /// <summary>
    /// Ignores true nulls but rejects destroyed Unity objects, and grows the workspace when it is
    /// full before appending.
    /// </summary>
    private void CountHeightAlias(BiomeDefinition native,ref HeightWork work){work.Tick();if((object)native==null)return;if(native==null)RejectHeight();if(HasCountedHeightAlias(native,ref work))return;if(_heightAliasCount==_heightAliasCurrent.Length)GrowHeightAliases(ref work);_heightAliasCurrent[_heightAliasCount++]=native;}
    private void ClearHeightAliasWorkspace(){if(_heightAliasCurrent!=null)Array.Clear(_heightAliasCurrent,0,_heightAliasCurrent.Length);if(_heightAliasReplacement!=null)Array.Clear(_heightAliasReplacement,0,_heightAliasReplacement.Length);_heightAliasCurrent=null;_heightAliasReplacement=null;_heightAliasCount=0;}
    private void RefundHeightAliasWorkspace(){if(_heightAliasCurrentTicket!=null){_heightAliasCurrentTicket.Dispose();_heightAliasCurrentTicket=null;}if(_heightAliasReplacementTicket!=null){_heightAliasReplacementTicket.Dispose();_heightAliasReplacementTicket=null;}}
    /// <summary>
    /// Charges the clearing cost, then releases the workspace and its tickets and leaves
    /// construction mode; after that, each HeightWork counts on its own.
    /// </summary>
    private void RetireHeightAliasWorkspace(){var retire=NewHeightWork();retire.Tick(checked((_heightAliasCurrent==null?0L:_heightAliasCurrent.Length)+(_heightAliasReplacement==null?0L:_heightAliasReplacement.Length)));ClearHeightAliasWorkspace();RefundHeightAliasWorkspace();_heightConstructing=false;}
    /// <summary>
    /// Retained-byte estimate per count. For example, D=4, N=2, A=2, C=512, B=3, R=2 and O=3 give
    /// 2048+256+256+64+10240+384+128+48 = 13,424 bytes.
    /// </summary>
    private static long HeightRetainedBytes(HeightShape s){return checked(2048L+64L*s.D+128L*s.N+32L*s.A+20L*s.C+128L*s.B+64L*s.R+16L*s.O);}
    /// <summary>
    /// Reads one boxed dictionary entry through the cached field handles.
    /// </summary>
    private HeightSlot ReadHeightSlot(HeightShape s,int index,ref HeightWork work){work.Tick();object slot=s.Entries.GetValue(index);var z=_heightMetadata;return new HeightSlot{Key=(long)z.Key.GetValue(slot),Value=z.Value.GetValue(slot),Hash=HeightInt(z.Hash,slot),Next=HeightInt(z.Chain,slot)};}
    /// <summary>
    /// Charges one unit plus the length of a's value before comparing.
    /// </summary>
    private static bool HeightKeyEqual(ContentKey a,ContentKey b,ref HeightWork work){work.Tick(1L+a.Value.Length);return a==b;}
    /// <summary>
    /// A key has at least three characters and exactly one colon, not at either end. Only a-z, 0-9,
    /// '_', '-' and '.' are allowed, plus '/' after the colon. A slash may not follow the colon or
    /// another slash, or end the key. "core:stone/dark" passes; "core:/x", "Core:x" and "a/b:c" are
    /// rejected.
    /// </summary>
    private static void ValidateHeightKey(ContentKey key,ref HeightWork work){string s=key.Value;work.Tick(1L+s.Length);if(!key.IsValid||s.Length<3)RejectHeight();int colon=-1;bool prior=false;for(int i=0;i<s.Length;i+=1){char c=s[i];if(c==':'){if(colon>=0||i==0||i==s.Length-1)RejectHeight();colon=i;prior=false;continue;}bool slash=c=='/';if((c<'a'||c>'z')&&(c<'0'||c>'9')&&c!='_'&&c!='-'&&c!='.'&&!(slash&&colon>=0))RejectHeight();if(slash){if(prior||i==colon+1||i==s.Length-1)RejectHeight();}prior=slash;}if(colon<0)RejectHeight();}
    /// <summary>
    /// Requires the default comparer on the registrations and charges (entries + 1) × (1 + key
    /// length) for one lookup; with 10 entries and a 9-character key that is 110 units.
    /// </summary>
    private void ChargeHeightLookup(HeightShape s,ContentKey key,ref HeightWork work){ValidateHeightKey(key,ref work);if(!ReferenceEquals(s.Registrations.Comparer,EqualityComparer<ContentKey>.Default))RejectHeight();long entries=((Array)_heightMetadata.RegistryEntries.GetValue(s.Registrations))?.LongLength??0L;work.Tick(checked((entries+1L)*(1L+key.Value.Length)));}
    /// <summary>
    /// Exactly one declaration may carry the key, and it must be of Biome kind; a null declaration
    /// is rejected.
    /// </summary>
    private ContentDeclaration HeightDeclaration(HeightShape s,ContentKey key,ref HeightWork work){ContentDeclaration result=null;for(int i=0;i<s.Declarations.Length;i+=1){work.Tick();ContentDeclaration d=s.Declarations[i];if(d==null)RejectHeight();if(HeightKeyEqual(key,d.Key,ref work)){if(result!=null||d.Kind!=ContentKind.Biome)RejectHeight();result=d;}}if(result==null)RejectHeight();return result;}
    /// <summary>
    /// Copies the sized source into the owned arrays. Bindings come first, one per distinct key in
    /// preset order, and their loaded biomes receive alias ids from 0 upward. Then come roles,
    /// every dictionary slot, one node per resident slot, and each distinct height array with its
    /// 256 converted cells. Counts must match the inspection exactly before the topology check and
    /// the full comparison run.
    /// </summary>
    private void CaptureHeightSource(HeightShape s){
        _heightShape=s;_heightEnrolled=true;_heightSlots=new HeightSlot[s.D];_heightBuckets=new int[s.D];_heightNodes=new HeightNode[s.N];_heightArrays=new HeightArray[s.A];_heightCells=new HeightCell[s.C];_heightBiomes=new HeightBiome[s.B];_heightBindings=new HeightBinding[s.R];_heightRoles=new HeightRole[s.O];
        var plan=NewHeightWork();var z=_heightMetadata;int ready=0;
        // The binding's source is the runtime source behind the loaded biome, or the biome itself
        // when it has none.
        for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid)continue;bool duplicate=false;for(int j=0;j<ready;j+=1)if(HeightKeyEqual(key,_heightBindings[j].Key,ref plan)){duplicate=true;break;}if(duplicate)continue;if(ready>=s.R)RejectHeight();ChargeHeightLookup(s,key,ref plan);Lazy<BiomeDefinition> lazy;if(!s.Registrations.TryGetValue(key,out lazy)||lazy==null||!lazy.IsValueCreated)RejectHeight();BiomeDefinition loaded=lazy.Value;if(loaded==null)RejectHeight();var lsource=VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(loaded) as BiomeDefinition;if(lsource==null)RejectHeight();_heightBindings[ready++]=new HeightBinding{Key=key,Lazy=lazy,Loaded=loaded,Source=lsource,Declaration=HeightDeclaration(s,key,ref plan),Created=true,LoadedAlive=true,SourceAlive=true};}
        if(ready!=s.R)RejectHeight();for(int i=0;i<ready;i+=1)HeightAlias(_heightBindings[i].Loaded,true,ref plan);
        // The trailing default-biome role is marked with Flags 1.
        for(int i=0;i<s.O;i+=1){plan.Tick();BiomeDefinition native=i<s.Roles.Length?s.Roles[i]:_world.defaultBiome;if((object)native==null&&i<s.Roles.Length)RejectHeight();_heightRoles[i]=new HeightRole{Native=native,Alias=HeightAlias(native,true,ref plan),Flags=i==s.Roles.Length?1:0};}
        int node=0,arrays=0;
        // Slots and buckets are copied for the full capacity so the dictionary's chains and free
        // list can be rechecked; nodes follow slot order.
        for(int i=0;i<s.D;i+=1){HeightSlot slot=ReadHeightSlot(s,i,ref plan);_heightSlots[i]=slot;plan.Tick();_heightBuckets[i]=s.Buckets[i];if(i<s.Used&&slot.Hash>=0){if(node>=s.N||slot.Value==null||slot.Value.GetType()!=z.Entry)RejectHeight();var values=(HeightMapInfo[])z.Heights.GetValue(slot.Value);if(values==null||values.Length!=256)RejectHeight();int arrayId=-1;for(int j=0;j<arrays;j+=1){plan.Tick();if(ReferenceEquals(_heightArrays[j].Native,values)){arrayId=j;break;}}if(arrayId<0){arrayId=arrays++;if(arrayId>=s.A)RejectHeight();_heightArrays[arrayId]=new HeightArray{Native=values,Offset=checked(arrayId*256),Length=256};for(int k=0;k<256;k+=1)_heightCells[checked(arrayId*256+k)]=HeightCellAt(values[k],true,ref plan);}_heightNodes[node++]=new HeightNode{Native=slot.Value,Prev=z.Prev.GetValue(slot.Value),Next=z.Next.GetValue(slot.Value),Array=values,Key=(long)z.EntryKey.GetValue(slot.Value),Slot=i,ArrayId=arrayId,Ready=(bool)z.Ready.GetValue(slot.Value),Filling=(bool)z.Filling.GetValue(slot.Value)};}}
        if(node!=s.N||arrays!=s.A||_heightBiomeCount!=s.B)RejectHeight();CheckHeightTopology(ref plan);CompareHeightSource();
    }
    /// <summary>
    /// Returns a biome's alias id, adding the biome when capture is true. A new biome must have
    /// been counted during inspection and must resolve through NativeRootBiomeBinding.KeyFor to
    /// exactly one binding, whose loaded biome must be this biome's source. With capture false, an
    /// unknown biome is rejected.
    /// </summary>
    private int HeightAlias(BiomeDefinition native,bool capture,ref HeightWork work){work.Tick();if((object)native==null)return -1;if(native==null)RejectHeight();for(int i=0;i<_heightBiomeCount;i+=1){work.Tick();if(ReferenceEquals(_heightBiomes[i].Native,native))return i;}if(!capture||_heightBiomeCount>=_heightBiomes.Length)RejectHeight();if(!HasCountedHeightAlias(native,ref work))RejectHeight();var source=VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(native);if(source==null)RejectHeight();for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(key.IsValid){ChargeHeightLookup(_heightShape,key,ref work);work.Tick(checked((i+1)*(key.Value.Length+1L)));}}ContentKey expected=NativeRootBiomeBinding.KeyFor(native,_preset,_registry);int binding=-1;for(int i=0;i<_heightBindings.Length;i+=1)if(HeightKeyEqual(expected,_heightBindings[i].Key,ref work)){if(binding>=0||!ReferenceEquals(source,_heightBindings[i].Loaded))RejectHeight();binding=i;}if(binding<0)RejectHeight();int id=_heightBiomeCount++;_heightBiomes[id]=new HeightBiome{Native=native,Source=source,RuntimeType=native.GetType(),Key=expected,BindingId=binding,Alive=true,SourceAlive=true};return id;
    }
    /// <summary>
    /// Heights must be finite and within int range (below 2^31), and moisture and mix weight within
    /// [0,1]; the values are kept as float bits.
    /// </summary>
    private HeightCell HeightCellAt(HeightMapInfo cell,bool capture,ref HeightWork work){work.Tick();if(float.IsNaN(cell.height)||float.IsInfinity(cell.height)||cell.height<int.MinValue||cell.height>=2147483648.0||float.IsNaN(cell.moisture)||float.IsInfinity(cell.moisture)||cell.moisture<0f||cell.moisture>1f||float.IsNaN(cell.biomeMixingWeight)||float.IsInfinity(cell.biomeMixingWeight)||cell.biomeMixingWeight<0f||cell.biomeMixingWeight>1f)RejectHeight();return new HeightCell{Height=BitConverter.SingleToInt32Bits(cell.height),Moisture=BitConverter.SingleToInt32Bits(cell.moisture),Mix=BitConverter.SingleToInt32Bits(cell.biomeMixingWeight),Primary=HeightAlias(cell.biome,capture,ref work),Secondary=HeightAlias(cell.biomeSecondary,capture,ref work)};}
    /// <summary>
    /// Null maps to -1; a reference that is not a captured node is rejected.
    /// </summary>
    private int HeightNodeId(object native,ref HeightWork work){if(native==null)return -1;for(int i=0;i<_heightNodes.Length;i+=1){work.Tick();if(ReferenceEquals(native,_heightNodes[i].Native))return i;}RejectHeight();return -1;}
    /// <summary>
    /// Re-derives the dictionary invariants from the copied slots: slots beyond Used are all zero,
    /// and free slots have Hash -1 and no value. Each resident slot has Hash equal to its key's
    /// hash code masked to non-negative, and is found exactly once on its bucket chain. Bucket
    /// values are stored one higher than the slot index, so 0 means an empty bucket, and chain
    /// walks stop after Used steps to catch cycles.
    /// </summary>
    private void CheckHeightTopology(ref HeightWork work){var s=_heightShape;int resident=0,free=0;for(int i=0;i<s.D;i+=1){work.Tick();HeightSlot slot=_heightSlots[i];if(i>=s.Used){if(slot.Hash!=0||slot.Next!=0||slot.Key!=0||slot.Value!=null)RejectHeight();continue;}if(slot.Hash<0){if(slot.Hash!=-1||slot.Value!=null)RejectHeight();free+=1;continue;}resident+=1;if(slot.Hash!=(slot.Key.GetHashCode()&int.MaxValue)||slot.Value==null)RejectHeight();int found=0,bucket=_heightBuckets[slot.Hash%s.D]-1,steps=0;while(bucket!=-1){work.Tick();if(bucket<0||bucket>=s.Used||++steps>s.Used)RejectHeight();HeightSlot candidate=_heightSlots[bucket];if(candidate.Hash<0||candidate.Hash%s.D!=slot.Hash%s.D)RejectHeight();if(bucket==i)found+=1;bucket=candidate.Next;}if(found!=1)RejectHeight();}
        // Every bucket chain may contain only resident slots whose hash falls in that bucket.
        if(resident!=s.N||free!=s.Free)RejectHeight();for(int i=0;i<s.D;i+=1){work.Tick();int bucket=_heightBuckets[i]-1,steps=0;while(bucket!=-1){work.Tick();if(bucket<0||bucket>=s.Used||++steps>s.Used)RejectHeight();HeightSlot slot=_heightSlots[bucket];if(slot.Hash<0||slot.Hash%s.D!=i)RejectHeight();bucket=slot.Next;}}
        // The free list must visit exactly Free slots, each marked with Hash -1.
        int head=s.FreeList,seen=0;while(head!=-1){work.Tick();if(head<0||head>=s.Used||++seen>s.Free||_heightSlots[head].Hash!=-1)RejectHeight();head=_heightSlots[head].Next;}if(seen!=s.Free)RejectHeight();
        // Each node must be ready, not filling, match its slot's key and value, and be unique. Its
        // links must agree with its neighbours' links, or with the cache head and tail at either
        // end.
        for(int i=0;i<s.N;i+=1){work.Tick();HeightNode node=_heightNodes[i];if(!node.Ready||node.Filling||node.Key!=_heightSlots[node.Slot].Key||node.Native!=_heightSlots[node.Slot].Value||node.ArrayId<0||node.ArrayId>=s.A||node.Array!=_heightArrays[node.ArrayId].Native)RejectHeight();for(int j=0;j<i;j+=1){work.Tick();if(node.Native==_heightNodes[j].Native||node.Key==_heightNodes[j].Key)RejectHeight();}int prev=HeightNodeId(node.Prev,ref work),next=HeightNodeId(node.Next,ref work);if(prev<0?s.Head!=node.Native:_heightNodes[prev].Next!=node.Native)RejectHeight();if(next<0?s.Tail!=node.Native:_heightNodes[next].Prev!=node.Native)RejectHeight();}
        // Walks N steps forward from the head and N steps backward from the tail; both walks must
        // end at null, and an empty cache needs a null head and tail.
        object n=s.Head,o=s.Tail;for(int i=0;i<s.N;i+=1){work.Tick();int a=HeightNodeId(n,ref work),b=HeightNodeId(o,ref work);if(a<0||b<0)RejectHeight();n=_heightNodes[a].Next;o=_heightNodes[b].Prev;}if(n!=null||o!=null||(s.N==0&&(s.Head!=null||s.Tail!=null)))RejectHeight();
    }
    /// <summary>
    /// Re-reads the live cache through reflection and compares every reference, counter, slot, node
    /// link and cell against the capture. Cells are converted again with capture off, so a biome
    /// never seen before is rejected. Each biome alias must keep the same liveness, runtime type,
    /// source and key.
    /// </summary>
    private void CompareHeightSource(){var plan=NewHeightWork();plan.Tick();var s=_heightShape;var z=_heightMetadata;if(z.Cache.GetValue(_environment)!=s.Cache||z.Columns.GetValue(s.Cache)!=s.Map||z.Entries.GetValue(s.Map)!=s.Entries||z.Buckets.GetValue(s.Map)!=s.Buckets||z.Head.GetValue(s.Cache)!=s.Head||z.Tail.GetValue(s.Cache)!=s.Tail||z.Comparer.GetValue(s.Map)!=s.Comparer||HeightInt(z.Count,s.Map)!=s.Used||HeightInt(z.FreeCount,s.Map)!=s.Free||HeightInt(z.FreeList,s.Map)!=s.FreeList||HeightInt(z.Version,s.Map)!=s.Version||HeightInt(z.Max,s.Cache)!=s.Max||(long)z.Evictions.GetValue(s.Cache)!=s.Evictions||_world.biomes!=s.Roles||z.RegistryBiomes.GetValue(_registry)!=(object)s.Registrations||z.Declarations.GetValue(_content)!=(object)s.Declarations)RejectHeight();for(int i=0;i<s.D;i+=1){HeightSlot slot=ReadHeightSlot(s,i,ref plan),admitted=_heightSlots[i];if(slot.Key!=admitted.Key||slot.Hash!=admitted.Hash||slot.Next!=admitted.Next||slot.Value!=admitted.Value||s.Buckets[i]!=_heightBuckets[i])RejectHeight();}
        for(int i=0;i<s.N;i+=1){plan.Tick();HeightNode n=_heightNodes[i];if(z.Prev.GetValue(n.Native)!=n.Prev||z.Next.GetValue(n.Native)!=n.Next||z.Heights.GetValue(n.Native)!=n.Array||(long)z.EntryKey.GetValue(n.Native)!=n.Key||(bool)z.Ready.GetValue(n.Native)!=n.Ready||(bool)z.Filling.GetValue(n.Native)!=n.Filling)RejectHeight();}
        for(int i=0;i<s.A;i+=1){plan.Tick();HeightArray a=_heightArrays[i];if(a.Native.Length!=a.Length)RejectHeight();for(int j=0;j<a.Length;j+=1){HeightCell now=HeightCellAt(a.Native[j],false,ref plan),then=_heightCells[a.Offset+j];if(now.Height!=then.Height||now.Moisture!=then.Moisture||now.Mix!=then.Mix||now.Primary!=then.Primary||now.Secondary!=then.Secondary)RejectHeight();}}
        // b.Native!=null!=b.Alive parses as (b.Native!=null)!=b.Alive, so a Unity object destroyed
        // since capture fails, because Alive was recorded as true.
        for(int i=0;i<_heightBiomeCount;i+=1){plan.Tick();HeightBiome b=_heightBiomes[i];if(b.Native!=null!=b.Alive||b.Source!=null!=b.SourceAlive||b.Native.GetType()!=b.RuntimeType||!ReferenceEquals(VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(b.Native),b.Source)||!HeightKeyEqual(b.Key,_heightBindings[b.BindingId].Key,ref plan))RejectHeight();}
        // Each binding must still use the very same key string instance, lazy, loaded biome,
        // source and declaration object.
        int ids=0;for(int i=0;i<=_preset.BiomeKeys.Count;i+=1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid)continue;bool duplicate=false;for(int j=0;j<i;j+=1)if(HeightKeyEqual(key,KeyAt(_preset,j),ref plan)){duplicate=true;break;}if(duplicate)continue;if(ids>=_heightBindings.Length)RejectHeight();var b=_heightBindings[ids++];if((object)key.Value!=b.Key.Value||!HeightKeyEqual(key,b.Key,ref plan))RejectHeight();ChargeHeightLookup(s,key,ref plan);Lazy<BiomeDefinition> lazy;if(!s.Registrations.TryGetValue(key,out lazy)||!ReferenceEquals(lazy,b.Lazy)||lazy.IsValueCreated!=b.Created||!lazy.IsValueCreated)RejectHeight();var loaded=lazy.Value;if(!ReferenceEquals(loaded,b.Loaded)||loaded!=null!=b.LoadedAlive||b.Source!=null!=b.SourceAlive||!ReferenceEquals(VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(loaded),b.Source)||!ReferenceEquals(HeightDeclaration(s,key,ref plan),b.Declaration)||b.Declaration.Kind!=ContentKind.Biome||!HeightKeyEqual(key,b.Declaration.Key,ref plan))RejectHeight();}
        // Roles are read again from _world.biomes and compared by reference and by alias id.
        if(ids!=s.R)RejectHeight();for(int i=0;i<s.O;i+=1){plan.Tick();BiomeDefinition native=i<s.Roles.Length?_world.biomes[i]:_world.defaultBiome;if(!ReferenceEquals(native,_heightRoles[i].Native)||HeightAlias(native,false,ref plan)!=_heightRoles[i].Alias)RejectHeight();}plan.Tick();
    }
    /// <summary>
    /// Clears and drops all height state, ending enrollment and construction mode; the alias
    /// workspace tickets are released separately by RefundHeightAliasWorkspace.
    /// </summary>
    private void ClearHeightSource(){ClearHeightAliasWorkspace();if(_heightSlots!=null)Array.Clear(_heightSlots,0,_heightSlots.Length);if(_heightBuckets!=null)Array.Clear(_heightBuckets,0,_heightBuckets.Length);if(_heightNodes!=null)Array.Clear(_heightNodes,0,_heightNodes.Length);if(_heightArrays!=null)Array.Clear(_heightArrays,0,_heightArrays.Length);if(_heightCells!=null)Array.Clear(_heightCells,0,_heightCells.Length);if(_heightBiomes!=null)Array.Clear(_heightBiomes,0,_heightBiomes.Length);if(_heightBindings!=null)Array.Clear(_heightBindings,0,_heightBindings.Length);if(_heightRoles!=null)Array.Clear(_heightRoles,0,_heightRoles.Length);_heightSlots=null;_heightBuckets=null;_heightNodes=null;_heightArrays=null;_heightCells=null;_heightBiomes=null;_heightBindings=null;_heightRoles=null;_heightShape=default(HeightShape);_heightMetadata=null;_heightBiomeCount=0;_heightEnrolled=false;_heightEnd=0L;_heightConstructing=false;_heightConstructionWork=0L;_heightOriginalDeadline=null;}
    /// <summary>
    /// Accepts only a hash string of exactly 64 characters.
    /// </summary>
    private static bool ParentContextHashInvalid(string hash){return hash==null||hash.Length!=64;}
    internal void CopyInitializedFullColumnWithParentHeightCache(bool tint,float width,int? cursor,IReadOnlyDictionary<BiomeDefinition,ContentKey> keys,VoxelFrozenNativeBiomeContext nativeContext,long paidBytes,out VoxelFrozenColumnInputs snapshot){if(_beforePaintBusy)throw new InvalidOperationException("Column source is executing a before-paint operation.");CopyInitializedFullColumnWithParentHeightCacheCore(tint,width,cursor,keys,nativeContext,paidBytes,out snapshot,false);}
    /// <summary>
    /// Copies the frozen column plus a parent-height image. It checks the deadline, revalidates the
    /// source, captures the seed and compares its context hash, checks the copy context and builds
    /// the snapshot. It then translates every captured slot, node, array and cell into index form.
    /// Afterwards it repeats the deadline, source, context, seed and generation checks, so a change
    /// made during copying fails the call. Work is metered against a shared total reset to zero for
    /// this call.
    /// </summary>
    private void CopyInitializedFullColumnWithParentHeightCacheCore(bool tint,float width,int? cursor,IReadOnlyDictionary<BiomeDefinition,ContentKey> keys,VoxelFrozenNativeBiomeContext nativeContext,long paidBytes,out VoxelFrozenColumnInputs snapshot,bool includeCaves=false){snapshot=null;
        long expected=includeCaves?InitializedFullColumnWithCavesAndParentHeightCacheRetainedBytes():InitializedFullColumnWithParentHeightCacheRetainedBytes();if(paidBytes!=expected)RejectHeight();
        _heightBusy=true;_heightConstructionWork=0L;_heightConstructing=true;VoxelFrozenColumnInputs.ParentHeightImage image=null;
        try{
            FieldInfo generation=typeof(TerrainDefaultGenerator).GetField("generation",HeightFields);
            var plan=NewHeightWork();ParentCopyClock(ref plan);RequireCurrentCore();_heightCopySeed=NativeRootSeedInputs.Capture(_environment,unchecked((uint)_world.seed),_budget);plan.Tick(64L);if(_heightCopySeed.ContextHash!=nativeContext.SeedContextHash)RejectHeight();Array zones=CheckParentCopyContext(tint,width,cursor,keys,nativeContext,generation,ref plan);var s=_heightShape;
            snapshot=VoxelFrozenColumnInputs.CaptureInitializedFullColumn(_terrain,_world,tint,width,cursor,keys,_hex,nativeContext);
            // Counts and cache counters are copied as captured; for the comparer, only whether it
            // was the default is recorded.
            image=snapshot.AttachParentHeightImage();image.D=s.D;image.N=s.N;image.A=s.A;image.C=s.C;image.O=s.O;image.R=s.R;image.Used=s.Used;image.Free=s.Free;image.FreeList=s.FreeList;image.Version=s.Version;image.Max=s.Max;image.Evictions=s.Evictions;image.DefaultComparer=ReferenceEquals(s.Comparer,EqualityComparer<long>.Default);
            // References are replaced by node indices, and the generator's private generation
            // counter is recorded so it can be compared at the end.
            image.Head=HeightNodeId(s.Head,ref plan);image.Tail=HeightNodeId(s.Tail,ref plan);image.Generation=(int)generation.GetValue(_terrain);
            // A role without a biome gets an empty key and generation 0.
            image.Roles=new VoxelFrozenColumnInputs.ParentHeightRole[s.O];for(int i=0;i<s.O;i+=1){plan.Tick();HeightRole role=_heightRoles[i];image.Roles[i]=new VoxelFrozenColumnInputs.ParentHeightRole{Key=role.Alias<0?new ContentKey():_heightBiomes[role.Alias].Key,Generation=(object)role.Native==null?0:role.Native.biomeGeneration};}
            image.Slots=new VoxelFrozenColumnInputs.ParentHeightSlot[s.D];image.Buckets=new int[s.D];image.Nodes=new VoxelFrozenColumnInputs.ParentHeightNode[s.N];image.Arrays=new VoxelFrozenColumnInputs.ParentHeightArray[s.A];image.Cells=new VoxelFrozenColumnInputs.ParentHeightCell[s.C];
            for(int i=0;i<s.D;i+=1){plan.Tick();HeightSlot slot=_heightSlots[i];image.Slots[i]=new VoxelFrozenColumnInputs.ParentHeightSlot{Key=slot.Key,Hash=slot.Hash,Next=slot.Next,Node=slot.Value==null?-1:HeightNodeId(slot.Value,ref plan)};image.Buckets[i]=_heightBuckets[i];}
            for(int i=0;i<s.N;i+=1){plan.Tick();HeightNode node=_heightNodes[i];image.Nodes[i]=new VoxelFrozenColumnInputs.ParentHeightNode{Key=node.Key,Slot=node.Slot,Previous=HeightNodeId(node.Prev,ref plan),Next=HeightNodeId(node.Next,ref plan),Array=node.ArrayId,Ready=node.Ready,Filling=node.Filling};}
            for(int i=0;i<s.A;i+=1){plan.Tick();image.Arrays[i]=new VoxelFrozenColumnInputs.ParentHeightArray{Offset=_heightArrays[i].Offset,Length=_heightArrays[i].Length};}
            // Cell biome aliases are replaced by role indices through ParentRoleForAlias.
            for(int i=0;i<s.C;i+=1){plan.Tick();HeightCell cell=_heightCells[i];image.Cells[i]=new VoxelFrozenColumnInputs.ParentHeightCell{Height=cell.Height,Moisture=cell.Moisture,Mix=cell.Mix,Primary=ParentRoleForAlias(cell.Primary,ref plan),Secondary=ParentRoleForAlias(cell.Secondary,ref plan)};}
            if(includeCaves)AttachOwnedCavesImage(snapshot);
            // The same zone array instance must still be present, the seed must still be current,
            // and neither the generator generation nor any role biome's generation may have moved.
            ParentCopyClock(ref plan);RequireCurrentCore();if(!ReferenceEquals(CheckParentCopyContext(tint,width,cursor,keys,nativeContext,generation,ref plan),zones))RejectHeight();_heightCopySeed.RequireCurrent();plan.Tick(64L);if(_heightCopySeed.ContextHash!=nativeContext.SeedContextHash||(int)generation.GetValue(_terrain)!=image.Generation)RejectHeight();for(int i=0;i<s.O;i+=1){plan.Tick();BiomeDefinition native=_heightRoles[i].Native;if((object)native!=null&&native.biomeGeneration!=image.Roles[i].Generation)RejectHeight();}
            // The seed capture is released only after every check passes. On failure the handler
            // clears the image, closes any captured caves and disposes the seed, wrapping a
            // disposal failure in ConstructionFailure.
            _heightCopySeed.Dispose();_heightCopySeed=null;
        }catch(Exception error){if(image!=null)image.Clear();if(includeCaves&&snapshot!=null)snapshot.CloseCapturedCaves();if(_heightCopySeed!=null){try{_heightCopySeed.Dispose();_heightCopySeed=null;}catch(Exception cleanup){throw new ConstructionFailure(error,cleanup,this);}}throw;}
        finally{_heightConstructing=false;_heightBusy=false;}
    }
    /// <summary>
    /// Unity objects use the overloaded inequality, which is false for destroyed objects; any other
    /// value gets a plain null check.
    /// </summary>
    private static bool IsLive(object value){var o=value as UnityEngine.Object;return (object)o!=null?o!=null:value!=null;}
    internal static NativeRootColumnInputs Capture(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content,NativeStorageBudget budget){
        // Capture without cave or height enrollment.
        return CaptureCore(environment,preset,registry,content,budget,false,null);
    }
    internal static NativeRootColumnInputs CaptureWithCaves(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content,NativeStorageBudget budget){
        return CaptureCore(environment,preset,registry,content,budget,true,null);
    }
    internal static NativeRootColumnInputs CaptureWithHeightCache(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline originalDeadline){
        // The height-cache variants require the caller's deadline, which bounds all later metered
        // inspection and copy work.
        if(originalDeadline==null)throw new ArgumentNullException("originalDeadline");
        return CaptureCore(environment,preset,registry,content,budget,false,originalDeadline);
    }
    internal static NativeRootColumnInputs CaptureWithCavesAndHeightCache(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content,NativeStorageBudget budget,NativeDeadline originalDeadline){
        if(originalDeadline==null)throw new ArgumentNullException("originalDeadline");
        return CaptureCore(environment,preset,registry,content,budget,true,originalDeadline);
    }
    /// <summary>
    /// Shared capture: reserves scratch, validates the context, counts the inventory, reserves an
    /// estimate covering column, cave and height data, then scans to build pins and digest. With
    /// height enrollment the instance is created first, because inspection uses its fields and its
    /// meter. Scratch and ticket ownership move into the instance once it exists, so Dispose can
    /// release them.
    /// </summary>
    private static NativeRootColumnInputs CaptureCore(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content,NativeStorageBudget budget,bool captureCaves,
        NativeDeadline heightDeadline){
        if(budget==null)
            throw new ArgumentNullException("budget");
        bool adminitHeight=heightDeadline!=null;
        IDisposable scratch=null;IDisposable ticket=null;NativeRootColumnInputs owner=null;
        try{
            scratch=budget.ReserveAuthorityProof(ScratchBytes);
            if(adminitHeight){owner=new NativeRootColumnInputs{_environment=environment,_world=environment==null?null:environment.world,_preset=preset,_registry=registry,_content=content,_budget=budget};owner._constructionScratch=scratch;scratch=null;owner.BeginHeightCapture(heightDeadline);}
            CheckContext(environment,preset,registry,content);
            TerrainDefaultGenerator terrain=(TerrainDefaultGenerator)environment.world.terrainGenerator;
            VoxelPostInit2DQueryCaches.RequireCurrent(terrain);
            int biomes,zones,arrays,keys,keyBytes;Count(environment.world,terrain,preset,out biomes,out zones,out arrays,out keys,out keyBytes);
            // The estimate is 16384, plus 1024 per step and per biome, 256 per zone, sample array
            // and key, and 4 per key byte. For example, 3 steps, 4 biomes, 10 zones, 4 arrays, 3
            // keys and 45 key bytes give 28,084 bytes.
            long estimate=checked(16384L+1024L*terrain.Steps.Length+1024L*biomes+256L*zones+256L*arrays+256L*keys+4L*keyBytes);
            // Caves are inspected before the reservation so their retained size can be included;
            // CaptureCaves later re-inspects and requires the same counts.
            CavesShape caves=captureCaves?InspectCaves(environment,terrain,preset):default(CavesShape);
            if(captureCaves)estimate=checked(estimate+VoxelFrozenCavesImage.RetainedBytes(caves.Count,caves.Unique));
            HeightShape height=adminitHeight?owner.InspectHeightSource():default(HeightShape);
            if(adminitHeight)estimate=checked(estimate+HeightRetainedBytes(height));
            ticket=budget.ReserveAuthorityProof(estimate);
            if(owner==null)
                owner=new NativeRootColumnInputs{_environment=environment,_world=environment.world,_terrain=terrain,_preset=preset,_registry=registry,_content=content,_budget=budget};
            owner._terrain=terrain;
            // Enrolled captures hand the ticket, and the scratch if it has not moved already, to
            // the instance here, so later failures are cleaned up through owner.Dispose.
            if(captureCaves|adminitHeight){owner._retained=ticket;ticket=null;if(scratch!=null){owner._constructionScratch=scratch;scratch=null;}}
            owner._keys=SelectedKeys(preset,keys);
            // The initial capacity matches the pins Scan records per step, biome and key.
            var pins=new List<SourcePin>(16+terrain.Steps.Length*5+biomes*3+keys);
            owner._digest=owner.Scan(pins,false);
            // The digest's hex form is lowercase with no separators.
            owner._pins=pins.ToArray();owner._hex=BitConverter.ToString(owner._digest).Replace("-","").ToLowerInvariant();
            if(captureCaves|adminitHeight){
                if(captureCaves)owner.CaptureCaves(caves);
                if(adminitHeight)owner.CaptureHeightSource(height);
                // A full check after enrolling confirms the enrolled state and the column digest
                // agree; only then are the alias workspace and the scratch reservation released.
                owner.RequireCurrentCore();if(adminitHeight)owner.RetireHeightAliasWorkspace();owner._constructionScratch.Dispose();owner._constructionScratch=null;
            }else{
                // Plain captures keep only the estimate ticket and release the scratch reservation
                // immediately.
                owner._retained=ticket;ticket=null;
                scratch.Dispose();scratch=null;
            }
            return owner;
        }catch(Exception error){
            // Enrolled captures that already have an instance rely on its Dispose; if that throws,
            // both errors and the instance travel together in ConstructionFailure.
            if((captureCaves|adminitHeight)&&owner!=null){try{owner.Dispose();}catch(Exception cleanup){throw new ConstructionFailure(error,cleanup,owner);}throw;}
            // Otherwise the instance, scratch and ticket are released in nested finally blocks, so
            // each release runs even if an earlier one throws.
            try{if(owner!=null)owner.Dispose();}finally{try{if(scratch!=null)scratch.Dispose();}finally{if(ticket!=null)ticket.Dispose();}}
            throw;
        }
    }
    /// <summary>
    /// Reserves 131072 bytes for the prepared validator, and ticket ownership moves into the
    /// validator before Initialize. On failure, whichever object holds the ticket is disposed, and
    /// a disposal failure is wrapped together with that object in PreparedConstructionFailure.
    /// </summary>
    internal IDisposable PrepareCurrentValidation(){CheckAlive();if(_heightEnrolled||_cavesEnrolled)throw new InvalidOperationException("Prepared column profile excludes height/cave enrollment.");IDisposable ticket=_budget.ReserveAuthorityProof(131072L);PreparedValidation prepared=null;try{prepared=new PreparedValidation(this,ticket);ticket=null;prepared.Initialize();return prepared;}catch(Exception error){IDisposable cleanup=prepared??ticket;try{if(cleanup!=null)cleanup.Dispose();}catch{throw new PreparedConstructionFailure(error,cleanup);}throw;}}
    internal string Digest{get{CheckAlive();return _hex;}}
    /// <summary>
    /// Holds ScratchBytes for the duration of the check. Height-enrolled sources also use
    /// _heightBusy to refuse reentry, such as a call made from inside a running copy.
    /// </summary>
    internal void RequireCurrent(){CheckAlive();if(!_heightEnrolled){using(var proof=_budget.ReserveAuthorityProof(ScratchBytes))RequireCurrentCore();return;}if(_heightBusy)throw new InvalidOperationException("Column source observation is busy.");_heightBusy=true;try{using(var proof=_budget.ReserveAuthorityProof(ScratchBytes))RequireCurrentCore();}finally{_heightBusy=false;}}
    /// <summary>
    /// Order: height key preflight, context, world and generator identity, query caches, inventory
    /// counts, then a validate-mode Scan whose digest must match byte for byte, and finally the
    /// cave and height comparisons. Scan stops early when any pinned reference or its liveness
    /// differs.
    /// </summary>
    private void RequireCurrentCore(StreamHash prepared=null){
        CheckAlive();
        if(_heightEnrolled){var plan=NewHeightWork();PreflightHeightKeys(ref plan);}
        CheckContext(_environment,_preset,_registry,_content);
        if(!ReferenceEquals(_environment.world,_world)||!ReferenceEquals(_world.terrainGenerator,_terrain))
            throw new InvalidOperationException("Native column world/generator changed.");
        VoxelPostInit2DQueryCaches.RequireCurrent(_terrain);
        int biomes,zones,arrays,keys,keyBytes;Count(_world,_terrain,_preset,out biomes,out zones,out arrays,out keys,out keyBytes);
        // Only the number of distinct keys is compared here; Scan checks their order and values.
        if(keys!=_keys.Length)throw new InvalidOperationException("Selected biome keys changed.");
        byte[] now=Scan(null,true,prepared);
        for(int i=0;i<now.Length;i+= 1)if(now[i]!=_digest[i])throw new InvalidOperationException("Observed native column data changed.");
        if(_cavesEnrolled)RequireCavesCurrentCore();
        if(_heightEnrolled)CompareHeightSource();
    }
    /// <summary>
    /// Requires an initialized environment with a world, every registry present, and an initialized
    /// generator of exactly TerrainDefaultGenerator or VoxelPlay4LayeredTerrainGenerator.
    /// </summary>
    private static void CheckContext(VoxelPlayEnvironment environment,VoxelPlay4WorldGenerationPreset preset,
        VoxelPlay4WorldContentRegistry registry,FrozenContentRegistry content){
        if(environment==null||!environment.initialized||environment.world==null||preset==null||registry==null||content==null)
            throw new InvalidOperationException("Initialized native column context is unavailable.");
        VoxelPlayTerrainGenerator generator=environment.world.terrainGenerator;
        if(generator==null||!generator.isInitialized||
            (generator.GetType()!=typeof(TerrainDefaultGenerator)&&
                generator.GetType()!=typeof(VoxelPlay4LayeredTerrainGenerator)))
            throw new InvalidOperationException("Unsupported or uninitialized native 2D column generator.");
    }
    /// <summary>
    /// Measures the inventory and enforces caps: 256 steps, 256 biomes including the default, and
    /// 4096 zones. Sample arrays are capped at 257 distinct arrays holding 1,048,576 floats, and
    /// keys at 256 distinct keys of at most 512 UTF-8 bytes each. The results size the budget
    /// estimate and the pin list.
    /// </summary>
    private static void Count(WorldDefinition world,TerrainDefaultGenerator terrain,VoxelPlay4WorldGenerationPreset preset,
        out int biomes,out int zones,out int arrays,out int keys,out int keyBytes){
        if(terrain.Steps==null||terrain.Steps.Length>256||world.biomes==null||
            world.biomes.Length+(world.defaultBiome==null?0:1)>256||
            preset.BiomeKeys.Count>256)
            throw new InvalidOperationException("Native column graph exceeds bounded inventory.");
        biomes=world.biomes.Length+(world.defaultBiome==null?0:1);zones=0;
        for(int i=0;i<biomes;i+= 1){
            BiomeDefinition biome=i<world.biomes.Length?world.biomes[i]:world.defaultBiome;
            if(biome==null||biome.zones==null||biome.zones.Length>4096)
                throw new InvalidOperationException("Malformed native biome zones.");
            zones=checked(zones+biome.zones.Length);if(zones>4096)throw new InvalidOperationException("Native zone cap exceeded.");
        }
        arrays=0;long elements=0;
        // Index Steps.Length is the moisture samples. Arrays shared by several steps count once,
        // and a 64×64 step contributes 4096 elements.
        for(int i=0;i<=terrain.Steps.Length;i+= 1){
            int size;float[] values=SamplesAt(terrain,i,out size);
            if(values==null){if(size!=0)throw new InvalidOperationException("Null native samples have a nonzero dimension.");continue;}
            if(size<=0||size>1024||(long)size*size!=values.Length)throw new InvalidOperationException("Malformed native sample dimensions.");
            bool duplicate=false;for(int j=0;j<i;j+= 1)if(ReferenceEquals(values,SamplesAt(terrain,j,out int ignored))){duplicate=true;break;}
            if(!duplicate){arrays+= 1;elements+=values.Length;}
            if(arrays>257||elements>1048576)throw new InvalidOperationException("Native sample cap exceeded.");
        }
        keys=0;keyBytes=0;
        for(int i=0;i<=preset.BiomeKeys.Count;i+= 1){
            ContentKey key=KeyAt(preset,i);
            // Listed keys must be valid; the trailing default key may be invalid and is then
            // skipped.
            if(!key.IsValid){if(i<preset.BiomeKeys.Count)throw new InvalidOperationException("Invalid selected biome key.");continue;}
            bool duplicate=false;for(int j=0;j<i;j+= 1)if(key==KeyAt(preset,j)){duplicate=true;break;}
            if(duplicate)continue;
            int byteCount=Encoding.UTF8.GetByteCount(key.ToString());
            if(byteCount>512||++keys>256)
                throw new InvalidOperationException("Native biome key cap exceeded.");
            keyBytes=checked(keyBytes+byteCount);
        }
    }
    /// <summary>
    /// Index Count addresses the default biome key after the listed ones.
    /// </summary>
    private static ContentKey KeyAt(VoxelPlay4WorldGenerationPreset preset,int i)
    { return i>=preset.BiomeKeys.Count?preset.DefaultBiomeKey:preset.BiomeKeys[i]; }
    /// <summary>
    /// Collects distinct valid keys in order of first appearance, with the default last unless it
    /// repeats a listed key. count must come from Count so the array is filled exactly.
    /// </summary>
    private static ContentKey[] SelectedKeys(VoxelPlay4WorldGenerationPreset preset,int count){
        var result=new ContentKey[count];int used=0;
        for(int i=0;i<=preset.BiomeKeys.Count;i+= 1){
            ContentKey key=KeyAt(preset,i);if(!key.IsValid)continue;
            bool duplicate=false;for(int j=0;j<used;j+= 1)if(result[j]==key){duplicate=true;break;}if(!duplicate)result[used++]=key;
        }
        return result;
    }
    /// <summary>
    /// Reads a non-public instance field of TerrainDefaultGenerator by name.
    /// </summary>
    private static object Protected(TerrainDefaultGenerator terrain,string name){return typeof(TerrainDefaultGenerator).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(terrain);}
    /// <summary>
    /// The index after the last step yields the moisture samples and their texture size.
    /// </summary>
    private static float[] SamplesAt(TerrainDefaultGenerator terrain,int i,out int size){
        if(i<terrain.Steps.Length){size=terrain.Steps[i].noiseTextureSize;return terrain.Steps[i].noiseValues;}
        size=(int)Protected(terrain,"noiseMoistureTextureSize");return (float[])Protected(terrain,"moistureValues");
    }
    /// <summary>
    /// One pass serves both capture and validation. Every Pin and hash write happens in a fixed
    /// order, so in validate mode the pin at each position must be the recorded reference. The
    /// leading text label keeps this digest apart from other inputs hashed the same way. A prepared
    /// hash is reset and left undisposed for reuse; otherwise a fresh hash is created and disposed
    /// here.
    /// </summary>
    private byte[] Scan(List<SourcePin> capture,bool validate,StreamHash prepared=null){
        int pin=0;var hash=prepared??new StreamHash();
        try{
            if(prepared!=null)hash.Reset();hash.Text("IxdeZa.POST-native-Init.NumericColumnData.v1");
            Pin(_world,capture,validate,ref pin);Pin(_terrain,capture,validate,ref pin);Pin(VoxelPlay4LayeredTerrainGenerator.AuthoringSource(_terrain),capture,validate,ref pin);Pin(_terrain.Steps,capture,validate,ref pin);
            Pin(_world.biomes,capture,validate,ref pin);Pin(_terrain.moisture,capture,validate,ref pin);Pin(Protected(_terrain,"lastMoistureTextureLoaded"),capture,validate,ref pin);
            WriteScalars(hash,typeof(TerrainDefaultGenerator),_terrain);hash.Int(_terrain.Steps.Length);
            for(int i=0;i<_terrain.Steps.Length;i+= 1){
                StepData step=_terrain.Steps[i];
                // ArgumentException from operation and reference validation is reported as
                // InvalidOperationException; references are checked only for enabled steps.
                try{VoxelFrozenColumnInputs.ValidateOperation<TerrainStepType>(step.operation);if(step.enabled)VoxelFrozenColumnInputs.ValidateReferences(step,i,_terrain.Steps.Length);}catch(ArgumentException error){throw new InvalidOperationException("Unsupported native graph input.",error);}WriteScalars(hash,typeof(StepData),step);Pin(step.noiseTexture,capture,validate,ref pin);Pin(step.lastTextureLoaded,capture,validate,ref pin);Pin(step.terrainData,capture,validate,ref pin);Pin(step.lastTerrainDataLoaded,capture,validate,ref pin);WriteSamples(hash,step.noiseValues,step.noiseTextureSize,capture,validate,ref pin);
            }
            int moistureSize;WriteSamples(hash,SamplesAt(_terrain,_terrain.Steps.Length,out moistureSize),moistureSize,capture,validate,ref pin);
            // Selected keys must appear in the order captured in _keys, and each must resolve to
            // an active Biome declaration whose biome is already loaded.
            int seen=0;for(int i=0;i<=_preset.BiomeKeys.Count;i+= 1){ContentKey key=KeyAt(_preset,i);if(!key.IsValid)continue;bool duplicate=false;for(int j=0;j<i;j+= 1)if(key==KeyAt(_preset,j)){duplicate=true;break;}if(duplicate)continue;if(seen>=_keys.Length||key!=_keys[seen++])throw new InvalidOperationException("Selected biome key order changed.");IxdeZa.Core.Kernel.ContentHandle handle=default(IxdeZa.Core.Kernel.ContentHandle);BiomeDefinition biome=null;if(!_content.TryResolve(key,ref handle)||_content.GetDeclaration(handle).Kind!=ContentKind.Biome||!_registry.TryGetLoadedBiome(key,out biome))throw new InvalidOperationException("Selected biome must be active and already loaded.");Pin(biome,capture,validate,ref pin);hash.Text(key.ToString());}
            // The biome count and the tint flag are hashed before the per-biome records.
            hash.Int(_world.biomes.Length);hash.Int(_environment.enableBiomeTinting?1:0);
            // The extra iteration covers the default biome, which may be null and is then recorded
            // as 0.
            for(int i=0;i<=_world.biomes.Length;i+= 1){
                BiomeDefinition biome=i<_world.biomes.Length?_world.biomes[i]:_world.defaultBiome;Pin(biome,capture,validate,ref pin);
                hash.Int(biome==null?0:1);
                if(biome!=null){
                    var runtimeSource=VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(biome);
                    if(runtimeSource==null)throw new InvalidOperationException("Native biome source is no longer live.");
                    Pin(runtimeSource,capture,validate,ref pin);Pin(biome.zones,capture,validate,ref pin);
                    // Exactly one selected key must load the biome's runtime source; zero matches
                    // or several matches both fail.
                    int owned=0;ContentKey key=default(ContentKey);BiomeDefinition loaded=null;foreach(ContentKey candidate in _keys){if(_registry.TryGetLoadedBiome(candidate,out loaded)&&ReferenceEquals(loaded,runtimeSource)){owned+=1;key=candidate;}}
                    if(owned!=1)throw new InvalidOperationException("Native biome source requires one genuine selected key.");hash.Text(key.ToString());hash.Int(biome.zones.Length);Color32 tint=biome.terrainTintColor;hash.Int(tint.r);hash.Int(tint.g);hash.Int(tint.b);hash.Int(tint.a);
                    // Zone bounds are hashed as float bits, and a NaN or infinite bound aborts the
                    // scan.
                    foreach(BiomeZone zone in biome.zones){hash.Int(zone.underground?1:0);hash.Float(zone.altitudeMin);hash.Float(zone.altitudeMax);hash.Float(zone.moistureMin);hash.Float(zone.moistureMax);hash.Float(zone.temperatureMin);hash.Float(zone.temperatureMax);}
                }
            }
            // In validate mode the pin count must also match, which catches references added at
            // the end of the list.
            if(validate&&pin!=_pins.Length)throw new InvalidOperationException("Native graph reference inventory changed.");
            return hash.Finish();
        }finally{
            if(prepared==null)hash.Dispose();
        }
    }
    /// <summary>
    /// Capture mode appends a pin; validate mode requires the same reference and liveness at the
    /// same position. Both modes then advance the index.
    /// </summary>
    private void Pin(object value,List<SourcePin> capture,bool validate,ref int index){
        if(validate){
            if(index>=_pins.Length||!ReferenceEquals(_pins[index].Reference,value)||_pins[index].Live!=IsLive(value))
                throw new InvalidOperationException("Native column source liveness or array identity changed.");
        }else capture.Add(new SourcePin(value));
        index+= 1;
    }
    private void WriteSamples(StreamHash hash,float[] values,int size,List<SourcePin> capture,bool validate,ref int pin){
        // The size and the length (-1 for a null array) come before the values, so null and empty
        // arrays hash differently.
        Pin(values,capture,validate,ref pin);hash.Int(size);hash.Int(values==null?-1:values.Length);
        if(values!=null)foreach(float value in values)hash.Float(value);
    }
    /// <summary>
    /// Hashes public instance fields in ordinal name order, so the digest does not depend on
    /// reflection order. NonSerialized fields, names starting with "editor" and non-scalar types
    /// are skipped, and each kept field adds its name, full type name and value.
    /// </summary>
    private static void WriteScalars(StreamHash hash,Type type,object value){
        FieldInfo[] fields=type.GetFields(Fields);
        if(fields.Length>128)throw new InvalidOperationException("Native scalar inventory cap exceeded.");
        Array.Sort(fields,(a,b)=>StringComparer.Ordinal.Compare(a.Name,b.Name));
        foreach(FieldInfo field in fields){
            if(field.IsNotSerialized||field.Name.StartsWith("editor",StringComparison.Ordinal)||!VoxelFrozenColumnInputs.Scalar(field.FieldType))continue;
            hash.Text(field.Name);hash.Text(field.FieldType.FullName);
            object scalar=field.GetValue(value);
            // Floats and Vector2 components go through Float, so non-finite values abort. A uint
            // is reinterpreted, a bool becomes 0 or 1, and other scalars such as enums go through
            // Convert.ToInt32.
            if(scalar is float f)hash.Float(f);
            else if(scalar is Vector2 xy){hash.Float(xy.x);hash.Float(xy.y);}
            else if(scalar is Vector3Int xyz){hash.Int(xyz.x);hash.Int(xyz.y);hash.Int(xyz.z);}
            else if(scalar is uint unsigned)hash.Int(unchecked((int)unsigned));
            else if(scalar is bool enabled)hash.Int(enabled?1:0);
            else hash.Int(Convert.ToInt32(scalar));
        }
    }
    /// <summary>
    /// Checks that the call is on the owning thread and that the instance is not closed. It also
    /// checks that no before-paint call has consumed the instance or left results outside a running
    /// call, and that a height-enrolled source is not in the middle of disposal.
    /// </summary>
    private void CheckAlive(){
        if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Column inputs belong to their original thread.");
        if(_closed)throw new ObjectDisposedException("NativeRootColumnInputs");
        if(_beforePaintPhase>=3||!_beforePaintBusy&&(_beforePaintResult!=null||_beforePaintPendingMetadata!=null||_beforePaintSeed!=null))
            throw new InvalidOperationException("Column source was consumed by before-paint execution or retains pending cleanup.");
        if(_heightEnrolled&&_disposing)throw new InvalidOperationException("Column inputs are being disposed.");
    }
    /// <summary>
    /// Releases in dependency order: before-paint storage, height and cave state, references, the
    /// copy seed, the alias workspace tickets, the construction scratch and finally the retained
    /// ticket. _closed is set first, so calls made during the release fail in CheckAlive.
    /// </summary>
    public void Dispose(){
        if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Column inputs belong to their original thread.");
        if(_disposing||_heightBusy||_beforePaintBusy)throw new InvalidOperationException("Column inputs are busy.");
        _disposing=true;_closed=true;
        try{ClearBeforePaintOwnedStorage();ClearHeightSource();ClearCavesSource();_environment=null;_world=null;_terrain=null;_preset=null;_registry=null;_content=null;_budget=null;_pins=null;_keys=null;_digest=null;_hex=null;if(_heightCopySeed!=null){_heightCopySeed.Dispose();_heightCopySeed=null;}RefundHeightAliasWorkspace();if(_constructionScratch!=null){_constructionScratch.Dispose();_constructionScratch=null;}if(_retained!=null){_retained.Dispose();_retained=null;}}finally{_disposing=false;}
    }
    /// <summary>
    /// Owns everything one before-paint call produced: a metadata ticket, the frozen snapshot and
    /// its ticket, the before encoding and its allocation, and briefly the comparison encoding.
    /// Readers require completion, and the before encoding can be installed into one child chunk,
    /// once.
    /// </summary>
    internal sealed class BeforePaintResult:IDisposable {
        private NativeStorageBudget _budget; private IDisposable _metadata;
        internal VoxelFrozenColumnInputs SnapshotValue; internal IDisposable SnapshotTicket;
        internal byte[] _beforeBytes; internal byte[] CompareBytes;
        internal NativeStorageBudget.PayloadAllocation BeforeTicket,CompareTicket;
        private readonly Vector3d _position; private readonly bool _beforeSmooth,_beforeAbove;
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        private bool _completed,_retiring,_closed,_installing,_claimed,_painted,_afterSmooth,_afterAbove;
        internal BeforePaintResult(NativeStorageBudget budget,IDisposable metadata,Vector3d position,bool smooth,bool above){_budget=budget;_metadata=metadata;_position=position;_beforeSmooth=smooth;_beforeAbove=above;}
        /// <summary>
        /// Rejects use from another thread, before Complete, and during or after Dispose.
        /// </summary>
        private void RequireLive(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Before-paint result belongs to its capture thread.");if(_retiring||_closed||!_completed)throw new InvalidOperationException("Before-paint result is incomplete or retired.");}
        internal VoxelFrozenColumnInputs Snapshot{get{RequireLive();return SnapshotValue;}}
        internal bool BeforeSmooth{get{RequireLive();return _beforeSmooth;}}
        internal bool BeforeAbove{get{RequireLive();return _beforeAbove;}}
        internal bool Painted{get{RequireLive();return _painted;}}
        internal bool AfterSmooth{get{RequireLive();return _afterSmooth;}}
        internal bool AfterAbove{get{RequireLive();return _afterAbove;}}
        /// <summary>
        /// Records the paint return value and the chunk flags observed after painting.
        /// </summary>
        internal void Complete(bool painted,bool smooth,bool above){_painted=painted;_afterSmooth=smooth;_afterAbove=above;_completed=true;}
        internal void InstallBeforeInto(VoxelFrozenColumnInputs.PaintNumericInstallation installation,VoxelChunk chunk){
            // The chunk must sit at the captured position, and the result must not already be
            // claimed or in the middle of installing.
            RequireLive();if(_installing||_claimed||installation==null||chunk==null||!BeforePositionEqual(_position,chunk.position))throw new InvalidOperationException("Before-paint child differs from its one unconsumed source result.");
            // Claimed is set before installing, so even a failed install leaves the result
            // unusable for a second child.
            installation.RequireBeforeChunkSourceBudget(_budget);_installing=true;_claimed=true;
            try{installation.InstallInitializedBeforeChunkInputs(chunk,_beforeBytes,_beforeSmooth,_beforeAbove);}finally{_installing=false;}
        }
        internal void ClearComparison(){if(CompareBytes!=null)Array.Clear(CompareBytes,0,CompareBytes.Length);CompareBytes=null;if(CompareTicket!=null){CompareTicket.Dispose();CompareTicket=null;}}
        /// <summary>
        /// Repeated calls return early. Byte arrays are zeroed before being dropped, and each
        /// ticket is released after the data it covers.
        /// </summary>
        public void Dispose(){
            if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Before-paint result belongs to its capture thread.");
            if(_closed)return;
            if(_installing)throw new InvalidOperationException("Before-paint result is being consumed.");
            _retiring=true;ClearComparison();
            if(SnapshotValue!=null){SnapshotValue.CloseCapturedParentHeightCache();SnapshotValue.CloseNativeBiomeContext();SnapshotValue=null;}
            if(SnapshotTicket!=null){SnapshotTicket.Dispose();SnapshotTicket=null;}
            if(_beforeBytes!=null)Array.Clear(_beforeBytes,0,_beforeBytes.Length);_beforeBytes=null;
            if(BeforeTicket!=null){BeforeTicket.Dispose();BeforeTicket=null;}
            _budget=null;if(_metadata!=null){_metadata.Dispose();_metadata=null;}_closed=true;
        }
    }
    /// <summary>
    /// Overlays a float and an int at offset 0 to read a float's bit pattern, with the same result
    /// as BitConverter.SingleToInt32Bits.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct FloatBits { [FieldOffset(0)] internal float Value;[FieldOffset(0)] internal int Bits; }
    /// <summary>
    /// Its marshaled size is bounded at the start of CaptureAndPaintInitializedBeforeChunk.
    /// </summary>
    private struct BeforePaintControlLayout { internal IntPtr Budget,Snapshot,SnapshotTicket,Bytes,PayloadTicket,Metadata,CompareBytes,CompareTicket,SourceResult,SourcePending,Seed;
        internal Vector3d Position;internal int Thread,Phase;internal bool Busy,Claimed,Completed,Retiring,Closed,BeforeSmooth,BeforeAbove,Painted,AfterSmooth,AfterAbove; }
    /// <summary>
    /// Its unmanaged size is bounded at 512 bytes by HeightMetadata.Initialize.
    /// </summary>
    private struct HeightOwnerPayload { internal bool Enrolled,Busy; internal long End; internal HeightShape Shape; internal HeightMetadata Metadata; internal HeightSlot[] Slots; internal int[] Buckets; internal HeightNode[] Nodes; internal HeightArray[] Arrays;
        internal HeightCell[] Cells; internal HeightBiome[] Biomes; internal HeightBinding[] Bindings; internal HeightRole[] Roles; internal int BiomeCount;
        internal BiomeDefinition[] AliasCurrent,AliasReplacement; internal IDisposable AliasCurrentTicket,AliasReplacementTicket;
        internal int AliasCount;internal long ConstructionWork;internal bool Constructing;internal NativeDeadline OriginalDeadline;
        internal NativeRootSeedInputs CopySeed;
        internal object BeforeResult,BeforePending,BeforeSeed;
        internal int BeforePhase; internal bool BeforeBusy; }
}
}
