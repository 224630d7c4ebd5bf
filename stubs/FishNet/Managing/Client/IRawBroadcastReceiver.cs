// Part of the FishNet stand-in (the raw-broadcast members the project calls on ClientManager):
// takes the bytes of a broadcast as they arrived, copied into its registration's buffer.
using System;
using FishNet.Connection;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    public partial interface IRawBroadcastReceiver
    {
        RawReceiveResult Receive(RawBroadcastRegistration registration, ClientManager manager, NetworkConnection connection, Channel channel, ArraySegment<byte> payload);
    }
}
