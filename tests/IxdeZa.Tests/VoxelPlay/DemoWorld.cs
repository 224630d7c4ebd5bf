using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Tests.VoxelPlayDemos
{
    /// <summary>
    /// The demo scenes' world for the tests (made after EngineLoop.Reset, which the test classes
    /// call first): an environment on a GameObject, a 3D terrain whose density graph turns a
    /// heightmap (one texel per voxel, repeating every Size voxels) into ground, a grass and stone
    /// biome and a water voxel.
    /// </summary>
    internal sealed class DemoWorld
    {
        public const int Size = 64;
        public const float MaxHeight = 100f;

        public VoxelPlayEnvironment Env = null!;
        public WorldDefinition World = null!;
        public Terrain3DGenerator Terrain = null!;
        public VoxelDefinition Grass = null!, Stone = null!, Water = null!;

        /// <summary>heights[z * Size + x] is the surface height of column (x, z) modulo Size.</summary>
        public static DemoWorld Create(float[] heights, params VoxelPlayDetailGenerator[] details)
        {
            var world = new DemoWorld();
            world.Grass = Voxel("Grass", RenderType.Opaque);
            world.Stone = Voxel("Stone", RenderType.Opaque);
            world.Water = Voxel("VoxelWater", RenderType.Water);
            float[] altitudes = new float[heights.Length];
            for (int i = 0; i < heights.Length; i++) altitudes[i] = heights[i] / MaxHeight;
            world.Terrain = ScriptableObject.CreateInstance<Terrain3DGenerator>();
            world.Terrain.maxHeight = MaxHeight;
            world.Terrain.minHeight = 0f;
            world.Terrain.waterLevel = 0;
            world.Terrain.waterVoxel = world.Water;
            world.Terrain.Steps = new[]
            {
                new Terrain3DStepData { enabled = true, operation = Terrain3DStepType.Noise, param = 1f / Size, noiseValues = altitudes, noiseTextureSize = Size },
                new Terrain3DStepData { enabled = true, operation = Terrain3DStepType.HeightFalloff, inputIndex0 = 0 },
            };
            world.Terrain.densityTerminalStepIndex = 1;
            var biome = ScriptableObject.CreateInstance<BiomeDefinition>();
            biome.voxelTop = world.Grass;
            biome.voxelDirt = world.Stone;
            world.World = ScriptableObject.CreateInstance<WorldDefinition>();
            world.World.seed = 7;
            world.World.terrainGenerator = world.Terrain;
            world.World.defaultBiome = biome;
            world.World.detailGenerators = details;
            var go = new GameObject("Voxel Play Environment");
            world.Env = go.AddComponent<VoxelPlayEnvironment>();
            world.Env.world = world.World;
            world.Env.defaultVoxel = world.Stone;
            world.Env.visibleChunksDistance = 2;
            world.Env.Init();
            return world;
        }

        public static float[] Flat(float height)
        {
            float[] heights = new float[Size * Size];
            for (int i = 0; i < heights.Length; i++) heights[i] = height;
            return heights;
        }

        public static VoxelDefinition Voxel(string name, RenderType renderType)
        {
            var voxel = ScriptableObject.CreateInstance<VoxelDefinition>();
            voxel.name = name;
            voxel.renderType = renderType;
            return voxel;
        }

        /// <summary>Counts the voxels of a definition in the generated chunks.</summary>
        public int Count(VoxelDefinition definition)
        {
            int count = 0;
            foreach (VoxelChunk chunk in Env.GetChunks())
                foreach (Voxel voxel in chunk.voxels)
                    if (voxel.hasContent && voxel.type == definition) count++;
            return count;
        }
    }
}
