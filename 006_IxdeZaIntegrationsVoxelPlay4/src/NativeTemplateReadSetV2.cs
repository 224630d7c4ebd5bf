/*
 * Holds a frozen set of exact voxel cell reads, built from a validated plan or from decoded rows,
 * and charges its metadata to a storage budget reservation that Dispose releases. Build checks
 * every row: the key must be a voxel in the registry, no address may repeat, each chunk has one
 * revision and there are at most 256 chunks. It then sorts the rows by address and hands over
 * ownership only when every step succeeds. Every later access goes through RequireLive, which ties
 * use to the creating thread and rejects use after disposal. CompareValues and
 * ComparePhysicalValues open an optional read batch and check that the view's registry is the same
 * object before, during and after the row comparison.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>A frozen, budget-owned union of the exact cells read by native planning.</summary>
internal sealed class NativeTemplateReadSetV2 : IDisposable
{
    /// <summary>
    /// Upper bound on the cell count, enforced by Build and by the codec's decoder before it
    /// allocates rows.
    /// </summary>
    internal const int MaximumReadCells=131_072;
    /// <summary>
    /// Rows in address order once Build has sorted them; Facts, the iterator and CompareRows all
    /// read this array.
    /// </summary>
    private NativeTemplateReadV2[] _rows;
    /// <summary>
    /// Address lookup used by TryGetFact and by the write coverage check; Store also uses it to
    /// reject duplicate addresses.
    /// </summary>
    private Dictionary<VoxelAddress,NativeTemplateReadV2> _cells;
    /// <summary>
    /// One expected revision per chunk, never more than 256 entries because Store caps it.
    /// </summary>
    private Dictionary<ChunkCoord,uint> _revisions;
    /// <summary>
    /// Non-null exactly while the set is live: RequireLive treats null as disposed, and Dispose
    /// releases this reservation.
    /// </summary>
    private NativeStorageBudget.GrowingReservation _metadata;
    private NativeStorageBudget _budget;
    /// <summary>
    /// Set once by ClaimPreparation and never reset, so a set has at most one preparation owner.
    /// </summary>
    private bool _preparationClaimed;
    /// <summary>Reject a second preparation owner.</summary>
    internal void RequireUnclaimedPreparation()
    {
        RequireLive();
        if(_preparationClaimed)
            throw new InvalidOperationException("Template read values already have a preparation owner.");
    }
    /// <summary>Mark preparation as the owner of these values.</summary>
    internal void ClaimPreparation(){RequireUnclaimedPreparation();_preparationClaimed=true;}
    /// <summary>
    /// Private so that instances only come out of Build, fully validated.
    /// </summary>
    private NativeTemplateReadSetV2(){}
    private FactsView _view;
    private Hash256 _mappingHash,_contentHash;
    /// <summary>
    /// Captured when the instance is constructed, which happens inside Build on the calling thread;
    /// RequireRoot compares against it.
    /// </summary>
    private readonly int _thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
    /// <summary>Content graph identity named by every value.</summary>
    public Hash256 ContentMappingHash{get{RequireLive();return _mappingHash;}}
    /// <summary>Content hash named by every voxel identity.</summary>
    public Hash256 ContentHash{get{RequireLive();return _contentHash;}}
    /// <summary>Ordinal exact read cells.</summary>
    public IReadOnlyList<NativeTemplateReadV2> Facts{get{RequireLive();return _view;}}
    /// <summary>Confirm same-thread disposal access.</summary>
    private void RequireRoot()
    {
        if(System.Threading.Thread.CurrentThread.ManagedThreadId!=_thread)
            throw new InvalidOperationException("Template read values belong to their root thread.");
    }
    /// <summary>Reject access after explicit disposal.</summary>
    private void RequireLive()
    {
        RequireRoot();
        // Dispose nulls the reservation before anything else can observe the set, so this is the
        // single disposal test.
        if(_metadata is null)
            throw new ObjectDisposedException(nameof(NativeTemplateReadSetV2));
    }
    /// <summary>Exposes its exact source budget without granting ownership of it.</summary>
    internal bool IsBoundToBudget(NativeStorageBudget budget)
    {
        RequireLive();
        // Reference identity only: a different budget object never matches. The codec's Encode
        // depends on this before it charges the budget.
        return ReferenceEquals(_budget,budget);
    }
    /// <summary>Create the frozen exact-read set from a pure validated template plan.</summary>
    internal static NativeTemplateReadSetV2 FromPlan(VoxelTemplatePlan plan,NativeStorageBudget budget)
    {
        if(plan is null)throw new ArgumentNullException(nameof(plan));
        // The plan's own content registry validates the plan's keys.
        return Build(plan.Content,null,plan,budget);
    }
    /// <summary>Create from independently copied decoded rows in a native body.</summary>
    internal static NativeTemplateReadSetV2 Create(FrozenContentRegistry content,IReadOnlyList<NativeTemplateReadV2> rows,NativeStorageBudget budget)
    {
        if(rows is null)throw new ArgumentNullException(nameof(rows));
        return Build(content,rows,null,budget);
    }
    /// <summary>Build one complete set or return ownership of nothing.</summary>
    private static NativeTemplateReadSetV2 Build(FrozenContentRegistry content,IReadOnlyList<NativeTemplateReadV2> input,VoxelTemplatePlan plan,NativeStorageBudget budget)
    {
        if(content is null||budget is null)throw new ArgumentNullException();
        // When a plan is given, its Reads are used and input is ignored; when it is not, input
        // must be non-null.
        int count=plan is null ? input!.Count : plan.Reads.Count;
        if(count<=0||count>MaximumReadCells)throw new ArgumentException("Read cell inventory exceeds its bound.");
        // Fixed metadata plus exact ordinal and lookup structures, independent
        // of how wide one key is.
        var metadata=budget.ReserveGrowing(4096+(long)count*384+(long)Math.Min(count,256)*256);
        NativeTemplateReadV2[]? rows=null;
        Dictionary<VoxelAddress,NativeTemplateReadV2>? cells=null;
        Dictionary<ChunkCoord,uint>? revisions=null;
        try
        {
            rows=new NativeTemplateReadV2[count];
            cells=new Dictionary<VoxelAddress,NativeTemplateReadV2>(count);
            revisions=new Dictionary<ChunkCoord,uint>(Math.Min(count,256));
            int n=0;
            if(plan is not null)
            {
                foreach(var pair in plan.Reads)
                {
                    // An empty value keeps the default key; otherwise the key comes from the
                    // declaration of the value's content handle. ChargeKey then charges only valid
                    // keys.
                    var key=pair.Value.Value.IsEmpty ? default : content.GetDeclaration(pair.Value.Value.Content).Key;ChargeKey(metadata,key);
                    var value=new NativeTemplateReadV2(pair.Key,key,pair.Value.Reserved,pair.Value.SupportsUpperFace,pair.Value.ChunkRevision,pair.Value.CanReplaceForFoundation);
                    Store(rows,cells,revisions,n++,value,content);
                }
                // Store derived these revisions from the cells. Equal counts, plus a matching
                // entry for every derived chunk, mean the plan's chunk fence is exactly the same
                // map.
                if(revisions.Count!=plan.ReadRevisions.Count)throw new ArgumentException("Plan cell and chunk inventories differ.");
                foreach(var pair in revisions)
                    if(!plan.ReadRevisions.TryGetValue(pair.Key,out var revision)||revision!=pair.Value)throw new ArgumentException("Plan cell revisions differ from its chunk fence.");
            }
            else
            {
                for(int i=0;i<count;i++)
                {
                    // A null row is rejected before its key is charged.
                    var fact=input![i]??throw new ArgumentException("Read cell cannot be null.");
                    ChargeKey(metadata,fact.ContentKey);
                    Store(rows,cells,revisions,i,fact,content);
                }
                // The count is checked again after copying, so a list that grew or shrank during
                // the loop is rejected.
                if(input!.Count!=count)throw new ArgumentException("Read cell inventory changed while copied.");
            }
            // Sorting happens after Store, so the index Store wrote to is only a slot. Rows end up
            // in address order whatever order they came in.
            Array.Sort(rows,(a,b)=>NativeApplyWritesBody.CompareAddresses(a.Address,b.Address));
            var set=new NativeTemplateReadSetV2();
            var view=new FactsView(set);
            set._rows=rows;set._cells=cells;set._revisions=revisions;set._view=view;
            set._mappingHash=content.MappingHash;set._contentHash=content.ContentHash;set._metadata=metadata;set._budget=budget;
            // Nulling the locals hands ownership to the set, so the finally block below does
            // nothing on success.
            rows=null;cells=null;revisions=null;metadata=null;return set;
        }
        finally
        {
            // These arrays may contain strings when a rejected body is copied.
            // Drop all references even though the managed terms cannot be pooled.
            if(rows is not null)Array.Clear(rows,0,rows.Length);
            // On any failure the partial structures are emptied and the reservation is disposed,
            // which returns its charge to the budget.
            cells?.Clear();revisions?.Clear();metadata?.Dispose();
        }
    }
    /// <summary>Charge one actually retained canonical key's characters.</summary>
    private static void ChargeKey(NativeStorageBudget.GrowingReservation metadata,ContentKey key)
    {
        // Example: a 10-character key adds 64 + 10*2 = 84 to the reservation.
        if(key.IsValid)metadata.Add(64+((long)key.Value.Length)*2);
    }
    /// <summary>Validate cross-registry references and revision fences.</summary>
    private static void Store(NativeTemplateReadV2[] rows,Dictionary<VoxelAddress,NativeTemplateReadV2> cells,Dictionary<ChunkCoord,uint> revisions,int index,NativeTemplateReadV2 row,FrozenContentRegistry content)
    {
        if(row.ContentKey.IsValid)
        {
            // Each key must name a voxel in the registry supplied for this
            // exact planning or validation call.
            ContentHandle handle=default;
            // The key must both resolve in this registry and declare a voxel; either failure
            // throws.
            if(!content.TryResolve(row.ContentKey,out handle)||content.GetDeclaration(handle).Kind!=ContentKind.Voxel)
                throw new ArgumentException("Read value must use a voxel key from its own frozen registry.");
        }
        if(cells.ContainsKey(row.Address))throw new ArgumentException("Duplicate read cell.");
        // The first row of a chunk fixes its revision, and every later row in that chunk must
        // carry the same value.
        if(revisions.TryGetValue(row.Address.Chunk,out uint old))
        {if(old!=row.ChunkRevision)throw new ArgumentException("One chunk cannot have two expected revisions.");}
        else
        {
            // The 257th distinct chunk throws, so ChunkCount is at most 256.
            if(revisions.Count==256)throw new ArgumentException("Too many read chunks.");
            revisions.Add(row.Address.Chunk,row.ChunkRevision);
        }
        rows[index]=row;cells.Add(row.Address,row);
    }
    /// <summary>Count of chunks named by every retained cell.</summary>
    internal int ChunkCount{get{RequireLive();return _revisions.Count;}}
    /// <summary>Try to read one exact cell fact.</summary>
    internal bool TryGetFact(VoxelAddress address,out NativeTemplateReadV2 fact){RequireLive();return _cells.TryGetValue(address,out fact);}
    /// <summary>Try to read one exact chunk revision.</summary>
    internal bool TryGetRevision(ChunkCoord chunk,out uint revision){RequireLive();return _revisions.TryGetValue(chunk,out revision);}
    /// <summary>The native computed targets must be exactly this read union.</summary>
    internal void RequireIntentReadCoverage(NativeTemplateIntentV2 intent)
    {
        RequireLive();
        if(intent is null)throw new ArgumentNullException(nameof(intent));
        var targets=intent.ReadTargets;
        // The chunk counts must match and every target must be a read chunk.
        if(targets.Count!=_revisions.Count)throw new ArgumentException("Intent/read chunk coverage differs.");
        for(int i=0;i<targets.Count;i++) if(!_revisions.ContainsKey(targets[i].Coordinate))throw new ArgumentException("Intent lacks the exact read chunk set.");
        var writes=intent.Writes;
        // Each write address must also be one of the frozen read cells.
        for(int i=0;i<writes.Count;i++) if(!_cells.ContainsKey(writes[i].Address))throw new ArgumentException("A write has no expected cell read.");
    }
    /// <summary>Compare the frozen cells with a live view under one fenced batch.</summary>
    internal VoxelTemplatePlanStatus CompareValues(IVoxelTemplateReadView view)
    {
        RequireLive();if(view is null)throw new ArgumentNullException(nameof(view));
        // Liveness is checked again after reading view.Content, because that call runs the view's
        // own code.
        var content=view.Content;RequireLive();
        if(content is null||content.MappingHash!=_mappingHash||content.ContentHash!=_contentHash)
            return VoxelTemplatePlanStatus.StaleContentRevision;
        VoxelTemplatePlanStatus result;
        // A view that is not a batch provider yields null here, and using on null is a no-op.
        using(var batch=(view as IVoxelTemplateReadBatchProvider)?.BeginTemplateReadBatch())
        {
            // Any late deferred/nested mutation outranks a row comparison even
            // when the rest of the bounded chunk union still compares equal.
            result=SameView(view,content) ? CompareRows(view,content,compareRevision:true) : VoxelTemplatePlanStatus.StaleContentRevision;
        }
        // Checked again after the batch is disposed, so a registry swap while the batch ends still
        // reports stale content.
        return SameView(view,content) ? result : VoxelTemplatePlanStatus.StaleContentRevision;
    }
    /// <summary>Compare after macro payload restoration, whose chunk revision is informational.</summary>
    internal VoxelTemplatePlanStatus ComparePhysicalValues(IVoxelTemplateReadView view)
    {
        RequireLive();if(view is null)throw new ArgumentNullException(nameof(view));
        var content=view.Content;RequireLive();
        if(content is null||content.MappingHash!=_mappingHash||content.ContentHash!=_contentHash)
            return VoxelTemplatePlanStatus.StaleContentRevision;
        VoxelTemplatePlanStatus result;
        using(var batch=(view as IVoxelTemplateReadBatchProvider)?.BeginTemplateReadBatch())
        {
            // Same flow as CompareValues, but CompareRows skips ChunkRevision.
            result=SameView(view,content) ? CompareRows(view,content,compareRevision:false) : VoxelTemplatePlanStatus.StaleContentRevision;
        }
        return SameView(view,content) ? result : VoxelTemplatePlanStatus.StaleContentRevision;
    }
    private bool SameView(IVoxelTemplateReadView view,FrozenContentRegistry content)
    {
        var current=view.Content;
        RequireLive();
        return ReferenceEquals(content,current);
    }
    /// <summary>
    /// Returns at the first row that differs. The checks run in this order: stale registry,
    /// unloaded cell, reserved cell, and then field mismatch.
    /// </summary>
    private VoxelTemplatePlanStatus CompareRows(IVoxelTemplateReadView view,FrozenContentRegistry content,bool compareRevision)
    {
        for(int i=0;i<_rows.Length;i++)
        {
            var fact=_rows[i];
            bool found=view.TryRead(fact.Address,out var actual);
            // Checked after each TryRead, because reading may run code that replaces the view's
            // registry.
            RequireLive();if(!SameView(view,content))return VoxelTemplatePlanStatus.StaleContentRevision;
            if(!found)return VoxelTemplatePlanStatus.UnloadedRead;
            // A reserved live cell returns before the field comparison, so at that comparison
            // actual.Reserved is false and a reserved fact reports ContentMismatch.
            if(actual.Reserved)return VoxelTemplatePlanStatus.RecoveryIntentRequired;
            ContentKey key=default;
            if(!actual.Value.IsEmpty)
            {
                try
                {
                    var declaration=content.GetDeclaration(actual.Value.Content);
                    // A handle that now names a non-voxel declaration counts as stale content, not
                    // as a mismatch.
                    if(declaration.Kind!=ContentKind.Voxel)return VoxelTemplatePlanStatus.StaleContentRevision;
                    key=declaration.Key;
                }
                catch(ArgumentException)
                {
                    return VoxelTemplatePlanStatus.StaleContentRevision;
                }
            }
            if(key!=fact.ContentKey||actual.Reserved!=fact.Reserved||
               (compareRevision&&actual.ChunkRevision!=fact.ChunkRevision)||
               actual.SupportsUpperFace!=fact.SupportsUpperFace||
               actual.CanReplaceForFoundation!=fact.CanReplaceForFoundation)
                return VoxelTemplatePlanStatus.ContentMismatch;
        }
        // Reached only when every row matched.
        return VoxelTemplatePlanStatus.Success;
    }
    public void Dispose()
    {
        // A second Dispose returns quietly, but it still must come from the root thread.
        RequireRoot();if(_metadata is null)return;
        Array.Clear(_rows!,0,_rows!.Length);_rows=null;_cells!.Clear();_cells=null;_revisions!.Clear();_revisions=null;_view=null;
        // _metadata is nulled before the reservation is released, so any access after this point
        // throws ObjectDisposedException.
        var owner=_metadata;_metadata=null;_budget=null;owner.Dispose();
    }
    private sealed class FactsView:IReadOnlyList<NativeTemplateReadV2>
    {
        private readonly NativeTemplateReadSetV2 _owner;
        internal FactsView(NativeTemplateReadSetV2 owner){_owner=owner;}
        /// <summary>
        /// FactsView reads the owner's array on every call and holds no copy, so it throws once the
        /// owner is disposed.
        /// </summary>
        public int Count{get{_owner.RequireLive();return _owner._rows!.Length;}}
        public NativeTemplateReadV2 this[int index]{get{_owner.RequireLive();return _owner._rows![index];}}
        public IEnumerator<NativeTemplateReadV2> GetEnumerator(){_owner.RequireLive();return new Iterator(_owner);}
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
    }
    private sealed class Iterator:IEnumerator<NativeTemplateReadV2>
    {
        private readonly NativeTemplateReadSetV2 _owner;private int _index=-1;
        internal Iterator(NativeTemplateReadSetV2 owner){_owner=owner;}
        /// <summary>
        /// The index stops at the length, so further MoveNext calls keep returning false without
        /// overflowing.
        /// </summary>
        public bool MoveNext(){_owner.RequireLive();if(_index<_owner._rows!.Length)_index++;return _index<_owner._rows!.Length;}
        /// <summary>
        /// The uint cast turns -1 into a large value, so Current throws both before the first
        /// MoveNext and after the end.
        /// </summary>
        public NativeTemplateReadV2 Current{get{_owner.RequireLive();if((uint)_index>=_owner._rows!.Length)throw new InvalidOperationException();return _owner._rows[_index];}}
        object System.Collections.IEnumerator.Current=>Current;
        public void Reset(){_owner.RequireLive();_index=-1;}
        /// <summary>
        /// Only checks the thread, so disposing an iterator still works after the owner has been
        /// disposed.
        /// </summary>
        public void Dispose(){_owner.RequireRoot();}
    }
}
