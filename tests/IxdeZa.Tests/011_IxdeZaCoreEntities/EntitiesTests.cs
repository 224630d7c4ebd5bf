/*
 * Tests the entity stores and commissions. Most inventory, equipment, workstation and progression
 * mutations take the revision the caller last saw and return a new snapshot. A refused mutation
 * reports an error code and leaves the state unchanged. DroppedItemStore also supports prepared
 * spawns that stay only if completed, and replica deltas that apply only on their base revision.
 * ActiveCommission tracks objective progress and expiry.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using Xunit;

namespace IxdeZa.Tests.Entities;

public class InventoryTests
{
    static readonly EntityId Player = new(7);
    static readonly ContentHandle Stone = new(3), Plank = new(4), Axe = new(5);

    static InventoryStore Store(int slots = 4, int hotbar = 2)
    {
        var store = new InventoryStore();
        // Creates the player's inventory with slots in total and hotbar of them on the hotbar.
        store.Create(Player, slots, hotbar);
        return store;
    }

    [Fact]
    public void ItemsAreAddedMovedRemovedAndExchanged()
    {
        var store = Store();
        // 70 stone at a stack of 64 fills one slot and starts the next.
        Assert.True(store.TryAdd(Player, 0, new ItemStack(Stone, 70), 64, out var inventory, out _));
        Assert.Equal(new ItemStack(Stone, 64), inventory.Slots[0]);
        Assert.Equal(new ItemStack(Stone, 6), inventory.Slots[1]);

        // Moves all 6 from slot 1 to slot 3; removing 2 from slot 3 then leaves 4.
        Assert.True(store.TryMoveStack(Player, inventory.Revision, 1, 3, 6, 64, out inventory, out _));
        Assert.True(inventory.Slots[1].IsEmpty);
        Assert.True(store.TryRemoveFromSlot(Player, inventory.Revision, 3, Stone, 2, out inventory, out _));
        Assert.Equal(new ItemStack(Stone, 4), inventory.Slots[3]);

        // Three stone become a plank; the costs are taken from the lowest slots first.
        Assert.True(store.TryExchange(Player, inventory.Revision, new[] { new ItemStack(Stone, 3) }, new ItemStack(Plank, 1), 16, out inventory, out _));
        Assert.Equal(new ItemStack(Stone, 61), inventory.Slots[0]);
        Assert.Equal(new ItemStack(Plank, 1), inventory.Slots[1]);

        Assert.True(store.TrySelectHotbar(Player, inventory.Revision, 1, out inventory, out _));
        Assert.Equal(1, inventory.SelectedHotbarSlot);
        // Five accepted mutations since creation (add, move, remove, exchange, select), each
        // raising the revision by one from 0.
        Assert.Equal(5U, inventory.Revision);
    }

    [Fact]
    public void FullInventoriesWrongSlotsAndMissingItemsAreRefused()
    {
        var store = Store(slots: 2, hotbar: 1);
        // With a maximum stack of 1, the 2 stone fill both slots, so nothing else fits.
        Assert.True(store.TryAdd(Player, 0, new ItemStack(Stone, 2), 1, out var inventory, out _));

        Assert.False(store.TryAdd(Player, inventory.Revision, new ItemStack(Axe, 1), 1, out _, out var error));
        Assert.Equal(InventoryMutationError.CapacityExceeded, error);
        // The only hotbar slot is 0, so index 1 is invalid.
        Assert.False(store.TrySelectHotbar(Player, inventory.Revision, 1, out _, out error));
        Assert.Equal(InventoryMutationError.InvalidSlot, error);
        // Slot 0 holds stone, not an axe.
        Assert.False(store.TryRemoveFromSlot(Player, inventory.Revision, 0, Axe, 1, out _, out error));
        Assert.Equal(InventoryMutationError.SlotMismatch, error);
        Assert.False(store.TryExchange(Player, inventory.Revision, new[] { new ItemStack(Plank, 1) }, default, 0, out _, out error));
        Assert.Equal(InventoryMutationError.InsufficientItems, error);
        // Expected revision 0, but the add above moved the inventory to 1.
        Assert.False(store.TryAdd(Player, 0, new ItemStack(Stone, 1), 64, out _, out error));
        Assert.Equal(InventoryMutationError.RevisionMismatch, error);
        Assert.False(store.TryAdd(new EntityId(99), 0, new ItemStack(Stone, 1), 64, out _, out error));
        Assert.Equal(InventoryMutationError.EntityNotFound, error);

        // Nothing refused changed the inventory.
        Assert.True(store.TryGetSnapshot(Player, out var after));
        Assert.Equal(inventory.Revision, after.Revision);
        Assert.Equal(inventory.Slots, after.Slots);
    }

    [Fact]
    public void EquippingOneInstanceTwiceIsRefused()
    {
        var equipment = new EquipmentStore();
        equipment.Create(Player);
        var sword = new ItemInstanceId(11);
        // Equipped at revision 0; the worn set then reports the item under MainHand as well as
        // Weapon.
        Assert.True(equipment.TryEquip(Player, 0, EquipmentSlot.Weapon, sword, Axe, out var worn));
        Assert.True(worn.TryGetEquipped(EquipmentSlot.MainHand, out var held));
        Assert.Equal(Axe, held.ItemType);
        // The same instance may not be worn in a second slot.
        Assert.False(equipment.TryEquip(Player, worn.Revision, EquipmentSlot.Focus, sword, Axe, out _));
        // A different instance is also refused here, sent with revision 0, which the first equip
        // has already moved past.
        Assert.False(equipment.TryEquip(Player, 0, EquipmentSlot.Focus, new ItemInstanceId(12), Axe, out _));
        Assert.True(equipment.TryUnequip(Player, worn.Revision, EquipmentSlot.Weapon, out worn));
        Assert.False(worn.TryGetEquipped(EquipmentSlot.Weapon, out _));
    }
}

public class DroppedItemTests
{
    static readonly VoxelAddress Here = new(new ChunkCoord(0, 0, 0), 5);
    static readonly EntityId Drop = new(40);
    static readonly ItemStack Stones = new(new ContentHandle(3), 4);

    [Fact]
    public void ADropIsSpawnedAndPickedUpOnce()
    {
        var drops = new DroppedItemStore();
        // A direct spawn raises the store revision from 0 to 1.
        drops.Spawn(Drop, Stones, Here);
        Assert.True(drops.TryGet(Drop, out var dropped));
        Assert.Equal(Stones, dropped.Stack);
        Assert.Equal(1UL, drops.Revision);

        Assert.True(drops.TryRemove(Drop, 0, out var picked, out _));
        Assert.Equal(Stones, picked.Stack);
        Assert.False(drops.TryRemove(Drop, 0, out _, out var error));
        Assert.Equal(DroppedItemError.NotFound, error);
        // Spawning an id already present throws; the lambda's first Spawn is that repeat, as Drop
        // was spawned above and removed.
        Assert.Throws<InvalidOperationException>(() => { drops.Spawn(Drop, Stones, Here); drops.Spawn(Drop, Stones, Here); });
    }

    [Fact]
    public void APreparedSpawnIsKeptOnlyWhenCompleted()
    {
        var drops = new DroppedItemStore();
        // Apply puts the row in place, but it counts only if Complete follows before Dispose.
        Assert.True(drops.TryPrepareSpawn(Drop, Stones, Here, out var prepared));
        using (prepared)
        {
            prepared!.Apply();
            Assert.Equal(1, drops.Count);
        }
        // Disposed without Complete: the row and the revision are rolled back.
        Assert.Equal(0, drops.Count);
        Assert.Equal(0UL, drops.Revision);
        Assert.False(drops.HasPreparedSpawn);

        Assert.True(drops.TryPrepareSpawn(Drop, Stones, Here, out prepared));
        using (prepared)
        {
            prepared!.Apply();
            prepared.Complete();
        }
        Assert.True(drops.TryGet(Drop, out _));
        Assert.Equal(1UL, drops.Revision);
    }

    [Fact]
    public void ADeltaAppliesOnlyOnTopOfItsBase()
    {
        var replica = new DroppedItemStore();
        var row = new DroppedItemSnapshot(Drop, 0, Stones, Here);
        // The replica is at revision 0. A delta from 3 to 4 needs a snapshot, 0 to 1 applies, a
        // second delta based on 0 is Stale, and 1 to 2 removes the row.
        Assert.Equal(DroppedItemApplyStatus.SnapshotRequired, replica.Apply(new DroppedItemDelta(3, 4, DroppedItemDeltaKind.Spawned, row)));
        Assert.Equal(DroppedItemApplyStatus.Applied, replica.Apply(new DroppedItemDelta(0, 1, DroppedItemDeltaKind.Spawned, row)));
        Assert.Equal(DroppedItemApplyStatus.Stale, replica.Apply(new DroppedItemDelta(0, 1, DroppedItemDeltaKind.Removed, row)));
        Assert.Equal(DroppedItemApplyStatus.Applied, replica.Apply(new DroppedItemDelta(1, 2, DroppedItemDeltaKind.Removed, row)));
        Assert.Equal(0, replica.Count);
    }
}

public class WorkstationProgressionCommissionTests
{
    static readonly EntityId Player = new(7);
    static readonly VoxelAddress Bench = new(new ChunkCoord(1, 0, 1), 20);
    static readonly ContentHandle Station = new(2), Ore = new(3), Ingot = new(4);

    [Fact]
    public void AWorkstationHoldsItemsAndRunsBatches()
    {
        var stations = new WorkstationStore();
        // Registers a station with 2 slots at Bench; a second registration at the same address is
        // refused.
        Assert.True(stations.TryRegister(Bench, Station, 2, out var bench, out _));
        Assert.False(stations.TryRegister(Bench, Station, 2, out _, out var error));
        Assert.Equal(WorkstationError.PlaceTaken, error);

        Assert.True(stations.TryPut(Bench, bench.Revision, 0, new ItemStack(Ore, 4), 16, out bench, out _));
        // Slot 0 already holds ore, so a different item cannot be put there.
        Assert.False(stations.TryPut(Bench, bench.Revision, 0, new ItemStack(Ingot, 1), 16, out _, out error));
        Assert.Equal(WorkstationError.SlotOccupied, error);
        Assert.True(stations.TryStart(Bench, bench.Revision, new ContentHandle(9), 10, 3, out bench, out _));

        // 25 ticks finish two ten-tick batches of two ore each; the third is under way.
        Assert.Equal(2, stations.Advance(Bench, 25, new[] { new ItemStack(Ore, 2) }, new ItemStack(Ingot, 1), 16, 1));
        Assert.True(stations.TryGet(Bench, out bench));
        Assert.True(bench.Slots[0].IsEmpty);
        Assert.Equal(new ItemStack(Ingot, 2), bench.Slots[1]);
        Assert.True(bench.IsWorking);

        Assert.True(stations.TryTake(Bench, bench.Revision, 1, 2, out var taken, out bench, out _));
        Assert.Equal(new ItemStack(Ingot, 2), taken);
        // Slot 1 is empty after taking both ingots, so taking 1 more is refused.
        Assert.False(stations.TryTake(Bench, bench.Revision, 1, 1, out _, out _, out error));
        Assert.Equal(WorkstationError.InsufficientQuantity, error);
    }

    [Fact]
    public void QuestsAndAttributesProgressUnderTheirRules()
    {
        var progression = new ProgressionStore();
        // The player starts with 2 unspent attribute points.
        progression.Create(Player, initialAttributePoints: 2);
        ContentHandle quest = new(10), outcome = new(11), technique = new(12), faction = new(13), strength = new(14);

        Assert.True(progression.TryBeginQuest(Player, 0, quest, out var state, out _));
        Assert.False(progression.TryBeginQuest(Player, state!.Revision, quest, out _, out var error));
        Assert.Equal(ProgressionMutationError.QuestAlreadyStarted, error);
        // Resolving grants reputation 5 with the faction and 1 attribute point, so the unspent
        // points rise from 2 to 3.
        Assert.True(progression.TryResolveQuest(Player, state.Revision, quest, outcome, technique, faction, 5, 1, out state, out _));
        Assert.Equal(QuestProgressStatus.Resolved, Assert.Single(state!.Quests).Status);
        Assert.Equal(3, state.UnspentAttributePoints);
        Assert.True(progression.TryGetReputation(Player, faction, out var reputation));
        Assert.Equal(5, reputation);

        // 2 points into strength against a cap of 2; a further point would pass the cap, and 2
        // points elsewhere exceed the 1 left.
        Assert.True(progression.TryAllocateAttribute(Player, state.Revision, strength, 2, 2, out state, out _));
        Assert.False(progression.TryAllocateAttribute(Player, state!.Revision, strength, 1, 2, out _, out error));
        Assert.Equal(ProgressionMutationError.AttributeCapExceeded, error);
        Assert.False(progression.TryAllocateAttribute(Player, state.Revision, new ContentHandle(15), 2, 9, out _, out error));
        Assert.Equal(ProgressionMutationError.InsufficientAttributePoints, error);
    }

    [Fact]
    public void ACommissionCompletesWhenEveryObjectiveIsMet()
    {
        var objective = new QuestObjectiveProgress(new QuestObjectiveId(1), new ContentHandle(20), QuestObjectiveKind.GatherOrDeliverItems,
            Player, 0, 5, 0, QuestObjectiveStatus.Active, 100, 200);
        var commission = new ActiveCommission(9, ContentKey.Parse("t:board"), 0, ContentKey.Parse("t:ore_run"), CommissionCategory.Gathering,
            Player, new[] { objective }, new CommissionReward(30), 100, 300);

        Assert.False(commission.AreAllObjectivesComplete);
        // Progress 3 of 5 keeps the objective active.
        var partial = objective.WithProgress(3, 120);
        Assert.Equal(QuestObjectiveStatus.Active, partial.Status);
        // Progress never rises above 5: after these updates it is exactly 5, so every objective is
        // complete.
        commission.UpdateObjective(0, partial.WithProgress(-4, 121).WithProgress(9, 122));
        Assert.True(commission.AreAllObjectivesComplete);
        Assert.Equal(5, commission.Objectives[0].CurrentProgress);

        Assert.False(commission.IsExpired(300));
        // The commission ends at 300, the last constructor value: at 300 it is not expired, and at
        // 301 it is.
        Assert.True(commission.IsExpired(301));
        commission.MarkCompleted();
        Assert.True(commission.IsCompleted);
    }
}
