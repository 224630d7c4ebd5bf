using System;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network;

/// <summary>
/// Complete server-side voxel authority context for one registered persistent dimension.
///
/// Each dimension owns its exclusive backend, revision store, snapshot cache, and authority instance.
/// Cross-dimension state sharing is intentionally impossible. All contexts within one registry must
/// share the same root world ID.
/// </summary>
public sealed class ServerDimensionContext
{
    /// <summary>
    /// Checks only validity and presence. The registry is what builds the backend, revision store,
    /// host, authority and cache together, so they form one consistent set for this dimension.
    /// </summary>
    public ServerDimensionContext(
        ContentKey dimension,
        WorldGenerationProvenance provenance,
        IVoxelBackend backend,
        ChunkRevisionStore revisions,
        OfflineWorldHost host,
        ServerVoxelAuthority authority,
        ChunkSnapshotCache snapshotCache)
    {
        if (!dimension.IsValid)
            throw new ArgumentException("A valid dimension key is required.", nameof(dimension));
        if (!provenance.IsValid)
            throw new ArgumentException("A valid generation provenance is required.", nameof(provenance));

        Dimension = dimension;
        Provenance = provenance;
        Backend = backend ?? throw new ArgumentNullException(nameof(backend));
        Revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
        Host = host ?? throw new ArgumentNullException(nameof(host));
        Authority = authority ?? throw new ArgumentNullException(nameof(authority));
        SnapshotCache = snapshotCache ?? throw new ArgumentNullException(nameof(snapshotCache));
    }

    /// <summary>
    /// Every property is get-only, so a context keeps the same backend and authority for its whole
    /// lifetime.
    /// </summary>
    public ContentKey Dimension { get; }
    public WorldGenerationProvenance Provenance { get; }
    public IVoxelBackend Backend { get; }
    public ChunkRevisionStore Revisions { get; }
    public OfflineWorldHost Host { get; }
    public ServerVoxelAuthority Authority { get; }
    public ChunkSnapshotCache SnapshotCache { get; }
}
