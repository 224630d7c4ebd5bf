/*
 * Defines the records that describe dimensions and the portals joining them. A dimension ties its
 * key to a world generation key, a display name and the pose a new arrival takes. A portal names a
 * source and a destination dimension by key, and gives a frame block, a standing position in the
 * source, an arrival pose and an approach radius. Each constructor checks every argument it
 * validates before assigning any property. Dimension keys are checked only for validity here, not
 * for whether matching definitions exist.
 */
namespace IxdeZa.Core.Content;

using System;
using IxdeZa.Core.Kernel;

/// <summary>
/// A world a player can move between: its name, the world generation content it is
/// built from, and where a new arrival stands in it.
/// </summary>
public sealed class WorldDimensionDefinition
{
    /// <summary>
    /// Throws ArgumentException at the first failing check, in the order key, generation key, name
    /// and pose.
    /// </summary>
    public WorldDimensionDefinition(
        ContentKey key,
        ContentKey worldGenerationKey,
        string displayName,
        WorldPosition3D defaultSpawnPosition,
        double defaultSpawnYaw)
    {
        if (!key.IsValid) throw new ArgumentException("Dimension key must be valid.", nameof(key));
        if (!worldGenerationKey.IsValid) throw new ArgumentException("World generation key must be valid.", nameof(worldGenerationKey));
        // Names made only of whitespace are refused, as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Display name required.", nameof(displayName));
        // The yaw needs separate NaN and infinity tests; the position's finiteness is left to its
        // own IsFinite.
        if (!defaultSpawnPosition.IsFinite || double.IsNaN(defaultSpawnYaw) || double.IsInfinity(defaultSpawnYaw))
            throw new ArgumentException("Dimension default spawn pose must be finite.");
        Key = key;
        WorldGenerationKey = worldGenerationKey;
        DisplayName = displayName;
        DefaultSpawnPosition = defaultSpawnPosition;
        DefaultSpawnYaw = defaultSpawnYaw;
    }

    public ContentKey Key { get; }
    public ContentKey WorldGenerationKey { get; }
    public string DisplayName { get; }
    public WorldPosition3D DefaultSpawnPosition { get; }
    public double DefaultSpawnYaw { get; }
}

/// <summary>
/// A portal from <see cref="SourceDimension"/> to <see cref="DestinationDimension"/>:
/// its frame block, where it stands, how near it must be approached, and where and how
/// the arrival is placed.
/// </summary>
public sealed class WorldPortalDefinition
{
    public WorldPortalDefinition(
        ContentKey key,
        ContentKey sourceDimension,
        ContentKey destinationDimension,
        ContentKey frameBlockKey,
        bool isBidirectional,
        WorldPosition3D sourcePosition,
        WorldPosition3D targetSpawnPosition,
        double targetSpawnYaw,
        double activationRadius = 4.0)
    {
        if (!key.IsValid) throw new ArgumentException("Portal key must be valid.", nameof(key));
        if (!sourceDimension.IsValid) throw new ArgumentException("Source dimension key must be valid.", nameof(sourceDimension));
        if (!destinationDimension.IsValid) throw new ArgumentException("Destination dimension key must be valid.", nameof(destinationDimension));
        // A portal must change dimension, so one that leads back into its source is refused.
        if (sourceDimension == destinationDimension) throw new ArgumentException("Portal source and destination dimensions must differ.");
        if (!sourcePosition.IsFinite || !targetSpawnPosition.IsFinite) throw new ArgumentException("Portal positions must be finite.");
        if (double.IsNaN(targetSpawnYaw) || double.IsInfinity(targetSpawnYaw))
            throw new ArgumentException("Target yaw must be finite.");
        // NaN makes the <= 0.0 test false and positive infinity passes it, so each needs its own
        // check; zero or a negative radius fails the first test.
        if (activationRadius <= 0.0 || double.IsNaN(activationRadius) || double.IsInfinity(activationRadius))
            throw new ArgumentOutOfRangeException(nameof(activationRadius), "Activation radius must be positive.");
        Key = key;
        SourceDimension = sourceDimension;
        DestinationDimension = destinationDimension;
        // Unlike the other keys, the frame block key is stored without a check, so it may be the
        // default key.
        FrameBlockKey = frameBlockKey;
        IsBidirectional = isBidirectional;
        SourcePosition = sourcePosition;
        TargetSpawnPosition = targetSpawnPosition;
        TargetSpawnYaw = targetSpawnYaw;
        ActivationRadius = activationRadius;
    }

    public ContentKey Key { get; }
    public ContentKey SourceDimension { get; }
    public ContentKey DestinationDimension { get; }
    public ContentKey FrameBlockKey { get; }
    public bool IsBidirectional { get; }
    public WorldPosition3D SourcePosition { get; }
    public WorldPosition3D TargetSpawnPosition { get; }
    public double TargetSpawnYaw { get; }
    public double ActivationRadius { get; }
}
