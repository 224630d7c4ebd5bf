/*
 * Holds an exclusive world-path lease for as long as a WorldCommitFenceStore is in use, and
 * serializes access to that store. Open acquires the lease before building the store on the leased
 * path. Every member then runs under one lock and refuses work after disposal. Dispose releases
 * the lease; the inner store is not disposed here.
 */
using System;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Wraps the current-pointer fence store with an exclusive world lease for the
    /// entire host/storage lifetime.
    /// </summary>
    public sealed class LeasedWorldCommitFenceStore : IDisposable
    {
        /// <summary>
        /// Guards both the forwarded store calls and disposal, so no store call can run while the
        /// lease is being released.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Null once released, so a repeated Dispose finds nothing to release.
        /// </summary>
        private ExclusiveWorldPathLease? _lease;
        private readonly WorldCommitFenceStore _store;
        private bool _disposed;

        private LeasedWorldCommitFenceStore(ExclusiveWorldPathLease lease, WorldCommitFenceStore store)
        {
            _lease = lease;
            _store = store;
        }

        /// <summary>
        /// If building the store throws, the lease is disposed before the exception propagates, so
        /// a failed open does not hold the lease.
        /// </summary>
        public static LeasedWorldCommitFenceStore Open(string currentPath, WorldId expectedWorld, ulong expectedLineage)
        {
            ExclusiveWorldPathLease lease = ExclusiveWorldPathLease.Acquire(currentPath);
            try
            {
                // The store uses lease.CurrentPath, the path as the lease reports it, rather than
                // the argument.
                var store = new WorldCommitFenceStore(
                    new SystemBoundedAtomicFileSystem(),
                    lease.CurrentPath,
                    expectedWorld,
                    expectedLineage);
                return new LeasedWorldCommitFenceStore(lease, store);
            }
            catch
            {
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

        public WorldCommitFence Load()
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.Load();
            }
        }

        public WorldCommitFence InitializeNew(byte[] encodedManifest)
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.InitializeNew(encodedManifest);
            }
        }

        public WorldCommitFence Publish(WorldCommitFence expected, byte[] encodedManifest)
        {
            lock (_gate)
            {
                EnsureNotDisposed();
                return _store.Publish(expected, encodedManifest);
            }
        }

        public void Dispose()
        {
            // Monitor locks are reentrant, so without this check a Dispose reached on the same
            // thread from inside a locked member would release the lease under a running store
            // call.
            if (System.Threading.Monitor.IsEntered(_gate))
                throw new InvalidOperationException("Commit-fence lease release cannot be reentered.");
            lock (_gate)
            {
                // Marked disposed first, so later calls fail with ObjectDisposedException even if
                // releasing the lease throws.
                _disposed = true;
                ExclusiveWorldPathLease? lease = _lease;
                lease?.Dispose();
                // The field is cleared only if it still holds the lease just released; any other
                // value means it was replaced during release, which is reported as an error.
                if (_lease == lease)
                    _lease = null;
                if (_lease is not null)
                    throw new InvalidOperationException("Commit-fence lease custody changed during release.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LeasedWorldCommitFenceStore));
        }
    }
}
