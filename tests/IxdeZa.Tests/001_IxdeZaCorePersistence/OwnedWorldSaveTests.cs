/*
 * Checks that an owned world save writes the world format and that reloading it keeps the same
 * baseline. Reserve and Revisions each wrap a reserve-then-initialize pair, so every owner or
 * directory starts in a usable state. A write goes through the backend, is recorded as accepted by
 * the revision store, and is then captured while dirty and saved. A second owner loads that file
 * as its baseline and saves nothing new.
 */
using System.IO;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class OwnedWorldSaveTests
{
    static OfflineWorldSaveService Reserve(IVoxelAuthorityProofBudget budget)
    {
        var service = OfflineWorldSaveService.ReserveOwnedCaptures(new AtomicWorldSaveStore(new SystemAtomicFileSystem()), budget, 16, 1 << 16);
        service.InitializeOwnedCaptures();
        return service;
    }

    static ChunkRevisionStore Revisions(IVoxelAuthorityProofBudget budget)
    {
        var revisions = ChunkRevisionStore.ReserveDirectory(budget, 16);
        revisions.Initialize();
        return revisions;
    }

    [Fact]
    public void AnOwnedSaveWritesTheWorldFormatAndReloadsAsTheSameBaseline()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var budget = new UnlimitedProofBudget();
        var backend = new InMemoryVoxelBackend(budget);
        var revisions = Revisions(budget);
        var stone = new VoxelValue(content.Resolve(IxdeZa.Core.Content.ContentKey.Parse("test:stone")));
        // Committing the stone write and then calling CommitAccepted marks the chunk dirty and
        // moves it to revision 1, which the decoded image reports below.
        Assert.True(backend.Commit(SmallWorld.Chunk, new[] { new VoxelWrite(new VoxelAddress(SmallWorld.Chunk, 3), stone) }).IsSuccess);
        revisions.CommitAccepted(SmallWorld.Chunk);

        Reserve(budget).CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, backend, revisions, ChunkPayloadFlags.None);
        // After a save the dirty set is empty, so the next capture starts clean. The borrowed
        // capture is disposed at the end of the using statement.
        using (var dirty = revisions.BorrowDirtyCapture()) Assert.Equal(0, dirty.Count);
        WorldSaveImage image = WorldSaveCodec.Decode(File.ReadAllBytes(path));
        Assert.Single(image.Chunks);
        Assert.Equal(SmallWorld.Chunk, image.Chunks[0].Chunk);
        Assert.Equal(1U, image.Chunks[0].Revision);

        // A second owner loads the file as its baseline; capturing nothing new writes it back
        // byte for byte.
        var reloaded = Reserve(budget);
        reloaded.LoadOwnedBaseline(path);
        string copy = folder.File("copy.wnsave");
        // The backend and revision directory passed here are empty, so nothing is dirty and the
        // output is exactly the loaded baseline, which the byte comparison checks.
        reloaded.CaptureDirtyAndSave(copy, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, new InMemoryVoxelBackend(budget), Revisions(budget), ChunkPayloadFlags.None);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(copy));
    }
}
