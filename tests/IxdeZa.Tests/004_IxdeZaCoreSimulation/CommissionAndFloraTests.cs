/*
 * Tests a commission board and columnar flora. The commission test accepts a wolf-hunt commission,
 * advances it with a quest event and pays coins and bread into the inventory exactly once, with
 * coins and reputation passed by reference. The flora test seeds a sand and cane column in an
 * in-memory voxel backend. The flora authority returns voxel writes for growth and for the
 * collapse when the base breaks, and the test commits the growth writes itself.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class CommissionAndFloraTests
{
    static readonly EntityId Adventurer = new(1);

    [Fact]
    public void CommissionIsAcceptedProgressedByEventsAndPaidOnCompletion()
    {
        var pack = TestPack.Enable(TestPack.Declare("item/bread", ContentKind.Item));
        var bread = pack.Handle("item/bread");
        var items = new ItemCatalogBuilder();
        items.Declare(new ItemCatalogEntry(bread, 64));
        var catalog = items.BuildAndFreeze(pack.Content);
        var board = TestPack.Key("board/guild");
        var commissions = new CommissionBoardRuntime(7);
        // The board offers one commission: defeat two creature groups, for 50 coins and 2 bread.
        commissions.RegisterBoard(new CommissionBoardPoolDefinition(board, 1000, 1, 0, 0, new[]
        {
            new CommissionDefinition(TestPack.Key("commission/wolves"), CommissionCategory.Combat, TestPack.Key("text/wolves"), TestPack.Key("text/wolves_about"),
                new[] { new QuestObjectiveDefinition(TestPack.Key("objective/wolves"), QuestObjectiveKind.DefeatCreatureGroup, targetCount: 2) },
                new CommissionReward(50, itemRewards: new[] { new CommissionItemReward(TestPack.Key("item/bread"), 2) })),
        }));
        var inventories = new InventoryStore();
        inventories.Create(Adventurer, 9, 9);
        commissions.Tick(1);

        Assert.True(commissions.TryAcceptCommission(Adventurer, board, 0, 1, 0, out var accepted), accepted.Message);
        ulong id = accepted.Commission!.InstanceId;
        // Taking the same board's offer again while the first commission is held is refused.
        Assert.False(commissions.TryAcceptCommission(Adventurer, board, 0, 1, 0, out _));
        long coins = 0; int reputation = 0;
        // Completing before the objective is met pays nothing and reports why.
        Assert.False(commissions.TryCompleteCommissionWithRewards(Adventurer, id, 2, pack, catalog, inventories, ref coins, ref reputation, out var early));
        Assert.Equal(CommissionCompleteStatus.ObjectivesNotComplete, early.Status);

        // One event with a count of 2 meets the target of 2, and the call reports one commission
        // advanced.
        Assert.Equal(1, commissions.ProcessDomainEvent(new QuestDomainEvent(1, Adventurer, QuestObjectiveKind.DefeatCreatureGroup, default, 2, default, 3)));
        Assert.True(commissions.TryCompleteCommissionWithRewards(Adventurer, id, 4, pack, catalog, inventories, ref coins, ref reputation, out var paid), paid.Message);
        Assert.Equal(50, coins);
        inventories.TryGetSnapshot(Adventurer, out var inventory);
        Assert.Equal(new ItemStack(bread, 2), inventory.GetSlot(0));
        // Completion pays only once: a second attempt fails and coins stay at 50.
        Assert.False(commissions.TryCompleteCommissionWithRewards(Adventurer, id, 5, pack, catalog, inventories, ref coins, ref reputation, out _));
        Assert.Equal(50, coins);
    }

    [Fact]
    public void ColumnarFloraGrowsOnItsSoilAndFallsWhenItsBaseBreaks()
    {
        var pack = TestPack.Enable(TestPack.Declare("voxel/sand", ContentKind.Voxel), TestPack.Declare("voxel/cane", ContentKind.Voxel));
        var layout = new VoxelGridLayout(16);
        var chunk = new ChunkCoord(0, 0, 0);
        VoxelAddress At(int y) => layout.FromCoordinates(chunk, 3, y, 3);
        var backend = new InMemoryVoxelBackend();
        var cane = pack.Handle("voxel/cane");
        // Sand sits at y 0 with cane on it at y 1, both in the column at x 3, z 3 of one chunk.
        backend.Commit(chunk, new[] { new VoxelWrite(At(0), new VoxelValue(pack.Handle("voxel/sand"))), new VoxelWrite(At(1), new VoxelValue(cane)) });
        var flora = new FloraEcosystemAuthority(layout, backend,
            columnarRules: new[] { new ColumnarFloraRule(cane, new[] { pack.Handle("voxel/sand") }, maxHeight: 3, growthDurationTicks: 10) });
        Assert.True(flora.TryRegisterFloraInstance(At(1), cane, 0));

        // Registered at tick 0 with a 10-tick growth time, the cane grows nothing at tick 5 and
        // one cane above it at tick 10.
        Assert.Equal(0, flora.AdvanceTick(5, 5, out _));
        Assert.Equal(1, flora.AdvanceTick(10, 5, out var grown));
        Assert.Equal(new VoxelWrite(At(2), new VoxelValue(cane)), grown.Single());
        // The authority only returns writes, so the test commits them to put the grown cane into
        // the backend.
        foreach (var write in grown) backend.Commit(chunk, new[] { write });

        // Breaking the cane at y 1 produces an empty write for the cane above it.
        Assert.True(flora.OnVoxelBroken(At(1), out var cascade));
        Assert.Contains(cascade, write => write.Address == At(2) && write.Value.IsEmpty);
    }
}
