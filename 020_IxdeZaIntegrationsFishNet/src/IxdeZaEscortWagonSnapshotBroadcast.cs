/*
 * Declares escort wagon snapshot and delta messages that share one wire struct holding mission
 * state, health, waypoint progress, position and timers. The two types differ only in name, so
 * FishNet delivers them to different handlers.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaEscortWagonDeltaBroadcast : IBroadcast
{
    public IxdeZaEscortWagonWire Wagon;
    public uint ServerTick;
}

public struct IxdeZaEscortWagonSnapshotBroadcast : IBroadcast
{
    public IxdeZaEscortWagonWire Wagon;
    public uint ServerTick;
}

public struct IxdeZaEscortWagonWire
{
    public string MissionKey;
    public byte State;
    public float ProgressRatio;
    public int CurrentHealth;
    public int MaxHealth;
    public int CurrentWaypointIndex;
    public int TotalWaypoints;
    public float PositionX;
    public float PositionY;
    public float PositionZ;
    public float RecoveryTimeRemaining;
    public float LeashTimer;
    public ulong AssignedPlayerId;
}
