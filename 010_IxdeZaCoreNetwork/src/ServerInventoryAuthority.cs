/*
 * Runs one actor's world command at a time through the shared command bus and turns the outcome
 * into a decision: the command result plus, for drop commands, a drop delta built from the
 * server's own drop store. Execute refuses to start unless the queue is empty, then submits the
 * command, executes it at once and checks that the result carries its own ticket. Inventories are
 * created on first use with the slot counts fixed at construction. The drop-store revision read
 * before execution is the base every delta is measured from.
 */
using System;
using IxdeZa.Core.Application;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

/// <summary>
/// Server-owned inventory/hotbar and authoritative command queue.
/// Command results and deterministic drop deltas are the only value returned
/// to connection code; clients never supply drop/item records.
/// </summary>
public sealed class ServerInventoryAuthority
{
    private readonly WorldCommandBus _commands;
    private readonly InventoryStore _inventories;
    private readonly DroppedItemStore _drops;
    private readonly IEntityIdAllocator _entities;
    private readonly int _inventorySlotCount;
    private readonly int _hotbarSlotCount;

    public ServerInventoryAuthority(
        WorldCommandBus commands,
        InventoryStore inventories,
        DroppedItemStore drops,
        IEntityIdAllocator entities,
        int inventorySlotCount,
        int hotbarSlotCount)
    {
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
        _drops = drops ?? throw new ArgumentNullException(nameof(drops));
        _entities = entities ?? throw new ArgumentNullException(nameof(entities));
        if (inventorySlotCount <= 0) {
            throw new ArgumentOutOfRangeException(nameof(inventorySlotCount));
        }
        // The hotbar must have between 1 and inventorySlotCount slots, so a hotbar of 9 needs an
        // inventory of at least 9.
        if (hotbarSlotCount <= 0 || hotbarSlotCount > inventorySlotCount) {
            throw new ArgumentOutOfRangeException(nameof(hotbarSlotCount));
        }
        _inventorySlotCount = inventorySlotCount;
        _hotbarSlotCount = hotbarSlotCount;
    }

    public ulong AllocateActorId() => _entities.Allocate().Value;

    /// <summary>
    /// Creates the inventory only when none exists, then reads it back. Repeat calls return the
    /// stored snapshot, and actor 0 throws through ParseActor.
    /// </summary>
    public InventorySnapshot EnsureActorInventory(ulong actorId)
    {
        var actor = ParseActor(actorId);
        if (!_inventories.TryGetSnapshot(actor, out var snapshot)) {
            _inventories.Create(actor, _inventorySlotCount, _hotbarSlotCount);
            // A store that cannot read back what it just created is treated as broken rather than
            // returning an empty snapshot.
            if (!_inventories.TryGetSnapshot(actor, out snapshot)) {
                throw new InvalidOperationException("Created inventory could not be read.");
            }
        }
        return snapshot;
    }

    public bool TryGetInventory(ulong actorId, out InventorySnapshot inventory)
    {
        inventory = null!;
        // Actor 0 gives false here instead of throwing, unlike EnsureActorInventory.
        if (actorId == 0) {
            return false;
        }
        return _inventories.TryGetSnapshot(new EntityId(actorId), out inventory!);
    }

    public DroppedItemSetSnapshot CaptureDrops() => _drops.CaptureSnapshot();

    /// <summary>
    /// Executes a validated request through the normal command queue. The
    /// returned delta contains authoritative records, not client assertions.
    /// </summary>
    public ServerInventoryDecision Execute(ulong actorId, IWorldCommand command)
    {
        if (command is null) {
            throw new ArgumentNullException(nameof(command));
        }
        if (actorId == 0) {
            return new ServerInventoryDecision(
                WorldCommandResult.Reject(0, WorldCommandStatus.AuthenticationRequired, "Actor ID is invalid."),
                null);
        }
        // Execute needs the queue to be empty, because it runs the next queued item right after
        // submitting and must find its own command there.
        if (_commands.PendingCount != 0) {
            return new ServerInventoryDecision(
                WorldCommandResult.Reject(0, WorldCommandStatus.Busy, "Authoritative command queue is not idle."),
                null);
        }

        // Makes sure the actor has an inventory before any command touches it.
        EnsureActorInventory(actorId);
        // Read before execution so the delta can state the revision it starts from.
        var baseRevision = _drops.Revision;
        // The pickup target is captured now because after a successful pickup it is no longer in
        // the store and could not be looked up.
        DroppedItemSnapshot? pickupItem = command is PickupDropCommand pickup &&
            _drops.TryGet(pickup.DropEntity, out var item) ? item : null;

        // The context is marked authenticated because actor 0 was already rejected above.
        var submission = _commands.Submit(
            new WorldCommandContext(actorId, authenticated: true),
            command);
        if (!submission.Accepted) {
            return new ServerInventoryDecision(
                WorldCommandResult.Reject(0, submission.Status, "Authoritative command queue rejected the request."),
                null);
        }
        // A failed dequeue or a different ticket means the executed result is not this request's,
        // so it is reported as Failed with the submission ticket.
        if (!_commands.TryExecuteNext(out var result) || result.Ticket != submission.Ticket) {
            return new ServerInventoryDecision(
                WorldCommandResult.Reject(submission.Ticket, WorldCommandStatus.Failed, "Authoritative command queue returned an unexpected result."),
                null);
        }

        // Rejected commands get no delta, even when the queue accepted them.
        var delta = result.IsAccepted
            ? BuildDropDelta(command, result, pickupItem, baseRevision)
            : null;
        return new ServerInventoryDecision(result, delta);
    }

    /// <summary>
    /// Checks that the drop store changed in the way the command type demands, and throws
    /// otherwise. A break must leave its new drop readable, a pickup must leave the captured drop
    /// gone, and any other command must leave the revision unchanged.
    /// </summary>
    private DroppedItemDelta? BuildDropDelta(
        IWorldCommand command,
        WorldCommandResult result,
        DroppedItemSnapshot? pickupItem,
        ulong baseRevision)
    {
        if (command is BreakVoxelToDropCommand) {
            if (!result.Entity.IsValid || !_drops.TryGet(result.Entity, out var created)) {
                throw new InvalidOperationException("Accepted break command did not create its drop entity.");
            }
            return new DroppedItemDelta(
                baseRevision,
                _drops.Revision,
                DroppedItemDeltaKind.Created,
                created);
        }
        if (command is PickupDropCommand) {
            // Fails both when no drop was found before execution and when the drop is still
            // present afterwards.
            if (pickupItem is null || _drops.TryGet(pickupItem.Entity, out _)) {
                throw new InvalidOperationException("Accepted pickup command did not remove its drop entity.");
            }
            return new DroppedItemDelta(
                baseRevision,
                _drops.Revision,
                DroppedItemDeltaKind.PickedUp,
                pickupItem);
        }
        // For commands other than break and pickup, any revision change throws instead of
        // returning null.
        if (_drops.Revision != baseRevision) {
            throw new InvalidOperationException("A non-drop command changed the authoritative drop set.");
        }
        return null;
    }

    private static EntityId ParseActor(ulong actorId)
    {
        if (actorId == 0) {
            throw new ArgumentException("Actor ID must be valid.", nameof(actorId));
        }
        return new EntityId(actorId);
    }
}
