/*
 * Keeps a fixed set of chunks, each a flat block of 4096 cell values limited to a fixed set of
 * content values, with its memory paid for up front from an authority proof budget. Reserve quotes
 * the cost and takes two payments, and Initialize then allocates the arrays and records chunks and
 * contents once. After that, TryRead, IsDirty and Commit serve requests on the creating thread.
 * Dispose releases the arrays and both payments.
 */
using System;using System.Collections.Generic;using System.Threading;using IxdeZa.Core.Kernel;
namespace IxdeZa.Core.World{
public sealed class FixedContentVoxelStore:IVoxelBackend,IVoxelAuthorityProofBudgetBinding,IDisposable{
 /// <summary>
 /// CellCount is 4096 cells per chunk; a cell's flat index is chunkSlot*4096+LocalIndex.
 /// </summary>
 public const int CapabilityVersion=1;public const int CellCount=16*16*16;public const long ControlBytes=512;
 readonly IVoxelAuthorityProofBudget _budget;readonly int _thread;readonly int _chunkCount,_contentCount,_maximumWrites;IDisposable _payment;
 readonly IDisposable _controlPayment;int[]? _coordinates,_indices;uint[]? _contents,_cells,_values;byte[]? _dirty;
 bool _started,_ready,_inCommit,_retired;
 FixedContentVoxelStore(IVoxelAuthorityProofBudget budget,IDisposable controlPayment,IDisposable payment,int chunks,int contents,int writes){_budget=budget;_controlPayment=controlPayment;_payment=payment;_chunkCount=chunks;_contentCount=contents;_maximumWrites=writes;_thread=Thread.CurrentThread.ManagedThreadId;}
 /// <summary>
 /// Adds 40 bytes to the payload and rounds up to a multiple of 8: for 24 bytes, 40+24+7=71 masks
 /// down to 64. checked makes an oversized sum throw instead of wrapping.
 /// </summary>
 static long ArrayBytes(long bytes)=>checked(40+bytes+7)&~7L;
 /// <summary>
 /// Charges the control bytes plus one ArrayBytes term per array that Initialize allocates. With 1
 /// chunk, 1 content and 1 write the total is 512+56+48+16424+2*48+48 = 17184. Counts outside
 /// 1..256, or writes outside 1..4096, throw before any cost is computed.
 /// </summary>
 public static long QuoteOwnedBytes(int chunks,int contents,int maximumWrites){if(chunks<1||chunks>256||contents<1||contents>256||maximumWrites<1||maximumWrites>CellCount)throw new ArgumentOutOfRangeException();return checked(ControlBytes+ArrayBytes(12L*chunks)+ArrayBytes(4L*contents)+ArrayBytes(4L*CellCount*chunks)+2*ArrayBytes(4L*maximumWrites)+ArrayBytes(chunks));}
 /// <summary>
 /// The control payment is taken first. If the array payment fails or comes back null, the catch
 /// releases whatever was already taken before rethrowing, so a failed Reserve holds nothing from
 /// the budget.
 /// </summary>
 public static FixedContentVoxelStore Reserve(IVoxelAuthorityProofBudget budget,int chunks,int contents,int maximumWrites){if(budget==null)throw new ArgumentNullException(nameof(budget));long bytes=QuoteOwnedBytes(chunks,contents,maximumWrites);IDisposable control=budget.ReserveAuthorityProof(ControlBytes)??throw new InvalidOperationException("Fixed store requires owned control payment.");IDisposable? payment=null;try{payment=budget.ReserveAuthorityProof(bytes-ControlBytes)??throw new InvalidOperationException("Fixed store requires owned array payment.");return new(budget,control,payment,chunks,contents,maximumWrites);}catch{payment?.Dispose();control.Dispose();throw;}}
 /// <summary>
 /// _started is set before the inputs are checked, so a failed call leaves the store permanently
 /// unready and a second Initialize throws. Each chunk and content is compared with all earlier
 /// ones. Content 0 is refused because 0 marks an empty cell.
 /// </summary>
 public void Initialize(ChunkCoord[] chunks,ContentHandle[] contents){RequireThread();if(_retired||_started)throw new InvalidOperationException("Fixed store initialization lifetime.");_started=true;if(chunks==null||contents==null||chunks.Length!=_chunkCount||contents.Length!=_contentCount)throw new ArgumentException("Fixed store input cardinality.");_coordinates=new int[3*_chunkCount];_contents=new uint[_contentCount];_cells=new uint[CellCount*_chunkCount];_indices=new int[_maximumWrites];_values=new uint[_maximumWrites];_dirty=new byte[_chunkCount];for(int i=0;i<_chunkCount;i++){var c=chunks[i];_coordinates[3*i]=c.X;_coordinates[3*i+1]=c.Y;_coordinates[3*i+2]=c.Z;for(int j=0;j<i;j++)if(Matches(j,c))throw new ArgumentException("Duplicate fixed store coordinate.");}for(int i=0;i<_contentCount;i++){uint v=contents[i].Value;if(v==0)throw new ArgumentException("Invalid fixed store content.");for(int j=0;j<i;j++)if(_contents[j]==v)throw new ArgumentException("Duplicate fixed store content.");_contents[i]=v;}_ready=true;}
 /// <summary>
 /// The budget is compared by reference, so only the exact object passed to Reserve matches.
 /// </summary>
 public bool IsReady=>_ready&&!_retired;public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget)=>_controlPayment!=null&&ReferenceEquals(_budget,budget);void RequireThread(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Fixed store belongs to its owner thread.");}
 /// <summary>
 /// Supports always accepts 0 so a write can clear a cell. Find is a linear scan and returns -1 for
 /// an unknown chunk.
 /// </summary>
 bool Matches(int index,ChunkCoord c)=>_coordinates![3*index]==c.X&&_coordinates[3*index+1]==c.Y&&_coordinates[3*index+2]==c.Z;int Find(ChunkCoord c){for(int i=0;i<_chunkCount;i++)if(Matches(i,c))return i;return -1;}bool Supports(uint value){if(value==0)return true;for(int i=0;i<_contentCount;i++)if(_contents![i]==value)return true;return false;}
 /// <summary>
 /// Returns false when the store is not ready, the index is outside 0..4095 or the chunk is not
 /// held. A held cell holding 0 returns true with VoxelValue.Empty.
 /// </summary>
 public bool TryRead(VoxelAddress address,out VoxelValue value){RequireThread();value=VoxelValue.Empty;if(!IsReady||address.LocalIndex<0||address.LocalIndex>=CellCount)return false;int c=Find(address.Chunk);if(c<0)return false;uint v=_cells![c*CellCount+address.LocalIndex];if(v!=0)value=new VoxelValue(new ContentHandle(v));return true;}
 public bool IsDirty(ChunkCoord chunk){RequireThread();if(!IsReady)return false;int i=Find(chunk);return i>=0&&_dirty![i]!=0;}
 /// <summary>
 /// Nothing reaches _cells until every write has passed its chunk, index and content checks, so a
 /// rejected request leaves the store unchanged. A repeated index keeps its last value. An empty
 /// list succeeds without marking the chunk dirty. The finally clears the scratch arrays and the
 /// _inCommit flag on every exit.
 /// </summary>
 public VoxelBackendResult Commit(ChunkCoord chunk,IReadOnlyList<VoxelWrite> writes){RequireThread();if(!IsReady)return VoxelBackendResult.Reject(VoxelBackendResultCode.NotReady,"Fixed store is not ready.");if(_inCommit)return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,"Fixed store request is active.");if(writes==null)return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,"Missing fixed store request.");_inCommit=true;try{int count=writes.Count;if(count<0||count>_maximumWrites)return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,"Fixed store request capacity.");int c=Find(chunk);if(c<0)return VoxelBackendResult.Reject(VoxelBackendResultCode.ChunkUnavailable,"Fixed store chunk is unavailable.");var indices=_indices!;var values=_values!;for(int i=0;i<count;i++){var write=writes[i];if(write.Address.Chunk!=chunk||write.Address.LocalIndex<0||write.Address.LocalIndex>=CellCount)return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidAddress,"Fixed store address is unsupported.");if(!Supports(write.Value.Content.Value))return VoxelBackendResult.Reject(VoxelBackendResultCode.UnsupportedContent,"Fixed store content is unsupported.");indices[i]=c*CellCount+write.Address.LocalIndex;values[i]=write.Value.Content.Value;}if(!IsReady)return VoxelBackendResult.Reject(VoxelBackendResultCode.NotReady,"Fixed store owner retired during capture.");var cells=_cells!;for(int i=0;i<count;i++)cells[indices[i]]=values[i];if(count!=0)_dirty![c]=1;return VoxelBackendResult.Success();}finally{if(_indices!=null)Array.Clear(_indices,0,_indices.Length);if(_values!=null)Array.Clear(_values,0,_values.Length);_inCommit=false;}}
 /// <summary>
 /// This store rejects both snapshot capture and apply in every case.
 /// </summary>
 public VoxelBackendResult CaptureChunk(ChunkCoord chunk,out byte[]? payload){RequireThread();payload=null;return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,"Fixed content store has no stable snapshot capability.");}
 public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk,byte[] payload){RequireThread();return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure,"Fixed content store has no stable snapshot capability.");}
 /// <summary>
 /// The array payment and the control payment are both released here. A second call
 /// finds _payment null and releases nothing.
 /// </summary>
 public void Dispose(){RequireThread();if(_inCommit)throw new InvalidOperationException("Fixed store request is active.");_retired=true;_ready=false;_coordinates=_indices=null;_contents=_cells=_values=null;_dirty=null;var payment=_payment;_payment=null;if(payment!=null){try{payment.Dispose();}finally{_controlPayment.Dispose();}}}
}
}
