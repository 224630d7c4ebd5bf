/*
 * Declares faction front messages. A snapshot sends every front as an array, a delta sends a
 * single front, and each carries one ServerTick.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaFactionFrontDeltaBroadcast : IBroadcast
{
    public IxdeZaFactionFrontWire Front;
    public uint ServerTick;
}

public struct IxdeZaFactionFrontSnapshotBroadcast : IBroadcast
{
    public IxdeZaFactionFrontWire[] Fronts;
    public uint ServerTick;
}

public struct IxdeZaFactionFrontWire
{
    public string FrontKey;
    public string SettlementKey;
    public string FactionKey;
    public byte State;
    public int Pressure;
    public int MaxPressure;
    /// <summary>
    /// These are ushort values, so they cannot be negative and top out at 65535.
    /// </summary>
    public ushort PatrolSpawnRatePermille;
    public ushort CommissionBonusPermille;
    public ushort RouteThreatPermille;
}
