/*
 * Covers the living-world systems: crops growing and being harvested, gathering nodes that run out
 * and respawn, survival needs that drain and are restored by food, and saplings growing into
 * trees. Pack() declares all the content these need, and each test builds only the authorities it
 * uses on top of an in-memory voxel backend or an inventory store. Time moves forward through
 * explicit tick or second values passed to each authority.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class LivingWorldTests
{
    static readonly EntityId Farmer = new(1);
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static readonly VoxelGridLayout Layout = new(16);

    /// <summary>
    /// Each stat ranges from 0 to 100 and starts at 100. The bush holds at most 2 berries, gives 1
    /// per gather and respawns over 50 ticks. A wheat harvest is expected to give 2.
    /// </summary>
    static ActiveWorldPackSet Pack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
        new[]
        {
            TestPack.Declare("voxel/soil", ContentKind.Voxel), TestPack.Declare("voxel/sapling", ContentKind.Voxel),
            TestPack.Declare("voxel/log", ContentKind.Voxel), TestPack.Declare("voxel/leaves", ContentKind.Voxel),
            TestPack.Declare("item/seed", ContentKind.Item), TestPack.Declare("item/wheat", ContentKind.Item),
            TestPack.Declare("item/berry", ContentKind.Item), TestPack.Declare("item/bread", ContentKind.Item),
            TestPack.Declare("crop/wheat", ContentKind.Crop, TestPack.Key("item/seed"), TestPack.Key("item/wheat")),
            TestPack.Declare("node/bush", ContentKind.GatheringNode, TestPack.Key("item/berry")),
            TestPack.Declare("stat/health", ContentKind.Stat), TestPack.Declare("stat/hunger", ContentKind.Stat), TestPack.Declare("stat/thirst", ContentKind.Stat),
        },
        stats: new[]
        {
            new WorldStatDefinition(TestPack.Key("stat/health"), 0, 100, 100), new WorldStatDefinition(TestPack.Key("stat/hunger"), 0, 100, 100),
            new WorldStatDefinition(TestPack.Key("stat/thirst"), 0, 100, 100),
        },
        crops: new[] { new CropDefinition(TestPack.Key("crop/wheat"), TestPack.Key("item/seed"), TestPack.Key("item/wheat"), 10, Array.Empty<ContentKey>(), 2, 4) },
        gatheringNodes: new[] { new GatheringNodeDefinition(TestPack.Key("node/bush"), TestPack.Key("item/berry"), maxStock: 2, respawnDurationTicks: 50, minimumYield: 1, maximumYield: 1) }));

    static VoxelAddress At(int x, int y, int z) => Layout.FromCoordinates(Chunk, x, y, z);

    [Fact]
    public void CropIsSownGrowsThroughItsStagesAndIsHarvested()
    {
        var pack = Pack();
        var backend = new InMemoryVoxelBackend();
        // The plot lies directly above the soil voxel committed at y = 4, which the growth
        // authority reads.
        var plot = At(4, 5, 4);
        backend.Commit(Chunk, new[] { new VoxelWrite(At(4, 4, 4), new VoxelValue(pack.Handle("voxel/soil"))) });
        var farming = new FarmingAuthority(pack, new CropInstanceIdAllocator(), new FarmWorkOrderIdAllocator());
        var growth = new CropEnvironmentalGrowthAuthority(farming, pack, backend, Layout);

        // Planting on soil that has not been prepared finds no farm plot and returns NotFound.
        Assert.Equal(FarmingTransactionStatus.NotFound, farming.TryPlant(Farmer, plot, pack.Handle("item/seed"), 0).Status);
        Assert.True(farming.TryPrepareSoil(Farmer, plot, 0).IsAccepted);
        Assert.True(farming.TryPlant(Farmer, plot, pack.Handle("item/seed"), 0).IsAccepted);
        // Harvesting a crop that was just planted is refused as InvalidStage.
        Assert.Equal(FarmingTransactionStatus.InvalidStage, farming.TryHarvest(Farmer, plot, 1, out _).Status);

        // Advances growth in 10-tick steps and stops as soon as the crop is Mature. The 400-tick
        // limit keeps the loop from running forever if growth stalls.
        for (uint tick = 10; tick <= 400 && farming.TryGetCrop(plot, out var crop) && crop.Stage != CropStage.Mature; tick += 10)
            growth.AdvanceEnvironmentalTick(tick, 10, out _);
        Assert.True(farming.TryGetCrop(plot, out var grown));
        Assert.Equal(CropStage.Mature, grown.Stage);
        // The harvest moves the crop to Harvested and reports the 2 wheat yield.
        var harvest = farming.TryHarvest(Farmer, plot, 500, out int yield);
        Assert.True(harvest.IsAccepted, harvest.Message);
        Assert.Equal(2, yield);
        Assert.Equal(CropStage.Harvested, harvest.State.Stage);
    }

    [Fact]
    public void GatheringTakesFromANodeUntilItIsDepletedAndItRespawns()
    {
        var pack = Pack();
        var inventories = new InventoryStore();
        inventories.Create(Farmer, 9, 9);
        var gathering = new GatheringAuthority(pack, new MasteryEvidenceIdAllocator(), inventories);
        var node = new GatheringNodeId(1);
        // The node is placed at (1, 1, 1). The distance passed to TryGather is what the range
        // check uses.
        gathering.RegisterNode(node, pack.Handle("node/bush"), At(1, 1, 1));

        for (int i = 0; i < 2; i++)
        {
            inventories.TryGetSnapshot(Farmer, out var inventory);
            // Each gather takes 1 berry. After two gathers the node's stock of 2 is gone.
            var taken = gathering.TryGather(Farmer, node, 1f, 10, expectedInventoryRevision: inventory.Revision);
            Assert.Equal(GatheringTransactionStatus.Accepted, taken.Status);
            Assert.Equal(pack.Handle("item/berry"), taken.YieldStack.Item);
        }
        inventories.TryGetSnapshot(Farmer, out var after);
        Assert.Equal(2, after.GetSlot(0).Quantity);
        // The empty node is refused as Depleted.
        Assert.Equal(GatheringTransactionStatus.Depleted, gathering.TryGather(Farmer, node, 1f, 11, expectedInventoryRevision: after.Revision).Status);
        // At distance 50 the result is OutOfRange, even though the node is also empty, so range is
        // checked before stock.
        Assert.Equal(GatheringTransactionStatus.OutOfRange, gathering.TryGather(Farmer, node, 50f, 11, expectedInventoryRevision: after.Revision).Status);

        // 200 ticks is well past the 50-tick respawn, so the stock is back above 0.
        gathering.AdvanceTime(200);
        Assert.True(gathering.TryGetNode(node, out var respawned));
        Assert.True(respawned!.CurrentStock > 0);
    }

    [Fact]
    public void SurvivalNeedsDrainOverTimeAndFoodRestoresThem()
    {
        var pack = Pack();
        var abilities = new AbilityAuthority(pack);
        abilities.RegisterActor(Farmer, new AbilityVector(0, 0, 0));
        var inventories = new InventoryStore();
        inventories.Create(Farmer, 9, 9);
        var needs = new SurvivalNeedsAuthority(pack, abilities, inventories);
        needs.RegisterActor(Farmer, new SurvivalNeedsProfile(pack.Handle("stat/hunger"), pack.Handle("stat/thirst"), pack.Handle("stat/health"),
            hungerDecayRatePerSecond: 1f, thirstDecayRatePerSecond: 0.5f));
        // Bread restores 15 hunger and no thirst.
        needs.RegisterConsumable(new ConsumableItemRule(pack.Handle("item/bread"), 15, 0));

        needs.AdvanceSimulation(20f);
        Assert.True(needs.TryGetNeedsSnapshot(Farmer, out var hungry));
        Assert.Equal(80, hungry.CurrentHunger);
        Assert.Equal(90, hungry.CurrentThirst);
        // Creative mode stops the drain.
        needs.AdvanceSimulation(20f, isCreativeMode: true);
        needs.TryGetNeedsSnapshot(Farmer, out var unchanged);
        Assert.Equal(80, unchanged.CurrentHunger);

        inventories.TryGetSnapshot(Farmer, out var inventory);
        Assert.True(inventories.TryAdd(Farmer, inventory.Revision, new ItemStack(pack.Handle("item/bread"), 1), 64, out inventory, out _));
        // Eating the only bread uses up slot 0 and raises hunger by 15, from 80 to 95.
        var eaten = needs.ConsumeItem(Farmer, inventory.Revision, 0, pack.Handle("item/bread"));
        Assert.Equal(SurvivalConsumptionStatus.Accepted, eaten.Status);
        Assert.Equal(15, eaten.ActualHungerDelta);
        Assert.True(eaten.InventorySnapshot!.GetSlot(0).IsEmpty);
        // Eating again from the now-empty slot is refused.
        Assert.NotEqual(SurvivalConsumptionStatus.Accepted, needs.ConsumeItem(Farmer, eaten.InventorySnapshot.Revision, 0, pack.Handle("item/bread")).Status);
    }

    [Fact]
    public void SaplingGrowsIntoATreeOnceItsTimeHasPassed()
    {
        var pack = Pack();
        var backend = new InMemoryVoxelBackend();
        // Soil exists only at (8, 2, 8), so a sapling can take root only directly above it.
        backend.Commit(Chunk, new[] { new VoxelWrite(At(8, 2, 8), new VoxelValue(pack.Handle("voxel/soil"))) });
        // One species: the sapling grows into logs and leaves after 100 ticks.
        var saplings = new SaplingGrowthAuthority(Layout, backend, new[]
        {
            new SaplingSpeciesDefinition(pack.Handle("voxel/sapling"), pack.Handle("voxel/log"), pack.Handle("voxel/leaves"), 100),
        });

        // (2, 2, 2) has no soil beneath it, so planting is refused with a non-empty reason.
        Assert.False(saplings.TryPlantSapling(Farmer, At(2, 2, 2), pack.Handle("voxel/sapling"), 0, out _, out var reason));
        Assert.NotEmpty(reason);
        Assert.True(saplings.TryPlantSapling(Farmer, At(8, 3, 8), pack.Handle("voxel/sapling"), 0, out var sapling, out reason), reason);
        // At tick 50 the 100 growth ticks have not passed. At tick 100 exactly one tree grows,
        // with its log at the sapling's own address.
        Assert.Equal(0, saplings.AdvanceTick(50, out _));
        Assert.Equal(1, saplings.AdvanceTick(100, out var trees));
        Assert.Contains(trees[0].TreeWrites, write => write.Address == At(8, 3, 8) && write.Value.Content == pack.Handle("voxel/log"));
        Assert.Contains(trees[0].TreeWrites, write => write.Value.Content == pack.Handle("voxel/leaves"));
        // A grown sapling stays tracked as mature, so it yields its tree only once.
        Assert.True(saplings.TryGetSapling(At(8, 3, 8), out var grown) && grown.IsMature);
        Assert.Equal(0, saplings.AdvanceTick(200, out _));
    }
}
