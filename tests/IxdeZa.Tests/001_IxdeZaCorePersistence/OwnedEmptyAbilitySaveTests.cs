/*
 * Checks that an owned generation save with empty inventory and progression stores can be
 * restored. Coordinator reserves owned world captures on the given proof budget, initializes them,
 * then pairs that world-save service with inventory persistence over the same file system. Save
 * and restore each use their own coordinator but share the file system, the budget and the base
 * path.
 */
using IxdeZa.Core.Entities;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class OwnedEmptyAbilitySaveTests
{
    static WorldSaveGenerationCoordinator Coordinator(SystemAtomicFileSystem files, UnlimitedProofBudget budget)
    {
        // Owned captures must be reserved and then initialized before the service is handed to the
        // coordinator; the same two steps are used for the revision directory below.
        var worldSaves = OfflineWorldSaveService.ReserveOwnedCaptures(new AtomicWorldSaveStore(files), budget, 16, 1 << 16);
        worldSaves.InitializeOwnedCaptures();
        return new WorldSaveGenerationCoordinator(files, worldSaves, new InventoryPersistenceService(new AtomicInventorySaveStore(files)));
    }

    [Fact]
    public void AnOwnedSaveWithNoAbilitiesRestores()
    {
        using var folder = new PersistenceTestFolder();
        string basePath = folder.File("slot");
        var content = SmallWorld.Content();
        var files = new SystemAtomicFileSystem();
        var budget = new UnlimitedProofBudget();
        var backend = new InMemoryVoxelBackend(budget);
        // The revision directory is reserved on the same budget as the backend and must be
        // initialized before the save reads it.
        var revisions = ChunkRevisionStore.ReserveDirectory(budget, 16);
        revisions.Initialize();
        Coordinator(files, budget).Save(basePath, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content,
            backend, revisions, new InventoryStore(), new ProgressionStore(), ChunkPayloadFlags.None);

        // Restore gets a newly reserved directory and an empty backend, so a true result depends
        // only on what the save wrote to disk.
        var restoredRevisions = ChunkRevisionStore.ReserveDirectory(budget, 16);
        restoredRevisions.Initialize();
        Assert.True(Coordinator(files, budget).TryRestoreOwned(basePath, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content,
            new InMemoryVoxelBackend(budget), restoredRevisions, new InventoryStore(), new ProgressionStore()));
    }
}
