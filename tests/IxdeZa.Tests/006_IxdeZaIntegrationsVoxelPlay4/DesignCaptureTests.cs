/*
 * Runs a design capture session over a flat world with two brick voxels placed side by side. The
 * session is stepped across frames until it leaves Running, then completed into a design. One test
 * shows that a four-cell selection yields a design with a one-entry palette and two stored cells.
 * The other shows that a voxel changed directly in a chunk's array after being read makes Complete
 * return null and report the changed cell.
 */
using System.Linq;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.Simulation;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class DesignCaptureTests
    {
        public DesignCaptureTests() => EngineLoop.Reset();

        static (VoxelDesignCaptureSession session, DemoWorld demo, VoxelDefinition brick) Session()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(30.5f));
            demo.Env.ChunkCheckArea(new Vector3d(0, 30, 0), new Vector3(16, 8, 16));
            VoxelDefinition brick = DemoWorld.Voxel("Brick", RenderType.Opaque);
            demo.Env.AddVoxelDefinition(brick);
            var pack = TestPack.Enable(TestPack.Declare("voxel/brick", ContentKind.StableRuntimeObject));
            // The bricks sit at world (2, 31, 2) and (3, 31, 2), inside the selection both tests
            // use. The other two selected cells, at y 32, are air.
            demo.Env.VoxelPlace(new Vector3d(2.5, 31.5, 2.5), brick);
            demo.Env.VoxelPlace(new Vector3d(3.5, 31.5, 2.5), brick);
            var session = new VoxelDesignCaptureSession(demo.Env, pack.Content,
                new[] { new VoxelPlay4Binding(pack.Handle("voxel/brick"), brick) }, new ChunkRevisionStore(),
                () => TestPack.Key("dimension/overworld"), new[] { TestPack.Key("pack") });
            return (session, demo, brick);
        }

        static VoxelDesignCaptureStatus Run(VoxelDesignCaptureSession session)
        {
            // Each frame advances the session by at most MaxCellsPerStep cells until Step reports
            // a status other than Running, with a limit of 600 frames. One more frame runs before
            // Status is read.
            EngineLoop.RunFramesUntil(() => session.Step(VoxelDesignCaptureSession.MaxCellsPerStep) != VoxelDesignCaptureStatus.Running, 600);
            EngineLoop.RunFrame();
            return session.Status;
        }

        [Fact]
        public void Capture_records_the_selected_cells_as_a_design()
        {
            var (session, _, _) = Session();
            // Corners (2, 31, 2) and (3, 32, 2) give a 2 by 2 by 1 box of four cells. The third
            // argument repeats the first corner.
            session.Begin(new Vector3Int(2, 31, 2), new Vector3Int(3, 32, 2), new Vector3Int(2, 31, 2));
            Assert.Equal(VoxelDesignCaptureStatus.Ready, Run(session));
            VoxelDesignDocument design = session.Complete("Wall", "building");
            Assert.NotNull(design);
            // All four cells count as captured, but only the two bricks become design cells, both
            // using the single brick palette entry.
            Assert.Equal(4, session.CapturedCells);
            Assert.Equal(new[] { TestPack.Key("voxel/brick") }, design.Palette.ToArray());
            Assert.Equal(2, design.Cells.Count);
        }

        [Fact]
        public void A_cell_changed_after_it_was_read_rejects_the_capture_at_completion()
        {
            var (session, demo, _) = Session();
            session.Begin(new Vector3Int(2, 31, 2), new Vector3Int(3, 32, 2), new Vector3Int(2, 31, 2));
            Assert.Equal(VoxelDesignCaptureStatus.Ready, Run(session));
            // The chunk's own voxel array changes behind the capture's back (no revision is raised).
            demo.Env.GetVoxelIndex(new Vector3d(3.5, 32.5, 2.5), out VoxelChunk chunk, out int index, false);
            // Cell (3, 32, 2) was air when the session read it and now holds stone.
            chunk.voxels[index].Set(demo.Stone);
            Assert.Null(session.Complete("Wall", "building"));
            Assert.Equal(VoxelDesignCaptureStatus.Rejected, session.Status);
            // The error names the exact cell that changed, not just the chunk.
            Assert.Equal(new Vector3Int(3, 32, 2), session.Error.Cell);
        }
    }
}
