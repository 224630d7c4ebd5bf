/*
 * Holds immutable crop state for one planted plot, read-only rule objects for four flora growth
 * kinds (surface spread, spore fungus, columnar, hanging vine), and a mutable tracker for one
 * growing flora instance. Every CropState change goes through a With* method that builds a new
 * instance, so callers must store the returned object in place of the old one. The rule
 * constructors reject invalid required voxel handles, clamp numeric settings, and pass handle
 * lists through VoxelDynamicSimulationAuthority.FilterValidHandles before wrapping them read-only.
 * Their Is* checks are linear scans that return false for an invalid handle. FloraInstanceTracker
 * is the one type here whose values callers change in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Tiny deterministic crop lifecycle.
    /// </summary>
    public sealed class CropState
    {
        /// <summary>
        /// Convenience constructor that chains to the full one with Normal quality, the default
        /// work order and an empty care set; CareCount is derived from the flag, so careAccepted
        /// true gives CareCount 1 and false gives 0.
        /// </summary>
        public CropState(
            CropInstanceId id,
            EntityId owner,
            VoxelAddress address,
            ContentHandle crop,
            CropStage stage,
            uint stageStartedTick,
            bool careAccepted = false)
            : this(id, owner, address, crop, stage, stageStartedTick, careAccepted, CropQuality.Normal, careAccepted ? 1 : 0, default)
        {
        }

        public CropState(
            CropInstanceId id,
            EntityId owner,
            VoxelAddress address,
            ContentHandle crop,
            CropStage stage,
            uint stageStartedTick,
            bool careAccepted,
            CropQuality quality,
            int careCount,
            FarmWorkOrderId workOrderId,
            IEnumerable<ContentHandle>? acceptedCareInStage = null)
        {
            // Only the id and owner are validated; address, crop and stage are stored as given.
            if (!id.IsValid) throw new ArgumentException("Crop ID must be valid.", nameof(id));
            if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
            Id = id;
            Owner = owner;
            Address = address;
            Crop = crop;
            Stage = stage;
            StageStartedTick = stageStartedTick;
            CareAccepted = careAccepted;
            // A zero-valued quality is replaced by Normal, so a default(CropQuality) passed in is
            // never stored.
            Quality = quality == 0 ? CropQuality.Normal : quality;
            // Negative counts are clamped, so careCount -3 becomes 0.
            CareCount = Math.Max(0, careCount);
            WorkOrderId = workOrderId;
            // The incoming handles are always copied into a new set, so no two CropState instances
            // share one set, even when a With* method passes its own set along.
            _acceptedCareInStage = acceptedCareInStage != null ? new HashSet<ContentHandle>(acceptedCareInStage) : new HashSet<ContentHandle>();
        }

        public CropInstanceId Id { get; }
        public EntityId Owner { get; }
        public VoxelAddress Address { get; }
        public ContentHandle Crop { get; }
        public CropStage Stage { get; }
        public uint StageStartedTick { get; }
        public bool CareAccepted { get; }
        public CropQuality Quality { get; }
        public int CareCount { get; }
        public FarmWorkOrderId WorkOrderId { get; }
        /// <summary>
        /// Care actions accepted during the current stage; adding the same handle twice leaves a
        /// single entry.
        /// </summary>
        private readonly HashSet<ContentHandle> _acceptedCareInStage;

        /// <summary>
        /// Exposes the instance's own set through a read-only interface rather than a copy.
        /// </summary>
        public IReadOnlyCollection<ContentHandle> AcceptedCareInStage => _acceptedCareInStage;

        public bool HasCareActionInStage(ContentHandle action) => _acceptedCareInStage.Contains(action);

        /// <summary>
        /// A stage change resets CareAccepted to false and starts an empty care set, but keeps
        /// Quality and CareCount, so the care count keeps adding up across stages.
        /// </summary>
        public CropState WithStage(CropStage newStage, uint tick) => new CropState(Id, Owner, Address, Crop, newStage, tick, false, Quality, CareCount, WorkOrderId);
        /// <summary>
        /// Sets the flag only; no action is recorded and CareCount is unchanged.
        /// </summary>
        public CropState WithCareAccepted() => new CropState(Id, Owner, Address, Crop, Stage, StageStartedTick, true, Quality, CareCount, WorkOrderId, _acceptedCareInStage);
        /// <summary>
        /// Adds the action to a fresh copy of the set and always increments CareCount, even when
        /// the action is already present: count 2 with action X recorded, then X again, gives count
        /// 3 with the set unchanged.
        /// </summary>
        public CropState WithCareAction(ContentHandle action, CropQuality quality) => new CropState(Id, Owner, Address, Crop, Stage, StageStartedTick, true, quality, CareCount + 1, WorkOrderId, new HashSet<ContentHandle>(_acceptedCareInStage) { action });
        /// <summary>
        /// Replanting resets the stage to Seedling, quality to Normal, care count to 0 and the care
        /// set to empty; the work order becomes the default unless one is supplied.
        /// </summary>
        public CropState WithCrop(ContentHandle crop, uint tick, FarmWorkOrderId workOrderId = default) => new CropState(Id, Owner, Address, crop, CropStage.Seedling, tick, false, CropQuality.Normal, 0, workOrderId);
        /// <summary>
        /// Replaces only the work order; stage, care flag, quality, count and care set carry over.
        /// </summary>
        public CropState WithWorkOrder(FarmWorkOrderId workOrder) => new CropState(Id, Owner, Address, Crop, Stage, StageStartedTick, CareAccepted, Quality, CareCount, workOrder, _acceptedCareInStage);
    }

    public sealed class SurfaceSpreadFloraRule
    {
        public SurfaceSpreadFloraRule(
            ContentHandle sourceFloraVoxel,
            ContentHandle targetSubstrateVoxel,
            ContentHandle spreadResultVoxel,
            ContentHandle smotherRevertVoxel = default,
            bool requiresLight = true,
            bool requiresNeighborWater = false)
        {
            if (!sourceFloraVoxel.IsValid) throw new ArgumentException("Source flora voxel must be valid.", nameof(sourceFloraVoxel));
            if (!targetSubstrateVoxel.IsValid) throw new ArgumentException("Target substrate voxel must be valid.", nameof(targetSubstrateVoxel));
            if (!spreadResultVoxel.IsValid) throw new ArgumentException("Spread result voxel must be valid.", nameof(spreadResultVoxel));

            SourceFloraVoxel = sourceFloraVoxel;
            TargetSubstrateVoxel = targetSubstrateVoxel;
            SpreadResultVoxel = spreadResultVoxel;
            // When no valid smother voxel is given, smothered spread reverts to the target
            // substrate.
            SmotherRevertVoxel = smotherRevertVoxel.IsValid ? smotherRevertVoxel : targetSubstrateVoxel;
            RequiresLight = requiresLight;
            RequiresNeighborWater = requiresNeighborWater;
        }

        public ContentHandle SourceFloraVoxel { get; }
        public ContentHandle TargetSubstrateVoxel { get; }
        public ContentHandle SpreadResultVoxel { get; }
        public ContentHandle SmotherRevertVoxel { get; }
        public bool RequiresLight { get; }
        public bool RequiresNeighborWater { get; }
    }

    public sealed class SporeFungusFloraRule
    {
        public SporeFungusFloraRule(
            ContentHandle fungusVoxel,
            IEnumerable<ContentHandle> organicSubstrates,
            bool requiresShade = true,
            int sporeSpreadRadius = 2)
        {
            if (!fungusVoxel.IsValid) throw new ArgumentException("Fungus voxel must be valid.", nameof(fungusVoxel));

            FungusVoxel = fungusVoxel;
            RequiresShade = requiresShade;
            // Radius is at least 1, so 0 or -2 both become 1.
            SporeSpreadRadius = Math.Max(1, sporeSpreadRadius);
            OrganicSubstrates = new ReadOnlyCollection<ContentHandle>(VoxelDynamicSimulationAuthority.FilterValidHandles(organicSubstrates));
        }

        public ContentHandle FungusVoxel { get; }
        public bool RequiresShade { get; }
        public int SporeSpreadRadius { get; }
        public ReadOnlyCollection<ContentHandle> OrganicSubstrates { get; }

        public bool IsValidSubstrate(ContentHandle voxel)
        {
            if (!voxel.IsValid) return false;
            for (int i = 0; i < OrganicSubstrates.Count; i++)
            {
                if (OrganicSubstrates[i] == voxel) return true;
            }
            return false;
        }
    }

    public sealed class ColumnarFloraRule
    {
        public ColumnarFloraRule(
            ContentHandle floraVoxel,
            IEnumerable<ContentHandle> validFoundationSoils,
            int maxHeight = 3,
            uint growthDurationTicks = 100,
            bool requiresAdjacentWater = false,
            bool disallowsAdjacentSolid = false,
            IEnumerable<ContentHandle>? waterVoxels = null)
        {
            if (!floraVoxel.IsValid) throw new ArgumentException("Flora voxel must be valid.", nameof(floraVoxel));
            // A height below 1 throws, whereas a zero growth duration is corrected instead of
            // rejected.
            if (maxHeight < 1) throw new ArgumentOutOfRangeException(nameof(maxHeight));

            FloraVoxel = floraVoxel;
            MaxHeight = maxHeight;
            // A zero duration becomes 1, so one growth step never takes fewer than one tick.
            GrowthDurationTicks = growthDurationTicks > 0 ? growthDurationTicks : 1u;
            RequiresAdjacentWater = requiresAdjacentWater;
            DisallowsAdjacentSolid = disallowsAdjacentSolid;
            
            var soilList = VoxelDynamicSimulationAuthority.FilterValidHandles(validFoundationSoils);
            ValidFoundationSoils = new ReadOnlyCollection<ContentHandle>(soilList);
            
            var waterList = VoxelDynamicSimulationAuthority.FilterValidHandles(waterVoxels);
            WaterVoxels = new ReadOnlyCollection<ContentHandle>(waterList);
        }

        public ContentHandle FloraVoxel { get; }
        public int MaxHeight { get; }
        public uint GrowthDurationTicks { get; }
        public bool RequiresAdjacentWater { get; }
        public bool DisallowsAdjacentSolid { get; }
        public ReadOnlyCollection<ContentHandle> ValidFoundationSoils { get; }
        public ReadOnlyCollection<ContentHandle> WaterVoxels { get; }

        /// <summary>
        /// Membership test by linear scan over the foundation soils; an invalid handle returns
        /// false before the scan.
        /// </summary>
        public bool IsValidSoil(ContentHandle voxel)
        {
            if (!voxel.IsValid) return false;
            for (int i = 0; i < ValidFoundationSoils.Count; i++)
            {
                if (ValidFoundationSoils[i] == voxel) return true;
            }
            return false;
        }

        /// <summary>
        /// Same scan over the configured water voxels.
        /// </summary>
        public bool IsWater(ContentHandle voxel)
        {
            if (!voxel.IsValid) return false;
            for (int i = 0; i < WaterVoxels.Count; i++)
            {
                if (WaterVoxels[i] == voxel) return true;
            }
            return false;
        }
    }

    public sealed class HangingVineFloraRule
    {
        public HangingVineFloraRule(
            ContentHandle vineVoxel,
            IEnumerable<ContentHandle> solidAnchorVoxels,
            int maxHangLength = 5,
            uint growthDurationTicks = 80)
        {
            if (!vineVoxel.IsValid) throw new ArgumentException("Vine voxel must be valid.", nameof(vineVoxel));
            // A length below 1 throws, while a zero growth duration is corrected to 1.
            if (maxHangLength < 1) throw new ArgumentOutOfRangeException(nameof(maxHangLength));

            VineVoxel = vineVoxel;
            MaxHangLength = maxHangLength;
            GrowthDurationTicks = growthDurationTicks > 0 ? growthDurationTicks : 1u;
            SolidAnchorVoxels = new ReadOnlyCollection<ContentHandle>(VoxelDynamicSimulationAuthority.FilterValidHandles(solidAnchorVoxels));
        }

        public ContentHandle VineVoxel { get; }
        public int MaxHangLength { get; }
        public uint GrowthDurationTicks { get; }
        public ReadOnlyCollection<ContentHandle> SolidAnchorVoxels { get; }

        /// <summary>
        /// Linear scan over the anchor voxels; an invalid handle is never an anchor.
        /// </summary>
        public bool IsAnchor(ContentHandle voxel)
        {
            if (!voxel.IsValid) return false;
            for (int i = 0; i < SolidAnchorVoxels.Count; i++)
            {
                if (SolidAnchorVoxels[i] == voxel) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Mutable per-instance record: LastGrowthTick and CurrentHeight have public setters, so the
    /// caller that advances growth updates them in place, and nothing here bounds the height.
    /// </summary>
    public sealed class FloraInstanceTracker
    {
        public FloraInstanceTracker(VoxelAddress rootAddress, ContentHandle floraVoxel, uint plantedTick)
        {
            RootAddress = rootAddress;
            FloraVoxel = floraVoxel;
            PlantedTick = plantedTick;
            // The last growth tick begins at planting, so the first growth interval is counted
            // from the planted tick.
            LastGrowthTick = plantedTick;
            // Height starts at 1 rather than 0 when the tracker is created.
            CurrentHeight = 1;
        }

        public VoxelAddress RootAddress { get; }
        public ContentHandle FloraVoxel { get; }
        public uint PlantedTick { get; }
        public uint LastGrowthTick { get; set; }
        public int CurrentHeight { get; set; }
    }
}
