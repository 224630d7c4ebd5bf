using System;
using System.Collections.Generic;
using IxdeZa.Core.Application;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Server-side dimension routing for voxel executes, deltas, and snapshot requests.
    ///
    /// Counter-authority: routes are resolved from server actor/scope registries only.
    /// Client-supplied wire members cannot escalate access. Poisoned or cross-dimension
    /// delta fanout is fail-closed.
    /// </summary>
    public sealed class IxdeZaDimensionVoxelServerRoute
    {
        private readonly ServerDimensionRouter _router;
        private readonly Func<global::FishNet.Connection.NetworkConnection, ulong?> _resolveActor;
        private readonly Func<EntityId, global::FishNet.Connection.NetworkConnection> _resolveConnection;
        private readonly ServerDimensionContextRegistry _registry;

        public IxdeZaDimensionVoxelServerRoute(
            ServerDimensionRouter router,
            Func<global::FishNet.Connection.NetworkConnection, ulong?> resolveActor,
            Func<EntityId, global::FishNet.Connection.NetworkConnection> resolveConnection,
            ServerDimensionContextRegistry registry = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _resolveActor = resolveActor ?? throw new ArgumentNullException(nameof(resolveActor));
            _resolveConnection = resolveConnection ?? throw new ArgumentNullException(nameof(resolveConnection));
            // The registry is optional; when it is null, TryHandleSnapshotRequest always returns
            // false.
            _registry = registry;
        }

        /// <summary>
        /// Executes the wire command only when the connection is authenticated and the
        /// wire scope matches the current server actor scope.
        /// </summary>
        public WorldCommandResult ExecuteCommand(
            global::FishNet.Connection.NetworkConnection connection,
            DimensionScopedVoxelCommandBroadcast wire,
            out DimensionRouteScope executingScope,
            out ulong executingRequestId)
        {
            if (connection == null)
            {
                executingScope = default;
                // The wire request id is echoed so the client can match the rejection. The scope
                // stays default, so the caller's IsValid checks decide the reply scope and skip
                // delta fanout.
                executingRequestId = wire.RequestId;
                return WorldCommandResult.Reject(wire.RequestId, WorldCommandStatus.AuthorityRejected, "Connection is null.");
            }

            ulong? actor = _resolveActor(connection);
            // An actor id of 0 is treated the same as no actor, so such a connection never reaches
            // the router.
            if (!actor.HasValue || actor.Value == 0UL)
            {
                executingScope = default;
                executingRequestId = wire.RequestId;
                return WorldCommandResult.Reject(
                    wire.RequestId,
                    WorldCommandStatus.AuthorityRejected,
                    "Unauthenticated connection cannot execute voxel edits.");
            }

            var (scope, requestId, command) = IxdeZaDimensionWireCodec.FromWire(wire);
            executingScope = scope;
            executingRequestId = requestId;

            var actorId = new EntityId(actor.Value);
            // The acting identity comes only from the server-side resolver, never from the wire.
            // The decoded scope is only a claim for the router to check.
            return _router.Execute(actorId, scope, requestId, command);
        }

        /// <summary>
        /// Prepares deltas only for ready actors in the initiating dimension snapshot.
        /// Peers still pending admission or closing are excluded fail-closed.
        /// </summary>
        public IReadOnlyList<DimensionScopedVoxelDeltaBroadcast> PrepareDeltaFanout(
            DimensionRouteScope initiatingScope,
            IxdeZa.Core.World.VoxelDelta delta,
            out IReadOnlyList<global::FishNet.Connection.NetworkConnection> recipientConnections)
        {
            if (delta == null)
            {
                throw new ArgumentNullException(nameof(delta));
            }

            // Recipients come from the router's ready list for the initiating dimension, not from
            // anything the client sent.
            IReadOnlyList<DimensionActorRecipient> recipients = _router.GetReadyRecipients(initiatingScope.Dimension);
            var out_ = new List<DimensionScopedVoxelDeltaBroadcast>(recipients.Count);
            var connections = new List<global::FishNet.Connection.NetworkConnection>(recipients.Count);

            for (var i = 0; i < recipients.Count; i++)
            {
                DimensionActorRecipient recipient = recipients[i];
                global::FishNet.Connection.NetworkConnection conn = _resolveConnection(recipient.Actor);
                // Actors with no live connection are skipped in both lists together, so out_[k] is
                // always meant for connections[k].
                if (conn == null)
                {
                    continue;
                }

                // Each broadcast carries the recipient's own scope rather than the initiating
                // scope, so it passes that recipient's client gate.
                out_.Add(IxdeZaDimensionWireCodec.ToWire(recipient.Scope, delta));
                connections.Add(conn);
            }

            recipientConnections = connections;
            return out_;
        }

        /// <summary>
        /// Services focused snapshot re-pull requests from the actor's current scope.
        /// Stale or mismatched wire scopes are rejected before any active-tree probe.
        /// </summary>
        public bool TryHandleSnapshotRequest(
            global::FishNet.Connection.NetworkConnection connection,
            DimensionScopedChunkSnapshotRequestBroadcast wire,
            out DimensionScopedChunkSnapshotBroadcast response)
        {
            response = default;

            // Without a registry there is no dimension context to snapshot from.
            if (connection == null || _registry == null)
            {
                return false;
            }

            ulong? actor = _resolveActor(connection);
            if (!actor.HasValue || actor.Value == 0UL)
            {
                return false;
            }

            var (scope, chunk, knownRevision) = IxdeZaDimensionWireCodec.FromWire(wire);

            DimensionRouteScope actorScope = default;
            if (!_router.TryGetActorScope(new EntityId(actor.Value), out actorScope))
            {
                return false;
            }

            // The whole scope must match, not just the dimension. A scope that went stale after
            // travel fails here, before the registry or the cache is touched.
            if (!actorScope.Equals(scope))
            {
                return false;
            }

            if (!_registry.TryGet(scope.Dimension, out ServerDimensionContext context))
            {
                return false;
            }

            uint expectedRevision = context.Revisions.GetRevision(chunk);
            // A cached envelope is used only when it is at the chunk's current revision; otherwise
            // a fresh capture is taken.
            var envelope = context.SnapshotCache.TryGet(chunk, expectedRevision, out ChunkSnapshotEnvelope cached)
                ? cached
                : context.Authority.CaptureSnapshot(chunk, _registry.Compatibility, Core.Persistence.ChunkPayloadFlags.None);
            // Retained on both the cached and the freshly captured path.
            context.SnapshotCache.Retain(envelope);

            response = IxdeZaDimensionWireCodec.ToWire(scope, envelope);
            return true;
        }
    }

    /// <summary>
    /// Client-side gates for stale delta/snapshot/command-result ingress.
    /// Only active-scope-accepted traffic reaches <see cref="ChunkReplicationClient"/>.
    /// Old-dimension work must not apply under a new active scope.
    /// </summary>
    public static class IxdeZaDimensionVoxelClientRoute
    {
        /// <summary>
        /// Applies a scoped delta only when its wire scope and payload both match the active
        /// gate. Malformed wire is rejected before delta application.
        /// </summary>
        public static bool TryReceiveDelta(
            DimensionClientScopeGate gate,
            ChunkReplicationClient replication,
            DimensionScopedVoxelDeltaBroadcast wire,
            out DeltaApplyStatus status)
        {
            status = default;
            if (gate == null || !gate.IsActive || replication == null)
            {
                return false;
            }

            DimensionRouteScope wireScope;
            IxdeZa.Core.World.VoxelDelta delta;
            try
            {
                // The scope alone is checked first, so the payload of a foreign scope is never
                // decoded. Any decode exception counts as a rejection.
                if (!gate.Accepts(IxdeZaDimensionWireCodec.FromWire(wire.Scope)))
                {
                    return false;
                }

                (wireScope, delta) = IxdeZaDimensionWireCodec.FromWire(wire);
            }
            catch
            {
                return false;
            }

            // Checks again against the scope decoded together with the payload.
            if (!gate.Accepts(wireScope))
            {
                return false;
            }

            status = replication.Apply(delta);
            return true;
        }

        /// <summary>
        /// Applies a scoped snapshot only when its wire scope and payload both match the active
        /// gate. Malformed wire is rejected before snapshot decode/apply.
        /// </summary>
        public static bool TryReceiveSnapshot(
            DimensionClientScopeGate gate,
            ChunkReplicationClient replication,
            DimensionScopedChunkSnapshotBroadcast wire,
            out SnapshotApplyStatus status)
        {
            status = default;
            if (gate == null || !gate.IsActive || replication == null)
            {
                return false;
            }

            DimensionRouteScope wireScope;
            IxdeZa.Core.Network.ChunkSnapshotEnvelope snapshot;
            try
            {
                // The scope alone is checked first so a stale snapshot payload is never decoded.
                if (!gate.Accepts(IxdeZaDimensionWireCodec.FromWire(wire.Scope)))
                {
                    return false;
                }

                (wireScope, snapshot) = IxdeZaDimensionWireCodec.FromWire(wire);
            }
            catch
            {
                return false;
            }

            if (!gate.Accepts(wireScope))
            {
                return false;
            }

            status = replication.Apply(snapshot);
            return true;
        }

        /// <summary>
        /// Accepts a command result only when its wire scope matches the active gate.
        /// Stale dimension results never surface as active-scope outcomes.
        /// </summary>
        public static bool TryReceiveCommandResult(
            DimensionClientScopeGate gate,
            DimensionScopedVoxelCommandResultBroadcast wire,
            out ulong requestId,
            out WorldCommandResult result)
        {
            // If the scope is rejected after a successful decode, requestId and result still hold
            // the decoded values. Use them only when the method returns true.
            requestId = 0;
            result = default;

            if (gate == null || !gate.IsActive)
            {
                return false;
            }

            DimensionRouteScope wireScope;
            try
            {
                (wireScope, requestId, result) = IxdeZaDimensionWireCodec.FromWire(wire);
            }
            catch
            {
                return false;
            }

            return gate.Accepts(wireScope);
        }
    }
}
