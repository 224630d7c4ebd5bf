/*
 * Builds replay prepare requests from a recovery baseline and keeps the storage they need alive
 * until every user has released them. NativeReplayRequestOwner charges its own object model, the
 * identity bytes and any selected images to the baseline's storage budget. Its reference count
 * starts at one for the owner itself, and each retained operation adds one more. Final release
 * clears and returns the storage in the reverse of the order Create acquired it.
 * NativeSnapshotInputStorage copies snapshot payloads into budgeted buffers under the same
 * counted-owner pattern. NativeStableDecodeScope is a per-thread stack of scopes that charges
 * stable-decode scratch to one shared budget, while NativeRootExecutionStamp ties a transaction to
 * one thread and one Unity frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class NativeReplayRequestOwner : IDisposable
    {
        /// <summary>
        /// Reserved only while the replay identity is built in Create, and returned as soon as its
        /// using block ends.
        /// </summary>
        internal const long IdentityScratchBytes = 304L;
        /// <summary>
        /// Budget charged once per owner in Create and held until the last user releases: a fixed
        /// overhead plus the struct sizes and pointer-sized fields, so the size adapts to the
        /// platform's IntPtr.Size.
        /// </summary>
        internal static readonly long ObjectModelBytes =
            512 + UnsafeUtility.SizeOf<WorldId>() + 2 * UnsafeUtility.SizeOf<ContentKey>() + UnsafeUtility.SizeOf<WorldGenerationProvenance>()
            + 10 * UnsafeUtility.SizeOf<Hash256>() + UnsafeUtility.SizeOf<Guid>() + 8 + 21 * IntPtr.Size + 8;

        private NativePrepareRequest _request;
        private NativeRecoveryBaseline _source;
        /// <summary>
        /// _disposed goes from 0 to 1 exactly once. _users starts at 1 for the owner's own
        /// reference, each RetainOperation adds one, and resources are freed only when it reaches
        /// zero.
        /// </summary>
        private int _disposed, _users = 1;
        /// <summary>
        /// _baseline holds the token from baseline.RetainStorage(), not the baseline itself, and
        /// _metadata holds the ObjectModelBytes reservation. Either may be null when the baseline
        /// has no budget.
        /// </summary>
        private readonly IDisposable _baseline, _metadata, _identitySlot;
        private readonly NativeStorageBudget.PayloadAllocation _identityAllocation;
        /// <summary>
        /// The five _selected fields stay null unless Create was given selectedImages.
        /// </summary>
        private NativeChunkImage[] _selectedImages;
        private NativeSavedOverlay[] _selectedOverlays;
        private IReadOnlyList<NativeChunkImage> _selectedView;
        private NativeImageStorageLease _selectedStorage;
        private IDisposable _selectedMetadata;
        private NativeReplayRequestOwner(NativePrepareRequest request, NativeRecoveryBaseline source, IDisposable baseline, IDisposable metadata,
            IDisposable slot, NativeStorageBudget.PayloadAllocation allocation)
        { _request=request; _source=source; _baseline=baseline; _metadata=metadata; _identitySlot=slot; _identityAllocation=allocation; }
        /// <summary>
        /// Throws once Dispose has run, and also once final release has nulled _request.
        /// </summary>
        public NativePrepareRequest Request => Volatile.Read(ref _disposed)!=0 ? throw new ObjectDisposedException(nameof(NativeReplayRequestOwner)) : Volatile.Read(ref _request)??throw new ObjectDisposedException(nameof(NativeReplayRequestOwner));
        /// <summary>
        /// A selected replay exposes its read-only wrapper over the validated images, and a plain
        /// replay falls back to the baseline's initial images.
        /// </summary>
        public IReadOnlyList<NativeChunkImage> ExpectedImages => Volatile.Read(ref _disposed)!=0?throw new ObjectDisposedException(nameof(NativeReplayRequestOwner)):_selectedView??_source.InitialImages;
        /// <summary>
        /// Reference identity, not equality: the owner is valid only for the exact baseline
        /// instance that created it, and only while its request is still live.
        /// </summary>
        internal bool OwnsBaseline(NativeRecoveryBaseline baseline) => Volatile.Read(ref _disposed)==0 && ReferenceEquals(Volatile.Read(ref _source),baseline)&&Volatile.Read(ref _request)!=null;
        public void ValidateLatestAttempt()
        {
            var baseline=Volatile.Read(ref _source);
            if(Volatile.Read(ref _disposed)!=0||baseline==null) throw new ObjectDisposedException(nameof(NativeReplayRequestOwner));
            // The baseline decides whether this owner is still its latest replay, so an older
            // owner fails here even when it has not been disposed.
            baseline.RequireLatestReplay(this);
        }
        /// <summary>
        /// Increments _users with a compare-exchange loop rather than Interlocked.Increment. This
        /// lets it refuse a count that has already hit zero and a count at int.MaxValue, which
        /// would otherwise wrap around.
        /// </summary>
        internal IDisposable RetainOperation(NativeRecoveryBaseline baseline)
        {
            if(!OwnsBaseline(baseline)) throw new ArgumentException("Replay owner must retain this exact baseline.",nameof(baseline));
            for(;;)
            {
                int observed=Volatile.Read(ref _users);
                if(observed==0) throw new ObjectDisposedException(nameof(NativeReplayRequestOwner));
                if(observed==int.MaxValue) throw new InvalidOperationException("Replay operation owner capacity exhausted.");
                if(Interlocked.CompareExchange(ref _users,observed+1,observed)==observed) break;
            }
            IDisposable metadata=null;
            try
            {
                // Checked again after the increment because Dispose may have run between the first
                // check and the compare-exchange.
                if(!OwnsBaseline(baseline)) throw new ObjectDisposedException(nameof(NativeReplayRequestOwner));
                // With no budget, no metadata is reserved and the token carries null.
                if(baseline.StorageBudget!=null && !baseline.StorageBudget.TryReserve(128+2L*IntPtr.Size,out metadata))
                    throw new InvalidOperationException("Replay operation metadata storage is unavailable.");
                return new OperationOwner(this,metadata);
            }
            catch { metadata?.Dispose(); ReleaseUser(); throw; }
        }
        /// <summary>
        /// Returned by RetainOperation. The Exchange makes Dispose idempotent, and the finally
        /// returns the metadata reservation even if ReleaseUser throws.
        /// </summary>
        private sealed class OperationOwner : IDisposable
        {
            private NativeReplayRequestOwner _owner;private readonly IDisposable _metadata;
            internal OperationOwner(NativeReplayRequestOwner owner,IDisposable metadata){_owner=owner;_metadata=metadata;}
            public void Dispose(){var owner=Interlocked.Exchange(ref _owner,null);if(owner==null)return;try{owner.ReleaseUser();}finally{_metadata?.Dispose();}}
        }
        internal static NativeReplayRequestOwner Create(NativeRecoveryBaseline baseline,NativePrepareRequest source,Guid nonce,ulong epoch,
            IReadOnlyList<NativeChunkImage> selectedImages=null)
        {
            // Every acquired resource is tracked in a local so the catch block can release exactly
            // what was obtained before a failure.
            var budget=baseline.StorageBudget;IDisposable metadata=null,retained=null,slot=null;NativeStorageBudget.PayloadAllocation allocation=null;IDisposable selectedMetadata=null;NativeImageStorageLease selectedStorage=null;NativeChunkImage[] selected=null;NativeSavedOverlay[] selectedOverlays=null;
            try
            {
                if(budget!=null && !budget.TryReserve(ObjectModelBytes,out metadata)) throw new InvalidOperationException("Replay object storage is unavailable.");
                retained=baseline.RetainStorage();
                if(selectedImages!=null)
                {
                    if(budget==null) throw new InvalidOperationException("Selected replay requires storage-owned images.");
                    int count=selectedImages.Count;
                    // A selected set needs 1 to 256 images and must line up index by index with
                    // both the request closure and the baseline's initial images. For example, a
                    // nine-chunk closure needs exactly nine images.
                    if(count==0||count>256||count!=source.Closure.Count||count!=baseline.InitialImages.Count) throw new ArgumentException("Selected replay must cover the exact complete closure.");
                    // Capacity for the merged graph is reserved before any array is allocated or
                    // image is copied.
                    if(!budget.TryReserve(SelectedModelBytes(count,source.SavedOverlays.Count),out selectedMetadata)) throw new InvalidOperationException("Selected replay graph capacity is unavailable before construction.");
                    selected=new NativeChunkImage[count];
                    for(int i=0;i<count;i++)
                    {
                        var image=selectedImages[i]??throw new ArgumentException("Selected replay image is missing.");
                        // Image i must sit at closure[i] and share every neighbour field with
                        // initial image i; only payloads may differ.
                        if(image.Coordinate!=source.Closure[i]||!SameTopology(image.Topology,baseline.InitialImages[i].Topology))
                            throw new ArgumentException("Selected replay coordinate/topology differs from the frozen closure.");
                        selected[i]=image;
                    }
                    // The images are leased against the budget before their bytes are hashed and
                    // decoded below.
                    selectedStorage=NativeImageStorageLease.Retain(selected,budget);
                    // Decoding runs inside a stable-decode scope, so any scratch DecodeStable
                    // admits is charged to this same budget.
                    using(NativeStableDecodeScope.Enter(budget))for(int i=0;i<count;i++)
                    {
                        // The hash is recomputed from the owned payload, so bytes that changed
                        // after hashing are rejected before they are decoded.
                        if(Hash256.Compute(selected[i].PayloadOwned)!=selected[i].PayloadHash)throw new InvalidDataException("Selected replay image hash no longer matches its bytes.");
                        NativeExecutionContractV1.Instance.DecodeStable("VoxelPlayNative","WNXC/1",1,selected[i].PayloadOwned);
                    }
                    selectedOverlays=MergeOverlays(source,baseline.InitialImages,selected);
                }
                int bytes=source.Identity.CanonicalBytesOwned.Length;
                // Budgeted requests take an image-set slot and a payload allocation sized to the
                // source identity's canonical bytes.
                if(budget!=null){slot=budget.ReserveImageSet();allocation=budget.ReservePayloadAllocation(bytes);}
                IDisposable temporary=null;
                if(budget!=null&&!budget.TryReserve(IdentityScratchBytes,out temporary))throw new InvalidOperationException("Replay identity scratch is unavailable.");
                NativeSessionIdentity identity;
                // The identity buffer comes from the allocation when there is a budget, and from a
                // plain array otherwise. using(null) is a no-op when no scratch was reserved.
                using(temporary){byte[] bytes0=allocation==null?new byte[bytes]:allocation.CreateBuffer();identity=NativeSessionIdentity.CreateReplay(source.Identity,nonce,epoch,bytes0);}
                var request=selected==null?NativePrepareRequest.CreateReplay(source,identity,budget):NativePrepareRequest.CreateSelectedReplay(source,identity,budget,selectedOverlays);
                return new NativeReplayRequestOwner(request,baseline,retained,metadata,slot,allocation){
                    _selectedImages=selected,_selectedView=selected==null?null:new ReadOnlyCollection<NativeChunkImage>(selected),
                    _selectedOverlays=selectedOverlays,_selectedStorage=selectedStorage,_selectedMetadata=selectedMetadata};
            }
            catch
            {
                // Clears the arrays so the failed owner keeps no references to the images or
                // overlays.
                if(selected!=null)Array.Clear(selected,0,selected.Length);
                if(selectedOverlays!=null)Array.Clear(selectedOverlays,0,selectedOverlays.Length);
                // Releases in roughly the reverse of acquisition order; each step is null-checked
                // because a failure may occur at any point.
                selectedStorage?.Dispose();selectedMetadata?.Dispose();allocation?.Dispose();slot?.Dispose();retained?.Dispose();metadata?.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Example on a 64-bit runtime (IntPtr.Size 8), with 4 images and 10 original overlays:
        /// each entry is 1536+128=1664, (8+10)*1664=29952, and adding 4096 gives 34048 bytes.
        /// checked turns overflow into an exception.
        /// </summary>
        internal static long SelectedModelBytes(int imageCount,int originalOverlayCount)
        {
            if((uint)imageCount>256u||imageCount==0||(uint)originalOverlayCount>1000000u) throw new ArgumentOutOfRangeException(nameof(imageCount));
            // Merging retains at most originals plus selected entries; every full array,
            // copied image, and immutable-list wrapper is capped before construction.
            return checked(4096L + (2L*imageCount + originalOverlayCount)*(1536+16L*IntPtr.Size));
        }
        /// <summary>
        /// Merges in two passes over sequences that the linear walk assumes both ascend by
        /// coordinate. The first pass counts changed images that have no existing overlay, and the
        /// second fills an array of exactly that size. Example: overlays {A,C}, selected A changed,
        /// B changed, C unchanged gives added=1, and the merge yields A(selected), B(selected),
        /// C(original).
        /// </summary>
        private static NativeSavedOverlay[] MergeOverlays(NativePrepareRequest source,IReadOnlyList<NativeChunkImage> initial,NativeChunkImage[] selected)
        {
            var editable=new bool[selected.Length];int added=0,originalIndex=0;
            for(int i=0;i<selected.Length;i++)
            {
                // Only images whose stable payload differs from the baseline's initial image
                // become overlays; unchanged ones keep the existing overlay or add none.
                editable[i]=!selected[i].HasSameStablePayload(initial[i]);
                if(!editable[i])continue;
                while(originalIndex<source.SavedOverlays.Count&&source.SavedOverlays[originalIndex].Coordinate.CompareTo(selected[i].Coordinate)<0)originalIndex++;
                if(originalIndex==source.SavedOverlays.Count||source.SavedOverlays[originalIndex].Coordinate!=selected[i].Coordinate)added++;
            }
            int total=checked(source.SavedOverlays.Count+added);
            if(total>1000000)throw new ArgumentException("Selected overlay inventory exceeds the existing protocol bound.");
            var merged=new NativeSavedOverlay[total];originalIndex=0;int selectedIndex=0,next=0;
            while(originalIndex<source.SavedOverlays.Count||selectedIndex<selected.Length)
            {
                if(selectedIndex==selected.Length){merged[next++]=source.SavedOverlays[originalIndex++];continue;}
                // Once the originals are exhausted the comparison is forced to 1, so the remaining
                // selected images go to the insert branch.
                int comparison=originalIndex==source.SavedOverlays.Count?1:source.SavedOverlays[originalIndex].Coordinate.CompareTo(selected[selectedIndex].Coordinate);
                if(comparison<0){merged[next++]=source.SavedOverlays[originalIndex++];continue;}
                // On a matching coordinate a changed image replaces the saved overlay and an
                // unchanged one keeps it; both indices advance.
                if(comparison==0){merged[next++]=editable[selectedIndex]?NativeSavedOverlay.BorrowImage(selected[selectedIndex]):source.SavedOverlays[originalIndex];originalIndex++;}
                else if(editable[selectedIndex])merged[next++]=NativeSavedOverlay.BorrowImage(selected[selectedIndex]);
                selectedIndex++;
            }
            // Guards against the two passes disagreeing, for example if the inputs were not sorted
            // as assumed.
            if(next!=total)throw new InvalidOperationException("Selected overlay merge changed inventory.");
            return merged;
        }
        /// <summary>
        /// Compares the coordinate and all six neighbour fields.
        /// </summary>
        private static bool SameTopology(NativeChunkTopology a,NativeChunkTopology b)=>a.Coordinate==b.Coordinate&&a.Top==b.Top&&a.Bottom==b.Bottom&&
            a.Left==b.Left&&a.Right==b.Right&&a.Forward==b.Forward&&a.Back==b.Back;
        public void Dispose()
        {
            // The Exchange releases the owner's own reference only once. Outstanding
            // OperationOwners still keep the resources alive until they are disposed.
            if(Interlocked.Exchange(ref _disposed,1)!=0)return;
            ReleaseUser();
        }
        private void ReleaseUser()
        {
            // Only the caller that brings the count to zero performs cleanup, so it runs exactly
            // once.
            if(Interlocked.Decrement(ref _users)!=0)return;
            _request=null;_source=null;
            if(_selectedImages!=null)Array.Clear(_selectedImages,0,_selectedImages.Length);
            if(_selectedOverlays!=null)Array.Clear(_selectedOverlays,0,_selectedOverlays.Length);
            _selectedImages=null;_selectedView=null;_selectedOverlays=null;
            _selectedStorage?.Dispose();_selectedStorage=null;_selectedMetadata?.Dispose();_selectedMetadata=null;
            // Returns storage in the reverse of the order Create acquired it; the retained
            // baseline storage is released last.
            _identityAllocation?.Dispose();_identitySlot?.Dispose();_metadata?.Dispose();_baseline?.Dispose();
        }
    }
    /// <summary>
    /// Captures the managed thread id and the Unity frame count. RequireCurrent throws if either
    /// has changed, so a transaction cannot move to another thread or continue into a later frame.
    /// </summary>
    public sealed class NativeRootExecutionStamp
    {
        private NativeRootExecutionStamp(int threadId,int frame){ThreadId=threadId;Frame=frame;}
        public int ThreadId{get;}public int Frame{get;}
        public static NativeRootExecutionStamp Capture()=>new NativeRootExecutionStamp(Thread.CurrentThread.ManagedThreadId,UnityEngine.Time.frameCount);
        public void RequireCurrent()
        {
            if(Thread.CurrentThread.ManagedThreadId!=ThreadId)throw new InvalidOperationException("Native root transaction must remain on its authority thread.");
            if(UnityEngine.Time.frameCount!=Frame)throw new InvalidOperationException("Native root transaction cannot continue in a later frame.");
        }
    }
    /// <summary>
    /// The creator holds one owner count and each Retain token adds one. When the count reaches
    /// zero the buffers are cleared and every allocation and the image-set slot are returned.
    /// </summary>
    internal sealed class NativeSnapshotInputStorage:IDisposable
    {
        private byte[][] _buffers;private int _callerDisposed;
        private readonly NativeStorageBudget.PayloadAllocation[] _allocations;private IDisposable _slot;readonly object _gate=new object();int _owners=1;
        private NativeSnapshotInputStorage(int count,bool budgeted){_buffers=new byte[count][];if(budgeted)_allocations=new NativeStorageBudget.PayloadAllocation[count];}
        /// <summary>
        /// Throws after final release because _buffers is then null.
        /// </summary>
        internal IReadOnlyList<byte[]> Buffers{get{lock(_gate)return _buffers??throw new ObjectDisposedException(nameof(NativeSnapshotInputStorage));}}
        /// <summary>
        /// The capacity check stops the count from overflowing. The count is changed under _gate,
        /// the same lock Release uses.
        /// </summary>
        internal IDisposable Retain(){lock(_gate){if(_owners==0)throw new ObjectDisposedException(nameof(NativeSnapshotInputStorage));if(_owners==int.MaxValue)throw new InvalidOperationException("Snapshot owner capacity exhausted.");var owner=new OwnerToken(this);_owners++;return owner;}}
        private sealed class OwnerToken:IDisposable
        {
            private NativeSnapshotInputStorage _owner;
            internal OwnerToken(NativeSnapshotInputStorage owner){_owner=owner;}
            public void Dispose(){Interlocked.Exchange(ref _owner,null)?.Release();}
        }
        /// <summary>
        /// Copy checks 1 to 256 non-null snapshots with a running total of at most 67108864 bytes,
        /// and fails as soon as the total crosses that limit. It reserves the slot and every
        /// allocation before copying any bytes, so a budget failure leaves nothing half-filled.
        /// </summary>
        internal static NativeSnapshotInputStorage Copy(IReadOnlyList<ChunkSnapshotRestoreData> snapshots,NativeStorageBudget budget)
        {
            if(snapshots==null||snapshots.Count==0||snapshots.Count>256)throw new ArgumentException("Bounded snapshots are required.");
            long total=0;for(int i=0;i<snapshots.Count;i++){if(snapshots[i]==null)throw new ArgumentException("Snapshot cannot be null.");total+=snapshots[i].PayloadLength;if(total>67108864L)throw new ArgumentException("Snapshot set exceeds64MiB.");}
            var result=new NativeSnapshotInputStorage(snapshots.Count,budget!=null);
            // On any failure Dispose releases whatever was reserved so far; allocations not yet
            // made are null and are skipped.
            try{if(budget!=null){result._slot=budget.ReserveImageSet();for(int i=0;i<snapshots.Count;i++)result._allocations[i]=budget.ReservePayloadAllocation(snapshots[i].PayloadLength);}for(int i=0;i<snapshots.Count;i++){var bytes=budget==null?new byte[snapshots[i].PayloadLength]:result._allocations[i].CreateBuffer();result._buffers[i]=bytes;snapshots[i].CopyPayloadTo(bytes);}return result;}catch{result.Dispose();throw;}
        }
        /// <summary>
        /// Drops only the creator's count, once; tokens from Retain drop their own counts.
        /// </summary>
        public void Dispose(){if(Interlocked.Exchange(ref _callerDisposed,1)==0)Release();}
        /// <summary>
        /// The buffers are detached under the lock, but clearing and disposal happen outside it.
        /// The Exchange on _slot makes slot disposal happen at most once.
        /// </summary>
        private void Release(){byte[][] released;lock(_gate){if(--_owners!=0)return;released=_buffers;_buffers=null;}Array.Clear(released,0,released.Length);if(_allocations!=null)for(int i=0;i<_allocations.Length;i++){_allocations[i]?.Dispose();_allocations[i]=null;}var slot=Interlocked.Exchange(ref _slot,null);if(slot==null)return;slot.Dispose();}
    }
    /// <summary>
    /// Scopes form a per-thread stack through _previous. Every nested scope shares the root's
    /// budget and growing reservation, and only disposing the root returns that reservation.
    /// </summary>
    internal sealed class NativeStableDecodeScope:IDisposable
    {
        [ThreadStatic]private static NativeStableDecodeScope _current;
        private readonly NativeStableDecodeScope _previous,_root;
        private readonly NativeStorageBudget _budget;private readonly NativeProtocolReadContext _context;
        private readonly int _thread;
        private NativeStorageBudget.GrowingReservation _storage;private bool _disposed;
        /// <summary>
        /// Pushes this scope onto the current thread's stack; the root is inherited from the
        /// enclosing scope, or is this scope when there is none.
        /// </summary>
        private NativeStableDecodeScope(NativeStorageBudget budget,NativeProtocolReadContext context){_previous=_current;_budget=budget;_context=context;_root=_previous?._root??this;_thread=Thread.CurrentThread.ManagedThreadId;_current=this;}
        internal static NativeStableDecodeScope Enter(NativeStorageBudget budget,NativeProtocolReadContext context=null)
        {
            if(context!=null&&!ReferenceEquals(context.StorageBudget,budget))throw new ArgumentException("Codec scope must use its protocol context's exact budget.");
            // A nested Enter inherits the outer budget and rejects a different one. With no budget
            // and no outer scope it returns null, so Admit charges nothing.
            if(_current!=null){if(budget!=null&&!ReferenceEquals(budget,_current._budget))throw new InvalidOperationException("Nested codec validation cannot switch shared budgets.");budget=_current._budget;}
            return budget==null?null:new NativeStableDecodeScope(budget,context);
        }
        internal static void Admit(byte[] payload)
        {
            // Activity is checked both before and after measuring, so disposal or cancellation
            // during the measurement is caught before any budget is charged.
            var scope=_current;if(scope==null)return;scope.RequireActive();long bytes=VoxelPlay4ChunkCodec.MeasureStableDecodeStorage(payload);scope.RequireActive();
            // The first admission opens the root's growing reservation, and later ones, including
            // those from nested scopes, add to it.
            try{if(scope._root._storage==null)scope._root._storage=scope._budget.ReserveGrowing(bytes);else scope._root._storage.Add(bytes);}
            catch(InvalidOperationException exception)when(scope._context!=null){throw new InvalidDataException("Stable codec scratch budget is unavailable: "+exception.Message,exception);}
            scope._context?.RecordCodecGraphAdmission();
        }
        private void RequireActive()
        {
            // Walks the whole chain, so a disposed, foreign-thread or canceled outer scope also
            // invalidates every scope nested inside it.
            for(NativeStableDecodeScope scope=this;scope!=null;scope=scope._previous)
            {
                if(scope._disposed||scope._thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Codec validation scope is no longer active on its owner thread.");
                if(scope._context!=null&&(scope._context.IsCanceledOrExpired(out var reason)||scope._context.CancellationToken.IsCancellationRequested))throw new InvalidDataException(reason??"Protocol operation was canceled.");
            }
        }
        public void Dispose()
        {
            if(_disposed)return;
            // Scopes must be disposed in strict last-in, first-out order on their creating thread.
            // A second Dispose returns early.
            if(_thread!=Thread.CurrentThread.ManagedThreadId||!ReferenceEquals(_current,this))throw new InvalidOperationException("Codec scope must end on its owner thread in nesting order.");
            // Popping restores the enclosing scope; nested scopes leave the shared reservation for
            // the root to release.
            _disposed=true;_current=_previous;if(ReferenceEquals(_root,this)){_storage?.Dispose();_storage=null;}
        }
    }
}
