/*
 * Coordinates pausing a native subsystem through a driver. The caller starts a drain, polls the
 * returned Request until the drain reports quiescence or a deadline passes, and disposes the
 * Request to resume. State moves from Running to Draining, then Reserved, then back through
 * Resuming to Running, and any exception from the driver leaves RecoveryRequired. Every call must
 * come from the thread that built the object, and _inCallback rejects calls made back into this
 * class while a driver method is running.
 */
using System;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4NativeQuiescence
    {
        private readonly IVoxelPlay4NativeQuiescenceDriver _driver;
        private bool _inCallback;
        /// <summary>
        /// The constructing thread is recorded as the only thread allowed to call in.
        /// </summary>
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;

        public VoxelPlay4NativeQuiescence(IVoxelPlay4NativeQuiescenceDriver driver)
        {
            _driver=driver??throw new ArgumentNullException(nameof(driver));
        }

        public VoxelPlay4NativeQuiescenceState State{get;private set;}

        /// <summary>
        /// Returns false without side effects while a driver call is in progress or when the state
        /// is not Running; deadline must be later than now. The driver must return true with a
        /// drain or false with none, and false with none puts the state back to Running.
        /// </summary>
        public bool TryBeginDrain(ulong now,ulong deadline,out Request request)
        {
            CheckThread();
            request=null;
            if(_inCallback||State!=VoxelPlay4NativeQuiescenceState.Running)return false;
            if(deadline<=now)throw new ArgumentOutOfRangeException(nameof(deadline));
            State=VoxelPlay4NativeQuiescenceState.Draining;
            _inCallback=true;
            try
            {
                bool acquired=_driver.TryBeginDrain(out IVoxelPlay4NativeDrain drain);
                if(!acquired&&drain==null)
                {
                    State=VoxelPlay4NativeQuiescenceState.Running;
                    return false;
                }
                // Any other combination breaks the contract; this throw is caught below like a
                // driver exception.
                if(!acquired||drain==null)throw new InvalidOperationException(
                    "The native drain driver violated its acquisition contract.");
                request=new Request(this,drain,now,deadline);
                return true;
            }
            catch
            {
                // Driver failures leave RecoveryRequired and rethrow; TryBeginDrain refuses that
                // state.
                State=VoxelPlay4NativeQuiescenceState.RecoveryRequired;
                throw;
            }
            finally{_inCallback=false;}
        }

        private void CheckThread()
        {
            if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new
                InvalidOperationException("Native quiescence belongs to its authority thread.");
        }

        public sealed class Request : IDisposable
        {
            private readonly VoxelPlay4NativeQuiescence _owner;
            private readonly IVoxelPlay4NativeDrain _drain;
            private readonly ulong _deadline;
            private ulong _lastTick;
            private bool _closed;

            internal Request(VoxelPlay4NativeQuiescence owner,
                IVoxelPlay4NativeDrain drain,ulong now,ulong deadline)
            {
                _owner=owner;_drain=drain;_lastTick=now;_deadline=deadline;
            }

            public bool IsReserved => !_closed&&_owner.State==
                VoxelPlay4NativeQuiescenceState.Reserved;

            /// <summary>
            /// Polls the drain: returns true once reserved, and on later calls until disposed, and
            /// false while still draining. Ticks must not go backwards. Example: for a drain
            /// started at 100 with deadline 150, a tick at 120 without quiescence returns false,
            /// and a tick at 150 resumes the drain and returns false.
            /// </summary>
            public bool TryAcquire(ulong now)
            {
                _owner.CheckThread();
                // Refuse nested ticks from inside a drain callback.
                if(_owner._inCallback)return false;
                if(_closed)return false;
                if(IsReserved)return true;
                if(_owner.State!=VoxelPlay4NativeQuiescenceState.Draining)return false;
                if(now<_lastTick)throw new ArgumentOutOfRangeException(nameof(now),
                    "Drain ticks must be monotonic.");
                _lastTick=now;
                // Reaching the deadline resumes the drain through Dispose, so the request is
                // closed from then on.
                if(now>=_deadline){Dispose();return false;}
                _owner._inCallback=true;
                try
                {
                    if(!_drain.IsQuiescent)return false;
                    _owner.State=VoxelPlay4NativeQuiescenceState.Reserved;
                    return true;
                }
                catch
                {
                    _owner.State=VoxelPlay4NativeQuiescenceState.RecoveryRequired;
                    throw;
                }
                finally{_owner._inCallback=false;}
            }

            public void Dispose()
            {
                _owner.CheckThread();
                if(_closed)return;
                if(_owner._inCallback)throw new InvalidOperationException(
                    "Cannot resume from a native quiescence callback.");
                // A RecoveryRequired state is kept through the resume rather than reset to
                // Running.
                bool recovery=_owner.State==VoxelPlay4NativeQuiescenceState.RecoveryRequired;
                _owner.State=VoxelPlay4NativeQuiescenceState.Resuming;
                _owner._inCallback=true;
                // _closed is set only after Resume succeeds, so a failed resume can be retried by
                // calling Dispose again.
                try{_drain.Resume();_closed=true;
                    _owner.State=recovery?VoxelPlay4NativeQuiescenceState.RecoveryRequired:
                        VoxelPlay4NativeQuiescenceState.Running;}
                catch
                {
                    _owner.State=VoxelPlay4NativeQuiescenceState.RecoveryRequired;
                    throw;
                }
                finally{_owner._inCallback=false;}
            }
        }
    }
}
