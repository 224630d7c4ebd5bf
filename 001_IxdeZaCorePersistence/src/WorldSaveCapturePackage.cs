/*
 * Bundles a world save image with the chunk snapshots taken for it and an opaque producer token,
 * so only code holding that same token object can recognise the package as its own.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// One owner-thread capture of a terrain save image and its captured chunk snapshots.
/// </summary>
public sealed class WorldSaveCapturePackage
{
    private readonly WorldChunkSnapshot[] _captured;
    private readonly object _producerToken;

    internal WorldSaveCapturePackage(WorldSaveImage image, WorldChunkSnapshot[] captured, object producerToken)
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));
        _captured = captured ?? throw new ArgumentNullException(nameof(captured));
        _producerToken = producerToken ?? throw new ArgumentNullException(nameof(producerToken));
    }

    public WorldSaveImage Image { get; }
    internal IReadOnlyList<WorldChunkSnapshot> Captured => _captured;
    /// <summary>
    /// Compares by identity only, so an equal but distinct token object does not match.
    /// </summary>
    internal bool IsProducedBy(object producerToken) => ReferenceEquals(_producerToken, producerToken);
}
