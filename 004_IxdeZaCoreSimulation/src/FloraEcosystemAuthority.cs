using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Server-authoritative flora propagation and lifecycle engine.
/// Operates deterministically during tick evaluation using a 32-bit unsigned integer tick counter.
/// No floating point time or random number sources are permitted.
/// </summary>
public sealed class FloraEcosystemAuthority
{
    private readonly VoxelGridLayout _layout;
    private readonly IVoxelBackend _backend;
    /// <summary>
    /// Kept as a list so rules are tried in registration order; the first rule matching the source
    /// voxel that yields a write ends the evaluation.
    /// </summary>
    private readonly List<SurfaceSpreadFloraRule> _spreadRules = new List<SurfaceSpreadFloraRule>();
    private readonly Dictionary<ContentHandle, SporeFungusFloraRule> _fungusRules = new Dictionary<ContentHandle, SporeFungusFloraRule>();
    private readonly Dictionary<ContentHandle, ColumnarFloraRule> _columnarRules = new Dictionary<ContentHandle, ColumnarFloraRule>();
    private readonly Dictionary<ContentHandle, HangingVineFloraRule> _vineRules = new Dictionary<ContentHandle, HangingVineFloraRule>();
    private readonly HashSet<ContentHandle> _fragileFlora = new HashSet<ContentHandle>();

    /// <summary>
    /// Keyed by the address given at registration, so there is at most one tracker per address.
    /// </summary>
    private readonly Dictionary<VoxelAddress, FloraInstanceTracker> _trackedFlora = new Dictionary<VoxelAddress, FloraInstanceTracker>();
    /// <summary>
    /// Scratch buffer with room for six addresses, shared by every neighbor query. Each query
    /// overwrites it, so calls on one instance must not overlap.
    /// </summary>
    private readonly VoxelAddress[] _neighborBuffer = new VoxelAddress[6];

    public FloraEcosystemAuthority(
        VoxelGridLayout layout,
        IVoxelBackend backend,
        IEnumerable<SurfaceSpreadFloraRule> spreadRules = null,
        IEnumerable<SporeFungusFloraRule> fungusRules = null,
        IEnumerable<ColumnarFloraRule> columnarRules = null,
        IEnumerable<HangingVineFloraRule> vineRules = null,
        IEnumerable<ContentHandle> fragileFlora = null)
    {
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));

        if (spreadRules != null)
        {
            foreach (var rule in spreadRules)
            {
                if (rule != null) _spreadRules.Add(rule);
            }
        }

        if (fungusRules != null)
        {
            foreach (var rule in fungusRules)
            {
                // A later rule for the same fungus voxel replaces an earlier one. The same holds
                // for columnar and vine rules below, and null rules are skipped throughout.
                if (rule != null) _fungusRules[rule.FungusVoxel] = rule;
            }
        }

        if (columnarRules != null)
        {
            foreach (var rule in columnarRules)
            {
                if (rule != null) _columnarRules[rule.FloraVoxel] = rule;
            }
        }

        if (vineRules != null)
        {
            foreach (var rule in vineRules)
            {
                if (rule != null) _vineRules[rule.VineVoxel] = rule;
            }
        }

        if (fragileFlora != null)
        {
            foreach (var handle in fragileFlora)
            {
                // Invalid handles are dropped rather than registered.
                if (handle.IsValid) _fragileFlora.Add(handle);
            }
        }
    }

    /// <summary> Voxel spatial grid layout. </summary>
    public VoxelGridLayout Layout => _layout;

    /// <summary> Voxel backing store. </summary>
    public IVoxelBackend Backend => _backend;

    /// <summary> Registered surface spread rules. </summary>
    public IReadOnlyList<SurfaceSpreadFloraRule> SpreadRules => _spreadRules;

    /// <summary> Registered columnar growth rules. </summary>
    public IReadOnlyDictionary<ContentHandle, ColumnarFloraRule> ColumnarRules => _columnarRules;

    /// <summary> Registered fungus spore rules. </summary>
    public IReadOnlyDictionary<ContentHandle, SporeFungusFloraRule> FungusRules => _fungusRules;

    /// <summary> Registered hanging vine rules. </summary>
    public IReadOnlyDictionary<ContentHandle, HangingVineFloraRule> VineRules => _vineRules;

    /// <summary> Registered fragile flora markers. </summary>
    public IReadOnlyCollection<ContentHandle> FragileFlora => _fragileFlora;

    /// <summary>
    /// Determines if a flora voxel is marked as fragile (cleared by mining).
    /// </summary>
    public bool IsFragileFlora(ContentHandle voxel)
    {
        return _fragileFlora.Contains(voxel);
    }

    /// <summary>
    /// Tracks an active growing columnar flora instance (e.g. kelp or reeds).
    /// </summary>
    public bool TryRegisterFloraInstance(VoxelAddress address, ContentHandle floraVoxel, uint currentTick)
    {
        // The voxel must already hold the given flora; a mismatch or an unreadable address returns
        // false.
        if (!_backend.TryRead(address, out VoxelValue val) || val.Content != floraVoxel)
        {
            return false;
        }

        // A second registration at the same address returns false and leaves the existing tracker,
        // with its height and last growth tick, untouched.
        if (!_trackedFlora.ContainsKey(address))
        {
            _trackedFlora.Add(address, new FloraInstanceTracker(address, floraVoxel, currentTick));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Evaluates surface grass and moss spread cycles for a given grass/moss voxel.
    /// </summary>
    public bool TryEvaluateSurfaceSpread(VoxelAddress sourceAddress, out IReadOnlyList<VoxelWrite> spreadWrites)
    {
        spreadWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(sourceAddress, out VoxelValue val) || val.IsEmpty)
        {
            return false;
        }

        // Rules are tried in order, and at most one write is produced per call.
        for (int i = 0; i < _spreadRules.Count; i++)
        {
            var rule = _spreadRules[i];
            if (rule.SourceFloraVoxel != val.Content)
            {
                continue;
            }

            bool hasAbove = _layout.TryStepAbove(sourceAddress, out VoxelAddress above);
            // Stays Empty when there is no cell above, so the light check below handles that case
            // through hasAbove.
            VoxelValue aboveVal = VoxelValue.Empty;

            // Smother revert check (occluded when something solid/liquid is directly above)
            if (hasAbove && _backend.TryRead(above, out aboveVal) && !aboveVal.IsEmpty)
            {
                // Reached for any non-empty voxel above, liquid included. It returns before any
                // later rule for the same source is tried.
                spreadWrites = new[] { new VoxelWrite(sourceAddress, new VoxelValue(rule.SmotherRevertVoxel)) };
                return true;
            }

            // At the top of the grid there is no cell above, so rules that need light skip rather
            // than spread.
            if (rule.RequiresLight && (!hasAbove || !aboveVal.IsEmpty))
            {
                continue; // Suppress if overhead is occluded and light is required
            }

            if (rule.RequiresNeighborWater)
            {
                bool hasWaterNeighbor = false;
                // Water counts if any registered columnar rule treats the neighbor as water. With
                // no columnar rules this check always fails and the rule never spreads.
                int neighborCount = _layout.GetCardinalNeighbors(sourceAddress, _neighborBuffer);
                for (int j = 0; j < neighborCount; j++)
                {
                    if (_backend.TryRead(_neighborBuffer[j], out VoxelValue neighbor))
                    {
                        if (neighbor.Content.IsValid && IsAnyColumnarWater(neighbor.Content))
                        {
                            hasWaterNeighbor = true;
                            break;
                        }
                    }
                }

                if (!hasWaterNeighbor) continue;
            }

            // Find adjacent eligible spread target on same surface plane
            int cardinalCount = _layout.GetCardinalNeighbors(sourceAddress, _neighborBuffer);
            // The buffer was refilled just above because the water scan may have overwritten it.
            // The first eligible neighbor in buffer order wins.
            for (int j = 0; j < cardinalCount; j++)
            {
                var targetAddress = _neighborBuffer[j];
                if (_backend.TryRead(targetAddress, out VoxelValue targetVal))
                {
                    if (targetVal.Content == rule.TargetSubstrateVoxel)
                    {
                        bool hasAboveTarget = _layout.TryStepAbove(targetAddress, out VoxelAddress aboveTarget);
                        // A target at the top of the grid, or with anything above it, is not
                        // eligible.
                        if (hasAboveTarget && _backend.TryRead(aboveTarget, out VoxelValue aboveTargetVal) && aboveTargetVal.IsEmpty)
                        {
                            spreadWrites = new[] { new VoxelWrite(targetAddress, new VoxelValue(rule.SpreadResultVoxel)) };
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates spore fungus drop spread based on shade and open ground constraints.
    /// </summary>
    public bool TryEvaluateSporeFungusSpread(VoxelAddress fungusAddress, out IReadOnlyList<VoxelWrite> sporeWrites)
    {
        sporeWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(fungusAddress, out VoxelValue val) || val.IsEmpty)
        {
            return false;
        }

        if (!_fungusRules.TryGetValue(val.Content, out var rule))
        {
            return false;
        }

        // Shade check: check if overhead voxels are blocked
        if (rule.RequiresShade)
        {
            // The shade test only runs when the cell directly above is open; a blocked or missing
            // cell above already counts as shaded.
            if (_layout.TryStepAbove(fungusAddress, out VoxelAddress above) && _backend.TryRead(above, out VoxelValue aboveVal) && aboveVal.IsEmpty)
            {
                bool isShaded = false;
                VoxelAddress checkAddress = above;
                // Looks for cover in the three cells over that open cell, two to four levels above
                // the fungus.
                for (int up = 0; up < 3; up++)
                {
                    if (_layout.TryStepAbove(checkAddress, out VoxelAddress nextAbove) && _backend.TryRead(nextAbove, out VoxelValue nextVal) && !nextVal.IsEmpty)
                    {
                        isShaded = true;
                        break;
                    }
                    checkAddress = nextAbove;
                }

                if (!isShaded) return false;
            }
        }

        // Scans the horizontal square on the fungus level, excluding the center. A radius of 2
        // gives 5 x 5 - 1 = 24 candidates, and a radius of zero or less gives none.
        int radius = rule.SporeSpreadRadius;
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dz = -radius; dz <= radius; dz++)
            {
                if (dx == 0 && dz == 0) continue;

                if (_layout.TryStep(fungusAddress, dx, 0, dz, out VoxelAddress candidate) &&
                    _backend.TryRead(candidate, out VoxelValue candidateVal) &&
                    candidateVal.IsEmpty)
                {
                    // The candidate must be empty and sit on a substrate the rule accepts. The
                    // first match in dx-then-dz order is the only write.
                    if (_layout.TryStepBelow(candidate, out VoxelAddress below) && _backend.TryRead(below, out VoxelValue belowVal))
                    {
                        if (rule.IsValidSubstrate(belowVal.Content))
                        {
                            sporeWrites = new[] { new VoxelWrite(candidate, new VoxelValue(rule.FungusVoxel)) };
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates columnar upwards growth simulation on a water-submerged stalk.
    /// </summary>
    public bool TryEvaluateColumnarGrowth(FloraInstanceTracker tracker, uint currentTick, out IReadOnlyList<VoxelWrite> growthWrites)
    {
        growthWrites = Array.Empty<VoxelWrite>();
        if (tracker == null) return false;

        if (!_columnarRules.TryGetValue(tracker.FloraVoxel, out var rule))
        {
            return false;
        }

        if (tracker.CurrentHeight >= rule.MaxHeight)
        {
            return false;
        }

        // Unsigned subtraction keeps the interval right across counter wraparound: a last growth
        // tick of 4294967290 and a current tick of 5 give 11 elapsed ticks.
        if (currentTick - tracker.LastGrowthTick < rule.GrowthDurationTicks)
        {
            return false;
        }

        // Step up current root + height to find next target
        VoxelAddress currentTop = tracker.RootAddress;
        // The root is segment one, so height h needs h - 1 steps to reach the top. Height 3 ends
        // at root + 2 and grows into root + 3.
        for (int i = 1; i < tracker.CurrentHeight; i++)
        {
            if (!_layout.TryStepAbove(currentTop, out VoxelAddress upNext))
            {
                return false;
            }
            currentTop = upNext;
        }

        if (!_layout.TryStepAbove(currentTop, out VoxelAddress nextTget))
        {
            return false;
        }

        if (!_backend.TryRead(nextTget, out VoxelValue nextTgetVal) || !nextTgetVal.IsEmpty)
        {
            return false;
        }

        // Reject growth when the new segment would touch a non-empty neighbor
        if (rule.DisallowsAdjacentSolid)
        {
            // Any non-empty horizontal neighbor of the new cell blocks growth, water and other
            // flora included.
            int[,] offsets = new int[,] { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };
            for (int i = 0; i < 4; i++)
            {
                if (_layout.TryStep(nextTget, offsets[i, 0], 0, offsets[i, 1], out VoxelAddress neighbor) &&
                    _backend.TryRead(neighbor, out VoxelValue neighborVal) &&
                    !neighborVal.IsEmpty)
                {
                    return false;
                }
            }
        }

        // Verify water anchor is valid below root
        if (rule.RequiresAdjacentWater)
        {
            // Water is sought around the cell below the root, not around the root or the new
            // segment.
            if (!_layout.TryStepBelow(tracker.RootAddress, out VoxelAddress rootBase))
            {
                return false;
            }

            bool waterFound = false;
            int count = _layout.GetCardinalNeighbors(rootBase, _neighborBuffer);
            for (int i = 0; i < count; i++)
            {
                if (_backend.TryRead(_neighborBuffer[i], out VoxelValue n) && rule.IsWater(n.Content))
                {
                    waterFound = true;
                    break;
                }
            }

            if (!waterFound) return false;
        }

        // Suitability satisfied! Update height and write
        tracker.CurrentHeight += 1;
        // The tracker advances before the write is applied. A caller that drops the returned write
        // leaves the tracked height ahead of the world.
        tracker.LastGrowthTick = currentTick;

        growthWrites = new[] { new VoxelWrite(nextTget, new VoxelValue(rule.FloraVoxel)) };
        return true;
    }

    /// <summary>
    /// Evaluates vine descent on valid solid surfaces.
    /// </summary>
    public bool TryEvaluateVineGrowth(VoxelAddress vineAddress, uint currentTick, out IReadOnlyList<VoxelWrite> growthWrites)
    {
        growthWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(vineAddress, out VoxelValue val) || val.IsEmpty)
        {
            return false;
        }

        if (!_vineRules.TryGetValue(val.Content, out var rule))
        {
            return false;
        }

        // Does below spot have open cavity space?
        if (!_layout.TryStepBelow(vineAddress, out VoxelAddress below) || !_backend.TryRead(below, out VoxelValue belowVal) || !belowVal.IsEmpty)
        {
            return false;
        }

        // Verify anchor block or existing chain holds weight (support propagation constraint)
        bool supported = false;
        // Support comes from the same vine voxel or an anchor directly above. Failing that, any
        // anchor among the cardinal neighbors is enough.
        if (_layout.TryStepAbove(vineAddress, out VoxelAddress above) && _backend.TryRead(above, out VoxelValue aboveVal) &&
            (aboveVal.Content == rule.VineVoxel || rule.IsAnchor(aboveVal.Content)))
        {
            supported = true;
        }
        else
        {
            int count = _layout.GetCardinalNeighbors(vineAddress, _neighborBuffer);
            for (int i = 0; i < count; i++)
            {
                if (_backend.TryRead(_neighborBuffer[i], out VoxelValue n) && rule.IsAnchor(n.Content))
                {
                    supported = true;
                    break;
                }
            }
        }

        if (!supported)
        {
            return false;
        }

        // Only the cell directly below is written, so a vine lengthens one cell per call.
        growthWrites = new[] { new VoxelWrite(below, new VoxelValue(rule.VineVoxel)) };
        return true;
    }

    /// <summary>
    /// Evaluates cascading breakage. Mining solid baseplate automatically clears all structural flora above it.
    /// </summary>
    public bool OnVoxelBroken(VoxelAddress brokenAddress, out IReadOnlyList<VoxelWrite> cascadeWrites)
    {
        // The broken voxel itself is not written here. Nothing is applied during the scans, so
        // both read the world as it was before these clears.
        var writes = new List<VoxelWrite>();

        // 1. Scan vertical upwards traversal clearing columnar stalks or fragile flora
        VoxelAddress current = brokenAddress;
        while (true)
        {
            if (!_layout.TryStepAbove(current, out VoxelAddress above) || !_backend.TryRead(above, out VoxelValue val) || val.IsEmpty)
            {
                break;
            }

            // Columnar, fragile and fungus voxels are cleared upward, but vines are not. The scan
            // stops at the first empty or non-flora voxel.
            bool isFlora = _columnarRules.ContainsKey(val.Content) || _fragileFlora.Contains(val.Content) || _fungusRules.ContainsKey(val.Content);
            if (!isFlora)
            {
                break;
            }

            writes.Add(new VoxelWrite(above, VoxelValue.Empty));
            _trackedFlora.Remove(above);
            current = above;
        }

        // 2. Hanging vine removal (cascade below)
        current = brokenAddress;
        // Downward, only vine voxels are cleared, stopping at the first empty or non-vine voxel.
        while (true)
        {
            if (!_layout.TryStepBelow(current, out VoxelAddress below) || !_backend.TryRead(below, out VoxelValue val) || val.IsEmpty)
            {
                break;
            }

            if (!_vineRules.ContainsKey(val.Content))
            {
                break;
            }

            writes.Add(new VoxelWrite(below, VoxelValue.Empty));
            current = below;
        }

        // A tracker keyed at the broken address is dropped, and this happens even when no writes
        // are produced. Trackers at cleared upward voxels were dropped during the scan.
        _trackedFlora.Remove(brokenAddress);
        cascadeWrites = writes;
        // cascadeWrites is never null; false means the list is empty.
        return writes.Count > 0;
    }

    /// <summary>
    /// Advances chunk-bounded flora lifecycle properties.
    /// Note: Server world owner loop must invoke this ONLY for chunks containing awake flora or after neighboring voxel states change.
    /// </summary>
    public int AdvanceTick(uint currentTick, uint tickDelta, out IReadOnlyList<VoxelWrite> floraWrites)
    {
        var writes = new List<VoxelWrite>();

        // Trackers are copied first so the dictionary is not enumerated while growth is evaluated.
        var trackedSnapshot = new List<FloraInstanceTracker>(_trackedFlora.Values);
        for (int i = 0; i < trackedSnapshot.Count; i++)
        {
            var tracker = trackedSnapshot[i];
            // Writes are only collected, so every tracker is judged against the world as it stood
            // before this tick.
            if (TryEvaluateColumnarGrowth(tracker, currentTick, out IReadOnlyList<VoxelWrite> growthWrites))
            {
                writes.AddRange(growthWrites);
            }
        }

        floraWrites = writes;
        return writes.Count;
    }

    private bool IsAnyColumnarWater(ContentHandle content)
    {
        // A linear pass over all columnar rules; content is water if any rule says so.
        foreach (var col in _columnarRules.Values)
        {
            if (col.IsWater(content)) return true;
        }

        return false;
    }
}
