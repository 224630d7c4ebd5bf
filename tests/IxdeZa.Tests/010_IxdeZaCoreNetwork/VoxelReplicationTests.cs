/*
 * Tests voxel replication from server to clients. ServerVoxelAuthority over an OfflineWorldHost
 * runs edits that name the chunk revision they expect, and each accepted edit yields a delta and
 * advances the revision by one. ChunkReplicationClient applies deltas and snapshots into its own
 * backend and revision store. A client that follows deltas and a late joiner given one snapshot
 * both reach the server's state. Stale, out-of-order or foreign-content updates are refused
 * without changing the client.
 */
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Network;

public class VoxelReplicationTests
{
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static Hash256 Hash(string value) => Hash256.Compute(Encoding.UTF8.GetBytes(value));

    static readonly SessionCompatibility Compatibility = new(
        new NetworkProtocolVersion(1, 0), ContentKey.Parse("ixdeza:foundation"), SemanticVersion.Parse("1.0.0"),
        Hash("packs"), Hash("mapping"), Hash("content"));

    /// <summary>
    /// Declares one voxel kind, freezes the registry, and returns the server together with the
    /// stone handle resolved from that frozen registry.
    /// </summary>
    static (ServerVoxelAuthority Server, ContentHandle Stone) Server()
    {
        var builder = new ContentRegistryBuilder();
        var key = ContentKey.Parse("ixdeza:stone");
        builder.Declare(new ContentDeclaration(key, ContentKind.Voxel, 1, Hash("stone")));
        var content = builder.BuildAndFreeze();
        return (new ServerVoxelAuthority(new OfflineWorldHost(content, new InMemoryVoxelBackend())), content.Resolve(key));
    }

    /// <summary>
    /// expected is the chunk revision the edit is based on: 0 for the first edit on an empty chunk,
    /// 1 for the next.
    /// </summary>
    static VoxelEditCommand Place(ContentHandle stone, int index, uint expected) =>
        new(VoxelEditOperation.Place, new VoxelAddress(Chunk, index), stone, expected);

    /// <summary>
    /// Throws when the cell cannot be read, so a missing voxel fails the test instead of comparing
    /// a default handle.
    /// </summary>
    static ContentHandle Read(IVoxelBackend backend, int index) =>
        backend.TryRead(new VoxelAddress(Chunk, index), out var value) ? value.Content : throw new InvalidOperationException();

    [Fact]
    public void ServerDeltasAndSnapshotsReproduceTheChunkOnAClient()
    {
        var (server, stone) = Server();
        var placed = server.Execute(1, Place(stone, 3, 0));
        Assert.True(placed.IsAccepted);
        // The chunk goes from revision 0 to 1, and the delta carries the new revision.
        Assert.Equal(1U, placed.VoxelDelta!.Revision);

        // A client that follows the deltas reaches the server's revision and cell.
        var backend = new InMemoryVoxelBackend();
        var revisions = new ChunkRevisionStore();
        var client = new ChunkReplicationClient(Compatibility, backend, revisions);
        Assert.Equal(DeltaApplyStatus.Applied, client.Apply(placed.VoxelDelta));
        Assert.Equal(stone, Read(backend, 3));

        // Based on revision 1, this edit yields revision 2, applied on the client through its
        // batch form.
        var second = server.Execute(1, Place(stone, 4, 1));
        Assert.Equal(DeltaApplyStatus.Applied, client.ApplyBatch(second.VoxelDeltaBatch!));
        Assert.Equal(2U, client.GetRevision(Chunk));
        Assert.Equal(stone, Read(backend, 4));

        // A late joiner gets the same chunk from one snapshot.
        var lateBackend = new InMemoryVoxelBackend();
        var late = new ChunkReplicationClient(Compatibility, lateBackend, new ChunkRevisionStore());
        Assert.Equal(SnapshotApplyStatus.Applied, late.Apply(server.CaptureSnapshot(Chunk, Compatibility, ChunkPayloadFlags.None)));
        Assert.Equal(2U, late.GetRevision(Chunk));
        Assert.Equal(stone, Read(lateBackend, 3));
        Assert.Equal(stone, Read(lateBackend, 4));
    }

    [Fact]
    public void StaleOrForeignUpdatesAreRefusedAndLeaveTheClientAsItWas()
    {
        var (server, stone) = Server();
        var first = server.Execute(1, Place(stone, 3, 0)).VoxelDelta!;
        // Captured at revision 1; the delta after it moves the chunk from 1 to 2.
        var oldSnapshot = server.CaptureSnapshot(Chunk, Compatibility, ChunkPayloadFlags.None);
        var second = server.Execute(1, Place(stone, 4, 1)).VoxelDelta!;

        // A stale expected revision is a conflict on the server.
        Assert.Equal(WorldCommandStatus.Conflict, server.Execute(1, Place(stone, 5, 0)).Status);

        var backend = new InMemoryVoxelBackend();
        var client = new ChunkReplicationClient(Compatibility, backend, new ChunkRevisionStore());
        // A delta whose base the client has not reached asks for a snapshot.
        Assert.Equal(DeltaApplyStatus.SnapshotRequired, client.Apply(second));
        Assert.Equal(SnapshotApplyStatus.Applied, client.Apply(server.CaptureSnapshot(Chunk, Compatibility, ChunkPayloadFlags.None)));
        // An older snapshot never rolls the chunk back.
        Assert.Equal(SnapshotApplyStatus.InvalidPayload, client.Apply(oldSnapshot));
        Assert.Equal(DeltaApplyStatus.SnapshotRequired, client.Apply(first));
        Assert.Equal(2U, client.GetRevision(Chunk));

        // A snapshot from a session with other content is refused.
        var other = new SessionCompatibility(Compatibility.Protocol, Compatibility.GamePackId, Compatibility.GamePackVersion,
            Compatibility.PackSetHash, Compatibility.MappingHash, Hash("other"));
        var stranger = new ChunkReplicationClient(other, new InMemoryVoxelBackend(), new ChunkRevisionStore());
        Assert.Equal(SnapshotApplyStatus.CompatibilityMismatch, stranger.Apply(oldSnapshot));
    }
}
