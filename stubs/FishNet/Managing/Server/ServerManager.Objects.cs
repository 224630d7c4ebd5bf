// Stand-in for FishNet.Managing.Server.ServerManager: the spawned network objects and their RPCs.
// Each authenticated client is sent every object spawned (as it is authenticated, then as objects
// spawn and despawn), by its prefab id, owner, place and SyncVar values; server RPCs arrive from
// clients and observers and target RPCs go out to them (Object/RpcRouter.cs).
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed partial class ServerManager
    {
        private readonly Writer _objectWriter = new Writer();

        /// <summary>The objects this server has spawned, by object id.</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        /// <summary>Sends a spawned object to one client, or to every authenticated client when connection is null.</summary>
        private void SendSpawn(NetworkObject networkObject, NetworkConnection connection)
        {
            if (networkObject.PrefabId < 0) return;
            Writer w = _objectWriter;
            w.Reset();
            w.WriteUInt8Unpacked((byte)PacketId.Spawn);
            w.WriteInt32(networkObject.ObjectId);
            w.WriteInt32(networkObject.PrefabId);
            w.WriteInt32(networkObject.OwnerId);
            Transform t = networkObject.transform;
            w.WriteSingle(t.position.x);
            w.WriteSingle(t.position.y);
            w.WriteSingle(t.position.z);
            w.WriteSingle(t.rotation.x);
            w.WriteSingle(t.rotation.y);
            w.WriteSingle(t.rotation.z);
            w.WriteSingle(t.rotation.w);
            SyncVarValues.Write(w, networkObject);
            SendToAuthenticated(connection, w.GetArraySegment());
        }

        private void SendDespawn(NetworkObject networkObject)
        {
            _objectWriter.Reset();
            _objectWriter.WriteUInt8Unpacked((byte)PacketId.Despawn);
            _objectWriter.WriteInt32(networkObject.ObjectId);
            SendToAuthenticated(null, _objectWriter.GetArraySegment());
        }

        private void SendSpawnedObjects(NetworkConnection connection)
        {
            foreach (NetworkObject networkObject in Spawned.Values)
            {
                if (networkObject != null) SendSpawn(networkObject, connection);
            }
        }

        /// <summary>Sends an RPC to one client, or to every authenticated client when target is null.</summary>
        internal void SendRpc(NetworkConnection target, int objectId, uint key, byte[] arguments)
        {
            if (!Started) return;
            _objectWriter.Reset();
            _objectWriter.WriteUInt8Unpacked((byte)PacketId.Rpc);
            _objectWriter.WriteInt32(objectId);
            _objectWriter.WriteUInt32(key);
            foreach (byte b in arguments) _objectWriter.WriteUInt8Unpacked(b);
            if (target != null && (!Clients.TryGetValue(target.ClientId, out NetworkConnection connection) || !connection.IsAuthenticated)) return;
            SendToAuthenticated(target, _objectWriter.GetArraySegment());
        }

        /// <summary>A server RPC from a client, run if the client owns the object.</summary>
        private void OnRpc(NetworkConnection connection, ArraySegment<byte> packet)
        {
            if (!connection.IsAuthenticated) return;
            var reader = new Reader(packet.Slice(1));
            int objectId = reader.ReadInt32();
            uint key = reader.ReadUInt32();
            if (!Spawned.TryGetValue(objectId, out NetworkObject networkObject)) return;
            try
            {
                RpcRouter.Deliver(networkObject, key, reader, true, connection);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Client {connection.ClientId} sent an RPC that failed: {exception.Message}");
            }
        }

        private void SendToAuthenticated(NetworkConnection only, ArraySegment<byte> packet)
        {
            Transport transport = NetworkManager.TransportManager.Transport;
            if (only != null)
            {
                transport.SendToClient(only.ClientId, Channel.Reliable, packet);
                return;
            }
            foreach (NetworkConnection connection in Clients.Values)
            {
                if (connection.IsActive && connection.IsAuthenticated) transport.SendToClient(connection.ClientId, Channel.Reliable, packet);
            }
        }
    }
}
