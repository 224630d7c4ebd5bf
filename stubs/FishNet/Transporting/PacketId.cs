// Part of the FishNet stand-in: the first byte of every packet, saying what follows.
namespace FishNet.Transporting
{
    internal enum PacketId : byte
    {
        /// <summary>A broadcast: its type key (UInt32, little-endian), then its fields.</summary>
        Broadcast = 1,
        /// <summary>Server to client: the connection is authenticated; its client id follows (Int32).</summary>
        Authenticated = 2
    }
}
