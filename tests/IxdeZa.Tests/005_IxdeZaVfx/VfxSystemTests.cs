/*
 * Drives a fresh VfxSystem through frames and checks what its simulation holds: presets emit, move
 * and draw particles; unknown ids give an inactive handle; SetPose and Stop steer and end an
 * effect; and colliding particles halt at solid world cells. Particle positions are read back
 * through Collect, the same call the renderer draws from.
 */
using System.Collections.Generic;
using IxdeZa.Vfx;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.Vfx
{
    [Collection("UnityEngine")]
    public sealed class VfxSystemTests
    {
        /// <summary>
        /// The reset clears engine state, and Enabled is set before AddComponent so the new
        /// component starts switched on. Each test gets its own system instead of the shared one.
        /// </summary>
        static VfxSystem NewSystem()
        {
            EngineLoop.Reset();
            VfxSystem.Enabled = true;
            return new GameObject("vfx").AddComponent<VfxSystem>();
        }

        static List<Vector3> Positions(VfxSimulation simulation)
        {
            var instances = new List<VfxCubeRenderer.Instance>();
            // Collect requires the bounds and the any flag, but only the collected instances are
            // used.
            var bounds = default(Bounds);
            bool any = false;
            simulation.Collect(instances, ref bounds, ref any);
            // Each position is rebuilt from the x, y and z of PositionLight, so only those three
            // components take part in comparisons.
            return instances.ConvertAll(i => new Vector3(i.PositionLight.x, i.PositionLight.y, i.PositionLight.z));
        }

        [Fact]
        public void PlayingAPresetEmitsParticlesThatMoveEachFrameAndAreDrawn()
        {
            VfxSystem vfx = NewSystem();
            // The draw count is sampled before playing, so the later assert shows this effect
            // caused new draws.
            int draws = Graphics.drawCallCount;
            VfxHandle handle = vfx.Play(VfxPresets.FireImpact, new Vector3(0f, 5f, 0f), Quaternion.identity);

            EngineLoop.RunFrame();
            List<Vector3> first = Positions(vfx.Simulation);
            EngineLoop.RunFrame();
            List<Vector3> second = Positions(vfx.Simulation);

            Assert.True(vfx.IsAlive(handle));
            Assert.NotEmpty(first);
            // The lists differ after the second frame, which shows the particles moved between
            // frames.
            Assert.NotEqual(first, second);
            Assert.True(Graphics.drawCallCount > draws);
        }

        [Fact]
        public void AnUnknownPresetIdGivesAnInactiveHandle()
        {
            VfxSystem vfx = NewSystem();
            VfxHandle handle = vfx.Play("no_such_effect", Vector3.zero, Quaternion.identity);
            EngineLoop.RunFrame();

            Assert.False(handle.IsValid);
            Assert.False(vfx.IsAlive(handle));
            Assert.Equal(0, vfx.ParticleCount);
        }

        [Fact]
        public void SetPoseMovesAPlayingEffectAndStopEndsIt()
        {
            VfxSystem vfx = NewSystem();
            Assert.True(VfxPresets.TryGet(VfxPresets.ArcaneBolt, out VfxEffect bolt));
            VfxHandle handle = vfx.Play(bolt, Vector3.zero, Quaternion.identity);
            EngineLoop.RunFrames(3);

            var target = new Vector3(20f, 0f, 0f);
            Assert.True(vfx.SetPose(handle, target, Quaternion.identity));
            EngineLoop.RunFrame();
            // At least one collected particle must lie within 0.5 of the new pose after a single
            // frame.
            Assert.Contains(Positions(vfx.Simulation), p => Vector3.Distance(p, target) < 0.5f);

            vfx.Stop(handle);
            // Stop need not end the effect at once, so frames run until it is no longer alive,
            // with a limit of 600. After that no particles may remain.
            Assert.True(EngineLoop.RunFramesUntil(() => !vfx.IsAlive(handle), 600));
            Assert.Equal(0, vfx.ParticleCount);
        }

        [Fact]
        public void ParticlesStopAtSolidCellsOfTheWorld()
        {
            VfxSystem vfx = NewSystem();
            // A point emitter bursts 12 particles with a three-second life. They start falling at
            // 4 units per second under gravity and are set to collide.
            VfxEffect drop = VfxPresets.Effect("test_drop", 3f, false,
                VfxPresets.L("drop", VfxSpawnShape.Point, 0f, burst: 12, life: (3f, 3f),
                    velocity: new Vector3(0f, -4f, 0f), gravity: 1f, collide: true));
            // Every position below y = 0 counts as solid. The second function returns 1 for every
            // position.
            vfx.SetWorld(p => p.y < 0f, p => 1f);
            vfx.Play(drop, new Vector3(0.5f, 1f, 0.5f), Quaternion.identity);

            // The particles start at y = 1 and fall. After 60 frames all 12 must rest between y 0
            // and 0.5, on top of the solid region and not inside it.
            EngineLoop.RunFrames(60);

            List<Vector3> landed = Positions(vfx.Simulation);
            Assert.Equal(12, landed.Count);
            Assert.All(landed, p => Assert.InRange(p.y, 0f, 0.5f));
        }
    }
}
