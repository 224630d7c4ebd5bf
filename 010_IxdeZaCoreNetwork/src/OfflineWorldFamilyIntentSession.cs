/*
 * Holds the four exclusive leases for one offline world save, taken in a fixed order: the
 * world-family path lease, the security identity-directory store, the entity allocator store and
 * the commit-fence store, each opened under the path that the world lease resolves. OpenNew
 * publishes and verifies a fresh family marker once all four are held. OpenExisting instead reads
 * the save's manifest as an identity hint, and OpenForRecovery takes a world and lineage from the
 * caller. If opening fails, whatever was already acquired is released in reverse order before the
 * exception is rethrown. Dispose releases the set in the same reverse order under one lock, an
 * optional observer hears of each acquire and release, and every accessor throws once disposal has
 * begun.
 */
using System;
using IxdeZa.Core.Persistence;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Offline custody of the world-family, security, allocator, and commit-fence leases.
    /// Existing manifest content is only a hint.
    /// </summary>
    public sealed class OfflineWorldFamilyIntentSession : IDisposable
    {
        /// <summary>
        /// The four owner fields are not readonly because release nulls each one through a ref
        /// parameter once its Dispose succeeds; a field left non-null after Dispose means that
        /// stage is still held, and a later Dispose call retries it.
        /// </summary>
        private ExclusiveWorldPathLease _worldLease;
        private LeasedPlayerIdentityDirectoryStore _identityDirectoryStore;
        private LeasedWorldEntityAllocatorStore _allocatorStore;
        private LeasedWorldCommitFenceStore _commitFenceStore;
        /// <summary>
        /// May be null, in which case every acquire and release notification is skipped.
        /// </summary>
        private readonly IOfflineWorldFamilyLeaseObserver _leaseObserver;
        /// <summary>
        /// Receives the world lease's CurrentPath, not the basePath argument given to the open
        /// methods, and is the path reported when the world lease is released.
        /// </summary>
        private readonly string _basePath;
        private readonly string _securityPath;
        private readonly string _allocatorPath;
        private readonly string _commitFencePath;
        /// <summary>
        /// Set only by OpenExisting; sessions from OpenNew and OpenForRecovery keep null here.
        /// </summary>
        private readonly IdentityAwareGenerationManifest? _existingManifestHint;
        private bool _disposed;
        /// <summary>
        /// Guards _disposed and the four owner fields; every public accessor and Dispose take it.
        /// </summary>
        private readonly object _gate = new object();

        private OfflineWorldFamilyIntentSession(
            ExclusiveWorldPathLease worldLease,
            LeasedPlayerIdentityDirectoryStore identityDirectoryStore,
            LeasedWorldEntityAllocatorStore allocatorStore,
            LeasedWorldCommitFenceStore commitFenceStore,
            IOfflineWorldFamilyLeaseObserver leaseObserver,
            string basePath,
            string securityPath,
            string allocatorPath,
            string commitFencePath,
            IdentityAwareGenerationManifest? existingManifestHint)
        {
            _worldLease = worldLease;
            _identityDirectoryStore = identityDirectoryStore;
            _allocatorStore = allocatorStore;
            _commitFenceStore = commitFenceStore;
            _leaseObserver = leaseObserver;
            _basePath = basePath;
            _securityPath = securityPath;
            _allocatorPath = allocatorPath;
            _commitFencePath = commitFencePath;
            _existingManifestHint = existingManifestHint;
        }

        /// <summary>
        /// Public entry that uses the system file system and no observer; the internal overload
        /// does the work.
        /// </summary>
        public static OfflineWorldFamilyIntentSession OpenNew(
            string basePath,
            WorldId expectedWorld,
            ulong expectedLineage)
        {
            return OpenNew(
                basePath,
                expectedWorld,
                expectedLineage,
                new SystemBoundedAtomicFileSystem());
        }

        /// <summary>
        /// All arguments are validated before anything touches disk, so a blank path, an invalid
        /// world ID, a zero lineage or a null file system throws with nothing acquired.
        /// </summary>
        internal static OfflineWorldFamilyIntentSession OpenNew(
            string basePath,
            WorldId expectedWorld,
            ulong expectedLineage,
            IBoundedAtomicFileSystem intentFileSystem,
            IOfflineWorldFamilyLeaseObserver leaseObserver = null)
        {
            if (string.IsNullOrWhiteSpace(basePath))
            {
                throw new ArgumentException("A save base path is required.", nameof(basePath));
            }

            if (!expectedWorld.IsValid)
            {
                throw new ArgumentException("A valid expected world ID is required.", nameof(expectedWorld));
            }

            if (expectedLineage == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedLineage));
            }

            if (intentFileSystem == null)
            {
                throw new ArgumentNullException(nameof(intentFileSystem));
            }

            // Declared outside the try so the catch can pass each partly acquired owner and its
            // path to cleanup; any owner still null there was never opened and is skipped.
            ExclusiveWorldPathLease worldLease = null;
            LeasedPlayerIdentityDirectoryStore identityDirectoryStore = null;
            LeasedWorldEntityAllocatorStore allocatorStore = null;
            LeasedWorldCommitFenceStore commitFenceStore = null;
            string worldPath = null;
            string securityPath = null;
            string allocatorPath = null;
            string commitFencePath = null;

            try
            {
                // The security, allocator and commit-fence paths are all derived from the lease's
                // resolved path, so those files sit under the leased world rather than under the
                // raw argument.
                worldLease = ExclusiveWorldPathLease.Acquire(basePath);
                worldPath = worldLease.CurrentPath;
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.WorldFamily, worldPath);
                }

                securityPath = IdentityAwareWorldStoragePaths.GetSecurityPath(worldPath);
                // The security store opens by path alone, while the allocator and fence stores
                // below are bound to the expected world and lineage.
                identityDirectoryStore = LeasedPlayerIdentityDirectoryStore.Open(securityPath);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.Security, securityPath);
                }

                allocatorPath = IdentityAwareWorldStoragePaths.GetAllocatorPath(worldPath);
                allocatorStore = LeasedWorldEntityAllocatorStore.Open(
                    allocatorPath,
                    expectedWorld,
                    expectedLineage);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.Allocator, allocatorPath);
                }

                commitFencePath = IdentityAwareWorldStoragePaths.GetCommitFencePath(worldPath);
                commitFenceStore = LeasedWorldCommitFenceStore.Open(
                    commitFencePath,
                    expectedWorld,
                    expectedLineage);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.CommitFence, commitFencePath);
                }

                // The marker is handled only after all four leases are held: the destination is
                // first checked as unused, then written and verified; a destination already in use
                // throws, and the catch releases every lease.
                var intent = new IdentityAwareWorldFamilyIntent(intentFileSystem);
                intent.ThrowIfNewDestinationIsNotUnused(worldPath);
                intent.PublishAndVerifyNew(worldPath);

                return new OfflineWorldFamilyIntentSession(
                    worldLease,
                    identityDirectoryStore,
                    allocatorStore,
                    commitFenceStore,
                    leaseObserver,
                    worldPath,
                    securityPath,
                    allocatorPath,
                    commitFencePath,
                    null);
            }
            catch
            {
                // Releases in reverse order of acquisition (commit fence, allocator, security,
                // then world lease), notifying the observer for each one that disposes cleanly.
                DisposeAfterFailedOpen(
                    commitFenceStore,
                    commitFencePath,
                    allocatorStore,
                    allocatorPath,
                    identityDirectoryStore,
                    securityPath,
                    worldLease,
                    worldPath,
                    leaseObserver);
                // The original open exception is rethrown with its stack intact, whatever happened
                // during cleanup.
                throw;
            }
        }

        /// <summary>
        /// Opens a save whose identity comes from its own manifest, using the system file system
        /// and no observer.
        /// </summary>
        public static OfflineWorldFamilyIntentSession OpenExisting(string basePath)
        {
            return OpenExisting(basePath, new SystemBoundedAtomicFileSystem());
        }

        internal static OfflineWorldFamilyIntentSession OpenExisting(
            string basePath,
            IBoundedAtomicFileSystem intentFileSystem,
            IOfflineWorldFamilyLeaseObserver leaseObserver = null)
        {
            // A null world selects the hint-reading path in OpenExistingCore, so the zero lineage
            // passed with it is never read.
            return OpenExistingCore(basePath, intentFileSystem, leaseObserver, null, 0UL);
        }

        /// <summary>
        /// For a caller that already knows the family identity: the existing marker is verified,
        /// the manifest is not read, and the returned session carries no hint.
        /// </summary>
        internal static OfflineWorldFamilyIntentSession OpenForRecovery(
            string basePath,
            WorldId world,
            ulong lineage,
            IBoundedAtomicFileSystem intentFileSystem,
            IOfflineWorldFamilyLeaseObserver leaseObserver = null)
        {
            // An empty GUID or a zero lineage is rejected before any lease is taken.
            if (world.Value == Guid.Empty || lineage == 0)
            {
                throw new ArgumentException("Trusted original family identity is required.");
            }

            return OpenExistingCore(
                basePath,
                intentFileSystem,
                leaseObserver,
                world,
                lineage);
        }

        /// <summary>
        /// Shared by OpenExisting and OpenForRecovery; whether expectedWorld has a value is the
        /// only thing that tells the two apart.
        /// </summary>
        private static OfflineWorldFamilyIntentSession OpenExistingCore(
            string basePath,
            IBoundedAtomicFileSystem intentFileSystem,
            IOfflineWorldFamilyLeaseObserver leaseObserver,
            WorldId? expectedWorld,
            ulong expectedLineage)
        {
            if (string.IsNullOrWhiteSpace(basePath))
            {
                throw new ArgumentException("A save base path is required.", nameof(basePath));
            }

            if (intentFileSystem == null)
            {
                throw new ArgumentNullException(nameof(intentFileSystem));
            }

            ExclusiveWorldPathLease worldLease = null;
            LeasedPlayerIdentityDirectoryStore identityDirectoryStore = null;
            LeasedWorldEntityAllocatorStore allocatorStore = null;
            LeasedWorldCommitFenceStore commitFenceStore = null;
            string worldPath = null;
            string securityPath = null;
            string allocatorPath = null;
            string commitFencePath = null;

            try
            {
                worldLease = ExclusiveWorldPathLease.Acquire(basePath);
                worldPath = worldLease.CurrentPath;
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.WorldFamily, worldPath);
                }

                // The family marker is verified on both paths: here on the recovery path, where a
                // caller-supplied identity replaces the manifest, and inside
                // ReadExistingManifestHint before the hint is read.
                var familyIntent = new IdentityAwareWorldFamilyIntent(intentFileSystem);
                if (expectedWorld.HasValue)
                {
                    familyIntent.VerifyExistingMarker(worldPath);
                }

                // Exactly one identity source is used: the manifest hint when no world was
                // supplied, otherwise the caller's values, and the hint is left null in the second
                // case.
                IdentityAwareGenerationManifest? existingManifestHint = expectedWorld.HasValue
                    ? default(IdentityAwareGenerationManifest?)
                    : familyIntent.ReadExistingManifestHint(worldPath);

                // All mutable construction owners receive the trusted family identity.
                WorldId expectedFamilyWorld = expectedWorld ?? existingManifestHint.Value.WorldId;
                // Example: OpenForRecovery with world W and lineage 7 binds the allocator and
                // fence stores to W and 7 without reading the manifest, while OpenExisting uses
                // the manifest's WorldId and DurableSecurityLineage; if the hint read yields no
                // value, Value throws InvalidOperationException and the catch releases the world
                // lease.
                ulong expectedFamilyLineage = expectedWorld.HasValue
                    ? expectedLineage
                    : existingManifestHint.Value.DurableSecurityLineage;

                securityPath = IdentityAwareWorldStoragePaths.GetSecurityPath(worldPath);
                identityDirectoryStore = LeasedPlayerIdentityDirectoryStore.Open(securityPath);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.Security, securityPath);
                }

                allocatorPath = IdentityAwareWorldStoragePaths.GetAllocatorPath(worldPath);
                allocatorStore = LeasedWorldEntityAllocatorStore.Open(
                    allocatorPath,
                    expectedFamilyWorld,
                    expectedFamilyLineage);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.Allocator, allocatorPath);
                }

                commitFencePath = IdentityAwareWorldStoragePaths.GetCommitFencePath(worldPath);
                commitFenceStore = LeasedWorldCommitFenceStore.Open(
                    commitFencePath,
                    expectedFamilyWorld,
                    expectedFamilyLineage);
                if (leaseObserver != null)
                {
                    leaseObserver.OnLeaseAcquired(OfflineWorldFamilyLeaseStage.CommitFence, commitFencePath);
                }

                // Unlike OpenNew, no marker is published here; the session keeps the hint, or null
                // on the recovery path.
                return new OfflineWorldFamilyIntentSession(
                    worldLease,
                    identityDirectoryStore,
                    allocatorStore,
                    commitFenceStore,
                    leaseObserver,
                    worldPath,
                    securityPath,
                    allocatorPath,
                    commitFencePath,
                    existingManifestHint);
            }
            catch
            {
                DisposeAfterFailedOpen(
                    commitFenceStore,
                    commitFencePath,
                    allocatorStore,
                    allocatorPath,
                    identityDirectoryStore,
                    securityPath,
                    worldLease,
                    worldPath,
                    leaseObserver);
                throw;
            }
        }

        /// <summary>
        /// False for sessions opened by OpenNew and by OpenForRecovery.
        /// </summary>
        public bool HasExistingManifestHint
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _existingManifestHint.HasValue;
                }
            }
        }

        /// <summary>
        /// Throws for any session that has no hint, which includes recovery sessions as well as new
        /// worlds.
        /// </summary>
        public IdentityAwareGenerationManifest ExistingManifestHint
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    if (!_existingManifestHint.HasValue)
                    {
                        throw new InvalidOperationException(
                            "This family session was opened for a new world.");
                    }

                    return _existingManifestHint.Value;
                }
            }
        }

        public string BasePath
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _basePath;
                }
            }
        }

        /// <summary>
        /// Recomputed from the stored world path on every call rather than cached.
        /// </summary>
        public string FamilyMarkerPath
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return IdentityAwareWorldStoragePaths.GetFamilyMarkerPath(_basePath);
                }
            }
        }

        /// <summary>
        /// Returns the store this session owns and releases on Dispose; the getter throws after
        /// disposal, but a reference obtained earlier is not revoked by this class.
        /// </summary>
        public LeasedPlayerIdentityDirectoryStore IdentityDirectoryStore
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _identityDirectoryStore;
                }
            }
        }

        public LeasedWorldEntityAllocatorStore AllocatorStore
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _allocatorStore;
                }
            }
        }

        public LeasedWorldCommitFenceStore CommitFenceStore
        {
            get
            {
                lock (_gate)
                {
                    EnsureNotDisposed();
                    return _commitFenceStore;
                }
            }
        }

        /// <summary>
        /// _disposed is set before any release, so even a partly failed release leaves every
        /// accessor throwing; a second call retries only owners whose Dispose failed, and it does
        /// nothing once all of them were released.
        /// </summary>
        public void Dispose()
        {
            // C# locks are reentrant on the same thread, so without this check an observer
            // callback or a child Dispose that calls back into Dispose would restart the release
            // sequence while it is still running.
            if (System.Threading.Monitor.IsEntered(_gate))
            {
                throw new InvalidOperationException(
                    "World-family release cannot be reentered.");
            }

            Exception firstFailure = null;

            lock (_gate)
            {
                _disposed = true;

                // Commit fence is leaf-most; allocator/security precede family; and family is final.
                TryReleaseOwned(
                    ref _commitFenceStore,
                    OfflineWorldFamilyLeaseStage.CommitFence,
                    _commitFencePath,
                    _leaseObserver,
                    ref firstFailure);
                TryReleaseOwned(
                    ref _allocatorStore,
                    OfflineWorldFamilyLeaseStage.Allocator,
                    _allocatorPath,
                    _leaseObserver,
                    ref firstFailure);
                TryReleaseOwned(
                    ref _identityDirectoryStore,
                    OfflineWorldFamilyLeaseStage.Security,
                    _securityPath,
                    _leaseObserver,
                    ref firstFailure);
                TryReleaseOwned(
                    ref _worldLease,
                    OfflineWorldFamilyLeaseStage.WorldFamily,
                    _basePath,
                    _leaseObserver,
                    ref firstFailure);

                // Every failed release already records a failure, so this fires only if an owner
                // is still held with none recorded.
                if (firstFailure == null &&
                    (_commitFenceStore != null ||
                     _allocatorStore != null ||
                     _identityDirectoryStore != null ||
                     _worldLease != null))
                {
                    firstFailure = new InvalidOperationException(
                        "World-family release retains unacknowledged custody.");
                }
            }

            // Only the first failure is wrapped and later ones are dropped, but every stage has
            // still been attempted by this point.
            if (firstFailure != null)
            {
                throw new InvalidOperationException(
                    "Releasing the identity-aware world-family lease set failed.",
                    firstFailure);
            }
        }

        /// <summary>
        /// Clears the owner only after its Dispose succeeds and the field still refers to the same
        /// object, so a failed or swapped owner stays held and a later Dispose can retry it. The
        /// observer hears of a release only after the owner is cleared, and an observer exception
        /// is recorded without undoing that release.
        /// </summary>
        private static void TryReleaseOwned<T>(
            ref T owner,
            OfflineWorldFamilyLeaseStage stage,
            string path,
            IOfflineWorldFamilyLeaseObserver observer,
            ref Exception firstFailure)
            where T : class, IDisposable
        {
            var snapshot = owner;
            if (snapshot == null)
            {
                return;
            }

            try
            {
                snapshot.Dispose();
                // The child's Dispose can run code that reenters this session on the same thread
                // and replaces the field; the new owner is then neither cleared nor reported.
                if (!ReferenceEquals(owner, snapshot))
                {
                    throw new InvalidOperationException(
                        "World-family child custody changed during release.");
                }

                owner = null;
            }
            catch (Exception exception)
            {
                if (firstFailure == null)
                {
                    firstFailure = exception;
                }
                return;
            }

            try
            {
                if (observer != null)
                {
                    observer.OnLeaseReleased(stage, path);
                }
            }
            catch (Exception exception)
            {
                if (firstFailure == null)
                {
                    firstFailure = exception;
                }
            }
        }

        /// <summary>
        /// Works on locals, so unlike Dispose nothing is left to retry; each stage is attempted
        /// even if an earlier one throws, and no exception escapes, so the caller's rethrow keeps
        /// the original open failure.
        /// </summary>
        private static void DisposeAfterFailedOpen(
            IDisposable commitFenceStore,
            string commitFencePath,
            IDisposable allocatorStore,
            string allocatorPath,
            IDisposable identityDirectoryStore,
            string securityPath,
            IDisposable worldLease,
            string basePath,
            IOfflineWorldFamilyLeaseObserver leaseObserver)
        {
            Exception firstFailure = null;
            TryDispose(
                commitFenceStore,
                OfflineWorldFamilyLeaseStage.CommitFence,
                commitFencePath,
                leaseObserver,
                ref firstFailure);
            TryDispose(
                allocatorStore,
                OfflineWorldFamilyLeaseStage.Allocator,
                allocatorPath,
                leaseObserver,
                ref firstFailure);
            TryDispose(
                identityDirectoryStore,
                OfflineWorldFamilyLeaseStage.Security,
                securityPath,
                leaseObserver,
                ref firstFailure);
            TryDispose(
                worldLease,
                OfflineWorldFamilyLeaseStage.WorldFamily,
                basePath,
                leaseObserver,
                ref firstFailure);
        }

        /// <summary>
        /// A null entry, meaning that stage was never opened, is skipped, and the observer is told
        /// only about releases whose Dispose returned normally.
        /// </summary>
        private static void TryDispose(
            IDisposable disposable,
            OfflineWorldFamilyLeaseStage stage,
            string currentPath,
            IOfflineWorldFamilyLeaseObserver leaseObserver,
            ref Exception firstFailure)
        {
            if (disposable == null)
            {
                return;
            }

            bool released = false;
            try
            {
                disposable.Dispose();
                released = true;
            }
            catch (Exception exception)
            {
                if (firstFailure == null)
                {
                    firstFailure = exception;
                }
            }

            if (!released || leaseObserver == null)
            {
                return;
            }

            try
            {
                leaseObserver.OnLeaseReleased(stage, currentPath);
            }
            catch (Exception exception)
            {
                if (firstFailure == null)
                {
                    firstFailure = exception;
                }
            }
        }

        /// <summary>
        /// Callers hold _gate, so this check and the read that follows see the same disposal state.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(OfflineWorldFamilyIntentSession));
            }
        }
    }
}
