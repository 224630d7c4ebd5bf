/*
 * Turns rule sets for falling blocks, diagonal sliding, neighbor reactions, combustion,
 * heat-driven changes and fluid spread into proposed voxel writes for candidate cells. Each
 * evaluation only reads the backend and returns the writes it would make. The caller is left to
 * apply them. The constructor indexes every rule by the content it acts on, and SimulateCandidates
 * tries the dynamics in a fixed priority order per address. Each address keeps the first result
 * that produces writes. State shared across calls is a per-address fluid spread distance map and
 * one neighbor scratch array that reaction, thermal and combustion checks each overwrite.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Runtime authority that advances voxel-world dynamic behaviors (reactions, falling sand, thermal/combustion, hydraulic) into voxel writes.
/// </summary>
public sealed class VoxelDynamicSimulationAuthority
{
    private readonly VoxelGridLayout _layout;
    private readonly IVoxelBackend _backend;
    /// <summary>
    /// Reaction rules grouped by primary reactant in registration order; TryEvaluateReaction uses
    /// the first one that finds a matching neighbor.
    /// </summary>
    private readonly Dictionary<ContentHandle, List<VoxelEnvironmentalReactionRule>> _reactionRulesByPrimary;
    /// <summary>
    /// One rule per falling content; a later rule for the same content replaces an earlier one.
    /// </summary>
    private readonly Dictionary<ContentHandle, FallingBlockRule> _fallingRules;
    private readonly Dictionary<ContentHandle, List<ThermalTransformationRule>> _thermalRulesBySource;
    private readonly Dictionary<ContentHandle, CombustionRule> _combustionRules;
    private readonly Dictionary<ContentHandle, FluidSpreadRule> _fluidRules;
    /// <summary>
    /// Horizontal spread step count per fluid cell. A missing entry reads as 0, which is the value
    /// for a source or freshly fallen cell. Entries are written when a flow is planned, not when
    /// its writes are applied.
    /// </summary>
    private readonly Dictionary<VoxelAddress, int> _fluidDistances = new();
    /// <summary>
    /// Scratch space sized for the six face neighbors of a cell; only the first count entries
    /// returned by GetCardinalNeighbors are valid.
    /// </summary>
    private readonly VoxelAddress[] _neighborBuffer = new VoxelAddress[6];

    /// <summary>
    /// Every rule collection may be null. Null entries inside a collection are skipped. List-based
    /// indexes keep duplicates in order, while single-rule indexes keep the last rule seen per
    /// content.
    /// </summary>
    public VoxelDynamicSimulationAuthority(
        VoxelGridLayout layout,
        IVoxelBackend backend,
        IEnumerable<VoxelEnvironmentalReactionRule> reactionRules = null,
        IEnumerable<FallingBlockRule> fallingRules = null,
        IEnumerable<ThermalTransformationRule> thermalRules = null,
        IEnumerable<CombustionRule> combustionRules = null,
        IEnumerable<FluidSpreadRule> fluidRules = null)
    {
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _reactionRulesByPrimary = new Dictionary<ContentHandle, List<VoxelEnvironmentalReactionRule>>();
        if (reactionRules != null)
        {
            foreach (var rule in reactionRules)
            {
                if (rule == null)
                    continue;
                if (!_reactionRulesByPrimary.TryGetValue(rule.PrimaryReactant, out var list))
                {
                    list = new List<VoxelEnvironmentalReactionRule>();
                    _reactionRulesByPrimary.Add(rule.PrimaryReactant, list);
                }

                list.Add(rule);
            }
        }

        _fallingRules = new Dictionary<ContentHandle, FallingBlockRule>();
        if (fallingRules != null)
        {
            foreach (var rule in fallingRules)
            {
                if (rule == null)
                    continue;
                _fallingRules[rule.FallingVoxel] = rule;
            }
        }

        _thermalRulesBySource = new Dictionary<ContentHandle, List<ThermalTransformationRule>>();
        if (thermalRules != null)
        {
            foreach (var rule in thermalRules)
            {
                if (rule == null)
                    continue;
                if (!_thermalRulesBySource.TryGetValue(rule.SourceVoxel, out var list))
                {
                    list = new List<ThermalTransformationRule>();
                    _thermalRulesBySource.Add(rule.SourceVoxel, list);
                }

                list.Add(rule);
            }
        }

        _combustionRules = new Dictionary<ContentHandle, CombustionRule>();
        if (combustionRules != null)
        {
            foreach (var rule in combustionRules)
            {
                if (rule == null)
                    continue;
                _combustionRules[rule.FlammableVoxel] = rule;
            }
        }

        _fluidRules = new Dictionary<ContentHandle, FluidSpreadRule>();
        if (fluidRules != null)
        {
            foreach (var rule in fluidRules)
            {
                if (rule == null)
                    continue;
                _fluidRules[rule.FluidVoxel] = rule;
            }
        }
    }

    public VoxelGridLayout Layout => _layout;

    public IVoxelBackend Backend => _backend;

    public IReadOnlyCollection<ContentHandle> RegisteredFallingVoxels => _fallingRules.Keys;

    /// <summary>
    /// Null input yields an empty array. Invalid handles are dropped, and valid ones keep input
    /// order, duplicates included. An all-invalid input also returns the shared empty array rather
    /// than a new one.
    /// </summary>
    internal static ContentHandle[] FilterValidHandles(IEnumerable<ContentHandle> handles)
    {
        if (handles == null)
        {
            return Array.Empty<ContentHandle>();
        }

        var list = new List<ContentHandle>();
        foreach (var h in handles)
        {
            if (h.IsValid)
            {
                list.Add(h);
            }
        }

        return list.Count == 0 ? Array.Empty<ContentHandle>() : list.ToArray();
    }

    public bool IsFallingBlock(ContentHandle voxel)
    {
        return _fallingRules.ContainsKey(voxel);
    }

    public bool IsFluid(ContentHandle voxel)
    {
        return _fluidRules.ContainsKey(voxel);
    }

    public bool TryGetFluidRule(ContentHandle voxel, out FluidSpreadRule rule)
    {
        return _fluidRules.TryGetValue(voxel, out rule);
    }

    /// <summary>
    /// Unknown addresses read as distance 0, the same as a spread source.
    /// </summary>
    public int GetFluidDistance(VoxelAddress address)
    {
        return _fluidDistances.TryGetValue(address, out var d) ? d : 0;
    }

    public void RecordFluidDistance(VoxelAddress address, int distance)
    {
        _fluidDistances[address] = distance;
    }

    /// <summary>
    /// Rules are the outer loop and neighbors the inner loop, so the earliest registered rule wins
    /// even if a later rule matches an earlier neighbor. Only the first matching neighbor for that
    /// rule is written. ReplacePrimary writes the center, ReplaceSecondary writes the neighbor, and
    /// ReplaceBoth writes both. Any other target returns true with an empty list.
    /// </summary>
    public bool TryEvaluateReaction(VoxelAddress address, out IReadOnlyList<VoxelWrite> reactionWrites)
    {
        reactionWrites = Array.Empty<VoxelWrite>();

        VoxelValue central = default;
        if (!_backend.TryRead(address, out central) || central.IsEmpty)
            return false;

        if (!_reactionRulesByPrimary.TryGetValue(central.Content, out var rulesForPrimary))
            return false;

        // Overwrites the shared neighbor buffer, so its contents are only valid until the next
        // reaction, thermal or combustion check.
        int count = _layout.GetCardinalNeighbors(address, _neighborBuffer);
        for (int ri = 0; ri < rulesForPrimary.Count; ri++)
        {
            var rule = rulesForPrimary[ri];
            for (int i = 0; i < count; i++)
            {
                var target = _neighborBuffer[i];
                // Neighbors the backend cannot read are treated as non-matching.
                if (!_backend.TryRead(target, out var value) || value.Content != rule.SecondaryReactant)
                    continue;

                var writes = new List<VoxelWrite>();
                if (rule.Target == VoxelReactionTarget.ReplacePrimary || rule.Target == VoxelReactionTarget.ReplaceBoth)
                    writes.Add(new VoxelWrite(address, new VoxelValue(rule.ResultVoxel)));
                if (rule.Target == VoxelReactionTarget.ReplaceSecondary || rule.Target == VoxelReactionTarget.ReplaceBoth)
                    writes.Add(new VoxelWrite(target, new VoxelValue(rule.SecondaryResultVoxel)));

                reactionWrites = writes;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the block exactly one cell down when the cell below is empty or displaceable by the
    /// rule. The source is cleared and the block's value is written below, so displaced content is
    /// overwritten rather than swapped upward.
    /// </summary>
    public bool TryStepFall(VoxelAddress address, out IReadOnlyList<VoxelWrite> fallWrites)
    {
        fallWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;

        if (!_fallingRules.TryGetValue(central.Content, out var fallRule))
            return false;

        // A cell on the bottom edge of the layout cannot fall.
        if (!_layout.TryStepBelow(address, out var below))
            return false;

        if (!_backend.TryRead(below, out var belowValue))
            return false;

        if (belowValue.IsEmpty || fallRule.CanDisplace(belowValue.Content))
        {
            var writes = new List<VoxelWrite>(2);
            writes.Add(new VoxelWrite(address, VoxelValue.Empty));
            writes.Add(new VoxelWrite(below, central));
            fallWrites = writes;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks down at most maxDepth cells while each next cell is empty or displaceable. The walk
    /// stops at the first blocker, unreadable cell or layout edge. For example, with maxDepth 5 and
    /// three open cells above stone, the block lands three cells down. Only the source and final
    /// cell are written, so displaceable cells passed through keep their content. On failure
    /// restingAddress stays equal to address.
    /// </summary>
    public bool TryPlanCompleteFall(VoxelAddress address, int maxDepth, out IReadOnlyList<VoxelWrite> fallWrites, out VoxelAddress restingAddress)
    {
        fallWrites = Array.Empty<VoxelWrite>();
        restingAddress = address;
        if (maxDepth <= 0 || !_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;
        if (!_fallingRules.TryGetValue(central.Content, out var fallRule))
            return false;
        VoxelAddress current = address;
        VoxelAddress bottom = address;
        int depth = 0;
        while (depth < maxDepth && _layout.TryStepBelow(current, out var below))
        {
            if (!_backend.TryRead(below, out var belowValue))
                break;
            if (!belowValue.IsEmpty && !fallRule.CanDisplace(belowValue.Content))
                break;
            bottom = below;
            current = below;
            depth++;
        }

        // No step was taken, so nothing moves.
        if (bottom == address)
            return false;
        restingAddress = bottom;
        fallWrites = new[]
        {
            new VoxelWrite(address, VoxelValue.Empty),
            new VoxelWrite(restingAddress, central)
        };
        return true;
    }

    /// <summary>
    /// Sliding is only tried when the rule allows it and the straight drop is blocked. A bottom
    /// edge or unreadable cell below also counts as no slide. The block moves to the cell
    /// diagonally below the first usable side. The side cell itself is checked for being open but
    /// is not written.
    /// </summary>
    public bool TryStepSlide(VoxelAddress address, out IReadOnlyList<VoxelWrite> slideWrites)
    {
        slideWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;

        if (!_fallingRules.TryGetValue(central.Content, out var fallRule) || !fallRule.AllowDiagonalSlide)
            return false;

        // An element can only slide if it cannot fall straight down.
        if (!_layout.TryStepBelow(address, out var below) || !_backend.TryRead(below, out var belowValue))
        {
            return false;
        }

        if (belowValue.IsEmpty || fallRule.CanDisplace(belowValue.Content))
        {
            return false; // It should fall straight down, not slide.
        }

        // Directions are checked in the fixed order +x, -x, +z, -z, so when several slides are
        // possible the earlier direction always wins.
        int[,] dirs = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };
        for (int i = 0; i < 4; i++)
        {
            int dx = dirs[i, 0];
            int dz = dirs[i, 1];
            if (!_layout.TryStep(address, dx, 0, dz, out var side))
                continue;
            if (!_backend.TryRead(side, out var sideValue))
                continue;

            // Side must be empty or displaceable
            if (!sideValue.IsEmpty && !fallRule.CanDisplace(sideValue.Content))
                continue;

            // The cell diagonally below must also be empty or displaceable; the element moves there
            if (!_layout.TryStepBelow(side, out var sideBelow) || !_backend.TryRead(sideBelow, out var sideBelowValue))
                continue;

            if (sideBelowValue.IsEmpty || fallRule.CanDisplace(sideBelowValue.Content))
            {
                var writes = new[]
                {
                    new VoxelWrite(address, VoxelValue.Empty),
                    new VoxelWrite(sideBelow, central)
                };
                slideWrites = writes;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces only the center cell with the first registered rule's result whose trigger content
    /// is on any face neighbor; the neighbor is left unchanged.
    /// </summary>
    public bool TryEvaluateThermal(VoxelAddress address, out IReadOnlyList<VoxelWrite> thermalWrites)
    {
        thermalWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;

        if (!_thermalRulesBySource.TryGetValue(central.Content, out var rules))
            return false;

        int count = _layout.GetCardinalNeighbors(address, _neighborBuffer);
        for (int ri = 0; ri < rules.Count; ri++)
        {
            var rule = rules[ri];
            for (int i = 0; i < count; i++)
            {
                var target = _neighborBuffer[i];
                if (!_backend.TryRead(target, out var neighbor))
                    continue;
                if (neighbor.Content != rule.TriggerVoxel)
                    continue;

                thermalWrites = new[]
                {
                    new VoxelWrite(address, new VoxelValue(rule.ResultVoxel))
                };
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The cell turns into the rule's result when at least one neighbor is an ignition source and
    /// none is an extinguisher.
    /// </summary>
    public bool TryEvaluateCombustion(VoxelAddress address, out IReadOnlyList<VoxelWrite> combustionWrites)
    {
        combustionWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;

        if (!_combustionRules.TryGetValue(central.Content, out var rule))
            return false;

        int count = _layout.GetCardinalNeighbors(address, _neighborBuffer);
        bool hasIgnitionSource = false;
        bool hasExtinguisher = false;

        for (int i = 0; i < count; i++)
        {
            var target = _neighborBuffer[i];
            if (!_backend.TryRead(target, out var neighbor))
                continue;

            if (rule.IsExtinguisher(neighbor.Content))
            {
                hasExtinguisher = true;
                // An extinguisher vetoes ignition outright. For example, if an ignition neighbor
                // comes first and an extinguisher second, the flag set earlier is ignored and
                // nothing burns.
                break;
            }

            if (rule.IsIgnitionSource(neighbor.Content))
            {
                hasIgnitionSource = true;
            }
        }

        if (hasIgnitionSource && !hasExtinguisher)
        {
            combustionWrites = new[]
            {
                new VoxelWrite(address, new VoxelValue(rule.ResultVoxel))
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// Falling takes priority: the fluid is copied into the cell below and its distance resets to
    /// 0. Otherwise it is copied into every open horizontal neighbor at distance current+1. The
    /// source cell is never cleared. With MaxSpreadDistance 3, a source at 0 reaches cells at 1, 2
    /// and 3, and cells at 3 spread no further. Whether a cell is open is left to
    /// CanDisplaceOrFill, empty cells included.
    /// </summary>
    public bool TryStepFluidFlow(VoxelAddress address, out IReadOnlyList<VoxelWrite> fluidWrites)
    {
        fluidWrites = Array.Empty<VoxelWrite>();

        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
        {
            // An emptied cell loses its distance entry so a later fluid placed there starts from
            // 0; a non-empty non-fluid cell keeps any entry it had.
            _fluidDistances.Remove(address);
            return false;
        }

        if (!_fluidRules.TryGetValue(central.Content, out var rule))
            return false;

        // 1. Priority: Flow Downward
        if (_layout.TryStepBelow(address, out var below) && _backend.TryRead(below, out var belowValue) && rule.CanDisplaceOrFill(belowValue.Content))
        {
            _fluidDistances[below] = 0;
            fluidWrites = new[] { new VoxelWrite(below, central) };
            return true;
        }

        // 2. Spread Horizontally
        int currentDistance = _fluidDistances.TryGetValue(address, out var dist) ? dist : 0;
        if (currentDistance >= rule.MaxSpreadDistance)
        {
            return false; // Has reached the maximum limit of horizontal propagation
        }

        // Unlike downward flow, horizontal spread can return several writes, one per open side.
        var horizontalWrites = new List<VoxelWrite>();
        int[,] dirs = { { 0, 1 }, { 0, -1 }, { 1, 0 }, { -1, 0 } };

        for (int i = 0; i < 4; i++)
        {
            int dx = dirs[i, 0];
            int dz = dirs[i, 1];
            if (!_layout.TryStep(address, dx, 0, dz, out var side))
                continue;

            if (!_backend.TryRead(side, out var sideValue))
                continue;

            if (rule.CanDisplaceOrFill(sideValue.Content))
            {
                _fluidDistances[side] = currentDistance + 1;
                horizontalWrites.Add(new VoxelWrite(side, central));
            }
        }

        if (horizontalWrites.Count > 0)
        {
            fluidWrites = horizontalWrites;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Repeats TryStepFluidFlow's checks without producing writes or touching the distance map. A
    /// true result means a flow step would currently succeed.
    /// </summary>
    public bool CanFluidFlowFurther(VoxelAddress address)
    {
        if (!_backend.TryRead(address, out var central) || central.IsEmpty)
            return false;

        if (!_fluidRules.TryGetValue(central.Content, out var rule))
            return false;

        if (_layout.TryStepBelow(address, out var below) && _backend.TryRead(below, out var belowValue) && rule.CanDisplaceOrFill(belowValue.Content))
        {
            return true;
        }

        int currentDistance = _fluidDistances.TryGetValue(address, out var dist) ? dist : 0;
        if (currentDistance >= rule.MaxSpreadDistance)
        {
            return false;
        }

        int[,] dirs = { { 0, 1 }, { 0, -1 }, { 1, 0 }, { -1, 0 } };
        for (int i = 0; i < 4; i++)
        {
            if (_layout.TryStep(address, dirs[i, 0], 0, dirs[i, 1], out var side) &&
                _backend.TryRead(side, out var sideValue) &&
                rule.CanDisplaceOrFill(sideValue.Content))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each candidate tries fall, slide, reaction, combustion, thermal and fluid flow in that
    /// order, and the first that yields writes is used. All checks read the unchanged backend, so
    /// every candidate sees the state from before this pass. A cell gets at most one write per
    /// pass. A null candidate list returns 0 with an empty list. The return value equals the number
    /// of writes.
    /// </summary>
    public int SimulateCandidates(IEnumerable<VoxelAddress> candidateAddresses, out IReadOnlyList<VoxelWrite> writes)
    {
        var allWrites = new List<VoxelWrite>();
        // Addresses that already received a write this pass; later candidates at these addresses
        // are skipped, and later writes to them are dropped.
        var resolvedAddresses = new HashSet<VoxelAddress>();

        if (candidateAddresses != null)
        {
            foreach (var address in candidateAddresses)
            {
                // A duplicate candidate is only skipped if an earlier evaluation actually wrote
                // its cell; otherwise it is evaluated again.
                if (resolvedAddresses.Contains(address))
                    continue;

                if (TryStepFall(address, out var fallWrites))
                {
                    // A move touching a cell already written this pass is skipped whole.
                    if (AnyResolved(fallWrites, resolvedAddresses))
                        continue;
                    // Moves are all-or-nothing so a source is never cleared without its
                    // destination being written, nor the reverse.
                    foreach (var w in fallWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                    // Once a block moves, the remaining dynamics are not tried for that address.
                    continue;
                }

                if (TryStepSlide(address, out var slideWrites))
                {
                    if (AnyResolved(slideWrites, resolvedAddresses))
                        continue;
                    foreach (var w in slideWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                    continue;
                }

                // Reaction, combustion, thermal and fluid writes are kept one by one. For example,
                // a ReplaceBoth reaction whose neighbor was already written still writes the
                // center.
                if (TryEvaluateReaction(address, out var reactionWrites))
                {
                    foreach (var w in reactionWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                    continue;
                }

                if (TryEvaluateCombustion(address, out var combustionWrites))
                {
                    foreach (var w in combustionWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                    continue;
                }

                if (TryEvaluateThermal(address, out var thermalWrites))
                {
                    foreach (var w in thermalWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                    continue;
                }

                // Fluid distances recorded by this call stay even if some of its writes are
                // dropped here.
                if (TryStepFluidFlow(address, out var hydraulicWrites))
                {
                    foreach (var w in hydraulicWrites)
                    {
                        if (resolvedAddresses.Add(w.Address))
                        {
                            allWrites.Add(w);
                        }
                    }
                }
            }
        }

        writes = allWrites;
        return allWrites.Count;
    }

    /// <summary>
    /// Returns true as soon as any write in the move targets an address already claimed this pass.
    /// </summary>
    private static bool AnyResolved(IReadOnlyList<VoxelWrite> moveWrites, HashSet<VoxelAddress> resolved)
    {
        foreach (var w in moveWrites)
        {
            if (resolved.Contains(w.Address))
                return true;
        }

        return false;
    }
}
