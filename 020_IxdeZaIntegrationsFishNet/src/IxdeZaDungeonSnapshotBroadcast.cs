/*
 * Delta and snapshot carry identical fields. FishNet routes them to separate handlers because it
 * registers handlers per type.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaDungeonDeltaBroadcast : IBroadcast
{
    public IxdeZaDungeonInstanceWire Instance;
    public uint ServerTick;
}

public struct IxdeZaDungeonSnapshotBroadcast : IBroadcast
{
    public IxdeZaDungeonInstanceWire Instance;
    public uint ServerTick;
}
