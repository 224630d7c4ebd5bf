/*
 * Turns a delta for a single chunk into VoxelWrite entries and hands them to a
 * ChunkReplicationClient built over a FixedContentReplicationSession. The delta can arrive either
 * as raw bytes or as an IxdeZaVoxelDeltaBatchBroadcast. Reserve pays the proof budget for control,
 * the lookup arrays and the session. Initialize then loads content keys into fixed-stride tables.
 * Both apply paths fill the same per-request scratch arrays, resolve keys to handles in
 * DecodeAndApply, and clear the scratch afterwards. The client reads the decoded writes live
 * through SignedView.
 */
using System;using System.Collections.Generic;using System.Threading;
using IxdeZa.Core.Content;using IxdeZa.Core.Kernel;using IxdeZa.Core.Network;using IxdeZa.Core.World;
namespace IxdeZa.Integrations.FishNet
{
    public sealed class BoundedVoxelWireIngress : IDisposable,IxdeZa.Core.World.IVoxelAuthorityProofBudgetBinding
    {
        public const long ControlBytes=1024;
        /// <summary>
        /// KeyCapacity is both the longest key accepted and the stride between key slots in _keys
        /// and _requestKeys. Arr is the alignment used by A.
        /// </summary>
        const int KeyCapacity=256;const long Arr=8;
        readonly IxdeZa.Core.World.IVoxelAuthorityProofBudget _budget;readonly IDisposable _control;IDisposable _storage;
        readonly FixedContentReplicationSession _session;ChunkReplicationClient _client;readonly Guid _epoch;readonly int _thread;
        readonly int _chunks,_contents,_writes;SignedView _view;
        ContentHandle[]_handles;ushort[]_keyLengths;ushort[]_requestLengths;char[]_keys;char[]_requestKeys;int[]_indices;VoxelWrite[]_decoded;int _count;
        bool _started,_ready,_active,_retired;
        /// <summary>
        /// The bound grows with the reserved write count, so writes=4 allows 31 + 1064 = 1095
        /// bytes.
        /// </summary>
        public int MaxSerializedPayloadBytes=>31+266*_writes;
        public DeltaApplyStatus ApplySerialized(ArraySegment<byte> payload)
        {
            // A nested call returns Reentrant before entering the try, so it does not clear the
            // outer request's scratch.
            RequireThread();if(_active)return DeltaApplyStatus.Reentrant;if(!_ready||_retired)return DeltaApplyStatus.ContractViolation;_active=true;
            try
            {
                // Payload layout: tag 1, then chunk x, y and z as zigzag varints, then the base
                // and new revisions as unsigned varints. A write count follows, which must lie
                // between 1 and the reserved write count.
                if(payload.Array==null||payload.Count<1||payload.Count>MaxSerializedPayloadBytes)return DeltaApplyStatus.ContractViolation;
                var cursor=new PayloadCursor(payload);
                if(!cursor.TrySigned(out int tag)||tag!=1||!cursor.TrySigned(out int cx)||!cursor.TrySigned(out int cy)||!cursor.TrySigned(out int cz)||
                   !cursor.TryUnsigned(out uint before)||!cursor.TryUnsigned(out uint after)||!cursor.TrySigned(out int count)||count<1||count>_writes)return DeltaApplyStatus.ContractViolation;
                _count=count;
                for(int i=0;i<count;i++)
                {
                    // Each write carries a local index below 4096 and a key length of at most
                    // KeyCapacity, followed by that many bytes, each 127 or less. A length of 0
                    // later becomes VoxelValue.Empty.
                    if(!cursor.TrySigned(out int localIndex)||localIndex<0||localIndex>=16*16*16||!cursor.TrySigned(out int length)||length<0||length>KeyCapacity)return DeltaApplyStatus.ContractViolation;
                    _indices[i]=localIndex;_requestLengths[i]=(ushort)length;
                    for(int j=0;j<length;j++)
                    {
                        if(!cursor.TryByte(out byte b)||b>127)return DeltaApplyStatus.ContractViolation;
                        _requestKeys[i*KeyCapacity+j]=(char)b;
                    }
                }
                // Any trailing bytes after the last write reject the whole batch.
                if(!cursor.AtEnd)return DeltaApplyStatus.ContractViolation;
                return DecodeAndApply(new ChunkCoord(cx,cy,cz),before,after);
            }
            finally{ClearRequest();}
        }
        struct PayloadCursor
        {
            readonly byte[]_bytes;readonly int _end;int _position;
            internal PayloadCursor(ArraySegment<byte>payload){_bytes=payload.Array;_position=payload.Offset;_end=payload.Offset+payload.Count;}
            internal bool AtEnd=>_position==_end;
            internal bool TryByte(out byte value)
            {value=0;if(_position==_end)return false;value=_bytes[_position++];return true;}
            internal bool TryUnsigned(out uint decoded)
            {
                decoded=0;
                for(int i=0;i<5;i++)
                {
                    if(!TryByte(out byte value)||(i==4&&value>15))return false;
                    decoded|=(uint)(value&127)<<(7*i);
                    if((value&128)==0)return i==0||value!=0;
                }
                return false;
            }
            internal bool TrySigned(out int decoded)
            {
                bool ok=TryUnsigned(out uint zigzag);
                // Zigzag mapping: 0→0, 1→-1, 2→1, 3→-2. The output is written even when reading
                // failed, so callers rely only on the returned flag.
                decoded=(int)((zigzag>>1)^(uint)-(int)(zigzag&1));
                return ok;
            }
        }
        /// <summary>
        /// Rounds 40 + n up to a multiple of Arr, so A(12) is 52, which rounds to 56.
        /// </summary>
        static long A(long n)=>checked((40L+n+Arr-1)&~(Arr-1));
        /// <summary>
        /// Sums the session quote, ControlBytes, and one A term for each array Initialize
        /// allocates: three per-content arrays and four per-write arrays. Overflow throws.
        /// </summary>
        public static long QuoteOwnedBytes(int chunks,int contents,int writes)
        {const int Key=256;long p=checked(FixedContentReplicationSession.QuoteOwnedBytes(chunks,contents,writes)+ControlBytes+
            A(4L*contents)+A(2L*contents)+A(2L*Key*contents)+A(4L*writes)+A(2L*writes)+A(2L*Key*writes)+A((long)(8+4+8)*writes));return p;}
        BoundedVoxelWireIngress(IxdeZa.Core.World.IVoxelAuthorityProofBudget budget,IDisposable control,IDisposable storage,FixedContentReplicationSession session,Guid epoch,int chunks,int contents,int writes)
        {
            _budget=budget;_control=control;_storage=storage;_session=session;_epoch=epoch;_chunks=chunks;_contents=contents;_writes=writes;
            _thread=Thread.CurrentThread.ManagedThreadId;_view=new SignedView(this);
        }
        public static BoundedVoxelWireIngress Reserve(IxdeZa.Core.World.IVoxelAuthorityProofBudget budget,Guid epoch,int chunks,int contents,int writes)
        {
            if(budget==null)throw new ArgumentNullException(nameof(budget));if(epoch==Guid.Empty)throw new ArgumentException("Ingress epoch is required.",nameof(epoch));
            long total=QuoteOwnedBytes(chunks,contents,writes);
            IDisposable control=budget.ReserveAuthorityProof(ControlBytes);if(control==null)throw new InvalidOperationException("Ingress control payment is required.");
            IDisposable storage=null;FixedContentReplicationSession session=null;
            try
            {
                // The storage payment covers only the array terms, because the session reserves
                // its own share from the same budget inside its Reserve.
                storage=budget.ReserveAuthorityProof(total-ControlBytes-FixedContentReplicationSession.QuoteOwnedBytes(chunks,contents,writes));
                if(storage==null)throw new InvalidOperationException("Ingress array payment is required.");
                session=FixedContentReplicationSession.Reserve(budget,epoch,chunks,contents,writes);
                return new BoundedVoxelWireIngress(budget,control,storage,session,epoch,chunks,contents,writes);
            }
            catch{try{session?.Dispose();}finally{try{storage?.Dispose();}finally{control.Dispose();}}throw;}
        }
        void RequireThread(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Ingress belongs to its authority thread.");}
        public bool IsBoundToProofBudget(IxdeZa.Core.World.IVoxelAuthorityProofBudget budget)=>ReferenceEquals(_budget,budget)&&_session.IsBoundToProofBudget(budget);
        public void Initialize(ChunkCoord[] chunks,FrozenContentRegistry content,ContentHandle[] handles)
        {
            RequireThread();if(_retired||_started)throw new InvalidOperationException("Ingress initialization lifetime.");_started=true;
            if(chunks==null||chunks.Length!=_chunks||content==null||handles==null||handles.Length!=_contents)throw new ArgumentException("Ingress bootstrap cardinality.");
            _handles=new ContentHandle[_contents];_keyLengths=new ushort[_contents];_keys=new char[KeyCapacity*_contents];
            _indices=new int[_writes];_requestLengths=new ushort[_writes];_requestKeys=new char[KeyCapacity*_writes];_decoded=new VoxelWrite[_writes];
            for(int i=0;i<_contents;i++)_handles[i]=handles[i];
            for(int i=0;i<_contents;i++)
            {
                // Every handle must declare a voxel whose key has 1 to KeyCapacity characters.
                // Keys with characters above 127 can only be matched through Apply, because
                // ApplySerialized rejects such bytes.
                var item=content.GetDeclaration(_handles[i]);if(item.Kind!=ContentKind.Voxel)throw new ArgumentException("Ingress requires voxel declarations.");
                string key=item.Key.Value;if(key==null||key.Length<1||key.Length>KeyCapacity)throw new ArgumentException("Ingress key capacity.");
                _keyLengths[i]=(ushort)key.Length;for(int j=0;j<key.Length;j++)_keys[i*KeyCapacity+j]=key[j];
            }
            // _ready is set last and _started first, so a throw anywhere above leaves the ingress
            // permanently unusable.
            _session.Initialize(chunks,_handles);_client=ChunkReplicationClient.CreateFixedContent(_session);_ready=true;
        }
        public DeltaApplyStatus Apply(IxdeZaVoxelDeltaBatchBroadcast wire)
        {
            RequireThread();if(_active)return DeltaApplyStatus.Reentrant;if(!_ready||_retired)return DeltaApplyStatus.ContractViolation;_active=true;
            try
            {
                // The broadcast must carry exactly one chunk with 1 to the reserved number of
                // writes. A null key is rejected, but an empty key clears the voxel.
                var chunks=wire.Chunks;if(chunks==null||chunks.Length!=1)return DeltaApplyStatus.ContractViolation;
                var chunk=chunks[0];var writes=chunk.Writes;if(writes==null||writes.Length<1||writes.Length>_writes)return DeltaApplyStatus.ContractViolation;
                _count=writes.Length;
                for(int i=0;i<_count;i++)
                {
                    var write=writes[i];var key=write.ContentKey;
                    if(write.LocalIndex<0||write.LocalIndex>=16*16*16||key==null||key.Length>KeyCapacity)return DeltaApplyStatus.ContractViolation;
                    _indices[i]=write.LocalIndex;_requestLengths[i]=(ushort)key.Length;
                    for(int j=0;j<key.Length;j++)_requestKeys[i*KeyCapacity+j]=key[j];
                }
                return DecodeAndApply(new ChunkCoord(chunk.ChunkX,chunk.ChunkY,chunk.ChunkZ),chunk.BaseRevision,chunk.Revision);
            }
            finally{ClearRequest();}
        }
        DeltaApplyStatus DecodeAndApply(ChunkCoord coordinate,uint before,uint after)
        {
            // Each requested key is compared with stored keys of equal length in handle order, so
            // when keys are duplicated the lowest index wins. An unknown key returns
            // ContractViolation before the client is called, so no write of the batch is applied.
            for(int i=0;i<_count;i++)
            {
                VoxelValue value=VoxelValue.Empty;
                int length=_requestLengths[i];
                if(length!=0)
                {
                    int selected=-1;
                    for(int candidate=0;candidate<_contents;candidate++)
                    {
                        if(_keyLengths[candidate]!=length)continue;
                        int j=0;for(;j<length&&_keys[candidate*KeyCapacity+j]==_requestKeys[i*KeyCapacity+j];j++){}
                        if(j==length){selected=candidate;break;}
                    }
                    if(selected<0)return DeltaApplyStatus.ContractViolation;
                    value=new VoxelValue(_handles[selected]);
                }
                _decoded[i]=new VoxelWrite(new VoxelAddress(coordinate,_indices[i]),value);
            }
            // The client reads the writes through _view during this call only. Once the caller's
            // finally runs ClearRequest, the view reports zero writes.
            return _client.ApplyContentDelta(_epoch,coordinate,before,after,_view);
        }
        void ClearRequest()
        {
            // Zeroing all scratch keeps one request's keys and indices from carrying into the next
            // request, and it releases the _active guard.
            Array.Clear(_indices,0,_indices.Length);Array.Clear(_requestLengths,0,_requestLengths.Length);
            Array.Clear(_requestKeys,0,_requestKeys.Length);Array.Clear(_decoded,0,_decoded.Length);_count=0;_active=false;
        }
        public bool TryRead(VoxelAddress address,out VoxelValue value)
        {RequireThread();value=default;return _ready&&!_retired&&_session.TryRead(address,out value);}
        public uint GetRevision(ChunkCoord chunk){RequireThread();return _ready&&!_retired?_session.GetRevision(chunk):0;}
        public bool IsDirty(ChunkCoord chunk){RequireThread();return _ready&&!_retired&&_session.IsDirty(chunk);}
        public void Dispose()
        {
            // The session is disposed before storage, and storage and the control payment are
            // released even if the session throws.
            RequireThread();if(_active)throw new InvalidOperationException("Ingress request is active.");
            _retired=true;_ready=false;_client=null;_handles=null;_keyLengths=null;_keys=null;_indices=null;_requestLengths=null;_requestKeys=null;_decoded=null;
            try{_session.Dispose();}finally{var storage=_storage;_storage=null;try{storage?.Dispose();}finally{if(storage!=null)_control.Dispose();}}
        }
        /// <summary>
        /// Read-only list backed directly by _decoded and _count. Only Count and the indexer work,
        /// and enumeration throws NotSupportedException.
        /// </summary>
        sealed class SignedView:IReadOnlyList<VoxelWrite>
        {
            readonly BoundedVoxelWireIngress _owner;
            internal SignedView(BoundedVoxelWireIngress o){_owner=o;}
            public int Count=>_owner._count;
            public VoxelWrite this[int index]=>_owner._decoded[index];
            public IEnumerator<VoxelWrite> GetEnumerator()=>throw new NotSupportedException();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
        }
    }
}
