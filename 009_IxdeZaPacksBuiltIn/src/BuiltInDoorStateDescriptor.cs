/*
 * Pairs the closed and open content keys of a door with the yaw, in degrees, of its open state.
 */
using System;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;
/// <summary>MW-BP-07 door closed/open pairing fact.</summary>
public readonly struct BuiltInDoorStateDescriptor
{
    public BuiltInDoorStateDescriptor(ContentKey closedKey, ContentKey openKey, float openYawDegrees)
    {
        if (!closedKey.IsValid) throw new ArgumentException("Closed door key must be valid.", nameof(closedKey));
        if (!openKey.IsValid) throw new ArgumentException("Open door key must be valid.", nameof(openKey));
        // Only exactly 90 or −90 is accepted. For example, 45 or 89.9 throws.
        if (float.IsNaN(openYawDegrees) || float.IsInfinity(openYawDegrees) || Math.Abs(openYawDegrees) != 90f)
            throw new ArgumentOutOfRangeException(nameof(openYawDegrees));
        ClosedKey = closedKey; OpenKey = openKey; OpenYawDegrees = openYawDegrees;
    }
    public ContentKey ClosedKey { get; }
    public ContentKey OpenKey { get; }
    public float OpenYawDegrees { get; }
}
