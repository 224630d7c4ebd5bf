/*
 * Declares the elite boss snapshot and its wire state: health, party claim and reservation,
 * respawn timing, and a spawn address given as chunk coordinates plus a local index.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaEliteBossSnapshotBroadcast : IBroadcast
{
    public IxdeZaEliteBossWire Boss;
    public uint ServerTick;
}

public struct IxdeZaEliteBossWire
{
    public string BossKey;
    public string CreatureKey;
    public string LandmarkKey;
    public byte State;
    public uint CurrentHealth;
    public uint MaxHealth;
    public ulong ClaimedPartyId;
    public uint ReservationExpiryTick;
    public uint RespawnAvailableTick;
    public uint RespawnSecondsRemaining;
    public int SpawnAddressChunkX;
    public int SpawnAddressChunkY;
    public int SpawnAddressChunkZ;
    public int SpawnAddressLocalIndex;
}
