/*
 * Collects one server dimension context per dimension key while open, then answers lookups once
 * frozen. The constructor fixes the root world, pack set, compatibility record and cache limits,
 * and rejects a compatibility record whose hashes disagree with the pack set. Register runs every
 * check before it changes state, then builds a new revision store, host, authority and snapshot
 * cache around the caller's backend, so contexts do not share them. TryGet lookups are refused
 * until Freeze, and registration is refused after it.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network;

/// <summary>
/// Two-phase registry builder for server-side dimension contexts.
///
/// Contexts are built and registered while the registry is open. After `Freeze()`, the registry
/// is immutable for the entire server session.
/// </summary>
public sealed class ServerDimensionContextRegistry
{
    /// <summary>
    /// Keyed by dimension; each key is added at most once.
    /// </summary>
    private readonly Dictionary<ContentKey, ServerDimensionContext> _contexts = new();
    /// <summary>
    /// Backends already claimed by a context, used to refuse giving one backend instance to two
    /// dimensions.
    /// </summary>
    private readonly HashSet<IVoxelBackend> _registeredBackends = new();
    /// <summary>
    /// One-way: Freeze sets it and nothing in the class clears it.
    /// </summary>
    private bool _isFrozen;

    /// <summary>
    /// Defaults allow 256 cached chunks and a snapshot payload budget of 64 × 1024 × 1024 =
    /// 67,108,864 bytes; both must be positive and go to every context's snapshot cache.
    /// </summary>
    public ServerDimensionContextRegistry(
        WorldId rootWorldId,
        ActiveWorldPackSet packSet,
        SessionCompatibility compatibility,
        int maxCachedChunks = 256,
        long maxSnapshotPayloadBytes = 64L * 1024 * 1024)
    {
        if (!rootWorldId.IsValid)
            throw new ArgumentException("A valid root world ID is required.", nameof(rootWorldId));

        RootWorldId = rootWorldId;
        PackSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        Compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));

        if (maxCachedChunks <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxCachedChunks));
        if (maxSnapshotPayloadBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxSnapshotPayloadBytes));

        MaxCachedChunks = maxCachedChunks;
        MaxSnapshotPayloadBytes = maxSnapshotPayloadBytes;

        // Force immediate pack compatibility validation
        if (compatibility.PackSetHash != packSet.PackSetHash ||
            compatibility.MappingHash != packSet.Content.MappingHash ||
            compatibility.ContentHash != packSet.Content.ContentHash)
        {
            // All three hashes must match. A mismatch in any one fails construction instead of
            // surfacing at first use.
            throw new InvalidOperationException(
                "Supplied session compatibility does not match the active world pack set.");
        }
    }

    public WorldId RootWorldId { get; }
    public ActiveWorldPackSet PackSet { get; }
    public SessionCompatibility Compatibility { get; }
    public int MaxCachedChunks { get; }
    public long MaxSnapshotPayloadBytes { get; }

    public bool IsFrozen => _isFrozen;
    public int Count => _contexts.Count;

    public bool Contains(ContentKey dimension) => _contexts.ContainsKey(dimension);

    /// <summary>
    /// Builds and registers a context that owns a ready backend.
    /// Contexts cannot be registered after `Freeze()` is called.
    /// </summary>
    public void Register(
        ContentKey dimension,
        WorldGenerationProvenance provenance,
        IVoxelBackend backend)
    {
        // The frozen check comes first, so a frozen registry rejects even invalid arguments with
        // InvalidOperationException.
        if (_isFrozen)
            throw new InvalidOperationException("Cannot register dimensions on a frozen registry.");

        // Eager validation before held mutations
        if (!dimension.IsValid)
            throw new ArgumentException("A valid dimension key is required.", nameof(dimension));
        if (!provenance.IsValid)
            throw new ArgumentException("A valid generation provenance is required.", nameof(provenance));
        if (backend == null)
            throw new ArgumentNullException(nameof(backend));
        // The backend must already be ready; the registry does nothing to prepare it.
        if (!backend.IsReady)
            throw new InvalidOperationException("The voxel backend must be ready before registration.");

        // World ID compatibility check
        if (provenance.WorldId != RootWorldId)
        {
            throw new InvalidOperationException(
                $"Provenance world ID '{provenance.WorldId}' does not match root world ID '{RootWorldId}'.");
        }

        // Dimension is declared in the pack set
        if (!PackSet.TryGetDimension(dimension, out var dimDefn))
        {
            throw new InvalidOperationException(
                $"Dimension '{dimension}' is not declared in the active pack set.");
        }

        // Template provenance consistency
        if (provenance.TemplateKey != dimDefn.WorldGenerationKey)
        {
            throw new InvalidOperationException(
                $"Provenance template key '{provenance.TemplateKey}' does not match " +
                $"dimension definition template key '{dimDefn.WorldGenerationKey}'.");
        }

        // Resolves against the active pack set immediately
        provenance.ResolveTemplate(PackSet.Content);

        // The duplicate-dimension check runs before the backend is claimed, so rejecting a
        // repeated key does not leave its backend marked as registered.
        if (_contexts.ContainsKey(dimension))
        {
            throw new InvalidOperationException(
                $"Dimension '{dimension}' is already registered.");
        }

        // Enforce exclusive backend ownership
        if (!_registeredBackends.Add(backend))
        {
            // HashSet membership follows the backend type's equality, which is reference identity
            // unless that type overrides Equals.
            throw new InvalidOperationException(
                $"The supplied voxel backend instance is already registered for another dimension.");
        }

        // Each context gets its own revision store, host, authority and snapshot cache; only the
        // pack content and compatibility record are shared across contexts.
        var revisions = new ChunkRevisionStore();
        var host = new OfflineWorldHost(PackSet.Content, backend, revisions);
        var authority = new ServerVoxelAuthority(host);
        var snapshotCache = new ChunkSnapshotCache(Compatibility, MaxCachedChunks, MaxSnapshotPayloadBytes);

        var context = new ServerDimensionContext(
            dimension, provenance, backend, revisions, host, authority, snapshotCache);

        // Reached only after every check has passed, so a Register call rejected by a check leaves
        // the dictionary unchanged.
        _contexts[dimension] = context;
    }

    /// <summary>
    /// Freezes the registry, preventing all future changes and enabling context queries.
    /// </summary>
    public void Freeze() => _isFrozen = true;

    public bool TryGet(ContentKey dimension, out ServerDimensionContext context)
    {
        // Lookups before Freeze throw rather than return false, while Contains and Count work in
        // both phases.
        if (!_isFrozen)
            throw new InvalidOperationException("The dimension registry must be frozen before querying contexts.");

        return _contexts.TryGetValue(dimension, out context);
    }
}
