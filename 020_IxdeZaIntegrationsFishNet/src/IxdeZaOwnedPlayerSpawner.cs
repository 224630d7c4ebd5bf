/*
 * Spawns one client-owned player object for each authenticated connection and removes it when that
 * session ends. InitializeServer first checks the authenticator, that the prefab is spawnable and
 * that the spawn position is finite. It then subscribes to the authenticator's session-accepted
 * and session-ended events. HandleSessionAccepted and HandleSessionEnded keep
 * _playersByConnection, keyed by FishNet ClientId, in step with what is spawned, and _subscribed
 * stops the handlers from being attached twice. Nothing spawns until InitializeServer has run and
 * the NetworkManager reports the server as started.
 */
using System;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;

namespace IxdeZa.Integrations.FishNet
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaOwnedPlayerSpawner : MonoBehaviour
    {
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private NetworkObject _playerPrefab;
        private Vector3 _spawnPosition;
        private bool _subscribed;
        /// <summary>
        /// Maps a FishNet ClientId to that connection's spawned player; an entry is added only
        /// after FishNet confirms the spawn.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, NetworkObject> _playersByConnection = new();

        public int SpawnedPlayerCount => _playersByConnection.Count;

        public void InitializeServer(IxdeZaFishNetAuthenticator authenticator, NetworkObject playerPrefab, Vector3 spawnPosition)
        {
            // Detaches any earlier subscription first, so re-initializing with another
            // authenticator leaves the handlers attached only to the new one. If a later check
            // throws, the component stays unsubscribed, although _authenticator already holds the
            // new value.
            Unsubscribe();
            _networkManager = GetComponent<NetworkManager>();
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            if (playerPrefab == null)
            {
                throw new ArgumentNullException(nameof(playerPrefab));
            }

            _playerPrefab = playerPrefab;
            if (!_playerPrefab.GetIsSpawnable())
            {
                throw new ArgumentException(
                    "The owned player prefab must be spawnable.",
                    nameof(playerPrefab));
            }

            // Rejects NaN or infinity in any axis.
            if (!IsFinite(spawnPosition))
            {
                throw new ArgumentException("Spawn position must be finite.", nameof(spawnPosition));
            }

            _spawnPosition = spawnPosition;
            // Subscribing is the last step, so the handlers can only run after every argument has
            // passed validation.
            Subscribe();
        }

        private void Awake()
        {
            _networkManager = GetComponent<NetworkManager>();
        }

        private void OnDestroy()
        {
            Unsubscribe();
            _playersByConnection.Clear();
        }

        private void Subscribe()
        {
            if (_subscribed || _authenticator == null)
            {
                return;
            }

            _authenticator.OnServerSessionAccepted += HandleSessionAccepted;
            _authenticator.OnServerSessionEnded += HandleSessionEnded;
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (_subscribed && _authenticator != null)
            {
                _authenticator.OnServerSessionAccepted -= HandleSessionAccepted;
                _authenticator.OnServerSessionEnded -= HandleSessionEnded;
            }

            // Cleared even when no authenticator is set, so a later Subscribe call is not skipped.
            _subscribed = false;
        }

        private void HandleSessionAccepted(NetworkConnection connection, ulong actorId)
        {
            // Sessions are ignored while the server is not running, and so is actor id 0.
            if (_networkManager == null || !_networkManager.IsServerStarted ||
                connection == null || actorId == 0UL)
            {
                return;
            }

            // A second acceptance for the same ClientId despawns and forgets the previous player
            // first. This keeps one player per connection and lets the Add at the end succeed.
            if (_playersByConnection.TryGetValue(connection.ClientId, out NetworkObject existing))
            {
                if (existing != null && existing.IsSpawned)
                {
                    _networkManager.ServerManager.Despawn(existing);
                }

                _playersByConnection.Remove(connection.ClientId);
            }

            NetworkObject instance = Instantiate(
                _playerPrefab,
                _spawnPosition,
                Quaternion.identity);
            instance.name = $"IxdeZa Network Player {actorId}";
            IxdeZaAuthoritativePlayer authoritativePlayer =
                instance.GetComponent<IxdeZaAuthoritativePlayer>();
            if (authoritativePlayer == null)
            {
                Destroy(instance.gameObject);
                throw new InvalidOperationException(
                    "The owned player prefab has no authoritative movement component.");
            }

            // The actor id is set before Spawn, so the object already carries it when FishNet
            // starts networking it.
            authoritativePlayer.ConfigureServerActor(actorId);
            // Passing the connection makes that client the owner of the spawned object.
            _networkManager.ServerManager.Spawn(instance, connection);
            // If the spawn fails, the local instance is destroyed before throwing, so no untracked
            // copy stays in the scene.
            if (!instance.IsSpawned)
            {
                Destroy(instance.gameObject);
                throw new InvalidOperationException("FishNet did not spawn the owned player object.");
            }

            _playersByConnection.Add(connection.ClientId, instance);
        }

        private void HandleSessionEnded(NetworkConnection connection, ulong actorId)
        {
            if (connection == null ||
                !_playersByConnection.TryGetValue(connection.ClientId, out NetworkObject instance))
            {
                return;
            }

            // The entry is removed even when the server has stopped; despawn is tried only while
            // the server runs and the object is still spawned.
            _playersByConnection.Remove(connection.ClientId);
            if (_networkManager != null && _networkManager.IsServerStarted &&
                instance != null && instance.IsSpawned)
            {
                _networkManager.ServerManager.Despawn(instance);
            }
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }
    }
}
