/*
 * Checks that crop records loaded with a world save are still written after the world is restored,
 * edited and saved again. The first file is assembled by hand from a captured header and chunks
 * plus one crop. The reopened service restores it, one more voxel is placed, and the world is
 * saved again to the same path. Only the crop section is asserted afterwards.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class RestoredCropsSaveTests
{
    [Fact]
    public void ASaveAfterARestoreKeepsTheRestoredCrops()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        var service = new OfflineWorldSaveService(new AtomicWorldSaveStore(new SystemAtomicFileSystem()));
        // PrepareCapture is used here only to obtain a valid header and chunk list. The capture is
        // never committed, so the world's revisions still count it as unsaved.
        WorldSaveImage current = service.PrepareCapture(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions).Image;
        var soil = new CropState(new CropInstanceId(1), new EntityId(1), new VoxelAddress(SmallWorld.Chunk, 5), ContentHandle.Invalid, CropStage.Prepared, 7);
        var store = new AtomicWorldSaveStore(new SystemAtomicFileSystem());
        // The crop is added by building the image directly and writing it through the store, which
        // adds no other data of its own.
        store.Save(path, new WorldSaveImage(current.Header, current.Chunks, new[] { soil }));

        var restored = new SmallWorld(content);
        var reopened = new OfflineWorldSaveService(new AtomicWorldSaveStore(new SystemAtomicFileSystem()));
        // Restore is a prepare-then-commit pair that loads chunks into the new backend and
        // revisions. The crop comes back only from the file, since the backend holds voxels alone.
        reopened.CommitRestore(reopened.PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content), restored.Backend, restored.Revisions);
        restored.Place(6);
        reopened.CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, restored.Backend, restored.Revisions);

        // Exactly one crop must remain and it must still be Prepared, so the second save neither
        // dropped nor duplicated the restored record.
        Assert.Equal(CropStage.Prepared, Assert.Single(store.Load(path).Image.Crops).Stage);
    }
}
