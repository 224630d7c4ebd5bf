/*
 * Repaints terrain voxels by depth below the ground surface. Apply visits every voxel of a chunk,
 * works out its depth from the column's ground level, picks a biome for it, and asks Resolve for a
 * replacement. It writes back only the voxels that change. Within soilDepth, dirt and stone become
 * the biome's dirt; deeper down they become stone. An ore outside its depth band turns into that
 * substrate. A separate captured-storage lifecycle runs ClaimCapturedStorage once and then
 * RetireCapturedStorage, which clears the ore table and stone. After that, every public method
 * throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Depth-keyed terrain stratigraphy.</summary>
public sealed class VoxelPlay4StrataPolicy
{
    VoxelDefinition? _stone;
    readonly int _soilDepth;
    IReadOnlyDictionary<VoxelDefinition, (int Minimum, int Maximum)>? _ores;
    bool _capturedStorageClaimed;
    bool _capturedStorageRetired;

    internal void RequireUncapturedBeforePaintSource()
    {
        // Rejects a policy that has already been claimed or retired as captured storage.
        if (_capturedStorageClaimed || _capturedStorageRetired) throw new InvalidOperationException("Captured Strata is not an ordinary before-paint source policy.");
    }

    public VoxelPlay4StrataPolicy(VoxelDefinition stone, int soilDepth, IReadOnlyDictionary<VoxelDefinition, (int Minimum, int Maximum)>? ores)
    {
        if (stone == null) throw new ArgumentNullException(nameof(stone));
        if (soilDepth < 0) throw new ArgumentOutOfRangeException(nameof(soilDepth));
        // The caller's ores are copied into a private Dictionary, so later changes by the caller
        // have no effect. RetireCapturedStorage type-checks and clears this same dictionary.
        var bands = new Dictionary<VoxelDefinition, (int Minimum, int Maximum)>();
        if (ores != null) foreach (var pair in ores)
        {
            if (pair.Key == null) throw new ArgumentException("Ore definitions must not be null.", nameof(ores));
            if (pair.Value.Minimum < 0 || pair.Value.Maximum < pair.Value.Minimum) throw new ArgumentException("Ore depth bands must be non-negative and ordered.", nameof(ores));
            bands.Add(pair.Key, pair.Value);
        }
        _stone = stone;
        _soilDepth = soilDepth;
        _ores = bands;
    }

    internal void ClaimCapturedStorage()
    {
        if (_capturedStorageClaimed || _capturedStorageRetired) throw new InvalidOperationException("Captured Strata storage already claimed.");
        _capturedStorageClaimed = true;
    }

    internal void RetireCapturedStorage()
    {
        // Retiring is allowed only after ClaimCapturedStorage. Calling it again is also accepted,
        // because only the claim flag is checked.
        if (!_capturedStorageClaimed) throw new InvalidOperationException("Only explicitly claimed Strata storage can retire.");
        _capturedStorageRetired = true;
        if (_ores != null)
        {
            if (_ores is not Dictionary<VoxelDefinition, (int Minimum, int Maximum)> mutableOres) throw new InvalidOperationException("Captured policy dictionary changed.");
            mutableOres.Clear();
            _ores = null;
        }
        _stone = null;
    }

    void RequireNotRetired()
    {
        if (_capturedStorageRetired) throw new ObjectDisposedException(nameof(VoxelPlay4StrataPolicy));
    }

    public bool IsSubstrate(VoxelDefinition? current, BiomeDefinition? biome)
    {
        RequireNotRetired();
        return current != null && biome != null && (current == _stone || current == biome.voxelDirt);
    }

    public VoxelDefinition? Resolve(VoxelDefinition? current, BiomeDefinition? biome, int depth)
    {
        RequireNotRetired();
        // Returns the voxel unchanged when a value is null, when depth is zero or above ground,
        // when the biome has no dirt, or when the biome lists extra dirt variants.
        if (current == null || biome == null || depth <= 0 || biome.voxelDirt == null || (biome.voxelDirtAdditional != null && biome.voxelDirtAdditional.Length > 0)) return current;
        // With soilDepth 3, depth 2 gives biome dirt and depth 4 gives stone.
        var substrate = depth <= _soilDepth ? biome.voxelDirt! : _stone!;
        // Ore entries are checked first. For a band of (10, 20), depth 25 gives the substrate,
        // while depth 15 keeps the ore.
        if (_ores != null && _ores.TryGetValue(current, out var band))
        {
            if (depth < band.Minimum || depth > band.Maximum) return substrate;
            return current;
        }
        return (current == _stone || current == biome.voxelDirt) ? substrate : current;
    }

    public void Apply(VoxelPlayEnvironment environment, VoxelChunk chunk, VoxelPlay4WaterAwareTerrain3DGenerator? terrain = null, bool[]? staged = null, VoxelPlay4WaterAwareTerrain3DGenerator? heights = null)
    {
        RequireNotRetired();
        if (chunk == null || chunk.isCloud || chunk.voxels == null) return;
        const int size = VoxelPlayEnvironment.CHUNK_SIZE;
        // chunk.position is the chunk center, so the minimum corner lies half a chunk below it on
        // each axis.
        var min = chunk.position - new VoxelPlay.Vector3d(size / 2, size / 2, size / 2);
        for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
            {
                // When given, the heights generator supplies column data in place of the
                // environment's terrain info.
                var column = heights != null ? heights.PaintTerrainInfo(min.x + x, min.z + z) : environment.GetTerrainInfo(min.x + x, min.z + z);
                for (int y = 0; y < size; y++)
                {
                    // The voxel array is laid out with y slowest, then z, then x.
                    int local = y * size * size + z * size + x;
                    if (staged != null && staged[local]) continue;
                    ref var voxel = ref chunk.voxels[local];
                    // Empty voxels, water voxels and type indexes past the definitions table are
                    // left alone.
                    if (!voxel.hasContent || voxel.hasWater || voxel.typeIndex >= environment.voxelDefinitions.Length) continue;
                    var current = environment.voxelDefinitions[voxel.typeIndex];
                    // Depth is positive below the column's ground level.
                    int depth = column.groundLevel - (int)(min.y + y);
                    // The terrain's ore biome is used only for depths from 0 up to
                    // MinimumUndergroundDepth. Every other voxel uses the environment's
                    // underground biome.
                    var biome = terrain != null && depth >= 0 && depth < terrain.MinimumUndergroundDepth ? terrain.ResolveOreBiome(new Vector3Int((int)min.x + x, (int)min.y + y, (int)min.z + z)) : environment.GetUndergroundBiome((float)(min.y + y), column.moisture, column.biome);
                    var resolved = Resolve(current, biome, depth);
                    if (resolved != current) voxel.SetFastOpaque(resolved);
                }
            }
    }
}
