using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// Declarative landing destination: a key and a finite pose, position and yaw.
/// </summary>
public sealed class WorldTravelAnchor
{
    public WorldTravelAnchor(ContentKey key, WorldPosition3D position, double yaw)
    {
        if (!key.IsValid)
            throw new ArgumentException("Travel anchor key must be valid.", nameof(key));
        // NaN and both infinities are refused for yaw. Any finite angle is accepted, with no range
        // imposed.
        if (!position.IsFinite || double.IsNaN(yaw) || double.IsInfinity(yaw))
            throw new ArgumentException("Travel anchor pose must be finite.");

        Key = key;
        Position = position;
        Yaw = yaw;
    }

    public ContentKey Key { get; }
    public WorldPosition3D Position { get; }
    public double Yaw { get; }
}
