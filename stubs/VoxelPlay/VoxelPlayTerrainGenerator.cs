// Stand-in for Voxel Play's VoxelPlayTerrainGenerator: the base of the terrain generators. It
// gives each x/z column an altitude (0..1 of maxHeight, plus groundOffset.y) and moisture from
// its steps, and paints the chunks the environment makes.
using System;
using UnityEngine;

namespace VoxelPlay {

    public abstract partial class VoxelPlayTerrainGenerator : ScriptableObject {

        [Tooltip("Height of the terrain at altitude 1")]
        public float maxHeight = 100f;
        [Tooltip("Lowest terrain height")]
        public float minHeight = -32f;
        public Vector3Int groundOffset;
        public int waterLevel = 25;
        public bool addWater = true;
        public VoxelDefinition waterVoxel;
        public VoxelDefinition bedrockVoxel;
        public VoxelDefinition shoreVoxel;
        [Tooltip("Sequence of operations that gives the altitude of a column; the last enabled step's value is used")]
        public StepData[] Steps;

        [NonSerialized]
        public bool isInitialized;

        [NonSerialized]
        protected VoxelPlayEnvironment env;
        [NonSerialized]
        protected WorldDefinition world;

        /// <summary>Binds the generator to the current environment and its world.</summary>
        public void Initialize() {
            env = VoxelPlayEnvironment.instance;
            world = env != null ? env.world : null;
            Init();
            isInitialized = true;
        }

        protected virtual void Init() { }

        public virtual void InvalidateRuntimeCaches() { }

        /// <summary>Altitude in 0..1 of maxHeight and moisture in 0..1 of a column.</summary>
        public virtual void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture) {
            SampleColumn(x, z, null, out altitude, out moisture);
        }

        /// <summary>
        /// The column as the steps give it: plain noise when there are no steps, else each
        /// enabled step's operation on the value of its input step (or the previous value).
        /// values holds the steps' values (one per step); null makes a new one.
        /// </summary>
        protected void SampleColumn(double x, double z, float[] values, out float altitude, out float moisture) {
            double sx = x - groundOffset.x, sz = z - groundOffset.z;
            moisture = NoiseTools.GetNoiseValue(sx / 256.0 + 5000.0, sz / 256.0 + 5000.0, 2);
            StepData[] steps = Steps;
            if (steps == null || steps.Length == 0) {
                altitude = NoiseTools.GetNoiseValue(sx / 128.0, sz / 128.0);
                return;
            }
            if (values == null || values.Length < steps.Length) values = new float[steps.Length];
            float result = 0f;
            for (int k = 0; k < steps.Length; k++) {
                if (!steps[k].enabled) continue;
                float input = steps[k].inputIndex >= 0 && steps[k].inputIndex < k ? values[steps[k].inputIndex] : result;
                float v;
                switch (steps[k].operation) {
                    case TerrainStepType.Constant: v = steps[k].param; break;
                    case TerrainStepType.Random: v = WorldRand.GetValue(); break;
                    case TerrainStepType.Abs: v = Mathf.Abs(input); break;
                    case TerrainStepType.Floor: v = Mathf.Floor(input); break;
                    case TerrainStepType.Ceil: v = Mathf.Ceil(input); break;
                    case TerrainStepType.Round: v = Mathf.Round(input); break;
                    case TerrainStepType.Exponent: v = Mathf.Pow(Mathf.Max(input, 0f), steps[k].param); break;
                    case TerrainStepType.Clamp: v = Mathf.Clamp(input, steps[k].min, steps[k].max); break;
                    case TerrainStepType.Min: v = Mathf.Min(input, steps[k].param); break;
                    case TerrainStepType.Max: v = Mathf.Max(input, steps[k].param); break;
                    case TerrainStepType.Remap: v = steps[k].min + input * (steps[k].max - steps[k].min); break;
                    case TerrainStepType.VOXELS_3D: v = input; break;
                    default: v = SampleNoise(steps[k], sx, sz); break;
                }
                values[k] = v;
                result = v;
            }
            altitude = result;
        }

        /// <summary>A noise step: its noise texture when it has one (one texel per 1/(param * size) voxels, repeating), else gradient noise at frequency param.</summary>
        static float SampleNoise(StepData step, double x, double z) {
            double frequency = step.param > 0 ? step.param : 1.0 / 128.0;
            int size = step.noiseTextureSize;
            if (step.noiseValues != null && size > 0 && step.noiseValues.Length >= size * size) {
                int tx = (int)Math.Floor(x * frequency * size) % size;
                int tz = (int)Math.Floor(z * frequency * size) % size;
                if (tx < 0) tx += size;
                if (tz < 0) tz += size;
                return step.noiseValues[tz * size + tx];
            }
            return NoiseTools.GetNoiseValue(x * frequency, z * frequency);
        }

        /// <summary>The column sample used for chunks far away; the same as GetHeightAndMoisture here.</summary>
        public virtual void GetFarChunkSample(double x, double z, out float altitude, out float moisture) {
            GetHeightAndMoisture(x, z, out altitude, out moisture);
        }

        /// <summary>The column at x/z: its surface height, moisture and biome.</summary>
        public HeightMapInfo GetHeightMapInfo(double x, double z) {
            GetHeightAndMoisture(x, z, out float altitude, out float moisture);
            HeightMapInfo info;
            info.groundLevel = Mathf.Max(altitude * maxHeight, minHeight) + groundOffset.y;
            info.moisture = moisture;
            info.biome = env != null ? env.GetBiome(altitude, moisture) : null;
            return info;
        }

        /// <summary>The column at x/z through the environment's cache when this is the world's generator.</summary>
        HeightMapInfo GetColumn(double x, double z) {
            if (env != null && world != null && world.terrainGenerator == this && env.world == world) return env.GetTerrainInfo(x, z);
            return GetHeightMapInfo(x, z);
        }

        /// <summary>
        /// Fills a chunk: a cell is solid when its bottom lies below the column's surface; the
        /// top solid cell gets the biome's top voxel, those below its dirt voxel (bedrock under
        /// minHeight), then water fills the open cells below the water level. True when it wrote
        /// any voxel.
        /// </summary>
        public virtual bool PaintChunk(VoxelChunk chunk) {
            int minX = (int)Math.Floor(chunk.position.x) - VoxelChunk.SIZE / 2;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            int minZ = (int)Math.Floor(chunk.position.z) - VoxelChunk.SIZE / 2;
            bool painted = false;
            bool aboveSurface = true;
            for (int z = 0; z < VoxelChunk.SIZE; z++) {
                for (int x = 0; x < VoxelChunk.SIZE; x++) {
                    double wx = minX + x + 0.5, wz = minZ + z + 0.5;
                    HeightMapInfo column = GetColumn(wx, wz);
                    if (column.groundLevel > minY) aboveSurface = false;
                    for (int y = 0; y < VoxelChunk.SIZE && minY + y < column.groundLevel; y++) {
                        bool top = minY + y + 1 >= column.groundLevel;
                        VoxelDefinition voxel = minY + y < minHeight + groundOffset.y && bedrockVoxel != null ? bedrockVoxel : GetColumnVoxel(column.biome, top);
                        if (voxel == null) continue;
                        chunk.voxels[y * 256 + z * 16 + x].Set(voxel);
                        painted = true;
                    }
                }
            }
            painted |= PaintWater(chunk);
            chunk.isAboveSurface = aboveSurface;
            return painted;
        }

        /// <summary>The voxel of a solid cell: the biome's top voxel at the surface, its dirt below.</summary>
        VoxelDefinition GetColumnVoxel(BiomeDefinition biome, bool surface) {
            VoxelDefinition top = biome != null ? biome.voxelTop : null;
            VoxelDefinition dirt = biome != null && biome.voxelDirt != null ? biome.voxelDirt : top;
            VoxelDefinition voxel = surface ? top : dirt;
            return voxel != null ? voxel : (env != null ? env.defaultVoxel : null);
        }

        bool PaintWater(VoxelChunk chunk) {
            if (!addWater || waterVoxel == null) return false;
            float level = waterLevel + groundOffset.y;
            int minY = (int)Math.Floor(chunk.position.y) - VoxelChunk.SIZE / 2;
            bool painted = false;
            for (int y = 0; y < VoxelChunk.SIZE && minY + y < level; y++) {
                for (int k = y * 256; k < y * 256 + 256; k++) {
                    if (chunk.voxels[k].isEmpty) {
                        chunk.voxels[k].Set(waterVoxel);
                        painted = true;
                    }
                }
            }
            return painted;
        }
    }
}
