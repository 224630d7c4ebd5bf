/*
 * Tests shaped voxels and environment rules in the single chunk at the origin. The nested Shapes
 * fixture declares an oak family (full block, lower and upper slab, 40 stairs, 16 fences, 16
 * walls) plus plain voxels and items, and freezes them into a shape graph. It also gives each test
 * its own empty in-memory backend and chunk revision store. Placement planners read the backend
 * and return writes without committing them, so each test applies every plan before the next
 * placement; that is how later placements see earlier neighbours. Other tests cover placement
 * preview, slab merging through the inventory transaction service, lava meeting water, and torch
 * attachment.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class VoxelShapeAndEnvironmentTests
{
    static readonly EntityId Builder = new(1);
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static readonly VoxelGridLayout Layout = new(16);
    /// <summary>
    /// Every address in these tests lies in the one chunk at the origin.
    /// </summary>
    static VoxelAddress At(int x, int y, int z) => Layout.FromCoordinates(Chunk, x, y, z);

    /// <summary>One oak shape family: block, two slabs, forty stairs, sixteen fences, sixteen walls.</summary>
    sealed class Shapes
    {
        public readonly ActiveWorldPackSet Pack;
        public readonly VoxelShapeVariantFamily Oak;
        public readonly FrozenVoxelShapeGraph Graph;
        public readonly InMemoryVoxelBackend Backend = new();
        /// <summary>
        /// Each test builds its own Shapes, so the backend and the revision store start empty every
        /// time.
        /// </summary>
        public readonly ChunkRevisionStore Revisions = new();

        public Shapes()
        {
            var declarations = new List<ContentDeclaration>
            {
                TestPack.Declare("voxel/oak", ContentKind.Voxel), TestPack.Declare("voxel/oak_lower", ContentKind.Voxel),
                TestPack.Declare("voxel/oak_upper", ContentKind.Voxel), TestPack.Declare("voxel/stone", ContentKind.Voxel),
                TestPack.Declare("voxel/lava", ContentKind.Voxel), TestPack.Declare("voxel/water", ContentKind.Voxel),
                TestPack.Declare("item/torch", ContentKind.Item), TestPack.Declare("item/stone", ContentKind.Item),
                TestPack.Declare("item/oak_slab", ContentKind.Item), TestPack.Declare("voxel/oak_double", ContentKind.Voxel),
            };
            // These counts must match the index ranges used below to build the family, since each
            // variant is resolved by its generated path.
            for (int i = 0; i < 40; i++) declarations.Add(TestPack.Declare($"voxel/oak_stair_{i}", ContentKind.Voxel));
            for (int i = 0; i < 16; i++) declarations.Add(TestPack.Declare($"voxel/oak_fence_{i}", ContentKind.Voxel));
            for (int i = 0; i < 16; i++) declarations.Add(TestPack.Declare($"voxel/oak_wall_{i}", ContentKind.Voxel));
            Pack = TestPack.Enable(declarations.ToArray());
            // The family takes the default block, the lower and upper slab, then the stair, fence
            // and wall arrays, in that order.
            Oak = new VoxelShapeVariantFamily(Pack.Handle("voxel/oak"), Pack.Handle("voxel/oak_lower"), Pack.Handle("voxel/oak_upper"),
                Enumerable.Range(0, 40).Select(i => Pack.Handle($"voxel/oak_stair_{i}")).ToArray(),
                Enumerable.Range(0, 16).Select(i => Pack.Handle($"voxel/oak_fence_{i}")).ToArray(),
                Enumerable.Range(0, 16).Select(i => Pack.Handle($"voxel/oak_wall_{i}")).ToArray());
            // The only fence connection declared pairs oak with oak, and it is the one that lets
            // the two oak fences below join.
            Graph = new FrozenVoxelShapeGraph(Pack.Content, new[] { Oak }, new[] { new VoxelFenceConnection(Oak.DefaultContent, Oak.DefaultContent) });
        }

        /// <summary>
        /// Commits one write at a time, each to its own chunk, without touching the revision store.
        /// </summary>
        public void Apply(IReadOnlyList<VoxelWrite> writes) { foreach (var write in writes) Backend.Commit(write.Address.Chunk, new[] { write }); }
        /// <summary>
        /// The read result is ignored, so an unreadable address returns whatever value TryRead
        /// produced.
        /// </summary>
        public ContentHandle Read(VoxelAddress address) { Backend.TryRead(address, out var value); return value.Content; }
    }

    [Fact]
    public void FencesConnectToTheirNeighboursWhenPlacedBesideThem()
    {
        var shapes = new Shapes();
        // A lone fence in an empty world resolves to the fence variant with no connections.
        Assert.True(VoxelFenceMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(5, 1, 5), shapes.Oak.DefaultContent, out var first, out var error), error);
        shapes.Apply(first.Writes);
        Assert.Equal(shapes.Oak.ResolveFence(VoxelFenceMask.None), shapes.Read(At(5, 1, 5)));

        Assert.True(VoxelFenceMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(6, 1, 5), shapes.Oak.DefaultContent, out var second, out error), error);
        // Placing beside an existing fence yields two writes: the new fence and the updated
        // neighbour.
        Assert.Equal(2, second.Writes.Count);
        shapes.Apply(second.Writes);
        Assert.True(shapes.Graph.TryGetFence(shapes.Read(At(5, 1, 5)), out _, out var westMask));
        Assert.True(shapes.Graph.TryGetFence(shapes.Read(At(6, 1, 5)), out _, out var eastMask));
        // The fence at x = 5 now connects toward +X and the one at x = 6 toward −X, so both sides
        // of the join were rewritten.
        Assert.Equal(VoxelFenceMask.PositiveX, westMask);
        Assert.Equal(VoxelFenceMask.NegativeX, eastMask);
        // A fence cannot go where something already stands.
        Assert.False(VoxelFenceMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(6, 1, 5), shapes.Oak.DefaultContent, out _, out _));
    }

    [Fact]
    public void WallsJoinAndStairsTakeTheirFacing()
    {
        var shapes = new Shapes();
        Assert.True(VoxelWallMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(3, 1, 3), shapes.Oak.DefaultContent, out var wall, out var error), error);
        shapes.Apply(wall!.Writes);
        // The second wall sits at z + 1 from the first, so the first wall's mask becomes
        // PositiveZ.
        Assert.True(VoxelWallMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(3, 1, 4), shapes.Oak.DefaultContent, out wall, out error), error);
        shapes.Apply(wall!.Writes);
        Assert.True(shapes.Graph.TryGetWall(shapes.Read(At(3, 1, 3)), out _, out var mask));
        Assert.Equal(VoxelWallMask.PositiveZ, mask);

        // Yaw 2 and not inverted, with no stair beside it, so the stair keeps the Straight shape
        // and the facing it was given.
        Assert.True(VoxelStairMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(8, 1, 8), shapes.Oak.DefaultContent, 2, false, out var stair, out error), error);
        shapes.Apply(stair.Writes);
        Assert.True(shapes.Graph.TryGetStair(shapes.Read(At(8, 1, 8)), out _, out var shape, out int yaw, out bool inverted));
        Assert.Equal((VoxelStairShape.Straight, 2, false), (shape, yaw, inverted));
        // Offering a fence variant in place of the family's block content is refused.
        Assert.False(VoxelStairMutationPlanner.TryPlanPlacement(shapes.Backend, shapes.Revisions, Layout, shapes.Graph, At(8, 1, 9), shapes.Oak.Fences[0], 0, false, out _, out _));
    }

    [Fact]
    public void PlacementPreviewShowsAValidCellAndRefusesAnOccupiedOne()
    {
        var shapes = new Shapes();
        var builder = new ItemBlockCatalogBuilder();
        // Binds the stone item to the stone voxel, so holding stone previews as stone.
        builder.Declare(new ItemBlockBinding(shapes.Pack.Handle("item/stone"), shapes.Pack.Handle("voxel/stone"), 64));
        var bindings = builder.BuildAndFreeze(shapes.Pack.Content);
        var inventories = new InventoryStore();
        inventories.Create(Builder, 9, 9);
        inventories.TryGetSnapshot(Builder, out var inventory);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(shapes.Pack.Handle("item/stone"), 4), 64, out inventory, out _);
        shapes.Backend.Commit(Chunk, new[] { new VoxelWrite(At(2, 1, 2), new VoxelValue(shapes.Pack.Handle("voxel/stone"))) });
        // Aims at the stone at (2, 1, 2) and asks to fill the given cell. The local function
        // captures inventory after TryAdd reassigned it, so the preview sees the four stones.
        VoxelPlacementPreviewInput Aim(VoxelAddress cell) => new(Builder, inventory, WorldGameplayMode.Standard, true, true, At(2, 1, 2), true, cell,
            VoxelPlacementGesture.Default, 4, 6, false);

        // No shape placement catalog is passed, so the stone resolves as a plain block, and the
        // empty cell above the stone is valid.
        var valid = VoxelPlacementPreviewEvaluator.Evaluate(shapes.Backend, shapes.Revisions, bindings, null, Aim(At(2, 2, 2)));
        Assert.True(valid.IsValid);
        Assert.Equal(shapes.Pack.Handle("voxel/stone"), valid.ResolvedVoxel);
        // Asking to fill the cell the stone already occupies is reported as Occupied.
        Assert.Equal(VoxelPlacementPreviewStatus.Occupied, VoxelPlacementPreviewEvaluator.Evaluate(shapes.Backend, shapes.Revisions, bindings, null, Aim(At(2, 1, 2))).Status);
    }

    [Fact]
    public void SlabPreviewAndPlacementMergeTheSameHalf()
    {
        var shapes = new Shapes();
        // A lower oak slab placed onto its own half merges into oak_double. A single slab drops
        // one slab item, and the double drops two.
        var catalog = new FrozenVoxelShapePlacementCatalog(shapes.Pack.Content, shapes.Graph, Layout,
            new[] { new VoxelShapePlacementDefinition(shapes.Oak.LowerSlab, VoxelShapePlacementKind.Slab, shapes.Oak, shapes.Pack.Handle("voxel/oak_double")) },
            new[]
            {
                new VoxelShapeDropDefinition(shapes.Oak.LowerSlab, shapes.Pack.Handle("item/oak_slab"), 1),
                new VoxelShapeDropDefinition(shapes.Oak.UpperSlab, shapes.Pack.Handle("item/oak_slab"), 1),
                new VoxelShapeDropDefinition(shapes.Pack.Handle("voxel/oak_double"), shapes.Pack.Handle("item/oak_slab"), 2),
            });
        var builder = new ItemBlockCatalogBuilder();
        builder.Declare(new ItemBlockBinding(shapes.Pack.Handle("item/oak_slab"), shapes.Oak.LowerSlab, 64));
        var bindings = builder.BuildAndFreeze(shapes.Pack.Content);
        var backend = new TransactionalTestBackend();
        var lower = At(6, 1, 6);
        backend.Commit(Chunk, new[] { new VoxelWrite(lower, new VoxelValue(shapes.Oak.LowerSlab)) });
        var inventories = new InventoryStore();
        inventories.Create(Builder, 9, 9);
        inventories.TryGetSnapshot(Builder, out var inventory);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(shapes.Pack.Handle("item/oak_slab"), 2), 64, out inventory, out _);
        // Both the preview and the placement use this Top-face gesture, so they follow the same
        // merge path.
        var onTop = new VoxelPlacementGesture(VoxelHitFace.Top, 0, 0);

        // The aimed cell is (6, 2, 6) above the slab, but the hit is the lower slab's top face, so
        // the preview reports a merge into oak_double rather than a new slab.
        var preview = VoxelPlacementPreviewEvaluator.Evaluate(backend, shapes.Revisions, bindings, catalog,
            new VoxelPlacementPreviewInput(Builder, inventory, WorldGameplayMode.Standard, true, true, lower, true, At(6, 2, 6), onTop));
        Assert.True(preview.IsValid);
        Assert.True(preview.IsSlabMerge);
        Assert.Equal(shapes.Pack.Handle("voxel/oak_double"), preview.ResolvedVoxel);

        var service = new InventoryVoxelTransactionService(backend, shapes.Revisions, inventories, new DroppedItemStore(), new EntityIdAllocator(100),
            bindings, FrozenItemCatalog.FromValidatedBindings(bindings), catalog);
        // Placement targets the lower slab cell itself and quotes that chunk's current revision
        // along with the inventory revision.
        var placed = service.PlaceSelectedVoxel(Builder, lower, shapes.Revisions.GetRevision(Chunk), inventory.Revision, onTop);
        Assert.True(placed.IsAccepted, placed.Message);
        backend.TryRead(lower, out var merged);
        // The merge rewrote the existing cell into oak_double.
        Assert.Equal(shapes.Pack.Handle("voxel/oak_double"), merged.Content);
    }

    [Fact]
    public void LavaMeetingWaterTurnsToStone()
    {
        var shapes = new Shapes();
        var lava = shapes.Pack.Handle("voxel/lava");
        var water = shapes.Pack.Handle("voxel/water");
        var stone = shapes.Pack.Handle("voxel/stone");
        // One rule: lava touching water turns into stone, and the Self target makes the changed
        // lava cell the one rewritten.
        var dynamics = new VoxelDynamicSimulationAuthority(Layout, shapes.Backend,
            new[] { new VoxelEnvironmentalReactionRule(lava, water, stone, VoxelReactionTarget.Self) });
        var environment = new VoxelEnvironmentCoordinator(dynamics);
        // Stone floors sit under both cells, with lava at (4, 1, 4) and water beside it at (5, 1,
        // 4).
        shapes.Backend.Commit(Chunk, new[] { new VoxelWrite(At(4, 0, 4), new VoxelValue(stone)), new VoxelWrite(At(5, 0, 4), new VoxelValue(stone)),
            new VoxelWrite(At(4, 1, 4), new VoxelValue(lava)), new VoxelWrite(At(5, 1, 4), new VoxelValue(water)) });

        // The coordinator only returns writes; the test commits the stone itself.
        Assert.True(environment.OnVoxelChanged(At(4, 1, 4), out var writes, 1));
        Assert.Contains(writes, write => write.Address == At(4, 1, 4) && write.Value.Content == stone);
        shapes.Backend.Commit(Chunk, new[] { new VoxelWrite(At(4, 1, 4), new VoxelValue(stone)) });
        // With the lava gone, a second change notification for the same cell finds no reaction and
        // returns false.
        Assert.False(environment.OnVoxelChanged(At(4, 1, 4), out _, 2));
    }

    /// <summary>
    /// Treats every occupied cell as supporting on all faces and every empty cell as supporting
    /// none. Reads never fail.
    /// </summary>
    sealed class SolidView : ISurfaceAttachmentReadView
    {
        readonly InMemoryVoxelBackend _backend;
        public SolidView(InMemoryVoxelBackend backend) => _backend = backend;
        public bool TryRead(VoxelAddress cell, out AttachmentFaces supportingFaces, out bool occupied)
        {
            _backend.TryRead(cell, out var value);
            occupied = !value.IsEmpty;
            supportingFaces = occupied ? AttachmentFaces.All : AttachmentFaces.None;
            return true;
        }
    }

    [Fact]
    public void TorchAttachesToASolidFaceAndConsumesTheHeldItem()
    {
        var shapes = new Shapes();
        var torch = shapes.Pack.Handle("item/torch");
        shapes.Backend.Commit(Chunk, new[] { new VoxelWrite(At(7, 1, 7), new VoxelValue(shapes.Pack.Handle("voxel/stone"))) });
        var inventories = new InventoryStore();
        inventories.Create(Builder, 9, 9);
        inventories.TryGetSnapshot(Builder, out var inventory);
        inventories.TryAdd(Builder, inventory.Revision, new ItemStack(torch, 2), 64, out inventory, out _);
        // Torches may attach to any face.
        var catalog = new FrozenSurfaceAttachmentCatalog(shapes.Pack.Content, new[] { new SurfaceAttachmentDefinition(TestPack.Key("item/torch"), AttachmentFaces.All, 5) });
        var attachments = new SurfaceAttachmentAuthority(inventories, new EntityIdAllocator(100), catalog, new SolidView(shapes.Backend), Layout,
            (_, _) => 1.0, _ => false);

        // Clicking the PositiveX face of the stone at (7, 1, 7) attaches the torch in the
        // neighbouring cell (8, 1, 7).
        var placed = attachments.Place(Builder, 1, inventory.Revision, inventory.SelectedHotbarSlot, At(7, 1, 7), VoxelHitFace.PositiveX);
        Assert.True(placed.IsAccepted, placed.Message);
        var attached = Assert.Single(attachments.Capture());
        Assert.Equal(At(8, 1, 7), attached.Target);
        inventories.TryGetSnapshot(Builder, out var after);
        // One of the two torches is spent from the selected hotbar slot.
        Assert.Equal(1, after.GetSlot(after.SelectedHotbarSlot).Quantity);
        // The same sequence is a replay, and the empty air holds nothing up.
        Assert.Equal(InventoryTransactionStatus.Conflict, attachments.Place(Builder, 1, after.Revision, after.SelectedHotbarSlot, At(7, 1, 7), VoxelHitFace.PositiveY).Status);
        // (1, 8, 1) is empty air, so under SolidView it offers no supporting face.
        Assert.False(attachments.Place(Builder, 2, after.Revision, after.SelectedHotbarSlot, At(1, 8, 1), VoxelHitFace.PositiveY).IsAccepted);
    }
}
