/*
 * Tests blueprint-driven template placement. A pillar profile is declared with a source hash
 * computed from its footprint hash and use settings. Its footprint needs two stone cells, and a
 * VoxelTemplateAuthority checks the inventory for materials before it prepares a placement.
 * TemplateBackend gives the authority both a transactional write path and a template read view
 * over one TransactionalTestBackend, tied to one ChunkRevisionStore. The test is refused with too
 * few stones, adds one, then prepares, applies and completes the placement.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class VoxelTemplateTests
{
    static readonly EntityId Builder = new(1);
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static readonly VoxelGridLayout Layout = new(16);
    static VoxelAddress At(int x, int y, int z) => Layout.FromCoordinates(Chunk, x, y, z);

    /// <summary>The template world: staged writes that are applied and then completed or rolled back.</summary>
    sealed class TemplateBackend : IVoxelTemplateTransactionalBackend, IVoxelTemplateReadView
    {
        readonly TransactionalTestBackend _world = new();
        readonly ChunkRevisionStore _revisions;
        public TemplateBackend(FrozenContentRegistry content, ChunkRevisionStore revisions) { Content = content; _revisions = revisions; }
        public FrozenContentRegistry Content { get; }
        public bool IsReady => true;
        /// <summary>
        /// Uses reference equality, so only the exact store given at construction counts as bound.
        /// </summary>
        public bool IsBoundTo(ChunkRevisionStore revisions) => ReferenceEquals(revisions, _revisions);
        public bool TryRead(VoxelAddress address, out VoxelValue value) => _world.TryRead(address, out value);
        /// <summary>
        /// Each read reports the value, false for the second flag, occupied when the cell is
        /// non-empty, and the chunk's current revision. It always returns true.
        /// </summary>
        public bool TryRead(VoxelAddress address, out VoxelTemplateRead state)
        {
            _world.TryRead(address, out var value);
            state = new VoxelTemplateRead(value, false, !value.IsEmpty, _revisions.GetRevision(address.Chunk));
            return true;
        }
        public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes) => _world.Commit(chunk, writes);
        public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload) => _world.CaptureChunk(chunk, out payload);
        public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload) => _world.ApplyVerifiedChunk(chunk, payload);
        /// <summary>
        /// Reduces each template write to its plain voxel value and delegates, so apply, complete
        /// and rollback behave as in TransactionalTestBackend.
        /// </summary>
        public VoxelBackendResult TryPrepareTemplate(VoxelTemplatePlan plan, out IPreparedVoxelMutation mutation) =>
            _world.TryPrepare(plan.Writes.Select(write => new VoxelWrite(write.Address, write.State.Value)).ToArray(), out mutation);
    }

    [Fact]
    public void BlueprintPlacesItsTemplateAndSpendsItsMaterials()
    {
        var footprintHash = Hash256.Compute(new byte[] { 7 });
        // The footprint hash, 8 and true used here are passed again to the use definition below.
        var sourceHash = VoxelTemplateUseDefinition.ComputeSourceHash(footprintHash, 8, true);
        // Sorting ordinally by key text puts the references in a fixed order, however the array
        // was written.
        var references = new[] { TestPack.Key("item/blueprint"), TestPack.Key("item/stone"), TestPack.Key("voxel/stone") }
            .OrderBy(key => key.Value, StringComparer.Ordinal).ToArray();
        var pack = TestPack.Enable(TestPack.Declare("voxel/stone", ContentKind.Voxel), TestPack.Declare("item/stone", ContentKind.Item),
            TestPack.Declare("item/blueprint", ContentKind.Item),
            new ContentDeclaration(TestPack.Key("profile/pillar"), ContentKind.VoxelTemplate, 1, sourceHash, references));
        var stone = new VoxelTemplateState(new VoxelValue(pack.Handle("voxel/stone")));
        // Two stacked cells at (0, 0, 0) and (0, 1, 0), each costing one stone item, so the pillar
        // needs two stones.
        var footprint = new FrozenVoxelTemplateDefinition(pack.Content, new[]
        {
            new VoxelTemplateCell(0, 0, 0, stone, pack.Handle("item/stone")), new VoxelTemplateCell(0, 1, 0, stone, pack.Handle("item/stone")),
        }, 0, false);
        var catalog = new FrozenVoxelTemplateUseCatalog(pack.Content, new[]
        {
            new VoxelTemplateUseDefinition(TestPack.Key("profile/pillar"), TestPack.Key("item/blueprint"), footprintHash, 8, true, footprint),
        });
        var revisions = new ChunkRevisionStore();
        var backend = new TemplateBackend(pack.Content, revisions);
        // A stone below the placement origin at (4, 1, 4).
        backend.Commit(Chunk, new[] { new VoxelWrite(At(4, 0, 4), new VoxelValue(pack.Handle("voxel/stone"))) });
        var inventories = new InventoryStore();
        inventories.Create(Builder, 9, 9);
        inventories.TryGetSnapshot(Builder, out var inventory);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(pack.Handle("item/blueprint"), 1), 64, out inventory, out _);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(pack.Handle("item/stone"), 1), 64, out inventory, out _);
        var templates = new VoxelTemplateAuthority(inventories, new EntityIdAllocator(100), catalog, backend, backend, Layout, revisions,
            (_, _) => 1.0, _ => false);

        // One stone is not enough for a two-block pillar, so the inventory exchange is refused.
        Assert.Equal(TemplatePlacementStatus.Conflict,
            templates.TryPrepare(Builder, 1, inventory.Revision, 0, At(4, 1, 4), 0, out var refused));
        Assert.Null(refused);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(pack.Handle("item/stone"), 1), 64, out inventory, out _);

        // A new request number is used, since 1 was already spent on the refused attempt.
        var status = templates.TryPrepare(Builder, 2, inventory.Revision, 0, At(4, 1, 4), 0, out var prepared);
        Assert.Equal(TemplatePlacementStatus.Prepared, status);
        // The using block disposes the prepared placement only after Complete, and the reads below
        // show the writes survive disposal.
        using (prepared)
        {
            Assert.Equal(TemplatePlacementStatus.Applied, prepared.Apply());
            prepared.Complete();
        }
        backend.TryRead(At(4, 1, 4), out VoxelValue lower);
        backend.TryRead(At(4, 2, 4), out VoxelValue upper);
        // Placing at (4, 1, 4) fills (4, 1, 4) and (4, 2, 4), one cell for each footprint cell.
        Assert.Equal(pack.Handle("voxel/stone"), lower.Content);
        Assert.Equal(pack.Handle("voxel/stone"), upper.Content);
        inventories.TryGetSnapshot(Builder, out var after);
        // The blueprint and both stones were all consumed.
        Assert.True(after.Slots.All(slot => slot.IsEmpty));
        // The authority keeps exactly one record of the placed template.
        Assert.Single(templates.Capture());
    }
}
