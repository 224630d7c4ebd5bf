/*
 * Declares a multi-market snapshot and a regional refresh command keyed by region. Also declares a
 * bundle that sends the escort wagon, fronts, boss and markets together under one ServerTick.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaMultiMarketSnapshotBroadcast : IBroadcast
{
    public IxdeZaMarketSnapshotBroadcast[] Markets;
    public uint ServerTick;
}

public struct IxdeZaRegionalRefreshCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public string RegionKey;
}

public struct IxdeZaRegionalSnapshotBundleBroadcast : IBroadcast
{
    public IxdeZaEscortWagonWire EscortWagon;
    public IxdeZaFactionFrontWire[] Fronts;
    public IxdeZaEliteBossWire Boss;
    public IxdeZaMarketSnapshotBroadcast[] Markets;
    public uint ServerTick;
}
