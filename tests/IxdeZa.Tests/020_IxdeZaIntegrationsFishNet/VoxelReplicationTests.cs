/*
 * Tests voxel edit replication between one server and several client peers over loopback. An
 * editor submits a place command, the server applies it, and every client receives a delta. A
 * second edit still expecting the old chunk revision is refused with Conflict and produces no
 * delta. A client that joins after the first edit cannot apply the next delta, so it asks for a
 * snapshot and repairs its chunk. Every peer uses the same compatibility values and content
 * registry.
 */
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

[Collection("UnityEngine")]
public sealed class VoxelReplicationTests
{
    static readonly ChunkCoord Chunk = new(0, 0, 0);

    /// <summary>
    /// A registry with a single stone voxel, returning its handle through the out parameter for
    /// placing and comparing.
    /// </summary>
    static FrozenContentRegistry Content(out ContentHandle stone)
    {
        var builder = new ContentRegistryBuilder();
        var key = ContentKey.Parse("ixdeza:stone");
        builder.Declare(new ContentDeclaration(key, ContentKind.Voxel, 1, Hash256.Compute(Encoding.UTF8.GetBytes("stone"))));
        var content = builder.BuildAndFreeze();
        stone = content.Resolve(key);
        return content;
    }

    /// <summary>
    /// Returns Invalid for a cell the backend has no value for, so an empty cell compares against
    /// ContentHandle.Invalid.
    /// </summary>
    static ContentHandle Read(IVoxelBackend backend, int index) =>
        backend.TryRead(new VoxelAddress(Chunk, index), out var value) ? value.Content : ContentHandle.Invalid;

    /// <summary>
    /// Holds one client's replication component, its local voxel copy, its command results and the
    /// statuses of the deltas it received.
    /// </summary>
    sealed class Peer
    {
        public IxdeZaVoxelReplication Replication = null!;
        public InMemoryVoxelBackend Backend = new();
        public readonly List<(ulong Request, WorldCommandStatus Status)> Results = new();
        public readonly List<DeltaApplyStatus> Deltas = new();
    }

    static Peer Client(ushort port, SessionCompatibility compatibility, FrozenContentRegistry content)
    {
        var peer = new Peer();
        // The component is created in the setup callback and initialized right after with the
        // peer's own backend and revision store.
        var manager = Loopback.Client(port, compatibility, root => peer.Replication = root.AddComponent<IxdeZaVoxelReplication>());
        peer.Replication.InitializeClient(new ChunkReplicationClient(compatibility, peer.Backend, new ChunkRevisionStore()), content);
        peer.Replication.ClientCommandCompleted += (request, status, _) => peer.Results.Add((request, status));
        peer.Replication.DeltaProcessed += (_, status) => peer.Deltas.Add(status);
        return peer;
    }

    [Fact]
    public void AClientsEditIsAppliedByTheServerAndEveryClientSeesTheDeltaWhileAStaleOneIsRefused()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        var content = Content(out var stone);
        var compatibility = Loopback.Compatibility();
        ushort port = Loopback.FreePort();
        var serverBackend = new InMemoryVoxelBackend();
        IxdeZaVoxelReplication server = null!;
        Loopback.Server(port, compatibility, root => server = root.AddComponent<IxdeZaVoxelReplication>());
        server.InitializeServer(new ServerVoxelAuthority(new OfflineWorldHost(content, serverBackend)), compatibility, content);
        var editor = Client(port, compatibility, content);
        var observer = Client(port, compatibility, content);

        // A fresh chunk is at revision 0, so this edit matches. Submit returns the request id that
        // the result event reports.
        ulong placed = editor.Replication.Submit(new VoxelEditCommand(VoxelEditOperation.Place, new VoxelAddress(Chunk, 3), stone, 0));
        // The editor gets a result and a delta, and the observer gets a delta too.
        Assert.True(Loopback.Pump(() => editor.Results.Count == 1 && editor.Deltas.Count == 1 && observer.Deltas.Count == 1));

        Assert.Equal((placed, WorldCommandStatus.Accepted), editor.Results[0]);
        Assert.Equal(DeltaApplyStatus.Applied, editor.Deltas[0]);
        Assert.Equal(DeltaApplyStatus.Applied, observer.Deltas[0]);
        Assert.Equal(stone, Read(serverBackend, 3));
        Assert.Equal(stone, Read(editor.Backend, 3));
        Assert.Equal(stone, Read(observer.Backend, 3));

        // The chunk is at revision 1 now, so an edit that expects revision 0 is stale.
        ulong stale = editor.Replication.Submit(new VoxelEditCommand(VoxelEditOperation.Place, new VoxelAddress(Chunk, 5), stone, 0));
        Assert.True(Loopback.Pump(() => editor.Results.Count == 2));

        Assert.Equal((stale, WorldCommandStatus.Conflict), editor.Results[1]);
        Assert.Equal(ContentHandle.Invalid, Read(serverBackend, 5));
        // The observer still holds exactly one delta: the refused edit sent no one anything.
        Assert.Single(observer.Deltas);
        EngineLoop.Reset();
    }

    [Fact]
    public void AClientThatMissedAnEditRepairsTheChunkFromTheServersSnapshot()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        var content = Content(out var stone);
        var compatibility = Loopback.Compatibility();
        ushort port = Loopback.FreePort();
        IxdeZaVoxelReplication server = null!;
        Loopback.Server(port, compatibility, root => server = root.AddComponent<IxdeZaVoxelReplication>());
        server.InitializeServer(new ServerVoxelAuthority(new OfflineWorldHost(content, new InMemoryVoxelBackend())), compatibility, content);
        var editor = Client(port, compatibility, content);
        editor.Replication.Submit(new VoxelEditCommand(VoxelEditOperation.Place, new VoxelAddress(Chunk, 3), stone, 0));
        Assert.True(Loopback.Pump(() => editor.Deltas.Count == 1));

        // Joining after the first edit, this client takes the second one for a gap and repairs.
        var late = Client(port, compatibility, content);
        var repaired = new List<SnapshotApplyStatus>();
        late.Replication.SnapshotProcessed += (_, status) => repaired.Add(status);
        // The edit expects revision 1, the current one, so it is accepted. The late client's delta
        // then does not fit its empty chunk.
        editor.Replication.Submit(new VoxelEditCommand(VoxelEditOperation.Place, new VoxelAddress(Chunk, 4), stone, 1));
        Assert.True(Loopback.Pump(() => repaired.Count == 1));

        Assert.Equal(DeltaApplyStatus.SnapshotRequired, Assert.Single(late.Deltas));
        Assert.Equal(SnapshotApplyStatus.Applied, repaired[0]);
        // After the repair, the late client holds both the stone it missed and the new one.
        Assert.Equal(stone, Read(late.Backend, 3));
        Assert.Equal(stone, Read(late.Backend, 4));
        EngineLoop.Reset();
    }
}
