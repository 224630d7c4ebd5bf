/*
 * Runs timed thrown-item projectiles on the owner thread. A launch (Execute, ExecuteInput or
 * TryExecuteToOwnedOutput) removes one item from the actor's selected slot, spawns a projectile at
 * a world-supplied origin with velocity along the normalised aim, and records the actor's last
 * sequence and cooldown end. Advance calls step a projectile one tick at a time through the motion
 * kernel and world sweeps until its fuse tick; blast damage requests are then gathered from the
 * health stat, rechecked against live actor state and committed as one batch before the projectile
 * is removed. Launch and advance entries hold the shared mutation reservation, refuse re-entry
 * through _executing and recheck tick and read state after every world query. Checkpoints store
 * tick-relative fuse and cooldown offsets under a configuration hash, and the static factories and
 * escrow structs reserve memory-account tickets before construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed partial class TimedProjectileItemAuthority
{
    /// <summary>
    /// Upper bound, 1,048,576, on the item definition capacity accepted by the producer quote and
    /// the escrow. The same bound also caps maximumOwners in QuoteOwnedUseHistory.
    /// </summary>
    public const int MaximumOwnedProducerItemDefinitions = 1_048_576;
    /// <summary>
    /// Fixed part of every owned producer quote. When the admitted item definition capacity is
    /// zero, it is the whole quote.
    /// </summary>
    private const long FixedOwnedProducerControlBytes = 640;
    /// <summary>
    /// Bytes charged per slot of the item definition map's entry array in
    /// QuoteOwnedProducerConstruction, multiplied by the slot capacity 2n+3.
    /// </summary>
    private const long ItemDefinitionMapEntryStrideBytes = 64;
    /// <summary>
    /// Set by TryRetire before its busy checks. Once true, raw reads throw ObjectDisposedException,
    /// entries reject with NotReady and capture views stop counting as current.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Present only while owned use history is built (states 2 and 3). It is null in legacy mode
    /// and after TryRetireOwnedUseHistory detaches it.
    /// </summary>
    private UseHistoryBank? _useHistoryBank;
    /// <summary>
    /// Account that granted _useHistoryTicket. TryRetireOwnedUseHistory releases the ticket back to
    /// it, and CanAdmitUseHistory reads its admission flag.
    /// </summary>
    private CoreMemoryAccount? _useHistoryAccount;
    private CoreMemoryAccount.Reservation _useHistoryTicket;
    // 0 legacy, 1 constructing, 2 owned, 3 retiring, 4 retired, 5 failed.
    private int _useHistoryState;
    /// <summary>
    /// Managed thread id recorded by TryPrepareOwnedUseHistory. Every owned use-history read,
    /// admission and retirement must run on this thread.
    /// </summary>
    private int _useHistoryThread;
    /// <summary>
    /// Nullable because TryRetire drops the inventory, actor and world references; IsRetired tests
    /// that all three are null.
    /// </summary>
    private InventoryStore? _inventories;
    private AbilityAuthority? _actors;
    /// <summary>
    /// Stat handle used as the actor resource. A launch source must hold it above _defeatedAt, and
    /// blast damage is requested against it.
    /// </summary>
    private readonly ContentHandle _health;
    /// <summary>
    /// Minimum of the health stat. A value at or below it counts as defeated, so the actor cannot
    /// launch and is skipped by blasts.
    /// </summary>
    private readonly int _defeatedAt;
    /// <summary>
    /// Cap on live projectiles. TryValidateLaunchState refuses a launch once the map holds this
    /// many, and RestoreCheckpoint refuses a larger checkpoint.
    /// </summary>
    private readonly int _maximumProjectiles;
    private ITimedProjectileLaunchQuery? _world;
    /// <summary>
    /// Definitions keyed by item handle. Each stored value is a copy made in
    /// ValidateAndAddItemDefinition.
    /// </summary>
    private readonly Dictionary<ContentHandle, TimedProjectileItemDefinition> _items;
    /// <summary>
    /// Re-entry guard. It is set around each execute, advance and capture body and cleared in
    /// finally. A call arriving through a world query or callback while it is set is rejected as
    /// Conflict or UnsafeState.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Simulation rate. One motion step covers 1/_ticksPerSecond seconds, so 20 gives 0.05 s per
    /// tick; it is also part of the configuration hash.
    /// </summary>
    private readonly uint _ticksPerSecond;
    /// <summary>
    /// Cap on motion steps in one advance call. With 256 and 300 ticks owed, the call moves the
    /// projectile 256 ticks and reports it as moved, so a later call continues from there.
    /// </summary>
    private readonly int _maximumMotionSteps;
    /// <summary>
    /// True only on the owner thread, before closing, and when the actor authority's pack content
    /// is the very same registry instance.
    /// </summary>
    internal bool HasDetonationRegistry(FrozenContentRegistry registry) =>
        IsRawOwnerThread && !_closed && ReferenceEquals(_actors!.PackSet.Content, registry);
    public int ActiveProjectileCount { get { RequireRawRead(); return _projectiles.Count; } }
    /// <summary>
    /// Status-returning counterpart to the throwing reads. The checks run in order: thread, closed,
    /// null pool, pool thread. It then enters the mutation scope so the capture cannot overlap a
    /// held publication reservation.
    /// </summary>
    public CoreMemoryStatus TryCaptureProjectiles(
        ProjectileCapturePool pool,
        out ProjectileCaptureView view)
    {
        view = default;
        if (!IsRawOwnerThread) return CoreMemoryStatus.WrongThread;
        if (_closed) return CoreMemoryStatus.Closed;
        if (pool is null) return CoreMemoryStatus.InvalidArgument;
        if (!pool.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        using StoreMutationReservation.MutationScope scope = _mutations.EnterMutation();
        // A scope that was not entered means a publication reservation is held. A set _executing
        // means this call came from inside another operation. Both report UnsafeState.
        if (!scope.IsEntered || _executing) return CoreMemoryStatus.UnsafeState;
        _executing = true;
        try
        {
            // The pool receives this authority, the current content and the live projectile map.
            // _executing stays set until it returns, so any re-entry from the pool is refused.
            return pool.TryCapture(this, _actors!.PackSet.Content, _projectiles, out view);
        }
        finally { _executing = false; }
    }
    /// <summary>
    /// Returns 0 for an owner with no recorded use. A launch from such an owner passes the sequence
    /// check whatever its sequence is.
    /// </summary>
    public ulong GetLastSequence(EntityId owner) { RequireRawRead(); return _uses.TryGetValue(owner, out var use) ? use.Sequence : 0; }
    /// <summary>
    /// Builds a save of live projectiles and use history as offsets from captureTick. It throws
    /// unless the authority is idle at the actor tick, every projectile has been advanced exactly
    /// through captureTick, and every projectile's detonation is still in the future. Items are
    /// stored by content key rather than handle, so restore resolves them again.
    /// </summary>
    public TimedProjectileCheckpoint CaptureCheckpoint(ulong captureTick)
    {
        RequireRawRead();
        // Called for its checks only: it throws when owned use history is on another thread or no
        // longer readable.
        RequireUseHistoryRead();
        if (_executing || _actors!.CurrentTick != captureTick)
            throw new InvalidOperationException("Capture requires an idle projectile authority at the actor tick.");
        var projectiles = new List<TimedProjectileCheckpointEntry>();
        foreach (var projectile in _projectiles.Values)
        {
            // Requiring DetonatesAt > captureTick guarantees a remaining fuse of at least one
            // tick. For example, DetonatesAt 130 at captureTick 120 is saved as 10.
            if (projectile.AdvancedThrough != captureTick || projectile.DetonatesAt <= captureTick)
                throw new InvalidOperationException("Advance all projectiles through the capture tick and commit due detonations before saving.");
            projectiles.Add(new(projectile.InstanceId, projectile.Owner, _actors.PackSet.Content.GetDeclaration(projectile.Item).Key,
                projectile.Position, projectile.Velocity, checked((uint)(projectile.DetonatesAt - captureTick)), projectile.IsStopped));
        }
        var uses = new List<TimedProjectileUseCheckpoint>();
        foreach (var pair in _uses)
        {
            // Every use-history owner must still have actor and inventory state. Restore checks
            // the same two lookups before accepting an owner.
            if (!_actors.TryGetActor(pair.Key, out _) || !_inventories!.TryGetSnapshot(pair.Key, out _))
                throw new InvalidOperationException("Projectile owners require actor and inventory state in the coordinated save.");
            // Cooldown is saved as ticks left, clamped at zero. ReadyAt 125 at tick 120 saves 5;
            // ReadyAt 118 saves 0.
            uses.Add(new(pair.Key, pair.Value.Sequence, pair.Value.ReadyAt > captureTick ? checked((uint)(pair.Value.ReadyAt - captureTick)) : 0));
        }
        // The hash and tick rate let restore refuse different content or timing. _nextInstanceId
        // keeps new projectiles numbered past the restored ones.
        return new(ConfigurationHash(), _ticksPerSecond, _nextInstanceId, projectiles, uses);
    }
    /// <summary>
    /// Loads a checkpoint into a fresh, idle authority at the staged actor tick. Every entry is
    /// validated while it is built into local targets, and the live maps change only after all
    /// entries pass. An exception therefore leaves the authority as empty as it was.
    /// </summary>
    public void RestoreCheckpoint(TimedProjectileCheckpoint checkpoint, ulong restoreTick)
    {
        RequireRawRead();
        if (checkpoint is null) throw new ArgumentNullException(nameof(checkpoint));
        using StoreMutationReservation.MutationScope scope = _mutations.EnterMutation();
        if (!scope.IsEntered) throw new InvalidOperationException("Projectile mutations are reserved for publication.");
        if (!CanAdmitUseHistory) throw new InvalidOperationException("Projectile use history is unavailable.");
        // Fresh means no projectiles, no uses and no instance id issued yet, since _nextInstanceId
        // starts at 1.
        if (_executing || _projectiles.Count != 0 || _uses.Count != 0 || _nextInstanceId != 1)
            throw new InvalidOperationException("Projectile restore requires a fresh, idle authority.");
        if (_actors!.CurrentTick != restoreTick)
            throw new InvalidOperationException("Projectile restore tick must match the staged actor authority.");
        if (checkpoint.TicksPerSecond != _ticksPerSecond || checkpoint.ConfigurationHash != ConfigurationHash())
            throw new ArgumentException("Projectile content or simulation configuration does not match.", nameof(checkpoint));
        if (checkpoint.Projectiles.Count > _maximumProjectiles) throw new ArgumentException("Projectile capacity exceeded.", nameof(checkpoint));
        // Owned history has fixed capacity, so a checkpoint with more owners than the bank holds
        // is refused before any entry is added.
        if (_useHistoryBank is not null && checkpoint.Uses.Count > _useHistoryBank.MaximumOwners)
            throw new ArgumentException("Projectile use history capacity exceeded.", nameof(checkpoint));
        // In owned mode, entries go into the bank's pre-sized Spare map, which PublishRestore
        // swaps in. In legacy mode a new dictionary replaces _legacyUses at the end.
        var usesTarget = _useHistoryBank is null ? new Dictionary<EntityId, UseState>() : _useHistoryBank.Spare;
        try
        {
            // The largest authored cooldown over all items. A saved remaining cooldown above it
            // could not come from CaptureCheckpoint and is rejected.
            uint maximumCooldown = 0;
            foreach (var item in _items.Values) if (item.CooldownTicks > maximumCooldown) maximumCooldown = item.CooldownTicks;
            foreach (var use in checkpoint.Uses)
            {
                // The overflow test keeps restoreTick + remaining within ulong before the checked
                // addition below.
                if (!_actors.TryGetActor(use.Owner, out _) || !_inventories!.TryGetSnapshot(use.Owner, out _) ||
                    use.RemainingCooldownTicks > maximumCooldown || restoreTick > ulong.MaxValue - use.RemainingCooldownTicks)
                    throw new ArgumentException("Projectile owner, cooldown or restore time is invalid.", nameof(checkpoint));
                // Dictionary.Add throws ArgumentException on a duplicate owner, which also aborts
                // the restore.
                usesTarget.Add(use.Owner, new(use.LastSequence, checked(restoreTick + use.RemainingCooldownTicks)));
            }
            var projectilesTarget = new Dictionary<ulong, TimedProjectileSnapshot>();
            ContentHandle itemHandle = default;
            foreach (var projectile in checkpoint.Projectiles)
            {
                // The saved key must resolve to an item with a projectile definition, and the
                // remaining fuse may not exceed that item's full fuse.
                if (!_actors.PackSet.Content.TryResolve(projectile.ItemKey, out itemHandle) || !_items.TryGetValue(itemHandle, out var definition) ||
                    projectile.RemainingFuseTicks > definition.FuseTicks || restoreTick > ulong.MaxValue - projectile.RemainingFuseTicks)
                    throw new ArgumentException("Projectile item, fuse or restore time is invalid.", nameof(checkpoint));
                // Largest vertical speed a launch could reach over a full fuse under gravity. With
                // speed 12, gravity 10, fuse 60 and 20 ticks per second, this is 12 + 10*60/20 =
                // 42.
                var maximumLocalMotion = definition.LaunchSpeed + definition.Gravity * definition.FuseTicks / _ticksPerSecond;
                // Horizontal speed may not exceed the launch speed, because gravity only changes
                // Y. Vertical speed is capped by the bound above. The factor 1.000000000001 leaves
                // room for rounding.
                if (Distance(new(projectile.Velocity.X, 0, projectile.Velocity.Z), default) > definition.LaunchSpeed * 1.000000000001 ||
                    Math.Abs(projectile.Velocity.Y) > maximumLocalMotion * 1.000000000001)
                {
                    throw new ArgumentException("Projectile velocity exceeds its authored lifetime bounds.", nameof(checkpoint));
                }
                // Restored projectiles get SpawnedAt and AdvancedThrough equal to restoreTick, and
                // DetonatesAt equal to restoreTick plus the saved remaining fuse. A duplicate
                // instance id throws from Add.
                projectilesTarget.Add(projectile.InstanceId, new(projectile.InstanceId, projectile.Owner, itemHandle, projectile.Position, projectile.Velocity,
                    restoreTick, checked(restoreTick + projectile.RemainingFuseTicks), restoreTick, projectile.IsStopped));
            }
            // Publication step, reached only when every use and projectile entry passed
            // validation.
            if (_useHistoryBank is null) _legacyUses = usesTarget;
            else _useHistoryBank.PublishRestore();
            _projectiles = projectilesTarget;
            _nextInstanceId = checkpoint.NextInstanceId;
        }
        finally { _useHistoryBank?.Spare.Clear(); }
    }
    /// <summary>
    /// Hashes the configuration a checkpoint depends on: a fixed label, the pack set and content
    /// hashes, the health stat key, the tick rate and every item definition's tuning values.
    /// Definitions are written in ordinal key order, so dictionary enumeration order does not
    /// change the hash.
    /// </summary>
    private Hash256 ConfigurationHash()
    {
        var content = _actors!.PackSet.Content;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write("ixdeza.timed-projectile-configuration.v1");
            // Hashes are written as raw bytes. The health stat is written by its key string rather
            // than its runtime handle.
            writer.Write(_actors.PackSet.PackSetHash.ToByteArray());
            writer.Write(content.ContentHash.ToByteArray());
            writer.Write(content.GetDeclaration(_health).Key.Value);
            writer.Write(_ticksPerSecond);
            var items = new TimedProjectileItemDefinition[_items.Count];
            int index = 0;
            foreach (var item in _items.Values) items[index++] = item;
            // Sorting by ordinal key comparison makes the byte stream, and so the hash,
            // independent of insertion order.
            Array.Sort(items, (left, right) => string.CompareOrdinal(content.GetDeclaration(left.Item).Key.Value, content.GetDeclaration(right.Item).Key.Value));
            foreach (var item in items)
            {
                writer.Write(content.GetDeclaration(item.Item).Key.Value);
                writer.Write(item.Damage);
                writer.Write(item.BlastRadius);
                writer.Write(item.LaunchSpeed);
                writer.Write(item.Gravity);
                writer.Write(item.CollisionRadius);
                writer.Write(item.CooldownTicks);
                writer.Write(item.FuseTicks);
            }
        }
        // Hash256.Compute runs over the complete buffer. The inner using has already flushed and
        // disposed the writer, and leaveOpen kept the stream usable.
        return Hash256.Compute(stream.ToArray());
    }

    /// <summary>
    /// Legacy advance path. Blast targets come from a plain snapshot array, and no capture view is
    /// checked.
    /// </summary>
    public TimedProjectileAdvanceDecision Advance(
        ulong instanceId, ulong serverTick, ITimedProjectileWorldQuery world)
        => AdvanceCore(instanceId, serverTick, world, default, false);

    /// <summary>
    /// Advance bound to a capture view. After each world query, and before each commit, the view
    /// must still match this authority and its content, or the call returns NotReady.
    /// </summary>
    public TimedProjectileAdvanceDecision AdvanceWithCapture(
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        in ProjectileCaptureView capture)
    {
        return AdvanceCore(instanceId, serverTick, world, capture, true);
    }
    /// <summary>
    /// False once closing. When a capture is required, it is also false unless the view was made
    /// for this authority and the current content.
    /// </summary>
    private bool IsAdvanceCaptureCurrent(bool requireCapture, in ProjectileCaptureView capture)
        => !_closed && (!requireCapture || capture.IsFor(this, _actors!.PackSet.Content));
    /// <summary>
    /// Throws only for a wrong thread or a null world; every other failure becomes a rejected
    /// decision. The actor read scope is disposed when the inner using ends, before the mutation
    /// scope is disposed at method exit.
    /// </summary>
    private TimedProjectileAdvanceDecision AdvanceCore(
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        in ProjectileCaptureView capture,
        bool requireCapture)
    {
        RequireRawOwnerThread();
        if (world is null) throw new ArgumentNullException(nameof(world));
        // On failure, the helper has already released anything it entered and reports the status
        // and reason for the rejection.
        using var scope = EnterAdvanceStatusMutation(
            requireCapture, in capture, out var actorScope, out var failureStatus, out var failureReason);
        if (!scope.IsEntered) return AdvanceReject(failureStatus, failureReason);
        using (actorScope)
        {
            _executing = true;
            try
            {
                return AdvanceInternal(instanceId, serverTick, world, requireCapture, in capture);
            }
            finally { _executing = false; }
        }
    }
    /// <summary>
    /// Performs the shared admission for advance calls. The checks run in order: closing and stale
    /// capture (NotReady), publication reservation (NotReady), re-entry (Conflict), use-history
    /// admission (NotReady), and actor backing read (NotReady). Each failure after the mutation is
    /// entered disposes it before returning default. The caller therefore owns the mutation scope
    /// and actorScope only on success.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterAdvanceStatusMutation(
        bool requireCapture,
        in ProjectileCaptureView capture,
        out AbilityAuthority.ActorBackingReadScope actorScope,
        out TimedProjectileItemStatus failureStatus,
        out string failureReason)
    {
        actorScope = default;
        if (_closed)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile authority is closing.";
            return default;
        }
        if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile capture is no longer current.";
            return default;
        }
        var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile mutations are reserved for publication.";
            return default;
        }
        // _executing is checked only after the mutation is entered, so a re-entrant call releases
        // its own scope rather than the outer one.
        if (_executing)
        {
            scope.Dispose();
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Projectile authority cannot be reentered.";
            return default;
        }
        if (!CanAdmitUseHistory)
        {
            scope.Dispose();
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile use history is unavailable.";
            return default;
        }

        // Hold the actor backings through detonation while reading and applying a commit set.
        if (_actors!.TryEnterActorBackingRead(out actorScope) != CoreMemoryStatus.Success)
        {
            scope.Dispose();
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Actor storage is unavailable.";
            return default;
        }
        failureStatus = TimedProjectileItemStatus.Accepted;
        failureReason = string.Empty;
        return scope;
    }
    /// <summary>
    /// Runs motion, then one of two outcomes. If the fuse tick has not been reached, the moved
    /// snapshot is stored. Otherwise the blast is resolved and the projectile removed. On any
    /// rejection, _projectiles keeps the previous snapshot, so the next call redoes the same
    /// motion.
    /// </summary>
    private TimedProjectileAdvanceDecision AdvanceInternal(
        ulong instanceId,
        ulong tick,
        ITimedProjectileWorldQuery world,
        bool requireCapture,
        in ProjectileCaptureView capture)
    {
        if (!TryAdvanceMotionLoop(
                instanceId, tick, world, requireCapture, in capture,
                out var current, out var definition, out var next,
                out var failureStatus, out var failureReason))
        {
            return AdvanceReject(failureStatus, failureReason);
        }

        // AdvancedThrough below DetonatesAt means the requested tick is earlier than the fuse or
        // the step cap stopped motion early. With DetonatesAt 140, tick 130 moves the projectile,
        // while tick 150 detonates it at its tick-140 position.
        if (next!.AdvancedThrough < current.DetonatesAt)
        {
            var decision = new TimedProjectileAdvanceDecision(
                TimedProjectileItemStatus.Accepted, string.Empty, next, null);
            // Capture is rechecked after the decision is built and before the map write, so a
            // stale view leaves the stored projectile unchanged.
            if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
                return AdvanceReject(TimedProjectileItemStatus.NotReady, "Projectile capture is no longer current.");
            _projectiles[instanceId] = next;
            return decision;
        }

        AbilityActorResourceSnapshot[]? legacyActors = null;
        AbilityActorResourceReadSetView ownedActors = default;
        // The capture path takes an actor read set tied to the view and owned by this call. The
        // legacy path copies all actors' health snapshots into an array.
        if (requireCapture)
        {
            if (_actors!.TryCaptureProjectileBlast(this, in capture, _health, out ownedActors) != CoreMemoryStatus.Success)
                return AdvanceReject(TimedProjectileItemStatus.NotReady, "Actor read-set capture is unavailable.");
        }
        else
        {
            legacyActors = _actors!.CaptureActorResource(_health);
        }
        // The finally disposes the read set on every exit. For the legacy path it is the default
        // value.
        try
        {
            if (!TryGatherBlastDamageRequests(
                    current.Owner, in next, definition, tick, world,
                    requireCapture, in capture,
                    legacyActors, in ownedActors,
                    out var damageRequests, out failureStatus, out failureReason))
            {
                return AdvanceReject(failureStatus, failureReason);
            }

            // The actor authority applies the batch and builds the decision. On failure, a stale
            // capture reports NotReady, and anything else is a Conflict.
            if (!_actors!.TryApplyProjectileDamageBatch(
                    damageRequests,
                    requireCapture,
                    in capture,
                    this,
                    next,
                    tick,
                    in ownedActors,
                    out var decision))
            {
                if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
                    return AdvanceReject(TimedProjectileItemStatus.NotReady, "Projectile capture is no longer current.");
                return AdvanceReject(TimedProjectileItemStatus.Conflict, "Blast damage could not commit.");
            }

            // The projectile leaves the map only after the damage batch committed.
            _projectiles.Remove(instanceId);
            return decision;
        }
        finally { ownedActors.Dispose(); }
    }
    /// <summary>
    /// Computes the next snapshot in locals without writing _projectiles. It rejects an unknown id
    /// (Invalid), a tick behind AdvancedThrough (Conflict), and an actor authority that is not at
    /// this tick (NotReady).
    /// </summary>
    private bool TryAdvanceMotionLoop(
        ulong instanceId,
        ulong tick,
        ITimedProjectileWorldQuery world,
        bool requireCapture,
        in ProjectileCaptureView capture,
        out TimedProjectileSnapshot current,
        out TimedProjectileItemDefinition definition,
        out TimedProjectileSnapshot? next,
        out TimedProjectileItemStatus failureStatus,
        out string failureReason)
    {
        definition = default;
        next = null;
        if (!_projectiles.TryGetValue(instanceId, out current))
        {
            failureStatus = TimedProjectileItemStatus.Invalid;
            failureReason = "Projectile is not active.";
            return false;
        }
        if (tick < current.AdvancedThrough)
        {
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Projectile time cannot rewind.";
            return false;
        }
        if (_actors!.CurrentTick != tick)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Advance actor authority to the simulation tick first.";
            return false;
        }
        definition = _items[current.Item];
        // Motion stops at the fuse tick even when the requested tick is later, so the blast uses
        // the position at detonation.
        var stop = Math.Min(tick, current.DetonatesAt);
        var position = current.Position;
        var velocity = current.Velocity;
        var stopped = current.IsStopped;
        var through = current.AdvancedThrough;
        var dt = 1.0 / _ticksPerSecond;
        int steps = 0;
        // One iteration is one tick. Because steps is post-incremented, a cap of 256 allows
        // exactly 256 iterations.
        while (through < stop && steps++ < _maximumMotionSteps)
        {
            // A stopped projectile does not move, so the remaining ticks are consumed at once and
            // count as a single step.
            if (stopped)
            {
                through = stop;
                break;
            }
            // TryStep yields the candidate end position and the velocity after gravity. A
            // non-finite result rejects the whole advance as Invalid.
            if (!TimedProjectileMotionKernel.TryStep(in position, in velocity, dt, definition.Gravity, out var candidate, out var fallen))
            {
                failureStatus = TimedProjectileItemStatus.Invalid;
                failureReason = "Projectile motion is not finite.";
                return false;
            }
            // The sweep from the current to the candidate position uses the item's collision
            // radius and the owner id. Its result is examined only after the capture recheck, so a
            // stale view reports NotReady first.
            var queryOk = world.TrySweep(current.Owner, position, candidate, definition.CollisionRadius, out var sweep);
            if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Projectile capture is no longer current.";
                return false;
            }
            if (!queryOk)
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Projectile sweep is unavailable.";
                return false;
            }
            if (!sweep.IsValid)
            {
                failureStatus = TimedProjectileItemStatus.Invalid;
                failureReason = "Projectile sweep is invalid.";
                return false;
            }
            // On a hit, the position is interpolated along the segment by the sweep fraction. From
            // (0,10,0) toward (2,6,0) with fraction 0.25, it lands at (0.5,9,0). The projectile is
            // then stopped with zero velocity.
            position = sweep.Collided
                ? new(position.X + (candidate.X - position.X) * sweep.Fraction,
                    position.Y + (candidate.Y - position.Y) * sweep.Fraction,
                    position.Z + (candidate.Z - position.Z) * sweep.Fraction)
                : candidate;
            stopped = sweep.Collided;
            velocity = stopped ? default : fallen;
            through++;
        }

        // The new snapshot keeps the instance id, owner, item, spawn tick and fuse tick, and
        // records how far motion actually got.
        next = new(current.InstanceId, current.Owner, current.Item, position, velocity, current.SpawnedAt,
            current.DetonatesAt, through, stopped);
        // The world queries run outside this class, so the actor tick is read again before the
        // result is accepted.
        if (_actors.CurrentTick != tick)
        {
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Authority tick changed during the motion query.";
            return false;
        }
        failureStatus = TimedProjectileItemStatus.Accepted;
        failureReason = string.Empty;
        return true;
    }
    /// <summary>
    /// Works in two passes over the same actor rows. The first computes falloff damage and asks the
    /// world for exposure. The second verifies that the actor count, tick and every row still match
    /// live actor state. Capture-mode requests are appended to the read set's scratch and sealed,
    /// leaving requests null; legacy mode returns a list.
    /// </summary>
    private bool TryGatherBlastDamageRequests(
        EntityId attacker,
        in TimedProjectileSnapshot next,
        TimedProjectileItemDefinition definition,
        ulong tick,
        ITimedProjectileWorldQuery world,
        bool requireCapture,
        in ProjectileCaptureView capture,
        AbilityActorResourceSnapshot[]? actors,
        in AbilityActorResourceReadSetView ownedActors,
        out List<DirectDamageRequest>? requests,
        out TimedProjectileItemStatus failureStatus,
        out string failureReason)
    {
        requests = null;
        int count;
        if (requireCapture)
        {
            if (ownedActors.TryGetCount(out count) != CoreMemoryStatus.Success)
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Actor read-set capture is no longer current.";
                return false;
            }
        }
        else count = actors!.Length;
        requests = requireCapture ? null : new();
        var blast = next.Position;
        for (int i = 0; i < count; i++)
        {
            if (!TryReadBlastActor(actors, in ownedActors, i, out var row))
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Actor read-set capture is no longer current.";
                return false;
            }
            // Actors without the health resource, or already at or below the defeated value, take
            // no blast. The attacker is not excluded here.
            if (!row.HasResource || row.Value <= _defeatedAt) continue;
            // Linear falloff: Damage 100, radius 5 and distance 2 give floor(100 * 0.6) = 60. At
            // distance 4.99 the result floors to 0 and the actor is skipped.
            double distance = Distance(blast, row.Position);
            if (distance >= definition.BlastRadius) continue;
            int damage = (int)Math.Floor(definition.Damage * (1 - distance / definition.BlastRadius));
            if (damage <= 0) continue;
            // The exposure query is made only for actors that would take positive damage. Its
            // result counts only if the capture is still current and the query succeeded.
            var queryOk = world.TryGetBlastExposure(attacker, row.Actor, blast, row.Position, out var exposed);
            if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Projectile capture is no longer current.";
                return false;
            }
            if (!queryOk)
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Blast exposure query is unavailable.";
                return false;
            }
            if (exposed)
            {
                var request = new DirectDamageRequest(row.Actor, row.Revision, _health, damage);
                if (requireCapture)
                {
                    if (ownedActors.TryAppendDamageRequest(request) != CoreMemoryStatus.Success)
                    {
                        failureStatus = TimedProjectileItemStatus.NotReady;
                        failureReason = "Blast request scratch is unavailable.";
                        return false;
                    }
                }
                else requests!.Add(request);
            }
        }

        // Comparing ActorCount with the rows read turns an actor added or removed during the
        // queries into a Conflict.
        if (_actors!.CurrentTick != tick || _actors.ActorCount != count)
        {
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Blast actor set changed during query.";
            return false;
        }
        // Every row is rechecked, including those skipped for range or resource, because any
        // change invalidates the damage computed from the set.
        for (int i = 0; i < count; i++)
        {
            if (!TryReadBlastActor(actors, in ownedActors, i, out var row))
            {
                failureStatus = TimedProjectileItemStatus.NotReady;
                failureReason = "Actor read-set capture is no longer current.";
                return false;
            }
            if (!_actors.MatchesActorResourceSnapshot(row))
            {
                failureStatus = TimedProjectileItemStatus.Conflict;
                failureReason = "Blast actor state changed during query.";
                return false;
            }
        }
        // Sealing finalises the scratch requests for the actor authority's batch apply.
        if (requireCapture && ownedActors.TrySealDamageRequests() != CoreMemoryStatus.Success)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Blast request scratch is no longer current.";
            return false;
        }
        failureStatus = TimedProjectileItemStatus.Accepted;
        failureReason = string.Empty;
        return true;
    }
    /// <summary>
    /// The legacy array takes precedence when non-null. Otherwise the owned read set is read, which
    /// fails once its capture is no longer current.
    /// </summary>
    private static bool TryReadBlastActor(
        AbilityActorResourceSnapshot[]? legacy,
        in AbilityActorResourceReadSetView owned,
        int index,
        out AbilityActorResourceSnapshot row)
    {
        if (legacy is not null)
        {
            row = legacy[index];
            return true;
        }
        return owned.TryRead(index, out row) == CoreMemoryStatus.Success;
    }
    /// <summary>
    /// Scaled Euclidean length. Dividing by the largest component before squaring keeps the squares
    /// from overflowing or underflowing. For (3,4,0): scale 4 gives (0.75,1,0), sqrt(1.5625) =
    /// 1.25, and 4 * 1.25 = 5.
    /// </summary>
    private static double Distance(AbilityVector a, AbilityVector b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        var scale = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz)));
        // Zero distance returns 0, and an infinite component returns infinity, without dividing.
        if (scale == 0.0 || double.IsInfinity(scale)) return scale;
        dx /= scale;
        dy /= scale;
        dz /= scale;
        return scale * Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
    private static TimedProjectileAdvanceDecision AdvanceReject(TimedProjectileItemStatus status, string message) =>
        new(status, message, null, null);

    /// <summary>
    /// Memory quote for a producer admitting up to maximumItemDefinitions items, from 0 to
    /// 1,048,576; anything else throws ArgumentOutOfRangeException. For n &gt; 0 the slot capacity
    /// is 2n+3, charged at 4 bytes and at the 64-byte stride through QuoteArray, plus the fixed
    /// part. For n = 10, that is capacity 23 and arrays of 92 and 1472 bytes.
    /// </summary>
    public static long QuoteOwnedProducerConstruction(int maximumItemDefinitions)
    {
        if (maximumItemDefinitions is < 0 or > MaximumOwnedProducerItemDefinitions)
            throw new ArgumentOutOfRangeException(nameof(maximumItemDefinitions));
        if (maximumItemDefinitions == 0) return FixedOwnedProducerControlBytes;
        long capacity = 2L * maximumItemDefinitions + 3;
        return checked(FixedOwnedProducerControlBytes +
            CoreMemoryAccount.QuoteArray(4 * capacity) +
            CoreMemoryAccount.QuoteArray(ItemDefinitionMapEntryStrideBytes * capacity));
    }

    /// <summary>
    /// Checks that the runtime matches the layout the quotes assume: a 64-bit process, a 24-byte
    /// reservation, a 4-byte handle, a 48-byte definition, no managed references in either, and a
    /// Dictionary module version ID equal to one of two fixed values. When any check fails, the
    /// factories return UnsupportedLayout.
    /// </summary>
    internal static bool ProducerConstructionLayoutSupported()
    {
        if (IntPtr.Size != 8 || Unsafe.SizeOf<CoreMemoryAccount.Reservation>() != 24 ||
            Unsafe.SizeOf<ContentHandle>() != 4L ||
            Unsafe.SizeOf<TimedProjectileItemDefinition>() != 48L ||
            RuntimeHelpers.IsReferenceOrContainsReferences<ContentHandle>() ||
            RuntimeHelpers.IsReferenceOrContainsReferences<TimedProjectileItemDefinition>())
        {
            return false;
        }

        var version = typeof(Dictionary<,>).Module.ModuleVersionId.ToString("D");
        return string.Equals(version, "79367b45-f073-4508-b819-dc2a100e539b", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(version, "fe1d7a67-0f4f-4d07-8f96-3f4439913bcb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Status-returning factory. The checks run in order: null account, wrong thread, out-of-range
    /// capacity, unsupported layout, and then the reservation status as returned by the account.
    /// Only after a ticket is reserved is the authority constructed with the item cap enforced.
    /// </summary>
    public static CoreMemoryStatus TryCreateWithOwnedProducerConstruction(
        CoreMemoryAccount originalAccount,
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        IEnumerable<TimedProjectileItemDefinition> items,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority? authority,
        int maximumProjectiles = 1024,
        uint ticksPerSecond = 20,
        int maximumMotionSteps = 256)
    {
        authority = null;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        long quote;
        try { quote = QuoteOwnedProducerConstruction(maximumItemDefinitions); }
        catch (ArgumentOutOfRangeException) { return CoreMemoryStatus.InvalidArgument; }
        if (!ProducerConstructionLayoutSupported()) return CoreMemoryStatus.UnsupportedLayout;

        CoreMemoryAccount.Reservation ticket = default;
        var original = originalAccount.TryReserve(quote, out ticket);
        if (original != CoreMemoryStatus.Success) return original;
        return TryConstructAdmittedProducer(
            originalAccount, ticket, pack, inventories, actors, health, items,
            maximumItemDefinitions, world, out authority,
            maximumProjectiles, ticksPerSecond, maximumMotionSteps);
    }
    /// <summary>
    /// Constructs with a ticket already reserved or claimed. If the constructor throws, for example
    /// on an invalid or duplicate item, the ticket is released to the account and the exception
    /// rethrown.
    /// </summary>
    private static CoreMemoryStatus TryConstructAdmittedProducer(
        CoreMemoryAccount originalAccount,
        CoreMemoryAccount.Reservation ticket,
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        IEnumerable<TimedProjectileItemDefinition> items,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority? authority,
        int maximumProjectiles,
        uint ticksPerSecond,
        int maximumMotionSteps)
    {
        try
        {
            authority = new TimedProjectileItemAuthority(
                pack, inventories, actors, health, items, maximumItemDefinitions, world,
                maximumProjectiles, ticksPerSecond, maximumMotionSteps);
            return CoreMemoryStatus.Success;
        }
        catch
        {
            originalAccount.TryRelease(ticket);
            throw;
        }
    }

    /// <summary>
    /// Reserves two pending tickets for the same quote and wraps them in an escrow, so either of
    /// two producers can later be built with its memory already held. The escrow itself must be 64
    /// bytes.
    /// </summary>
    internal static CoreMemoryStatus TryReserveOwnedProducerConstructionPair(
        CoreMemoryAccount originalAccount,
        int maximumItemDefinitions,
        out OwnedProducerConstructionEscrow escrow)
    {
        escrow = default;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        long quote;
        try { quote = QuoteOwnedProducerConstruction(maximumItemDefinitions); }
        catch (ArgumentOutOfRangeException) { return CoreMemoryStatus.InvalidArgument; }
        if (!ProducerConstructionLayoutSupported() ||
            Unsafe.SizeOf<OwnedProducerConstructionEscrow>() != 64)
            return CoreMemoryStatus.UnsupportedLayout;

        CoreMemoryAccount.Reservation first = default;
        CoreMemoryAccount.Reservation second = default;
        var original = originalAccount.TryReservePendingPair(quote, out first, out second);
        if (original != CoreMemoryStatus.Success) return original;
        escrow = new(originalAccount, first, second, maximumItemDefinitions);
        return CoreMemoryStatus.Success;
    }
    /// <summary>
    /// Checks that the input bank is on its thread and belongs to the account. A mismatched bank
    /// that is closing or retired reports Closed, otherwise InvalidArgument. The capacity must also
    /// cover the bank's definition count.
    /// </summary>
    internal static CoreMemoryStatus ValidateOwnedInputForProducer(
        CoreMemoryAccount originalAccount,
        TimedProjectileOwnedInputBank inputBank,
        int maximumItemDefinitions)
    {
        if (inputBank is null) return CoreMemoryStatus.InvalidArgument;
        if (!inputBank.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (!inputBank.IsOwnedInputFor(originalAccount))
            return inputBank.IsClosingOrRetired ? CoreMemoryStatus.Closed : CoreMemoryStatus.InvalidArgument;
        if (maximumItemDefinitions < inputBank.DefinitionCount) return CoreMemoryStatus.InvalidArgument;
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// Like the item-list factory, but takes definitions from an owned input bank. The bank is
    /// validated before any reservation, so a bad bank holds no memory.
    /// </summary>
    public static CoreMemoryStatus TryCreateWithOwnedProducerConstructionAndInput(
        CoreMemoryAccount originalAccount,
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        TimedProjectileOwnedInputBank inputBank,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority? authority,
        int maximumProjectiles = 1024,
        uint ticksPerSecond = 20,
        int maximumMotionSteps = 256)
    {
        authority = null;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        var inputValidation = ValidateOwnedInputForProducer(
            originalAccount, inputBank!, maximumItemDefinitions);
        if (inputValidation != CoreMemoryStatus.Success) return inputValidation;
        long quote;
        try { quote = QuoteOwnedProducerConstruction(maximumItemDefinitions); }
        catch (ArgumentOutOfRangeException) { return CoreMemoryStatus.InvalidArgument; }
        if (!ProducerConstructionLayoutSupported()) return CoreMemoryStatus.UnsupportedLayout;

        CoreMemoryAccount.Reservation ticket = default;
        var original = originalAccount.TryReserve(quote, out ticket);
        if (original != CoreMemoryStatus.Success) return original;
        return TryConstructAdmittedProducerFromOwnedInput(
            originalAccount, ticket, pack, inventories, actors, health, inputBank!,
            maximumItemDefinitions, world, out authority,
            maximumProjectiles, ticksPerSecond, maximumMotionSteps);
    }
    /// <summary>
    /// Builds from the input bank through the matching constructor overload. A constructor
    /// exception releases the ticket and is rethrown, as in TryConstructAdmittedProducer.
    /// </summary>
    internal static CoreMemoryStatus TryConstructAdmittedProducerFromOwnedInput(
        CoreMemoryAccount originalAccount,
        CoreMemoryAccount.Reservation ticket,
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        TimedProjectileOwnedInputBank inputBank,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority? authority,
        int maximumProjectiles,
        uint ticksPerSecond,
        int maximumMotionSteps)
    {
        try
        {
            authority = new TimedProjectileItemAuthority(
                pack, inventories, actors, health, inputBank, maximumItemDefinitions, world,
                maximumProjectiles, ticksPerSecond, maximumMotionSteps);
            return CoreMemoryStatus.Success;
        }
        catch
        {
            originalAccount.TryRelease(ticket);
            throw;
        }
    }

    /// <summary>
    /// Launch that writes its result into an owned output bank instead of returning a decision.
    /// Invalid input is rejected before any scope is entered. The order after that is: mutation
    /// scope, bank execution scope, bank acceptance, inventory backing read, then actor backing
    /// read.
    /// </summary>
    public bool TryExecuteToOwnedOutput(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileLaunchOutput outcome)
    {
        RequireRawOwnerThread();
        if (outputBank is null) throw new ArgumentNullException(nameof(outputBank));
        if (!input.IsValid)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.Invalid);
            return false;
        }
        // The reason text is discarded, because owned launch outputs carry only a status.
        using var scope = EnterExecuteStatusMutation(out var failureStatus, out _);
        if (!scope.IsEntered)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(failureStatus);
            return false;
        }
        using var execution = outputBank.EnterExecution();
        if (!outputBank.CanAcceptLaunchOutput(out var bankStatus))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(MapOutputBankStatus(bankStatus));
            return false;
        }
        if (_inventories!.TryEnterInventoryBackingRead() != CoreMemoryStatus.Success)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.NotReady);
            return false;
        }
        if (_actors!.TryEnterActorBackingRead(out var actorScope) != CoreMemoryStatus.Success)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.NotReady);
            return false;
        }
        // _executing covers the whole launch, including the world launch-origin query, so a call
        // back into this authority is refused.
        using (actorScope)
        {
            _executing = true;
            try
            {
                return ExecuteToOwnedOutputInternal(actor, in input, serverTick, outputBank, out outcome);
            }
            finally { _executing = false; }
        }
    }

    public bool TryAdvanceToOwnedOutput(
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileAdvanceOutput outcome)
        => AdvanceToOwnedOutputCore(instanceId, serverTick, world, false, default, outputBank, out outcome);

    public bool TryAdvanceWithCaptureToOwnedOutput(
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        in ProjectileCaptureView capture,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileAdvanceOutput outcome)
    {
        return AdvanceToOwnedOutputCore(instanceId, serverTick, world, true, in capture, outputBank, out outcome);
    }

    /// <summary>
    /// Owned-output launch body. It checks the bank both before and after the launch-origin query.
    /// It then removes the item directly from the live inventory by the slot metadata read earlier,
    /// and commits projectile, use, id and output only when that removal succeeds.
    /// </summary>
    private bool ExecuteToOwnedOutputInternal(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong tick,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileLaunchOutput outcome)
    {
        if (!actor.IsValid || !input.IsValid || !TryNormalize(input.Direction, out var direction))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.Invalid);
            return false;
        }
        uint invRevision = 0;
        int invSelectedSlot = 0;
        ItemStack selected = default;
        // The actor tick, the selected slot metadata and the source actor's health snapshot are
        // all read before validation. The post-query comparison uses the same values.
        if (_actors!.CurrentTick != tick ||
            !_inventories!.TryReadSelectedSlotMetadata(actor, out invRevision, out invSelectedSlot, out selected) ||
            !_actors.TryReadActorResourceSnapshot(actor, _health, out var source))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.NotReady);
            return false;
        }
        if (!TryValidateLaunchState(
                actor, in input, tick, invRevision, invSelectedSlot,
                in selected, in source,
                out var definition,
                out var state,
                out _))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(state);
            return false;
        }
        if (!outputBank.CanAcceptLaunchOutput(out var bankStatus))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(MapOutputBankStatus(bankStatus));
            return false;
        }
        // The world supplies a launch origin from the source position and collision radius. A
        // missing or non-finite origin reports NotReady.
        if (!_world!.TryGetLaunchOrigin(actor, source.Position, definition.CollisionRadius, out var origin) || !origin.IsFinite)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.NotReady);
            return false;
        }
        if (_closed)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.NotReady);
            return false;
        }
        // State read before the world query must be unchanged after it; any difference is a
        // Conflict.
        if (!MatchesLaunchPreQueryState(
                actor, tick, invRevision, invSelectedSlot, in selected, in source))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.Conflict);
            return false;
        }
        if (!outputBank.CanAcceptLaunchOutput(out bankStatus))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(MapOutputBankStatus(bankStatus));
            return false;
        }

        // Capacity is grown before the inventory is changed, so the dictionary writes after the
        // removal do not need to grow.
        _projectiles.EnsureCapacity(checked(_projectiles.Count + 1));
        _uses.EnsureCapacity(checked(_uses.Count + (_uses.ContainsKey(actor) ? 0 : 1)));
        var instanceId = _nextInstanceId;
        var velocity = new AbilityVector(
            direction.X * definition.LaunchSpeed,
            direction.Y * definition.LaunchSpeed,
            direction.Z * definition.LaunchSpeed);
        // TryValidateLaunchState already excluded overflow. At tick 100 with fuse 60 and cooldown
        // 20, detonation is at 160 and the actor is ready again at 120.
        var detonatesAt = tick + definition.FuseTicks;
        var projectile = new TimedProjectileSnapshot(instanceId, actor, selected.Item, origin, velocity,
            tick, detonatesAt, null, false);
        var usage = new UseState(input.Sequence, tick + definition.CooldownTicks);
        uint inventoryRevision = 0;
        InventoryMutationError error = default;
        // Removal is conditioned on the revision and slot read before the query. A failure is
        // reported as Conflict with no projectile, use or id written yet.
        if (!_inventories.TryRemoveFromSlotMetadata(actor, invRevision, invSelectedSlot,
                selected.Item, 1, out inventoryRevision, out error))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.Conflict);
            return false;
        }
        // Commit order: the projectile is added, the actor's use is replaced, the id counter
        // advances and the outcome goes to the bank.
        _projectiles.Add(instanceId, projectile);
        _uses[actor] = usage;
        _nextInstanceId++;
        outcome = new TimedProjectileLaunchOutput(TimedProjectileItemStatus.Accepted, inventoryRevision, instanceId, actor,
            selected.Item, invSelectedSlot, origin, velocity, tick, detonatesAt);
        outputBank.CommitLaunchOutput(in outcome);
        return true;
    }

    /// <summary>
    /// Shared admission for owned-output advances. If the bank refuses before the actor using block
    /// starts, actorScope is disposed explicitly, because the using statement would not yet cover
    /// it.
    /// </summary>
    private bool AdvanceToOwnedOutputCore(
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        bool requireCapture,
        in ProjectileCaptureView capture,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileAdvanceOutput outcome)
    {
        RequireRawOwnerThread();
        if (world is null) throw new ArgumentNullException(nameof(world));
        if (outputBank is null) throw new ArgumentNullException(nameof(outputBank));
        using var scope = EnterAdvanceStatusMutation(
            requireCapture, in capture, out var actorScope, out var failureStatus, out _);
        if (!scope.IsEntered)
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(failureStatus);
            return false;
        }
        using var execution = outputBank.EnterExecution();
        if (!outputBank.CanAcceptAdvanceOutput(out var bankStatus))
        {
            actorScope.Dispose();
            outcome = TimedProjectileAdvanceOutput.Rejected(MapOutputBankStatus(bankStatus));
            return false;
        }
        using (actorScope)
        {
            _executing = true;
            try
            {
                return AdvanceToOwnedOutputInternal(instanceId, serverTick, world, requireCapture, in capture, outputBank, out outcome);
            }
            finally { _executing = false; }
        }
    }

    /// <summary>
    /// Owned-output advance body. A still-flying projectile is stored only after the capture and
    /// the bank both still accept it. A detonating one is committed through
    /// TryApplyProjectileDamageToOwnedOutput, which writes the outcome to the bank.
    /// </summary>
    private bool AdvanceToOwnedOutputInternal(
        ulong instanceId,
        ulong tick,
        ITimedProjectileWorldQuery world,
        bool requireCapture,
        in ProjectileCaptureView capture,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileAdvanceOutput outcome)
    {
        if (!TryAdvanceMotionLoop(
                instanceId, tick, world, requireCapture, in capture,
                out var current, out var definition, out var next,
                out var failureStatus, out var failureReason))
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(failureStatus);
            return false;
        }

        if (next!.AdvancedThrough < current.DetonatesAt)
        {
            if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
            {
                outcome = TimedProjectileAdvanceOutput.Rejected(TimedProjectileItemStatus.NotReady);
                return false;
            }
            if (!outputBank.CanAcceptAdvanceOutput(out var bankStatus))
            {
                outcome = TimedProjectileAdvanceOutput.Rejected(MapOutputBankStatus(bankStatus));
                return false;
            }
            _projectiles[instanceId] = next;
            outcome = TimedProjectileAdvanceOutput.Moved(next.InstanceId, next.Owner, next.Item, next.Position, next.Velocity,
                next.SpawnedAt, next.DetonatesAt, next.AdvancedThrough, next.IsStopped);
            outputBank.CommitAdvanceOutput(in outcome);
            return true;
        }

        AbilityActorResourceSnapshot[]? legacyActors = null;
        AbilityActorResourceReadSetView ownedActors = default;
        if (requireCapture)
        {
            if (_actors!.TryCaptureProjectileBlast(this, in capture, _health, out ownedActors) != CoreMemoryStatus.Success)
            {
                outcome = TimedProjectileAdvanceOutput.Rejected(TimedProjectileItemStatus.NotReady);
                return false;
            }
        }
        else
        {
            legacyActors = _actors!.CaptureActorResource(_health);
        }
        try
        {
            if (!TryGatherBlastDamageRequests(
                    current.Owner, in next, definition, tick, world,
                    requireCapture, in capture,
                    legacyActors, in ownedActors,
                    out var damageRequests, out failureStatus, out failureReason))
            {
                outcome = TimedProjectileAdvanceOutput.Rejected(failureStatus);
                return false;
            }

            if (!_actors!.TryApplyProjectileDamageToOwnedOutput(
                    damageRequests,
                    requireCapture,
                    in capture,
                    this,
                    next,
                    tick,
                    in ownedActors,
                    outputBank,
                    out outcome,
                    out var bankStatus))
            {
                // A bank failure reported by the damage apply is mapped first. A stale capture is
                // reported as NotReady, and any other failure as Conflict.
                if (bankStatus != CoreMemoryStatus.Success)
                {
                    outcome = TimedProjectileAdvanceOutput.Rejected(MapOutputBankStatus(bankStatus));
                    return false;
                }
                if (!IsAdvanceCaptureCurrent(requireCapture, in capture))
                {
                    outcome = TimedProjectileAdvanceOutput.Rejected(TimedProjectileItemStatus.NotReady);
                    return false;
                }
                outcome = TimedProjectileAdvanceOutput.Rejected(TimedProjectileItemStatus.Conflict);
                return false;
            }

            _projectiles.Remove(instanceId);
            return true;
        }
        finally { ownedActors.Dispose(); }
    }

    /// <summary>
    /// Maps bank refusal statuses: InvalidArgument becomes Invalid, and every other status becomes
    /// NotReady.
    /// </summary>
    private static TimedProjectileItemStatus MapOutputBankStatus(CoreMemoryStatus status) =>
        status == CoreMemoryStatus.InvalidArgument ? TimedProjectileItemStatus.Invalid : TimedProjectileItemStatus.NotReady;

    /// <summary>
    /// Captured when the instance is constructed, so the constructing thread is the owner for all
    /// raw operations.
    /// </summary>
    private readonly int _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
    private Dictionary<EntityId, UseState> _legacyUses = new();
    /// <summary>
    /// Each access runs RequireUseHistoryRead. Owned mode returns the bank's live map, and access
    /// throws on a wrong thread or retired history. Legacy mode returns the plain dictionary.
    /// </summary>
    private Dictionary<EntityId, UseState> _uses => RequireUseHistoryRead() ? _useHistoryBank!.Live : _legacyUses;
    /// <summary>
    /// Keyed by instance id. RestoreCheckpoint replaces the whole map.
    /// </summary>
    private Dictionary<ulong, TimedProjectileSnapshot> _projectiles = new();
    /// <summary>
    /// Starts at 1, and a value of 1 is part of the fresh-authority test in restore and history
    /// preparation.
    /// </summary>
    private ulong _nextInstanceId = 1;
    /// <summary>
    /// Shared by all mutating entries. Once TryReserveMutations hands out a reservation,
    /// EnterMutation fails until it is released.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();
    /// <summary>
    /// Legacy state 0 admits whenever the authority is open. Owned history admits only in state 2,
    /// on its own thread, while the account's admission is open. States 1, 3, 4 and 5 refuse.
    /// </summary>
    private bool CanAdmitUseHistory => !_closed && (_useHistoryState == 0 ||
        (_useHistoryState == 2 && Environment.CurrentManagedThreadId == _useHistoryThread && _useHistoryAccount!.IsAdmissionOpen));
    /// <summary>
    /// Returns false in legacy mode and true when the owned bank is readable. It throws
    /// InvalidOperationException on the wrong thread, and ObjectDisposedException outside states 2
    /// and 3 or once the bank is detached.
    /// </summary>
    private bool RequireUseHistoryRead()
    {
        if (_useHistoryState == 0) return false;
        if (Environment.CurrentManagedThreadId != _useHistoryThread)
            throw new InvalidOperationException("Owned projectile use history belongs to its authority thread.");
        if (_useHistoryState is not 2 and not 3 || _useHistoryBank is null)
            throw new ObjectDisposedException("Owned projectile use history");
        return true;
    }
    /// <summary>
    /// Quote for owned use history holding 1 to 1,048,576 owners. Slot capacity 2n+3 is charged at
    /// 4 and 32 bytes, doubled for the live and spare maps, plus 288 fixed bytes. For n = 100 the
    /// arrays are 812 and 6496 bytes.
    /// </summary>
    public static long QuoteOwnedUseHistory(int maximumOwners)
    {
        if (maximumOwners is < 1 or > MaximumOwnedProducerItemDefinitions) throw new ArgumentOutOfRangeException(nameof(maximumOwners));
        long capacity = 2L * maximumOwners + 3;
        return checked(288 + 2 * (CoreMemoryAccount.QuoteArray(4 * capacity) + CoreMemoryAccount.QuoteArray(32 * capacity)));
    }
    /// <summary>
    /// Owned history needs a 64-bit process, a core library module version ID equal to one fixed
    /// value, an 8-byte EntityId and a 16-byte UseState with no managed references.
    /// </summary>
    private static bool UseHistoryLayoutSupported => IntPtr.Size == 8 &&
        typeof(object).Assembly.ManifestModule.ModuleVersionId == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb") &&
        Unsafe.SizeOf<EntityId>() == 8 && Unsafe.SizeOf<UseState>() == 16 && !RuntimeHelpers.IsReferenceOrContainsReferences<UseState>();
    /// <summary>
    /// Switches an untouched authority from legacy to owned use history. Repeating the call with
    /// the same account and capacity reports Success or Closed according to the account's
    /// admission. Preparation refuses while any use, projectile, issued id, execution or held
    /// reservation exists.
    /// </summary>
    public CoreMemoryStatus TryPrepareOwnedUseHistory(CoreMemoryAccount originalAccount, int maximumOwners)
    {
        if (!IsRawOwnerThread) return CoreMemoryStatus.WrongThread;
        if (_closed) return CoreMemoryStatus.Closed;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread || (_useHistoryState != 0 && Environment.CurrentManagedThreadId != _useHistoryThread)) return CoreMemoryStatus.WrongThread;
        if (_useHistoryState == 2)
        {
            if (!ReferenceEquals(originalAccount, _useHistoryAccount) || maximumOwners != _useHistoryBank!.MaximumOwners) return CoreMemoryStatus.InvalidArgument;
            return originalAccount.IsAdmissionOpen ? CoreMemoryStatus.Success : CoreMemoryStatus.Closed;
        }
        // State 1 means a preparation is in progress (UnsafeState). Retiring, retired and failed
        // states report Closed.
        if (_useHistoryState != 0) return _useHistoryState == 1 ? CoreMemoryStatus.UnsafeState : CoreMemoryStatus.Closed;
        if (_legacyUses.Count != 0 || _projectiles.Count != 0 || _nextInstanceId != 1 || _executing || _mutations.HasHeldMutationOwnership)
            return CoreMemoryStatus.UnsafeState;
        if (!originalAccount.IsAdmissionOpen) return CoreMemoryStatus.Closed;
        long quote;
        try { quote = QuoteOwnedUseHistory(maximumOwners); }
        catch (ArgumentOutOfRangeException) { return CoreMemoryStatus.InvalidArgument; }
        if (!UseHistoryLayoutSupported) return CoreMemoryStatus.UnsupportedLayout;
        CoreMemoryAccount.Reservation ticket = default;
        var status = originalAccount.TryReserve(quote, out ticket);
        if (status != CoreMemoryStatus.Success) return status;
        // Account, ticket and thread are recorded before the bank is built. State 1 marks the
        // build so it cannot be re-entered.
        _useHistoryAccount = originalAccount; _useHistoryTicket = ticket; _useHistoryThread = Environment.CurrentManagedThreadId; _useHistoryState = 1;
        try
        {
            // If construction throws, state 5 leaves owned history failed: admission stays refused
            // and later preparation calls report Closed.
            _useHistoryBank = new UseHistoryBank(maximumOwners); _useHistoryBank.Initialize(); _useHistoryState = 2; return CoreMemoryStatus.Success;
        }
        catch { _useHistoryState = 5; throw; }
    }
    /// <summary>
    /// Retires owned use history and returns its memory ticket. Legacy mode reports Closed, and a
    /// finished retirement reports Success again. Setting state 3 before the busy check stops new
    /// admissions even when the call returns UnsafeState, so the caller can retry once work
    /// completes.
    /// </summary>
    public CoreMemoryStatus TryRetireOwnedUseHistory()
    {
        if (_useHistoryState == 0) return CoreMemoryStatus.Closed;
        if (Environment.CurrentManagedThreadId != _useHistoryThread) return CoreMemoryStatus.WrongThread;
        if (_useHistoryState == 1) return CoreMemoryStatus.UnsafeState;
        if (_useHistoryState == 4) return CoreMemoryStatus.Success;
        _useHistoryState = 3;
        if (_executing || _mutations.HasHeldMutationOwnership) return CoreMemoryStatus.UnsafeState;
        // The bank is detached before the ticket is released. If the release fails, the state
        // stays 3 and a later call retries the release.
        _useHistoryBank?.Detach(); _useHistoryBank = null; var released = _useHistoryAccount!.TryRelease(_useHistoryTicket);
        if (released != CoreMemoryStatus.Success) return released;
        _useHistoryTicket = default; _useHistoryState = 4; return CoreMemoryStatus.Success;
    }
    /// <summary>
    /// Public constructor with no item cap: passing -1 makes ValidateAndAddItemDefinition skip the
    /// capacity check and leaves the map at default capacity.
    /// </summary>
    public TimedProjectileItemAuthority(
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        IEnumerable<TimedProjectileItemDefinition> items,
        ITimedProjectileLaunchQuery world,
        int maximumProjectiles = 1024,
        uint ticksPerSecond = 20,
        int maximumMotionSteps = 256)
        : this(pack, inventories, actors, health, items, -1, world, maximumProjectiles, ticksPerSecond, maximumMotionSteps)
    {
    }

    /// <summary>
    /// Adds each definition after base validation. A null item list throws, and so does a
    /// definition exceeding the cap or repeating an item.
    /// </summary>
    private TimedProjectileItemAuthority(
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        IEnumerable<TimedProjectileItemDefinition> items,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        int maximumProjectiles,
        uint ticksPerSecond,
        int maximumMotionSteps)
        : this(pack, inventories, actors, health, maximumItemDefinitions, world, maximumProjectiles, ticksPerSecond, maximumMotionSteps)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        foreach (var item in items)
        {
            ValidateAndAddItemDefinition(pack, in item, maximumItemDefinitions);
        }
    }
    /// <summary>
    /// Base validation. Inventory, actors and world must be non-null, and the pack must be the same
    /// instance as the actor authority's pack set. Projectile and step caps must be positive and
    /// the tick rate non-zero, and health must name a stat whose minimum becomes the defeated
    /// threshold.
    /// </summary>
    private TimedProjectileItemAuthority(
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        int maximumProjectiles,
        uint ticksPerSecond,
        int maximumMotionSteps)
    {
        if (pack is null) throw new ArgumentNullException(nameof(pack));
        _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        if (!ReferenceEquals(pack, actors.PackSet))
            throw new ArgumentException("Projectile and actor authority must share the frozen pack set.", nameof(actors));
        if (maximumProjectiles <= 0) throw new ArgumentOutOfRangeException(nameof(maximumProjectiles));
        _maximumProjectiles = maximumProjectiles;
        if (ticksPerSecond == 0) throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
        if (maximumMotionSteps <= 0) throw new ArgumentOutOfRangeException(nameof(maximumMotionSteps));
        _ticksPerSecond = ticksPerSecond;
        _maximumMotionSteps = maximumMotionSteps;
        var resource = pack.Content.GetDeclaration(health);
        if (resource.Kind != ContentKind.Stat)
            throw new ArgumentException("Health must reference an active stat.", nameof(health));
        _health = health;
        _defeatedAt = pack.GetStat(resource.Key).Minimum;
        // A positive cap pre-sizes the map to the admitted item count. A cap of zero or -1 uses
        // default capacity.
        _items = maximumItemDefinitions > 0
            ? new Dictionary<ContentHandle, TimedProjectileItemDefinition>(maximumItemDefinitions)
            : new Dictionary<ContentHandle, TimedProjectileItemDefinition>();
    }
    /// <summary>
    /// Stores a field-by-field copy after checking that the handle names an item. A new item beyond
    /// a non-negative cap throws InvalidOperationException; a repeated item skips that check and
    /// Dictionary.Add throws ArgumentException.
    /// </summary>
    private void ValidateAndAddItemDefinition(
        ActiveWorldPackSet pack, in TimedProjectileItemDefinition item,
        int maximumItemDefinitions)
    {
        var copy = new TimedProjectileItemDefinition(item.Item, item.Damage, item.BlastRadius, item.LaunchSpeed, item.Gravity,
            item.CollisionRadius, item.CooldownTicks, item.FuseTicks);
        if (pack.Content.GetDeclaration(item.Item).Kind != ContentKind.Item)
            throw new ArgumentException("Projectile definition must reference an active item.", nameof(item));
        if (maximumItemDefinitions >= 0 && !_items.ContainsKey(item.Item) &&
            _items.Count >= maximumItemDefinitions)
        {
            throw new InvalidOperationException(
                "Projectile item definition count exceeded admitted producer capacity.");
        }
        _items.Add(item.Item, copy);
    }
    /// <summary>
    /// Returns a new array sorted by instance id, so callers see a stable order regardless of
    /// dictionary enumeration.
    /// </summary>
    public IReadOnlyList<TimedProjectileSnapshot> CaptureProjectiles()
    {
        RequireRawRead();
        var result = new TimedProjectileSnapshot[_projectiles.Count]; int index = 0;
        foreach (var projectile in _projectiles.Values) result[index++] = projectile;
        Array.Sort(result, (left, right) => left.InstanceId.CompareTo(right.InstanceId));
        return Array.AsReadOnly(result);
    }
    /// <summary>
    /// With inventories omitted, only the actor authority binding is compared.
    /// </summary>
    public bool IsBoundTo(AbilityAuthority actors, InventoryStore? inventories = null) =>
        !_closed && ReferenceEquals(_actors, actors) && (inventories is null || ReferenceEquals(_inventories, inventories));
    /// <summary>
    /// Holds the mutation reservation for a publisher. While it is held, execute, advance, capture
    /// and restore fail to enter their mutation scope.
    /// </summary>
    public bool TryReserveMutations(out IDisposable? reservation)
    {
        RequireRawOwnerThread();
        reservation = null;
        return CanAdmitUseHistory && _mutations.TryReserve(out reservation);
    }

    /// <summary>
    /// Legacy launch from a request object. It converts the request with ToInput and shares
    /// admission and completion with ExecuteInput.
    /// </summary>
    public TimedProjectileItemDecision Execute(EntityId actor, TimedProjectileItemRequest request, ulong serverTick)
    {
        RequireRawOwnerThread();
        if (request is null) throw new ArgumentNullException(nameof(request));
        using var scope = EnterExecuteMutation(out var failure);
        if (failure is not null) return failure;
        if (_inventories!.TryEnterInventoryBackingRead() != CoreMemoryStatus.Success)
            return Reject(TimedProjectileItemStatus.NotReady, "Inventory storage is unavailable.");
        if (_actors!.TryEnterActorBackingRead(out var actorScope) != CoreMemoryStatus.Success)
            return Reject(TimedProjectileItemStatus.NotReady, "Actor storage is unavailable.");
        return CompleteExecute(actor, request.ToInput(), serverTick, actorScope);
    }

    /// <summary>
    /// Legacy launch from raw input. Invalid input is rejected before any scope is entered.
    /// </summary>
    public TimedProjectileItemDecision ExecuteInput(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick)
    {
        RequireRawOwnerThread();
        if (!input.IsValid) return Reject(TimedProjectileItemStatus.Invalid, "Throw request input must be valid.");
        using var scope = EnterExecuteMutation(out var failure);
        if (failure is not null) return failure;
        if (_inventories!.TryEnterInventoryBackingRead() != CoreMemoryStatus.Success)
            return Reject(TimedProjectileItemStatus.NotReady, "Inventory storage is unavailable.");
        if (_actors!.TryEnterActorBackingRead(out var actorScope) != CoreMemoryStatus.Success)
            return Reject(TimedProjectileItemStatus.NotReady, "Actor storage is unavailable.");
        return CompleteExecute(actor, in input, serverTick, actorScope);
    }

    /// <summary>
    /// Converts the admission status into a decision. Failure is null exactly when admission was
    /// Accepted.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterExecuteMutation(
        out TimedProjectileItemDecision? failure)
    {
        var scope = EnterExecuteStatusMutation(out var status, out var reason);
        failure = status == TimedProjectileItemStatus.Accepted ? null : Reject(status, reason);
        return scope;
    }

    /// <summary>
    /// Launch admission. It checks closing, then the publication reservation (both NotReady), then
    /// re-entry (Conflict), then use-history admission (NotReady). Failures after entry dispose the
    /// scope before returning default.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterExecuteStatusMutation(
        out TimedProjectileItemStatus failureStatus,
        out string failureReason)
    {
        if (_closed)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile authority is closing.";
            return default;
        }
        var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile mutations are reserved for publication.";
            return default;
        }
        if (_executing)
        {
            scope.Dispose();
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Projectile authority cannot be reentered.";
            return default;
        }
        if (!CanAdmitUseHistory)
        {
            scope.Dispose();
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile use history is unavailable.";
            return default;
        }
        failureStatus = TimedProjectileItemStatus.Accepted;
        failureReason = string.Empty;
        return scope;
    }

    /// <summary>
    /// Takes the actor read scope from the caller and disposes it once the launch body finishes,
    /// with _executing set for the body's duration.
    /// </summary>
    private TimedProjectileItemDecision CompleteExecute(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick,
        AbilityAuthority.ActorBackingReadScope actorScope)
    {
        using (actorScope)
        {
            _executing = true;
            try
            {
                return ExecuteInternal(actor, in input, serverTick);
            }
            finally { _executing = false; }
        }
    }
    /// <summary>
    /// Legacy launch body. The item removal is prepared on a private InventoryStore restored from a
    /// snapshot, so the live store changes only at the final RestoreExact, after every check has
    /// passed.
    /// </summary>
    private TimedProjectileItemDecision ExecuteInternal(EntityId actor,
        in TimedProjectileLaunchInput input, ulong tick)
    {
        if (!actor.IsValid || !input.IsValid || !TryNormalize(input.Direction, out var direction))
            return Reject(TimedProjectileItemStatus.Invalid, "Actor and aim must be valid.");
        uint invRevision = 0;
        int invSelectedSlot = 0;
        ItemStack selected = default;
        if (_actors!.CurrentTick != tick ||
            !_inventories!.TryReadSelectedSlotMetadata(
                actor, out invRevision, out invSelectedSlot, out selected) ||
            !_actors.TryReadActorResourceSnapshot(actor, _health, out var source))
        {
            return Reject(TimedProjectileItemStatus.NotReady, "Actor, inventory and authority tick must be ready.");
        }
        if (!TryValidateLaunchState(
                actor, in input, tick, invRevision, invSelectedSlot,
                in selected, in source,
                out var definition,
                out var state,
                out var message))
        {
            return Reject(state, message);
        }

        if (!_world!.TryGetLaunchOrigin(actor, source.Position, definition.CollisionRadius, out var origin) || !origin.IsFinite)
            return Reject(TimedProjectileItemStatus.NotReady, "A clear authoritative launch origin is unavailable.");

        if (_closed) return Reject(TimedProjectileItemStatus.NotReady, "Projectile authority is closing.");
        if (!MatchesLaunchPreQueryState(
                actor, tick, invRevision, invSelectedSlot, in selected, in source))
        {
            return Reject(TimedProjectileItemStatus.Conflict, "Throw state changed during the world query.");
        }
        // A full inventory snapshot is taken after the query. Its revision must still equal the
        // one read before the world query.
        if (!_inventories.TryGetSnapshot(actor, out var captured) || captured.Revision != invRevision)
            return Reject(TimedProjectileItemStatus.Conflict, "Throw state changed during the world query.");

        // The working copy produces the post-removal snapshot with its new revision. A failed
        // removal leaves the live inventory untouched.
        var working = new InventoryStore();
        working.RestoreExact(captured);
        InventorySnapshot inventory = default;
        InventoryMutationError error = default;
        if (!working.TryRemoveFromSlot(actor, captured.Revision, captured.SelectedHotbarSlot,
                selected.Item, 1, out inventory, out error))
        {
            return Reject(TimedProjectileItemStatus.Conflict, "Throw inventory preparation failed.");
        }

        var velocity = new AbilityVector(
            direction.X * definition.LaunchSpeed,
            direction.Y * definition.LaunchSpeed,
            direction.Z * definition.LaunchSpeed);
        var projectile = new TimedProjectileSnapshot(_nextInstanceId, actor, selected.Item, origin, velocity,
            tick, tick + definition.FuseTicks, null, false);
        var decision = new TimedProjectileItemDecision(
            TimedProjectileItemStatus.Accepted, string.Empty, inventory, projectile);
        var usage = new UseState(input.Sequence, tick + definition.CooldownTicks);

        // All fallible preparation is done. Capacity is ensured before the live inventory,
        // projectile map, use history and id counter are written.
        _projectiles.EnsureCapacity(checked(_projectiles.Count + 1));
        _uses.EnsureCapacity(checked(_uses.Count + (_uses.ContainsKey(actor) ? 0 : 1)));
        _inventories.RestoreExact(inventory);
        _projectiles.Add(_nextInstanceId, projectile);
        _uses[actor] = usage;
        _nextInstanceId++;
        return decision;
    }
    // Validations that need no world query.
    private bool TryValidateLaunchState(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong tick,
        uint invRevision,
        int invSelectedSlot,
        in ItemStack selected,
        in AbilityActorResourceSnapshot source,
        out TimedProjectileItemDefinition definition,
        out TimedProjectileItemStatus failureStatus,
        out string failureReason)
    {
        definition = default;
        // The client's expected inventory revision and selected slot must match the current ones,
        // or the request is stale (Conflict).
        if (invRevision != input.ExpectedInventoryRevision || invSelectedSlot != input.SelectedSlot)
        {
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Throw inventory snapshot is stale.";
            return false;
        }
        if (selected.IsEmpty || !_items.TryGetValue(selected.Item, out definition))
        {
            failureStatus = TimedProjectileItemStatus.Invalid;
            failureReason = "Selected item does not support timed projectiles.";
            return false;
        }
        // The source must have a finite position and hold health above the defeated threshold.
        if (!source.Position.IsFinite || !source.HasResource || source.Value <= _defeatedAt)
        {
            failureStatus = TimedProjectileItemStatus.Invalid;
            failureReason = "Throw source must be alive and positioned.";
            return false;
        }
        // The sequence must strictly increase per actor, and the tick must have reached ReadyAt.
        // With last sequence 7 and ReadyAt 120, sequence 7 is refused, sequence 8 at tick 119 is
        // refused, and sequence 8 at tick 120 passes.
        if (_uses.TryGetValue(actor, out var state) && (input.Sequence <= state.Sequence || tick < state.ReadyAt))
        {
            failureStatus = TimedProjectileItemStatus.Conflict;
            failureReason = "Throw sequence was replayed or is cooling down.";
            return false;
        }
        // Guards the inventory revision, both tick sums and the next instance id before any of
        // them is used. Testing against the larger of cooldown and fuse covers both additions at
        // once.
        if (invRevision == uint.MaxValue ||
            tick > ulong.MaxValue - Math.Max(definition.CooldownTicks, definition.FuseTicks) ||
            _nextInstanceId == ulong.MaxValue)
        {
            failureStatus = TimedProjectileItemStatus.Invalid;
            failureReason = "Throw revision, time or instance identity would overflow.";
            return false;
        }
        if (_projectiles.Count >= _maximumProjectiles)
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Active projectile capacity is exhausted.";
            return false;
        }
        // A full owned history refuses only actors it has not seen yet; actors already recorded
        // can still launch.
        if (_useHistoryBank is not null && _uses.Count == _useHistoryBank.MaximumOwners && !_uses.ContainsKey(actor))
        {
            failureStatus = TimedProjectileItemStatus.NotReady;
            failureReason = "Projectile use history capacity is exhausted.";
            return false;
        }
        failureStatus = TimedProjectileItemStatus.Accepted;
        failureReason = string.Empty;
        return true;
    }
    /// <summary>
    /// Re-reads the tick, the selected slot's revision, index and stack, and the source actor's
    /// health snapshot. All must equal the values read before the world query.
    /// </summary>
    private bool MatchesLaunchPreQueryState(
        EntityId actor,
        ulong tick,
        uint invRevision,
        int invSelectedSlot,
        in ItemStack selected,
        in AbilityActorResourceSnapshot source)
    {
        uint revision = 0;
        int slot = 0;
        ItemStack current = default;
        return _actors!.CurrentTick == tick &&
            _inventories!.TryReadSelectedSlotMetadata(
                actor, out revision, out slot, out current) &&
            revision == invRevision && slot == invSelectedSlot && current == selected &&
            _actors.MatchesActorResourceSnapshot(source);
    }
    /// <summary>
    /// Rejects non-finite or zero vectors. It divides by the largest absolute component before
    /// squaring to avoid overflow. For (0,3,4): (0,0.75,1), length 1.25, result (0,0.6,0.8).
    /// </summary>
    private static bool TryNormalize(AbilityVector input, out AbilityVector direction)
    {
        direction = default;
        if (!input.IsFinite || input.IsZero) return false;
        var longest = Math.Max(Math.Abs(input.X), Math.Max(Math.Abs(input.Y), Math.Abs(input.Z)));
        var x = input.X / longest;
        var y = input.Y / longest;
        var z = input.Z / longest;
        var length = Math.Sqrt(x * x + y * y + z * z);
        direction = new(x / length, y / length, z / length);
        return direction.IsFinite;
    }
    private static TimedProjectileItemDecision Reject(TimedProjectileItemStatus status, string message) =>
        new(status, message, null, null);

    /// <summary>
    /// Holds two pending tickets of one producer quote from a single account. Each ordinal claims
    /// its ticket and builds one authority, and TryClose releases whatever is still pending.
    /// </summary>
    internal readonly struct OwnedProducerConstructionEscrow
    {
        private readonly CoreMemoryAccount? _account;
        private readonly CoreMemoryAccount.Reservation _first;
        private readonly CoreMemoryAccount.Reservation _second;
        private readonly int _maximumItemDefinitions;

        internal OwnedProducerConstructionEscrow(
            CoreMemoryAccount account,
            CoreMemoryAccount.Reservation first,
            CoreMemoryAccount.Reservation second,
            int maximumItemDefinitions)
        {
            _account = account;
            _first = first;
            _second = second;
            _maximumItemDefinitions = maximumItemDefinitions;
        }

        /// <summary>
        /// A default escrow has no account and reports unassigned.
        /// </summary>
        internal bool IsAssigned => _account is not null;
        internal int MaximumItemDefinitions => _maximumItemDefinitions;
        /// <summary>
        /// Selects ticket 0 or 1 for the owning account. The unsigned cast turns a negative ordinal
        /// into a large value, so -1 is rejected together with anything above 1.
        /// </summary>
        private bool TrySelectTicket(
            CoreMemoryAccount originalAccount,
            int ordinal,
            out CoreMemoryAccount.Reservation ticket)
        {
            ticket = default;
            if (_account is null || !ReferenceEquals(_account, originalAccount) ||
                (uint)ordinal > 1 || _maximumItemDefinitions is < 0 or > MaximumOwnedProducerItemDefinitions)
            {
                return false;
            }
            ticket = ordinal == 0 ? _first : _second;
            return true;
        }

        /// <summary>
        /// Claims the selected pending ticket, returning the claim status on failure, then
        /// constructs with the escrow's item cap. A constructor exception releases the claimed
        /// ticket.
        /// </summary>
        internal CoreMemoryStatus TryCreate(
            CoreMemoryAccount originalAccount,
            int ordinal,
            ActiveWorldPackSet pack,
            InventoryStore inventories,
            AbilityAuthority actors,
            ContentHandle health,
            IEnumerable<TimedProjectileItemDefinition> items,
            ITimedProjectileLaunchQuery world,
            out TimedProjectileItemAuthority? authority,
            int maximumProjectiles = 1024,
            uint ticksPerSecond = 20,
            int maximumMotionSteps = 256)
        {
            authority = null;
            if (!TrySelectTicket(originalAccount, ordinal, out var ticket))
                return CoreMemoryStatus.InvalidArgument;
            var status = _account!.TryClaimPending(ticket);
            if (status != CoreMemoryStatus.Success) return status;
            return TryConstructAdmittedProducer(
                _account, ticket, pack, inventories, actors, health, items,
                _maximumItemDefinitions, world, out authority,
                maximumProjectiles, ticksPerSecond, maximumMotionSteps);
        }
        /// <summary>
        /// Validates the input bank against the escrow's item cap before claiming, so a rejected
        /// bank leaves the ticket pending.
        /// </summary>
        internal CoreMemoryStatus TryCreateWithOwnedInput(
            CoreMemoryAccount originalAccount,
            int ordinal,
            ActiveWorldPackSet pack,
            InventoryStore inventories,
            AbilityAuthority actors,
            ContentHandle health,
            TimedProjectileOwnedInputBank inputBank,
            ITimedProjectileLaunchQuery world,
            out TimedProjectileItemAuthority? authority,
            int maximumProjectiles = 1024,
            uint ticksPerSecond = 20,
            int maximumMotionSteps = 256)
        {
            authority = null;
            if (!TrySelectTicket(originalAccount, ordinal, out var ticket))
                return CoreMemoryStatus.InvalidArgument;
            var validation = ValidateOwnedInputForProducer(
                originalAccount, inputBank!, _maximumItemDefinitions);
            if (validation != CoreMemoryStatus.Success) return validation;
            var status = _account!.TryClaimPending(ticket);
            if (status != CoreMemoryStatus.Success) return status;
            return TryConstructAdmittedProducerFromOwnedInput(
                _account, ticket, pack, inventories, actors, health, inputBank!,
                _maximumItemDefinitions, world, out authority,
                maximumProjectiles, ticksPerSecond, maximumMotionSteps);
        }

        /// <summary>
        /// Attempts both releases. A Closed result counts as success. When the first release
        /// succeeds or is Closed, the second's status decides; otherwise the first's failure is
        /// returned.
        /// </summary>
        internal CoreMemoryStatus TryClose()
        {
            if (_account is null) return CoreMemoryStatus.Success;
            if (!_account.IsOwnerThread) return CoreMemoryStatus.WrongThread;
            var first = _account.TryReleasePending(_first);
            var second = _account.TryReleasePending(_second);
            if (first is CoreMemoryStatus.Success or CoreMemoryStatus.Closed)
                return second is CoreMemoryStatus.Closed ? CoreMemoryStatus.Success : second;
            return first;
        }
    }

    /// <summary>
    /// Fixed 16-byte reservation charged for a raw-retirement authority.
    /// </summary>
    public static long QuoteRawRetirementMetadata() => 16;
    // Raw mutations and retirement are owner-thread only.
    private bool IsRawOwnerThread => Thread.CurrentThread.ManagedThreadId == _ownerThreadId;
    /// <summary>
    /// True once TryRetire has dropped the actor, inventory and world references.
    /// </summary>
    public bool IsRetired => _actors is null && _inventories is null && _world is null;
    /// <summary>
    /// Closes the authority for good. Setting _closed first makes new work fail even when the call
    /// returns UnsafeState because an operation or reservation is active or owned use history is
    /// not yet retired. A later call retries the cleanup.
    /// </summary>
    public CoreMemoryStatus TryRetire()
    {
        if (!IsRawOwnerThread) return CoreMemoryStatus.WrongThread;
        _closed = true;
        if (_executing || _mutations.HasHeldMutationOwnership ||
            (_useHistoryState != 0 && _useHistoryState != 4))
        {
            return CoreMemoryStatus.UnsafeState;
        }
        // Clears the definitions, legacy use history and projectiles, and drops the references
        // that IsRetired tests.
        _items.Clear(); _legacyUses.Clear(); _projectiles.Clear(); _world = null; _inventories = null; _actors = null;
        return CoreMemoryStatus.Success;
    }
    private void RequireRawOwnerThread()
    {
        if (!IsRawOwnerThread)
            throw new InvalidOperationException("Projectile authority must be used on its owner thread.");
    }
    /// <summary>
    /// Owner-thread check plus a closed check. Raw reads after TryRetire throw
    /// ObjectDisposedException.
    /// </summary>
    private void RequireRawRead()
    {
        RequireRawOwnerThread();
        if (_closed) throw new ObjectDisposedException(nameof(TimedProjectileItemAuthority));
    }
    /// <summary>
    /// Publication is allowed only on the owner thread, while open, and for the actor authority
    /// this instance is bound to.
    /// </summary>
    internal bool CanPublishProjectileFor(AbilityAuthority owner) => IsRawOwnerThread && !_closed && ReferenceEquals(_actors, owner);
    internal bool TryGetActor(EntityId actor, out AbilityActorRuntimeSnapshot snapshot) => _actors!.TryGetActor(actor, out snapshot);
    /// <summary>
    /// Reserves the fixed raw-retirement ticket and then builds with the uncapped public
    /// constructor. A constructor exception releases the ticket and is rethrown.
    /// </summary>
    public static CoreMemoryStatus TryCreateWithOwnedRawRetirement(
        CoreMemoryAccount originalAccount,
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        IEnumerable<TimedProjectileItemDefinition> items,
        ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority? authority,
        int maximumProjectiles = 1024,
        uint ticksPerSecond = 20,
        int maximumMotionSteps = 256)
    {
        authority = null;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (IntPtr.Size != 8) return CoreMemoryStatus.UnsupportedLayout;

        CoreMemoryAccount.Reservation ticket = default;
        var reserve = originalAccount.TryReserve(QuoteRawRetirementMetadata(), out ticket);
        if (reserve != CoreMemoryStatus.Success) return reserve;
        try
        {
            authority = new TimedProjectileItemAuthority(
                pack, inventories, actors, health, items, world, maximumProjectiles,
                ticksPerSecond, maximumMotionSteps);
            return CoreMemoryStatus.Success;
        }
        catch
        {
            originalAccount.TryRelease(ticket);
            throw;
        }
    }
    /// <summary>
    /// Reserves two pending raw-retirement tickets for an escrow, which must be 56 bytes in a
    /// 64-bit process.
    /// </summary>
    internal static CoreMemoryStatus TryReserveRawRetirementPair(
        CoreMemoryAccount originalAccount,
        out RawRetirementEscrow escrow)
    {
        escrow = default;
        if (originalAccount is null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (IntPtr.Size != 8 || Unsafe.SizeOf<RawRetirementEscrow>() != 56)
            return CoreMemoryStatus.UnsupportedLayout;

        CoreMemoryAccount.Reservation first = default;
        CoreMemoryAccount.Reservation second = default;
        var original = originalAccount.TryReservePendingPair(QuoteRawRetirementMetadata(), out first, out second);
        if (original != CoreMemoryStatus.Success) return original;
        escrow = new(originalAccount, first, second);
        return CoreMemoryStatus.Success;
    }
    /// <summary>
    /// Raw-retirement counterpart of the producer escrow. It holds two pending 16-byte tickets from
    /// one account, and each ordinal builds one uncapped authority.
    /// </summary>
    internal readonly struct RawRetirementEscrow
    {
        private readonly CoreMemoryAccount? _account;
        private readonly CoreMemoryAccount.Reservation _first;
        private readonly CoreMemoryAccount.Reservation _second;
        internal RawRetirementEscrow(CoreMemoryAccount account, CoreMemoryAccount.Reservation first, CoreMemoryAccount.Reservation second)
        {
            _account = account; _first = first; _second = second;
        }
        internal bool IsAssigned => _account is not null;
        /// <summary>
        /// The ordinal must be 0 or 1 for the owning account. The pending ticket is claimed before
        /// construction and released if the constructor throws.
        /// </summary>
        internal CoreMemoryStatus TryCreate(
            CoreMemoryAccount originalAccount,
            int ordinal,
            ActiveWorldPackSet pack,
            InventoryStore inventories,
            AbilityAuthority actors,
            ContentHandle health,
            IEnumerable<TimedProjectileItemDefinition> items,
            ITimedProjectileLaunchQuery world,
            out TimedProjectileItemAuthority? authority,
            int maximumProjectiles = 1024,
            uint ticksPerSecond = 20,
            int maximumMotionSteps = 256)
        {
            authority = null;
            if (_account is null || !ReferenceEquals(_account, originalAccount) || (uint)ordinal > 1)
                return CoreMemoryStatus.InvalidArgument;
            if (IntPtr.Size != 8) return CoreMemoryStatus.UnsupportedLayout;
            var ticket = ordinal == 0 ? _first : _second;
            var status = _account.TryClaimPending(ticket);
            if (status != CoreMemoryStatus.Success) return status;
            try
            {
                authority = new TimedProjectileItemAuthority(
                    pack, inventories, actors, health, items, world, maximumProjectiles,
                    ticksPerSecond, maximumMotionSteps);
                return CoreMemoryStatus.Success;
            }
            catch
            {
                _account.TryRelease(ticket);
                throw;
            }
        }
        /// <summary>
        /// Same release rule as the producer escrow: both tickets are attempted, Closed counts as
        /// success, and the first ticket's failure takes precedence.
        /// </summary>
        internal CoreMemoryStatus TryClose()
        {
            if (_account is null) return CoreMemoryStatus.Success;
            if (!_account.IsOwnerThread) return CoreMemoryStatus.WrongThread;
            var first = _account.TryReleasePending(_first);
            var second = _account.TryReleasePending(_second);
            if (first is CoreMemoryStatus.Success or CoreMemoryStatus.Closed)
                return second is CoreMemoryStatus.Closed ? CoreMemoryStatus.Success : second;
            return first;
        }
    }
    /// <summary>
    /// Fixed-capacity use history. Live serves reads and writes, and Spare is filled by restore and
    /// swapped in by PublishRestore. Both maps are pre-sized to MaximumOwners, and Detach drops
    /// them.
    /// </summary>
    private sealed class UseHistoryBank
    {
        internal readonly int MaximumOwners; internal Dictionary<EntityId, UseState> Live = null!; internal Dictionary<EntityId, UseState> Spare = null!;
        internal UseHistoryBank(int maximumOwners) => MaximumOwners = maximumOwners;
        internal void Initialize() { Live = new(MaximumOwners); Spare = new(MaximumOwners); }
        internal void PublishRestore() { (Live, Spare) = (Spare, Live); }
        internal void Detach() => Live = Spare = null!;
    }
    /// <summary>
    /// Per-actor launch record: Sequence is the last accepted request sequence, and ReadyAt is the
    /// first tick at which another launch is allowed.
    /// </summary>
    private readonly struct UseState
    {
        public UseState(ulong sequence, ulong readyAt)
        { Sequence = sequence; ReadyAt = readyAt; }
        public ulong Sequence { get; }
        public ulong ReadyAt { get; }
    }
}
