/*
 * Declares template placement status codes, an internal record of how far a template capture check
 * got, and a delegate for creating a timed projectile item authority. Several diagnostic values
 * come with a matching Has flag. A zeroed default alone cannot show whether such a field was ever
 * set.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum TemplatePlacementStatus : int
{
    /// <summary>
    /// Invalid is zero, so a default TemplatePlacementStatus reports Invalid rather than a success.
    /// </summary>
    Invalid = 0,
    Prepared,
    Applied,
    NotReady,
    Conflict,
    InsufficientMaterials,
    BackendRejected,
    InventoryFull,
    Ready = Prepared,
    Accepted = Applied,
    StaleContent = Conflict
}

/// <summary>
/// In a new instance every field is zero: Point reads NotEvaluated, Status reads Invalid and every
/// Has flag is false.
/// </summary>
internal struct TemplateCaptureDiagnostic
{
    internal ulong AcceptedSequence;
    internal uint InventoryRevision;
    internal int SelectedSlot;
    internal VoxelTemplatePlanStatus PlannerStatus;
    internal VoxelTemplatePlanStatus ReadStatus;
    internal InventoryMutationError ExchangeError;
    internal TemplatePlacementStatus Status;
    internal TemplateCapturePoint Point;
    internal TemplateCapturePoint ReadPoint;
    internal bool HasPlannerStatus;
    internal bool HasReadStatus;
    internal bool HasExchangeError;
    internal bool HasAcceptedSequence;
    internal bool HasInventory;
    internal bool HasBindingCurrent;
    internal bool BindingCurrent;
    internal bool HasReturnedStatus;
}

internal enum TemplateCapturePoint : byte
{
    NotEvaluated = 0,
    Prepared,
    Reconciliation,
    MutationReservation,
    Input,
    Sequence,
    ReceiptCapacity,
    InventorySlots,
    SnapshotBinding,
    SnapshotSlots,
    BackendReady,
    ReadyBinding,
    ReadySlots,
    InventorySnapshot,
    InventorySelection,
    SelectedItem,
    PlanBackendReady,
    PlanBinding,
    PlanSlots,
    PlanInventory,
    Range,
    Planner,
    PlanRevision,
    InventoryExchange,
    FinalRange,
    FinalCreative,
    FinalReadValidation,
    FinalRevision,
    RevisionAdmission,
    RevisionReadValidation,
    RevisionCurrent,
    CaptureBinding,
    CaptureRange,
    CaptureCreative,
    CaptureReadValidation,
    CaptureRevision,
    CaptureBindingAfterRead,
    BackendPreparation
}

/// <summary>
/// Returns a CoreMemoryStatus and hands the authority back through an out parameter. Callers that
/// omit the trailing arguments get 1024 projectiles, 20 ticks per second and 256 motion steps.
/// </summary>
public delegate CoreMemoryStatus TimedProjectileRawRetirementFactory(
    IxdeZa.Core.Content.ActiveWorldPackSet pack,
    InventoryStore inventories,
    AbilityAuthority actors,
    ContentHandle health,
    System.Collections.Generic.IEnumerable<TimedProjectileItemDefinition> items,
    ITimedProjectileLaunchQuery world,
        out TimedProjectileItemAuthority authority,
        int maximumProjectiles = 1024,
        uint ticksPerSecond = 20u,
        int maximumMotionSteps = 256);
