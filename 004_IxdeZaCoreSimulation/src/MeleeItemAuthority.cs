/*
 * Decides and applies one melee hit per Execute call, on the thread that built the instance.
 * ExecuteCore runs a fixed chain of cheap checks: matching tick, present actor, target and
 * inventory, matching revisions and hotbar slot, a melee definition for the held item, both sides
 * above the health minimum, a newer sequence with the cooldown elapsed, and range. Only then does
 * it ask the world query about legality and line of sight, apply damage through the ability
 * authority and record the actor's cooldown. Dispose can run during an Execute, so _executing and
 * _closed together defer detaching the dependencies until Execute unwinds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Synchronous owner-thread combat decision.</summary>
public sealed class MeleeItemAuthority : IDisposable
{
    /// <summary>
    /// Keyed by item handle; a duplicate item in the constructor's list makes Add throw.
    /// </summary>
    private readonly Dictionary<ContentHandle, MeleeItemDefinition> _items = new Dictionary<ContentHandle, MeleeItemDefinition>();
    /// <summary>
    /// Per actor: the last accepted sequence and the first tick at which that actor's next swing
    /// may land.
    /// </summary>
    private readonly Dictionary<EntityId, UseState> _uses = new Dictionary<EntityId, UseState>();
    /// <summary>
    /// Captured at construction; Execute and Dispose throw when called from any other thread.
    /// </summary>
    private readonly int _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
    private InventoryStore _inventories;
    private AbilityAuthority _actors;
    private readonly ContentHandle _health;
    /// <summary>
    /// Health at or below this stat minimum counts as defeated; with minimum 0, a side at 0 cannot
    /// swing or be hit, and a hit leaving 0 reports defeated.
    /// </summary>
    private readonly int _defeatedAt;
    private IMeleeWorldQuery _world;
    private bool _closed;
    private bool _executing;

    public MeleeItemAuthority(ActiveWorldPackSet pack, InventoryStore inventories, AbilityAuthority actors, ContentHandle healthResource, IEnumerable<MeleeItemDefinition> items, IMeleeWorldQuery world)
    {
        if (pack == null) { throw new ArgumentNullException(nameof(pack)); }
        _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        // Reference check: the pack must be the same instance the ability authority holds, not
        // merely an equal one.
        if (!ReferenceEquals(pack, actors.PackSet))
        {
            throw new ArgumentException("Melee and ability authority must share the same frozen pack set.", nameof(actors));
        }
        _world = world ?? throw new ArgumentNullException(nameof(world));
        ContentDeclaration health = pack.Content.GetDeclaration(healthResource);
        if (health.Kind != ContentKind.Stat)
        {
            throw new ArgumentException("Health mapping must reference an active stat.", nameof(healthResource));
        }
        _health = healthResource;
        _defeatedAt = pack.GetStat(health.Key).Minimum;
        if (items == null) { throw new ArgumentNullException(nameof(items)); }
        foreach (MeleeItemDefinition definition in items)
        {
            // A new definition is built from the caller's fields and stored, so the dictionary
            // keeps no reference to the caller's instance.
            MeleeItemDefinition copy = new MeleeItemDefinition(definition.Item, definition.Damage, definition.Range, definition.CooldownTicks);
            if (pack.Content.GetDeclaration(definition.Item).Kind != ContentKind.Item)
            {
                throw new ArgumentException("Melee definition must reference an active item.", nameof(items));
            }
            _items.Add(definition.Item, copy);
        }
    }

    /// <summary>
    /// True once dependencies are detached, either in Dispose or at the end of the Execute during
    /// which Dispose ran.
    /// </summary>
    public bool IsRetired { get { return _actors == null; } }

    public MeleeItemDecision Execute(EntityId actor, MeleeItemRequest command, ulong serverTick)
    {
        RequireOwnerThread();
        if (command == null) { throw new ArgumentNullException(nameof(command)); }
        if (_closed) { return Reject(MeleeItemStatus.NotReady, "Melee authority is closing."); }
        // Blocks reentry, for example a world-query callback calling Execute again; the nested
        // call gets Conflict.
        if (_executing) { return Reject(MeleeItemStatus.Conflict, "A melee operation is already active."); }
        _executing = true;
        try
        {
            return ExecuteCore(actor, command, serverTick);
        }
        finally
        {
            _executing = false;
            // Dispose during this call only set _closed, so detaching happens here and ExecuteCore
            // never sees nulled fields partway through.
            if (_closed) { DetachDependencies(); }
        }
    }

    public void Dispose()
    {
        RequireOwnerThread();
        _closed = true;
        // While an Execute is running, Dispose only marks the authority closed and leaves the
        // detaching to Execute.
        if (!_executing) { DetachDependencies(); }
    }

    private void RequireOwnerThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
        {
            throw new InvalidOperationException("Melee authority must be used on its owner thread.");
        }
    }

    private void DetachDependencies()
    {
        _items.Clear();
        _uses.Clear();
        _world = null;
        _inventories = null;
        _actors = null;
    }

    private MeleeItemDecision ExecuteCore(EntityId actor, MeleeItemRequest command, ulong serverTick)
    {
        if (!actor.IsValid) { return Reject(MeleeItemStatus.Invalid, "Actor must be valid."); }
        // Equality is required, so a request for a past or future tick is rejected until the
        // ability authority sits exactly on serverTick.
        if (_actors.CurrentTick != serverTick) { return Reject(MeleeItemStatus.NotReady, "Advance ability authority to the melee tick first."); }
        if (actor == command.Target) { return Reject(MeleeItemStatus.Invalid, "Self melee is not supported."); }
        InventorySnapshot inventory;
        AbilityActorRuntimeSnapshot left;
        AbilityActorRuntimeSnapshot right;
        if (!_inventories.TryGetSnapshot(actor, out inventory) || !_actors.TryGetActor(actor, out left) || !_actors.TryGetActor(command.Target, out right))
        {
            return Reject(MeleeItemStatus.NotReady, "Melee actor, target or inventory is unavailable.");
        }
        // The inventory revision, the selected slot and the target's ability revision must all
        // still match what the request was built from.
        if (inventory.Revision != command.ExpectedInventoryRevision || inventory.SelectedHotbarSlot != command.SelectedSlot || right.AbilityState.Revision != command.ExpectedTargetRevision)
        {
            return Reject(MeleeItemStatus.Conflict, "Melee snapshot is stale.");
        }
        ItemStack stack = inventory.GetSlot(inventory.SelectedHotbarSlot);
        MeleeItemDefinition weapon;
        if (stack.IsEmpty || !_items.TryGetValue(stack.Item, out weapon))
        {
            return Reject(MeleeItemStatus.Invalid, "Selected item does not support melee.");
        }
        int source;
        int target;
        // A missing health resource on either side counts as not alive.
        if (!left.TryGetResource(_health, out source) || source <= _defeatedAt || !right.TryGetResource(_health, out target) || target <= _defeatedAt)
        {
            return Reject(MeleeItemStatus.Invalid, "Melee source and target must be alive.");
        }
        UseState previous;
        // Only applies after a first accepted swing. With previous sequence 5 ready at tick 110,
        // sequence 5 is rejected, sequence 6 at tick 109 is rejected, and sequence 6 at tick 110
        // passes.
        if (_uses.TryGetValue(actor, out previous) && (command.Sequence <= previous.Sequence || serverTick < previous.ReadyAt))
        {
            return Reject(MeleeItemStatus.Conflict, "Melee sequence was replayed or is cooling down.");
        }
        // Keeps serverTick + CooldownTicks, stored below, from wrapping past ulong.MaxValue.
        if (serverTick > ulong.MaxValue - weapon.CooldownTicks)
        {
            return Reject(MeleeItemStatus.Invalid, "Melee cooldown tick overflow.");
        }
        double dx = left.Position.X - right.Position.X;
        double dy = left.Position.Y - right.Position.Y;
        double dz = left.Position.Z - right.Position.Z;
        // Squared distance against squared range avoids a square root; range 2 with offset (1,1,1)
        // gives 3 ≤ 4, in range. A NaN coordinate yields NaN and is rejected.
        double distance2 = dx * dx + dy * dy + dz * dz;
        if (double.IsNaN(distance2) || distance2 > weapon.Range * weapon.Range)
        {
            return Reject(MeleeItemStatus.Invalid, "Melee target is out of range, obstructed or not legal.");
        }
        // The world query may dispose this authority, so _closed is checked after each call before
        // its answer is trusted.
        bool legal = _world.IsLegalTarget(actor, command.Target);
        if (_closed) { return Reject(MeleeItemStatus.NotReady, "Melee authority is closing."); }
        if (!legal) { return Reject(MeleeItemStatus.Invalid, "Melee target is out of range, obstructed or not legal."); }
        bool visible = _world.HasLineOfSight(actor, left.Position, command.Target, right.Position);
        if (_closed) { return Reject(MeleeItemStatus.NotReady, "Melee authority is closing."); }
        if (!visible) { return Reject(MeleeItemStatus.Invalid, "Melee target is out of range, obstructed or not legal."); }
        AbilityActorRuntimeSnapshot after;
        int remaining;
        // Damage is applied only if the target's revision still equals the expected one; otherwise
        // the swing is a Conflict and no cooldown is recorded.
        if (!_actors.TryApplyDirectDamage(command.Target, command.ExpectedTargetRevision, _health, weapon.Damage, out after, out remaining))
        {
            return Reject(MeleeItemStatus.Conflict, "Melee target changed before damage publication.");
        }
        // Recorded only after damage lands, so a rejected attempt does not use up its sequence
        // number or start a cooldown.
        _uses[actor] = new UseState(command.Sequence, serverTick + weapon.CooldownTicks);
        // Reuses target for the post-damage health; a null snapshot counts as not defeated.
        bool defeated = after != null && after.TryGetResource(_health, out target) && target <= _defeatedAt;
        return new MeleeItemDecision(MeleeItemStatus.Accepted, string.Empty, after, remaining, defeated);
    }

    /// <summary>
    /// Every rejection carries no snapshot, zero remaining and not defeated.
    /// </summary>
    private static MeleeItemDecision Reject(MeleeItemStatus status, string message)
    { return new MeleeItemDecision(status, message, null, 0, false); }

    private readonly struct UseState
    {
        public UseState(ulong sequence, ulong readyAt) { Sequence = sequence; ReadyAt = readyAt; }
        public ulong Sequence { get; }
        public ulong ReadyAt { get; }
    }
}
