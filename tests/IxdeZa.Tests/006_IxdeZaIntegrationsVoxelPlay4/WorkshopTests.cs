/*
 * Drives a workshop controller through one build edit on a flat demo world: the aimed voxel
 * decides where the active voxel is placed, a one-cell selection around the placed block is
 * captured as a model, and undo removes it again. The workshop is given its aim only through the
 * character controller set on the environment, so that assignment and the warm-up frames come
 * before any tool is applied.
 */
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class WorkshopTests
    {
        /// <summary>
        /// Resetting the engine loop for each test keeps the frame runs below independent of
        /// earlier tests in the same collection.
        /// </summary>
        public WorkshopTests() => EngineLoop.Reset();

        [Fact]
        public void Workshop_builds_on_the_aimed_voxel_captures_the_selection_and_undoes_the_build()
        {
            // The build is expected one cell above the hit voxel, at y 31, which is the cell
            // checked after building and the cell selected for capture.
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(30.5f));
            demo.Env.ChunkCheckArea(new Vector3d(0, 30, 0), new Vector3(16, 8, 16));
            var player = new GameObject("Player").AddComponent<VoxelPlayCharacterControllerBase>();
            demo.Env.characterController = player;
            var workshop = new GameObject("Workshop").AddComponent<VoxelWorkshopController>();
            // Five frames pass after the components are added and before the active voxel and mode
            // are set.
            EngineLoop.RunFrames(5);
            workshop.ActiveVoxel = demo.Stone;
            workshop.Mode = VoxelWorkshopMode.Build;

            // Aim at the top of the ground voxel under (2, 30, 2).
            Assert.True(demo.Env.RayCast(new Vector3d(2.5, 40, 2.5), Vector3.down, out VoxelHitInfo hit, 20f));
            player.crosshairOnBlock = true;
            player.crosshairHitInfo = hit;
            // A successful build records exactly one undo entry. UndoLastEdit consumes it, clears
            // the cell and brings the count back to 0.
            Assert.True(workshop.TryApplyCurrentTool());
            Assert.Equal(demo.Stone, demo.Env.GetVoxel(new Vector3d(2.5, 31.5, 2.5)).type);
            Assert.Equal(1, workshop.UndoCount);

            // A selection around the new block captures it as a model.
            workshop.SetSelectionCells(new Vector3Int(2, 31, 2), new Vector3Int(2, 31, 2));
            ModelDefinition model = workshop.CaptureSelectionToMemory();
            Assert.NotNull(model);
            Assert.Single(model.bits);
            Assert.Equal(demo.Stone, model.bits[0].voxelDefinition);
            // Without an export hook (the editor's), OBJ export reports that it is unavailable.
            Assert.Null(workshop.ExportCurrentSelectionObj());

            Assert.True(workshop.UndoLastEdit());
            Assert.False(demo.Env.GetVoxel(new Vector3d(2.5, 31.5, 2.5)).hasContent);
            Assert.Equal(0, workshop.UndoCount);
        }
    }
}
