/*
 * Defines immutable value records for frozen terrain data: ore bands with a key ordinal and
 * min/max range, paint roles for water, shore and bedrock, and strata inputs with stone, soil
 * depth, unsupported-ore count and a hash string. The two RequireStorageModel methods throw
 * InvalidOperationException when the size of their struct passes a fixed byte limit.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
namespace IxdeZa.Integrations.VoxelPlay4 {
internal readonly struct VoxelFrozenStrataOreBand {
    internal readonly int KeyOrdinal;
    internal readonly int Min;
    internal readonly int Max;
    internal VoxelFrozenStrataOreBand(int keyOrdinal, int min, int max) {
        KeyOrdinal = keyOrdinal; Min = min; Max = max;
    }
    internal static void RequireStorageModel() {
        // Three ints occupy 12 bytes, so this throws only if layout padding pushes the size past
        // 16.
        if (UnsafeUtility.SizeOf<VoxelFrozenStrataOreBand>() > 16) {
            throw new InvalidOperationException("Portable Strata band exceeds its admitted stride.");
        }
    }
}
internal readonly struct VoxelFrozenTerrainPaintRoles {
    /// <summary>
    /// Only the constructor sets this true, so a default instance reads as absent.
    /// </summary>
    internal readonly bool IsPresent;
    internal readonly bool PaintShore;
    internal readonly int Water;
    internal readonly int Shore;
    internal readonly int Bedrock;
    internal VoxelFrozenTerrainPaintRoles(int water, int shore, int bedrock, bool paintShore) {
        IsPresent = true; Water = water; Shore = shore; Bedrock = bedrock; PaintShore = paintShore;
    }
}
internal readonly struct VoxelFrozenStrataInputs {
    /// <summary>
    /// As with paint roles, a default instance keeps this false.
    /// </summary>
    internal readonly bool IsPresent;
    internal readonly bool HasDirtAdditional;
    internal readonly int Stone;
    internal readonly int SoilDepth;
    internal readonly int UnsupportedOreCount;
    internal readonly string InputsHash;
    internal VoxelFrozenStrataInputs(int stone, int soilDepth, int unsupportedOreCount, bool hasDirtAdditional, string inputsHash) {
        IsPresent = true; Stone = stone; SoilDepth = soilDepth; UnsupportedOreCount = unsupportedOreCount; HasDirtAdditional = hasDirtAdditional; InputsHash = inputsHash;
    }
    internal static void RequireStorageModel() {
        // Any one of the three limits being exceeded throws.
        if (UnsafeUtility.SizeOf<VoxelFrozenStrataInputs>() > 64 || UnsafeUtility.SizeOf<bool>() > 32 || (IntPtr.Size > 32)) throw new InvalidOperationException("Strata scalar/state exceeds the admitted storage model.");
    }
}
}
