/*
 * Defines the inputs and outputs around admitting an offline generation. A requirements object
 * checks every expectation in its constructor, and a result copies identity fields from a manifest
 * alongside a receipt summary. A typed exception carries an error code, and a portal travel
 * authorization validates its own keys and positions. Each type is immutable after construction,
 * so downstream code can rely on values having passed these checks.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network;

/// <summary>
/// Transport-independent expectations checked before an offline generation
/// is admitted.
/// </summary>
public sealed class OfflineGenerationPreflightRequirements
{
    public OfflineGenerationPreflightRequirements(
        PlayerIdentityDirectory identityDirectory,
        VerifiedPrincipal verifiedPrincipal,
        WorldId expectedWorld,
        WorldGameplayMode expectedMode,
        ActorReservationReference expectedOwner,
        ulong expectedDurableLineage,
        WorldEntityAllocatorState currentAllocator,
        FrozenContentRegistry content,
        ActiveWorldPackSet activeWorldPacks,
        ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash,
        FrozenVoxelTemplateUseCatalog? templateCatalog = null,
        VoxelGridLayout? templateLayout = null,
        DimensionTravelAuthorization? travelAuthorization = null)
    {
        // Checks run in source order, so the first invalid argument decides which exception the
        // caller sees.
        IdentityDirectory = identityDirectory ?? throw new ArgumentNullException(nameof(identityDirectory));
        if (!verifiedPrincipal.IsValid) throw new ArgumentException("A verified principal is required.", nameof(verifiedPrincipal));
        if (!expectedWorld.IsValid) throw new ArgumentException("A valid expected world is required.", nameof(expectedWorld));
        // Only Singleplayer or Multiplayer pass; any other value, including an undefined numeric
        // cast, throws.
        if (expectedMode is not (WorldGameplayMode.Singleplayer or WorldGameplayMode.Multiplayer))
            throw new ArgumentOutOfRangeException(nameof(expectedMode));
        if (!expectedOwner.IsValid) throw new ArgumentException("A complete expected owner is required.", nameof(expectedOwner));
        // A valid owner reference that belongs to a different world is still rejected.
        if (expectedOwner.WorldId != expectedWorld)
            throw new ArgumentException("The expected owner must belong to the expected world.", nameof(expectedOwner));
        // Zero is refused, so every accepted requirement carries a non-zero lineage.
        if (expectedDurableLineage == 0) throw new ArgumentOutOfRangeException(nameof(expectedDurableLineage));
        if (!currentAllocator.IsValid) throw new ArgumentException("A valid CURRENT allocator state is required.", nameof(currentAllocator));
        Content = content ?? throw new ArgumentNullException(nameof(content));
        ActiveWorldPacks = activeWorldPacks ?? throw new ArgumentNullException(nameof(activeWorldPacks));
        if (!expectedGamePackId.IsValid) throw new ArgumentException("A valid expected game-pack ID is required.", nameof(expectedGamePackId));
        if (expectedPackSetHash.IsZero) throw new ArgumentException("A non-zero expected pack-set hash is required.", nameof(expectedPackSetHash));
        VerifiedPrincipal = verifiedPrincipal;
        ExpectedWorld = expectedWorld;
        ExpectedMode = expectedMode;
        ExpectedOwner = expectedOwner;
        ExpectedDurableLineage = expectedDurableLineage;
        CurrentAllocator = currentAllocator;
        ExpectedGamePackId = expectedGamePackId;
        // The game-pack version is stored as given, with no validity check of its own.
        ExpectedGamePackVersion = expectedGamePackVersion;
        ExpectedPackSetHash = expectedPackSetHash;
        // The catalog and layout must be supplied together or both omitted. When supplied, the
        // catalog's Content must be the same registry instance as content by reference, so an
        // equal but separate registry throws.
        if ((templateCatalog is null) != (templateLayout is null) ||
            (templateCatalog is not null && !ReferenceEquals(templateCatalog.Content, content)))
            throw new ArgumentException("Template admission requires the active frozen catalog and trusted grid together.");
        TemplateCatalog = templateCatalog;
        TemplateLayout = templateLayout;
        // Travel authorization is optional and stored without further checks here, since its own
        // constructor validates it.
        TravelAuthorization = travelAuthorization;
    }

    /// <summary>
    /// Get-only properties mean every value is fixed at construction.
    /// </summary>
    public PlayerIdentityDirectory IdentityDirectory { get; }
    public VerifiedPrincipal VerifiedPrincipal { get; }
    public WorldId ExpectedWorld { get; }
    public WorldGameplayMode ExpectedMode { get; }
    public ActorReservationReference ExpectedOwner { get; }
    public ulong ExpectedDurableLineage { get; }
    public WorldEntityAllocatorState CurrentAllocator { get; }
    public FrozenContentRegistry Content { get; }
    public ActiveWorldPackSet ActiveWorldPacks { get; }
    public ContentKey ExpectedGamePackId { get; }
    public SemanticVersion ExpectedGamePackVersion { get; }
    public Hash256 ExpectedPackSetHash { get; }
    public FrozenVoxelTemplateUseCatalog? TemplateCatalog { get; }
    public VoxelGridLayout? TemplateLayout { get; }
    public DimensionTravelAuthorization? TravelAuthorization { get; }
}

/// <summary>Summary of a validated receipt bundle.</summary>
public readonly struct OfflineReceiptValidationSummary
{
    /// <summary>
    /// Takes four values from the bundle at construction. RetainedReceiptCount reflects the receipt
    /// count at that moment.
    /// </summary>
    internal OfflineReceiptValidationSummary(CreativeWorldReceiptBundle receipts)
    {
        if (receipts is null) throw new ArgumentNullException(nameof(receipts));
        SourceSchemaVersion = receipts.SourceSchemaVersion;
        StreamId = receipts.StreamId;
        CommittedHighWater = receipts.CommittedHighWater;
        RetainedReceiptCount = receipts.Receipts.Count;
    }

    public ushort SourceSchemaVersion { get; }
    public OperationStreamId StreamId { get; }
    public ulong CommittedHighWater { get; }
    public int RetainedReceiptCount { get; }
}

/// <summary>Frozen manifest metadata and an independent receipt summary.</summary>
public sealed class OfflineGenerationPreflightResult
{
    /// <summary>
    /// Identity fields come from the manifest, while the hash is passed in separately by the
    /// caller. The receipt summary throws ArgumentNullException when receipts is null.
    /// </summary>
    internal OfflineGenerationPreflightResult(
        IdentityAwareGenerationManifest manifest,
        Hash256 manifestHash,
        CreativeWorldReceiptBundle receipts)
    {
        WorldId = manifest.WorldId;
        Mode = manifest.Mode;
        Generation = manifest.Generation;
        Owner = manifest.Owner;
        DurableSecurityLineage = manifest.DurableSecurityLineage;
        ManifestHash = manifestHash;
        Receipts = new OfflineReceiptValidationSummary(receipts);
    }

    public WorldId WorldId { get; }
    public WorldGameplayMode Mode { get; }
    public ulong Generation { get; }
    public ActorReservationReference Owner { get; }
    public ulong DurableSecurityLineage { get; }
    public Hash256 ManifestHash { get; }
    public OfflineReceiptValidationSummary Receipts { get; }
}

public sealed class OfflineGenerationPreflightException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException lets existing handlers for that type catch it, while
    /// Error gives a code to branch on.
    /// </summary>
    public OfflineGenerationPreflightException(OfflineGenerationPreflightError error, string message, Exception? innerException = null)
        : base(message, innerException) => Error = error;
    public OfflineGenerationPreflightError Error { get; }
}

/// <summary>
/// Host authorization for travel through a portal between two distinct
/// dimensions, with finite source and spawn positions.
/// </summary>
public sealed class DimensionTravelAuthorization
{
    public DimensionTravelAuthorization(
        ContentKey portalKey,
        ContentKey sourceDimension,
        ContentKey destinationDimension,
        IxdeZa.Core.Simulation.AbilityVector actorSourcePosition,
        IxdeZa.Core.Simulation.AbilityVector targetSpawnPosition,
        double targetSpawnYaw)
    {
        if (!portalKey.IsValid) throw new ArgumentException("Portal key required.", nameof(portalKey));
        if (!sourceDimension.IsValid) throw new ArgumentException("Source dimension required.", nameof(sourceDimension));
        if (!destinationDimension.IsValid) throw new ArgumentException("Destination dimension required.", nameof(destinationDimension));
        // Portal keys and both dimension keys must be valid, and travel within a single dimension
        // is refused.
        if (sourceDimension == destinationDimension)
            throw new ArgumentException("Source and destination dimensions must differ.");
        if (!actorSourcePosition.IsFinite || !targetSpawnPosition.IsFinite)
            throw new ArgumentException("Travel positions must be finite.");
        // NaN and both infinities are refused; finite yaws are kept unnormalized, so 720 stays
        // 720.
        if (double.IsNaN(targetSpawnYaw) || double.IsInfinity(targetSpawnYaw))
            throw new ArgumentException("Target yaw must be finite.");
        PortalKey = portalKey;
        SourceDimension = sourceDimension;
        DestinationDimension = destinationDimension;
        ActorSourcePosition = actorSourcePosition;
        TargetSpawnPosition = targetSpawnPosition;
        TargetSpawnYaw = targetSpawnYaw;
    }

    public ContentKey PortalKey { get; }
    public ContentKey SourceDimension { get; }
    public ContentKey DestinationDimension { get; }
    public IxdeZa.Core.Simulation.AbilityVector ActorSourcePosition { get; }
    public IxdeZa.Core.Simulation.AbilityVector TargetSpawnPosition { get; }
    public double TargetSpawnYaw { get; }
}
