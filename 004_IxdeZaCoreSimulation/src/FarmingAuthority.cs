/*
 * Holds the authoritative table of crops and a table of work orders. Crops are indexed twice, by
 * voxel address and by crop id, and both maps must always hold the same CropState for each crop.
 * Every mutating method first enters a mutation scope and rejects, returns false or throws when
 * the scope is not entered. A crop moves through these steps: TryPrepareSoil adds a Prepared
 * entry, TryPlant attaches a crop, AdvanceTime or TrySetGrowthStage moves it through the growth
 * stages, TryCare raises its quality, TryHarvest computes the yield and credits any linked order,
 * and TrySettleHarvest either regrows the crop or resets the soil. Each update writes the new
 * state back under both keys.
 */
namespace IxdeZa.Core.Simulation;

using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

public sealed class FarmingAuthority {
    private readonly ActiveWorldPackSet _pack;
    private readonly CropInstanceIdAllocator _cropIds;
    private readonly FarmWorkOrderIdAllocator _workOrderIds;
    private readonly StoreMutationReservation _mutations = new();
    /// <summary>
    /// These two maps are not readonly because Load swaps in freshly built maps. Any add or remove
    /// must touch both maps.
    /// </summary>
    private Dictionary<VoxelAddress, CropState> _cropsByAddress = [];
    private Dictionary<CropInstanceId, CropState> _cropsById = [];
    /// <summary>
    /// Work orders are created only through CreateWorkOrder; Load leaves this table alone.
    /// </summary>
    private readonly Dictionary<FarmWorkOrderId, FarmWorkOrder> _workOrders = [];

    public FarmingAuthority(ActiveWorldPackSet pack, CropInstanceIdAllocator cropIds, FarmWorkOrderIdAllocator workOrderIds) {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _cropIds = cropIds ?? throw new ArgumentNullException(nameof(cropIds));
        _workOrderIds = workOrderIds ?? throw new ArgumentNullException(nameof(workOrderIds));
    }

    /// <summary>
    /// A live view of the current id map; after Load swaps maps, a collection obtained earlier
    /// still refers to the old map.
    /// </summary>
    public IReadOnlyCollection<CropState> ActiveCrops => _cropsById.Values;

    /// <summary>
    /// Exposes the concrete ValueCollection type so that a foreach can use its struct enumerator
    /// without boxing.
    /// </summary>
    internal Dictionary<CropInstanceId, CropState>.ValueCollection OwnedCrops => _cropsById.Values;

    public IReadOnlyCollection<FarmWorkOrder> ActiveWorkOrders => _workOrders.Values;

    /// <summary>
    /// Compares by reference identity, not by value equality.
    /// </summary>
    public bool IsBoundTo(ActiveWorldPackSet pack) {
        return ReferenceEquals(_pack, pack);
    }

    /// <summary>
    /// Passes through to the same mutation guard that every mutating method below consults through
    /// EnterMutation.
    /// </summary>
    public bool TryReserveMutations(out IDisposable reservation) {
        return _mutations.TryReserve(out reservation);
    }

    /// <summary>
    /// The shared rejection used by methods that return a transaction result. Methods that return
    /// bool return false instead, and methods that return void or an order throw.
    /// </summary>
    private static FarmingTransactionResult Reserved() {
        return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Farming mutations are reserved.");
    }

    public FarmWorkOrder CreateWorkOrder(EntityId owner, ContentHandle requiredCrop, CropQuality minimumQuality, int targetQuantity, uint expirationTick) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            throw new InvalidOperationException("Farming mutations are reserved.");
        }
        // The id is drawn before the constructor validates owner, crop and quantity, so a
        // constructor throw leaves the table unchanged after an id has been drawn.
        var id = _workOrderIds.Allocate();
        var order = new FarmWorkOrder(id, owner, requiredCrop, minimumQuality, targetQuantity, 0, expirationTick);
        _workOrders.Add(id, order);
        return order;
    }

    public bool TryGetWorkOrder(FarmWorkOrderId id, out FarmWorkOrder order) {
        return _workOrders.TryGetValue(id, out order);
    }

    public bool TryGetCrop(VoxelAddress address, out CropState state) {
        return _cropsByAddress.TryGetValue(address, out state);
    }

    public bool TryGetCrop(CropInstanceId id, out CropState state) {
        return _cropsById.TryGetValue(id, out state);
    }

    /// <summary>
    /// Removes the entry from both maps so the two indexes stay paired.
    /// </summary>
    public bool TryRemoveCrop(VoxelAddress address) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return false;
        }
        if (_cropsByAddress.TryGetValue(address, out var existing)) {
            _cropsByAddress.Remove(address);
            _cropsById.Remove(existing.Id);
            return true;
        }
        return false;
    }

    public bool TryRemoveCrop(CropInstanceId id) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return false;
        }
        // Looks up by id first, then uses the stored address to clear the other index.
        if (_cropsById.TryGetValue(id, out var existing)) {
            _cropsById.Remove(id);
            _cropsByAddress.Remove(existing.Address);
            return true;
        }
        return false;
    }

    public void Load(IEnumerable<CropState> states) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            throw new InvalidOperationException("Farming mutations are reserved.");
        }
        // The null check runs after the scope check, so a reserved guard throws
        // InvalidOperationException even for null input.
        if (states is null) {
            throw new ArgumentNullException(nameof(states));
        }
        // The new maps are built separately, so a throw partway through leaves the current crops
        // untouched.
        var cropsByAddress = new Dictionary<VoxelAddress, CropState>();
        var cropsById = new Dictionary<CropInstanceId, CropState>();
        // Default ids compare as 0, so any valid id in the batch replaces them.
        CropInstanceId maxCropId = default;
        FarmWorkOrderId maxWorkOrderId = default;
        foreach (var state in states) {
            if (state is null) {
                throw new ArgumentException("States cannot contain null entries.", nameof(states));
            }
            // A repeated id or a repeated address rejects the whole batch.
            if (!cropsById.TryAdd(state.Id, state)) {
                throw new ArgumentException($"Duplicate crop ID {state.Id}.", nameof(states));
            }
            if (!cropsByAddress.TryAdd(state.Address, state)) {
                throw new ArgumentException($"Duplicate voxel address {state.Address}.", nameof(states));
            }
            if (state.Id.CompareTo(maxCropId) > 0) {
                maxCropId = state.Id;
            }
            // The highest work order id is taken only from crop links, because Load receives no
            // work orders; a loaded crop may name an order that is not in _workOrders.
            if (state.WorkOrderId.IsValid && state.WorkOrderId.CompareTo(maxWorkOrderId) > 0) {
                maxWorkOrderId = state.WorkOrderId;
            }
        }
        // Only the highest id seen is passed on, and only when at least one valid id was loaded.
        if (maxCropId.IsValid) {
            _cropIds.Reserve(maxCropId);
        }
        if (maxWorkOrderId.IsValid) {
            _workOrderIds.Reserve(maxWorkOrderId);
        }
        // The swap happens only after the whole batch has been validated.
        _cropsByAddress = cropsByAddress;
        _cropsById = cropsById;
    }

    public FarmingTransactionResult TryPrepareSoil(EntityId actor, VoxelAddress address, uint currentTick, ContentHandle tool = default, ContentHandle soilBlock = default) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!actor.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid actor.");
        }
        // If the same actor already has Prepared soil here, the result is Duplicate. Any other
        // occupant, including the actor's own planted crop, gives Conflict.
        if (_cropsByAddress.TryGetValue(address, out var existing)) {
            if (existing.Owner == actor && existing.Stage == CropStage.Prepared) {
                return FarmingTransactionResult.Reject(FarmingTransactionStatus.Duplicate, "Soil is already prepared.", existing);
            }
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Address is already occupied.", existing);
        }
        var id = _cropIds.Allocate();
        // The entry starts with no crop, and its stage start tick is the one
        // CollectIdlePreparedSoil measures idle time from.
        var state = new CropState(id, actor, address, ContentHandle.Invalid, CropStage.Prepared, currentTick);
        _cropsById.Add(id, state);
        _cropsByAddress.Add(address, state);
        return FarmingTransactionResult.Accept(state);
    }

    public FarmingTransactionResult TryPlant(EntityId actor, VoxelAddress address, ContentHandle seed, uint currentTick, FarmWorkOrderId workOrderId = default, ContentHandle soilBlock = default) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!actor.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid actor.");
        }
        if (!_cropsByAddress.TryGetValue(address, out var existing)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "Soil is not prepared.");
        }
        if (existing.Owner != actor) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Actor does not own this soil.", existing);
        }
        if (existing.Stage != CropStage.Prepared) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.InvalidStage, $"Cannot plant in stage {existing.Stage}.", existing);
        }
        if (!seed.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid seed.", existing);
        }
        ResolvedCropDefinition? cropDef = null;
        // Linear scan of the pack; the first definition whose seed matches wins.
        foreach (var c in _pack.Crops) {
            if (c.Seed == seed) {
                cropDef = c;
                break;
            }
        }
        if (cropDef is null) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "No crop definition found for seed.", existing);
        }
        // The soil requirement is enforced only when both the definition and the caller name a
        // block; passing the default soilBlock skips it.
        if (cropDef.RequiredSoilBlock.IsValid && soilBlock.IsValid && soilBlock != cropDef.RequiredSoilBlock) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Soil block does not meet crop requirement.", existing);
        }
        // A default workOrderId skips these checks. Only existence, ownership and required crop
        // are checked here, not status or expiry.
        if (workOrderId.IsValid) {
            if (!_workOrders.TryGetValue(workOrderId, out var order)) {
                return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "Work order not found.", existing);
            }
            if (order.Owner != actor) {
                return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Actor does not own this work order.", existing);
            }
            if (order.RequiredCrop != cropDef.Crop) {
                return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Work order requires a different crop.", existing);
            }
        }
        // The returned state replaces the old one under both keys.
        var updated = existing.WithCrop(cropDef.Crop, currentTick, workOrderId);
        _cropsById[existing.Id] = updated;
        _cropsByAddress[address] = updated;
        return FarmingTransactionResult.Accept(updated);
    }

    /// <summary>
    /// Takes no actor, so ownership is not checked.
    /// </summary>
    public FarmingTransactionResult TrySetGrowthStage(VoxelAddress address, CropStage stage, uint currentTick) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!_cropsByAddress.TryGetValue(address, out var existing)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "No crop here.");
        }
        // The range tests rely on the enum's ordinal order, so only values from Planted through
        // Mature count as growth stages.
        if (stage < CropStage.Planted || stage > CropStage.Mature) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, $"Stage {stage} is not a growth stage.", existing);
        }
        if (!existing.Crop.IsValid || existing.Stage < CropStage.Planted || existing.Stage > CropStage.Mature) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.InvalidStage, $"Cannot set the stage of a crop in stage {existing.Stage}.", existing);
        }
        // Setting the current stage again returns success without resetting the stage start tick.
        if (existing.Stage == stage) {
            return FarmingTransactionResult.Accept(existing);
        }
        var updated = existing.WithStage(stage, currentTick);
        _cropsById[existing.Id] = updated;
        _cropsByAddress[address] = updated;
        return FarmingTransactionResult.Accept(updated);
    }

    public FarmingTransactionResult TryCare(EntityId actor, VoxelAddress address, ContentHandle action, uint currentTick, ContentHandle tool = default) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!actor.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid actor.");
        }
        if (!_cropsByAddress.TryGetValue(address, out var existing)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "No crop at address.");
        }
        if (existing.Owner != actor) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Actor does not own this crop.", existing);
        }
        // Prepared, Mature and Harvested crops cannot be cared for.
        if (existing.Stage == CropStage.Prepared || existing.Stage == CropStage.Harvested || existing.Stage == CropStage.Mature) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.InvalidStage, $"Cannot care for crop in stage {existing.Stage}.", existing);
        }
        // The duplicate check runs before the definition lookup, so a repeated action is reported
        // as Duplicate even if the definition has since gone missing.
        if (existing.HasCareActionInStage(action)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Duplicate, "Care action already accepted for this stage.", existing);
        }
        if (!_pack.TryGetCrop(existing.Crop, out var definition)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Crop definition missing.", existing);
        }
        // This is the same optional requirement pattern as soil: it applies only when both the
        // definition and the caller give a tool.
        if (definition.RequiredTool.IsValid && tool.IsValid && tool != definition.RequiredTool) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Tool does not meet crop care requirement.", existing);
        }
        bool actionValid = false;
        foreach (var validAction in definition.AcceptedCareActions) {
            if (validAction == action) {
                actionValid = true;
                break;
            }
        }
        if (!actionValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Care action not accepted by this crop.", existing);
        }
        // Quality comes from the care count after this action. With a High threshold of 2 and a
        // Masterwork threshold of 4, the third care gives count 3 and so High. Masterwork is
        // tested first, so it wins when the two thresholds are equal.
        int count = existing.CareCount + 1;
        var quality = count >= definition.QualityCareThresholdMasterwork
            ? CropQuality.Masterwork
            : (count >= definition.QualityCareThresholdHigh ? CropQuality.High : CropQuality.Normal);
        var updated = existing.WithCareAction(action, quality);
        _cropsById[existing.Id] = updated;
        _cropsByAddress[address] = updated;
        return FarmingTransactionResult.Accept(updated);
    }

    /// <summary>
    /// Convenience overload that discards the harvested quality.
    /// </summary>
    public FarmingTransactionResult TryHarvest(EntityId actor, VoxelAddress address, uint currentTick, out int yield) {
        return TryHarvest(actor, address, currentTick, out yield, out _);
    }

    public FarmingTransactionResult TryHarvest(EntityId actor, VoxelAddress address, uint currentTick, out int yield, out CropQuality quality) {
        // The outs are set before any return, so a rejected call reports a yield of 0 and Normal
        // quality.
        yield = 0;
        quality = CropQuality.Normal;
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!actor.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid actor.");
        }
        if (!_cropsByAddress.TryGetValue(address, out var existing)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "No crop at address.");
        }
        if (existing.Owner != actor) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Actor does not own this crop.", existing);
        }
        if (existing.Stage != CropStage.Mature) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.InvalidStage, $"Cannot harvest crop in stage {existing.Stage}.", existing);
        }
        if (!_pack.TryGetCrop(existing.Crop, out var definition)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Crop definition missing.", existing);
        }
        quality = existing.Quality;
        if (quality == CropQuality.Masterwork) {
            yield = definition.MaximumYield;
        } else if (quality == CropQuality.High) {
            // High quality adds half the yield range, at least 1, capped at the maximum. With min
            // 2 and max 6 the yield is 2+2=4. With min 3 and max 3, 3+1=4 is capped back to 3.
            yield = Math.Min(definition.MaximumYield, definition.MinimumYield + Math.Max(1, (definition.MaximumYield - definition.MinimumYield) / 2));
        } else {
            yield = definition.MinimumYield;
        }
        // An order is credited only when the crop links to an existing order, the quality meets
        // its minimum and it is not yet fulfilled. Expiry is not consulted, and the full yield is
        // added even if it overshoots the target.
        if (existing.WorkOrderId.IsValid && _workOrders.TryGetValue(existing.WorkOrderId, out var workOrder) && quality >= workOrder.MinimumQuality && !workOrder.IsFulfilled) {
            _workOrders[workOrder.Id] = workOrder.WithDelivered(yield);
        }
        // The crop stays in both maps as Harvested until TrySettleHarvest runs.
        var updated = existing.WithStage(CropStage.Harvested, currentTick);
        _cropsById[existing.Id] = updated;
        _cropsByAddress[address] = updated;
        return FarmingTransactionResult.Accept(updated);
    }

    public FarmingTransactionResult TrySettleHarvest(EntityId actor, VoxelAddress address, uint currentTick, CropStage regrowStage = CropStage.Sprouting) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return Reserved();
        }
        if (!actor.IsValid) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "Invalid actor.");
        }
        if (!_cropsByAddress.TryGetValue(address, out var existing)) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.NotFound, "No crop at address.");
        }
        if (existing.Owner != actor) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Conflict, "Actor does not own this crop.", existing);
        }
        if (existing.Stage != CropStage.Harvested) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.InvalidStage, $"Cannot settle crop in stage {existing.Stage}.", existing);
        }
        // The regrow stage is validated even for crops that will not regrow.
        if (regrowStage != CropStage.Planted && regrowStage != CropStage.Sprouting && regrowStage != CropStage.Growing) {
            return FarmingTransactionResult.Reject(FarmingTransactionStatus.Rejected, "A plant can only bear again from a growing stage.", existing);
        }
        // A regrowing crop keeps its id, owner, crop and work order link, and its quality resets
        // to Normal. A crop that does not regrow, or whose definition is missing, returns to
        // Prepared soil with no crop, where idle collection can then remove it.
        var updated = _pack.TryGetCrop(existing.Crop, out var definition) && definition.RegrowsAfterHarvest
            ? new CropState(existing.Id, existing.Owner, address, existing.Crop, regrowStage, currentTick, false, CropQuality.Normal, 0, existing.WorkOrderId)
            : new CropState(existing.Id, existing.Owner, address, ContentHandle.Invalid, CropStage.Prepared, currentTick);
        _cropsById[existing.Id] = updated;
        _cropsByAddress[address] = updated;
        return FarmingTransactionResult.Accept(updated);
    }

    /// <summary>
    /// Removes Prepared soil that has been idle for at least idleTicks, appends the removed entries
    /// to expired and returns how many were removed. The null check precedes the scope check.
    /// </summary>
    public int CollectIdlePreparedSoil(uint currentTick, uint idleTicks, ICollection<CropState> expired) {
        if (expired is null) {
            throw new ArgumentNullException(nameof(expired));
        }
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return 0;
        }
        List<CropState>? repaired = null;
        List<CropState>? removed = null;
        foreach (var state in _cropsById.Values) {
            if (state.Stage != CropStage.Prepared) {
                continue;
            }
            // A start tick later than currentTick is clamped to currentTick, which restarts the
            // idle timer instead of removing the entry.
            if (state.StageStartedTick > currentTick) {
                (repaired ??= []).Add(new CropState(state.Id, state.Owner, state.Address, state.Crop, CropStage.Prepared, currentTick));
                continue;
            }
            // Widening to ulong keeps the sum from wrapping in uint. With start 100 and idle 50,
            // tick 150 removes the entry and tick 149 keeps it.
            if ((ulong)state.StageStartedTick + idleTicks <= currentTick) {
                (removed ??= []).Add(state);
            }
        }
        // Writes are deferred until the enumeration of _cropsById.Values has finished.
        if (repaired is not null) {
            foreach (var state in repaired) {
                _cropsById[state.Id] = state;
                _cropsByAddress[state.Address] = state;
            }
        }
        // Clamped entries have already been written before this early return of 0.
        if (removed is null) {
            return 0;
        }
        foreach (var state in removed) {
            _cropsById.Remove(state.Id);
            _cropsByAddress.Remove(state.Address);
            expired.Add(state);
        }
        return removed.Count;
    }

    /// <summary>
    /// Credits an order directly, with no crop consumed. The quantity must be positive, and
    /// over-delivery past the target is accepted.
    /// </summary>
    public bool TryDeliverHarvest(EntityId actor, FarmWorkOrderId workOrderId, int quantity, CropQuality quality) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            return false;
        }
        if (!actor.IsValid || quantity <= 0) {
            return false;
        }
        if (!_workOrders.TryGetValue(workOrderId, out var order)) {
            return false;
        }
        if (order.Owner != actor || order.IsFulfilled) {
            return false;
        }
        if (quality < order.MinimumQuality) {
            return false;
        }
        _workOrders[workOrderId] = order.WithDelivered(quantity);
        return true;
    }

    public void AdvanceTime(
        uint currentTick,
        RegionalSimulationTierAuthority? tierAuthority = null) {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered) {
            throw new InvalidOperationException("Farming mutations are reserved.");
        }
        var toUpdate = new List<CropState>();
        foreach (var state in _cropsById.Values) {
            // Only Planted, Sprouting and Growing advance on their own; crops whose definition is
            // missing are skipped.
            if (state.Stage == CropStage.Planted || state.Stage == CropStage.Sprouting || state.Stage == CropStage.Growing) {
                if (_pack.TryGetCrop(state.Crop, out var definition)) {
                    // The subtraction is done in long, so a start tick later than currentTick
                    // gives a negative value instead of wrapping, and that crop does not advance.
                    long ticksInStage = (long)currentTick - state.StageStartedTick;
                    // A crop advances at most one stage per call. With a duration of 100 and a
                    // start of 200, tick 300 advances it and sets its start to 300; tick 500 would
                    // still advance it only one step.
                    if (ticksInStage >= definition.StageDurationTicks) {
                        // Takes the next ordinal value, so the declared enum order defines the
                        // growth sequence.
                        var nextStage = (CropStage)((byte)state.Stage + 1);
                        toUpdate.Add(state.WithStage(nextStage, currentTick));
                    }
                }
            }
        }
        // Writes are applied after the scan, for the same reason as in CollectIdlePreparedSoil.
        foreach (var state in toUpdate) {
            _cropsById[state.Id] = state;
            _cropsByAddress[state.Address] = state;
        }
    }
}
