// Part of the FishNet stand-in: the first byte of every packet, saying what follows.
namespace FishNet.Transporting
{
    internal enum PacketId : byte
    {
        /// <summary>A broadcast: its type key (UInt32, little-endian), then its fields.</summary>
        Broadcast = 1,
        /// <summary>Server to client: the connection is authenticated; its client id follows (Int32).</summary>
        Authenticated = 2,
        /// <summary>Server to client: a network object spawned (its object id, prefab id, owner, place and SyncVar values).</summary>
        Spawn = 3,
        /// <summary>Server to client: a network object despawned; its object id follows.</summary>
        Despawn = 4,
        /// <summary>A remote procedure call on a spawned object: its object id, the method's key, the arguments.</summary>
        Rpc = 5
    }
}
