/*
 * Declares the outcome and phase codes for ability decisions, and the read-only world queries an
 * ability check can make. Many status names are aliases that share a number with an earlier
 * member. Aliases compare equal, so two of them cannot be separate case labels in one switch.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum AbilityResultStatus : byte
{
    /// <summary>
    /// Zero is Unknown, so a default or unset AbilityResultStatus reads as Unknown rather than
    /// Accepted.
    /// </summary>
    Unknown = 0,
    Accepted,
    UnsupportedSchema,
    UnknownActor,
    UnknownAbility,
    AbilityLocked,
    StaleActorRevision,
    StaleTargetRevision,
    InvalidTarget,
    OutOfRange,
    LineOfSightBlocked,
    InsufficientResource,
    CooldownActive,
    CastInProgress,
    UnsupportedEffect,
    Rejected,
    TargetMissing,
    Unspecified = Unknown,
    OwnerNotFound = UnknownActor,
    ProviderMissing = UnknownAbility,
    NotUnlocked = AbilityLocked,
    StaleAbilityRevision = StaleActorRevision,
    NotReady = StaleActorRevision,
    EventMismatch = StaleTargetRevision,
    InsufficientMana = InsufficientResource,
    OnCooldown = CooldownActive,
    ActorBusy = CastInProgress,
    Blocked = LineOfSightBlocked,
    TargetOutOfRange = OutOfRange,
    TargetOutsideScope = InvalidTarget,
    InvalidImpact = Rejected
}

public enum AbilityDecisionPhase : byte
{
    /// <summary>
    /// Phases start at 1, so default(AbilityDecisionPhase) matches no named member.
    /// </summary>
    Request = 1,
    CastCompletion = 2,
    ProjectileImpact = 3,
    Prepare = Request,
    Resolve = CastCompletion,
    Impact = ProjectileImpact
}

/// <summary>
/// Derived decision/state gathered by host adapters without mutating authority.
/// </summary>
public interface IAbilityWorldQuery
{
    bool IsLegalEntityTarget(EntityId sourceActor, EntityId targetActor, ContentHandle ability);

    bool HasLineOfSight(EntityId sourceActor, AbilityVector origin, AbilityTarget target,
        AbilityVector resolvedPosition);

    bool TryResolveVoxel(VoxelAddress voxel, out AbilityVector position, out uint revision);
}
