/*
 * Collects the sorted, duplicate-free set of up to 256 chunk coordinates that one template
 * placement may read, then checks those chunks against a live VoxelPlay environment. Capture walks
 * each template cell, foundation extension steps and, when the catalogue has geometry, every chunk
 * a reach projection touches. The directory can then snapshot per-chunk availability into a
 * NativeTemplateSourceReadinessInventory, or bind the present VoxelChunk objects. Both read the
 * environment's private cachedChunks, chunksPool and chunksPoolLoadIndex fields through
 * reflection. Every use is pinned to the creating thread, the creating Unity frame and a
 * still-current catalogue borrow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Owns a growing reservation from one budget; after Capture returns, the caller owns the
    /// directory and must Dispose it, which releases that reservation.
    /// </summary>
    internal sealed class NativeTemplatePotentialReadDirectory : IDisposable
    {
        /// <summary>
        /// Initial reservation charged to the budget in Capture; BindPresentSources grows it
        /// further.
        /// </summary>
        private const long StorageBytes=3624L;
        /// <summary>
        /// Upper bound on Visit calls across one Capture, counting each address step and each
        /// projected chunk examined.
        /// </summary>
        private const int MaximumWork=16777216;
        /// <summary>
        /// Captured at construction; RequireOpen rejects any later call from another thread or a
        /// later Unity frame, so a directory is only usable within the frame it was captured.
        /// </summary>
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame=Time.frameCount;
        private NativeStorageBudget _budget;
        private NativeStorageBudget.GrowingReservation _storage;
        private NativePhysicalGeometryCatalogue _catalogue;
        private ChunkCoord[] _coordinates;
        private VoxelPlayEnvironment _environment;
        private Dictionary<long,CachedChunk> _cache;
        private VoxelChunk[] _pool;
        private VoxelChunk[] _sources;
        private int _count;
        private int _work;
        private bool _closed;
        private bool _disposing;
        /// <summary>
        /// Count and every coordinate index are in ascending ChunkCoord.CompareTo order, as kept by
        /// Insert.
        /// </summary>
        internal int Count {get{RequireOpen();return _count;}}
        internal ChunkCoord GetCoordinate(int index)
        {
            RequireOpen();
            if((uint)index>=(uint)_count) throw new ArgumentOutOfRangeException("index");
            return _coordinates[index];
        }
        /// <summary>
        /// Only valid after a bind; re-verifies all bound sources on each call, so a stale chunk
        /// throws instead of being returned.
        /// </summary>
        internal VoxelChunk GetPresentSource(int index)
        {
            RequirePresentSourcesCurrent();
            if((uint)index>=(uint)_count) throw new ArgumentOutOfRangeException("index");
            return _sources[index];
        }
        /// <summary>
        /// Reads a field of the environment by name, public or not; a missing field throws
        /// InvalidOperationException, while a present field of a different type is left to the
        /// caller's cast checks.
        /// </summary>
        private static object NativeField(
            VoxelPlayEnvironment environment,
            string name)
        {
            FieldInfo f=typeof(VoxelPlayEnvironment).GetField(
                name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
            if(f==null) throw new InvalidOperationException(
                "Potential READ native membership field unavailable: "+name);
            return f.GetValue(environment);
        }
        /// <summary>
        /// Produces a new inventory with one row per directory coordinate, in directory order,
        /// marked Present or Missing; the caller owns the returned inventory.
        /// </summary>
        internal NativeTemplateSourceReadinessInventory CaptureReadiness(
            VoxelPlayEnvironment environment,
            NativeStorageBudget budget)
        {
            RequireOpen();
            _catalogue.RequireExternalBinding(environment,budget);
            // The budget must be the very instance the directory was captured with, not just an
            // equal one.
            if(!ReferenceEquals(budget,_budget)) throw new InvalidOperationException("Readiness budget differs.");
            Dictionary<long,CachedChunk> cache;VoxelChunk[] pool;int loaded;
            ReadReadinessContainers(environment,out cache,out pool,out loaded);
            NativeTemplateSourceReadinessInventory result=NativeTemplateSourceReadinessInventory.Create(budget);
            try
            {
                for(int i=0;i<_count;i++)
                    result.Add(
                        _coordinates[i],
                        ReadAvailability(_coordinates[i],cache,pool,loaded));
                // Rechecked after the loop so a frame, thread or catalogue change during the scan
                // fails instead of returning rows.
                RequireOpen();return result;
            }
            catch(Exception operation)
            {
                // Disposing the partial inventory releases its reservation; if that disposal
                // itself throws, both errors travel together in CaptureCleanupFailure along with
                // the inventory.
                try{result.Dispose();}
                catch(Exception cleanup){throw new CaptureCleanupFailure(operation,cleanup,result);}
                throw;
            }
        }
        /// <summary>
        /// Rejects the containers unless the cache is exactly Dictionary&lt;long,CachedChunk&gt;
        /// with the default long comparer, the pool is a VoxelChunk array and the load index is an
        /// int within 0..pool.Length.
        /// </summary>
        private static void ReadReadinessContainers(
            VoxelPlayEnvironment environment,
            out Dictionary<long,CachedChunk> cache,
            out VoxelChunk[] pool,
            out int loaded)
        {
            cache=NativeField(environment,"cachedChunks")
                as Dictionary<long,CachedChunk>;
            pool=NativeField(environment,"chunksPool") as VoxelChunk[];
            object count=NativeField(environment,"chunksPoolLoadIndex");
            if(cache==null || cache.GetType()!=typeof(Dictionary<long,CachedChunk>)
                || !ReferenceEquals(cache.Comparer,EqualityComparer<long>.Default)
                || pool==null || !(count is int))
                throw new NotSupportedException("Readiness native membership containers are unsupported.");
            loaded=(int)count;
            if(loaded<0 || loaded>pool.Length)
                throw new NotSupportedException("Readiness pool header is unsupported.");
        }
        /// <summary>
        /// Missing means no cache row, a null row or a null chunk; a chunk that is found but
        /// inconsistent throws rather than counting as Missing.
        /// </summary>
        private static NativeTemplateSourceAvailability ReadAvailability(
            ChunkCoord coordinate,
            Dictionary<long,CachedChunk> cache,
            VoxelChunk[] pool,
            int loaded)
        {
            CachedChunk cached;
            if(!cache.TryGetValue(SourceHash(coordinate),out cached) || cached==null
                || cached.chunk==null) return NativeTemplateSourceAvailability.Missing;
            VoxelChunk chunk=cached.chunk;
            // A found chunk must sit in its own pool slot below the load index, hold 4096 voxels
            // and be centred at coordinate*16+8 on each axis; for example X=2 needs position.x 40.
            if(chunk.poolIndex<0 || chunk.poolIndex>=loaded || chunk.poolIndex>=pool.Length
                || !ReferenceEquals(pool[chunk.poolIndex],chunk) || chunk.voxels==null
                || chunk.voxels.Length!=4096
                || chunk.position.x!=coordinate.X*16d+8d
                || chunk.position.y!=coordinate.Y*16d+8d
                || chunk.position.z!=coordinate.Z*16d+8d)
                throw new NotSupportedException("Readiness source membership is unsupported.");
            // A consistent but unpopulated chunk is still reported Missing.
            return chunk.isPopulated
                ?NativeTemplateSourceAvailability.Present
                :NativeTemplateSourceAvailability.Missing;
        }
        /// <summary>
        /// Confirms an earlier certified inventory was built from this same coordinate list,
        /// comparing the count and then each coordinate by index.
        /// </summary>
        internal void RequireSameReadInventory(
            NativeTemplateSourceReadinessInventory historical,
            NativeStorageBudget originalBudget)
        {
            RequireOpen();
            if(!ReferenceEquals(originalBudget,_budget) || historical==null)
                throw new InvalidOperationException(
                    "Readiness inventory original budget differs.");
            historical.RequireCertifiedBudget(originalBudget);
            if(_count!=historical.Count) throw new InvalidOperationException(
                "Readiness READ inventory count changed.");
            for(int i=0;i<_count;i++) if(_coordinates[i]!=historical.GetCoordinate(i))
                throw new InvalidOperationException(
                    "Readiness READ inventory coordinate changed.");
        }
        internal bool TryBindPresentSourcesForReadiness(VoxelPlayEnvironment environment)
        { ChunkCoord ignored; return TryBindPresentSourcesWithFirstCurrentMissing(environment, out ignored); }
        /// <summary>
        /// Returns false without binding when any coordinate is not Present; firstMissing is then
        /// the lowest such coordinate in directory order, and stays a default ChunkCoord when all
        /// are present.
        /// </summary>
        internal bool TryBindPresentSourcesWithFirstCurrentMissing(
            VoxelPlayEnvironment environment,out ChunkCoord firstMissing)
        {
            firstMissing=new ChunkCoord();
            RequireOpen();_catalogue.RequireExternalBinding(environment,_budget);
            if(_sources!=null || _environment!=null)
                throw new InvalidOperationException(
                    "Readiness source directory is already bound.");
            Dictionary<long,CachedChunk> cache;VoxelChunk[] pool;int loaded;
            ReadReadinessContainers(environment,out cache,out pool,out loaded);
            bool ready=true;
            // The loop keeps going past the first missing chunk, so an inconsistent chunk later in
            // the list still throws.
            for(int i=0;i<_count;i++) if(ReadAvailability(_coordinates[i],cache,pool,loaded)
                !=NativeTemplateSourceAvailability.Present) { if(ready) firstMissing=_coordinates[i]; ready=false; }
            RequireOpen();if(!ready) return false;
            BindPresentSources(environment);RequirePresentSourcesBoundTo(environment,_budget);
            return true;
        }
        /// <summary>
        /// Binds only once per directory; the environment must be initialized and the catalogue
        /// bound to it under this budget.
        /// </summary>
        internal void BindPresentSources(VoxelPlayEnvironment environment)
        {
            RequireOpen();
            _catalogue.RequireExternalBinding(environment,_budget);
            if(_sources!=null || _environment!=null || environment==null
                || !environment.initialized)
                throw new InvalidOperationException(
                    "Potential READ source admission is unavailable or already bound.");
            Dictionary<long,CachedChunk> cache=NativeField(
                environment,"cachedChunks") as Dictionary<long,CachedChunk>;
            VoxelChunk[] pool=NativeField(environment,"chunksPool")
                as VoxelChunk[];
            if(cache==null || cache.GetType()!=typeof(Dictionary<long,CachedChunk>)
                || !ReferenceEquals(cache.Comparer,EqualityComparer<long>.Default)
                || pool==null)
                throw new InvalidOperationException(
                    "Potential READ native membership containers are unsupported.");
            // Grows the reservation before any source fields are set.
            _storage.Add(2088L);
            _environment=environment;_cache=cache;_pool=pool;
            _sources=new VoxelChunk[256];
            for(int i=0;i<_count;i++)
            {
                CachedChunk cached;
                // A row whose chunk is null is stored here and rejected by the
                // RequirePresentSourcesCurrent call below.
                if(!cache.TryGetValue(SourceHash(_coordinates[i]), out cached) || cached==null)
                    throw new InvalidOperationException("Potential READ physical source is unavailable: coordinate=" + _coordinates[i]
                        + ", index=" + i + ", count=" + _count + ", reason=cache-row-missing.");
                _sources[i]=cached.chunk;
            }
            RequirePresentSourcesCurrent();
        }
        /// <summary>
        /// Packs a coordinate into one long key for cachedChunks: X offset into 24 bits at bit 40,
        /// Y into 16 bits at bit 24 and Z into the low 24 bits. For (0,0,0) that is
        /// 8388608&lt;&lt;40 | 32768&lt;&lt;24 | 8388608; the cache lookups only find rows stored
        /// under this same packing.
        /// </summary>
        private static long SourceHash(ChunkCoord coordinate)
        {
            return ((long)(coordinate.X+8388608)&0xFFFFFFL)<<40
                |((long)(coordinate.Y+32768)&0xFFFFL)<<24
                |(long)(coordinate.Z+8388608)&0xFFFFFFL;
        }
/// <summary>
/// Throws unless the environment still uses the same cache and pool objects and each bound chunk is
/// still populated, consistent and referenced by its cache row.
/// </summary>
internal void RequirePresentSourcesCurrent()
        {
            RequireOpen();
            if(_environment==null || !_environment.initialized
                || _sources==null || !ReferenceEquals(NativeField(_environment,"cachedChunks"),_cache)
                || !ReferenceEquals(NativeField(_environment,"chunksPool"),_pool))
                throw new InvalidOperationException(
                    "Potential READ original physical source containers changed.");
            // The load index is reread on every check, because pool membership below it can change
            // between calls.
            int loaded=(int)NativeField(_environment,"chunksPoolLoadIndex");
            for(int i=0;i<_count;i++)
            {
                VoxelChunk chunk=_sources[i];
                ChunkCoord coord=_coordinates[i];
                CachedChunk entry;
                if(chunk==null || chunk.poolIndex<0 || chunk.poolIndex>=loaded
                    || chunk.poolIndex>=_pool.Length || !ReferenceEquals(_pool[chunk.poolIndex],chunk)
                    || !chunk.isPopulated || chunk.voxels==null
                    || chunk.voxels.Length!=4096
                    || chunk.position.x!=coord.X*16d+8d || chunk.position.y!=coord.Y*16d+8d
                    || chunk.position.z!=coord.Z*16d+8d || !_cache.TryGetValue(SourceHash(coord),out entry)
                    || entry==null || !ReferenceEquals(entry.chunk,chunk))
                    throw new InvalidOperationException(
                        "Potential READ physical source is unavailable or changed identity: coordinate=" + coord
                        + ", index=" + i + ", count=" + _count + ", reason=pool-cache-position-populated-or-storage-membership.");
            }
        }
        /// <summary>
        /// Identity check for callers that hold their own environment and budget, followed by the
        /// full currency check.
        /// </summary>
        internal void RequirePresentSourcesBoundTo(
            VoxelPlayEnvironment expectedEnvironment,
            NativeStorageBudget expectedBudget)
        {
            if(!ReferenceEquals(_environment,expectedEnvironment)
                || !ReferenceEquals(_budget,expectedBudget))
                throw new InvalidOperationException(
                    "Potential READ source environment or original budget differs.");
            RequirePresentSourcesCurrent();
        }

        /// <summary>
        /// Validates inputs, reserves storage and builds the coordinate set; turns must be 0..3 and
        /// the layout must use 16-voxel chunks.
        /// </summary>
        internal static NativeTemplatePotentialReadDirectory Capture(
            VoxelGridLayout layout,
            FrozenVoxelTemplateDefinition definition,
            VoxelAddress anchor,
            int turns,
            NativePhysicalGeometryCatalogue catalogue,
            NativeStorageBudget budget)
        {
            if(layout==null || layout.ChunkEdge!=16 || definition==null
                || !layout.Contains(anchor) || (uint)turns>3u || catalogue==null || budget==null) throw new InvalidOperationException("Potential READ directory inputs are invalid.");
            catalogue.RequireBorrowedCurrent(budget);
            NativeStorageBudget.GrowingReservation reservation=budget.ReserveGrowing(StorageBytes);
            NativeTemplatePotentialReadDirectory result=null;
            try
            {
                result=new NativeTemplatePotentialReadDirectory{_budget=budget,_storage=reservation,_catalogue=catalogue};
                // Nulling the local hands ownership of the reservation to result, so the catch
                // path disposes exactly one of them.
                reservation=null;result._coordinates=new ChunkCoord[256];
                bool hasGeometry=catalogue.HasGeometry;double reach=catalogue.MaximumReach;
                // Extension depth is capped by foundation depth and by the planned-cell headroom;
                // e.g. depth 3, 10 planned cells and 8 cells give min(4,3)=3, so extensions 1..3.
                long bound=Math.Min(
                    definition.MaxFoundationDepth+1L,
                    (long)definition.MaxPlannedCells-definition.Cells.Count
                        +1L);
                // Pass 0 reads each cell at extension 0; pass 1 revisits only ExtendFoundation
                // cells for extensions 1..bound.
                for(int pass=0;pass<2;pass++) for(int cell=0;cell<definition.Cells.Count;cell++)
                {
                    if(pass==1 && !definition.Cells[cell].ExtendFoundation) continue;
                    bool discoveryOnly=pass==0;
                    int first=discoveryOnly?0:1;
                    int last=discoveryOnly?0:(int)bound;
                    for(int extension=first;extension<=last;extension++)
                    {
                        result.Visit();VoxelAddress address=default(VoxelAddress);
                        if(!VoxelTemplatePlacement.TryGetPotentialReadAddress(
                            layout,definition,anchor,turns,cell,extension,
                            out address))
                            throw new InvalidOperationException("Potential READ address is not representable.");
                        result.Insert(address.Chunk);
                        if(hasGeometry)
                        {
                            // Splits LocalIndex as x=local%16, y=local/256, z=(local/16)%16 and
                            // takes the voxel centre; local 273 gives offsets (1,1,1), so the
                            // centre is chunk*16+1.5 on each axis.
                            int local=address.LocalIndex; AbilityVector center = new AbilityVector(address.Chunk.X*16d+local%16+0.5, address.Chunk.Y*16d+local/256+0.5, address.Chunk.Z*16d+local/16%16+0.5);  VoxelPlay4PhysicalReadProjection projection; if(!VoxelPlay4PhysicalReadProjection.TryCreate(center,reach,out projection)) throw new InvalidOperationException("Potential READ projection is unbounded.");
                            // Loop names differ from axes: z runs over chunk Y, x over chunk Z and
                            // y over chunk X, and the new ChunkCoord is built as (X,Y,Z) in that
                            // order.
                            for(int z=projection.MinChunkY;z<=projection.MaxChunkY;z++) for(int x=projection.MinChunkZ;x<=projection.MaxChunkZ;x++) for(int y=projection.MinChunkX;y<=projection.MaxChunkX;y++) { result.Visit(); if(projection.IntersectsChunk(y,z,x)) result.Insert(new ChunkCoord(y,z,x)); }
                        }
                    }
                }
                // Checked again so a catalogue that stopped being current during the walk fails
                // the capture.
                catalogue.RequireBorrowedCurrent(budget);
                return result;
            }
            catch(Exception operation)
            {
                // result is non-null once constructed, so the reservation is disposed directly
                // only when construction failed.
                IDisposable owner=result??(IDisposable)reservation;
                try{if(owner!=null)owner.Dispose();}
                catch(Exception cleanup){throw new CaptureCleanupFailure(operation,cleanup,owner);}
                throw;
            }
        }

        /// <summary>
        /// Allows exactly MaximumWork calls; the next one throws.
        /// </summary>
        private void Visit()
        {
            if(_work==MaximumWork)
                throw new InvalidOperationException("Potential READ directory work bound exhausted.");
            _work++;
        }
        /// <summary>
        /// Sorted insertion: a linear scan finds the first entry not less than the coordinate.
        /// Duplicates return early, but every coordinate must still pass the domain check first.
        /// </summary>
        private void Insert(ChunkCoord coordinate)
        {
            if(!VoxelPlay4PhysicalReadProjection.IsSupportedChunk(
                coordinate.X,coordinate.Y,coordinate.Z))
                throw new InvalidOperationException(
                    "Potential READ chunk is outside the supported domain.");
            int index=0;
            while(index<_count && _coordinates[index].CompareTo(coordinate)<0) index++;
            if(index<_count && _coordinates[index]==coordinate) return;
            if(_count==256)
                throw new InvalidOperationException("Potential READ directory exceeds256 chunks.");
            // Shifts the tail one slot right to open the insertion index; the 256 check above
            // keeps this within the array.
            for(int i=_count;i>index;i--) _coordinates[i]=_coordinates[i-1];
            _coordinates[index]=coordinate;_count++;
        }
        private void RequireOpen()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_thread)
                throw new InvalidOperationException("Potential READ directory thread changed.");
            if(_closed || _disposing || _storage==null)
                throw new ObjectDisposedException("NativeTemplatePotentialReadDirectory");
            // Compares against the frame captured at construction, so any use after the frame
            // advances throws.
            if(_frame!=Time.frameCount)
                throw new InvalidOperationException("Potential READ directory frame changed.");
            _catalogue.RequireBorrowedCurrent(_budget);
        }
        /// <summary>
        /// Raised when cleanup after a failed operation also fails; the inner AggregateException
        /// holds both errors, and CleanupOwner is the object whose disposal failed.
        /// </summary>
        internal sealed class CaptureCleanupFailure : Exception
        {
            internal IDisposable CleanupOwner {get; private set;}
            internal CaptureCleanupFailure(
                Exception error,
                Exception cleanup,
                IDisposable owner)
                : base("Potential READ directory capture/cleanup failed.",
                    new AggregateException(error,cleanup))
            {
                CleanupOwner=owner;
            }
        }
        /// <summary>
        /// A second Dispose returns quietly once storage is released; a nested Dispose during
        /// cleanup throws.
        /// </summary>
        public void Dispose()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_thread)
                throw new InvalidOperationException("Potential READ directory cleanup thread changed.");
            if(_disposing) throw new InvalidOperationException("Potential READ directory cleanup is active.");
            if(_storage==null) return;
            _disposing=true;
            // If the storage disposal throws, _storage stays set, so a later Dispose retries it
            // while the directory already reports closed.
            try { _closed=true;_sources=null;_environment=null;_cache=null;_pool=null;_coordinates=null;_catalogue=null;_budget=null;_count=0;_storage.Dispose();_storage=null; }
            finally { _disposing=false; }
        }
    }
    /// <summary>
    /// Fixed-capacity record of up to 256 coordinate/availability rows with a missing tally. It
    /// becomes read-only once a geometry certificate is installed, and owns both its reservation
    /// and that certificate.
    /// </summary>
    internal sealed class NativeTemplateSourceReadinessInventory : IDisposable
    {
        /// <summary>
        /// The 16-byte row layout is verified at Create, together with the 12-byte ChunkCoord and
        /// 4-byte availability sizes it relies on.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential,
            Size=16)]
        private struct Row
        {
            internal ChunkCoord Coordinate;
            internal NativeTemplateSourceAvailability Availability;
        }
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        private Row[] _rows;
        private NativeStorageBudget.GrowingReservation _storage;
        private NativePhysicalGeometryCatalogue.ReadinessCertificate _certificate;
        private int _count,_missing;
        internal int Count {get{RequireOpen();return _count;}}
        internal int MissingCount {get{RequireOpen();return _missing;}}
        internal NativePhysicalGeometryCatalogue.ReadinessCertificate
            GeometryCertificate {
            get {RequireOpen();return _certificate;}
        }
        internal static NativeTemplateSourceReadinessInventory Create(
            NativeStorageBudget budget)
        {
            if(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<ChunkCoord>()!=12
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<NativeTemplateSourceAvailability>()!=4
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<Row>()!=16)
                throw new NotSupportedException(
                    "Readiness inventory row layout changed.");
            NativeStorageBudget.GrowingReservation reservation=
                budget.ReserveGrowing(4648L);
            // If allocating the row array throws, the reservation is released before rethrowing.
            try {return new NativeTemplateSourceReadinessInventory{_storage=reservation,_rows=new Row[256]};}
            catch {reservation.Dispose();throw;}
        }
        /// <summary>
        /// Requires an installed certificate and that the inventory's reservation belongs to the
        /// given budget.
        /// </summary>
        internal void RequireCertifiedBudget(NativeStorageBudget budget)
        {
            RequireOpen();
            if(_certificate==null)
                throw new InvalidOperationException(
                    "Readiness inventory is not certified.");
            _storage.RequireTransferOwner(budget);
        }
        internal void Add(
            ChunkCoord coordinate,
            NativeTemplateSourceAvailability availability)
        {
            RequireOpen();
            // Rows can only be appended before certification; afterwards the counts are frozen.
            if(_certificate!=null)
                throw new InvalidOperationException(
                    "Installed readiness inventory is immutable.");
            if(_count==256) throw new InvalidOperationException(
                "Readiness inventory exceeds256.");
            _rows[_count++]=new Row{Coordinate=coordinate,Availability=availability};
            if(availability==NativeTemplateSourceAvailability.Missing) _missing++;
        }
        /// <summary>
        /// Accepts exactly one non-null certificate; the inventory then owns and disposes it.
        /// </summary>
        internal void InstallCertificate(
            NativePhysicalGeometryCatalogue.ReadinessCertificate certificate)
        {
            RequireOpen();
            if(_certificate!=null || certificate==null)
                throw new InvalidOperationException(
                    "Readiness certificate ownership differs.");
            _certificate=certificate;
        }
        internal ChunkCoord GetCoordinate(int index)
        {
            RequireIndex(index);return _rows[index].Coordinate;
        }
        internal NativeTemplateSourceAvailability GetAvailability(int index)
        {
            RequireIndex(index);return _rows[index].Availability;
        }
        private void RequireIndex(int index)
        {
            RequireOpen();
            if((uint)index>=(uint)_count) throw new ArgumentOutOfRangeException("index");
        }
        /// <summary>
        /// Unlike the directory, a disposed inventory reports InvalidOperationException rather than
        /// ObjectDisposedException.
        /// </summary>
        private void RequireOpen()
        {
            if(_thread!=Thread.CurrentThread.ManagedThreadId
                || _storage==null || _rows==null)
                throw new InvalidOperationException("Readiness inventory is unavailable.");
        }
        /// <summary>
        /// Safe to call repeatedly on the owning thread; it disposes the certificate first, then
        /// drops the rows and releases storage.
        /// </summary>
        public void Dispose()
        {
            if(_thread!=Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Readiness cleanup thread differs.");
            if(_certificate!=null)
            { _certificate.Dispose(); _certificate=null; }
            _rows=null;
            if(_storage!=null) { _storage.Dispose();_storage=null; }
        }
    }
}
