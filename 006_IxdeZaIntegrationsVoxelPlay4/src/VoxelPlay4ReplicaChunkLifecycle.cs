/*
 * Hooks a Voxel Play environment's chunk events so that replica chunks take their contents from an
 * external reload source instead of default generation or detail passes. When a modified chunk
 * leaves view and its bytes still verify with the backend, its modified flag is cleared and a
 * binding records its coordinate and content version. OnReuse then allows pooling only while that
 * binding still holds. New chunks are restored from the source after creation, or deferred while a
 * snapshot is being installed. A missing or rejected source disables the chunk and reports through
 * the fail-closed callback. Dispose unhooks every event and restores flags on chunks it was
 * tracking.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    // Managed voxel replicas keep visible-distance disposal as pure renderer
    // pooling. Without an authored change, the source reproduces the pooled copy;
    // a stale or rejected source deactivates the renderable copy.
    public sealed class VoxelPlay4ReplicaChunkLifecycle : IDisposable
    {
        private readonly VoxelPlayEnvironment _environment;
        private readonly VoxelPlay4Backend _backend;
        private readonly Func<ChunkCoord, byte[]> _reloadSource;
        private readonly Func<ChunkCoord, byte[], bool> _restore;
        private readonly Func<ChunkCoord, bool> _requiresSource;
        private readonly Action<string> _failClosed;
        private readonly Func<bool> _snapshotInstalling;
        /// <summary>
        /// Caps remembered above-surface flags. Once 1024 are stored, new coordinates are refused
        /// but stored ones may still be updated.
        /// </summary>
        private const int MaximumSurfaceClassifications = 1024;
        private readonly Dictionary<ChunkCoord, VoxelChunk> _pendingSnapshotCreations = new Dictionary<ChunkCoord, VoxelChunk>();
        /// <summary>
        /// _restoring guards against re-entry, so chunk creations fired while _restore runs are not
        /// treated as fresh creations.
        /// </summary>
        private bool _disposed; private bool _restoring;
        private readonly Dictionary<VoxelChunk, Binding> _disposable = new Dictionary<VoxelChunk, Binding>();
        private readonly Dictionary<ChunkCoord, RenderMetadata> _surfaceClassifications = new Dictionary<ChunkCoord, RenderMetadata>();
        public int RehydratedChunks { get; private set; }
        public int DisposableChunks => _disposable.Count;

        public VoxelPlay4ReplicaChunkLifecycle(VoxelPlayEnvironment environment, VoxelPlay4Backend backend,
                                               Func<ChunkCoord, byte[]> reloadSource,
                                               Func<ChunkCoord, byte[], bool> restore,
                                               Func<ChunkCoord, bool> requiresSource,
                                               Action<string> failClosed,
                                               Func<bool> snapshotInstalling = null)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            _environment = environment;
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            _reloadSource = reloadSource ?? throw new ArgumentNullException(nameof(reloadSource));
            _restore = restore ?? throw new ArgumentNullException(nameof(restore));
            _requiresSource = requiresSource ?? throw new ArgumentNullException(nameof(requiresSource));
            _failClosed = failClosed ?? throw new ArgumentNullException(nameof(failClosed));
            _snapshotInstalling = snapshotInstalling ?? (() => false);
            // A backend that resolves character intersections is refused outright, before any
            // event is hooked.
            if (backend.ResolveCharacterIntersection) throw new InvalidOperationException("Replica reload cannot be installed on a voxel authority.");
            _environment.OnChunkExitVisibleDistance += OnExitVisibleDistance;
            _environment.OnChunkReuse += OnReuse; _environment.OnChunkAfterCreate += OnAfterCreate;
            _environment.OnChunkBeforeCreate += OnBeforeCreate;
            _environment.OnChunkBeforeDetailGeneration += OnBeforeDetail;
            _environment.OnChunkChanged += OnChanged;
        }
        /// <summary>
        /// Chunk coordinates come from flooring each position component divided by 16. For example,
        /// position x = -8 gives -1.
        /// </summary>
        private static ChunkCoord Coord(VoxelChunk chunk)
            => new ChunkCoord((int)Math.Floor(chunk.position.x / 16.0),
                              (int)Math.Floor(chunk.position.y / 16.0),
                              (int)Math.Floor(chunk.position.z / 16.0));
        private void OnBeforeCreate(Vector3d center, out bool overrideDefaultContents,
                                    VoxelChunk chunk, out bool isAboveSurface)
        {
            _disposable.Remove(chunk);
            ChunkCoord coord = Coord(chunk);
            // Default contents are replaced whenever a source is required or currently available,
            // and saved surface classification then overrides the chunk's own.
            overrideDefaultContents = !_disposed && (_requiresSource(coord) || _reloadSource(coord) != null);
            isAboveSurface = chunk.isAboveSurface;
            if (overrideDefaultContents && _surfaceClassifications.TryGetValue(coord, out RenderMetadata metadata)) isAboveSurface = metadata.AboveSurface;
        }
        private void OnBeforeDetail(VoxelChunk chunk, VoxelPlayDetailGenerator generator, out bool cancel)
        {
            cancel = !_disposed && (_requiresSource(Coord(chunk)) || _reloadSource(Coord(chunk)) != null);
        }
        private bool HasMatchingSource(VoxelChunk chunk, ChunkCoord coord)
        {
            if (!chunk.isPopulated) return false;
            byte[] bytes = _reloadSource(coord);
            return bytes != null && _backend.VerifyReplicaReloadSource(coord, bytes).IsSuccess;
        }
        private void OnExitVisibleDistance(VoxelChunk chunk)
        {
            // Only modified, reusable chunks whose source still verifies are made disposable.
            if (_disposed || !chunk.modified || chunk.cannotBeReused) return;
            ChunkCoord coord = Coord(chunk);
            if (!HasMatchingSource(chunk, coord)) return;
            if (!_surfaceClassifications.ContainsKey(coord) && _surfaceClassifications.Count >= MaximumSurfaceClassifications) return;
            _surfaceClassifications[coord] = new RenderMetadata(chunk);
            _disposable[chunk] = new Binding { Coord = coord, Version = chunk.contentVersion };
            // Clearing the flag makes the chunk look unmodified. The binding lets OnReuse set it
            // again if the chunk or its source no longer agree.
            chunk.modified = false;
        }
        private void OnChanged(VoxelChunk chunk)
        {
            // A change to a chunk already waiting for disposal is checked again against its
            // source.
            if (chunk.visibleDistanceStatus == ChunkVisibleDistanceStatus.ReadyForDisposal) OnExitVisibleDistance(chunk);
        }
        private void OnReuse(VoxelChunk chunk, out bool canReuse)
        {
            canReuse = true;
            if (_disposed || !_disposable.TryGetValue(chunk, out Binding binding)) return;
            // A moved chunk, a changed content version or a failed source check puts back the
            // modified flag, drops the binding and refuses reuse.
            if (binding.Coord != Coord(chunk) || binding.Version != chunk.contentVersion || !HasMatchingSource(chunk, binding.Coord))
            { chunk.modified = true; _disposable.Remove(chunk); canReuse = false; }
        }
        private void OnAfterCreate(VoxelChunk chunk)
        {
            // Default mount/detail generation for a replica must never reach storage.
            if (_disposed || _restoring) return;
            _disposable.Remove(chunk); ChunkCoord coord = Coord(chunk);
            // During snapshot installation, the chunk waits for CompleteSnapshotInstallation
            // instead of restoring now.
            if (_snapshotInstalling()) { _pendingSnapshotCreations[coord] = chunk; return; }
            byte[] bytes = _reloadSource(coord);
            // Chunks with no source that do not require one keep their default contents.
            if (bytes == null && !_requiresSource(coord)) return;
            if (bytes != null)
            {
                _restoring = true;
                // Both a false result and a thrown exception disable the chunk. finally clears the
                // guard even on the early returns.
                try { if (_restore(coord, bytes)) { RehydratedChunks++; return; } }
                catch (Exception ex) { FailClosed(chunk, coord, "Restore threw " + ex.GetType().Name + ": " + ex.Message); return; }
                finally { _restoring = false; }
            }
            FailClosed(chunk, coord, "Authoritative reload source missing or rejected.");
        }
        private void FailClosed(VoxelChunk chunk, ChunkCoord coord, string reason)
        {
            // The chunk is marked unpopulated and unreusable, and its object is hidden, so its
            // contents are neither shown nor recycled.
            chunk.isPopulated = false; chunk.modified = true; chunk.cannotBeReused = true;
            chunk.gameObject.SetActive(false);
            _failClosed("Replica chunk " + coord.ToString() + " could not restore its authoritative image. " + reason);
        }
        public void CompleteSnapshotInstallation(ChunkCoord coord, bool applied)
        {
            // Coordinates that were never deferred are ignored, and each deferred chunk is settled
            // at most once.
            if (!_pendingSnapshotCreations.TryGetValue(coord, out VoxelChunk chunk)) return;
            _pendingSnapshotCreations.Remove(coord);
            if (!applied) FailClosed(chunk, coord, "The outer verified snapshot installer rejected the image.");
        }
        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            foreach (KeyValuePair<ChunkCoord, VoxelChunk> pending in _pendingSnapshotCreations)
                if (pending.Value != null && Coord(pending.Value) == pending.Key)
                { pending.Value.isPopulated = false; pending.Value.modified = true; pending.Value.gameObject.SetActive(false); }
            _pendingSnapshotCreations.Clear();
            _environment.OnChunkExitVisibleDistance -= OnExitVisibleDistance;
            _environment.OnChunkReuse -= OnReuse; _environment.OnChunkAfterCreate -= OnAfterCreate;
            _environment.OnChunkBeforeCreate -= OnBeforeCreate;
            _environment.OnChunkBeforeDetailGeneration -= OnBeforeDetail;
            _environment.OnChunkChanged -= OnChanged;
            foreach (KeyValuePair<VoxelChunk, Binding> binding in _disposable)
                if (binding.Key != null && Coord(binding.Key) == binding.Value.Coord) binding.Key.modified = true;
            _disposable.Clear(); _surfaceClassifications.Clear();
        }
        private sealed class Binding { public ChunkCoord Coord; public int Version; }
        private readonly struct RenderMetadata
        {
            public readonly bool AboveSurface;
            public RenderMetadata(VoxelChunk chunk) { AboveSurface = chunk.isAboveSurface; }
        }
    }
}
