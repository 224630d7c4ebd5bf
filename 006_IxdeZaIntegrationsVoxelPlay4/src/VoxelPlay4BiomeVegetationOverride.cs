using System;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Gives one existing VoxelCore a fixed share of an existing biome's plant
    /// budget. The biome preserves its own terrain, bedrock, ores, and remaining
    /// plants; this value never selects or generates terrain.
    /// </summary>
    public sealed class VoxelPlay4BiomeVegetationOverride
    {
        public VoxelPlay4BiomeVegetationOverride(
            ContentKey biomeKey,
            ContentKey vegetationVoxelKey,
            float share,
            float minimumDensity = 0f)
        {
            if (!biomeKey.IsValid) throw new ArgumentException("Biome key must be valid.", nameof(biomeKey));
            if (!vegetationVoxelKey.IsValid)
                throw new ArgumentException("Vegetation voxel key must be valid.", nameof(vegetationVoxelKey));
            // Both bounds are exclusive. Zero would give the override no effect, and 1 would take
            // the biome's whole plant budget. For example, 0.25 hands a quarter of the plants to
            // this voxel.
            if (float.IsNaN(share) || share <= 0f || share >= 1f)
                throw new ArgumentOutOfRangeException(nameof(share));
            // Unlike share, both ends are inclusive, and the default of 0 sets no floor.
            if (float.IsNaN(minimumDensity) || minimumDensity < 0f || minimumDensity > 1f)
                throw new ArgumentOutOfRangeException(nameof(minimumDensity));

            BiomeKey = biomeKey;
            VegetationVoxelKey = vegetationVoxelKey;
            Share = share;
            MinimumDensity = minimumDensity;
        }

        public ContentKey BiomeKey { get; }
        public ContentKey VegetationVoxelKey { get; }
        public float Share { get; }
        public float MinimumDensity { get; }
    }
}
