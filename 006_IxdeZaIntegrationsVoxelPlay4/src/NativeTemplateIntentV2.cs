/*
 * Builds an immutable, thread-bound snapshot of a voxel template edit: the chunks it reads with
 * their hashes, the voxel writes, and the distinct chunks those writes touch. FromPlan turns a
 * VoxelTemplatePlan into validated writes and passes them to Create. Create copies, sorts and
 * cross-checks both sets, and charges a growing reservation against a NativeStorageBudget. The
 * instance holds that reservation until Dispose, which clears the arrays and releases it. Every
 * accessor and view first checks the creating thread and that the instance is live, and
 * ClaimPreparation lets one preparation owner be claimed once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
namespace IxdeZa.Integrations.VoxelPlay4
{
 internal sealed class NativeTemplateIntentV2:IDisposable
 {
  public const int SchemaVersion=2;
  internal const int MaximumReadChunks=256,MaximumWrites=65536;
  /// <summary>
  /// Create sorts these backing arrays. The views below read them through the owner, so the views
  /// stop working once Dispose nulls them.
  /// </summary>
  NativeChunkHash[]? _reads;NativeTemplateWriteV2[]? _writes;ChunkCoord[]? _writeChunks;
  IReadOnlyList<NativeChunkHash>? _readView;IReadOnlyList<NativeTemplateWriteV2>? _writeView;IReadOnlyList<ChunkCoord>? _chunkView;
  /// <summary>
  /// A null _metadata marks the instance as disposed for RequireLive and Dispose. _budget lets
  /// IsBoundToBudget confirm that encoding uses the same budget.
  /// </summary>
  NativeStorageBudget.GrowingReservation? _metadata;NativeStorageBudget? _budget;bool _preparationClaimed;
  internal static NativeTemplateIntentV2 FromPlan(VoxelTemplatePlan plan,IReadOnlyList<NativeChunkHash> hashes,NativeStorageBudget budget)
  {if(plan is null||hashes is null||budget is null)throw new ArgumentNullException();int reads=hashes.Count,total=plan.Writes.Count;if(reads<=0||reads>MaximumReadChunks||total<=0||total>MaximumWrites||reads!=plan.ReadRevisions.Count)throw new ArgumentException("Projection requires the plan's exact bounded read-chunk inventory.");using var projectionMetadata=budget.ReserveGrowing(4096L+reads*256L+total*256L);NativeChunkHash[]? hashCopy=null;NativeTemplateWriteV2[]? writeCopy=null;HashSet<ChunkCoord>? seen=null;
   try{hashCopy=new NativeChunkHash[reads];writeCopy=new NativeTemplateWriteV2[total];seen=new HashSet<ChunkCoord>();
    // The seen set rejects a repeated coordinate. With the count equality above and every hash
    // required to be a plan read key, the hashes match the plan's read set one to one.
    for(int i=0;i<reads;i++){NativeChunkHash hash=hashes[i]??throw new ArgumentException("Read hash cannot be null.");if(!plan.ReadRevisions.ContainsKey(hash.Coordinate)||!seen.Add(hash.Coordinate))throw new ArgumentException("Read hashes must cover every plan read chunk exactly once.");hashCopy[i]=hash;}
    // Reading Count again detects a list that grew or shrank while it was copied.
    if(hashes.Count!=reads)throw new ArgumentException("Read inventory changed during projection.");
    for(int i=0;i<total;i++)
    {var write=plan.Writes[i];ContentKey key=default;
     // Each nonempty write adds 64 plus two per key character. Empty states keep the default
     // ContentKey, which NativeTemplateWriteV2 accepts only with zero yaw and an all-ones colour.
     if(!write.State.Value.IsEmpty){IxdeZa.Core.Content.ContentDeclaration declaration=plan.Content.GetDeclaration(write.State.Value.Content);if(declaration.Kind!=ContentKind.Voxel)throw new ArgumentException("Template writes require registered voxel content.");key=declaration.Key;projectionMetadata.Add(64L+key.Value.Length*2L);}
     writeCopy[i]=new NativeTemplateWriteV2(write.Address,key,write.State.YawQuarterTurns,write.State.Rgba);}
    return Create(hashCopy,writeCopy,budget);
   }
   finally{if(hashCopy!=null)Array.Clear(hashCopy,0,hashCopy.Length);if(writeCopy!=null)Array.Clear(writeCopy,0,writeCopy.Length);seen?.Clear();}}
  /// <summary>
  /// Captured at construction; RequireThread compares against it on every access and on Dispose.
  /// </summary>
  readonly int _thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
  NativeTemplateIntentV2(){}
  public IReadOnlyList<NativeChunkHash> ReadTargets{get{RequireLive();return _readView!;}}
  public IReadOnlyList<ChunkCoord> WriteTargets{get{RequireLive();return _chunkView!;}}
  public IReadOnlyList<NativeTemplateWriteV2> Writes{get{RequireLive();return _writeView!;}}
  void RequireThread(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Template intent belongs to its root thread.");}
  void RequireLive(){RequireThread();if(_metadata is null)throw new ObjectDisposedException(nameof(NativeTemplateIntentV2));}
  internal bool IsBoundToBudget(NativeStorageBudget budget){RequireLive();return ReferenceEquals(_budget,budget);}
  internal void RequireUnclaimedPreparation(){RequireLive();if(_preparationClaimed)throw new InvalidOperationException("Template intent already has a preparation owner.");}
  /// <summary>
  /// Claiming is one-way; a second claim throws through RequireUnclaimedPreparation.
  /// </summary>
  internal void ClaimPreparation(){RequireUnclaimedPreparation();_preparationClaimed=true;}
  internal static NativeTemplateIntentV2 Create(IReadOnlyList<NativeChunkHash> reads,IReadOnlyList<NativeTemplateWriteV2> writes,NativeStorageBudget budget)
  {if(reads is null||writes is null||budget is null)throw new ArgumentNullException();int readCount=reads.Count,writeCount=writes.Count;if(readCount<=0||readCount>MaximumReadChunks||writeCount<=0||writeCount>MaximumWrites)throw new ArgumentException("Template intent requires bounded nonempty read/write sets.");
   // Reserved before copying: 4096 plus 128 per read and 256 per write. It grows by 64 plus two
   // per character for each valid key.
   var metadata=budget.ReserveGrowing(4096L+readCount*128L+writeCount*256L);
   NativeChunkHash[]? readCopy=null;NativeTemplateWriteV2[]? writeCopy=null;ChunkCoord[]? targetCopy=null;
   try{readCopy=new NativeChunkHash[readCount];writeCopy=new NativeTemplateWriteV2[writeCount];
    for(int i=0;i<readCount;i++)readCopy[i]=reads[i]??throw new ArgumentException("Read target cannot be null.");
    for(int i=0;i<writeCount;i++){var write=writes[i]??throw new ArgumentException("Template write cannot be null.");if(write.ContentKey.IsValid)metadata.Add(64L+write.ContentKey.Value.Length*2L);writeCopy[i]=write;}
    if(reads.Count!=readCount||writes.Count!=writeCount)throw new ArgumentException("Input inventory changed while copied.");
    // After sorting by coordinate, equal coordinates sit next to each other, so one pass over
    // neighbours finds any duplicate read chunk.
    Array.Sort(readCopy,(a,b)=>a.Coordinate.CompareTo(b.Coordinate));for(int i=1;i<readCopy.Length;i++)if(readCopy[i-1].Coordinate==readCopy[i].Coordinate)throw new ArgumentException("Duplicate template read chunk.");
    Array.Sort(writeCopy,(a,b)=>NativeApplyWritesBody.CompareAddresses(a.Address,b.Address));
    var targets=new List<ChunkCoord>(readCount);
    // Sorting by address puts duplicate addresses next to each other. A chunk is added to targets
    // whenever it differs from the previous write's chunk, and each added chunk must appear among
    // the read coordinates, so no write targets a chunk that was not read.
    for(int i=0;i<writeCopy.Length;i++){if(i>0&&writeCopy[i-1].Address.Equals(writeCopy[i].Address))throw new ArgumentException("Duplicate template write address.");ChunkCoord chunk=writeCopy[i].Address.Chunk;if(i>0&&writeCopy[i-1].Address.Chunk==chunk)continue;bool member=false;for(int j=0;j<readCopy.Length;j++)if(readCopy[j].Coordinate==chunk){member=true;break;}if(!member)throw new ArgumentException("Every write target must be in the explicit read closure.");targets.Add(chunk);}
    targetCopy=targets.ToArray();
    var result=new NativeTemplateIntentV2();var readView=new OwnedView<NativeChunkHash>(result,owner=>owner._reads!);var writeView=new OwnedView<NativeTemplateWriteV2>(result,owner=>owner._writes!);var chunkView=new OwnedView<ChunkCoord>(result,owner=>owner._writeChunks!);
    // The arrays and reservation are handed to the result, then the locals are nulled so the
    // finally block does not clear or release what the intent now owns. If anything throws
    // earlier, the finally clears the copies and disposes the reservation.
    result._reads=readCopy;result._writes=writeCopy;result._writeChunks=targetCopy;result._readView=readView;result._writeView=writeView;result._chunkView=chunkView;result._metadata=metadata;result._budget=budget;metadata=null;readCopy=null;writeCopy=null;targetCopy=null;return result;}
   finally{if(readCopy!=null)Array.Clear(readCopy,0,readCopy.Length);if(writeCopy!=null)Array.Clear(writeCopy,0,writeCopy.Length);if(targetCopy!=null)Array.Clear(targetCopy,0,targetCopy.Length);metadata?.Dispose();}
  }
  /// <summary>
  /// Once disposed, a further call returns without effect, but a call from another thread still
  /// throws.
  /// </summary>
  public void Dispose()
  {RequireThread();if(_metadata is null)return;Array.Clear(_reads!,0,_reads!.Length);Array.Clear(_writes!,0,_writes!.Length);Array.Clear(_writeChunks!,0,_writeChunks!.Length);_reads=null;_writes=null;_writeChunks=null;_readView=null;_writeView=null;_chunkView=null;var metadata=_metadata;_metadata=null;_budget=null;metadata.Dispose();}
  /// <summary>
  /// A read-only list that fetches the owner's current array on every call. After the intent is
  /// disposed, Count, the indexer and enumeration throw rather than exposing cleared data.
  /// </summary>
  sealed class OwnedView<T>:IReadOnlyList<T>
  {readonly NativeTemplateIntentV2 _owner;readonly Func<NativeTemplateIntentV2,T[]> _select;
   internal OwnedView(NativeTemplateIntentV2 owner,Func<NativeTemplateIntentV2,T[]> select){_owner=owner;_select=select;}
   public int Count{get{_owner.RequireLive();return _select(_owner).Length;}}
   public T this[int index]{get{_owner.RequireLive();return _select(_owner)[index];}}
   public IEnumerator<T> GetEnumerator(){_owner.RequireLive();return new Enumerator(this);}
   System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
   sealed class Enumerator:IEnumerator<T>
   {readonly OwnedView<T> _view;bool _disposed;int _index=-1;internal Enumerator(OwnedView<T> view){_view=view;}void Check(){_view._owner.RequireLive();if(_disposed)throw new ObjectDisposedException(nameof(Enumerator));}
    /// <summary>
    /// MoveNext stops incrementing at Count, so extra calls past the end keep returning false.
    /// Current throws before the first MoveNext and after the end.
    /// </summary>
    public bool MoveNext(){Check();if(_index<_view.Count)_index++;return _index<_view.Count;}public T Current{get{Check();if(_index<0||_index>=_view.Count)throw new InvalidOperationException();return _view[_index];}}
    /// <summary>
    /// Disposing the enumerator only marks it disposed; it needs the owner's thread but not a live
    /// owner.
    /// </summary>
    object? System.Collections.IEnumerator.Current=>Current;public void Reset(){Check();_index=-1;}public void Dispose(){_view._owner.RequireThread();_disposed=true;}}
  }
 }
 /// <summary>
 /// One voxel write: a local index below 4096 inside a bounds-checked chunk, a yaw of zero to three
 /// quarter turns, and a colour. A write without a valid key must carry yaw 0 and rgba
 /// uint.MaxValue.
 /// </summary>
 internal sealed class NativeTemplateWriteV2
 {internal NativeTemplateWriteV2(VoxelAddress address,ContentKey contentKey,int yawQuarterTurns,uint rgba)
  {NativeChunkTopology.ValidateCoordinateBounds(address.Chunk);if((uint)address.LocalIndex>=4096)throw new ArgumentOutOfRangeException(nameof(address));if((uint)yawQuarterTurns>3)throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));if(contentKey.IsValid)NativeProcessCanonical.ValidateKey(contentKey.Value,nameof(contentKey));else if(yawQuarterTurns!=0||rgba!=uint.MaxValue)throw new ArgumentException("Empty template writes cannot carry appearance.");Address=address;ContentKey=contentKey;YawQuarterTurns=(byte)yawQuarterTurns;Rgba=rgba;}
  public VoxelAddress Address{get;}public ContentKey ContentKey{get;}public byte YawQuarterTurns{get;}public uint Rgba{get;}
 }
}
