/*
 * Exercises the offline world lifecycle from creation to reload. BeginNew yields a preparation
 * with an actor and a world id, and CompleteNew publishes generation 1 from world, inventory,
 * progression and ability images. Each Save on the resulting session publishes the next
 * generation. BeginLoad reads the last published generation back and refuses a wrong mode, and
 * CompleteLoad restores chunks into a backend and rebuilds the stores so saving continues. The
 * constructor points XDG_DATA_HOME at a fresh temp folder and Dispose puts it back, and every
 * header is built from one enabled pack set so pack and content hashes agree.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Network;

/// <summary>The lifecycle tests point the process's user data folder elsewhere, so nothing runs beside them.</summary>
[CollectionDefinition("UserDataFolder", DisableParallelization = true)]
public sealed class UserDataFolderCollection;

/// <summary>
/// The environment variable is process-wide, so joining the non-parallel UserDataFolder collection
/// keeps xUnit from running these tests beside any others.
/// </summary>
[Collection("UserDataFolder")]
public sealed class OfflineWorldLifecycleTests : IDisposable
{
    /// <summary>
    /// A fixed content hash for the single stone declaration, giving the pack the same declaration
    /// data on every run.
    /// </summary>
    static readonly Hash256 Source = Hash256.Compute(new byte[] { 10 });
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    /// <summary>
    /// A random folder per test instance, so worlds from other tests or runs never meet; Dispose
    /// deletes it.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "ixdeza-lifecycle-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before the constructor overrides it, so Dispose can restore the caller's value; a null
    /// here makes Dispose remove the variable again.
    /// </summary>
    readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly ActiveWorldPackSet _packs;

    public OfflineWorldLifecycleTests()
    {
        // The local profile lives under the user's data folder; the test gives it its own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        var catalog = new WorldPackCatalog();
        var manifest = new WorldPackManifest(ContentKey.Parse("t:pack"), new SemanticVersion(1, 0, 0));
        catalog.Install(new WorldPackDefinition(manifest, new[]
        {
            new ContentDeclaration(ContentKey.Parse("t:stone"), ContentKind.Voxel, 1, Source),
        }));
        // Enabling the installed pack gives the active set whose root manifest, pack set hash and
        // content hashes every save header below copies.
        _packs = catalog.Enable(manifest.Id);
    }

    public void Dispose()
    {
        // Restored before the delete, so the variable is reset even if the delete throws something
        // other than IOException.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Only IOException is swallowed, so a leftover open file does not fail the test; any other
        // exception still surfaces.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only a path; BeginNew is given it and the test never creates it itself.
    /// </summary>
    string World => Path.Combine(_root, "world");
    ContentKey PackId => _packs.RootManifest.Id;
    SemanticVersion PackVersion => _packs.RootManifest.Version;

    /// <summary>
    /// A world image with no chunks, whose header carries the same pack identity and hashes as the
    /// other images.
    /// </summary>
    WorldSaveImage EmptyWorld() => new(
        new WorldSaveHeader(6, PackId, PackVersion, _packs.PackSetHash, _packs.Content.MappingHash, _packs.Content.ContentHash),
        Array.Empty<WorldChunkSnapshot>());

    /// <summary>
    /// Builds an inventory image with exactly one row, for owner, from a fresh store with 9 slots
    /// and 9 hotbar slots.
    /// </summary>
    InventorySaveImage Inventory(EntityId owner, int selectedSlot = 0)
    {
        var store = new InventoryStore();
        store.Create(owner, 9, 9);
        Assert.True(store.TryGetSnapshot(owner, out var snapshot));
        // The selection is made against the snapshot's current revision, and its out snapshot
        // replaces the one saved, so the row carries the chosen slot.
        if (selectedSlot != 0) Assert.True(store.TrySelectHotbar(owner, snapshot.Revision, selectedSlot, out snapshot, out _));
        return new InventorySaveImage(new InventorySaveHeader(InventorySaveHeader.CurrentSchemaVersion, PackId, PackVersion,
            _packs.PackSetHash, _packs.Content.MappingHash, _packs.Content.ContentHash), new[] { snapshot });
    }

    /// <summary>
    /// A progression image holding the owner's default row from a freshly created store.
    /// </summary>
    ProgressionSaveImage Progression(EntityId owner)
    {
        var store = new ProgressionStore();
        store.Create(owner);
        Assert.True(store.TryGetSnapshot(owner, out var snapshot));
        return new ProgressionSaveImage(new ProgressionSaveHeader(ProgressionSaveHeader.CurrentSchemaVersion, PackId, PackVersion,
            _packs.PackSetHash, _packs.Content.MappingHash, _packs.Content.ContentHash), new[] { snapshot! });
    }

    /// <summary>
    /// An ability image in Save scope with one actor row and no resources, handles, cooldowns or
    /// statuses.
    /// </summary>
    AbilitySaveImage Ability(EntityId owner) => new(
        new AbilitySaveHeader(AbilitySaveHeader.CurrentSchemaVersion, AbilityPersistenceScope.Save, PackId, PackVersion,
            _packs.PackSetHash, _packs.Content.MappingHash, _packs.Content.ContentHash),
        new[]
        {
            new AbilityActorSaveState(owner, 0, Array.Empty<AbilityResourceRuntimeState>(), Array.Empty<ContentHandle>(),
                Array.Empty<AbilityCooldownSaveState>(), Array.Empty<AbilityStatusSaveState>()),
        });

    [Fact]
    public void ANewWorldIsSavedAndLoadsBackAsItsOwnersLastGeneration()
    {
        var stone = _packs.Content.Resolve(ContentKey.Parse("t:stone"));
        EntityId owner;
        WorldId worldId;
        using (var preparation = OfflineWorldLifecycle.BeginNew(World, WorldGameplayMode.Standard, _packs))
        {
            owner = preparation.Actor;
            worldId = preparation.WorldId;
            // CompleteNew needs rows for preparation.Actor in the images; the next test shows it
            // refusing an inventory image without one.
            using var session = preparation.CompleteNew(EmptyWorld(), Inventory(owner), Progression(owner), Ability(owner));
            Assert.True(session.IsAdmitted);
            Assert.Equal(1UL, session.Generation);

            // One placed voxel and a new hotbar slot go into the second generation.
            var backend = new InMemoryVoxelBackend();
            var revisions = new ChunkRevisionStore();
            Assert.True(backend.Commit(Chunk, new[] { new VoxelWrite(new VoxelAddress(Chunk, 5), new VoxelValue(stone)) }).IsSuccess);
            // Committing to the backend alone does not touch revisions; CommitAccepted moves the
            // chunk to revision 1 and marks it dirty, which is what the load later reads back.
            revisions.CommitAccepted(Chunk);
            // The revision store is passed both to the capture and to Save, and after the save the
            // chunk is no longer dirty; hotbar slot 3 goes into generation 2.
            var generation = session.Save(session.PrepareCapture(backend, revisions), Inventory(owner, 3), Progression(owner), Ability(owner), revisions);
            Assert.Equal(2UL, generation);
            Assert.False(revisions.IsDirty(Chunk));
            // The session is closed before the load below opens the same world folder.
            session.Close();
        }

        // Loads generation 2 in the same mode it was created in: one chunk at revision 1 and an
        // inventory with hotbar slot 3.
        using var load = OfflineWorldLifecycle.BeginLoad(World, WorldGameplayMode.Standard, _packs);
        Assert.Equal(worldId, load.WorldId);
        Assert.Equal(owner, load.Actor);
        var chunk = Assert.Single(load.World.Chunks);
        Assert.Equal(Chunk, chunk.Chunk);
        Assert.Equal(1U, chunk.Revision);
        Assert.Equal(3, Assert.Single(load.Inventory.Inventories).SelectedHotbarSlot);

        // Completing the load restores the chunk and the stores, and saving goes on from there.
        var restoredBackend = new RestoreBackend(_packs);
        // After the load completes, the generation stays at 2 and the stone written in generation
        // 2 is back in the restore backend.
        using var restored = load.CompleteLoad(restoredBackend, 1);
        Assert.Equal(2UL, restored.Generation);
        Assert.True(restoredBackend.Voxels.TryRead(new VoxelAddress(Chunk, 5), out var voxel));
        Assert.Equal(stone, voxel.Content);
        var stores = restored.RestoreResult!;
        Assert.Equal(1U, stores.ChunkRevisionStore.GetRevision(Chunk));
        Assert.True(stores.InventoryStore.TryGetSnapshot(owner, out var inventory));
        Assert.Equal(3, inventory.SelectedHotbarSlot);
        // A Save on the restored session continues the count from the loaded generation, 2, to 3.
        Assert.Equal(3UL, restored.Save(restored.PrepareCapture(restoredBackend, stores.ChunkRevisionStore),
            Inventory(owner), Progression(owner), Ability(owner), stores.ChunkRevisionStore));
    }

    /// <summary>Takes restored chunks into an in-memory world, as the engine's backend does.</summary>
    sealed class RestoreBackend(ActiveWorldPackSet packs) : IChunkSnapshotRestoreBackend
    {
        public readonly InMemoryVoxelBackend Voxels = new();
        public Hash256 ContentMappingHash => packs.Content.MappingHash;
        public Hash256 ContentHash => packs.Content.ContentHash;
        public bool IsReady => true;
        public bool TryRead(VoxelAddress address, out VoxelValue value) => Voxels.TryRead(address, out value);
        public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes) => Voxels.Commit(chunk, writes);
        public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload) => Voxels.CaptureChunk(chunk, out payload);
        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload) => Voxels.ApplyVerifiedChunk(chunk, payload);

        /// <summary>
        /// Preparation always succeeds; no chunk is written until the mutation's Apply runs.
        /// </summary>
        public VoxelBackendResult TryPrepareSnapshotRestore(IReadOnlyList<ChunkSnapshotRestoreData> snapshots, out IPreparedVoxelMutation mutation)
        {
            mutation = new Restore(this, snapshots);
            return VoxelBackendResult.Success();
        }

        /// <summary>
        /// Apply writes snapshots in order and returns the first failing result; chunks written
        /// before it stay, as Rollback does nothing.
        /// </summary>
        sealed class Restore(RestoreBackend owner, IReadOnlyList<ChunkSnapshotRestoreData> snapshots) : IPreparedVoxelMutation
        {
            public VoxelBackendResult Apply()
            {
                foreach (var snapshot in snapshots)
                {
                    var result = owner.ApplyVerifiedChunk(snapshot.Chunk, snapshot.CopyPayload());
                    if (!result.IsSuccess) return result;
                }
                return VoxelBackendResult.Success();
            }
            public void Complete() { }
            public void Rollback() { }
            public void Dispose() { }
        }
    }

    [Fact]
    public void PreflightRefusesAGenerationWithoutTheOwnerAndALoadInTheWrongMode()
    {
        using (var preparation = OfflineWorldLifecycle.BeginNew(World, WorldGameplayMode.Standard, _packs))
        {
            var owner = preparation.Actor;
            // Keeps a valid header but carries zero rows, so only the owner's missing row differs
            // from a good image.
            var noRows = new InventorySaveImage(Inventory(owner).Header, Array.Empty<InventorySnapshot>());
            // The owner needs its own inventory row; nothing is published without it.
            var refused = Assert.Throws<OfflineGenerationPreflightException>(() =>
                preparation.CompleteNew(EmptyWorld(), noRows, Progression(owner), Ability(owner)));
            Assert.Equal(OfflineGenerationPreflightError.Identity, refused.Error);
        }
        // No generation was published, so there is nothing to load.
        Assert.Throws<WorldFamilyIntentException>(() => OfflineWorldLifecycle.BeginLoad(World, WorldGameplayMode.Standard, _packs));

        // A separate folder, so the world refused above does not affect this one.
        using (var preparation = OfflineWorldLifecycle.BeginNew(Path.Combine(_root, "second"), WorldGameplayMode.Standard, _packs))
        {
            var owner = preparation.Actor;
            preparation.CompleteNew(EmptyWorld(), Inventory(owner), Progression(owner), Ability(owner)).Close();
        }
        var wrongMode = Assert.Throws<OfflineWorldLifecycleException>(() =>
            OfflineWorldLifecycle.BeginLoad(Path.Combine(_root, "second"), WorldGameplayMode.Creative, _packs));
        // The mode is checked against the world's identity and is reported as IdentityMismatch.
        Assert.Equal(OfflineWorldLifecycleError.IdentityMismatch, wrongMode.Error);
    }
}
