/*
 * Defines the immutable messages of a native prepare lifecycle. The prepare request cross-checks
 * its recipe and publication profile against the session identity and puts the closure, topologies
 * and saved overlays into coordinate order. It then writes every field in a fixed order through
 * WriteCanonical and hashes those bytes into RequestDigest. Internal factories build replay or
 * recovered-baseline copies that reuse the source's world inputs. Stage counters bound each count
 * by kind, a stage witness requires the full set of counter kinds and non-zero digests, and an
 * arrival observation requires a finite position and non-zero witness and intent digests.
 */
namespace IxdeZa.Integrations.VoxelPlay4;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

public sealed class NativePrepareRequest : NativeRequestBody
{
    /// <summary>
    /// Computed once when the request is built; RequestDigest returns this stored value and never
    /// rehashes.
    /// </summary>
    private readonly Hash256 _requestDigest;

    public NativePrepareRequest(
        NativeSessionIdentity identity,
        NativeFrozenRecipe recipe,
        IEnumerable<ChunkCoord> closure,
        IEnumerable<ChunkCoord> generationOrder,
        IEnumerable<NativeChunkTopology> topologies,
        NativePublicationProfile publicationProfile,
        IEnumerable<NativeSavedOverlay> overlays,
        Hash256 overlaySetDigest,
        NativeArrivalIntent arrival)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        Recipe = recipe ?? throw new ArgumentNullException(nameof(recipe));
        PublicationProfile = publicationProfile ??
            throw new ArgumentNullException(nameof(publicationProfile));
        // Any one mismatch among preset key, config hash, descriptor digest or runtime profile
        // throws before any collection is copied.
        if (Recipe.PresetKey != Identity.GenerationProvenance.TemplateKey ||
            Recipe.ConfigHash !=
                Identity.GenerationProvenance.ConfigHash ||
            Recipe.DescriptorDigest !=
                Identity.ExecutionContract.Digest ||
            PublicationProfile.ProfileKey != Identity.RuntimeProfile)
        {
            throw new ArgumentException(
                "Prepare recipe or publication profile does not match session identity.");
        }

        // The closure is copied with a limit of 256 so later checks and sorting work on a stable
        // snapshot rather than the caller's enumerable.
        var copiedClosure = NativeProcessCanonical.CopyBounded(
            closure,
            256,
            nameof(closure));
        // Sorting makes the stored closure and its digest independent of caller order, and puts
        // duplicates next to each other for the loop below. For example, [(1,0),(0,0),(1,0)] sorts
        // to [(0,0),(1,0),(1,0)], and index 2 equals index 1, so it throws.
        var normalized = copiedClosure
            .OrderBy(x => x)
            .ToArray();
        if (normalized.Length == 0)
        {
            throw new ArgumentException(
                "Prepare closure must contain at least one coordinate.",
                nameof(closure));
        }

        for (var index = 0; index < normalized.Length; index++)
        {
            // Each coordinate is bounds-checked before its neighbour comparison, so an
            // out-of-range coordinate fails here even if it is also duplicated.
            NativeChunkTopology.ValidateCoordinateBounds(normalized[index]);
            if (index > 0 && normalized[index - 1] == normalized[index])
            {
                throw new ArgumentException(
                    "Prepare closure coordinates must be unique.",
                    nameof(closure));
            }
        }

        Closure = new ReadOnlyCollection<ChunkCoord>(normalized);
        Arrival = arrival ?? throw new ArgumentNullException(nameof(arrival));
        // This runs only after Closure is assigned, because the arrival must be covered by the
        // sorted, validated closure.
        Arrival.RequireCoveredBy(Closure);

        // Generation order is not sorted; the caller's sequence is kept and written into the
        // canonical bytes, so a different order gives a different request digest.
        var orderedGeneration = NativeProcessCanonical.CopyBounded(
            generationOrder,
            256,
            nameof(generationOrder));
        // Together, equal length, no repeats and set equality mean an exact permutation. With
        // closure {A,B}, the order [B,A] passes. The order [A,A] has the right length but only one
        // distinct entry, so it throws.
        if (orderedGeneration.Length != normalized.Length ||
            orderedGeneration.Distinct().Count() != orderedGeneration.Length ||
            !new HashSet<ChunkCoord>(normalized).SetEquals(orderedGeneration))
        {
            throw new ArgumentException(
                "Generation order must be an exact permutation of closure.",
                nameof(generationOrder));
        }
        GenerationOrder = new ReadOnlyCollection<ChunkCoord>(orderedGeneration);

        var copiedTopologies = NativeProcessCanonical.CopyBounded(
            topologies,
            256,
            nameof(topologies));
        // Topologies are checked against the sorted closure, then stored by coordinate so their
        // canonical order does not depend on input order.
        NativeChunkTopology.ValidateClosure(copiedTopologies, normalized);
        Topologies = new ReadOnlyCollection<NativeChunkTopology>(
            copiedTopologies.OrderBy(x => x.Coordinate).ToArray());

        // Overlays use a much larger copy limit than the 256 used for coordinates. The stored rows
        // are sorted by coordinate, matching the order the digest method hashes in.
        var copiedOverlays = NativeProcessCanonical.CopyBounded(
            overlays,
            1_000_000,
            nameof(overlays));
        if (copiedOverlays.Any(x => x == null))
        {
            throw new ArgumentException(
                "Saved overlay rows cannot be null.",
                nameof(overlays));
        }
        SavedOverlays = new ReadOnlyCollection<NativeSavedOverlay>(
            copiedOverlays.OrderBy(x => x.Coordinate).ToArray());
        // The caller's digest is only accepted if it equals one recomputed from the stored rows.
        // That recomputation also enforces unique coordinates and the 64 MiB payload limit, and
        // the stored value is the computed one.
        var computedOverlayDigest =
            ComputeOverlaySetDigest(SavedOverlays);
        if (overlaySetDigest != computedOverlayDigest)
        {
            throw new ArgumentException(
                "Overlay set digest does not match the full validated overlay set.",
                nameof(overlaySetDigest));
        }
        OverlaySetDigest = computedOverlayDigest;
        // This must come last, since WriteCanonical reads every property assigned above.
        _requestDigest = Hash256.Compute(BuildCanonicalBytes());
    }

    public NativeSessionIdentity Identity { get; }
    public NativeFrozenRecipe Recipe { get; }
    public IReadOnlyList<ChunkCoord> Closure { get; }
    public IReadOnlyList<ChunkCoord> GenerationOrder { get; }
    public IReadOnlyList<NativeChunkTopology> Topologies { get; }
    public NativePublicationProfile PublicationProfile { get; }
    public NativeArrivalIntent Arrival { get; }
    public IReadOnlyList<NativeSavedOverlay> SavedOverlays { get; }
    public Hash256 OverlaySetDigest { get; }
    public Hash256 RequestDigest => _requestDigest;
    /// <summary>
    /// Replay keeps the source's world inputs and overlays but takes a new identity, optionally
    /// reserving digest storage from the budget.
    /// </summary>
    internal static NativePrepareRequest CreateReplay(
        NativePrepareRequest source,
        NativeSessionIdentity identity,
        NativeStorageBudget budget) =>
        new(source, identity, budget);

    /// <summary>
    /// Like CreateReplay, but replaces the saved overlays with the given rows and recomputes their
    /// set digest.
    /// </summary>
    internal static NativePrepareRequest CreateSelectedReplay(
        NativePrepareRequest source,
        NativeSessionIdentity identity,
        NativeStorageBudget budget,
        NativeSavedOverlay[] overlays) =>
        new(source, identity, budget, overlays);

    internal static NativePrepareRequest CopyForRecoveredBaseline(
        NativePrepareRequest source,
        NativeRecoveredRequestInventories inventories) =>
        new(source, inventories);

    /// <summary>
    /// Takes identity, recipe, profile, arrival and overlay digest from the source, and wraps the
    /// recovered inventories as its collections. The request digest is copied, not rehashed.
    /// </summary>
    private NativePrepareRequest(
        NativePrepareRequest source,
        NativeRecoveredRequestInventories inventories)
    {
        Identity = source.Identity;
        Recipe = source.Recipe;
        PublicationProfile = source.PublicationProfile;
        Arrival = source.Arrival;
        Closure = new ReadOnlyCollection<ChunkCoord>(inventories.Closure);
        GenerationOrder = new ReadOnlyCollection<ChunkCoord>(inventories.Order);
        Topologies = new ReadOnlyCollection<NativeChunkTopology>(inventories.Topologies);
        SavedOverlays = new ReadOnlyCollection<NativeSavedOverlay>(inventories.Overlays);
        OverlaySetDigest = source.OverlaySetDigest;
        // The digest is deterministic over the same immutable canonical request.
        _requestDigest = source._requestDigest;
    }

    /// <summary>
    /// Shared by both replay factories; a null overlays argument means keep the source's overlays
    /// and overlay digest unchanged.
    /// </summary>
    private NativePrepareRequest(
        NativePrepareRequest source,
        NativeSessionIdentity identity,
        NativeStorageBudget budget,
        NativeSavedOverlay[] overlays = null)
    {
        // A null source or a null identity both throw, and both report the parameter name of
        // source.
        if (source == null || identity == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        // Exact process metadata may move; all world inputs and publication
        // modes must remain identical or crash replay is not the same request.
        identity.RequireReplayOf(source.Identity);
        Identity = identity;
        Recipe = source.Recipe;
        Closure = source.Closure;
        GenerationOrder = source.GenerationOrder;
        Topologies = source.Topologies;
        PublicationProfile = source.PublicationProfile;
        Arrival = source.Arrival;
        SavedOverlays = overlays == null
            ? source.SavedOverlays
            : new ReadOnlyCollection<NativeSavedOverlay>(overlays);
        OverlaySetDigest = overlays == null
            ? source.OverlaySetDigest
            : ComputeOverlaySetDigest(SavedOverlays);

        // The exact length is measured first so BuildExact can produce a buffer of that size. The
        // budget reservation is held only while hashing and released by the using block. With a
        // null budget no reservation is made, since using accepts a null resource.
        var byteCount = NativeProcessCanonical.Measure(WriteCanonical);
        IDisposable completionDigestStorage = null;
        if (budget != null &&
            !budget.TryReserve(
                ReplayDigestStorageBytes(this),
                out completionDigestStorage))
        {
            throw new InvalidOperationException(
                "Replay canonical digest storage is unavailable.");
        }
        using (completionDigestStorage)
        {
            _requestDigest = Hash256.Compute(
                NativeProcessCanonical.BuildExact(byteCount, WriteCanonical));
        }
    }

    /// <summary>
    /// Estimates the bytes a replay digest needs: the measured canonical length, the UTF-8 lengths
    /// of the tag and two profile keys, plus 32 bytes per overlay plus 2, and 128 bytes per overlay
    /// plus 9. For example, with no overlays, 1000 canonical bytes, the 24-byte tag and keys of 4
    /// and 6 bytes: 1000+34+64+1152 = 2250. The checked block throws OverflowException instead of
    /// wrapping.
    /// </summary>
    internal static long ReplayDigestStorageBytes(NativePrepareRequest source)
    {
        long canonicalBytes = NativeProcessCanonical.Measure(source.WriteCanonical);
        long serializationBytes = System.Text.Encoding.UTF8.GetByteCount(
                "ixdeza.native-prepare.v2") +
            System.Text.Encoding.UTF8.GetByteCount(
                source.PublicationProfile.ProfileKey.Value) +
            System.Text.Encoding.UTF8.GetByteCount(
                source.Arrival.CapsuleProfileKey.Value);
        return checked(
            canonicalBytes + serializationBytes +
            32L * (source.SavedOverlays.Count + 2) +
            128L * (source.SavedOverlays.Count + 9));
    }

    public byte[] CanonicalBytes() => BuildCanonicalBytes();

    /// <summary>
    /// Hashes only each overlay's coordinate, payload length and expected payload hash, not the
    /// payload itself. Rows are sorted first, so the digest is the same for any input order of the
    /// same set.
    /// </summary>
    public static Hash256 ComputeOverlaySetDigest(IEnumerable<NativeSavedOverlay> overlays)
    {
        var rows = NativeProcessCanonical.CopyBounded(
            overlays,
            1_000_000,
            nameof(overlays));
        if (rows.Any(row => row == null))
        {
            throw new ArgumentException(
                "Saved overlay rows cannot be null.",
                nameof(overlays));
        }
        rows = rows.OrderBy(row => row.Coordinate).ToArray();
        long logicalBytes = 0;
        foreach (var row in rows)
        {
            // The running total is a long and is tested after each row, so it fails on the first
            // row that crosses 67,108,864 bytes. For example, two 40 MiB rows reach 80 MiB on the
            // second row and throw.
            logicalBytes += row.PayloadLength;
            if (logicalBytes > 67_108_864L)
            {
                throw new ArgumentException(
                    "Overlay bytes exceed the 64 MiB logical limit.",
                    nameof(overlays));
            }
        }
        // Sorting puts equal coordinates next to each other, so comparing neighbours is enough to
        // find duplicates.
        for (var index = 1; index < rows.Length; index++)
        {
            if (rows[index - 1].Coordinate == rows[index].Coordinate)
            {
                throw new ArgumentException(
                    "Overlay coordinates must be unique.",
                    nameof(overlays));
            }
        }
        return Hash256.Compute(NativeProcessCanonical.Build(writer =>
        {
            // The version tag and row count come first, so sets with different row counts cannot
            // produce the same byte stream.
            writer.String("ixdeza.native-overlays.v1");
            writer.Int32(rows.Length);
            foreach (var row in rows)
            {
                writer.Coord(row.Coordinate);
                writer.Int32(row.PayloadLength);
                writer.Hash(row.ExpectedPayloadHash);
            }
        }));
    }

    private byte[] BuildCanonicalBytes() =>
        NativeProcessCanonical.Build(WriteCanonical);

    /// <summary>
    /// The write order here is the digest contract: reordering, adding or dropping a field changes
    /// every request digest, including replay digests checked against earlier ones. Overlays appear
    /// twice, first as the set digest and then as each row's own canonical form.
    /// </summary>
    internal void WriteCanonical(NativeProcessCanonical.Writer w)
    {
        var identityBytes = Identity.CanonicalBytesOwned;
        var recipeBytes = Recipe.CanonicalBytesOwned;
        w.String("ixdeza.native-prepare.v2");
        w.Bytes(identityBytes);
        w.Bytes(recipeBytes);
        w.Int32(Closure.Count);
        foreach (var coord in Closure)
        {
            w.Coord(coord);
        }
        w.Int32(GenerationOrder.Count);
        foreach (var coord in GenerationOrder)
        {
            w.Coord(coord);
        }
        w.Int32(Topologies.Count);
        foreach (var topology in Topologies)
        {
            w.Coord(topology.Coordinate);
            // Faces are always written in the order Top, Bottom, Left, Right, Forward, Back.
            WriteFace(w, topology.Top);
            WriteFace(w, topology.Bottom);
            WriteFace(w, topology.Left);
            WriteFace(w, topology.Right);
            WriteFace(w, topology.Forward);
            WriteFace(w, topology.Back);
        }
        w.String(PublicationProfile.ProfileKey.Value);
        w.Bool(PublicationProfile.GlobalIllumination);
        w.Int32(PublicationProfile.LightSunAttenuation);
        w.Bool(PublicationProfile.LightSunAttenUnderground);
        w.Byte(PublicationProfile.NoLightValue);
        w.String(Arrival.CapsuleProfileKey.Value);
        w.Double(Arrival.Position.X);
        w.Double(Arrival.Position.Y);
        w.Double(Arrival.Position.Z);
        w.Double(Arrival.CenterOffset.X);
        w.Double(Arrival.CenterOffset.Y);
        w.Double(Arrival.CenterOffset.Z);
        w.Double(Arrival.Radius);
        w.Double(Arrival.Height);
        w.Hash(OverlaySetDigest);
        w.Int32(SavedOverlays.Count);
        foreach (var overlay in SavedOverlays)
        {
            overlay.WriteCanonical(w);
        }
    }

    /// <summary>
    /// A presence flag comes before the coordinate, so a missing face and a present face never
    /// encode to the same bytes.
    /// </summary>
    private static void WriteFace(
        NativeProcessCanonical.Writer writer,
        ChunkCoord? face)
    {
        writer.Bool(face.HasValue);
        if (face.HasValue)
        {
            writer.Coord(face.Value);
        }
    }

}

/// <summary>
/// Holds one stage count, with the upper bound set by kind. For example, RenderQueue with 3001
/// throws while 3000 is accepted, and a negative count throws for every kind.
/// </summary>
public sealed class NativeStageCounter
{
    public NativeStageCounter(NativeStageCounterKind kind, long count)
    {
        if (!Enum.IsDefined(typeof(NativeStageCounterKind), kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // The seven light and water kinds allow up to 12,000,000, and the four render, mesh,
        // updated-chunk and active-job kinds allow up to 3,000. Any other defined kind allows up
        // to 1,048,576.
        var maxCount = kind == NativeStageCounterKind.PendingLightmaps ||
            kind == NativeStageCounterKind.SunRemoval ||
            kind == NativeStageCounterKind.SunSpread ||
            kind == NativeStageCounterKind.TorchRemoval ||
            kind == NativeStageCounterKind.TorchSpread ||
            kind == NativeStageCounterKind.WaterSources ||
            kind == NativeStageCounterKind.WaterPendingSuppressions
            ? 12_000_000L
            : kind == NativeStageCounterKind.RenderQueue ||
              kind == NativeStageCounterKind.MeshQueue ||
              kind == NativeStageCounterKind.UpdatedChunks ||
              kind == NativeStageCounterKind.ActiveMeshJobs
                ? 3_000L
                : 1_048_576L;
        if (count < 0 || count > maxCount)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        Kind = kind;
        Count = count;
    }

    public NativeStageCounterKind Kind { get; }
    public long Count { get; }
}

/// <summary>
/// Captures one snapshot of stage state. Its counters must cover every counter kind, and its four
/// digests must be non-zero.
/// </summary>
public sealed class NativeStageWitness
{
    public NativeStageWitness(
        IEnumerable<NativeStageCounter> counters,
        bool detailBusy,
        bool faulted,
        bool unknownLifecycle,
        Hash256 callbackDigest,
        Hash256 policyDigest,
        Hash256 geometryDigest,
        Hash256 columnDigest,
        ulong allowedTrees,
        ulong authoredVetoes,
        ulong legacyVetoes,
        int ownerThreadId,
        int ownerFrame,
        bool pinnedOwner,
        bool seedContextHealthy,
        ulong observedSeed)
    {
        // The copy limit is the number of enum values, which is also the count required below.
        var copiedCounters = NativeProcessCanonical.CopyBounded(
            counters,
            Enum.GetValues(typeof(NativeStageCounterKind)).Length,
            nameof(counters));
        if (copiedCounters.Any(x => x == null))
        {
            throw new ArgumentException(
                "Stage counters cannot be null.",
                nameof(counters));
        }
        // After sorting by kind, the right length plus no equal neighbours means no kind repeats.
        // Each counter already passed the defined-kind check in its own constructor.
        copiedCounters = copiedCounters.OrderBy(x => x.Kind).ToArray();
        if (copiedCounters.Length !=
            Enum.GetValues(typeof(NativeStageCounterKind)).Length)
        {
            throw new ArgumentException(
                "Every required stage counter must appear exactly once.",
                nameof(counters));
        }
        for (var index = 1; index < copiedCounters.Length; index++)
        {
            if (copiedCounters[index - 1].Kind == copiedCounters[index].Kind)
            {
                throw new ArgumentException(
                    "Stage counter kinds must be unique.",
                    nameof(counters));
            }
        }
        // A zero digest is rejected, so a witness cannot be built without all four digests. The
        // tree and veto tallies and the seed have no range check.
        if (callbackDigest.IsZero || policyDigest.IsZero ||
            geometryDigest.IsZero || columnDigest.IsZero)
        {
            throw new ArgumentException("Stage witness digests are required.");
        }
        // The owner thread id must be positive and the owner frame non-negative; zero is a valid
        // frame.
        if (ownerThreadId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerThreadId));
        }
        if (ownerFrame < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerFrame));
        }
        Counters = new ReadOnlyCollection<NativeStageCounter>(copiedCounters);
        DetailBusy = detailBusy;
        Faulted = faulted;
        UnknownLifecycle = unknownLifecycle;
        CallbackDigest = callbackDigest;
        PolicyDigest = policyDigest;
        GeometryDigest = geometryDigest;
        ColumnDigest = columnDigest;
        AllowedTrees = allowedTrees;
        AuthoredVetoes = authoredVetoes;
        LegacyVetoes = legacyVetoes;
        OwnerThreadId = ownerThreadId;
        OwnerFrame = ownerFrame;
        PinnedOwner = pinnedOwner;
        SeedContextHealthy = seedContextHealthy;
        ObservedSeed = observedSeed;
    }

    public IReadOnlyList<NativeStageCounter> Counters { get; }
    public bool DetailBusy { get; }
    public bool Faulted { get; }
    public bool UnknownLifecycle { get; }
    public Hash256 CallbackDigest { get; }
    public Hash256 PolicyDigest { get; }
    public Hash256 GeometryDigest { get; }
    public Hash256 ColumnDigest { get; }
    public ulong AllowedTrees { get; }
    public ulong AuthoredVetoes { get; }
    public ulong LegacyVetoes { get; }
    public int OwnerThreadId { get; }
    public int OwnerFrame { get; }
    public bool PinnedOwner { get; }
    public bool SeedContextHealthy { get; }
    public ulong ObservedSeed { get; }
}

/// <summary>
/// Records where arrival ended and whether support and clearance were verified, with the witness
/// digests for each.
/// </summary>
public sealed class NativeArrivalObservation
{
    /// <summary>
    /// Support and clearance digests are taken from the query evidence. The null check is inside
    /// the chained call's arguments, so a null evidence throws before the other constructor runs.
    /// </summary>
    public NativeArrivalObservation(
        AbilityVector position,
        bool supportVerified,
        bool clearanceVerified,
        Hash256 intentDigest,
        NativeArrivalQueryEvidence queryEvidence)
        : this(
            position,
            supportVerified,
            clearanceVerified,
            (queryEvidence ??
                    throw new ArgumentNullException(nameof(queryEvidence)))
                .SupportDigest,
            queryEvidence.ClearanceDigest,
            intentDigest)
    {
        QueryEvidence = queryEvidence;
    }

    public NativeArrivalQueryEvidence QueryEvidence { get; }

    /// <summary>
    /// Used directly when there is no query evidence object; QueryEvidence then stays null.
    /// </summary>
    public NativeArrivalObservation(
        AbilityVector position,
        bool supportVerified,
        bool clearanceVerified,
        Hash256 supportWitnessDigest,
        Hash256 clearanceWitnessDigest,
        Hash256 intentDigest)
    {
        // A non-finite arrival position is rejected before any digest is checked.
        if (!position.IsFinite)
        {
            throw new ArgumentException(
                "Arrival position must be finite.",
                nameof(position));
        }
        if (supportWitnessDigest.IsZero || clearanceWitnessDigest.IsZero ||
            intentDigest.IsZero)
        {
            throw new ArgumentException(
                "Arrival witness and intent digests are required.");
        }
        Position = position;
        SupportVerified = supportVerified;
        ClearanceVerified = clearanceVerified;
        SupportWitnessDigest = supportWitnessDigest;
        ClearanceWitnessDigest = clearanceWitnessDigest;
        IntentDigest = intentDigest;
    }

    public Hash256 IntentDigest { get; }
    public AbilityVector Position { get; }
    public bool SupportVerified { get; }
    public bool ClearanceVerified { get; }
    public Hash256 SupportWitnessDigest { get; }
    public Hash256 ClearanceWitnessDigest { get; }
}
