/*
 * Captures a seed context for a VoxelPlay environment together with two storage reservations from
 * a NativeStorageBudget, then serves reads of that context bound to one thread. Both capture paths
 * reserve 65536 bytes of retained and 1048576 bytes of scratch storage. The retained reservation
 * is kept until Dispose, and scratch is released once the new context passes RequireCurrent. Every
 * read checks the creating thread first and throws ObjectDisposedException after Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZaOfflineCompositionRoot = IxdeZa.Bootstrap.IxdeZaOfflineCompositionRoot;

namespace IxdeZa.Bootstrap
{
    // Capture owns its bucket and context until Root adopts them.
    internal sealed class NativeRootSeedInputs : IDisposable
    {
        private VoxelFrozenNativeSeedContext _context;
        private string _hash;
        private IDisposable _retained;
        /// <summary>
        /// Holds the managed thread id of the thread that ran the constructor; CheckThread compares
        /// against it, so every member must be called from the thread that ran Capture or
        /// CaptureOwned.
        /// </summary>
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// _closed is set by Dispose and never cleared; _disposing is true only while Dispose runs,
        /// so a nested Dispose reached through the retained reservation throws instead of
        /// re-entering.
        /// </summary>
        private bool _closed,_disposing;
        internal static NativeRootSeedInputs Capture(VoxelPlay.VoxelPlayEnvironment owner,
            uint seed,NativeStorageBudget budget)
        {
            if(budget==null)throw new ArgumentNullException("budget");
            IDisposable r=null,s=null;NativeRootSeedInputs o=null;
            try{
                // A null reservation means the budget refused the request, and that becomes an
                // exception.
                r=budget.ReserveAuthorityProof(65536L)
                    ?? throw new InvalidOperationException("Seed retained storage was not admitted.");
                s=budget.ReserveAuthorityProof(1048576L)
                    ?? throw new InvalidOperationException("Seed scratch storage was not admitted.");
                VoxelFrozenNativeSeedContext context=VoxelFrozenNativeSeedContext.Capture(owner,seed);
                // Once the retained reservation moves into o, r is nulled so the catch below
                // releases it only through o.Dispose and never twice.
                o=new NativeRootSeedInputs(){_context=context,_hash=context.ContextHash,_retained=r};r=null;
                // Scratch is released only after RequireCurrent succeeds; on any throw the catch
                // disposes the result, then scratch, then any unowned retained reservation,
                // through nested finally blocks so each runs even if an earlier one throws.
                o.RequireCurrent();s.Dispose();s=null;return o;
            }catch{try{o?.Dispose();}finally{try{s?.Dispose();}finally{r?.Dispose();}}throw;}
        }
        // Once any allocation/publication action begins, the returned or
        // exceptional object owns cleanup. Never duplicate budget/context into a
        // second owner and never destroy them in an outer finally block.
        internal static NativeRootSeedInputs CaptureOwned(VoxelPlay.VoxelPlayEnvironment owner,
            uint seed,NativeStorageBudget budget)
        {
            if(budget==null)throw new ArgumentNullException("budget");
            IDisposable retained=null;OwnedSeedCleanup owner2=null;
            VoxelFrozenNativeSeedContext context=null;
            try{
                retained=budget.ReserveAuthorityProof(65536L)
                    ?? throw new InvalidOperationException("Seed retained storage was not admitted.");
                // From here the holder owns each reservation and the partial result, and each
                // local is nulled right after its handoff, so the catch sees exactly one owner.
                owner2=new OwnedSeedCleanup(){Retained=retained};retained=null;
                owner2.Scratch=budget.ReserveAuthorityProof(1048576L)
                    ?? throw new InvalidOperationException("Seed scratch storage was not admitted.");
                owner2.Result=new NativeRootSeedInputs();owner2.Result._retained=owner2.Retained;owner2.Retained=null;
                context=VoxelFrozenNativeSeedContext.Capture(owner,seed);
                owner2.Result._context=context;context=null;
                owner2.Result._hash=owner2.Result._context.ContextHash;
                owner2.Result.RequireCurrent();owner2.Scratch.Dispose();owner2.Scratch=null;
                NativeRootSeedInputs result=owner2.Result;owner2.Result=null;return result;
            }catch(Exception failure){context=null;
                // Before the holder exists only the retained reservation can be outstanding. If
                // disposing the owner throws, both failures and the owner are wrapped in
                // OwnedCaptureFailure; otherwise the original exception is rethrown.
                IDisposable cleanup=owner2??retained;
                if(cleanup!=null){try{cleanup.Dispose();}
                    catch(Exception closure){throw new OwnedCaptureFailure(failure,closure,cleanup);}}
                throw;}
        }
        internal void RequireBoundOwner(VoxelPlay.VoxelPlayEnvironment owner,uint seed)
        {CheckThread();if(_closed)throw new ObjectDisposedException("NativeRootSeedInputs");
            if(_context==null)throw new InvalidOperationException("Seed context is unavailable.");
            _context.RequireBoundOwner(owner,seed);}
        /// <summary>
        /// Both fields share offset 0, so writing Bits and reading Value reinterprets the 32-bit
        /// pattern without conversion; for example 0x3F800000 reads back as 1.0f.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct SampleBits{
            [FieldOffset(0)] internal int Bits;[FieldOffset(0)] internal float Value;}
        internal float ReadBoundSample(int index)
        {CheckThread();if(_closed)throw new ObjectDisposedException("NativeRootSeedInputs");
            if(_context==null)throw new InvalidOperationException("Seed context is unavailable.");
            SampleBits f;f=new SampleBits();f.Bits=_context.ReadBoundSampleBits(index);
            return f.Value;}
        internal string ContextHash{get{RequireCurrent();return _hash;}}
        internal void RequireCurrent()
        {
            CheckThread();
            if(_closed)throw new ObjectDisposedException("NativeRootSeedInputs");
            _context.RequireBoundCurrentReadOnly();
        }
        private void CheckThread()
        {
            if(_thread!=Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Seed inputs belong to their original thread.");
        }
        /// <summary>
        /// Drops the context and hash without calling into the context and releases only the
        /// retained reservation; a second call finds nothing left and returns normally.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if(_disposing)throw new InvalidOperationException("Seed inputs are being disposed.");
            _disposing=true;
            _closed=true;
            try{
                _context=null;
                _hash=null;
                if(_retained!=null){_retained.Dispose();_retained=null;}
            }finally{_disposing=false;}
        }
        /// <summary>
        /// Dispose releases Result before Scratch before Retained and nulls each field, so a
        /// repeated call releases nothing twice.
        /// </summary>
        private sealed class OwnedSeedCleanup:IDisposable
        {
            internal IDisposable Retained,Scratch;internal NativeRootSeedInputs Result;
            public void Dispose()
            {
                if(Result!=null){Result.Dispose();Result=null;}
                if(Scratch!=null){Scratch.Dispose();Scratch=null;}
                if(Retained!=null){Retained.Dispose();Retained=null;}
            }
        }
        internal sealed class OwnedCaptureFailure:InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;
            internal OwnedCaptureFailure(Exception original,Exception cleanup,IDisposable owner)
                :base("Owned seed capture retains exact cleanup ownership.",
                new AggregateException(original,cleanup)){CleanupOwner=owner;}
        }
    }
}
