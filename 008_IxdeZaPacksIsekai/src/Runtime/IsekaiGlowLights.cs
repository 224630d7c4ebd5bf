/*
 * Defines the light settings for glowing voxels: search and fire limits, a fixed table of glow
 * sources with colour, strength, reach and flicker, a distance falloff curve, and the voxels used
 * as street lantern posts. Falloff gets its spread from ScatteringFor, so the curve scales with
 * each light's range. All members are static, and the tables are built once at type
 * initialisation.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime;

public static class IsekaiGlowLights
{
    public const int MaxLights = 24;

    public const float SearchRadius = 44f;

    public const int MaxFires = 12;

    public const float FireRadius = 40f;

    public const int MaxCrackles = 3;

    public const float CrackleRadius = 14f;

    public const float StreetLanternRankShare = 0.5f;

    /// <summary>
    /// Returns range / 9 for a positive range, so a range of 9 gives 1. Zero, negative or NaN
    /// ranges give 0, because !(range &gt; 0) is also true for NaN.
    /// </summary>
    public static float ScatteringFor(float range)
    {
        if (!(range > 0f))
        {
            return 0f;
        }

        return range / 9f;
    }

    /// <summary>
    /// The spread is range² / 9, so brightness is 1 / (1 + 9·d² / range²). For range 9 this gives 1
    /// at distance 0, 0.5 at distance 3 (spread 9, 9/9 = 1) and 0.1 at distance 9.
    /// </summary>
    public static float Falloff(float distance, float range)
    {
        float spread = range * ScatteringFor(range);
        // A range that is not positive gives a spread of 0, and returning here avoids dividing by
        // zero.
        if (!(spread > 0f))
        {
            return 0f;
        }

        return 1f / (1f + ((distance * distance) / spread));
    }

    /// <summary>
    /// The sequence is lazy and keys are parsed as it is enumerated. It yields one fence key per
    /// species, in input order, and then three fixed voxels, so an empty input yields only those
    /// three.
    /// </summary>
    public static IEnumerable<ContentKey> StreetLanternPosts(IEnumerable<string> timberSpecies)
    {
        foreach (string species in timberSpecies)
        {
            yield return ContentKey.Parse("built_in:voxel/timber/" + species + "/fence");
        }

        yield return ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/blue_brick/blue_bricks");
        yield return ContentKey.Parse("isekai:voxel/maple_log");
        yield return ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/bark/bark");
    }

    /// <summary>
    /// Colour components lie between 0 and 1, and the brazier is the only entry marked as fire.
    /// </summary>
    public static IReadOnlyList<Glow> All { get; } = System.Array.AsReadOnly(new Glow[5]
    {
        new Glow("isekai:voxel/paper_lantern", 1f, 0.62f, 0.26f, 1.8f, 9f, 0.1f),
        new Glow("isekai:voxel/brazier", 1f, 0.45f, 0.12f, 2.6f, 12f, 0.32f, fire: true),
        new Glow("isekai:voxel/spirit_stone", 0.15f, 0.85f, 1f, 1f, 6f, 0f),
        new Glow("isekai:voxel/spirit_ore", 0.15f, 0.85f, 1f, 0.8f, 5f, 0f),
        new Glow("built_in:voxel/vp/worlds/hqforest/voxels/pbr/gem/gem", 1f, 0.88f, 0.45f, 1.1f, 7f, 0f)
    });

    /// <summary>
    /// Uses the same voxel as the first entry in All, but is warmer, brighter, wider and steadier.
    /// It is kept apart from All.
    /// </summary>
    public static Glow StreetLantern { get; } = new Glow("isekai:voxel/paper_lantern", 1f, 0.66f, 0.3f, 2.8f, 13f, 0.06f);

    /// <summary>
    /// An immutable light description whose voxel string is parsed once, in the constructor.
    /// </summary>
    public readonly struct Glow
    {
        public Glow(string voxel, float r, float g, float b, float intensity, float range, float flicker, bool fire = false)
        {
            Voxel = ContentKey.Parse(voxel);
            R = r;
            G = g;
            B = b;
            Intensity = intensity;
            Range = range;
            Flicker = flicker;
            Fire = fire;
        }

        public ContentKey Voxel { get; }

        public float R { get; }

        public float G { get; }

        public float B { get; }

        public float Intensity { get; }

        public float Range { get; }

        public float Flicker { get; }

        public bool Fire { get; }
    }
}
