/*
 * Defines validated ore placement rules and the static world-generation parameters for built-in
 * terrain. The profile publishes ore and biome keys, three rules (gold and solid rock in the basic
 * grassland, coal in the desert), and constants for caves, soil depth, strata heights and ore
 * depths. ComputeWorldGenerationSourceHash combines an authored world hash with the rule array
 * through its two-argument overload.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>Canonical built-in MW-B08 single-voxel natural ore mapping facts consumed by World.Content.</summary>
public readonly struct BuiltInNaturalOreRule
{
    /// <summary>
    /// All ranges are inclusive, and equal minimum and maximum values pass. Any failure throws
    /// before a field is set.
    /// </summary>
    public BuiltInNaturalOreRule(ContentKey biomeKey, ContentKey oreVoxelKey, float probabilityMin, float probabilityMax,
        int depthMin, int depthMax, int veinMinSize, int veinMaxSize, int veinsCountMin, int veinsCountMax)
    {
        if (!biomeKey.IsValid) throw new ArgumentException("Biome key must be valid.", nameof(biomeKey));
        if (!oreVoxelKey.IsValid) throw new ArgumentException("Ore voxel key must be valid.", nameof(oreVoxelKey));
        // Probabilities must lie within 0–1 with min ≤ max. An inverted pair such as .3/.2 is
        // reported under probabilityMin.
        if (probabilityMin < 0f || probabilityMax > 1f || probabilityMin > probabilityMax) throw new ArgumentOutOfRangeException(nameof(probabilityMin));
        // A depth minimum of 0 is allowed, while sizes and counts below must be at least 1.
        if (depthMin < 0 || depthMax < depthMin) throw new ArgumentOutOfRangeException(nameof(depthMin));
        if (veinMinSize <= 0 || veinMaxSize < veinMinSize) throw new ArgumentOutOfRangeException(nameof(veinMinSize));
        if (veinsCountMin <= 0 || veinsCountMax < veinsCountMin) throw new ArgumentOutOfRangeException(nameof(veinsCountMin));
        BiomeKey = biomeKey; OreVoxelKey = oreVoxelKey; ProbabilityMin = probabilityMin; ProbabilityMax = probabilityMax;
        DepthMin = depthMin; DepthMax = depthMax; VeinMinSize = veinMinSize; VeinMaxSize = veinMaxSize;
        VeinsCountMin = veinsCountMin; VeinsCountMax = veinsCountMax;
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

/// <summary>
/// MW-B08 canonical World Content import.
/// </summary>
public static partial class BuiltInNaturalResourceProfile
{
    public static readonly ContentKey CoalOreVoxelKey = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxelorecoal");
    public static readonly ContentKey GemsOreVoxelKey = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems");
    public static readonly ContentKey DesertBiomeKey = ContentKey.Parse("built_in:biome/vp/worlds/earth/biomes/desert");
    public static readonly ContentKey GoldOreVoxelKey = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregold");
    public static readonly ContentKey SolidRockVoxelKey = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock");
    /// <summary>
    /// The two grassland bands, .10–.25 and .26–.45, do not overlap.
    /// </summary>
    private static readonly BuiltInNaturalOreRule[] RulesValue =
    {
        new(BuiltInWorldPackIds.BasicGrasslandBiome, GoldOreVoxelKey, .10f, .25f, 8, 96, 2, 4, 1, 2),
        new(BuiltInWorldPackIds.BasicGrasslandBiome, SolidRockVoxelKey, .26f, .45f, 2, 64, 3, 6, 1, 2),
        new(DesertBiomeKey, CoalOreVoxelKey, 0f, .15f, 4, 64, 2, 6, 1, 2)
    };
    /// <summary>
    /// AsReadOnly wraps RulesValue without copying it, so the public view and the hashed array are
    /// the same rules.
    /// </summary>
    public static IReadOnlyList<BuiltInNaturalOreRule> Rules { get; } = Array.AsReadOnly(RulesValue);
    private const string SourceHashDomain = "built_in.natural-resource-profile.v4";
    public const string CaveTopologyVersion = "bounded-cardinal-tunnels-v1";
    public const string CaveProjectionVersion = "native-2d-cave-mask-v2";
    public const double CaveProbability = 0.02d;
    public const double CaveLinearity = 2.6d;
    public const double CaveVerticality = 0.1d;
    public const int CaveMinLength = 250;
    public const int CaveMaxLength = 2000;
    public const int CaveSurfaceOffset = -3;
    public const int CaveMinimumCover = 3;
    public const int CaveHorizontalReach = 32;
    public const int CaveVerticalReach = 64;
    public const int CaveRadius = 4;
    public const float SubsurfaceStoneProbability = 1f;
    public const int SoilDepth = 3;
    /// <summary>
    /// The bedrock height equals SubsurfaceStoneAltitudeMin.
    /// </summary>
    public const int OrdinaryWorldBedrockHeight = -1024;
    public const int SkyIslandMinHeight = 2048;
    public const int SkyIslandMaxHeight = 4096;
    public const int SubsurfaceStoneAltitudeMin = -1024;
    public const int SubsurfaceStoneAltitudeMax = 499;
    /// <summary>
    /// These depth pairs repeat the numbers inside the rules: coal 4–64 and gold 8–96. Changing one
    /// set does not update the other.
    /// </summary>
    public const int CoalDepthMin = 4;
    public const int CoalDepthMax = 64;
    public const int GoldDepthMin = 8;
    public const int GoldDepthMax = 96;
    public const int GemsDepthMin = 12;
    public const int GemsDepthMax = 128;

    /// <summary>
    /// Always hashes with the built-in rule array, so a change to any rule changes the result.
    /// </summary>
    public static Hash256 ComputeWorldGenerationSourceHash(Hash256 authoredWorldSourceHash)
        => ComputeWorldGenerationSourceHash(authoredWorldSourceHash, RulesValue);

}
