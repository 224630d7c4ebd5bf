/*
 * Drives server-authoritative player movement over FishNet. The owning client calls RequestMove,
 * which sends a server RPC. The server looks up optional ability speed modifiers and has
 * ServerMovementAuthority validate and commit the step. It then either broadcasts the committed
 * position to all observers or sends a correction to the owner only. Ability displacements enter
 * through TryApplyServerAbilityPosition, which first relocates the actor in the authority so later
 * move requests are measured from the new point, and each committed position is also pushed to the
 * optional IxdeZaAbilityReplication component.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Presents a server-owned stateless player without granting the owning client additional authority.
    ///
    /// Clients submit bounded movement requests, the server validates and commits them, and all
    /// observers converge on the same authoritative transform. This behavior intentionally replicates
    /// no health, progression, inventory or encounter state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaAuthoritativePlayer : NetworkBehaviour
    {
        /// <summary>
        /// These three settings are read once in OnStartServer to build the authority, so later
        /// edits have no effect on a running server.
        /// </summary>
        [SerializeField, Min(0.01f)] private float maximumUnitsPerSecond = 8f;
        [SerializeField, Min(1u)] private uint ticksPerSecond = 20u;
        [SerializeField, Min(0f)] private float positionTolerance = 0.05f;

        /// <summary>
        /// Replicated actor id; 0 means unassigned, which is why every id this class produces is
        /// nonzero.
        /// </summary>
        private readonly SyncVar<ulong> _actorId = new SyncVar<ulong>();
        /// <summary>
        /// Null until OnStartServer; ConfigureServerActor relies on that to refuse late
        /// configuration, and TryApplyServerAbilityPosition relies on it to refuse calls before
        /// start.
        /// </summary>
        private ServerMovementAuthority _authority;

        public event Action<Vector3, uint, uint> AuthoritativePositionApplied;
        public event Action<Vector3, uint> AbilityPositionApplied;
        public event Action<MovementRejectionCode, Vector3, uint> MovementRejected;

        public ulong ActorId => _actorId.Value;

        public void ConfigureServerActor(ulong actorId)
        {
            if (actorId == 0)
                throw new ArgumentOutOfRangeException(nameof(actorId));
            if (_authority != null)
                throw new InvalidOperationException("The player actor must be configured before server start.");

            _actorId.Value = actorId;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _authority = new ServerMovementAuthority(maximumUnitsPerSecond, ticksPerSecond, positionTolerance);
            // A configured id wins; otherwise one is resolved here and stored, so clients receive
            // it through the SyncVar.
            var actorId = ActorId != 0 ? ActorId : ResolveActorId();
            if (ActorId == 0)
                _actorId.Value = actorId;
            // The actor is registered at its spawn transform and the current server tick, which
            // form the baseline the first move request is validated against.
            _authority.RegisterActor(actorId, ToWorldPosition(transform.position), NetworkManager.TimeManager.Tick);
            SynchronizeAbilityPosition(actorId, transform.position);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The owner hides its own renderers, including those on inactive children, while every
            // other client shows them.
            SetPresentationVisible(!IsOwner);
        }

        public void RequestMove(Vector3 requestedPosition, uint sequence, uint clientTick)
        {
            // Throws instead of silently dropping the request, so a call from a non-owner surfaces
            // as a programming error.
            if (!IsOwner)
                throw new InvalidOperationException("Only the owning client may request movement for this object.");

            SubmitMoveServerRpc(requestedPosition.x, requestedPosition.y, requestedPosition.z, sequence,
                clientTick);
        }

        /// <summary>
        /// Applies a server-accepted ability displacement and replicates it to all observers.
        /// </summary>
        public bool TryApplyServerAbilityPosition(Vector3 position, uint serverTick)
        {
            if (_authority == null || NetworkManager == null || !NetworkManager.IsServerStarted ||
                ActorId == 0 || !IsFinite(position))
            {
                return false;
            }

            // Keep the endpoint's movement cursor aligned before replicating the ability endpoint.
            if (!_authority.TryRelocateActor(ActorId, ToWorldPosition(position), serverTick))
                return false;

            transform.position = position;
            SynchronizeAbilityPosition(ActorId, position);
            // Unlike the movement broadcast, this RPC has no BufferLast, so it is not replayed to
            // observers that join later.
            ApplyAbilityPositionObserversRpc(position.x, position.y, position.z, serverTick);
            return true;
        }

        [ServerRpc]
        private void SubmitMoveServerRpc(float x, float y, float z, uint sequence, uint clientTick)
        {
            var actorId = ActorId;
            // 1000 permille is the unmodified factor; a modifier of 500 would pass half of it to
            // the authority.
            ushort movementSpeedPermille = 1000;
            var replication = NetworkManager == null
                ? null
                : NetworkManager.GetComponent<IxdeZaAbilityReplication>();
            if (replication != null &&
                replication.TryGetServerActorModifiers(actorId, out var modifiers))
            {
                // Ability modifiers scale the movement cap applied by the server authority.
                movementSpeedPermille = modifiers.MovementSpeedPermille;
            }
            var requested = new WorldPosition3D(x, y, z);
            // The commit is stamped with the server's tick, while clientTick travels only inside
            // the command.
            var decision = _authority.ValidateAndCommit(
                new MovementCommand(actorId, sequence, clientTick, requested),
                NetworkManager.TimeManager.Tick,
                movementSpeedPermille);

            // When the move is rejected, this is the position the authority kept, and it is sent
            // back as the correction.
            var replayed = ToVector3(decision.Position);
            if (!decision.Accepted)
            {
                // Only the owner is corrected; observers keep the last accepted position.
                RejectMoveTargetRpc(Owner, (int)decision.Rejection, replayed.x, replayed.y, replayed.z,
                    decision.Sequence);
                return;
            }

            // The server transform, ability replication and observers all receive the same float
            // position converted from the authority's value.
            transform.position = replayed;
            SynchronizeAbilityPosition(actorId, replayed);
            ApplyAuthoritativePositionObserversRpc(replayed.x, replayed.y, replayed.z, decision.Sequence,
                decision.ServerTick);
        }

        /// <summary>
        /// BufferLast makes FishNet resend the latest accepted position to clients that start
        /// observing later.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ApplyAuthoritativePositionObserversRpc(float x, float y, float z, uint sequence,
            uint serverTick)
        {
            var position = new Vector3(x, y, z);
            transform.position = position;
            AuthoritativePositionApplied?.Invoke(position, sequence, serverTick);
        }

        [ObserversRpc]
        private void ApplyAbilityPositionObserversRpc(float x, float y, float z, uint serverTick)
        {
            var position = new Vector3(x, y, z);
            transform.position = position;
            AbilityPositionApplied?.Invoke(position, serverTick);
        }

        [TargetRpc]
        private void RejectMoveTargetRpc(NetworkConnection target, int rejection, float x, float y, float z,
            uint sequence)
        {
            var correction = new Vector3(x, y, z);
            // The client snaps to the server's position before listeners receive the rejection
            // code and sequence.
            transform.position = correction;
            MovementRejected?.Invoke((MovementRejectionCode)rejection, correction, sequence);
        }

        private ulong ResolveActorId()
        {
            if (NetworkManager != null)
            {
                var authenticator = NetworkManager.GetComponent<IxdeZaFishNetAuthenticator>();
                if (authenticator != null && authenticator.TryGetActor(Owner, out var actorId))
                    return actorId;
            }

            // Without an authenticated actor, fall back to the owner connection id, or to the
            // object id when the object has no owner.
            var ownerId = OwnerId;
            // Adding 1 keeps the id nonzero, so owner connection 0 gives actor 1 and an unowned
            // object with ObjectId 4 gives 5; because the cast is checked, a negative ObjectId
            // throws OverflowException instead of wrapping.
            return ownerId < 0 ? checked((ulong)ObjectId + 1UL) : checked((ulong)ownerId + 1UL);
        }

        private void SynchronizeAbilityPosition(ulong actorId, Vector3 position)
        {
            var abilityReplication = NetworkManager == null
                ? null
                : NetworkManager.GetComponent<IxdeZaAbilityReplication>();
            // Ability replication is optional; without that component this is a no-op.
            abilityReplication?.TrySynchronizeServerActorPosition(actorId, position);
        }

        private void SetPresentationVisible(bool visible)
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = visible;
        }

        private static WorldPosition3D ToWorldPosition(Vector3 position) =>
            new WorldPosition3D(position.x, position.y, position.z);

        /// <summary>
        /// Each component is narrowed to float, so very large coordinates can lose precision.
        /// </summary>
        private static Vector3 ToVector3(WorldPosition3D position) =>
            new Vector3((float)position.X, (float)position.Y, (float)position.Z);

        /// <summary>
        /// Rejects NaN and infinity on each axis before a position reaches the authority.
        /// </summary>
        private static bool IsFinite(Vector3 position) =>
            !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
            !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
            !float.IsNaN(position.z) && !float.IsInfinity(position.z);
    }
}
