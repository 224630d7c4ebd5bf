using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The Abyss district: a basin centred at (0, 320) in the floating islands dimension.
    /// Its weight is full inside the core and fades smoothly to nothing across a wobbled
    /// rim. Surface slots, soil, blight and crystal columns are derived from world
    /// positions only, so every chunk agrees with its neighbours.
    /// </summary>
    public static class IsekaiAbyss
    {
        // --- Geometry (world XZ, dimension-local) ---
        public const double CenterX = 0.0;
        public const double CenterZ = 320.0;
        public const double CoreRadius = 105.0;
        public const double EdgeRadius = 160.0;
        public const double RimWobble = 14.0;

        // --- Tempering ---
        public const float TreelessWeight = 0.35f;

        // --- Crystals ---
        public const int CrystalsWanted = 3;
        public const int CrystalSpots = 8;

        // --- Weather colours ---
        public const float FogR = 0.42f, FogG = 0.16f, FogB = 0.18f;
        public const float SkyR = 0.36f, SkyG = 0.12f, SkyB = 0.20f;

        // --- Lighting shares ---
        public const float SunShare = 0.55f;
        public const float ExposureShare = 0.62f;
        public const float ShadowShare = 0.6f;
        public const float FogShare = 1.6f;
        public const float FogStartShare = 0.55f;
        public const float Clouds = 200f;

        public static bool IsIn(ContentKey dimension)
        {
            return dimension == BuiltInWorldPackIds.FloatingIslandsDimension;
        }

        public static float Weight(double x, double z)
        {
            double dx = x - CenterX, dz = z - CenterZ;
            double d = Math.Sqrt(dx * dx + dz * dz);
            // The wobble amplitudes 0.55 + 0.30 + 0.15 add up to 1, so the wobble stays within
            // ±RimWobble. Within 91 the weight is surely 1 and from 174 surely 0, which skips the
            // Atan2 and Sin work.
            if (d <= CoreRadius - RimWobble)
            {
                return 1.0f;
            }
            if (d >= EdgeRadius + RimWobble)
            {
                return 0.0f;
            }

            double angle = Math.Atan2(dz, dx);
            // Whole-number frequencies keep the wobble continuous where Atan2 wraps from π to −π.
            double wobble = RimWobble * (0.55 * Math.Sin(3.0 * angle + 0.7)
                                         + 0.30 * Math.Sin(7.0 * angle + 2.1)
                                         + 0.15 * Math.Sin(13.0 * angle + 4.4));
            double t = (d + wobble - CoreRadius) / (EdgeRadius - CoreRadius);
            if (t <= 0.0)
            {
                return 1.0f;
            }
            if (t >= 1.0)
            {
                return 0.0f;
            }
            // Smoothstep: with zero wobble, d = 132.5 gives t = 0.5, s = 0.5 and a weight of 0.5.
            // The slope is zero at both ends, so the weight has no crease at the core or at the
            // rim.
            double s = t * t * (3.0 - 2.0 * t);
            return (float)(1.0 - s);
        }

        public static float Weight(ContentKey dimension, double x, double z)
        {
            return IsIn(dimension) ? Weight(x, z) : 0f;
        }

        public static bool Touches(double minX, double minZ, double maxX, double maxZ)
        {
            // Clamping the centre into the box gives the box's nearest point, and a box holding
            // the centre gets distance 0. Testing against the outer reach of 174 counts every box
            // that can have nonzero weight.
            double cx = Math.Max(minX, Math.Min(CenterX, maxX)), cz = Math.Max(minZ, Math.Min(CenterZ, maxZ));
            double dx = cx - CenterX, dz = cz - CenterZ;
            double reach = EdgeRadius + RimWobble;
            return dx * dx + dz * dz <= reach * reach;
        }

        // Integer hash of a column and a salt, mapped to [0, 1).
        public static float Hash01(int x, int z, uint salt)
        {
            // * binds tighter than ^, so each coordinate is scaled before mixing. The products
            // wrap in 32 bits.
            int h = x * unchecked((int)0x9E3779B1) ^ z * unchecked((int)0x85EBCA77) ^ (int)salt * unchecked((int)0xC2B2AE3D);
            h = (h ^ (int)((uint)h >> 15)) * 0x2C1B3C6D;
            h = (h ^ (int)((uint)h >> 12)) * 0x297A2D39;
            // Keeps the low 24 bits and divides by 2^24, which a float holds exactly. The result
            // is at most 1 − 2^-24 and never 1.
            return ((uint)((h ^ (int)((uint)h >> 15)) & 0xFFFFFF)) / (float)0x1000000;
        }

        /// <summary>
        /// The abyss' own column recipe, as an index into SurfaceVoxels:
        /// 0 crust · 1 rubble · 2 ash · 3 black rock · 4 ember.
        /// </summary>
        public static int SurfaceSlot(int x, int z, float weight)
        {
            float surprise = Hash01(x, z, (uint)11);
            // >> on negative ints rounds down, so patches stay 4×4 on both sides of zero.
            float patch = Hash01(x >> 2, z >> 2, (uint)12);
            if (weight > 0.85f)
            {
                if (surprise < 0.025f)
                {
                    return 4;
                }
                if (patch < SkyG)
                {
                    return 3;
                }
                return patch < 0.30f || surprise < 0.08f ? 1 : 0;
            }
            if (weight > 0.5f)
            {
                if (patch < TreelessWeight)
                {
                    return 2;
                }
                return patch < 0.55f ? 1 : 0;
            }
            if (patch < ShadowShare)
            {
                return 2;
            }
            return surprise < 0.50f ? 1 : 0;
        }

        /// <summary>The abyss' soil: deep rock toward the core, ash toward the rim.</summary>
        public static ContentKey SoilVoxel(float weight)
        {
            return weight > ShadowShare ? DeepRockVoxel : AshVoxel;
        }

        /// <summary>Whether a column is blighted: always at the core, never outside, and in
        /// between on a coarse 2-block lattice whose density follows the weight.</summary>
        public static bool IsBlighted(int x, int z, float weight)
        {
            if (weight >= 0.999f)
            {
                return true;
            }
            if (weight <= 0f)
            {
                return false;
            }
            // Above a weight of about 0.87 the threshold passes 1, and every lattice cell is
            // blighted.
            return Hash01(x >> 1, z >> 1, (uint)13) < weight * 1.15f;
        }

        /// <summary>
        /// The crystal cluster columns: two rings of seed-jittered points around the centre,
        /// 40–75 m out. Client and server sweep the same list.
        /// </summary>
        public static IReadOnlyList<(int, int)> CrystalColumns(uint seed)
        {
            // The order is fixed by i and depends only on seed, so every caller sweeps the same 16
            // columns in the same order.
            var list = new List<(int, int)>(CrystalSpots * 2);
            for (int i = 0; i < CrystalSpots * 2; i++)
            {
                // Side 0 angles fall 0.25–0.75 of the way through each of the 8 slots and side 1
                // angles fall 0.75–1.25, so the two sets interleave. Both use a radius from 40 to
                // under 75.
                int pair = i % CrystalSpots, side = i / CrystalSpots;
                double angle = (pair + 0.5 * side + 0.25 + 0.5 * Hash01((int)seed, i, 21)) / CrystalSpots * 2.0 * Math.PI;
                double radius = 40 + 35 * Hash01((int)seed, i, 22);
                // Math.Floor rather than an int cast, so negative coordinates round down like
                // block indices.
                list.Add(((int)Math.Floor(CenterX + Math.Cos(angle) * radius), (int)Math.Floor(CenterZ + Math.Sin(angle) * radius)));
            }
            return list;
        }

        // The surface pool and the soil reuse voxel art already installed by the built-in pack.
        public static readonly ContentKey CrustVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/cold_lava/cold_lava");
        public static readonly ContentKey RubbleVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/ground_rocks/ground_rocks");
        public static readonly ContentKey AshVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/bare/voxelbaredirt");
        public static readonly ContentKey BlackRockVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/bedrock/hq_voxelbedrock");
        public static readonly ContentKey EmberVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/rusty_metal/rusty_metal");
        public static readonly ContentKey DeepRockVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock");
        // The crystals use the gem voxel.
        public static readonly ContentKey CrystalVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/gem/gem");
        /// <summary>
        /// Order must match the slot numbers SurfaceSlot returns, 0 crust through 4 ember.
        /// </summary>
        public static readonly ContentKey[] SurfaceVoxels = { CrustVoxel, RubbleVoxel, AshVoxel, BlackRockVoxel, EmberVoxel };
    }
}
