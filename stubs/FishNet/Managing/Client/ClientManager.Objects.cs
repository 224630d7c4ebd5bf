// Stand-in for FishNet.Managing.Client.ClientManager: the network objects the server has spawned.
// A spawn makes the object from the same spawnable prefab, where the server has it, with its SyncVar
// values and owner (this client's own connection when it owns it), and starts it as client; a
// despawn, or the end of the connection, destroys it. Server RPCs go out to the server and observers
// and target RPCs arrive from it (Object/RpcRouter.cs). A host's client leaves these to its server.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed partial class ClientManager
    {
        private readonly Writer _rpcWriter = new Writer();

        /// <summary>The objects the server has spawned on this client, by object id.</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        internal void SendRpc(int objectId, uint key, byte[] arguments)
        {
            if (!Started) return;
            _rpcWriter.Reset();
            _rpcWriter.WriteUInt8Unpacked((byte)PacketId.Rpc);
            _rpcWriter.WriteInt32(objectId);
            _rpcWriter.WriteUInt32(key);
            foreach (byte b in arguments) _rpcWriter.WriteUInt8Unpacked(b);
            NetworkManager.TransportManager.Transport.SendToServer(Channel.Reliable, _rpcWriter.GetArraySegment());
        }

        /// <summary>Handles a spawn, despawn or RPC packet; false for any other packet.</summary>
        private bool TryHandleObjectPacket(ArraySegment<byte> packet)
        {
            var id = (PacketId)packet[0];
            if (id != PacketId.Spawn && id != PacketId.Despawn && id != PacketId.Rpc) return false;
            if (NetworkManager.IsServerStarted) return true;
            var reader = new Reader(packet.Slice(1));
            int objectId = reader.ReadInt32();
            if (id == PacketId.Spawn) OnSpawn(objectId, reader);
            else if (id == PacketId.Despawn) Despawn(objectId);
            else if (Spawned.TryGetValue(objectId, out NetworkObject networkObject))
            {
                uint key = reader.ReadUInt32();
                RpcRouter.Deliver(networkObject, key, reader, false, Connection);
            }
            return true;
        }

        private void OnSpawn(int objectId, Reader reader)
        {
            int prefabId = reader.ReadInt32();
            int ownerId = reader.ReadInt32();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            PrefabObjects prefabs = NetworkManager.SpawnablePrefabs;
            NetworkObject prefab = prefabs != null ? prefabs.GetObject(false, prefabId) : null;
            if (prefab == null)
            {
                Debug.LogWarning($"The server spawned object {objectId} from prefab {prefabId}, which this client does not have.");
                return;
            }
            Despawn(objectId);
            NetworkObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            SyncVarValues.Read(reader, instance);
            NetworkConnection owner = ownerId < 0 ? NetworkConnection.Empty
                : Connection != null && Connection.ClientId == ownerId ? Connection
                : new NetworkConnection(NetworkManager, ownerId, false) { IsActive = true, IsAuthenticated = true };
            instance.SetSpawned(NetworkManager, objectId, owner);
            Spawned[objectId] = instance;
            foreach (NetworkBehaviour behaviour in instance.GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnStartClient();
        }

        private void Despawn(int objectId)
        {
            if (!Spawned.TryGetValue(objectId, out NetworkObject networkObject)) return;
            Spawned.Remove(objectId);
            if (networkObject == null) return;
            networkObject.SetDespawned();
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        private void DespawnAll()
        {
            foreach (int objectId in new List<int>(Spawned.Keys)) Despawn(objectId);
        }
    }
}
