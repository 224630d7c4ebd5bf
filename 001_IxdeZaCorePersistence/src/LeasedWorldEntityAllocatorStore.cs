/*
 * Pairs an allocator store with an exclusive lease on its world path, so the store is used only
 * while that path is held. Open acquires the lease first and builds the store over the leased
 * path. Each public member takes _gate, rejects use after disposal, and then delegates to the
 * store. Dispose takes the same lock, so it cannot release the lease while a delegated call is
 * still running on another thread.
 */
namespace IxdeZa.Core.Persistence;

using System;
using System.Threading;
using IxdeZa.Core.Network;

public sealed class LeasedWorldEntityAllocatorStore : IDisposable
{
    private ExclusiveWorldPathLease? _lease;
    private readonly WorldEntityAllocatorStore _store;
    private bool _disposed;

    private readonly object _gate = new();

    private LeasedWorldEntityAllocatorStore(
        ExclusiveWorldPathLease lease,
        WorldEntityAllocatorStore store)
    {
        _lease = lease;
        _store = store;
    }

    public static LeasedWorldEntityAllocatorStore Open(
        string currentPath,
        WorldId expectedWorld,
        ulong expectedLineage)
    {
        var lease = ExclusiveWorldPathLease.Acquire(currentPath);

        try
        {
            var store = new WorldEntityAllocatorStore(
                new SystemBoundedAtomicFileSystem(),
                lease.CurrentPath,
                expectedWorld,
                expectedLineage);

            return new LeasedWorldEntityAllocatorStore(lease, store);
        }
        catch
        {
            // If building the store throws, the lease is released before rethrowing, so the path
            // is not left held with no owner.
            lease.Dispose();
            throw;
        }
    }

    public string CurrentPath
    {
        get
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.CurrentPath;
            }
        }
    }

    public bool IsWriterFaulted
    {
        get
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.IsWriterFaulted;
            }
        }
    }

    public WorldEntityAllocatorState Load()
    {
        lock (_gate)
        {
            EnsureNotDisposed();

            return _store.Load();
        }
    }

    public WorldEntityAllocatorState InitializeNew()
    {
        lock (_gate)
        {
            EnsureNotDisposed();

            return _store.InitializeNew();
        }
    }

    public WorldEntityAllocatorState Publish(
        WorldEntityAllocatorState expected,
        WorldEntityAllocatorState candidate)
    {
        lock (_gate)
        {
            EnsureNotDisposed();

            return _store.Publish(expected, candidate);
        }
    }

    public void Dispose()
    {
        // Monitor locks are reentrant, so the lock below would not stop a Dispose made from inside
        // a delegated call on the same thread. This check rejects that case instead.
        if (Monitor.IsEntered(_gate))
        {
            throw new InvalidOperationException(
                "Allocator lease release cannot be reentered.");
        }

        lock (_gate)
        {
            // This is set before the lease is released. If lease disposal throws, later calls
            // still get ObjectDisposedException.
            _disposed = true;

            // On a second Dispose, _lease is already null, so nothing is released and the call
            // only takes and drops the lock.
            var lease = _lease;
            lease?.Dispose();

            // If the active lease is replaced while Dispose is unwinding, keep
            // the replacement. If not, no unowned reference remains.
            if (ReferenceEquals(_lease, lease))
            {
                _lease = null;
            }

            if (_lease is not null)
            {
                throw new InvalidOperationException(
                    "Allocator lease custody changed during release.");
            }
        }
    }

    /// <summary>
    /// Callers hold _gate, so this check and the store call that follows cannot interleave with
    /// Dispose.
    /// </summary>
    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(LeasedWorldEntityAllocatorStore));
        }
    }
}
