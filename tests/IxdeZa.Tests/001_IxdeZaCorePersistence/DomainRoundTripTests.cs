/*
 * Checks that dropped items and household containers survive capture, binary encoding, decoding
 * and a staged restore. Catalog builds the shared content: a frozen registry holding an item, a
 * voxel and a dimension, plus an item catalog that declares only the item. It returns the handles
 * the tests compare against. Each test captures from a live store and sends the result through the
 * codec's Encode then Decode. It then stages a new store from the decoded checkpoint, so the
 * original store is never changed.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class DomainRoundTripTests
{
    /// <summary>
    /// The same key declares the dimension, keys the per-dimension workstation dictionary and names
    /// the respawn anchor's dimension, so all three must match for the lookups below to succeed.
    /// </summary>
    static readonly ContentKey Overworld = ContentKey.Parse("test:overworld");
    /// <summary>
    /// Both capture and restore receive this same layout, so addresses are read back with the
    /// geometry they were written with.
    /// </summary>
    static readonly VoxelGridLayout Layout = new(16);

    /// <summary>
    /// Declares content, then freezes the registry before the item catalog is built, because both
    /// Resolve and ItemCatalogBuilder.BuildAndFreeze take the frozen registry. Only the apple gets
    /// a catalog entry. The chest stays a plain voxel entry that the workstation test uses as its
    /// station.
    /// </summary>
    static (FrozenContentRegistry Content, FrozenItemCatalog Items, ContentHandle Apple, ContentHandle Chest) Catalog()
    {
        var builder = new ContentRegistryBuilder();
        builder.Declare(new ContentDeclaration(ContentKey.Parse("test:apple"), ContentKind.Item, 1, Hash256.Compute(new byte[] { 1 })));
        builder.Declare(new ContentDeclaration(ContentKey.Parse("test:chest"), ContentKind.Voxel, 1, Hash256.Compute(new byte[] { 2 })));
        builder.Declare(new ContentDeclaration(Overworld, ContentKind.Dimension, 1, Hash256.Compute(new byte[] { 3 })));
        FrozenContentRegistry content = builder.BuildAndFreeze();
        ContentHandle apple = content.Resolve(ContentKey.Parse("test:apple"));
        var items = new ItemCatalogBuilder();
        items.Declare(new ItemCatalogEntry(apple, 16));
        return (content, items.BuildAndFreeze(content), apple, content.Resolve(ContentKey.Parse("test:chest")));
    }

    [Fact]
    public void DroppedItemsRoundTripThroughTheirCheckpoint()
    {
        var (content, items, apple, _) = Catalog();
        var drops = new DroppedItemStore();
        var origin = new VoxelAddress(new ChunkCoord(1, 0, 1), 300);
        drops.Spawn(new EntityId(5), new ItemStack(apple, 3), origin);

        DroppedItemCheckpoint checkpoint = DroppedItemCheckpointCodec.Decode(
            DroppedItemCheckpointCodec.Encode(DroppedItemPersistence.Capture(drops, content, items, Layout)));
        // The reservation of 5 covers entity 5, and the one live id (1) does not collide with the
        // drop, so this staging succeeds. The two refusals below change exactly one of these
        // inputs.
        DroppedItemStore staged = DroppedItemPersistence.StageRestore(checkpoint, content, items, Layout, 5, new[] { new EntityId(1) });
        // Staging must carry over the store's revision, not start a new count, so the restored
        // store continues from the same revision number.
        Assert.Equal(drops.Revision, staged.Revision);
        Assert.True(staged.TryGet(new EntityId(5), out DroppedItemSnapshot drop));
        Assert.Equal(3, drop.Stack.Quantity);
        Assert.Equal(apple, drop.Stack.Item);
        Assert.Equal(origin, drop.Origin);

        // A drop beyond the allocator's reservation, or one that is already another entity, is
        // refused rather than reissued.
        Assert.Throws<InvalidOperationException>(() => DroppedItemPersistence.StageRestore(checkpoint, content, items, Layout, 4, Array.Empty<EntityId>()));
        // Here the reservation is large enough, but entity 5 is already live, so staging must
        // refuse rather than give the drop a second identity.
        Assert.Throws<InvalidOperationException>(() => DroppedItemPersistence.StageRestore(checkpoint, content, items, Layout, 5, new[] { new EntityId(5) }));
    }

    [Fact]
    public void HouseholdContainersRoundTripAsWorkstations()
    {
        var (content, items, apple, chest) = Catalog();
        var origin = new VoxelAddress(new ChunkCoord(0, 0, 0), 17);
        var store = new WorkstationStore();
        // The snapshot holds one workstation with three slots: seven apples in the first and
        // default, empty stacks in the other two. The assertions below check that the empty slots
        // still read as empty after the round trip.
        store.ApplySnapshot(new WorkstationSetSnapshot(1, new[]
        {
            new WorkstationSnapshot(origin, 1, chest, new[] { new ItemStack(apple, 7), default, default }),
        }));
        var respawn = new RespawnAnchorSaveState(Overworld, origin, ContentKey.Parse("test:chest"));

        // Capture takes the stores as dimension-keyed pairs along with the respawn anchor. The
        // anchor therefore travels in the same checkpoint as the containers.
        HouseholdCheckpoint household = HouseholdCheckpointCodec.Decode(HouseholdCheckpointCodec.Encode(
            HouseholdPersistence.Capture(new[] { new KeyValuePair<ContentKey, WorkstationStore>(Overworld, store) }, respawn, content, items, Layout)));
        // StageContainers rebuilds only the workstation stores, one per dimension key. The respawn
        // anchor is read back from the decoded checkpoint below, not from the staged result.
        Dictionary<ContentKey, WorkstationStore> staged = HouseholdPersistence.StageContainers(household, content, items, Layout);
        Assert.True(staged[Overworld].TryGet(origin, out WorkstationSnapshot restored));
        Assert.Equal(chest, restored.Station);
        Assert.Equal(7, restored.Slots[0].Quantity);
        Assert.True(restored.Slots[1].IsEmpty);
        Assert.Equal(respawn.Anchor, household.Respawn.Anchor);
    }
}
