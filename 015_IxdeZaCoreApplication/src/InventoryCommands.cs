/*
 * Turns player item and inventory requests into world command results. Each command class is an
 * immutable carrier filled by its constructor, and some constructors refuse negative slots or an
 * invalid drop entity before anything runs. HitscanItemCommandHandler checks the actor context,
 * passes the request and server tick to its authority, and returns the mapped WorldCommandResult
 * together with the raw shot decision. InventoryWorldCommandHandler serves four command types.
 * Each of its Execute methods resolves the actor through TryGetActor, calls one
 * InventoryVoxelTransactionService operation, and sends the transaction result through Map, so
 * every path reports through the same status set.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Application;

/// <summary>
/// Packs the aim direction, inventory revision, slot and sequence into one HitscanItemRequest; none
/// of these values is checked here.
/// </summary>
public sealed class HitscanItemCommand : IWorldCommand
{
    public HitscanItemCommand(AbilityVector direction, uint expectedInventoryRevision, int selectedSlot, ulong sequence) => Request = new(direction, expectedInventoryRevision, selectedSlot, sequence);
    public HitscanItemRequest Request { get; }
}

/// <summary>
/// Pairs the outward command result with the authority's shot decision. Shot stays null when the
/// handler rejects before the authority runs, as it does for a non-authoritative context.
/// </summary>
public sealed class HitscanCommandDecision
{
    internal HitscanCommandDecision(WorldCommandResult command, HitscanItemDecision? shot = null) { Command = command; Shot = shot; }
    public WorldCommandResult Command { get; }
    public HitscanItemDecision? Shot { get; }
}

public sealed class HitscanItemCommandHandler
{
    private readonly HitscanItemAuthority _authority;
    public HitscanItemCommandHandler(HitscanItemAuthority authority) => _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    public HitscanCommandDecision Execute(ulong ticket, WorldCommandContext context, HitscanItemCommand command, ulong serverTick) {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        // A zero actor is reported as Unauthorized, just like a non-authoritative context, and the
        // authority is never called, so the returned decision carries no shot.
        if (!context.IsAuthoritative || context.ActorId == 0) { return new(WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Authoritative actor context is required.")); }
        var decision = _authority.Execute(new EntityId(context.ActorId), command.Request, serverTick);
        // Only NotReady and IdentityConflict get their own statuses; every other non-accepted
        // authority status collapses to Invalid. The value is read only on the reject branch.
        var status = decision.Status == HitscanItemStatus.NotReady ? WorldCommandStatus.NotReady : decision.Status == HitscanItemStatus.IdentityConflict ? WorldCommandStatus.Conflict : WorldCommandStatus.Invalid;
        // On acceptance the result names the hit target entity and the inventory snapshot from the
        // decision. The decision itself is returned on both branches, so callers can inspect it
        // even after a rejection.
        return new(decision.Status == HitscanItemStatus.Accepted ? WorldCommandResult.Accept(ticket, entity: decision.Hit.Target, inventory: decision.Inventory) : WorldCommandResult.Reject(ticket, status, decision.Message), decision);
    }
}

/// <summary>
/// Has two forms: the short constructor asks only for a chunk revision match, while the longer one
/// also pins the inventory revision and the selected hotbar slot.
/// </summary>
public sealed class BreakVoxelToDropCommand : IWorldCommand
{
    public BreakVoxelToDropCommand(VoxelAddress address, uint expectedChunkRevision)
    {
        Address = address;
        ExpectedChunkRevision = expectedChunkRevision;
    }

    /// <summary>
    /// Setting RequiresInventoryMatch is what makes the handler call the inventory-checked
    /// BreakVoxel overload. With the short constructor the flag stays false and both inventory
    /// properties keep their default of zero, and the handler never passes them on.
    /// </summary>
    public BreakVoxelToDropCommand(VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, int expectedSelectedHotbarSlot)
        : this(address, expectedChunkRevision)
    {
        // A negative slot fails at construction; no upper bound is checked here.
        if (expectedSelectedHotbarSlot < 0) { throw new ArgumentOutOfRangeException(nameof(expectedSelectedHotbarSlot)); }
        RequiresInventoryMatch = true;
        ExpectedInventoryRevision = expectedInventoryRevision;
        ExpectedSelectedHotbarSlot = expectedSelectedHotbarSlot;
    }

    public bool RequiresInventoryMatch { get; }
    public uint ExpectedInventoryRevision { get; }
    public int ExpectedSelectedHotbarSlot { get; }
    public VoxelAddress Address { get; }
    public uint ExpectedChunkRevision { get; }
}

public sealed class PickupDropCommand : IWorldCommand
{
    /// <summary>
    /// Carries both the drop revision and the inventory revision the caller expects; an invalid
    /// drop entity throws at construction.
    /// </summary>
    public PickupDropCommand(EntityId dropEntity, uint expectedDropRevision, uint expectedInventoryRevision)
    {
        if (!dropEntity.IsValid) { throw new ArgumentException("Drop entity must be valid.", nameof(dropEntity)); }
        DropEntity = dropEntity;
        ExpectedDropRevision = expectedDropRevision;
        ExpectedInventoryRevision = expectedInventoryRevision;
    }

    public EntityId DropEntity { get; }
    public uint ExpectedDropRevision { get; }
    public uint ExpectedInventoryRevision { get; }
}

public sealed class SelectHotbarSlotCommand : IWorldCommand
{
    public SelectHotbarSlotCommand(int slot, uint expectedInventoryRevision)
    {
        // Only negative slots are refused here; a slot past the end of the hotbar reaches the
        // transaction service unchanged.
        if (slot < 0) { throw new ArgumentOutOfRangeException(nameof(slot)); }
        Slot = slot;
        ExpectedInventoryRevision = expectedInventoryRevision;
    }

    public int Slot { get; }
    public uint ExpectedInventoryRevision { get; }
}

public sealed class PlaceSelectedVoxelCommand : IWorldCommand
{
    /// <summary>
    /// The three-argument form uses VoxelPlacementGesture.Default.
    /// </summary>
    public PlaceSelectedVoxelCommand(VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision) : this(address, expectedChunkRevision, expectedInventoryRevision, VoxelPlacementGesture.Default) { }

    public PlaceSelectedVoxelCommand(VoxelAddress address, uint expectedChunkRevision, uint expectedInventoryRevision, VoxelPlacementGesture gesture)
    {
        Address = address;
        ExpectedChunkRevision = expectedChunkRevision;
        ExpectedInventoryRevision = expectedInventoryRevision;
        Gesture = gesture;
    }

    public VoxelAddress Address { get; }
    public uint ExpectedChunkRevision { get; }
    public uint ExpectedInventoryRevision { get; }

    public VoxelPlacementGesture Gesture { get; }
}

/// <summary>
/// Implements IWorldCommandHandler once per command type, so a single instance serves all four. It
/// holds no state besides the transaction service.
/// </summary>
public sealed class InventoryWorldCommandHandler :
    IWorldCommandHandler<BreakVoxelToDropCommand>,
    IWorldCommandHandler<PickupDropCommand>,
    IWorldCommandHandler<SelectHotbarSlotCommand>,
    IWorldCommandHandler<PlaceSelectedVoxelCommand>
{
    private readonly InventoryVoxelTransactionService _transactions;

    public InventoryWorldCommandHandler(InventoryVoxelTransactionService transactions)
    {
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, BreakVoxelToDropCommand command)
    {
        if (!TryGetActor(ticket, context, out EntityId actor, out WorldCommandResult rejection)) { return rejection; }
        // The flag set by the longer BreakVoxelToDropCommand constructor picks the overload;
        // without it the inventory revision and slot are not passed at all.
        InventoryTransactionResult result = command.RequiresInventoryMatch
            ? _transactions.BreakVoxel(actor, command.Address, command.ExpectedChunkRevision, command.ExpectedInventoryRevision, command.ExpectedSelectedHotbarSlot)
            : _transactions.BreakVoxel(actor, command.Address, command.ExpectedChunkRevision);
        return Map(ticket, result);
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, PickupDropCommand command)
    {
        if (!TryGetActor(ticket, context, out EntityId actor, out WorldCommandResult rejection)) { return rejection; }
        InventoryTransactionResult result = _transactions.PickupDrop(actor, command.DropEntity, command.ExpectedDropRevision, command.ExpectedInventoryRevision);
        return Map(ticket, result);
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, SelectHotbarSlotCommand command)
    {
        if (!TryGetActor(ticket, context, out EntityId actor, out WorldCommandResult rejection)) { return rejection; }
        InventoryTransactionResult result = _transactions.SelectHotbar(actor, command.Slot, command.ExpectedInventoryRevision);
        return Map(ticket, result);
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, PlaceSelectedVoxelCommand command)
    {
        if (!TryGetActor(ticket, context, out EntityId actor, out WorldCommandResult rejection)) { return rejection; }
        InventoryTransactionResult result = _transactions.PlaceSelectedVoxel(actor, command.Address, command.ExpectedChunkRevision, command.ExpectedInventoryRevision, command.Gesture);
        return Map(ticket, result);
    }

    /// <summary>
    /// Authority is checked before the actor id, so a context that is both non-authoritative and
    /// zero-actor is reported as Unauthorized rather than Invalid. On failure actor is
    /// EntityId.Invalid. On success rejection is the default struct and carries no meaning.
    /// </summary>
    private static bool TryGetActor(ulong ticket, WorldCommandContext context, out EntityId actor, out WorldCommandResult rejection)
    {
        actor = EntityId.Invalid;
        if (!context.IsAuthoritative)
        {
            rejection = WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Inventory transactions require authoritative execution.");
            return false;
        }
        if (context.ActorId == 0)
        {
            rejection = WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, "Actor ID is invalid.");
            return false;
        }
        actor = new EntityId(context.ActorId);
        rejection = default;
        return true;
    }

    /// <summary>
    /// Translates transaction statuses into WorldCommandStatus, and several of them share one
    /// outward status: InventoryConflict and RevisionConflict both become Conflict, and
    /// InvalidActor and InvalidContent both become Invalid.
    /// </summary>
    private static WorldCommandResult Map(ulong ticket, InventoryTransactionResult result)
    {
        switch (result.Status)
        {
            case InventoryTransactionStatus.Accepted:
                // A transaction that produced a voxel delta batch is accepted through AcceptBatch
                // with the whole batch. Otherwise Accept reports only the drop entity and the
                // inventory.
                return result.VoxelDeltaBatch is null
                    ? WorldCommandResult.Accept(ticket, entity: result.DropEntity, inventory: result.Inventory)
                    : WorldCommandResult.AcceptBatch(ticket, result.VoxelDeltaBatch, result.DropEntity, result.Inventory);
            case InventoryTransactionStatus.Unavailable:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.NotReady, result.Message);
            case InventoryTransactionStatus.InvalidActor:
            case InventoryTransactionStatus.InvalidContent:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, result.Message);
            case InventoryTransactionStatus.InventoryConflict:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.Conflict, result.Message);
            case InventoryTransactionStatus.NoChange:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.NoChange, result.Message);
            case InventoryTransactionStatus.RevisionConflict:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.Conflict, result.Message);
            case InventoryTransactionStatus.BackendRejected:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.BackendRejected, result.Message);
            // Partial mining is not an acceptance. Progress builds a MiningProgress result
            // carrying the percent and no entity, inventory or deltas, so IsAccepted stays false.
            case InventoryTransactionStatus.MiningProgress:
                return WorldCommandResult.Progress(ticket, result.MiningProgressPercent);
            // A transaction status with no case here surfaces as InternalError instead of
            // throwing.
            default:
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.InternalError, "Unknown inventory transaction result.");
        }
    }
}
