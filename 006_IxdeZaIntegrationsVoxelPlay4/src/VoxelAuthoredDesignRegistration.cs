/*
 * Validates and freezes the settings for one authored design. It rejects an invalid key or a
 * digest that differs from the document's, a density outside 0..1, enum values outside the named
 * members, cells that are not fully opaque, and biome or turn lists that are empty or repeat
 * values. Biome keys and turns are stored sorted, so a profile's identity does not depend on the
 * order the caller supplied them in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Immutable validated registration for one generation-relevant authored design.</summary>
public sealed class VoxelAuthoredDesignRegistration
{
    public VoxelAuthoredDesignRegistration(
        ContentKey designKey, string expectedDigest, VoxelDesignDocument document,
        IEnumerable<ContentKey> biomeKeys, double density, IEnumerable<byte> quarterTurns,
        VoxelAuthoredDesignFoundation foundation,
        VoxelAuthoredDesignFit fit, bool carveIncludedAir,
        VoxelAuthoredTreeAdmissionMode treeAdmission = VoxelAuthoredTreeAdmissionMode.NativeOrder)
    {
        if (!designKey.IsValid) throw new ArgumentException("A stable design key is required.", nameof(designKey));
        Document = document ?? throw new ArgumentNullException(nameof(document));
        // Null or empty digests fail before the comparison, and the ordinal comparison is
        // case-sensitive.
        if (string.IsNullOrEmpty(expectedDigest) || !string.Equals(expectedDigest, document.Digest, StringComparison.Ordinal))
            throw new ArgumentException("Expected source digest does not match the canonical design document.", nameof(expectedDigest));
        // NaN is tested explicitly because every comparison with NaN is false and would let it
        // past the range checks.
        if (double.IsNaN(density) || double.IsInfinity(density) || density < 0.0 || density > 1.0)
            throw new ArgumentOutOfRangeException(nameof(density));
        // The pattern rejects integers cast to the enum, so only the two named foundations are
        // accepted.
        if (foundation is not (VoxelAuthoredDesignFoundation.AnchorGround or VoxelAuthoredDesignFoundation.Absolute)) throw new ArgumentOutOfRangeException(nameof(foundation));
        if (fit is not (VoxelAuthoredDesignFit.Anchored or VoxelAuthoredDesignFit.RequireFlatSurface)) throw new ArgumentOutOfRangeException(nameof(fit));
        if (treeAdmission is not (VoxelAuthoredTreeAdmissionMode.NativeOrder or VoxelAuthoredTreeAdmissionMode.ExcludeIntersectingTreesV1)) throw new ArgumentOutOfRangeException(nameof(treeAdmission));
        // Each cell's alpha must be exactly 255.
        if (document.Cells.Any(cell => cell.A != byte.MaxValue)) throw new ArgumentException("Canonical design cells must be fully opaque.", nameof(document));

        var biomes = (biomeKeys ?? throw new ArgumentNullException(nameof(biomeKeys))).ToList();
        if (biomes.Count == 0 || biomes.Any(key => !key.IsValid) || biomes.Distinct().Count() != biomes.Count)
            throw new ArgumentException("Biome keys must be non-empty, valid and unique.", nameof(biomeKeys));
        // Sorting uses ContentKey's default comparer; a binary search over these keys needs
        // ascending order.
        biomes.Sort();

        var turns = (quarterTurns ?? throw new ArgumentNullException(nameof(quarterTurns))).ToList();
        // Turns count quarter rotations, so only 0, 1, 2 and 3 are meaningful.
        if (turns.Count == 0 || turns.Any(turn => turn > 3) || turns.Distinct().Count() != turns.Count)
            throw new ArgumentException("Quarter turns must be non-empty, unique values from zero through three.", nameof(quarterTurns));
        turns.Sort();

        DesignKey = designKey; SourceDigest = expectedDigest; BiomeKeys = new ReadOnlyCollection<ContentKey>(biomes);
        Density = density; QuarterTurns = new ReadOnlyCollection<byte>(turns); Foundation = foundation; Fit = fit; CarveIncludedAir = carveIncludedAir;
        TreeAdmission = treeAdmission;
    }

    public ContentKey DesignKey { get; }
    public string SourceDigest { get; }
    public VoxelDesignDocument Document { get; }
    public IReadOnlyList<ContentKey> BiomeKeys { get; }
    public double Density { get; }
    public IReadOnlyList<byte> QuarterTurns { get; }
    public VoxelAuthoredDesignFoundation Foundation { get; }
    public VoxelAuthoredDesignFit Fit { get; }
    public bool CarveIncludedAir { get; }
    /// <summary>
    /// Defaults to NativeOrder, and that mode adds no line to a profile's identity text.
    /// </summary>
    public VoxelAuthoredTreeAdmissionMode TreeAdmission { get; }
}
