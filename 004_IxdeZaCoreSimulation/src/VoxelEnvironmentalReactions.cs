/*
 * Allocates crop-instance and farm work-order IDs and defines immutable rules for voxel reactions,
 * falling blocks, thermal changes, combustion and fluid spread. Each allocator keeps a high-water
 * mark. Allocate hands out the value just above it, and Reserve raises it past IDs that already
 * exist so later allocations skip them. Rule constructors reject invalid required handles, raise
 * zero tick counts and non-positive distances to 1, and wrap optional handle lists in read-only
 * collections. Membership checks scan those lists linearly and differ on invalid handles: the
 * falling and fluid rules return true, while combustion returns false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class CropInstanceIdAllocator {
    /// <summary>
    /// Last ID handed out or reserved. Zero means none yet, so the first Allocate from a fresh
    /// allocator returns 1.
    /// </summary>
    private ulong _highWaterMark;

    public CropInstanceIdAllocator(ulong highWaterMark = 0UL) {
        _highWaterMark = highWaterMark;
    }

    public ulong HighWaterMark => _highWaterMark;

    public CropInstanceId Allocate() {
        // The check runs before the increment, so exhaustion throws and leaves the mark unchanged
        // instead of wrapping to zero.
        if (_highWaterMark == ulong.MaxValue) {
            throw new OverflowException("Crop instance ID space is exhausted.");
        }

        _highWaterMark++;
        return new CropInstanceId(_highWaterMark);
    }

    /// <summary>
    /// Only raises the mark. With the mark at 3, reserving 7 makes the next Allocate return 8,
    /// while reserving 2 changes nothing.
    /// </summary>
    public void Reserve(CropInstanceId id) {
        if (!id.IsValid) {
            throw new ArgumentException("Crop instance ID must be valid.", nameof(id));
        }

        if (id.Value > _highWaterMark) {
            _highWaterMark = id.Value;
        }
    }
}

public sealed class FarmWorkOrderIdAllocator {
    /// <summary>
    /// Same high-water-mark scheme as the crop allocator: zero means none issued, and IDs start at
    /// 1.
    /// </summary>
    private ulong _highWaterMark;

    public FarmWorkOrderIdAllocator(ulong highWaterMark = 0UL) {
        _highWaterMark = highWaterMark;
    }

    public ulong HighWaterMark => _highWaterMark;

    public FarmWorkOrderId Allocate() {
        if (_highWaterMark == ulong.MaxValue) {
            throw new OverflowException("Farm work-order ID space is exhausted.");
        }

        _highWaterMark++;
        return new FarmWorkOrderId(_highWaterMark);
    }

    /// <summary>
    /// Raises the mark to an existing ID so later Allocate calls do not hand it out again. Lower
    /// IDs leave it unchanged.
    /// </summary>
    public void Reserve(FarmWorkOrderId id) {
        if (!id.IsValid) {
            throw new ArgumentException("Farm work-order ID must be valid.", nameof(id));
        }

        if (id.Value > _highWaterMark) {
            _highWaterMark = id.Value;
        }
    }
}

/// <summary>
/// Immutable pairing of two reactants with a result. Target is stored as given for callers to
/// interpret.
/// </summary>
public sealed class VoxelEnvironmentalReactionRule {
    public VoxelEnvironmentalReactionRule(
        ContentHandle primaryReactant,
        ContentHandle secondaryReactant,
        ContentHandle resultVoxel,
        VoxelReactionTarget target = VoxelReactionTarget.ReplacePrimary,
        ContentHandle secondaryResultVoxel = default) {
        if (!primaryReactant.IsValid) {
            throw new ArgumentException("Primary reactant must be valid.", nameof(primaryReactant));
        }

        if (!secondaryReactant.IsValid) {
            throw new ArgumentException("Secondary reactant must be valid.", nameof(secondaryReactant));
        }

        if (!resultVoxel.IsValid) {
            throw new ArgumentException("Result voxel must be valid.", nameof(resultVoxel));
        }

        PrimaryReactant = primaryReactant;
        SecondaryReactant = secondaryReactant;
        ResultVoxel = resultVoxel;
        Target = target;
        // When the given secondary result is not valid, ResultVoxel is used for it too, so
        // SecondaryResultVoxel is always a valid handle.
        SecondaryResultVoxel = secondaryResultVoxel.IsValid ? secondaryResultVoxel : resultVoxel;
    }

    public ContentHandle PrimaryReactant { get; }
    public ContentHandle SecondaryReactant { get; }
    public ContentHandle ResultVoxel { get; }
    public ContentHandle SecondaryResultVoxel { get; }
    public VoxelReactionTarget Target { get; }
}

public sealed class FallingBlockRule {
    public FallingBlockRule(
        ContentHandle fallingVoxel,
        bool displacesFluid = true,
        IEnumerable<ContentHandle>? replaceableFluids = null,
        bool allowDiagonalSlide = false) {
        if (!fallingVoxel.IsValid) {
            throw new ArgumentException("Falling voxel must be valid.", nameof(fallingVoxel));
        }

        FallingVoxel = fallingVoxel;
        DisplacesFluid = displacesFluid;
        AllowDiagonalSlide = allowDiagonalSlide;
        // The replaceable-fluid handles pass through FilterValidHandles and are wrapped read-only,
        // so the rule does not expose a mutable list.
        ReplaceableFluids = Array.AsReadOnly(VoxelDynamicSimulationAuthority.FilterValidHandles(replaceableFluids));
    }

    public ContentHandle FallingVoxel { get; }
    public bool DisplacesFluid { get; }
    public bool AllowDiagonalSlide { get; }
    public ReadOnlyCollection<ContentHandle> ReplaceableFluids { get; }

    /// <summary>
    /// The invalid-handle check comes first, so an invalid voxel counts as displaceable even when
    /// DisplacesFluid is false. A valid voxel passes only if DisplacesFluid is set and the voxel is
    /// in ReplaceableFluids. An empty list therefore rejects every valid voxel.
    /// </summary>
    public bool CanDisplace(ContentHandle voxel) {
        if (!voxel.IsValid) {
            return true;
        }

        if (!DisplacesFluid) {
            return false;
        }

        for (var index = 0; index < ReplaceableFluids.Count; index++) {
            if (ReplaceableFluids[index] == voxel) {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// All three handles are required. Unlike the reaction rule, there is no optional second result.
/// </summary>
public sealed class ThermalTransformationRule {
    public ThermalTransformationRule(ContentHandle sourceVoxel, ContentHandle triggerVoxel, ContentHandle resultVoxel) {
        if (!sourceVoxel.IsValid) {
            throw new ArgumentException("Source voxel must be valid.", nameof(sourceVoxel));
        }

        if (!triggerVoxel.IsValid) {
            throw new ArgumentException("Trigger voxel must be valid.", nameof(triggerVoxel));
        }

        if (!resultVoxel.IsValid) {
            throw new ArgumentException("Result voxel must be valid.", nameof(resultVoxel));
        }

        SourceVoxel = sourceVoxel;
        TriggerVoxel = triggerVoxel;
        ResultVoxel = resultVoxel;
    }

    public ContentHandle SourceVoxel { get; }
    public ContentHandle TriggerVoxel { get; }
    public ContentHandle ResultVoxel { get; }
}

public sealed class CombustionRule {
    public CombustionRule(
        ContentHandle flammableVoxel,
        ContentHandle resultVoxel,
        IEnumerable<ContentHandle> ignitionSources,
        IEnumerable<ContentHandle>? extinguishingFluids = null,
        uint burnDurationTicks = 1) {
        // Only the flammable voxel is checked here. The result handle is stored as passed.
        if (!flammableVoxel.IsValid) {
            throw new ArgumentException("Flammable voxel must be valid.", nameof(flammableVoxel));
        }

        FlammableVoxel = flammableVoxel;
        ResultVoxel = resultVoxel;
        // A zero duration becomes 1, so a burn always lasts at least one tick.
        BurnDurationTicks = burnDurationTicks == 0 ? 1U : burnDurationTicks;
        IgnitionSources = Array.AsReadOnly(VoxelDynamicSimulationAuthority.FilterValidHandles(ignitionSources));
        ExtinguishingFluids = Array.AsReadOnly(VoxelDynamicSimulationAuthority.FilterValidHandles(extinguishingFluids));
    }

    public ContentHandle FlammableVoxel { get; }
    public ContentHandle ResultVoxel { get; }
    public uint BurnDurationTicks { get; }
    public ReadOnlyCollection<ContentHandle> IgnitionSources { get; }
    public ReadOnlyCollection<ContentHandle> ExtinguishingFluids { get; }

    /// <summary>
    /// An invalid handle never ignites. Otherwise the answer is true only if the handle appears in
    /// IgnitionSources.
    /// </summary>
    public bool IsIgnitionSource(ContentHandle voxel) {
        if (!voxel.IsValid) {
            return false;
        }

        for (var index = 0; index < IgnitionSources.Count; index++) {
            if (IgnitionSources[index] == voxel) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An invalid handle never extinguishes. An empty extinguisher list makes every voxel return
    /// false.
    /// </summary>
    public bool IsExtinguisher(ContentHandle voxel) {
        if (!voxel.IsValid) {
            return false;
        }

        for (var index = 0; index < ExtinguishingFluids.Count; index++) {
            if (ExtinguishingFluids[index] == voxel) {
                return true;
            }
        }

        return false;
    }
}

public sealed class FluidSpreadRule {
    public FluidSpreadRule(
        ContentHandle fluidVoxel,
        uint viscosityTicks = 1,
        int maxSpreadDistance = 5,
        IEnumerable<ContentHandle>? replaceableVoxels = null) {
        if (!fluidVoxel.IsValid) {
            throw new ArgumentException("Fluid voxel must be valid.", nameof(fluidVoxel));
        }

        FluidVoxel = fluidVoxel;
        // Zero viscosity becomes 1 so the tick interval is never zero.
        ViscosityTicks = viscosityTicks == 0 ? 1U : viscosityTicks;
        // Any non-positive distance is raised to 1. For example, -3 or 0 gives 1, and 5 stays 5.
        MaxSpreadDistance = maxSpreadDistance > 0 ? maxSpreadDistance : 1;
        ReplaceableVoxels = Array.AsReadOnly(VoxelDynamicSimulationAuthority.FilterValidHandles(replaceableVoxels));
    }

    public ContentHandle FluidVoxel { get; }
    public uint ViscosityTicks { get; }
    public int MaxSpreadDistance { get; }
    public ReadOnlyCollection<ContentHandle> ReplaceableVoxels { get; }

    /// <summary>
    /// An invalid handle always counts as fillable. A valid voxel counts only if it is listed in
    /// ReplaceableVoxels, with no flag to turn this off as the falling rule has.
    /// </summary>
    public bool CanDisplaceOrFill(ContentHandle voxel) {
        if (!voxel.IsValid) {
            return true;
        }

        for (var index = 0; index < ReplaceableVoxels.Count; index++) {
            if (ReplaceableVoxels[index] == voxel) {
                return true;
            }
        }

        return false;
    }
}
