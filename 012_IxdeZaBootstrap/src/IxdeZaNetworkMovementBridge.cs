/*
 * Each Pump call, once bound to the locally owned spawned player, sends the VoxelPlay controller's
 * position to it as a move request tagged with a rising sequence number and the current network
 * tick. Binding is lazy: Pump searches the scene for an owned player and subscribes to its
 * rejection and ability-position events. Those events snap the controller to the server's position
 * and reset the last-submitted state, so later requests are measured from that position.
 * Initialize must run first, or Pump returns without doing anything.
 */
using System;
using FishNet.Managing;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.FishNet;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Converts VoxelPlay's locally controlled body into ordered overhead-TPS movement requests.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaNetworkMovementBridge : MonoBehaviour
    {
        /// <summary>
        /// Moves shorter than this distance since the last submission are not sent; the check
        /// compares squares, so the default 0.01 skips any move under 0.01 units.
        /// </summary>
        [SerializeField, Min(0.0001f)] private float minimumSubmissionDistance = 0.01f;

        private NetworkManager _networkManager;
        private VoxelPlayFirstPersonController _controller;
        private IxdeZaAuthoritativePlayer _ownedPlayer;
        /// <summary>
        /// Starts at 1 so that 0 can stand for nothing sent; once the counter wraps past
        /// uint.MaxValue to 0, Pump throws instead of reusing sequences.
        /// </summary>
        private uint _nextSequence = 1;
        private uint _lastSubmittedTick;
        private Vector3 _lastSubmittedPosition;
        /// <summary>
        /// While false, the next Pump sends without the distance check; binding, unbinding and a
        /// rejection all clear it.
        /// </summary>
        private bool _hasSubmitted;

        public bool IsBound =>
            _ownedPlayer != null && _ownedPlayer.IsSpawned && _ownedPlayer.IsOwner;
        public uint LastSubmittedSequence { get; private set; }

        /// <summary>
        /// Raised after the controller has already been moved to the authoritative position.
        /// </summary>
        public event Action<MovementRejectionCode, Vector3, uint> MovementRejected;

        public void Initialize(
            NetworkManager networkManager,
            VoxelPlayFirstPersonController controller)
        {
            _networkManager = networkManager != null ? networkManager : throw new ArgumentNullException(nameof(networkManager));
            _controller = controller != null ? controller : throw new ArgumentNullException(nameof(controller));
        }

        public void Pump()
        {
            if (_networkManager == null || _controller == null || !_networkManager.IsClientStarted)
            {
                return;
            }

            // A predicted spawn needs both transport and connection payloads before Object.IsOwner is valid.
            if (!TryBindOwnedPlayer())
            {
                return;
            }

            uint currentTick = _networkManager.TimeManager.Tick;
            // Allows at most one request per network tick; the sequence test lets the very first
            // send through even when the tick equals the default 0.
            if (LastSubmittedSequence != 0 && currentTick == _lastSubmittedTick)
            {
                return;
            }

            Vector3 currentPosition = _controller.transform.position;
            if (_hasSubmitted)
            {
                float minimumSqr = minimumSubmissionDistance * minimumSubmissionDistance;
                if ((currentPosition - _lastSubmittedPosition).sqrMagnitude < minimumSqr)
                {
                    return;
                }
            }

            // The post-increment below wraps to 0 after the last usable value, which this check
            // catches on the following call.
            if (_nextSequence == 0)
            {
                throw new OverflowException("Movement sequence space is exhausted.");
            }
            uint sequence = _nextSequence++;
            _ownedPlayer.RequestMove(currentPosition, sequence, currentTick);
            _lastSubmittedTick = currentTick;
            _lastSubmittedPosition = currentPosition;
            _hasSubmitted = true;
            LastSubmittedSequence = sequence;
        }

        private bool TryBindOwnedPlayer()
        {
            if (IsBound)
            {
                return true;
            }
            // Drops the event subscriptions of a player that despawned or lost ownership before
            // searching, so handlers are never attached to two players.
            Unbind();

            // Local association binds only the player owned by the local client.
            IxdeZaAuthoritativePlayer[] candidates = FindObjectsByType<IxdeZaAuthoritativePlayer>(
                FindObjectsInactive.Include);
            for (int i = 0; i < candidates.Length; i++)
            {
                IxdeZaAuthoritativePlayer candidate = candidates[i];
                if (candidate != null && candidate.IsSpawned && candidate.IsOwner)
                {
                    _ownedPlayer = candidate;
                    _ownedPlayer.MovementRejected += HandleMovementRejected;
                    _ownedPlayer.AbilityPositionApplied += HandleAbilityPositionApplied;
                    // A new binding forces the first request out regardless of distance.
                    _hasSubmitted = false;
                    return true;
                }
            }
            return false;
        }

        private void HandleMovementRejected(
            MovementRejectionCode rejection,
            Vector3 authoritative,
            uint sequence)
        {
            // The server has authority and remains the single replicated source.
            if (_controller != null)
            {
                _controller.MoveTo(authoritative);
            }
            _lastSubmittedPosition = authoritative;
            // Clearing the flag makes the next Pump resend from the corrected position even if the
            // body has not moved, subject to the per-tick limit.
            _hasSubmitted = false;
            MovementRejected?.Invoke(rejection, authoritative, sequence);
        }

        private void HandleAbilityPositionApplied(Vector3 authoritative, uint serverTick)
        {
            if (_controller != null)
            {
                _controller.MoveTo(authoritative);
            }
            _lastSubmittedPosition = authoritative;
            // With the flag set and the server tick stored, nothing is sent until the tick changes
            // and the body moves the minimum distance away from the applied position.
            _lastSubmittedTick = serverTick;
            _hasSubmitted = true;
        }

        private void OnDestroy() => Unbind();

        private void Unbind()
        {
            if (_ownedPlayer != null)
            {
                _ownedPlayer.MovementRejected -= HandleMovementRejected;
                _ownedPlayer.AbilityPositionApplied -= HandleAbilityPositionApplied;
            }
            _ownedPlayer = null;
            _hasSubmitted = false;
        }
    }
}
