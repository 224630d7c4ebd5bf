using System.Linq;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    [Collection("UnityEngine")]
    public class GeneratorTests
    {
        public GeneratorTests() => EngineLoop.Reset();

        /// <summary>A world on the water-aware generator: ground at 20.5 with its top below the water level 24.</summary>
        static DemoWorld WaterWorld()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(20.5f));
            var terrain = ScriptableObject.CreateInstance<VoxelPlay4WaterAwareTerrain3DGenerator>();
            terrain.maxHeight = demo.Terrain.maxHeight;
            terrain.minHeight = 0f;
            terrain.waterLevel = 24;
            terrain.waterVoxel = demo.Water;
            terrain.Steps = demo.Terrain.Steps;
            terrain.densityTerminalStepIndex = demo.Terrain.densityTerminalStepIndex;
            demo.World.terrainGenerator = terrain;
            demo.Env.Init();
            return demo;
        }

        static Voxel[] ChunkAt(DemoWorld demo, double x, double y, double z)
        {
            demo.Env.GetChunk(new Vector3d(x, y, z), out VoxelChunk chunk, true);
            return (Voxel[])chunk.voxels.Clone();
        }

        [Fact]
        public void Water_aware_terrain_fills_ground_under_water_and_the_same_seed_gives_the_same_chunk()
        {
            DemoWorld demo = WaterWorld();
            Voxel[] first = ChunkAt(demo, 8, 24, 8);
            Assert.Same(demo.Grass, demo.Env.GetVoxel(new Vector3d(3.5, 20.5, 3.5)).type);
            Assert.True(demo.Env.GetVoxel(new Vector3d(3.5, 22.5, 3.5)).hasWater);
            Assert.False(demo.Env.GetVoxel(new Vector3d(3.5, 26.5, 3.5)).hasContent);

            EngineLoop.Reset();
            Voxel[] second = ChunkAt(WaterWorld(), 8, 24, 8);
            Assert.Equal(first.Select(v => v.typeIndex), second.Select(v => v.typeIndex));
        }
    
        [Fact]
        public void Layered_terrain_lays_soil_over_strata_stone_below_the_soil_depth()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(20.5f));
            VoxelDefinition dirt = DemoWorld.Voxel("Dirt", RenderType.Opaque), deep = DemoWorld.Voxel("Deepstone", RenderType.Opaque);
            demo.World.defaultBiome.voxelDirt = dirt;
            demo.World.moreVoxels = new[] { deep };
            var source = ScriptableObject.CreateInstance<TerrainDefaultGenerator>();
            source.maxHeight = 40f;
            source.minHeight = 0f;
            source.addWater = false;
            demo.World.terrainGenerator = VoxelPlay4LayeredTerrainGenerator.Create(source, new VoxelPlay4StrataPolicy(deep, 3, null));
            demo.Env.Init();

            int top = demo.Env.GetTerrainInfo(5.5, 5.5).groundLevel;
            Assert.Same(demo.Grass, demo.Env.GetVoxel(new Vector3d(5.5, top + 0.5, 5.5)).type);
            for (int depth = 1; depth <= 3; depth++) Assert.Same(dirt, demo.Env.GetVoxel(new Vector3d(5.5, top - depth + 0.5, 5.5)).type);
            Assert.Same(deep, demo.Env.GetVoxel(new Vector3d(5.5, top - 4 + 0.5, 5.5)).type);
            Assert.False(demo.Env.GetVoxel(new Vector3d(5.5, top + 1.5, 5.5)).hasContent);
        }
    }
}
