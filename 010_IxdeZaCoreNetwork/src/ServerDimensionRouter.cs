using System;
using System.Collections.Generic;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

public readonly struct DimensionActorRecipient : IEquatable<DimensionActorRecipient>
{
    public DimensionActorRecipient(EntityId actor, DimensionRouteScope scope)
    {
        if (!actor.IsValid)
            throw new ArgumentException("A valid actor ID is required.", nameof(actor));
        if (!scope.IsValid)
            throw new ArgumentException("A valid route scope is required.", nameof(scope));

        Actor = actor;
        Scope = scope;
    }

    public EntityId Actor { get; }
    public DimensionRouteScope Scope { get; }

    public bool Equals(DimensionActorRecipient other) => Actor.Equals(other.Actor) && Scope.Equals(other.Scope);
    public override bool Equals(object? obj) => obj is DimensionActorRecipient other && Equals(other);
    public override int GetHashCode() => unchecked((Actor.GetHashCode() * 397) ^ Scope.GetHashCode());
    public static bool operator ==(DimensionActorRecipient left, DimensionActorRecipient right) => left.Equals(right);
    public static bool operator !=(DimensionActorRecipient left, DimensionActorRecipient right) => !left.Equals(right);
}

/// <summary>
/// Server-side router coordinating dimension activation and transfers.
///
/// Routes client commands to the correct dimension authority using session nonces and epochs to filter
/// out stragglers. Keeps a bounded idempotency window per actor binding, reset on every epoch change,
/// while preserving completely separate backend/revision/snapshot systems per dimension.
/// </summary>
public sealed class ServerDimensionRouter
{
    /// <summary>
    /// Holds at most one binding per actor. Binding again replaces it entirely.
    /// </summary>
    private readonly Dictionary<EntityId, ActorBinding> _actors = new();
    private readonly ServerDimensionContextRegistry _registry;
    private readonly Func<Guid> _nonceFactory;

    public ServerDimensionRouter(ServerDimensionContextRegistry registry, Func<Guid>? nonceFactory = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // Because the registry is already frozen, the registry lookups in this class never hit its
        // not-frozen exception.
        if (!registry.IsFrozen)
            throw new InvalidOperationException("The dimension registry must be frozen before constructing a router.");
        _nonceFactory = nonceFactory ?? Guid.NewGuid;
    }

    public ServerDimensionContextRegistry Registry => _registry;

    /// <summary>
    /// Assigns a fresh session nonce and an initial epoch to an actor upon connection.
    /// </summary>
    public DimensionRouteScope BindActor(EntityId actor, ContentKey dimension)
    {
        return BindActorInternal(actor, dimension, 1);
    }

    /// <summary>
    /// Internal binding implementation accepting an explicit initial session epoch.
    /// Shares the activation path with <see cref="BindActor"/>.
    /// </summary>
    internal DimensionRouteScope BindActorWithEpoch(EntityId actor, ContentKey dimension, ulong initialEpoch)
    {
        return BindActorInternal(actor, dimension, initialEpoch);
    }

    private DimensionRouteScope BindActorInternal(EntityId actor, ContentKey dimension, ulong initialEpoch)
    {
        if (!actor.IsValid)
            throw new ArgumentException("A valid actor entity ID is required.", nameof(actor));
        if (!dimension.IsValid)
            throw new ArgumentException("A valid dimension key is required.", nameof(dimension));
        // Epoch zero is rejected, so a bound actor's epoch is always at least 1.
        if (initialEpoch == 0)
            throw new ArgumentOutOfRangeException(nameof(initialEpoch), "Epoch must be greater than zero.");
        if (!_registry.TryGet(dimension, out _))
            throw new InvalidOperationException($"Dimension '{dimension}' is not registered.");

        // A fresh nonce on every bind means any scope issued before a rebind no longer matches.
        // Replacing the binding also drops any pending transfer and the idempotency window.
        var nonce = _nonceFactory();
        var binding = new ActorBinding(actor, dimension, nonce, initialEpoch);
        _actors[actor] = binding;
        return binding.CurrentScope(_registry.RootWorldId);
    }

    /// <summary>
    /// Unbinds and purges all server-side routing state for a disconnected actor.
    /// </summary>
    public void DisconnectActor(EntityId actor)
    {
        if (!actor.IsValid) return;
        // Once removed, every later call for this actor fails its lookup until it is bound again.
        _actors.Remove(actor);
    }

    public bool TryGetActorScope(EntityId actor, out DimensionRouteScope scope)
    {
        scope = default;
        if (!actor.IsValid || !_actors.TryGetValue(actor, out var binding))
            return false;

        scope = binding.CurrentScope(_registry.RootWorldId);
        return true;
    }

    public DimensionRouteScope GetActorScope(EntityId actor)
    {
        if (!TryGetActorScope(actor, out var scope))
            throw new KeyNotFoundException($"Actor '{actor}' is not bound to an active session.");
        return scope;
    }

    /// <summary>
    /// Opens a transfer transaction. Transitions the actor to transfer-pending state.
    /// Blocks both old and new scopes from executing commands until terminal completion.
    /// Returns a fresh transfer token.
    /// </summary>
    public bool TryBeginTransfer(EntityId actor, DimensionRouteScope expected, ContentKey destination, out Guid transferToken)
    {
        transferToken = Guid.Empty;

        if (!actor.IsValid || !expected.IsValid || !destination.IsValid)
            return false;
        if (!_actors.TryGetValue(actor, out var binding))
            return false;
        if (binding.Transfer != null)
            return false; // Already pending

        // Validate expected scope match
        var current = binding.CurrentScope(_registry.RootWorldId);
        // Compares the whole scope, including nonce and epoch, so a scope from an earlier session
        // or epoch cannot start a transfer.
        if (expected != current)
            return false;

        // Validate destination is registered
        if (!_registry.TryGet(destination, out _))
            return false;

        var token = _nonceFactory();
        // The token comes from the same factory as session nonces. Only its holder can complete or
        // cancel this transfer.
        binding.Transfer = new PendingTransfer(expected, destination, token);
        transferToken = token;
        return true;
    }

    /// <summary>
    /// Completes the pending transfer identified by the given token.
    /// Returns true if the transfer can safely complete (validated and destination ready).
    /// Returns false if destination isn't ready yet, keeping the transfer pending for retry.
    /// </summary>
    public bool TryCompleteTransfer(EntityId actor, Guid transferToken, bool destinationReady, out DimensionRouteScope scope)
    {
        scope = default;

        if (!actor.IsValid || transferToken == Guid.Empty)
            return false;
        if (!_actors.TryGetValue(actor, out var binding))
            return false;
        if (binding.Transfer == null || binding.Transfer.Token != transferToken)
            return false; // Token mismatch, straggler, or not pending

        // The transfer stays pending, so the same token can be retried later. Commands stay
        // blocked in the meantime.
        if (!destinationReady)
        {
            // Destination not ready yet, keep transfer pending for late retry
            return false;
        }

        // This guard runs before the checked increment, so the increment below can never throw on
        // overflow.
        if (binding.Epoch == ulong.MaxValue)
            return false; // Epoch exhausted, cannot transition

        // Success: atomic state swap
        var nextEpoch = checked(binding.Epoch + 1);
        var destination = binding.Transfer.Destination;

        // Switch destination and epoch, reset the idempotency window
        binding.ActiveDimension = destination;
        binding.Epoch = nextEpoch;
        binding.Transfer = null;
        binding.Idempotency = new IdempotencyWindow(); // Start fresh for the new epoch

        scope = binding.CurrentScope(_registry.RootWorldId);
        return true;
    }

    /// <summary>
    /// Cancels an active transfer transaction, releasing actor state to the current scope.
    /// </summary>
    public bool CancelTransfer(EntityId actor, Guid transferToken)
    {
        if (!actor.IsValid || transferToken == Guid.Empty)
            return false;
        if (!_actors.TryGetValue(actor, out var binding))
            return false;
        if (binding.Transfer == null || binding.Transfer.Token != transferToken)
            return false;

        // The epoch and dimension stay unchanged, so the actor's existing scope becomes usable
        // again.
        binding.Transfer = null;
        return true;
    }

    /// <summary>
    /// Verifies actor, nonce, epoch, dimension, and absence of pending transfer before dispatch.
    /// </summary>
    public WorldCommandResult Execute(EntityId authenticatedActor, DimensionRouteScope scope, ulong requestId, VoxelEditCommand command)
    {
        if (!authenticatedActor.IsValid || !scope.IsValid)
            return WorldCommandResult.Reject(0, WorldCommandStatus.PlayerNotFound, "Invalid actor or route scope.");
        if (requestId == 0)
            return WorldCommandResult.Reject(0, WorldCommandStatus.InvalidRequest, "Request ID must be greater than zero.");

        if (!_actors.TryGetValue(authenticatedActor, out var binding))
            return WorldCommandResult.Reject(0, WorldCommandStatus.PlayerNotFound, "Actor is not bound to an active session.");

        // Guard against session nonce / epoch mismatches
        var current = binding.CurrentScope(_registry.RootWorldId);
        // Mismatched scopes are rejected with status 0 and PlayerNotFound, the same as an unbound
        // actor.
        if (scope != current)
        {
            return WorldCommandResult.Reject(0, WorldCommandStatus.PlayerNotFound, "Route scope does not match active actor binding.");
        }

        // Guard against transfer-pending state
        if (binding.Transfer != null)
        {
            return WorldCommandResult.Reject(0, WorldCommandStatus.Stale, "Actor has a pending dimension transfer.");
        }

        if (!_registry.TryGet(scope.Dimension, out var context))
        {
            return WorldCommandResult.Reject(0, WorldCommandStatus.Stale, "The requested dimension context is not available.");
        }

        // Idempotent caching replay
        if (requestId <= binding.Idempotency.HighWaterMark)
        {
            if (binding.Idempotency.TryGet(requestId, out var cached))
                return cached;

            return WorldCommandResult.Reject(0, WorldCommandStatus.RateLimited, "Duplicate request ID was evicted from the idempotency window.");
        }

        // The result is recorded whatever its status, so a replayed ID also returns a stored
        // rejection instead of executing again.
        var result = context.Authority.Execute(authenticatedActor.Value, command);
        // The mark is raised before recording. With IDs 5 then 9, a later 7 is refused without
        // running.
        binding.Idempotency.HighWaterMark = requestId;
        binding.Idempotency.Record(requestId, result);
        return result;
    }

    public IReadOnlyList<DimensionActorRecipient> GetReadyRecipients(ContentKey dimension)
    {
        if (!dimension.IsValid)
            return Array.Empty<DimensionActorRecipient>();

        var recipients = new List<DimensionActorRecipient>();
        foreach (var binding in _actors.Values)
        {
            // Actors with a pending transfer are left out, matching the rule that they cannot
            // execute commands.
            if (binding.ActiveDimension != dimension || binding.Transfer != null)
                continue;

            recipients.Add(new DimensionActorRecipient(binding.Actor, binding.CurrentScope(_registry.RootWorldId)));
        }

        return recipients;
    }

    private sealed class ActorBinding
    {
        public ActorBinding(EntityId actor, ContentKey dimension, Guid sessionNonce, ulong epoch)
        {
            Actor = actor;
            ActiveDimension = dimension;
            SessionNonce = sessionNonce;
            Epoch = epoch;
            Idempotency = new IdempotencyWindow();
        }

        public EntityId Actor { get; }
        public ContentKey ActiveDimension { get; set; }
        public Guid SessionNonce { get; set; }
        public ulong Epoch { get; set; }
        public PendingTransfer? Transfer { get; set; }
        public IdempotencyWindow Idempotency { get; set; }

        public DimensionRouteScope CurrentScope(WorldId rootWorld)
        {
            return new DimensionRouteScope(rootWorld, ActiveDimension, SessionNonce, Epoch);
        }
    }

    private sealed class PendingTransfer
    {
        public PendingTransfer(DimensionRouteScope expectedScope, ContentKey destination, Guid token)
        {
            ExpectedScope = expectedScope;
            Destination = destination;
            Token = token;
        }

        public DimensionRouteScope ExpectedScope { get; }
        public ContentKey Destination { get; }
        public Guid Token { get; }
    }

    /// <summary>
    /// Stores at most 256 results, evicting the oldest insertion first. Because IDs rise, after IDs
    /// 1 to 257 are recorded, ID 1 has been evicted and a retry of it is rejected.
    /// </summary>
    private sealed class IdempotencyWindow
    {
        private const int Capacity = 256;

        private readonly Dictionary<ulong, WorldCommandResult> _results = new();
        private readonly Queue<ulong> _order = new();

        public ulong HighWaterMark { get; set; } = 0;

        public bool TryGet(ulong requestId, out WorldCommandResult result)
        {
            return _results.TryGetValue(requestId, out result!);
        }

        public void Record(ulong requestId, WorldCommandResult result)
        {
            if (_results.ContainsKey(requestId))
            {
                _results[requestId] = result;
                return;
            }

            while (_results.Count >= Capacity && _order.Count > 0)
            {
                var evicted = _order.Dequeue();
                _results.Remove(evicted);
            }

            _results[requestId] = result;
            _order.Enqueue(requestId);
        }
    }
}

public sealed class ServerInventoryDecision
{
    public ServerInventoryDecision(
        WorldCommandResult command,
        DroppedItemDelta dropDelta)
    {
        Command = command;
        DropDelta = dropDelta;
    }

    public WorldCommandResult Command { get; }
    public DroppedItemDelta DropDelta { get; }
}
