/*
 * Provides SmallWorld, a fixture over an in-memory voxel backend and a revision store, and tests
 * for the offline world save service and the generation coordinator. Place commits a stone voxel
 * and then records the chunk as accepted, so the next capture sees it as dirty. Restores always go
 * into a new SmallWorld, so IsStone reflects only what came back from disk. The tests cover round
 * trips, fallback to the backup generation, refusal of damaged or mismatched saves, schema
 * migration, crop round trips and coordinated world and inventory saves.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Persistence;

/// <summary>A small world: one stone voxel kind, one item kind, and a few placed blocks.</summary>
sealed class SmallWorld
{
    /// <summary>
    /// The pack key, version and pack-set hash are stored in the save header. A restore that passes
    /// different values is refused, as ASaveOfForeignContentOrAnotherPackIsRefused shows.
    /// </summary>
    public static readonly ContentKey Pack = ContentKey.Parse("test:pack");
    public static readonly SemanticVersion Version = SemanticVersion.Parse("1.0.0");
    public static readonly Hash256 PackSet = Hash256.Compute(new byte[] { 1, 2, 3 });
    public static readonly ChunkCoord Chunk = new(2, 0, -1);

    /// <summary>
    /// Every extra voxel key changes the registry, so a registry built with extras no longer
    /// matches a save written without them.
    /// </summary>
    public static FrozenContentRegistry Content(params string[] extraVoxels)
    {
        var builder = new ContentRegistryBuilder();
        builder.Declare(new ContentDeclaration(ContentKey.Parse("test:stone"), ContentKind.Voxel, 1, Hash256.Compute(new byte[] { 7 })));
        builder.Declare(new ContentDeclaration(ContentKey.Parse("test:apple"), ContentKind.Item, 1, Hash256.Compute(new byte[] { 8 })));
        foreach (string voxel in extraVoxels)
            builder.Declare(new ContentDeclaration(ContentKey.Parse(voxel), ContentKind.Voxel, 1, Hash256.Compute(new byte[] { 9 })));
        return builder.BuildAndFreeze();
    }

    public SmallWorld(FrozenContentRegistry content)
    {
        Stone = content.Resolve(ContentKey.Parse("test:stone"));
        Apple = content.Resolve(ContentKey.Parse("test:apple"));
    }

    public ContentHandle Stone { get; }
    public ContentHandle Apple { get; }
    public InMemoryVoxelBackend Backend { get; } = new();
    /// <summary>
    /// Default-constructed here, unlike the reserved and initialized revision directories used for
    /// owned saves.
    /// </summary>
    public ChunkRevisionStore Revisions { get; } = new();

    /// <summary>
    /// The write must succeed before CommitAccepted runs, so the revision store never counts a
    /// chunk change the backend refused.
    /// </summary>
    public void Place(int index)
    {
        Assert.True(Backend.Commit(Chunk, new[] { new VoxelWrite(new VoxelAddress(Chunk, index), new VoxelValue(Stone)) }).IsSuccess);
        Revisions.CommitAccepted(Chunk);
    }

    /// <summary>
    /// Returns false when the read fails, when the voxel is empty, or when it holds any content
    /// other than stone.
    /// </summary>
    public bool IsStone(int index) =>
        Backend.TryRead(new VoxelAddress(Chunk, index), out VoxelValue value) && !value.IsEmpty && value.Content == Stone;
}

public class OfflineWorldSaveTests
{
    /// <summary>
    /// A fresh service for every call, so no in-memory state carries from a save into a later
    /// restore.
    /// </summary>
    static OfflineWorldSaveService Service() => new(new AtomicWorldSaveStore(new SystemAtomicFileSystem()));

    [Fact]
    public void ASavedWorldLoadsBackEqual()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        world.Place(40);
        Service().CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions);
        // A successful CaptureDirtyAndSave leaves the world with no dirty chunks.
        Assert.Empty(world.Revisions.CaptureDirty());

        var restored = new SmallWorld(content);
        var service = Service();
        WorldRestorePackage package = service.PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content);
        // The file was written once and is intact, so the restore reads the current generation,
        // not the backup.
        Assert.Equal(WorldSaveRecoverySource.Current, package.Source);
        service.CommitRestore(package, restored.Backend, restored.Revisions);
        Assert.True(restored.IsStone(5));
        Assert.True(restored.IsStone(40));
        Assert.False(restored.IsStone(6));
        // The restored chunk revision must equal the saved one, so later captures continue from
        // the same number.
        Assert.Equal(world.Revisions.GetRevision(SmallWorld.Chunk), restored.Revisions.GetRevision(SmallWorld.Chunk));
    }

    [Fact]
    public void ASecondSaveKeepsTheFirstAsTheBackupThatLoadFallsBackTo()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        var service = Service();
        world.Place(5);
        // The first generation is written in separate steps: prepare, write through the store,
        // then CommitCapture, which lets the world's revisions record the capture. Placing voxel 6
        // afterwards makes the second save differ from the first.
        WorldSaveCapturePackage first = service.PrepareCapture(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions);
        var store = new AtomicWorldSaveStore(new SystemAtomicFileSystem());
        store.Save(path, first.Image);
        service.CommitCapture(first, world.Revisions);
        world.Place(6);
        service.CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions);

        // Replacing the current file with three bytes leaves only the backup readable. The backup
        // is the first generation, which has voxel 5 and not voxel 6.
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        WorldRestorePackage package = store.Load(path);
        Assert.Equal(WorldSaveRecoverySource.Backup, package.Source);
        var restored = new SmallWorld(content);
        Service().CommitRestore(package, restored.Backend, restored.Revisions);
        Assert.True(restored.IsStone(5));
        Assert.False(restored.IsStone(6));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ACorruptOrTruncatedSaveIsRefused(bool truncate)
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        Service().CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions);
        byte[] bytes = File.ReadAllBytes(path);
        // One run halves the file; the other XORs its middle byte. With only one generation ever
        // written there is no backup, so both runs must end in NoRecoverableSave.
        if (truncate) Array.Resize(ref bytes, bytes.Length / 2);
        else bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(path, bytes);

        var error = Assert.Throws<WorldSaveException>(() =>
            Service().PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content));
        Assert.Equal(WorldSaveError.NoRecoverableSave, error.Code);
    }

    [Fact]
    public void ASaveOfForeignContentOrAnotherPackIsRefused()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        Service().CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions);

        var foreign = SmallWorld.Content("test:marble");
        // The mapping differs because of the extra marble voxel, the version is 2.0.0 rather than
        // 1.0.0, and the pack key differs in the next line. Each mismatch alone must be refused,
        // and the final matching call must still succeed.
        Assert.Throws<WorldSaveException>(() => Service().PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, foreign));
        Assert.Throws<WorldSaveException>(() => Service().PrepareRestore(path, SmallWorld.Pack, SemanticVersion.Parse("2.0.0"), SmallWorld.PackSet, content));
        Assert.Throws<WorldSaveException>(() => Service().PrepareRestore(path, ContentKey.Parse("test:other"), SmallWorld.Version, SmallWorld.PackSet, content));
        Assert.NotNull(Service().PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content));
    }

    [Fact]
    public void AnOlderSchemaSaveIsMigratedByTheNextCapture()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world.wnsave");
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        WorldSaveImage current = Service().PrepareCapture(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions).Image;
        // The header is rebuilt with schema version 4 but the current pack, mapping hash and
        // content hash, so the save is still compatible and only its schema version is old.
        var older = new WorldSaveImage(new WorldSaveHeader(4, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content.MappingHash, content.ContentHash), current.Chunks);
        var store = new AtomicWorldSaveStore(new SystemAtomicFileSystem());
        store.Save(path, older);

        var restored = new SmallWorld(content);
        var service = Service();
        service.CommitRestore(service.PrepareRestore(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content), restored.Backend, restored.Revisions);
        restored.Place(6);
        // This capture writes the file again after restoring it, and the written header carries
        // schema version 6.
        service.CaptureDirtyAndSave(path, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, restored.Backend, restored.Revisions);

        WorldSaveImage migrated = store.Load(path).Image;
        Assert.Equal(6, migrated.Header.SchemaVersion);
        // Validating the migrated header against a registry with an extra voxel returns
        // MappingMismatch, which shows the mapping hash was kept through the migration.
        Assert.Equal(WorldSaveCompatibilityError.MappingMismatch, WorldSaveCompatibility.Validate(migrated.Header, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, SmallWorld.Content("test:marble")));
    }

    [Fact]
    public void PreparedSoilWithNoCropRoundTrips()
    {
        var content = SmallWorld.Content();
        var world = new SmallWorld(content);
        world.Place(5);
        WorldSaveImage current = Service().PrepareCapture(SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, world.Backend, world.Revisions).Image;
        // A harvested plot that does not regrow goes back to prepared soil with no crop.
        var soil = new IxdeZa.Core.Simulation.CropState(new IxdeZa.Core.Simulation.CropInstanceId(1), new EntityId(1),
            new VoxelAddress(SmallWorld.Chunk, 5), ContentHandle.Invalid, IxdeZa.Core.Simulation.CropStage.Prepared, 7);

        // The crop handle is Invalid while the stage is Prepared, and the decode keeps both, so an
        // empty plot does not become a planted one.
        WorldSaveImage decoded = WorldSaveCodec.Decode(WorldSaveCodec.Encode(new WorldSaveImage(current.Header, current.Chunks, new[] { soil })));
        Assert.Equal(IxdeZa.Core.Simulation.CropStage.Prepared, decoded.Crops[0].Stage);
        Assert.False(decoded.Crops[0].Crop.IsValid);
    }
}

public class SaveGenerationCoordinatorTests
{
    [Fact]
    public void ACoordinatedSaveRestoresWorldAndInventory()
    {
        using var folder = new PersistenceTestFolder();
        string basePath = folder.File("slot");
        var content = SmallWorld.Content();
        var files = new SystemAtomicFileSystem();
        var world = new SmallWorld(content);
        world.Place(9);
        var owner = new EntityId(7);
        var inventories = new InventoryStore();
        // TryAdd must be given the revision from the snapshot just read. Adding five apples then
        // fills the first slot, as checked after the restore.
        inventories.Create(owner, 9, 9);
        Assert.True(inventories.TryGetSnapshot(owner, out InventorySnapshot before));
        Assert.True(inventories.TryAdd(owner, before.Revision, new ItemStack(world.Apple, 5), 64, out _, out _));
        var progressions = new ProgressionStore();
        // The three points given here come back as UnspentAttributePoints after the restore.
        progressions.Create(owner, 3);

        var coordinator = new WorldSaveGenerationCoordinator(files,
            new OfflineWorldSaveService(new AtomicWorldSaveStore(files)),
            new InventoryPersistenceService(new AtomicInventorySaveStore(files)));
        // Save returns the generation it wrote, and the restore package must report the same
        // number.
        ulong generation = coordinator.Save(basePath, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content,
            world.Backend, world.Revisions, inventories, progressions);

        var restored = new SmallWorld(content);
        var restoredInventories = new InventoryStore();
        var restoredProgressions = new ProgressionStore();
        // A second coordinator built on the same file system, so the restore depends only on what
        // Save put on disk.
        var reopened = new WorldSaveGenerationCoordinator(files,
            new OfflineWorldSaveService(new AtomicWorldSaveStore(files)),
            new InventoryPersistenceService(new AtomicInventorySaveStore(files)));
        Assert.True(reopened.TryPrepareRestore(basePath, SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, content, out CoordinatedRestorePackage package));
        Assert.Equal(generation, package.Generation);
        reopened.CommitRestore(package, restored.Backend, restored.Revisions, restoredInventories, restoredProgressions);

        Assert.True(restored.IsStone(9));
        Assert.True(restoredInventories.TryGetSnapshot(owner, out InventorySnapshot after));
        Assert.Equal(5, after.Slots[0].Quantity);
        Assert.Equal(world.Apple, after.Slots[0].Item);
        Assert.True(restoredProgressions.TryGetSnapshot(owner, out ProgressionSnapshot? progression));
        Assert.Equal(3, progression!.UnspentAttributePoints);
    }

    [Fact]
    public void NothingToRestoreIsReportedAndNotThrown()
    {
        using var folder = new PersistenceTestFolder();
        var files = new SystemAtomicFileSystem();
        var coordinator = new WorldSaveGenerationCoordinator(files,
            new OfflineWorldSaveService(new AtomicWorldSaveStore(files)),
            new InventoryPersistenceService(new AtomicInventorySaveStore(files)));
        // A base path with no files returns false from TryPrepareRestore rather than throwing.
        Assert.False(coordinator.TryPrepareRestore(folder.File("none"), SmallWorld.Pack, SmallWorld.Version, SmallWorld.PackSet, SmallWorld.Content(), out _));
    }
}
