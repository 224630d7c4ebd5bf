/*
 * Drives the world command bus and the offline host against a real in-memory backend and revision
 * store built by the World fixture. Commands go into a bounded queue and each submission gets a
 * ticket. TryExecuteNext then runs the commands one at a time, in submission order, through the
 * handler registered for the command's type. Voxel edits carry the chunk revision they expect, so
 * each accepted edit moves the chunk one revision on, and a refused edit leaves both the cells and
 * the revision untouched.
 */
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Application;

public class WorldCommandBusTests
{
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static readonly WorldCommandContext Actor = new(1, true);

    /// <summary>
    /// Fixture that declares three voxel kinds and one item kind, freezes the registry and resolves
    /// their handles; each test gets a fresh backend and revision store from it.
    /// </summary>
    sealed class World
    {
        public readonly FrozenContentRegistry Content;
        public readonly ContentHandle Stone, Closed, Open, Apple;
        public readonly InMemoryVoxelBackend Backend = new();
        public readonly ChunkRevisionStore Revisions = new();

        public World()
        {
            var builder = new ContentRegistryBuilder();
            foreach (var name in new[] { "stone", "door_closed", "door_open" })
                builder.Declare(new ContentDeclaration(ContentKey.Parse("ixdeza:" + name), ContentKind.Voxel, 1, Hash256.Compute(Encoding.UTF8.GetBytes(name))));
            builder.Declare(new ContentDeclaration(ContentKey.Parse("ixdeza:apple"), ContentKind.Item, 1, Hash256.Compute(Encoding.UTF8.GetBytes("apple"))));
            Content = builder.BuildAndFreeze();
            Stone = Content.Resolve(ContentKey.Parse("ixdeza:stone"));
            Closed = Content.Resolve(ContentKey.Parse("ixdeza:door_closed"));
            Open = Content.Resolve(ContentKey.Parse("ixdeza:door_open"));
            Apple = Content.Resolve(ContentKey.Parse("ixdeza:apple"));
        }

        /// <summary>
        /// A cell the backend cannot read throws, so a failed read shows up as an exception rather
        /// than as an empty handle.
        /// </summary>
        public ContentHandle Read(int index) =>
            Backend.TryRead(new VoxelAddress(Chunk, index), out var value) ? value.Content : throw new InvalidOperationException();
    }

    static VoxelAddress At(int index) => new(Chunk, index);

    [Fact]
    public void EachCommandKindReachesItsHandlerInOrderAndAnUnregisteredOneIsRefused()
    {
        var world = new World();
        var inventories = new InventoryStore();
        inventories.Create(new EntityId(1), 9, 9);
        Assert.True(inventories.TryGetSnapshot(new EntityId(1), out var inventory));
        var transactions = new InventoryVoxelTransactionService(world.Backend, world.Revisions, inventories, new DroppedItemStore(),
            new EntityIdAllocator(100), new ItemBlockCatalogBuilder().BuildAndFreeze(world.Content));
        // The door service knows only the closed-to-open transition, and its delegate arguments
        // return fixed values.
        var doors = new VoxelStateInteractionService(world.Backend, world.Revisions,
            new FrozenVoxelStateTransitionCatalog(new[] { new VoxelStateTransitionDefinition(world.Closed, VoxelInteractionAction.Open, world.Open) }),
            5, (_, _) => 1, (_, _) => true, (_, _, _) => true);

        var bus = new WorldCommandBus(8);
        // The explicit type argument registers this handler for SelectHotbarSlotCommand only, so
        // PickupDropCommand below has no handler.
        bus.Register<SelectHotbarSlotCommand>(new InventoryWorldCommandHandler(transactions));
        bus.Register(new VoxelEditCommandHandler(world.Content, world.Backend, world.Revisions));
        bus.Register(new VoxelStateInteractionCommandHandler(doors));
        bus.FreezeHandlers();

        var tickets = new[]
        {
            bus.Submit(Actor, new SelectHotbarSlotCommand(2, inventory.Revision)),
            bus.Submit(Actor, new VoxelEditCommand(VoxelEditOperation.Place, At(7), world.Closed, 0)),
            bus.Submit(Actor, new VoxelStateInteractionCommand(At(7), 1, world.Closed, VoxelInteractionAction.Open)),
            bus.Submit(Actor, new PickupDropCommand(new EntityId(50), 1, inventory.Revision)),
        };
        // Submission accepts a command with no handler; the refusal comes only when it runs, as
        // UnknownCommand.
        Assert.All(tickets, submission => Assert.True(submission.Accepted));
        Assert.Equal(4, bus.PendingCount);

        var results = new List<WorldCommandResult>();
        while (bus.TryExecuteNext(out var result)) results.Add(result);
        Assert.Equal(tickets.Select(t => t.Ticket), results.Select(r => r.Ticket));

        Assert.True(results[0].IsAccepted);
        Assert.Equal(2, results[0].Inventory!.SelectedHotbarSlot);
        Assert.True(results[1].IsAccepted);
        Assert.Equal(1U, results[1].VoxelDelta!.Revision);
        Assert.True(results[2].IsAccepted);
        // The place lands at revision 1. The door command expects revision 1, moves the chunk to 2
        // and turns the closed door open.
        Assert.Equal(2U, results[2].VoxelDelta!.Revision);
        Assert.Equal(world.Open, world.Read(7));
        Assert.Equal(WorldCommandStatus.UnknownCommand, results[3].Status);
    }

    sealed class Throwing : IWorldCommandHandler<SelectHotbarSlotCommand>
    {
        public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, SelectHotbarSlotCommand command) =>
            throw new InvalidOperationException("boom");
    }

    [Fact]
    public void TheBusFreezesItsHandlersBoundsItsQueueAndTurnsAFaultIntoARejection()
    {
        // Capacity 1, so a second pending submission is refused as QueueFull with ticket 0.
        var bus = new WorldCommandBus(1);
        var command = new SelectHotbarSlotCommand(0, 0);
        // Submitting before FreezeHandlers throws, so registration must be finished first.
        Assert.Throws<InvalidOperationException>(() => bus.Submit(Actor, command));
        bus.Register(new Throwing());
        // A second handler for the same command type throws, and after freezing any registration
        // throws.
        Assert.Throws<InvalidOperationException>(() => bus.Register(new Throwing()));
        bus.FreezeHandlers();
        Assert.Throws<InvalidOperationException>(() => bus.Register<VoxelEditCommand>(null!));

        Assert.True(bus.Submit(Actor, command).Accepted);
        var full = bus.Submit(Actor, command);
        Assert.False(full.Accepted);
        Assert.Equal(WorldCommandStatus.QueueFull, full.Status);
        Assert.Equal(0UL, full.Ticket);

        Assert.True(bus.TryExecuteNext(out var result));
        // The handler's exception is caught and turned into an InternalError result that carries
        // its message, and the queue is then empty.
        Assert.Equal(WorldCommandStatus.InternalError, result.Status);
        Assert.Contains("boom", result.Message);
        Assert.False(bus.TryExecuteNext(out _));
    }

    [Fact]
    public void TheOfflineHostPlacesAndBreaksVoxelsAgainstTheChunkRevision()
    {
        var world = new World();
        var host = new OfflineWorldHost(world.Content, world.Backend, world.Revisions);
        // A place expects revision 0 on a fresh chunk and moves the chunk to 1.
        Assert.True(host.Execute(1, new VoxelEditCommand(VoxelEditOperation.Place, At(3), world.Stone, 0)).IsAccepted);
        Assert.Equal(world.Stone, world.Read(3));

        var broken = host.Execute(1, new VoxelEditCommand(VoxelEditOperation.Break, At(3), ContentHandle.Invalid, 1));
        Assert.True(broken.IsAccepted);
        // The break names revision 1, and its delta reports that as its base revision before the
        // chunk reaches 2.
        Assert.Equal(1U, broken.VoxelDelta!.BaseRevision);
        // An empty cell reads back as ContentHandle.Invalid.
        Assert.True(world.Read(3) == ContentHandle.Invalid);
        Assert.Equal(2U, world.Revisions.GetRevision(Chunk));
    }

    /// <summary>
    /// stale expects revision 0 after the chunk has reached 1; occupied places on the stone at 3;
    /// empty breaks the empty cell 4; item tries to place an item kind as a voxel.
    /// </summary>
    public static TheoryData<string, WorldCommandStatus> Refusals => new()
    {
        { "stale", WorldCommandStatus.Conflict },
        { "occupied", WorldCommandStatus.Conflict },
        { "empty", WorldCommandStatus.NoChange },
        { "item", WorldCommandStatus.Invalid },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ARefusedEditLeavesTheChunkAsItWas(string case_, WorldCommandStatus expected)
    {
        var world = new World();
        var host = new OfflineWorldHost(world.Content, world.Backend, world.Revisions);
        Assert.True(host.Execute(1, new VoxelEditCommand(VoxelEditOperation.Place, At(3), world.Stone, 0)).IsAccepted);
        var command = case_ switch
        {
            "stale" => new VoxelEditCommand(VoxelEditOperation.Place, At(4), world.Stone, 0),
            "occupied" => new VoxelEditCommand(VoxelEditOperation.Place, At(3), world.Stone, 1),
            "empty" => new VoxelEditCommand(VoxelEditOperation.Break, At(4), ContentHandle.Invalid, 1),
            _ => new VoxelEditCommand(VoxelEditOperation.Place, At(4), world.Apple, 1),
        };
        Assert.Equal(expected, host.Execute(1, command).Status);
        // Every refusal leaves the revision at 1, the stone at 3 and cell 4 empty.
        Assert.Equal(1U, world.Revisions.GetRevision(Chunk));
        Assert.Equal(world.Stone, world.Read(3));
        Assert.True(world.Read(4) == ContentHandle.Invalid);
    }
}
