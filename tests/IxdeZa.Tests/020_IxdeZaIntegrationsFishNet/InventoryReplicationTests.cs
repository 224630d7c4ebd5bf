/*
 * Runs inventory replication end to end over loopback. The server world holds one stone voxel and
 * an inventory transaction service behind a command bus, and two clients mirror the voxels and the
 * dropped items. The owner client breaks the voxel: every client sees the cell emptied and one
 * drop appear. The owner then picks the drop up: the stack lands in the owner's inventory, and the
 * drop disappears for the observer. The content and the item-to-block bindings are built and
 * frozen first, because the world, the catalog and the replication components all resolve handles
 * from them.
 */
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

[Collection("UnityEngine")]
public sealed class InventoryReplicationTests
{
    /// <summary>
    /// The one voxel under test: index 5 of the origin chunk, used on the server and on both
    /// clients.
    /// </summary>
    static readonly VoxelAddress Address = new(new ChunkCoord(0, 0, 0), 5);

    /// <summary>
    /// Every declaration uses schema 1 and a hash of its own key text, so the two declarations
    /// differ in hash as well as in key.
    /// </summary>
    static ContentDeclaration Declare(string key, ContentKind kind) =>
        new(ContentKey.Parse(key), kind, 1, Hash256.Compute(Encoding.UTF8.GetBytes(key)));

    [Fact]
    public void ABrokenVoxelDropsAnItemEveryClientSeesAndThePickupReachesTheOwnersInventory()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        var builder = new ContentRegistryBuilder();
        builder.Declare(Declare("t:voxel/stone", ContentKind.Voxel));
        builder.Declare(Declare("t:item/stone", ContentKind.Item));
        var content = builder.BuildAndFreeze();
        var stone = content.Resolve(ContentKey.Parse("t:voxel/stone"));
        var stoneItem = content.Resolve(ContentKey.Parse("t:item/stone"));
        var catalog = new ItemBlockCatalogBuilder();
        // Binds the stone item to the stone voxel. This binding is what makes a broken stone voxel
        // drop that item.
        catalog.Declare(new ItemBlockBinding(stoneItem, stone, 64));
        var bindings = catalog.BuildAndFreeze(content);

        // The server's world: one stone voxel, the inventory commands on the command bus.
        var backend = new InMemoryVoxelBackend();
        // The server world starts with stone in the test cell, so breaking it has something to
        // remove.
        backend.Commit(Address.Chunk, new[] { new VoxelWrite(Address, new VoxelValue(stone)) });
        var revisions = new ChunkRevisionStore();
        var inventories = new InventoryStore();
        var drops = new DroppedItemStore();
        var ids = new EntityIdAllocator(100);
        // The transaction service shares the backend, revision store, inventories, drops and id
        // allocator. The server authority later reads those same inventory and drop stores.
        var handler = new InventoryWorldCommandHandler(new InventoryVoxelTransactionService(backend, revisions, inventories, drops, ids, bindings));
        var bus = new WorldCommandBus();
        bus.Register<BreakVoxelToDropCommand>(handler);
        bus.Register<PickupDropCommand>(handler);
        bus.Register<SelectHotbarSlotCommand>(handler);
        bus.Register<PlaceSelectedVoxelCommand>(handler);
        // All four inventory command types are routed to the one handler, and the handler set is
        // frozen before the server starts.
        bus.FreezeHandlers();
        var compatibility = Loopback.Compatibility();
        ushort port = Loopback.FreePort();
        Loopback.Server(port, compatibility, root =>
        {
            var voxels = root.AddComponent<IxdeZaVoxelReplication>();
            // Inventory replication is given this voxel component, so both must sit on the same
            // server root.
            voxels.InitializeServer(new ServerVoxelAuthority(new OfflineWorldHost(content, backend, revisions)), compatibility, content);
            root.AddComponent<IxdeZaInventoryReplication>().InitializeServer(
                new ServerInventoryAuthority(bus, inventories, drops, ids, 9, 9), root.GetComponent<IxdeZaFishNetAuthenticator>(), voxels);
        });

        // Each client follows the voxels and the drops; the first one also breaks and picks up.
        (IxdeZaInventoryReplication Inventory, DroppedItemStore Drops, InMemoryVoxelBackend Voxels) Join()
        {
            // Assigned inside the client setup callback. The tuple returned below reads it, so the
            // callback has to have run by then.
            IxdeZaInventoryReplication inventory = null!;
            var clientDrops = new DroppedItemStore();
            var clientVoxels = new InMemoryVoxelBackend();
            // Each client's local copy also starts with stone in the cell, so a cleared cell can
            // only come from the replicated break.
            clientVoxels.Commit(Address.Chunk, new[] { new VoxelWrite(Address, new VoxelValue(stone)) });
            Loopback.Client(port, compatibility, root =>
            {
                root.AddComponent<IxdeZaVoxelReplication>().InitializeClient(new ChunkReplicationClient(compatibility, clientVoxels, new ChunkRevisionStore()), content);
                inventory = root.AddComponent<IxdeZaInventoryReplication>();
                inventory.InitializeClient(clientDrops, root.GetComponent<IxdeZaFishNetAuthenticator>());
            });
            return (inventory, clientDrops, clientVoxels);
        }
        var owner = Join();
        var observer = Join();
        // Each client receives its own inventory before any command is sent.
        Assert.True(Loopback.Pump(() => owner.Inventory.ClientInventory != null && observer.Inventory.ClientInventory != null));
        var empty = owner.Inventory.ClientInventory;
        // The inventory a client receives belongs to that client's own actor.
        Assert.Equal(owner.Inventory.ClientActorId, empty.Owner.Value);
        var results = new List<WorldCommandStatus>();
        owner.Inventory.ClientCommandCompleted += (_, status, _) => results.Add(status);

        // The break carries the owner's current inventory revision and selected hotbar slot, taken
        // from the snapshot just received.
        owner.Inventory.Submit(new BreakVoxelToDropCommand(Address, 0, empty.Revision, empty.SelectedHotbarSlot));
        // Waits for the command result and for both clients to hold the drop and see the cell
        // emptied.
        Assert.True(Loopback.Pump(() => results.Count == 1 && owner.Drops.Count == 1 && observer.Drops.Count == 1
            && owner.Voxels.TryRead(Address, out var cell) && cell.IsEmpty && observer.Voxels.TryRead(Address, out cell) && cell.IsEmpty));
        Assert.Equal(WorldCommandStatus.Accepted, results[0]);
        // The drop is read from the server's store, so the pickup below names the server's entity
        // and revision.
        var drop = Assert.Single(drops.CaptureSnapshot().Items);
        Assert.True(observer.Drops.TryGet(drop.Entity, out var seen));
        Assert.Equal(stoneItem, seen.Stack.Item);

        owner.Inventory.Submit(new PickupDropCommand(drop.Entity, drop.Revision, empty.Revision));
        // The pickup counts as done once the owner's inventory revision has risen and the observer
        // no longer holds the drop.
        Assert.True(Loopback.Pump(() => results.Count == 2 && owner.Inventory.ClientInventory.Revision > empty.Revision && observer.Drops.Count == 0));
        Assert.Equal(WorldCommandStatus.Accepted, results[1]);
        var held = owner.Inventory.ClientInventory;
        Assert.Equal(stoneItem, held.GetSlot(held.SelectedHotbarSlot).Item);
        // The observer's own inventory stays empty at that slot, so the pickup reached only the
        // owner.
        Assert.True(observer.Inventory.ClientInventory.GetSlot(held.SelectedHotbarSlot).IsEmpty);
        EngineLoop.Reset();
    }
}
