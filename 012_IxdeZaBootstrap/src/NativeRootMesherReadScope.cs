/*
 * Takes a same-frame read scope over a voxel environment's mesher threads by pinning each mesher's
 * lock, job ring and worker, then holding all the locks at once. Private meshing fields are
 * reached by reflection and type-checked before use. Preparation reserves metadata budget and
 * builds one Pin per mesher. Entering tries each lock without blocking, records each ring's last
 * index, and succeeds only if the generation, ready and upload indices already equal it.
 * RequireCurrent rechecks this state while entered; ExitPrepared releases the locks but keeps the
 * prepared scope, while Dispose also frees the budget, all on the creating thread.
 */
using System;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed class NativeRootMesherReadScope:IDisposable
    {
        /// <summary>
        /// These bounds on mesher count and ring length are checked in TryPrepareCore and
        /// PreparePins.
        /// </summary>
        const int MaxThreads=256,MaxRingCapacity=65536;
        /// <summary>
        /// The reflected field is null when absent, so TryPrepareCore checks all three field types
        /// before any GetValue.
        /// </summary>
        static readonly FieldInfo ThreadsField=typeof(VoxelPlayEnvironment).GetField("meshingThreads",BindingFlags.Instance|BindingFlags.NonPublic);
        static readonly FieldInfo MultithreadField=typeof(VoxelPlayEnvironment).GetField("effectiveMultithreadGeneration",BindingFlags.Instance|BindingFlags.NonPublic);
        static readonly FieldInfo RunningField=typeof(VoxelPlayEnvironment).GetField("generationThreadsRunning",BindingFlags.Instance|BindingFlags.NonPublic);
        sealed class Pin
        {
            /// <summary>
            /// Cursor holds the last job index, read while the mesher's lock is held.
            /// </summary>
            internal readonly MeshingThread Mesher;internal readonly object Gate;internal readonly MeshJobData[] Ring;internal readonly Thread Worker;internal int Cursor;
            internal Pin(MeshingThread mesher){Mesher=mesher;Gate=mesher.indicesUpdating;Ring=mesher.meshJobs;Worker=mesher.meshGenerationThread;}
        }
        internal sealed class CaptureCleanupFailure:InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;internal CaptureCleanupFailure(Exception error,Exception cleanup,IDisposable owner):base("Prepared mesher scope retains its exact metadata cleanup owner.",new AggregateException(error,cleanup)){CleanupOwner=owner;}
        }
        VoxelPlayEnvironment _environment;WorldDefinition _world;MeshingThread[] _threads;Pin[] _pins;int _held;
        IDisposable _metadata,_qualifiedTicket;NativeStorageBudget _budget;
        readonly int _ownerThread=Thread.CurrentThread.ManagedThreadId,_frame=Time.frameCount;
        /// <summary>
        /// _qualifiedTicket starts as the same reference as _metadata, and TryEnterPrepared refuses
        /// entry if they ever differ.
        /// </summary>
        NativeRootMesherReadScope(VoxelPlayEnvironment environment,MeshingThread[] threads,NativeStorageBudget budget,IDisposable metadata)
        {_environment=environment;_world=environment.world;_threads=threads;_budget=budget;_metadata=metadata;_qualifiedTicket=metadata;_pins=new Pin[threads.Length];}
        /// <summary>
        /// Prepares with the early live-multithreading check and enters at once. On an ordinary
        /// failure the scope is disposed and the reason is returned; if that disposal throws, both
        /// errors are wrapped together with the scope.
        /// </summary>
        internal static bool TryAcquire(VoxelPlayEnvironment environment,NativeStorageBudget budget,out NativeRootMesherReadScope scope,out string failure)
        {
            if(!TryPrepareCore(environment,budget,false,out scope,out failure))return false;
            NativeRootMesherReadScope prepared=scope;
            try
            {
                if(prepared.TryEnterPrepared(out failure))return true;
            }
            catch(Exception error){scope=null;try{prepared.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,prepared);}throw;}
            scope=null;
            try{prepared.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(new InvalidOperationException(failure),cleanup,prepared);}
            return false;
        }
        /// <summary>
        /// Prepares without entering, and this path must also pass QualifyPreparedProfile. Entry
        /// comes later through TryEnterPrepared, within the same frame.
        /// </summary>
        internal static bool TryPrepare(VoxelPlayEnvironment environment,NativeStorageBudget budget,out NativeRootMesherReadScope prepared,out string failure)
        {return TryPrepareCore(environment,budget,true,out prepared,out failure);}
        static bool TryPrepareCore(VoxelPlayEnvironment environment,NativeStorageBudget budget,bool closedProfile,out NativeRootMesherReadScope prepared,out string failure)
        {
            // A null budget throws, but a missing or uninitialized environment only reports
            // failure.
            prepared=null;failure=null;if(budget==null)throw new ArgumentNullException("budget");
            if(environment==null||!environment.initialized||environment.world==null){failure="An initialized native root/world is required.";return false;}
            if(ThreadsField?.FieldType!=typeof(MeshingThread[])||MultithreadField?.FieldType!=typeof(bool)||RunningField?.FieldType!=typeof(bool)){failure="The pinned mesher layout is unavailable.";return false;}
            MeshingThread[] threads=(MeshingThread[])ThreadsField.GetValue(environment);
            if(threads==null||threads.Length==0||threads.Length>MaxThreads){failure="The mesher graph exceeds the supported bound.";return false;}
            // Only TryAcquire checks the multithreading flags this early; the prepared path
            // reaches the same check after construction.
            if(!closedProfile&&(!(bool)MultithreadField.GetValue(environment)||!(bool)RunningField.GetValue(environment))){failure="The live multithreaded mesher contract is unavailable.";return false;}
            // The cost is 1024 bytes plus 256 per mesher. For example, 4 meshers reserve 2048
            // bytes, and the maximum of 256 meshers reserves 66560.
            long metaBytes=checked(1024L+256L*unchecked(threads.Length));IDisposable metadata;if(!budget.TryReserve(metaBytes,out metadata)){failure="Mesher read-scope metadata capacity exhausted.";return false;}
            NativeRootMesherReadScope result=null;
            try
            {
                // Nulling metadata once the scope owns it means the catch frees it only through
                // the scope.
                result=new NativeRootMesherReadScope(environment,threads,budget,metadata);metadata=null;if(closedProfile)QualifyPreparedProfile();
                if(!(bool)MultithreadField.GetValue(environment)||!(bool)RunningField.GetValue(environment))throw new InvalidOperationException("The live multithreaded mesher contract is unavailable.");
                result.PreparePins();
                prepared=result;result=null;return true;
            }
            catch(Exception error)
            {
                IDisposable paid=result!=null?(IDisposable)result:metadata;
                try{if(paid!=null)paid.Dispose();}catch(Exception cleanup){throw new CaptureCleanupFailure(error,cleanup,paid);}
                // InvalidOperationException, including failed pin checks, becomes a failure
                // result. NotSupportedException from the profile or lifecycle checks propagates to
                // the caller.
                if(error is InvalidOperationException){failure=error.Message;return false;}
                throw;
            }
        }
        static void QualifyPreparedProfile()
        {
            // Compares pointer size, platform, engine version and core library module identity
            // against fixed values. It also limits the reflected field names to 32 characters, and
            // any mismatch throws NotSupportedException.
            if(IntPtr.Size!=8||Application.platform!=RuntimePlatform.LinuxEditor||Application.unityVersion!="6000.6.4f1"||
               typeof(object).Assembly.ManifestModule.ModuleVersionId!=new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb")||
               ThreadsField.Name.Length>32||MultithreadField.Name.Length>32||RunningField.Name.Length>32)
                throw new NotSupportedException("Prepared mesher runtime metadata/layout is not qualified.");
        }
        /// <summary>
        /// Builds one Pin per mesher, in array order.
        /// </summary>
        void PreparePins()
        {
            for(int i=0;i<_threads.Length;i++)
            {
                MeshingThread mesher=_threads[i];
                // The lifecycle check runs before the null check, so a registered lifecycle throws
                // NotSupportedException instead of becoming a failure result.
                if(mesher!=null&&mesher.RegisteredJobLifecycle!=null)throw new NotSupportedException("Root mesher read scope does not authorize registered lifecycle callbacks.");
                if(mesher==null)throw new InvalidOperationException("A mesher is missing.");
                Pin pin=new Pin(mesher);_pins[i]=pin;
                if(pin.Gate==null||pin.Ring==null||pin.Ring.Length==0||pin.Ring.Length>MaxRingCapacity||pin.Worker==null||!pin.Worker.IsAlive)throw new InvalidOperationException("The mesher ring or live worker is unavailable.");
                // Each new pin is compared only with earlier pins. With 256 meshers that is at
                // most 32640 pairs.
                for(int p=0;p<i;p++)if(_pins[p].Gate==pin.Gate||ReferenceEquals(_pins[p].Mesher,mesher)||_pins[p].Ring==pin.Ring||ReferenceEquals(_pins[p].Worker,pin.Worker))throw new InvalidOperationException("Mesher identities must be distinct.");
            }
        }
        internal bool TryEnterPrepared(out string failure)
        {
            // Entry checks run in order: owner thread, not disposed, not already entered, same
            // metadata still exactly reserved, and unchanged context.
            RequireThread();failure=null;
            if(_metadata==null||_pins==null)throw new ObjectDisposedException("NativeRootMesherReadScope");
            if(_held!=0){failure="Prepared mesher scope is already entered.";return false;}
            if(!ReferenceEquals(_metadata,_qualifiedTicket)){failure="Prepared mesher metadata owner changed.";return false;}
            _budget.RequireExactReservation(_metadata);
            if(!ContextMatches()){failure="Prepared mesher world/owner/frame changed before entry.";return false;}
            bool success=false;
            try
            {
                for(int i=0;i<_pins.Length;i++)
                {Pin p=_pins[i];if(!ReferenceEquals(_threads[i],p.Mesher)||!PinIdentityMatches(p)){failure="Prepared mesher worker/ring identity changed.";return false;}
                 // TryEnter never blocks, and a lock already held by this thread is refused too.
                 // _held counts every lock taken so ExitAll releases exactly those.
                 if(Monitor.IsEntered(p.Gate)||!Monitor.TryEnter(p.Gate)){failure="A mesher lock is reentrant or contended.";return false;}_held++;}
                // All cursors are read only after every gate is held.
                for(int i=0;i<_pins.Length;i++)_pins[i].Cursor=_pins[i].Mesher.meshJobMeshLastIndex;
                if(!ContextMatches()){failure="Prepared mesher world/owner/frame changed during entry.";return false;}
                // A mesher passes only when its last, generation, ready and upload indices all
                // equal the cursor. For example, last 5 with upload 4 fails.
                for(int i=0;i<_pins.Length;i++)
                {Pin p=_pins[i];if(!ReferenceEquals(_threads[i],p.Mesher)||!PinMatches(p)){failure="Mesher work is pending, changed or not fully generated/uploaded at this boundary.";return false;}}
                success=true;return true;
            }
            finally{if(!success)ExitAll();}
        }
        /// <summary>
        /// Requires the same frame, world and meshing array instance, and both multithreading flags
        /// still true.
        /// </summary>
        bool ContextMatches(){return _frame==Time.frameCount&&_environment!=null&&_environment.initialized&&_world!=null&&ReferenceEquals(_environment.world,_world)&&
                ReferenceEquals(ThreadsField.GetValue(_environment),_threads)&&(bool)MultithreadField.GetValue(_environment)&&(bool)RunningField.GetValue(_environment);}
        static bool PinIdentityMatches(Pin pin){return ReferenceEquals(pin.Mesher.indicesUpdating,pin.Gate)&&ReferenceEquals(pin.Mesher.meshJobs,pin.Ring)&&
                ReferenceEquals(pin.Mesher.meshGenerationThread,pin.Worker)&&pin.Worker.IsAlive&&pin.Mesher.RegisteredJobLifecycle==null;}
        /// <summary>
        /// Also requires that this thread still holds the lock and that the cursor lies within the
        /// ring.
        /// </summary>
        static bool PinMatches(Pin pin){return Monitor.IsEntered(pin.Gate)&&PinIdentityMatches(pin)&&pin.Cursor>=0&&pin.Cursor<pin.Ring.Length&&
                pin.Mesher.meshJobMeshLastIndex==pin.Cursor&&pin.Mesher.meshJobMeshDataGenerationIndex==pin.Cursor&&
                pin.Mesher.meshJobMeshDataGenerationReadyIndex==pin.Cursor&&pin.Mesher.meshJobMeshUploadIndex==pin.Cursor;}
        /// <summary>
        /// Throwing form of the entry checks, for use while entered: every lock must be held and
        /// every mesher must still sit at its cursor.
        /// </summary>
        internal void RequireCurrent()
        {
            RequireThread();if(_metadata==null)throw new ObjectDisposedException("NativeRootMesherReadScope");
            if(!ContextMatches()||_held!=_pins.Length)throw new InvalidOperationException("The pinned mesher owner or synchronous frame changed.");
            for(int i=0;i<_held;i++){Pin p=_pins[i];if(!ReferenceEquals(_threads[i],p.Mesher)||!PinMatches(p))throw new InvalidOperationException("Mesher work is pending, changed or not fully generated/uploaded at this boundary.");}
        }
        void RequireThread(){if(Thread.CurrentThread.ManagedThreadId!=_ownerThread)throw new InvalidOperationException("Mesher read ownership changed thread.");}
        /// <summary>
        /// Releases locks in reverse order of acquisition, so a partial entry unwinds only what it
        /// took.
        /// </summary>
        void ExitAll(){while(_held>0){Monitor.Exit(_pins[_held-1].Gate);_held--;}}
        /// <summary>
        /// Pins and metadata stay intact, so the same scope can be entered again within its frame.
        /// </summary>
        internal void ExitPrepared(){RequireThread();ExitAll();}
        public void Dispose()
        {
            // Locks are released before _pins is cleared because ExitAll indexes into it. A null
            // _metadata makes repeated calls return early.
            RequireThread();if(_metadata==null)return;ExitAll();if(_pins!=null)Array.Clear(_pins,0,_pins.Length);_pins=null;_threads=null;_environment=null;_world=null;_budget=null;_qualifiedTicket=null;_metadata.Dispose();_metadata=null;
        }
    }
}
