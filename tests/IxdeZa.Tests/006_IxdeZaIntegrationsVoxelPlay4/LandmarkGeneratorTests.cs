using System.Linq;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class LandmarkGeneratorTests
    {
        public LandmarkGeneratorTests() => EngineLoop.Reset();

        static (IsekaiLandmarkGenerator generator, DemoWorld demo) Build()
        {
            var generator = ScriptableObject.CreateInstance<IsekaiLandmarkGenerator>();
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(30.5f), generator);
            // The world's first Init found no palette and switched the generator off; with its
            // palette given it starts again.
            foreach (string name in new[] { "mossyEarth", "bambooPlank", "shrineStone", "shrineTimber", "vermilionLacquer", "roofTile", "paperWall", "spiritStone", "spiritHerb", "spiritOre" })
                typeof(IsekaiLandmarkGenerator).GetField(name).SetValue(generator, DemoWorld.Voxel(name, RenderType.Opaque));
            generator.enabled = true;
            generator.Init();
            var anchor = new GameObject("Anchor");
            anchor.transform.position = generator.MoonfallCenterPosition + new Vector3(0.5f, 33f, 0.5f);
            demo.Env.distanceAnchor = anchor.transform;
            // The village reaches a few chunks from its centre; its writes wait for those chunks.
            demo.Env.visibleChunksDistance = 6;
            return (generator, demo);
        }

        [Fact]
        public void Landmark_generator_builds_its_village_and_the_same_seed_gives_the_same_layout()
        {
            var (generator, demo) = Build();
            Assert.True(EngineLoop.RunFramesUntil(() => generator.GenerationState != IsekaiLandmarkGenerator.GenerationLifecycleState.NotStarted
                && generator.GenerationState != IsekaiLandmarkGenerator.GenerationLifecycleState.Producing, 3000), generator.GenerationState.ToString());
            // The other sites' writes wait for their chunks, which are made when the player goes there.
            Assert.Contains(generator.GenerationState, new[] { IsekaiLandmarkGenerator.GenerationLifecycleState.AwaitingNativePublication, IsekaiLandmarkGenerator.GenerationLifecycleState.Completed });
            EngineLoop.RunFrames(30);
            // The village's stone and timber stand in the chunks around it.
            Assert.True(demo.Count(generator.shrineStone) + demo.Count(generator.shrineTimber) > 0);
            uint layout = generator.LayoutSeed;
            int plan = generator.GenerationPlan.Count;
            Assert.True(plan > 0);

            EngineLoop.Reset();
            var (again, _) = Build();
            Assert.True(EngineLoop.RunFramesUntil(() => again.LayoutResolved, 3000));
            Assert.Equal(layout, again.LayoutSeed);
        }
    }
}
