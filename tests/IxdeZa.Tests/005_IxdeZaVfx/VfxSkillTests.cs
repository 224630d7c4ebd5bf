/*
 * Exercises the skill effect path: a style is composed into cast, travel and impact effects, those
 * play on the shared system, the preview stage draws a skill together with its own cubes, and the
 * shared system survives scene loads until its object is destroyed. Each test starts from
 * EngineLoop.Reset so frames, objects and the shared instance begin fresh. The UnityEngine
 * collection keeps these tests from running in parallel with other tests on the same engine state.
 */
using IxdeZa.Vfx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace IxdeZa.Tests.Vfx
{
    [Collection("UnityEngine")]
    public sealed class VfxSkillTests
    {
        [Fact]
        public void AComposedSkillStylePlaysItsCastTravelAndImpact()
        {
            EngineLoop.Reset();
            // The cache is cleared before the first Compose, so the Assert.Same at the end
            // compares against an entry made in this test.
            VfxSkillComposer.ClearCache();
            VfxSkillEffects fx = VfxSkillComposer.Compose(new VfxSkillStyle { element = VfxElement.Fire, motif = VfxMotif.Shard });
            VfxSystem vfx = VfxSystem.Shared;

            VfxHandle cast = vfx.Play(fx.Cast, Vector3.zero, Quaternion.identity);
            VfxHandle travel = vfx.Play(fx.Travel, Vector3.zero, Quaternion.identity);
            VfxHandle impact = vfx.Play(fx.Impact, new Vector3(0f, 0f, 5f), Quaternion.identity);
            // Two frames are run so each effect has emitted and simulated before liveness and
            // particle count are checked.
            EngineLoop.RunFrames(2);

            Assert.True(vfx.IsAlive(cast) && vfx.IsAlive(travel) && vfx.IsAlive(impact));
            Assert.True(vfx.ParticleCount > 0);
            // Composing an equal style again must return the very same cached object, not an equal
            // copy.
            Assert.Same(fx, VfxSkillComposer.Compose(new VfxSkillStyle { element = VfxElement.Fire, motif = VfxMotif.Shard }));
        }

        [Fact]
        public void ThePreviewStageCyclesASkillAndDrawsItWithTheStage()
        {
            EngineLoop.Reset();
            VfxSkillEffects fx = VfxSkillComposer.Compose(new VfxSkillStyle { element = VfxElement.Frost });
            var stage = new VfxPreviewStage();
            stage.Show(fx, VfxPulseKind.Heal);

            // These are the cubes the stage draws on its own: 6 * 4 + 2 = 26. The peak instance
            // count must exceed this, which shows the skill's particles were drawn in the same
            // pass.
            int stageCubes = 6 * 4 + 2;
            int most = 0;
            // Eighty ticks of 0.05 s cover four seconds. The peak over all ticks is kept, so a
            // quiet moment between cycles does not fail the test.
            for (int i = 0; i < 80; i++)
            {
                stage.Tick(0.05f);
                most = Mathf.Max(most, Graphics.lastInstanceCount);
            }
            stage.Dispose();

            Assert.True(stage.IsSupported);
            Assert.True(most > stageCubes);
        }

        [Fact]
        public void TheSharedSystemOutlivesSceneLoadsAndIsRebuiltOnceDestroyed()
        {
            EngineLoop.Reset();
            SceneManager.RegisterSceneBuilder("VfxTestScene", () => new GameObject("scene object"));
            VfxSystem shared = VfxSystem.Shared;
            SceneManager.LoadScene("VfxTestScene");
            // One frame lets the scene load finish before checking that the shared instance was
            // not torn down with the scene.
            EngineLoop.RunFrame();

            Assert.Same(shared, VfxSystem.Shared);
            UnityEngine.Object.Destroy(shared.gameObject);
            EngineLoop.RunFrame();
            // The == here is Unity's overloaded equality, which reports a destroyed object as null
            // while the C# reference is still held.
            Assert.True(shared == null);
            // Reading Shared after the destruction builds a new instance instead of returning the
            // dead one.
            Assert.NotSame(shared, VfxSystem.Shared);
        }
    }
}
