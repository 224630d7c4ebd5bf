/*
 * Holds one immutable ore rule for a biome: the biome key, the ore voxel key, and inclusive
 * min/max ranges for probability, depth, vein size and vein count. The constructor checks every
 * argument before it assigns any property, so a rejected call never produces an instance.
 */
using System;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4BiomeOreOverride
    {
        public VoxelPlay4BiomeOreOverride(ContentKey biomeKey, ContentKey oreVoxelKey,
            float probabilityMin, float probabilityMax, int depthMin, int depthMax,
            int veinMinSize, int veinMaxSize, int veinsCountMin, int veinsCountMax)
        {
            if (!biomeKey.IsValid) throw new ArgumentException("Biome key must be valid.", nameof(biomeKey));
            if (!oreVoxelKey.IsValid) throw new ArgumentException("Ore voxel key must be valid.", nameof(oreVoxelKey));
            // NaN is tested first because every comparison with NaN is false, so it would pass the
            // range tests below. Both bounds must lie in 0..1 with min ≤ max; for example,
            // 0.2..0.2 is accepted and 0.3..0.2 throws.
            if (float.IsNaN(probabilityMin) || float.IsNaN(probabilityMax)
                || probabilityMin < 0f || probabilityMax > 1f || probabilityMin > probabilityMax)
                throw new ArgumentOutOfRangeException(nameof(probabilityMin));
            // Depth may start at 0, and equal bounds are allowed, so 5..5 names a single depth.
            if (depthMin < 0 || depthMax < depthMin) throw new ArgumentOutOfRangeException(nameof(depthMin));
            // A vein must hold at least one voxel, while the vein count may be 0 (20 below). Each
            // range exception names only the Min parameter, even when the Max value broke the
            // rule.
            if (veinMinSize <= 0 || veinMaxSize < veinMinSize) throw new ArgumentOutOfRangeException(nameof(veinMinSize));
            if (veinsCountMin < 0 || veinsCountMax < veinsCountMin) throw new ArgumentOutOfRangeException(nameof(veinsCountMin));

            BiomeKey = biomeKey;
            OreVoxelKey = oreVoxelKey;
            ProbabilityMin = probabilityMin;
            ProbabilityMax = probabilityMax;
            DepthMin = depthMin;
            DepthMax = depthMax;
            VeinMinSize = veinMinSize;
            VeinMaxSize = veinMaxSize;
            VeinsCountMin = veinsCountMin;
            VeinsCountMax = veinsCountMax;
        }

        public ContentKey BiomeKey { get; }
        public ContentKey OreVoxelKey { get; }
        public float ProbabilityMin { get; }
        public float ProbabilityMax { get; }
        public int DepthMin { get; }
        public int DepthMax { get; }
        public int VeinMinSize { get; }
        public int VeinMaxSize { get; }
        public int VeinsCountMin { get; }
        public int VeinsCountMax { get; }
    }
}
