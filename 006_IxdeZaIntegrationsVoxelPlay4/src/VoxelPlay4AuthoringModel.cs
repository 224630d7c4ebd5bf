/*
 * Keeps a captured snapshot of voxel render settings along with the rules for applying it, plus
 * pure decisions for placing water in generated chunks. VoxelFrozenPrimitiveDefinition checks that
 * a live VoxelDefinition still fits the snapshot, copies height, tint and smooth geometry onto it,
 * and turns a write route into an encoded cell record that keeps the prior light and torch.
 * VoxelFrozenWaterDecisions projects chunk-local Y into generator space with bedrock markers and
 * draws an aquifer level per 32x16x32 cell. From these it decides whether a hole becomes water, a
 * dirt seal or stays air. Out-of-range or non-finite input throws.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// A default instance has IsPresent false, which Apply and RequirePaintTarget reject; both
    /// constructors set it to true.
    /// </summary>
    internal readonly struct VoxelFrozenPrimitiveDefinition
    {
        internal readonly bool IsPresent;
        private readonly RenderType _render;
        private readonly byte _opaque;
        private readonly byte _height;
        private readonly Color32 _tint;
        internal readonly byte LightIntensity;
        internal readonly SmoothGeometryMode SmoothGeometry;
        internal readonly bool PlaceOnWall;
        internal readonly bool EmptyMicro;

        internal VoxelFrozenPrimitiveDefinition(
            RenderType render,
            byte opaque,
            byte height,
            Color32 tint)
        {
            // Rejects integers cast to RenderType that name no member.
            if (!Enum.IsDefined(typeof(RenderType), render)) throw new ArgumentOutOfRangeException(nameof(render));
            IsPresent = true;
            _render = render;
            _opaque = opaque;
            _height = height;
            _tint = tint;
            LightIntensity = 0;
            SmoothGeometry = SmoothGeometryMode.Disabled;
            PlaceOnWall = false;
            EmptyMicro = false;
        }

        internal VoxelFrozenPrimitiveDefinition(
            RenderType render, byte opaque, byte height, Color32 tint,
            byte lightIntensity, SmoothGeometryMode smoothGeometry,
            bool placeOnWall, bool emptyMicro)
            : this(render, opaque, height, tint)
        {
            LightIntensity = lightIntensity;
            SmoothGeometry = smoothGeometry;
            PlaceOnWall = placeOnWall;
            EmptyMicro = emptyMicro;
        }

        /// <summary>
        /// Throws if this struct and a ContentKey together exceed 32 bytes in unmanaged layout.
        /// </summary>
        internal static void RequireBindingStorageModel()
        {
            if (UnsafeUtility.SizeOf<VoxelFrozenPrimitiveDefinition>() +
                UnsafeUtility.SizeOf<ContentKey>() > 32)
                throw new InvalidOperationException(
                    "Primitive descriptor and stable key exceed the retained binding model.");
        }

        /// <summary>
        /// Throws unless the target is a plain VoxelDefinition, not a subclass, owned by world and
        /// registered at its own index above 2 and below both the definition count and the array
        /// length. It also throws unless snapshot and target share an Opaque or Water render type,
        /// opacity and wall placement, both have zero light, the snapshot is EmptyMicro with the
        /// target's micro voxels null or empty, and both smooth modes are Disabled or SubVoxel.
        /// Height and tint are left to RequirePaintOperandsMatch.
        /// </summary>
        internal void RequirePaintTarget(
            VoxelDefinition target,
            VoxelPlayEnvironment environment,
            WorldDefinition world)
        {
            if (!IsPresent || target == null || target.GetType() != typeof(VoxelDefinition) ||
                !VoxelPlay4RuntimeWorldOwnership.Owns(world, target) ||
                environment.voxelDefinitions == null || target.index <= 2 ||
                target.index >= environment.voxelDefinitionsCount ||
                target.index >= environment.voxelDefinitions.Length ||
                environment.voxelDefinitions[target.index] != target ||
                (_render != RenderType.Opaque && _render != RenderType.Water) ||
                target.renderType != _render ||
                target.opaque != _opaque ||
                LightIntensity != 0 ||
                target.lightIntensity != 0 ||
                target.placeOnWall != PlaceOnWall ||
                !EmptyMicro || (target.microVoxels != null && !target.microVoxels.isEmpty) ||
                (SmoothGeometry != SmoothGeometryMode.Disabled &&
                 SmoothGeometry != SmoothGeometryMode.SubVoxel) ||
                (target.smoothGeometry != SmoothGeometryMode.Disabled &&
                 target.smoothGeometry != SmoothGeometryMode.SubVoxel))
                throw new InvalidOperationException(
                    "Captured material operands are incompatible with the owned native binding.");
        }

        /// <summary>
        /// Adds to the target checks exact equality of height, smooth mode and all four tint
        /// channels, which are the values ApplyPaintOperands writes.
        /// </summary>
        internal void RequirePaintOperandsMatch(
            VoxelDefinition target,
            VoxelPlayEnvironment environment,
            WorldDefinition world)
        {
            RequirePaintTarget(target, environment, world);
            Color32 actual = target.tintColor;
            if (target.height != _height ||
                target.smoothGeometry != SmoothGeometry ||
                actual.r != _tint.r || actual.g != _tint.g ||
                actual.b != _tint.b || actual.a != _tint.a)
                throw new InvalidOperationException(
                    "Owned binding has not consumed the captured material operands.");
        }

        /// <summary>
        /// Writes the three fields that RequirePaintOperandsMatch adds to the target checks, with
        /// no checking of its own.
        /// </summary>
        internal void ApplyPaintOperands(VoxelDefinition target)
        {
            target.height = _height;
            target.tintColor = _tint;
            target.smoothGeometry = SmoothGeometry;
        }

        /// <summary>
        /// An undefined route throws first. SetTinted must carry a tint, and every other route must
        /// pass null.
        /// </summary>
        internal static void ValidateRoute(
            VoxelPrimitiveWriteRoute route,
            Color32? explicitTint)
        {
            if (!Enum.IsDefined(typeof(VoxelPrimitiveWriteRoute), route))
                throw new ArgumentOutOfRangeException(nameof(route));
            if ((route == VoxelPrimitiveWriteRoute.SetTinted) != explicitTint.HasValue)
                throw new ArgumentException(
                    "Only SetTinted requires an explicit tint.", nameof(explicitTint));
        }

        /// <summary>
        /// The prior cell must be Empty, Hole or Content. The result is always a Content cell under
        /// key, with light and torch carried over.
        /// </summary>
        internal VoxelPlay4ChunkCodec.CellRecord Apply(
            VoxelPlay4ChunkCodec.CellRecord before,
            ContentKey key,
            VoxelPrimitiveWriteRoute route,
            Color32? explicitTint)
        {
            if (!IsPresent) throw new InvalidOperationException(
                "Primitive definition is absent.");
            if (!key.IsValid) throw new ArgumentException(
                "Primitive writes require a stable content key.", nameof(key));
            if (before.Tag != VoxelPlay4ChunkCodec.CellTag.Empty &&
                before.Tag != VoxelPlay4ChunkCodec.CellTag.Hole &&
                before.Tag != VoxelPlay4ChunkCodec.CellTag.Content)
                throw new ArgumentOutOfRangeException(nameof(before));
            ValidateRoute(route, explicitTint);
            byte mode;
            byte flags;
            byte red = before.Red;
            byte green = before.Green;
            byte blue = before.Blue;
            // FastWater keeps the prior colour and stores height as flags.
            if (route == VoxelPrimitiveWriteRoute.FastWater)
            {
                mode = 2;
                flags = _height;
            }
            else
            {
                Color32 selected = explicitTint ?? _tint;
                red = selected.r; green = selected.g; blue = selected.b;
                // FastOpaque writes mode 15 with cleared flags whatever the render type; other
                // routes choose by the captured render type.
                if (route == VoxelPrimitiveWriteRoute.FastOpaque)
                {
                    mode = 15;
                    flags = 0;
                }
                else switch (_render)
                {
                    case RenderType.Opaque:
                    case RenderType.CutoutCross:
                    case RenderType.Opaque6tex:
                    case RenderType.OpaqueNoAO:
                    case RenderType.CustomToAdd:
                        mode = 15;
                        flags = 0;
                        break;
                    case RenderType.OpaqueAnimated:
                        mode = 2;
                        flags = 0;
                        break;
                    case RenderType.Cutout:
                        mode = 3;
                        flags = (byte)(before.Flags & 0xF);
                        break;
                    case RenderType.MicroMesh:
                        mode = 4;
                        flags = _height;
                        break;
                    case RenderType.Water:
                        mode = 2;
                        flags = _height;
                        break;
                    default:
                        // Unlisted render types use the captured opacity byte as the mode.
                        mode = _opaque;
                        flags = (byte)(before.Flags & 0xF);
                        break;
                }
            }
            return new VoxelPlay4ChunkCodec.CellRecord(
                VoxelPlay4ChunkCodec.CellTag.Content, key,
                mode, before.Light, before.Torch, flags, red, green, blue);
        }
    }

    internal static class VoxelFrozenWaterDecisions
    {
        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Truncates toward zero, so 3.9 gives 3 and -3.9 gives -3. NaN, infinities, anything below
        /// int.MinValue and anything at or above 2^31 throw instead of wrapping.
        /// </summary>
        internal static int SafeInt(double value)
        {
            if (!Finite(value) || value < int.MinValue || value >= 2147483648.0)
                throw new ArgumentOutOfRangeException(nameof(value));
            return checked((int)value);
        }

        /// <summary>
        /// Subtracts in 64 bits so the difference is range-checked rather than overflowing.
        /// </summary>
        internal static int Subtract(int a, int b) => SafeInt((long)a - b);

        internal readonly struct Projection
        {
            internal readonly bool BelowMinimum;
            internal readonly double GeneratorChunkMinY;
            internal readonly int GeneratorVoxelY;
            internal readonly int? NativeBedrockTerminationIndex;
            internal readonly int? LayeredProjectedBedrockLocalY;

            internal Projection(bool below, double min, int y, int? termination, int? layered)
            { BelowMinimum = below; GeneratorChunkMinY = min; GeneratorVoxelY = y;
              NativeBedrockTerminationIndex = termination; LayeredProjectedBedrockLocalY = layered; }
        }

        /// <summary>
        /// chunkCenterY must be 8 mod 16 and localY 0..15; min is the chunk centre minus the ground
        /// offset minus 8, the chunk bottom in generator Y. Example with chunkCenterY 24, offset 0,
        /// minHeight 18.5 and localY 3: min is 16 and GeneratorVoxelY 19. The top, 32, is not below
        /// 18.5, and 24 &lt; 26.5, so ordinal is 3 (3.5 truncated) and termination is 3 * 256 - 1 =
        /// 767.
        /// </summary>
        internal static Projection Project(
            int x, int z, int chunkCenterY, int localY, float minHeight,
            Vector3Int groundOffset, bool isLayered, bool hasBedrock)
        {
            if (x < -1048575 || x > 1048574 || z < -1048575 || z > 1048574 ||
                chunkCenterY < -1048576 || chunkCenterY > 1048576 ||
                (chunkCenterY & 15) != 8 || localY < 0 || localY > 15 || !Finite(minHeight))
                throw new ArgumentOutOfRangeException();
            double relativeCenterDifference = (double)chunkCenterY - groundOffset.y;
            double min = relativeCenterDifference - 8d;
            if (min < -1048576d || min + 16d > 1048576d)
                throw new ArgumentOutOfRangeException(nameof(groundOffset));
            int? bedrock = null;
            // Only layered worlds with bedrock get a row. The row is the ceiling of minHeight plus
            // offset, measured from the chunk bottom in world Y, and is kept only if it falls in
            // 0..15. In the example, 19 - 16 gives row 3.
            if (isLayered && hasBedrock)
            {
                float projectedFloor = minHeight + groundOffset.y;
                if (!Finite(projectedFloor)) throw new ArgumentOutOfRangeException(nameof(minHeight));
                double raw = Math.Ceiling(projectedFloor) - (chunkCenterY - 8d);
                if (raw >= 0d && raw <= 15d) bedrock = (int)raw;
            }
            bool below = relativeCenterDifference + 8d < minHeight;
            int? termination = null;
            // Chunks wholly below minHeight get null, and those whose bottom min is at or above
            // minHeight get -1.
            if (!below)
            {
                termination = -1;
                if (relativeCenterDifference < minHeight + 8f)
                {
                    int ordinal = SafeInt(minHeight - min + 1d);
                    termination = SafeInt(ordinal * 256L - 1L);
                }
            }
            return new Projection(below, min, SafeInt(min + localY), termination, bedrock);
        }

        /// <summary>
        /// Checks that the noise lies in [0, 1), which the 0.33 threshold and the 0..15 offset in
        /// AquiferLevel rely on.
        /// </summary>
        private static float Random(double x, double y, double z)
        {
            float random = WorldRand.GetValueNoState(x, y, z);
            if (float.IsNaN(random) || float.IsInfinity(random) ||
                random < 0 || random >= 1) throw new InvalidOperationException(
                "Invalid used native aquifer random value.");
            return random;
        }

        /// <summary>
        /// Where ground does not rise above water and y &gt;= ground - 6, the water line is
        /// returned. Otherwise the cap is the lower of ground - 8 and water. Each 32x16x32 cell
        /// draws once, and a draw above 0.33 returns int.MinValue for no aquifer. A second draw,
        /// offset by 8192 cells in X, picks 0..15 within the cell's 16-row band. For example, y 40,
        /// draw 0.5, ground 60 and water 50 give 32 + 8 = 40 against a cap of 50, so 40 is
        /// returned.
        /// </summary>
        internal static int AquiferLevel(double x, int y, double z, int ground, int water)
        {
            if (!Finite(x) || !Finite(z) || x < -1048576d ||
                x > 1048576d || z < -1048576d ||
                z > 1048576d) throw new ArgumentOutOfRangeException();
            if (ground <= water && y >= Subtract(ground, 6)) return water;
            int level = Subtract(ground, 8);
            if (level > water) level = water;
            int cellX = SafeInt(Math.Floor(x / 32d));
            int cellY = SafeInt(Math.Floor(y / 16d));
            int cellZ = SafeInt(Math.Floor(z / 32d));
            if (Random(cellX, cellY, cellZ) > 0.33f) return int.MinValue;
            float randomY = Random(SafeInt(cellX + 8192L), cellY, cellZ);
            int random = SafeInt((long)cellY * 16 + SafeInt(randomY * 16));
            return random >= level ? level : random;
        }

        internal enum HoleOutcome { UnchangedAir, DirtSeal, Water }
        internal enum HoleReason { WaterDisabled, AboveWater, LocalWet, AboveWet, SideWet, Enclosed }

        internal readonly struct HoleResult
        {
            internal readonly HoleOutcome Outcome;
            internal readonly HoleReason Reason;
            internal readonly int? AquiferLevel;
            internal HoleResult(HoleOutcome outcome, HoleReason reason, int? aquifer)
            { Outcome = outcome; Reason = reason; AquiferLevel = aquifer; }
        }

        /// <summary>
        /// Checks in order. Water disabled, or y above the water line, keeps air. The cell's own
        /// aquifer gives water. A wet row above gives a dirt seal, as does a wet horizontal
        /// neighbour at the same y, judged with that neighbour's own ground from groundAt.
        /// Otherwise the air stays as Enclosed. groundAt is only required once the neighbour step
        /// is reached.
        /// </summary>
        internal static HoleResult Hole(
            int x, int y, int z, int ground, int water, bool hasWater, bool hasEffectiveWater,
            Func<int, int, int> groundAt)
        {
            if (!hasWater || !hasEffectiveWater)
                return new HoleResult(HoleOutcome.UnchangedAir, HoleReason.WaterDisabled, null);
            if (y > water) return new HoleResult(HoleOutcome.UnchangedAir, HoleReason.AboveWater, null);
            int level = AquiferLevel(x, y, z, ground, water);
            if (y <= level) return new HoleResult(HoleOutcome.Water, HoleReason.LocalWet, level);
            int above = SafeInt(y + 1L);
            if (above <= AquiferLevel(x, above, z, ground, water))
                return new HoleResult(HoleOutcome.DirtSeal, HoleReason.AboveWet, level);
            if (groundAt == null) throw new ArgumentNullException(nameof(groundAt));
            int leftX = SafeInt(x - 1L), rightX = SafeInt(x + 1L);
            int minusZ = SafeInt(z - 1L), plusZ = SafeInt(z + 1L);
            int left = groundAt(leftX, z), right = groundAt(rightX, z);
            int minus = groundAt(x, minusZ), plus = groundAt(x, plusZ);
            if (y <= AquiferLevel(leftX, y, z, left, water) ||
                y <= AquiferLevel(rightX, y, z, right, water) ||
                y <= AquiferLevel(x, y, minusZ, minus, water) ||
                y <= AquiferLevel(x, y, plusZ, plus, water))
                return new HoleResult(HoleOutcome.DirtSeal, HoleReason.SideWet, level);
            return new HoleResult(HoleOutcome.UnchangedAir, HoleReason.Enclosed, level);
        }
    }
}
