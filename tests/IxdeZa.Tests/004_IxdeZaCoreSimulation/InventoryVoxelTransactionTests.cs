/*
 * Checks that changes to the voxel world and to inventories happen as one transaction through
 * InventoryVoxelTransactionService. The nested World class holds the voxel backend, the chunk
 * revisions, the inventories and the dropped items, plus one binding between the stone item and
 * the stone voxel. Tests build a service over it and run break, pickup and place flows against a
 * single address. Each call passes the chunk revision and the inventory revision it last saw.
 * Mining progress, creative edits and dropless breaks are each tested through their optional
 * authorities or policies.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class InventoryVoxelTransactionTests
{
    static readonly EntityId Actor = new(1);
    /// <summary>
    /// Every test acts on this one voxel, at index 5 of chunk (0, 0, 0).
    /// </summary>
    static readonly VoxelAddress Address = new(new ChunkCoord(0, 0, 0), 5);

    /// <summary>
    /// A fresh world per test, so revisions start at 0 and no drops or inventory contents carry
    /// over.
    /// </summary>
    sealed class World
    {
        public readonly ActiveWorldPackSet Pack = TestPack.Enable(
            TestPack.Declare("voxel/stone", ContentKind.Voxel), TestPack.Declare("item/stone", ContentKind.Item),
            TestPack.Declare("voxel/bedrock", ContentKind.Voxel), TestPack.Declare("item/pick", ContentKind.Item));
        public readonly InMemoryVoxelBackend Backend = new();
        public readonly ChunkRevisionStore Revisions = new();
        public readonly InventoryStore Inventories = new();
        public readonly DroppedItemStore Drops = new();
        public readonly FrozenItemBlockCatalog Bindings;
        public ContentHandle Stone => Pack.Handle("voxel/stone");
        public ContentHandle StoneItem => Pack.Handle("item/stone");
        public ContentHandle Bedrock => Pack.Handle("voxel/bedrock");

        public World()
        {
            var builder = new ItemBlockCatalogBuilder();
            builder.Declare(new ItemBlockBinding(StoneItem, Stone, 64));
            // The catalog is frozen against the pack's content, and only the stone item ↔ stone
            // voxel pair is bound. Bedrock and pick have no binding.
            Bindings = builder.BuildAndFreeze(Pack.Content);
            Inventories.Create(Actor, 9, 9);
        }

        /// <summary>
        /// New entity ids for drops come from 100 upward. Tool and mining authorities are optional
        /// and only passed in by the mining test.
        /// </summary>
        public InventoryVoxelTransactionService Service(VoxelToolUseAuthority? tools = null, VoxelMiningAuthority? mining = null) =>
            new(Backend, Revisions, Inventories, Drops, new EntityIdAllocator(100), Bindings,
                FrozenItemCatalog.FromValidatedBindings(Bindings), null, toolUseAuthority: tools, miningAuthority: mining);

        public void Put(ContentHandle voxel) => Backend.Commit(Address.Chunk, new[] { new VoxelWrite(Address, new VoxelValue(voxel)) });
        public VoxelValue Read() { Backend.TryRead(Address, out var value); return value; }
        public InventorySnapshot Inventory() { Inventories.TryGetSnapshot(Actor, out var snapshot); return snapshot; }
        public uint Revision => Revisions.GetRevision(Address.Chunk);
    }

    [Fact]
    public void BreakDropsTheBoundItemWhichIsPickedUpAndPlacedBack()
    {
        var world = new World();
        var service = world.Service();
        world.Put(world.Stone);

        // Breaking at chunk revision 0 empties the voxel, raises the revision to 1, emits one
        // delta and spawns a drop of the bound item.
        var broken = service.BreakVoxel(Actor, Address, world.Revision);
        Assert.True(broken.IsAccepted, broken.Message);
        Assert.True(world.Read().IsEmpty);
        Assert.Equal(1u, world.Revision);
        Assert.Equal(1, broken.VoxelDeltaBatch!.Count);
        Assert.True(world.Drops.TryGet(broken.DropEntity, out var drop));
        Assert.Equal(world.StoneItem, drop.Stack.Item);

        // A pickup needs the drop's own revision and the inventory revision. The stone lands in
        // the selected hotbar slot, and the drop is removed.
        var picked = service.PickupDrop(Actor, broken.DropEntity, drop.Revision, world.Inventory().Revision);
        Assert.True(picked.IsAccepted, picked.Message);
        Assert.False(world.Drops.TryGet(broken.DropEntity, out _));
        Assert.Equal(world.StoneItem, picked.Inventory!.GetSlot(picked.Inventory.SelectedHotbarSlot).Item);

        // Placing takes the selected slot's item and maps it back to its voxel through the
        // binding. The single stone is used up.
        var placed = service.PlaceSelectedVoxel(Actor, Address, world.Revision, picked.Inventory.Revision);
        Assert.True(placed.IsAccepted, placed.Message);
        Assert.Equal(world.Stone, world.Read().Content);
        Assert.True(placed.Inventory!.GetSlot(placed.Inventory.SelectedHotbarSlot).IsEmpty);
    }

    [Fact]
    public void MiningReportsProgressUntilTheRequiredWorkIsDone()
    {
        var world = new World();
        double now = 100;
        var pick = world.Pack.Handle("item/pick");
        // The clock delegate reads the local now, so the test decides when the pick's cooldown has
        // passed.
        var tools = new VoxelToolUseAuthority(world.Bindings, new[] { new VoxelToolUseDefinition(pick, 5, 0.1) }, (_, _) => 1.0, () => now);
        // Each voxel needs 3 units of work and each hit supplies 1, so progress goes 1/3 → 33% and
        // 2/3 → 66% (rounded down), and the third hit breaks the voxel.
        var mining = new VoxelMiningAuthority(_ => 3, (_, _) => 1, () => now);
        var service = world.Service(tools, mining);
        var inventory = world.Inventory();
        Assert.True(world.Inventories.TryAdd(Actor, inventory.Revision, new ItemStack(pick, 1), 1, out inventory, out _));
        world.Put(world.Stone);

        // Partial hits change no voxel, which is why the same chunk revision stays valid for every
        // hit in this test.
        var first = service.BreakVoxel(Actor, Address, world.Revision, inventory.Revision, inventory.SelectedHotbarSlot);
        Assert.Equal(InventoryTransactionStatus.MiningProgress, first.Status);
        Assert.Equal(33, first.MiningProgressPercent);
        // The tool's cooldown holds the next hit back until it has passed.
        var early = service.BreakVoxel(Actor, Address, world.Revision, inventory.Revision, inventory.SelectedHotbarSlot);
        // A second hit at the same clock time falls inside the cooldown and is refused.
        Assert.Equal(InventoryTransactionStatus.Invalid, early.Status);
        now += 1; Assert.Equal(66, service.BreakVoxel(Actor, Address, world.Revision, inventory.Revision, inventory.SelectedHotbarSlot).MiningProgressPercent);
        now += 1;
        var done = service.BreakVoxel(Actor, Address, world.Revision, inventory.Revision, inventory.SelectedHotbarSlot);
        Assert.True(done.IsAccepted, done.Message);
        Assert.True(world.Read().IsEmpty);
    }

    [Fact]
    public void CreativeEditsPlaceAndBreakWithoutSpendingItemsWhileAuthorized()
    {
        var world = new World();
        bool authorized = true;
        var backend = new TransactionalTestBackend();
        // A separate backend that supports transactions. The authorization delegate reads the
        // local authorized flag, so one service can be tested with creative access granted and
        // then revoked.
        var service = new InventoryVoxelTransactionService(backend, world.Revisions, world.Inventories, world.Drops, new EntityIdAllocator(100),
            world.Bindings, FrozenItemCatalog.FromValidatedBindings(world.Bindings), null, creativeAuthorization: (_, _) => authorized);
        var inventory = world.Inventory();
        Assert.True(world.Inventories.TryAdd(Actor, inventory.Revision, new ItemStack(world.StoneItem, 1), 64, out inventory, out _));

        var placing = service.PrepareCreativePlacement(Actor, Address, world.Revision, inventory.Revision, VoxelPlacementGesture.Default, out var place);
        Assert.True(placing.IsAccepted, placing.Message);
        // Prepare only checks and opens the edit. Apply writes the change, and Complete keeps it,
        // so both are needed before the using block ends.
        using (place)
        {
            Assert.True(place.Apply().IsAccepted);
            place.Complete();
        }
        backend.TryRead(Address, out var placed);
        Assert.Equal(world.Stone, placed.Content);
        // Creative placement still leaves the single stone in the inventory.
        Assert.Equal(1, world.Inventory().GetSlot(0).Quantity);

        // An edit disposed before it completes is rolled back.
        Assert.True(service.PrepareCreativeBreak(Actor, Address, world.Revision, inventory.Revision, out var unfinished).IsAccepted);
        // Apply succeeds, but without Complete, disposing the edit rolls the break back. The stone
        // stays and the chunk revision stays at 1, set by the placement.
        using (unfinished) Assert.True(unfinished.Apply().IsAccepted);
        backend.TryRead(Address, out var kept);
        Assert.Equal(world.Stone, kept.Content);
        Assert.Equal(1u, world.Revision);

        authorized = false;
        // Once authorization is revoked, the same request is refused while it is being prepared.
        Assert.Equal(InventoryTransactionStatus.Invalid, service.PrepareCreativeBreak(Actor, Address, world.Revision, inventory.Revision, out _).Status);
    }

    [Fact]
    public void RefusesAnEmptySelectionAndAnUnbreakableBlock()
    {
        var world = new World();
        var service = world.Service();
        // With nothing selected there is nothing to place, so the result is NoChange instead of an
        // error.
        var empty = service.PlaceSelectedVoxel(Actor, Address, world.Revision, world.Inventory().Revision);
        Assert.Equal(InventoryTransactionStatus.NoChange, empty.Status);
        Assert.True(world.Read().IsEmpty);

        world.Put(world.Bedrock);
        // This policy's predicate marks bedrock as unbreakable, so the break is refused and the
        // voxel stays.
        service.DroplessBreak = new DroplessBreakPolicy(3, voxel => voxel == world.Bedrock);
        var bedrock = service.BreakVoxel(Actor, Address, world.Revision);
        Assert.Equal(InventoryTransactionStatus.Invalid, bedrock.Status);
        Assert.Equal(world.Bedrock, world.Read().Content);
        // A voxel without a drop mapping still breaks, dropping nothing, when the policy allows it.
        service.DroplessBreak = new DroplessBreakPolicy(3);
        var dropless = service.BreakVoxel(Actor, Address, world.Revision);
        Assert.True(dropless.IsAccepted, dropless.Message);
        Assert.False(dropless.DropEntity.IsValid);
        Assert.Equal(0, world.Drops.Count);
    }
}
