/*
 * Applies voxel delta batches that arrive as raw FishNet broadcasts. Each batch is copied into one
 * fixed snapshot buffer and handed to a BoundedVoxelWireIngress. Reserve pays the proof budget,
 * then the receiver must go through Initialize, TrySelect and TryActivate before Receive accepts
 * data. Every member except the budget binding check is tied to the reserving thread.
 * CloseDelivery releases the snapshot payment only once the registration has let go of the buffer.
 */
using System;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Transporting;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
namespace IxdeZa.Integrations.FishNet
{
    public sealed class BoundedRawVoxelReceiver : IDisposable,IRawBroadcastReceiver,IxdeZa.Core.World.IVoxelAuthorityProofBudgetBinding
    {
        public const long ControlBytes=2048;
        readonly IxdeZa.Core.World.IVoxelAuthorityProofBudget _budget;readonly IDisposable _control;IDisposable _storage;readonly BoundedVoxelWireIngress _ingress;
        readonly int _thread;byte[] _snapshot;ClientManager _manager;NetworkConnection _connection;RawBroadcastRegistration _registration;
        bool _started,_ready,_selectionAttempted,_selected,_activated,_deliveryClosed,_inReceive,_retired,_hasResult;IxdeZa.Core.Network.DeltaApplyStatus _lastStatus=IxdeZa.Core.Network.DeltaApplyStatus.ContractViolation;ulong _deliveries;
        /// <summary>
        /// Adds the ingress quote, ControlBytes and the snapshot term 71 + 266*w rounded up to a
        /// multiple of 8. For w=1 the term is 337, which rounds to 344, and checked makes overflow
        /// throw.
        /// </summary>
        public static long QuoteOwnedBytes(int c,int k,int w)
        {const long A=8,F=71,S=266;long p=checked(BoundedVoxelWireIngress.QuoteOwnedBytes(c,k,w)+ControlBytes+((F+S*w+A-1)&~(A-1)));return p;}
        BoundedRawVoxelReceiver(IxdeZa.Core.World.IVoxelAuthorityProofBudget b,IDisposable control,IDisposable storage,BoundedVoxelWireIngress ingress)
        {
            _budget=b;_control=control;_storage=storage;_ingress=ingress;_thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
        public static BoundedRawVoxelReceiver Reserve(IxdeZa.Core.World.IVoxelAuthorityProofBudget b,Guid epoch,int c,int k,int w)
        {
            if(b==null)throw new ArgumentNullException(nameof(b));if(epoch==Guid.Empty)throw new ArgumentException("Receiver epoch required.",nameof(epoch));
            // Payments are taken in the order control, snapshot storage, ingress. The catch
            // releases whichever were obtained in reverse order before rethrowing. The storage
            // amount is the total minus the other two parts, which is the rounded snapshot term.
            long total=QuoteOwnedBytes(c,k,w);IDisposable control=b.ReserveAuthorityProof(ControlBytes);
            if(control==null)throw new InvalidOperationException("Receiver controls require payment.");
            IDisposable storage=null;BoundedVoxelWireIngress ingress=null;
            try
            {storage=b.ReserveAuthorityProof(total-ControlBytes-BoundedVoxelWireIngress.QuoteOwnedBytes(c,k,w));if(storage==null)throw new InvalidOperationException("Receiver snapshot requires payment.");
                ingress=BoundedVoxelWireIngress.Reserve(b,epoch,c,k,w);return new BoundedRawVoxelReceiver(b,control,storage,ingress);}
            catch{try{ingress?.Dispose();}finally{try{storage?.Dispose();}finally{control.Dispose();}}throw;}
        }
        void RequireThread(){if(_thread!=System.Threading.Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Raw receiver belongs to its authority thread.");}
public void Initialize(ChunkCoord[]c,FrozenContentRegistry r,ContentHandle[]h)
        {
            // _started is set before any work, so a throw from the ingress leaves the receiver
            // unable to initialize again, with _ready still false.
            RequireThread();if(_started||_retired||_deliveryClosed)throw new InvalidOperationException("Raw receiver initialization lifetime.");_started=true;
            // The snapshot is sized to the largest payload the ingress will parse, and Receive
            // later demands this exact array for every payload.
            _snapshot=new byte[_ingress.MaxSerializedPayloadBytes];
            _ingress.Initialize(c,r,h);
            _ready=true;
        }
        public bool TrySelect(ClientManager m)
        {
            RequireThread();if(!_ready||_deliveryClosed||_retired||m==null)return false;
            // Selection is attempted only once. Later calls return true only if that attempt
            // succeeded with this same manager.
            if(_selectionAttempted)return _selected&&ReferenceEquals(m,_manager);
            _selectionAttempted=true;_manager=m;
            _registration=new RawBroadcastRegistration(m,this,_snapshot,_snapshot.Length);
            _selected=m.TrySelectRawBroadcast<IxdeZaVoxelDeltaBatchBroadcast>(_registration);
            return _selected;
        }
        public bool TryActivate()
        {
            RequireThread();if(!_ready||!_selected||_deliveryClosed||_retired||_manager==null)return false;
            // Once activated, the result reports whether the manager is still started on the same
            // connection and that connection is still authenticated. A failed first activation may
            // be retried.
            if(_activated)return _manager.Started&&ReferenceEquals(_manager.Connection,_connection)&&_connection.IsAuthenticated;
            if(!_manager.TryActivateRawBroadcast(_registration,_manager.Connection))return false;
            _connection=_manager.Connection;_activated=true;return true;
        }
        public RawCloseStatus CloseDelivery()
        {
            RequireThread();_deliveryClosed=true;_activated=false;
            RawCloseStatus close=RawCloseStatus.Success;
            if(_registration!=null)
            {
                close=_registration.IsQuiescent?RawCloseStatus.Success:_manager.RequestUnregisterRawBroadcast(_registration);
                // If unregistering succeeds but the snapshot cannot be detached, Busy is returned
                // and the storage payment is kept, so the call can be repeated.
                if(close!=RawCloseStatus.Success||!_registration.TryDetachSnapshot())return close==RawCloseStatus.Success?RawCloseStatus.Busy:close;
            }
            _snapshot=null;_storage?.Dispose();_storage=null;
            return close;
        }
        public bool HasResult=>_hasResult;
        public IxdeZa.Core.Network.DeltaApplyStatus LastStatus=>_lastStatus;
        public ulong DeliveryCount=>_deliveries;
        public bool TryRead(VoxelAddress a,out VoxelValue v)
        {RequireThread();v=default;return !_retired&&_ready&&_ingress.TryRead(a,out v);}
        public uint GetRevision(ChunkCoord c){RequireThread();return _retired||!_ready?0:_ingress.GetRevision(c);}
        public bool IsDirty(ChunkCoord c){RequireThread();return !_retired&&_ready&&_ingress.IsDirty(c);}
        public bool IsBoundToProofBudget(IxdeZa.Core.World.IVoxelAuthorityProofBudget b)=>ReferenceEquals(_budget,b)&&_ingress.IsBoundToProofBudget(b);
        public RawReceiveResult Receive(RawBroadcastRegistration r,ClientManager m,NetworkConnection c,Channel ch,ArraySegment<byte>p)
        {
            RequireThread();
            // The payload must be the snapshot array itself starting at offset 0, and it must
            // arrive through the current registration, manager and connection. Anything else is
            // rejected before the ingress sees it, as is any call made while another Receive is
            // running.
            if(!_ready||_retired||_deliveryClosed||!_activated||_inReceive||!ReferenceEquals(r,_registration)||r.IsQuiescent||!ReferenceEquals(m,_manager)||!ReferenceEquals(c,_connection)||!ReferenceEquals(p.Array,_snapshot)||p.Offset!=0||p.Count>_snapshot.Length||!IsBoundToProofBudget(_budget))return RawReceiveResult.ContractViolation;
            _inReceive=true;
            try
            {
                // LastStatus keeps the detailed ingress result, while the return value turns every
                // status other than Applied into ContractViolation.
                _lastStatus=_ingress.ApplySerialized(new ArraySegment<byte>(p.Array,p.Offset,p.Count));_hasResult=true;
                // The counter stops at ulong.MaxValue instead of wrapping to zero.
                if(_deliveries!=ulong.MaxValue)_deliveries++;
                return _lastStatus==IxdeZa.Core.Network.DeltaApplyStatus.Applied?RawReceiveResult.Success:RawReceiveResult.ContractViolation;
            }
            finally{_inReceive=false;}
        }
        public void Dispose()
        {
            RequireThread();
            if(_inReceive)throw new InvalidOperationException("Raw receiver data is in use.");
            // The receiver is marked retired only after delivery has quiesced, so a Dispose that
            // throws here can be called again later.
            if(CloseDelivery()!=RawCloseStatus.Success)throw new InvalidOperationException("Raw delivery has not quiesced.");
            _retired=true;_ready=false;
            try{_ingress.Dispose();}finally{_control.Dispose();}
        }
    }
}
