using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// Bounded shared decoder plus immutable semantic view for the world bundle of an identity-aware candidate.
/// Schema v1 holds a plain legacy world payload; v2 holds an archive of explicit dimension snapshots.
/// </summary>
public static class IdentityAwareWorldBundle
{
    /// <summary>Decodes the optional v2 dimension archive from a freshly bounded hot snapshot of the world bundle.</summary>
    public static WorldDimensionSaveImage? DecodeDimensions(IdentityAwareGenerationCandidate candidate)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        return DecodeDimensions(candidate.Manifest, candidate.CopyBundle(IdentityAwareBundleKind.World));
    }

    /// <summary>
    /// Decodes the optional v2 dimension archive from already bounded world-bundle bytes. Legacy v1 has no
    /// archive and returns null after the strict schema boundary.
    /// </summary>
    public static WorldDimensionSaveImage? DecodeDimensions(IdentityAwareGenerationManifest manifest, byte[] bytes)
    {
        // The schema check runs before the v1 shortcut, so an unsupported version always throws
        // instead of being read as a legacy payload.
        if (!IdentityAwareGenerationManifest.IsSupportedSchema(manifest.SchemaVersion))
            throw new WorldSaveException(WorldSaveError.UnsupportedSchema, "Unsupported identity-aware world payload schema.");
        // Schema v1 carries no dimension archive; callers decode the whole byte array as a world
        // payload.
        if (manifest.SchemaVersion == 1) return null;

        WorldDimensionSaveImage image = WorldDimensionSaveCodec.Decode(bytes);
        // The archive must name the manifest's world and owner actor, so an archive from another
        // world or owner fails as InvalidFormat instead of loading.
        if (image.WorldId != manifest.WorldId || image.Actor != manifest.Owner.ActorId)
            throw new WorldSaveException(WorldSaveError.InvalidFormat, "Dimension archive does not match its manifest owner.");
        return image;
    }

    /// <summary>
    /// Decodes manifest-checked world bytes as the current runtime world view. V1 treats the whole file as
    /// the world payload; V2 additionally validates its dimension archive and projects the active slice.
    /// </summary>
    public static WorldSaveImage DecodeActiveWorld(IdentityAwareGenerationManifest manifest, byte[] bytes)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        WorldDimensionSaveImage? dimensions = DecodeDimensions(manifest, bytes);
        // For v2 the bytes are an archive, and only the active dimension's slice is returned as
        // the world.
        return dimensions is null ? WorldSaveCodec.Decode(bytes) : ActiveWorld(dimensions);
    }

    public static WorldSaveImage DecodeActiveWorld(IdentityAwareGenerationCandidate candidate)
    {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        return DecodeActiveWorld(candidate.Manifest, candidate.CopyBundle(IdentityAwareBundleKind.World));
    }

    public static WorldSaveImage ActiveWorld(WorldDimensionSaveImage dimensions)
    {
        if (dimensions is null) throw new ArgumentNullException(nameof(dimensions));
        return GetActiveDimensionSnapshot(dimensions).CopyWorldImage();
    }

    /// <summary>
    /// The first snapshot whose dimension equals the active point's dimension wins. An active point
    /// naming a dimension with no snapshot throws.
    /// </summary>
    private static WorldDimensionSnapshot GetActiveDimensionSnapshot(WorldDimensionSaveImage dimensions)
    {
        IReadOnlyList<WorldDimensionSnapshot> snapshots = dimensions.Dimensions;
        for (int index = 0; index < snapshots.Count; index++)
            if (snapshots[index].Dimension == dimensions.ActivePoint.Dimension) return snapshots[index];

        throw new InvalidOperationException("Active dimension snapshot is missing.");
    }

    /// <summary>
    /// Returns bytes that the ordinary level-load pipeline will decode without changing the selected
    /// candidate. Legacy v1 returns its bounded world bundle unchanged; v2 materializes an exact world file
    /// from its active dimension.
    /// </summary>
    public static byte[] CopyActiveWorldBytes(IdentityAwareGenerationCandidate candidate)
    {
        // Any schema other than 1 goes through DecodeActiveWorld, so an unsupported version throws
        // there instead of being re-encoded.
        if (candidate.Manifest.SchemaVersion != 1)
            return WorldSaveCodec.Encode(DecodeActiveWorld(candidate));
        return candidate.CopyBundle(IdentityAwareBundleKind.World);
    }

    /// <summary>
    /// Promotes the active dimension's fresh live image at the shared owner's current position and keeps
    /// every other snapshot unchanged.
    /// </summary>
    internal static WorldDimensionSaveImage CaptureActiveWorld(
        WorldDimensionSaveImage previous,
        WorldSaveImage world,
        AbilitySaveImage ability)
    {
        // An ordinary save must carry the same generation provenance as the stored active
        // snapshot. A world image without provenance is rejected too.
        WorldGenerationProvenance activeProvenance = GetActiveDimensionSnapshot(previous).GenerationProvenance;
        if (!world.HasGenerationProvenance || world.GenerationProvenance != activeProvenance)
            throw new InvalidOperationException("Ordinary save cannot switch dimension generation provenance.");

        // The owner is the first ability actor matching the archive's Actor, and its position must
        // be present to become the new active position.
        AbilityActorSaveState? owner = null;
        for (int index = 0; index < ability.Actors.Count; index++)
            if (ability.Actors[index].Actor == previous.Actor) { owner = ability.Actors[index]; break; }
        if (owner is null || !owner.OwnerPosition.HasValue)
            throw new InvalidOperationException("Dimension capture requires the shared owner's current pose.");

        // Only the position is refreshed; the yaw is carried over from the previous active point.
        var active = new WorldDimensionPoint(previous.ActivePoint.Dimension, owner.OwnerPosition.Value, previous.ActivePoint.Yaw);
        var snapshots = new WorldDimensionSnapshot[previous.Dimensions.Count];
        for (int index = 0; index < previous.Dimensions.Count; index++)
        {
            WorldDimensionSnapshot snapshot = previous.Dimensions[index];
            // Only the active dimension's snapshot is replaced. Every other snapshot is reused as
            // is, and the array keeps the previous count and order.
            snapshots[index] = snapshot.Dimension == active.Dimension
                ? new WorldDimensionSnapshot(active.Dimension, world)
                : snapshot;
        }
        // An ordinary save never changes the return point.
        return new WorldDimensionSaveImage(previous.WorldId, previous.Actor, active, previous.ReturnPoint, snapshots);
    }

    /// <summary>
    /// Builds the next v2 archive for travel: the source dimension's snapshot takes the live source image, and
    /// the active point moves to the given pose in a registered target dimension together with the return point.
    /// </summary>
    internal static WorldDimensionSaveImage CaptureTravel(
        WorldDimensionSaveImage previous,
        WorldSaveImage sourceWorld,
        ContentKey targetDimension,
        AbilityVector targetPosition,
        double targetYaw,
        WorldDimensionPoint? returnPoint)
    {
        if (previous is null) throw new ArgumentNullException(nameof(previous));
        if (sourceWorld is null) throw new ArgumentNullException(nameof(sourceWorld));
        if (!targetDimension.IsValid) throw new ArgumentException("Target dimension key required.", nameof(targetDimension));
        // Travel within the active dimension is rejected; it is not a valid travel target.
        if (previous.ActivePoint.Dimension == targetDimension)
            throw new InvalidOperationException("Travel target dimension must differ from the active dimension.");
        // The position and yaw must both be finite. NaN or infinite values would be stored as the
        // new active point.
        if (!targetPosition.IsFinite || double.IsNaN(targetYaw) || double.IsInfinity(targetYaw))
            throw new ArgumentException("Target dimension pose must be finite.");
        WorldGenerationProvenance sourceProvenance =
            GetActiveDimensionSnapshot(previous).GenerationProvenance;
        if (!sourceWorld.HasGenerationProvenance || sourceWorld.GenerationProvenance != sourceProvenance)
            throw new InvalidOperationException("Travel cannot switch dimension generation provenance.");

        // Reused targets retain their old registered snapshot.
        bool targetKnown = false;
        // Travel never adds a dimension, so the target must already have a snapshot in the
        // archive.
        for (int index = 0; index < previous.Dimensions.Count; index++)
        {
            if (previous.Dimensions[index].Dimension == targetDimension) { targetKnown = true; break; }
        }
        if (!targetKnown) throw new InvalidOperationException(
            $"Destination dimension '{targetDimension}' is not registered in the archive.");

        var active = new WorldDimensionPoint(targetDimension, targetPosition, targetYaw);
        var snapshots = new WorldDimensionSnapshot[previous.Dimensions.Count];
        for (int index = 0; index < previous.Dimensions.Count; index++)
        {
            WorldDimensionSnapshot snapshot = previous.Dimensions[index];
            // The live image goes to the dimension being left. The target's stored snapshot
            // becomes the active world on the next decode.
            snapshots[index] = snapshot.Dimension == previous.ActivePoint.Dimension
                ? new WorldDimensionSnapshot(snapshot.Dimension, sourceWorld)
                : snapshot;
        }
        // The given return point replaces the previous one outright, and null clears it.
        return new WorldDimensionSaveImage(previous.WorldId, previous.Actor, active, returnPoint, snapshots);
    }
}
