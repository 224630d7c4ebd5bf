/*
 * Tests the VoxelPlay4 backend on a flat demo world. Committed writes read back; a prepared write
 * is refused once its chunk has been edited since preparation; template plans go through prepare,
 * apply and complete; and a captured chunk payload restores the chunk while a truncated one is
 * refused. Every test builds a fresh world, content pack and backend through Create, so tests
 * share only the static Item handle.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.Simulation;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    /// <summary>
    /// The voxel backend over the stand-in world: a flat ground whose top voxels are at y = 60, so
    /// chunk (0, 3, 0) holds ground below local y 13 and air from it.
    /// </summary>
    [Collection("UnityEngine")]
    public class BackendTests
    {
        /// <summary>
        /// The constructor runs before every fact, so each test begins from a reset engine loop.
        /// </summary>
        public BackendTests() => EngineLoop.Reset();

        /// <summary>
        /// With 16-cell chunks, chunk (0, 3, 0) spans world y 48 to 63. Local y 13 is therefore
        /// world y 61, the first air row above the ground top at 60.
        /// </summary>
        static readonly ChunkCoord Chunk = new(0, 3, 0);
        static readonly VoxelGridLayout Layout = new(16);

        /// <summary>
        /// Each Create call sets this, and the template test reads it for its cells. Because it is
        /// static, it holds the handle from the most recent Create.
        /// </summary>
        static ContentHandle Item;

        static (DemoWorld demo, VoxelPlay4Backend backend, ContentHandle stone) Create()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            // The chunk area around the ground top is checked before the backend is built, ahead
            // of any read or write in chunk (0, 3, 0).
            demo.Env.ChunkCheckArea(new Vector3d(0, 60, 0), new Vector3(8, 8, 8));
            var pack = TestPack.Enable(TestPack.Declare("voxel/stone", ContentKind.Voxel), TestPack.Declare("voxel/grass", ContentKind.Voxel),
                TestPack.Declare("item/stone", ContentKind.Item));
            ContentHandle stone = pack.Handle("voxel/stone");
            Item = pack.Handle("item/stone");
            // Only the stone and grass voxels are bound to world definitions. The item handle has
            // no binding.
            var backend = new VoxelPlay4Backend(demo.Env, pack.Content, new[]
            {
                new VoxelPlay4Binding(stone, demo.Stone), new VoxelPlay4Binding(pack.Handle("voxel/grass"), demo.Grass),
            });
            // The backend must report ready before any test goes on. Otherwise the readiness
            // message is shown in the failure.
            Assert.True(backend.IsReady, backend.ReadinessMessage);
            return (demo, backend, stone);
        }

        [Fact]
        public void A_committed_write_is_read_back_from_the_world()
        {
            var (demo, backend, stone) = Create();
            // Local (1, 13, 1) in this chunk is world (1, 61, 1), which is why the world check
            // below reads the voxel centre at (1.5, 61.5, 1.5).
            VoxelAddress address = Layout.FromCoordinates(Chunk, 1, 13, 1);
            Assert.True(backend.TryRead(address, out VoxelValue before));
            Assert.True(before.IsEmpty);

            VoxelBackendResult result = backend.Commit(Chunk, new[] { new VoxelWrite(address, new VoxelValue(stone)) });

            Assert.True(result.IsSuccess, result.Message);
            Assert.True(backend.TryRead(address, out VoxelValue after));
            Assert.Equal(stone, after.Content);
            Assert.Same(demo.Stone, demo.Env.GetVoxel(new Vector3d(1.5, 61.5, 1.5)).type);
        }

        [Fact]
        public void A_prepared_write_is_refused_once_its_chunk_changed_behind_it()
        {
            var (demo, backend, stone) = Create();
            VoxelAddress address = Layout.FromCoordinates(Chunk, 2, 13, 2);
            // TryPrepare only stages the write. The using block disposes the mutation however
            // Apply ends.
            Assert.True(backend.TryPrepare(new[] { new VoxelWrite(address, new VoxelValue(stone)) }, out var mutation).IsSuccess);
            using (mutation)
            {
                // Another edit lands in the chunk after preparation: the prepared copy is stale.
                demo.Env.VoxelPlace(new Vector3d(5.5, 61.5, 5.5), demo.Stone);
                demo.Env.GetVoxelIndex(new Vector3d(5.5, 61.5, 5.5), out VoxelChunk chunk, out _, false);
                // The edit at world (5, 61, 5) falls in the same chunk as the prepared write and
                // is registered with the world before Apply.
                demo.Env.RegisterChunkChanges(chunk);

                VoxelBackendResult applied = mutation.Apply();

                Assert.False(applied.IsSuccess);
                // A stale preparation reports CorruptPayload, and the target cell is still empty
                // afterwards, so nothing was partly written.
                Assert.Equal(VoxelBackendResultCode.CorruptPayload, applied.Code);
            }
            Assert.True(backend.TryRead(address, out VoxelValue value));
            Assert.True(value.IsEmpty);
        }
    
        [Fact]
        public void A_planned_template_is_prepared_and_applied_into_the_world()
        {
            var (demo, backend, stone) = Create();
            // The occupancy callback returns false for every input it is given.
            IVoxelTemplateReadView reads = backend.BindTemplateOccupancy(_ => false);
            var state = new VoxelTemplateState(new VoxelValue(stone));
            // Two cells at offsets (0, 0, 0) and (0, 1, 0) form a two-high pillar. Both are set to
            // stone and tied to the item handle.
            var pillar = new FrozenVoxelTemplateDefinition(backend.Content, new[]
            {
                new VoxelTemplateCell(0, 0, 0, state, Item), new VoxelTemplateCell(0, 1, 0, state, Item),
            }, 0, false);
            // The anchor is local (3, 13, 3), world (3, 61, 3), so the pillar fills world y 61 and
            // 62, the two voxels checked after completion.
            VoxelAddress anchor = Layout.FromCoordinates(Chunk, 3, 13, 3);
            Assert.Equal(VoxelTemplatePlanStatus.Ready, VoxelTemplatePlacement.TryPlan(reads, Layout, pillar, anchor, 0, out VoxelTemplatePlan plan));

            VoxelBackendResult prepared = backend.TryPrepareTemplate(plan, out var mutation);

            Assert.True(prepared.IsSuccess, prepared.Message);
            using (mutation)
            {
                // Apply writes the cells, then Complete finishes the mutation, all inside the
                // using block before disposal.
                VoxelBackendResult applied = mutation.Apply();
                Assert.True(applied.IsSuccess, applied.Message);
                mutation.Complete();
            }
            Assert.Same(demo.Stone, demo.Env.GetVoxel(new Vector3d(3.5, 61.5, 3.5)).type);
            Assert.Same(demo.Stone, demo.Env.GetVoxel(new Vector3d(3.5, 62.5, 3.5)).type);
            // The same plan cannot be replayed: its cells are no longer empty.
            Assert.False(backend.TryPrepareTemplate(plan, out _).IsSuccess);
        }
    
        [Fact]
        public void A_captured_chunk_payload_restores_the_chunk_and_a_truncated_one_is_refused()
        {
            var (demo, backend, stone) = Create();
            // The write at local (4, 13, 4) is world (4, 61, 4), the cell removed again after
            // capture.
            Assert.True(backend.Commit(Chunk, new[] { new VoxelWrite(Layout.FromCoordinates(Chunk, 4, 13, 4), new VoxelValue(stone)) }).IsSuccess);
            // The captured payload holds the chunk with the placed stone and the untouched grass
            // top.
            Assert.True(backend.CaptureChunk(Chunk, out byte[] payload).IsSuccess);

            // The chunk is changed after capture: a cell dug out of the ground and the placed one removed.
            demo.Env.VoxelDestroy(new Vector3d(7.5, 60.5, 7.5));
            demo.Env.VoxelDestroy(new Vector3d(4.5, 61.5, 4.5));
            // The payload with its last byte dropped must be refused.
            Assert.False(backend.ApplyVerifiedChunk(Chunk, payload[..^1]).IsSuccess);

            Assert.True(backend.ApplyVerifiedChunk(Chunk, payload).IsSuccess);

            Assert.Same(demo.Grass, demo.Env.GetVoxel(new Vector3d(7.5, 60.5, 7.5)).type);
            Assert.Same(demo.Stone, demo.Env.GetVoxel(new Vector3d(4.5, 61.5, 4.5)).type);
            Assert.True(backend.CaptureChunk(Chunk, out byte[] again).IsSuccess);
            // Capturing again after the restore gives byte-equal output, so capture and restore
            // round-trip exactly.
            Assert.Equal(payload, again);
        }
    }
}
