/*
 * Builds demo worlds on the integration's terrain generators and inspects the voxels they produce.
 * It covers water-aware filling under water, the layered generator's soil over strata stone, ore
 * veins kept to their depth band, and caves carved only under their cover. Each property that
 * depends on noise is produced twice from a reset engine, and the two runs must match exactly, so
 * output follows only the world seed.
 */
using System.Linq;
using IxdeZa.Core.Content;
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
        static DemoWorld WaterWorld(System.Action<DemoWorld, VoxelPlay4WaterAwareTerrain3DGenerator> configure = null)
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(20.5f));
            var terrain = ScriptableObject.CreateInstance<VoxelPlay4WaterAwareTerrain3DGenerator>();
            terrain.maxHeight = demo.Terrain.maxHeight;
            terrain.minHeight = 0f;
            // The water level of 24 lies above the ground top at y 20, which is what places water
            // over the ground in these worlds.
            terrain.waterLevel = 24;
            terrain.waterVoxel = demo.Water;
            // Steps and the density terminal index are copied from the demo terrain, so the new
            // generator shapes the same flat ground.
            terrain.Steps = demo.Terrain.Steps;
            terrain.densityTerminalStepIndex = demo.Terrain.densityTerminalStepIndex;
            demo.World.terrainGenerator = terrain;
            // The configure callback runs after these defaults and before Init, so a caller can
            // alter the generator or the world before any chunk is built.
            configure?.Invoke(demo, terrain);
            demo.Env.Init();
            return demo;
        }

        static Voxel[] ChunkAt(DemoWorld demo, double x, double y, double z)
        {
            demo.Env.GetChunk(new Vector3d(x, y, z), out VoxelChunk chunk, true);
            // Cloning makes the returned voxels independent of the chunk, which later generation
            // or an engine reset may change.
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

            // The engine is reset before the second world is built, so that world is generated
            // from scratch with the same default seed.
            EngineLoop.Reset();
            Voxel[] second = ChunkAt(WaterWorld(), 8, 24, 8);
            // Only type indices are compared, so the check covers which voxel sits in each cell.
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
            // The strata policy with depth 3 expects the three rows under the grass top to be dirt
            // and the fourth to be deepstone, as the loop and the assert below check.
            demo.World.terrainGenerator = VoxelPlay4LayeredTerrainGenerator.Create(source, new VoxelPlay4StrataPolicy(deep, 3, null));
            demo.Env.Init();

            // The top is read from terrain info, so depths are counted from the generator's own
            // surface instead of an assumed one.
            int top = demo.Env.GetTerrainInfo(5.5, 5.5).groundLevel;
            Assert.Same(demo.Grass, demo.Env.GetVoxel(new Vector3d(5.5, top + 0.5, 5.5)).type);
            for (int depth = 1; depth <= 3; depth++) Assert.Same(dirt, demo.Env.GetVoxel(new Vector3d(5.5, top - depth + 0.5, 5.5)).type);
            Assert.Same(deep, demo.Env.GetVoxel(new Vector3d(5.5, top - 4 + 0.5, 5.5)).type);
            Assert.False(demo.Env.GetVoxel(new Vector3d(5.5, top + 1.5, 5.5)).hasContent);
        }
    
        [Fact]
        public void Ore_population_places_veins_only_inside_their_depth_band_and_the_same_seed_repeats_them()
        {
            (int, int, int)[] Veins()
            {
                EngineLoop.Reset();
                VoxelDefinition iron = DemoWorld.Voxel("Iron", RenderType.Opaque);
                var facts = new VoxelPlay4BiomeOreOverride(ContentKey.BuiltIn("biome/plains"), ContentKey.BuiltIn("voxel/iron"), 0f, 1f, 3, 8, 4, 8, 4, 6);
                DemoWorld demo = WaterWorld((world, terrain) =>
                {
                    terrain.OrePopulation = new VoxelPlay4OrePopulation(new[] { new VoxelPlay4OrePopulation.Rule(facts, world.World.defaultBiome, iron) });
                    world.World.moreVoxels = new[] { iron };
                });
                // Nine chunks form a 3 by 3 grid: centres at x and z of 8, 24 and 40, all at y 12,
                // so together they span world x and z 0 to 47 and y 0 to 15.
                var chunks = Enumerable.Range(0, 9).Select(k =>
                {
                    demo.Env.GetChunk(new Vector3d(k % 3 * 16 + 8, 12, k / 3 * 16 + 8), out VoxelChunk chunk, true);
                    return chunk;
                }).ToArray();
                // Subtracting 8 from chunk.position gives the chunk's corner. Index i maps to x =
                // i % 16, y = i / 256, z = i / 16 % 16. Sorting makes the two runs comparable
                // whatever order the veins were found in.
                return chunks.SelectMany(chunk => Enumerable.Range(0, 4096)
                        .Where(i => chunk.voxels[i].hasContent && chunk.voxels[i].type == iron)
                        .Select(i => ((int)chunk.position.x - 8 + i % 16, (int)chunk.position.y - 8 + i / 256, (int)chunk.position.z - 8 + i / 16 % 16)))
                    .OrderBy(cell => cell).ToArray();
            }

            var first = Veins();
            Assert.NotEmpty(first);
            // The top voxel is at y = 20, so depths 3 to 8 are rows 12 to 17.
            Assert.All(first, cell => Assert.InRange(cell.Item2, 12, 17));
            Assert.Equal(first, Veins());
        }
    
        [Fact]
        public void Layered_terrain_carves_caves_under_cover_and_the_same_seed_carves_the_same_cells()
        {
            (int, int, int)[] Hollows()
            {
                EngineLoop.Reset();
                DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(20.5f));
                var source = ScriptableObject.CreateInstance<TerrainDefaultGenerator>();
                source.maxHeight = 60f;
                source.minHeight = 0f;
                source.addWater = false;
                // Caves start only under ground above the water level.
                source.waterLevel = 0;
                var caves = new VoxelPlay4CaveProfile(ContentKey.BuiltIn("cave/tunnel"), 1.0, 24, 48, 1.0, 0.3, 0, 4, 32, 16, 2);
                demo.World.terrainGenerator = VoxelPlay4LayeredTerrainGenerator.Create(source, null, caves);
                demo.Env.Init();
                var hollows = new System.Collections.Generic.List<(int, int, int)>();
                for (int cx = 0; cx < 3; cx++)
                    for (int cz = 0; cz < 3; cz++)
                        for (int cy = 0; cy < 3; cy++)
                        {
                            // There are 27 chunks, covering world x, y and z from 0 to 47.
                            demo.Env.GetChunk(new Vector3d(cx * 16 + 8, cy * 16 + 8, cz * 16 + 8), out VoxelChunk chunk, true);
                            for (int i = 0; i < 4096; i++)
                            {
                                int x = cx * 16 + i % 16, y = cy * 16 + i / 256, z = cz * 16 + i / 16 % 16;
                                int ground = demo.Env.GetTerrainInfo(x + 0.5, z + 0.5).groundLevel;
                                // A cell counts as hollow when it has no content and lies between
                                // y 1 and its column's ground level. Row 0 is not included.
                                if (y > 0 && y <= ground && !chunk.voxels[i].hasContent) hollows.Add((x, y, z));
                            }
                        }
                // No cave opens within its cover of 4 under the surface (the caves sample the ground at
                // the cell corner, which may sit a row off the centre sample read here).
                Assert.All(hollows, cell => Assert.True(cell.Item2 <= demo.Env.GetTerrainInfo(cell.Item1 + 0.5, cell.Item3 + 0.5).groundLevel - 3, cell.ToString()));
                // The list is sorted so that the repeat run can be compared cell for cell.
                return hollows.OrderBy(cell => cell).ToArray();
            }

            var first = Hollows();
            Assert.NotEmpty(first);
            Assert.Equal(first, Hollows());
        }
    }
}
