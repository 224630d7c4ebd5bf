using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    /// <summary>
    /// The integration's queries over the game's voxel world, run on the Voxel Play stand-in: a flat
    /// ground whose top voxels are at y = 60 (surface at 61), as DemoWorld makes it.
    /// </summary>
    [Collection("UnityEngine")]
    public class VoxelWorldQueryTests
    {
        public VoxelWorldQueryTests() => EngineLoop.Reset();

        static DemoWorld FlatWorld()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            // The chunks the tests read are made now, as the player's surroundings would be.
            demo.Env.ChunkCheckArea(new Vector3d(0, 60, 0), new Vector3(24, 8, 24));
            return demo;
        }

        [Fact]
        public void Creature_spawn_surface_places_a_creature_on_open_ground_and_refuses_a_walled_in_spot()
        {
            DemoWorld demo = FlatWorld();
            var surface = new VoxelPlay4CreatureSpawnSurface(demo.Env);
            Assert.True(surface.Prepare(5, 5, out int nominalY));
            Assert.True(surface.IsReady(5, 5, nominalY));
            Assert.True(surface.TryPlace(5, 5, nominalY, out AbilityVector position));
            Assert.Equal(new AbilityVector(5.5, 61.15, 5.5), position);

            // A pillar over the footprint leaves no headroom at any tried height.
            for (int y = 61; y < 68; y++) demo.Env.VoxelPlace(new Vector3d(6.5, y + 0.5, 5.5), demo.Stone);
            Assert.False(surface.TryPlace(5, 5, nominalY, out _));
        }

        [Fact]
        public void Excavation_query_plans_a_stair_out_of_a_pit()
        {
            DemoWorld demo = FlatWorld();
            // A 1 x 3 x 1 pit: its floor voxel is at y = 57, so a creature there stands at 58.
            for (int y = 58; y <= 60; y++) demo.Env.VoxelDestroy(new Vector3d(0.5, y + 0.5, 0.5));
            var query = new VoxelPlay4ExcavationQuery(demo.Env);
            Assert.True(query.TryPlanDescent(new AbilityVector(0.5, 58.5, 0.5), 2, 8, out AbilityVector[] route));
            // The route starts at the top step, clear above, and ends beside the pit.
            Assert.NotEmpty(route);
            AbilityVector top = route[0];
            Assert.True(query.TryGetBodyClearance(top, 3, out var obstruction));
            Assert.False(obstruction.HasValue);
            Assert.True(route[route.Length - 1].Y < top.Y || route.Length == 1);

            Assert.False(query.TryPlanDescent(new AbilityVector(0.5, 58.5, 0.5), 9, 8, out route));
            Assert.Empty(route);
        }

        [Fact]
        public void Agent_motor_walks_to_its_destination_and_reports_completion()
        {
            DemoWorld demo = FlatWorld();
            var go = new GameObject("Agent");
            VoxelPlay4AgentMotor motor = go.AddComponent<VoxelPlay4AgentMotor>();
            Assert.True(motor.TryInitializeFootPosition(new AbilityVector(0.5, 61, 0.5)));
            motor.BindSimulationPermission(() => true);
            Assert.True(motor.MoveTo(new AbilityVector(6.5, 61, 0.5), 0.5));
            Assert.Equal(AgentMoveState.Moving, motor.MoveState);
            Assert.True(EngineLoop.RunFramesUntil(() => motor.MoveState == AgentMoveState.Completed, 900));
            Assert.True(System.Math.Abs(motor.FootPosition.X - 6.5) <= 0.5);

            // Withdrawn permission stops the motor on its next frame.
            bool allowed = true;
            motor.BindSimulationPermission(() => allowed);
            Assert.True(motor.MoveTo(new AbilityVector(0.5, 61, 0.5), 0.5));
            allowed = false;
            EngineLoop.RunFrame();
            Assert.Equal(AgentMoveState.Unavailable, motor.MoveState);
        }

        [Fact]
        public void Approach_behavior_brings_the_agent_to_a_stand_cell_within_range_of_its_target()
        {
            DemoWorld demo = FlatWorld();
            var go = new GameObject("Agent");
            VoxelPlay4AgentMotor motor = go.AddComponent<VoxelPlay4AgentMotor>();
            Assert.True(motor.TryInitializeFootPosition(new AbilityVector(0.5, 61, 0.5)));
            motor.BindSimulationPermission(() => true);
            var target = new AbilityVector(8.5, 61.5, 0.5);
            var approach = new VoxelPlay4ApproachBehavior(demo.Env, motor, target, 2, avoidTargetColumn: true);
            BehaviorStatus status = BehaviorStatus.Running;
            Assert.True(EngineLoop.RunFramesUntil(() => (status = approach.Tick(Time.deltaTime)) != BehaviorStatus.Running, 1800), approach.FailureReason);
            Assert.Equal(BehaviorStatus.Succeeded, status);
            AbilityVector feet = motor.FootPosition;
            double dx = feet.X - target.X, dz = feet.Z - target.Z;
            // The stand cell is within range; arrival counts within 0.3 of the cell.
            Assert.True(dx * dx + dz * dz <= 2.3 * 2.3, feet.X + "," + feet.Z);
            Assert.False(System.Math.Floor(feet.X) == 8 && System.Math.Floor(feet.Z) == 0);
        }

        [Fact]
        public void Undo_history_puts_a_changed_chunk_back_as_it_was_captured()
        {
            DemoWorld demo = FlatWorld();
            var cell = new Vector3d(3.5, 60.5, 3.5);
            VoxelChunk chunk = demo.Env.GetChunk(cell);
            var history = new VoxelWorkshopUndoHistory(demo.Env);
            VoxelWorkshopUndoHistory.PendingEntry entry = history.Capture(new[] { chunk }, " ");
            demo.Env.VoxelDestroy(cell);
            demo.Env.VoxelPlace(new Vector3d(3.5, 61.5, 3.5), demo.Stone);
            history.Commit(entry);
            // An entry without snapshots is never kept.
            history.Commit(history.Capture(new VoxelChunk[0], "empty"));
            Assert.Equal(1, history.Count);

            Assert.True(history.Undo(out string label));
            Assert.Equal("Voxel edit", label);
            Assert.Equal(demo.Grass, demo.Env.GetVoxel(cell).type);
            Assert.False(demo.Env.GetVoxel(new Vector3d(3.5, 61.5, 3.5)).hasContent);
            Assert.False(history.Undo(out label));
        }

        [Fact]
        public void Headless_bootstrap_turns_on_server_mode_only_for_a_null_graphics_device()
        {
            Assert.True(VoxelPlay4HeadlessBootstrap.ShouldEnableServerMode(GraphicsDeviceType.Null, false));
            Assert.False(VoxelPlay4HeadlessBootstrap.ShouldEnableServerMode(GraphicsDeviceType.Vulkan, false));
            Assert.False(VoxelPlay4HeadlessBootstrap.ShouldEnableServerMode(GraphicsDeviceType.Null, true));
            Assert.True(VoxelPlay4HeadlessBootstrap.ShouldEnableServerMode(GraphicsDeviceType.Vulkan, true, true));

            // Without GPU instancing, every terrain and extra voxel definition is switched off it once.
            DemoWorld demo = FlatWorld();
            demo.Grass.gpuInstancing = true;
            demo.Water.gpuInstancing = true;
            var extra = DemoWorld.Voxel("Glass", RenderType.Transp6tex);
            extra.gpuInstancing = true;
            demo.World.moreVoxels = new[] { extra, null };
            Assert.Equal(0, VoxelPlay4HeadlessBootstrap.DisableUnsupportedGpuInstancing(demo.World, true));
            Assert.Equal(3, VoxelPlay4HeadlessBootstrap.DisableUnsupportedGpuInstancing(demo.World, false));
            Assert.False(demo.Grass.gpuInstancing || demo.Water.gpuInstancing || extra.gpuInstancing);
        }

        [Theory]
        [InlineData(0.5, true, 0.375)]
        [InlineData(0.0, true, 0.5)]
        [InlineData(0.5, false, 1.0)]
        public void Sphere_sweep_reports_the_first_contact_with_a_box(double radius, bool towardBox, double expected)
        {
            // A sweep along x from -2 to 2 against the unit box at the origin (x 0..1): a sphere of
            // radius 0.5 touches it after 1.5 of the 4 units, a ray after 2; the miss passes three
            // units above it.
            var start = new AbilityVector(-2, towardBox ? 0.5 : 3.5, 0.5);
            var end = new AbilityVector(2, towardBox ? 0.5 : 3.5, 0.5);
            bool hit = VoxelPlay4SphereSweep.TryHit(start, end, radius, new AbilityVector(0, 0, 0), new AbilityVector(1, 1, 1), out double fraction);
            Assert.Equal(towardBox, hit);
            Assert.Equal(expected, fraction, 6);
        }
    
        [Fact]
        public void Projectile_query_stops_a_shot_at_a_wall_and_lets_it_pass_over_open_ground()
        {
            DemoWorld demo = FlatWorld();
            for (int y = 61; y < 64; y++) demo.Env.VoxelPlace(new Vector3d(5.5, y + 0.5, 2.5), demo.Stone);
            using var query = new VoxelPlay4ProjectileVoxelQuery(demo.Env);

            // A shot along x at height 62 meets the wall's face at x = 5 (a quarter of the way from 1 to 17).
            Assert.True(query.TrySweep(new AbilityVector(1, 62, 2.5), new AbilityVector(17, 62, 2.5), 0, out TimedProjectileSweep hit));
            Assert.True(hit.Collided);
            Assert.Equal(0.25, hit.Fraction, 6);
            // A ball of radius 0.5 touches it half a voxel earlier.
            Assert.True(query.TrySweep(new AbilityVector(1, 62, 2.5), new AbilityVector(17, 62, 2.5), 0.5, out TimedProjectileSweep ball));
            Assert.Equal(3.5 / 16, ball.Fraction, 6);

            Assert.True(query.TrySweep(new AbilityVector(1, 62, 8.5), new AbilityVector(17, 62, 8.5), 0.25, out TimedProjectileSweep clear));
            Assert.False(clear.Collided);
        }
    }
}
