/*
 * Decides when growing crops held by a FarmingAuthority advance a stage, based on the voxels
 * around each one. EvaluateConditions reads the block below as soil, looks for approved water
 * within reach unless care was accepted, and checks for empty cells above. From these it builds a
 * growth multiplier. AdvanceEnvironmentalTick adds the scaled tick delta to a per-crop
 * accumulator, also scaled by species pace and an optional address-derived jitter. When a crop's
 * stage duration is reached, it hands the whole active list, with advanced crops replaced, back to
 * the farming authority.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// The constructor clamps a negative multiplier to 0 and turns a null description into an empty
/// string.
/// </summary>
public readonly struct CropEnvironmentalReport
{
    public CropEnvironmentalReport(bool hasValidSoil, bool isHydrated, bool hasSunlight, float growthMultiplier, string statusDescription)
    {
        HasValidSoil = hasValidSoil;
        IsHydrated = isHydrated;
        HasSunlight = hasSunlight;
        GrowthMultiplier = Math.Max(0f, growthMultiplier);
        StatusDescription = statusDescription ?? string.Empty;
    }

    public bool HasValidSoil { get; }
    public bool IsHydrated { get; }
    public bool HasSunlight { get; }
    public float GrowthMultiplier { get; }
    public string StatusDescription { get; }
    /// <summary>
    /// Hydration and sunlight only scale the multiplier; a crop cannot grow when soil is invalid
    /// or, for example, a dry crop has DryFactor 0 and so a multiplier of 0.
    /// </summary>
    public bool CanGrow => HasValidSoil && GrowthMultiplier > 0f;
}

/// <summary>
/// Per-crop-species growth tunables.
/// - <see cref="Pace"/> multiplies the crop's stage progression speed.
/// - <see cref="WaterReach"/> overrides the global hydration radius for
///   this crop (a thirsty variety "sees" water further away).
/// - <see cref="DryFactor"/> scales the growth multiplier when the
///   hydration condition is unmet (0 = dormant without water).
/// </summary>
public readonly struct CropGrowthRule
{
    public CropGrowthRule(float pace, int waterReach, float dryFactor)
    {
        // A non-positive or NaN pace falls back to 1, and a negative dry factor becomes 0.
        // WaterReach is kept as given, and EvaluateConditions replaces values of 0 or less with
        // the global radius.
        Pace = pace > 0f ? pace : 1f;
        WaterReach = waterReach;
        DryFactor = Math.Max(0f, dryFactor);
    }

    public float Pace { get; }
    public int WaterReach { get; }
    public float DryFactor { get; }
}

public sealed class CropEnvironmentalGrowthAuthority
{
    private readonly FarmingAuthority _farming;
    private readonly ActiveWorldPackSet _pack;
    private readonly IVoxelBackend _backend;
    private readonly VoxelGridLayout _layout;
    private readonly ReadOnlyCollection<ContentHandle> _waterVoxels;
    private readonly int _hydrationRadius;
    private readonly int _sunlightCheckHeight;
    /// <summary>
    /// Holds each crop's unspent growth ticks so fractional progress carries over between calls.
    /// </summary>
    private readonly Dictionary<CropInstanceId, float> _accumulatedGrowth = new();
    private readonly Dictionary<ContentHandle, float> _soilGrowthBonuses = new();
    private readonly Dictionary<ContentHandle, CropGrowthRule> _cropRules = new();
    private readonly float _cellJitter;

    public CropEnvironmentalGrowthAuthority(
        FarmingAuthority farming,
        ActiveWorldPackSet pack,
        IVoxelBackend backend,
        VoxelGridLayout layout,
        IEnumerable<ContentHandle>? waterVoxels = null,
        int hydrationRadius = 4,
        int sunlightCheckHeight = 16,
        IEnumerable<KeyValuePair<ContentHandle, float>>? soilGrowthBonuses = null,
        IEnumerable<KeyValuePair<ContentHandle, CropGrowthRule>>? cropRules = null,
        float cellJitter = 0f)
    {
        _farming = farming ?? throw new ArgumentNullException(nameof(farming));
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _waterVoxels = new ReadOnlyCollection<ContentHandle>(VoxelDynamicSimulationAuthority.FilterValidHandles(waterVoxels));
        // Radius and sunlight height are floored at 1 so every scan covers at least one cell.
        _hydrationRadius = Math.Max(1, hydrationRadius);
        _sunlightCheckHeight = Math.Max(1, sunlightCheckHeight);
        if (soilGrowthBonuses != null)
        {
            foreach (var entry in soilGrowthBonuses)
            {
                // Only positive bonuses on valid handles are kept; a later entry for the same soil
                // overwrites an earlier one.
                if (entry.Key.IsValid && entry.Value > 0f)
                {
                    _soilGrowthBonuses[entry.Key] = entry.Value;
                }
            }
        }
        if (cropRules != null)
        {
            foreach (KeyValuePair<ContentHandle, CropGrowthRule> entry in cropRules)
            {
                // Rules on invalid handles are dropped; duplicates resolve to the last one given.
                if (entry.Key.IsValid)
                {
                    _cropRules[entry.Key] = entry.Value;
                }
            }
        }
        // Clamping to [0, 0.5] keeps CellFactor between 0.5 and 1.5, so jitter never stops or
        // reverses growth.
        _cellJitter = Math.Max(0f, Math.Min(0.5f, cellJitter));
    }

    /// <summary>Soil-quality bonus under a crop (1 when unbonused/invalid).</summary>
    public float SoilGrowthFactor(CropState? crop)
    {
        // Returns 1 when there are no bonuses, no crop, no cell below or an empty soil cell.
        if (crop == null || _soilGrowthBonuses.Count == 0 || !_layout.TryStepBelow(crop.Address, out VoxelAddress soil)
            || !_backend.TryRead(soil, out VoxelValue value) || value.IsEmpty)
        {
            return 1f;
        }
        return _soilGrowthBonuses.TryGetValue(value.Content, out float bonus) ? bonus : 1f;
    }

    /// <summary>Per-species stage-pace multiplier (1 when unknown).</summary>
    public float PaceOf(ContentHandle crop) =>
        _cropRules.TryGetValue(crop, out CropGrowthRule rule) ? rule.Pace : 1f;

    /// <summary>
    /// Per-cell growth jitter in <c>[1 - n, 1 + n]</c>, derived
    /// deterministically from the crop's address (no RNG state): stands
    /// diverge spatially yet replay identically.
    /// </summary>
    public float CellFactor(VoxelAddress address)
    {
        // Zero jitter skips the hashing entirely.
        if (_cellJitter <= 0f)
        {
            return 1f;
        }
        // Only the chunk coordinates and local index feed the hash, so the same cell always yields
        // the same factor with no stored random state.
        int hash = address.Chunk.X * 73856093 ^ address.Chunk.Y * 19349663
            ^ address.Chunk.Z * 83492791 ^ address.LocalIndex * unchecked((int)0x9E3779B1);
        unchecked
        {
            uint mixed = (uint)((hash ^ (hash >>> 16)) * (int)0x7feb352d);
            mixed = (mixed ^ (mixed >>> 15)) * 0x846ca68b;
            // The low 16 bits map to [0, 1], then to [1 - n, 1 + n]; with n 0.2, unit 0.75 gives 1
            // + 0.2 * 0.5 = 1.1.
            float unit = (float)((mixed ^ (mixed >>> 16)) & 0xFFFF) / 65535f;
            return 1f + _cellJitter * (unit * 2f - 1f);
        }
    }

    public FarmingAuthority Farming => _farming;
    public ActiveWorldPackSet Pack => _pack;
    public int HydrationRadius => _hydrationRadius;

    /// <summary>
    /// Returns early with a zero multiplier when the crop, its definition or its soil is invalid.
    /// Otherwise the result is soil bonus × shade factor × water factor. Example: bonus 1.5, shaded
    /// and hydrated gives 1.5 × 0.25 × 1.25 = 0.46875; unbonused, sunlit and dry with no rule gives
    /// 0.5.
    /// </summary>
    public CropEnvironmentalReport EvaluateConditions(CropState? crop)
    {
        if (crop == null || !crop.Id.IsValid)
            return new CropEnvironmentalReport(false, false, false, 0f, "Crop state is invalid.");

        if (!_pack.TryGetCrop(crop.Crop, out ResolvedCropDefinition cropDef))
            return new CropEnvironmentalReport(false, false, false, 0f, "Crop definition not found.");

        // 1. Soil Validation & quality
        bool hasValidSoil = false;
        float soilFactor = 1f;
        // The soil bonus is read before the soil check, but an invalid soil returns early, so it
        // only matters for valid soil.
        if (_layout.TryStepBelow(crop.Address, out VoxelAddress soil) && _backend.TryRead(soil, out VoxelValue soilValue) && !soilValue.IsEmpty)
        {
            if (_soilGrowthBonuses.TryGetValue(soilValue.Content, out float bonus))
            {
                soilFactor = bonus;
            }

            if (cropDef.RequiredSoilBlock.IsValid)
            {
                hasValidSoil = soilValue.Content == cropDef.RequiredSoilBlock;
            }
            else
            {
                hasValidSoil = true; // Any solid block is valid
            }
        }

        if (!hasValidSoil)
            return new CropEnvironmentalReport(false, false, false, 0f, "Soil underneath is missing or invalid.");

        // 2. Hydration: explicit care acceptance or nearby approved water.
        // A per-species reach (thirstier crops see water further) overrides
        // the default global radius.
        bool hasCareRule = _cropRules.TryGetValue(crop.Crop, out CropGrowthRule rule);
        // Accepted care counts as hydrated without a search, and the search is skipped when no
        // water handles are configured.
        bool isHydrated = crop.CareAccepted;
        if (!isHydrated && _waterVoxels.Count > 0)
        {
            int reach = hasCareRule && rule.WaterReach > 0 ? rule.WaterReach : _hydrationRadius;
            isHydrated = IsWaterNearby(crop.Address, reach);
        }
        int maxHeight = _sunlightCheckHeight;
        // 3. Sunlight (Obstructions & Shading)
        bool hasSunlight = HasDirectSkyClearance(crop.Address, maxHeight);

        // 4. Compute Growth Multiplier
        float multiplier = soilFactor;
        if (!hasSunlight)
            multiplier *= 0.25f; // Heavy shade penalty

        if (isHydrated)
            multiplier *= 1.25f; // Hydration bonus
        else
            multiplier *= hasCareRule ? rule.DryFactor : 0.5f; // Dry crops: per-species dry pace

        string status = isHydrated
            ? (hasSunlight ? "Optimal growth conditions." : "Sufficient water, low sunlight.")
            : (hasSunlight ? "Good sunlight, lacks moisture." : "Dry and shaded.");

        return new CropEnvironmentalReport(hasValidSoil, isHydrated, hasSunlight, multiplier, status);
    }

    public int AdvanceEnvironmentalTick(uint currentTick, uint tickDelta, out IReadOnlyList<CropState> advancedCrops)
    {
        var advanced = new List<CropState>();
        // A zero delta returns at once with an empty list and leaves the accumulators untouched.
        if (tickDelta == 0)
        {
            advancedCrops = advanced;
            return 0;
        }

        foreach (var crop in _farming.ActiveCrops)
        {
            // Only Planted, Sprouting and Growing crops accumulate; crops whose definition is
            // inactive are skipped.
            if (crop.Stage == CropStage.Planted || crop.Stage == CropStage.Sprouting || crop.Stage == CropStage.Growing)
            {
                if (!_pack.TryGetCrop(crop.Crop, out ResolvedCropDefinition cropDef))
                {
                    continue;
                }
                CropEnvironmentalReport report = EvaluateConditions(crop);
                if (report.CanGrow)
                {
                    if (!_accumulatedGrowth.TryGetValue(crop.Id, out float accumulated))
                    {
                        accumulated = 0f;
                    }

                    // Example: duration 100, carried 90, delta 16, multiplier 1.25, pace 1 gives
                    // 90 + 20 = 110, so the crop advances and 10 carries over.
                    accumulated += tickDelta * report.GrowthMultiplier
                        * PaceOf(crop.Crop)
                        * (_cropRules.ContainsKey(crop.Crop) ? CellFactor(crop.Address) : 1f);

                    // At most one stage per call: even a surplus of several durations advances
                    // once, and the rest stays in the accumulator.
                    if (accumulated >= cropDef.StageDurationTicks)
                    {
                        accumulated -= cropDef.StageDurationTicks;
                        // The next stage is the enum member whose byte value is one higher.
                        CropStage next = (CropStage)((byte)crop.Stage + 1);
                        CropState updated = crop.WithStage(next, currentTick);
                        advanced.Add(updated);
                    }
                    _accumulatedGrowth[crop.Id] = accumulated;
                }
            }
        }

        if (advanced.Count > 0)
        {
            // Rebuilds the full active list in its existing order, replacing only the advanced
            // crops, since Load receives the complete list.
            var state = new Dictionary<CropInstanceId, CropState>(advanced.Count);
            foreach (var c in advanced)
            {
                state[c.Id] = c;
            }

            var loaded = new List<CropState>();
            foreach (var c in _farming.ActiveCrops)
            {
                loaded.Add(state.TryGetValue(c.Id, out var adv) ? adv : c);
            }
            _farming.Load(loaded);
        }

        advancedCrops = advanced;
        return advanced.Count;
    }

    private bool IsWaterNearby(VoxelAddress center, int radius)
    {
        // Scans a (2r+1) × (2r+1) square over three layers, dy -1 to 1, including the crop's own
        // cell; radius 4 means 243 cells. Cells TryStep cannot reach are skipped, and the first
        // water match returns.
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (_layout.TryStep(center, dx, dy, dz, out VoxelAddress addr) && _backend.TryRead(addr, out VoxelValue val))
                    {
                        if (!val.IsEmpty)
                        {
                            for (int i = 0; i < _waterVoxels.Count; i++)
                            {
                                if (val.Content == _waterVoxels[i])
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>True while every cell above the crop is empty up to <paramref name="maxHeight"/>.</summary>
    private bool HasDirectSkyClearance(VoxelAddress center, int maxHeight)
    {
        // Reaching the top of the layout counts as clear, and so does a cell that cannot be read;
        // cells beyond maxHeight are never checked.
        var current = center;
        for (int h = 0; h < maxHeight; h++)
        {
            if (!_layout.TryStepAbove(current, out VoxelAddress above))
            {
                return true;
            }

            current = above;
            if (_backend.TryRead(current, out VoxelValue val) && !val.IsEmpty)
            {
                return false;
            }
        }
        return true;
    }
}
