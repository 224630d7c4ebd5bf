using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

/// <summary>
/// Members are unnumbered, so Accepted is 0 and reordering them changes the wire values. Malformed
/// is 1 here but 2 in the melee, hitscan and projectile enums.
/// </summary>
public enum IxdeZaAbilityTransportStatus : byte
{
    Accepted,
    Malformed,
    Unauthenticated,
    ServerUnavailable,
    // The name the result's acceptance check uses for a transport that got through.
    Completed = Accepted
}
