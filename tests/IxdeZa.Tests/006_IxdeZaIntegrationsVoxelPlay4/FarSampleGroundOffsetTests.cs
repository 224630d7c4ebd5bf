/*
 * Sets up the water-aware generator from the demo world's own terrain settings plus a vertical
 * ground offset, and reinitialises the world on it. It then asks for the altitude of one column
 * through both the near height path and the far-chunk sample path, which must agree exactly once
 * the offset is applied.
 */
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class FarSampleGroundOffsetTests
    {
        public FarSampleGroundOffsetTests() => EngineLoop.Reset();

        [Fact]
        public void A_far_sample_over_a_raised_ground_offset_gives_the_near_column_altitude()
        {
            // Flat ground at 20.5, raised by a ground offset of 10.
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(20.5f));
            var terrain = ScriptableObject.CreateInstance<VoxelPlay4WaterAwareTerrain3DGenerator>();
            terrain.maxHeight = demo.Terrain.maxHeight;
            terrain.minHeight = 0f;
            terrain.Steps = demo.Terrain.Steps;
            terrain.densityTerminalStepIndex = demo.Terrain.densityTerminalStepIndex;
            terrain.groundOffset = new Vector3Int(0, 10, 0);
            demo.World.terrainGenerator = terrain;
            // Init runs only after the generator and its offset are assigned, so the world is
            // built on the configured generator.
            demo.Env.Init();

            // The same column, (3.5, 3.5), is sampled both ways so that any difference comes from
            // how each path applies the offset.
            terrain.GetHeightAndMoisture(3.5, 3.5, out float near, out _);
            terrain.GetFarChunkSample(3.5, 3.5, out float far, out _);
            Assert.Equal(near, far);
        }
    }
}
