/*
 * Defines immutable carriers that pass ability and damage data between the simulation and its
 * callers: a validated damage request and its result, per-actor snapshots of resources, position
 * and unlocked abilities, multiplicative permille modifiers, a world query that allows every
 * target and sight line but resolves no voxel, and the event, decision and step records an
 * authority pass returns. Constructors copy arrays or sequences into read-only wrappers, so later
 * changes to caller-owned collections do not show through. Snapshot, event and decision
 * constructors are internal, so only this assembly builds them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public readonly struct DirectDamageRequest
{
    /// <summary>
    /// Rejects an invalid target or resource handle and any magnitude of zero or below.
    /// ExpectedRevision is stored without a check, so zero is accepted.
    /// </summary>
    public DirectDamageRequest(EntityId target, uint expectedRevision, ContentHandle resource, int magnitude)
    {
        if (!target.IsValid || !resource.IsValid)
        {
            throw new ArgumentException("Damage target and resource must be valid.");
        }

        if (magnitude <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(magnitude));
        }

        Target = target;
        ExpectedRevision = expectedRevision;
        Resource = resource;
        Magnitude = magnitude;
    }

    public EntityId Target { get; }
    public uint ExpectedRevision { get; }
    public ContentHandle Resource { get; }
    public int Magnitude { get; }
}

public readonly struct DirectDamageResult
{
    /// <summary>
    /// Stores the snapshot reference as given. Nothing here checks it for null or relates
    /// ActualDamage to the requested magnitude.
    /// </summary>
    internal DirectDamageResult(AbilityActorRuntimeSnapshot target, int actualDamage)
    {
        Target = target;
        ActualDamage = actualDamage;
    }

    public AbilityActorRuntimeSnapshot Target { get; }
    public int ActualDamage { get; }
}

public readonly struct AbilityActorResourceSnapshot
{
    /// <summary>
    /// Unlike the public structs, this constructor validates nothing. Every field is stored exactly
    /// as passed.
    /// </summary>
    internal AbilityActorResourceSnapshot(
        EntityId actor,
        uint revision,
        AbilityVector position,
        bool hasResource,
        int value)
    {
        Actor = actor;
        Revision = revision;
        Position = position;
        HasResource = hasResource;
        Value = value;
    }

    public EntityId Actor { get; }
    public uint Revision { get; }
    public AbilityVector Position { get; }
    public bool HasResource { get; }
    public int Value { get; }
}

public readonly struct AbilityResourceRuntimeState
{
    /// <summary>
    /// Only the handle is checked. Value may be zero or negative.
    /// </summary>
    public AbilityResourceRuntimeState(ContentHandle resource, int value)
    {
        if (!resource.IsValid)
        {
            throw new ArgumentException("Ability resource handle must be valid.", nameof(resource));
        }

        Resource = resource;
        Value = value;
    }

    public ContentHandle Resource { get; }
    public int Value { get; }
}

public sealed class AbilityActorRuntimeSnapshot
{
    private readonly ReadOnlyCollection<AbilityResourceRuntimeState> _resources;
    private readonly ReadOnlyCollection<ContentHandle> _unlockedAbilities;

    internal AbilityActorRuntimeSnapshot(
        AbilityRuntimeState abilityState,
        AbilityVector position,
        AbilityResourceRuntimeState[] resources,
        ContentHandle[] unlockedAbilities)
    {
        AbilityState = abilityState ?? throw new ArgumentNullException(nameof(abilityState));
        if (!position.IsFinite)
        {
            throw new ArgumentException("Actor position must be finite.", nameof(position));
        }

        Position = position;
        // Both arrays are cloned before wrapping, so the caller can reuse or overwrite its own
        // arrays without changing this snapshot.
        _resources = Array.AsReadOnly((AbilityResourceRuntimeState[])resources.Clone());
        _unlockedAbilities = Array.AsReadOnly((ContentHandle[])unlockedAbilities.Clone());
    }

    public AbilityRuntimeState AbilityState { get; }
    public AbilityVector Position { get; }
    public IReadOnlyList<AbilityResourceRuntimeState> Resources => _resources;
    public IReadOnlyList<ContentHandle> UnlockedAbilities => _unlockedAbilities;

    /// <summary>
    /// Linear scan that stops at the first matching handle. Duplicates are not rejected, so with
    /// entries (H, 5) and (H, 9) the lookup yields 5. A missing handle sets value to 0 and returns
    /// false.
    /// </summary>
    public bool TryGetResource(ContentHandle resource, out int value)
    {
        for (int index = 0; index < _resources.Count; index++)
        {
            if (_resources[index].Resource == resource)
            {
                value = _resources[index].Value;
                return true;
            }
        }

        value = 0;
        return false;
    }
}

/// <summary>
/// Holds two multipliers in permille, where 1000 leaves a value unchanged. Values above 1000 are
/// rejected, so a modifier can only keep or reduce.
/// </summary>
public readonly struct AbilityActorModifiers
{
    public AbilityActorModifiers(ushort incomingDamagePermille, ushort movementSpeedPermille)
    {
        if (incomingDamagePermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(incomingDamagePermille));
        }

        if (movementSpeedPermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(movementSpeedPermille));
        }

        IncomingDamagePermille = incomingDamagePermille;
        MovementSpeedPermille = movementSpeedPermille;
    }

    public ushort IncomingDamagePermille { get; }
    public ushort MovementSpeedPermille { get; }
    public static AbilityActorModifiers Identity =>
        new(1000, 1000);

    /// <summary>
    /// Applies each factor once per stack to this instance's values. With stacks 0 the loop is
    /// skipped and the values come back unchanged. Starting from 1000 with a factor of 800 and
    /// stacks 2 gives 1000 to 800, then 800 to 640. Since every step stays at or below 1000, the
    /// ushort casts cannot overflow.
    /// </summary>
    public AbilityActorModifiers Compose(
        ushort incomingDamagePermille,
        ushort movementSpeedPermille,
        byte stacks = 1)
    {
        if (incomingDamagePermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(incomingDamagePermille));
        }

        if (movementSpeedPermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(movementSpeedPermille));
        }

        int incoming = IncomingDamagePermille;
        int movement = MovementSpeedPermille;
        for (int stack = 0; stack < stacks; stack++)
        {
            incoming = ScalePermille(incoming, incomingDamagePermille);
            movement = ScalePermille(movement, movementSpeedPermille);
        }

        return new AbilityActorModifiers((ushort)incoming, (ushort)movement);
    }

    private static int ScalePermille(int current, int modifier)
    {
        // Zero on either side yields zero. Once a value reaches zero, later stacks keep it there.
        if (current <= 0 || modifier <= 0)
        {
            return 0;
        }

        // Rounds up: 3 × 500 gives (1500 + 999) / 1000 = 2, not 1. For any positive current and
        // modifier the result is at least 1, so only a zero factor can bring a value to zero.
        return (current * modifier + 999) / 1000;
    }
}

/// <summary>
/// A shared IAbilityWorldQuery that accepts every entity target and every sight line. The private
/// constructor leaves Instance as the only way to obtain it.
/// </summary>
public sealed class PermissiveAbilityWorldQuery : IAbilityWorldQuery
{
    public static readonly PermissiveAbilityWorldQuery Instance = new();

    private PermissiveAbilityWorldQuery()
    {
    }

    public bool IsLegalEntityTarget(EntityId sourceActor, EntityId targetActor, ContentHandle ability)
    {
        return true;
    }

    public bool HasLineOfSight(
        EntityId sourceActor,
        AbilityVector origin,
        AbilityTarget target,
        AbilityVector resolvedPosition)
    {
        return true;
    }

    /// <summary>
    /// Always returns false with a default position and revision 0, so voxel targets never resolve
    /// through this query.
    /// </summary>
    public bool TryResolveVoxel(VoxelAddress voxel, out AbilityVector position, out uint revision)
    {
        position = default;
        revision = 0;
        return false;
    }
}

public sealed class AbilityEffectRuntimeEvent
{
    public const ushort NoFormulaOperation = ushort.MaxValue;
    private readonly ReadOnlyCollection<ContentHandle> _childEffects;

    internal AbilityEffectRuntimeEvent(
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        ContentHandle effect,
        AbilityEffectFamily family,
        EntityId sourceActor,
        AbilityTarget target,
        EntityId affectedEntity,
        ContentHandle payload,
        int magnitude,
        uint durationTicks,
        uint radiusMillimeters,
        ulong serverTick,
        IReadOnlyList<ContentHandle> childEffects)
    {
        Invocation = invocation;
        FormulaOperationIndex = formulaOperationIndex;
        Effect = effect;
        Family = family;
        SourceActor = sourceActor;
        Target = target;
        AffectedEntity = affectedEntity;
        Payload = payload;
        Magnitude = magnitude;
        DurationTicks = durationTicks;
        RadiusMillimeters = radiusMillimeters;
        ServerTick = serverTick;
        // Copied through CopyToArray, so a null childEffects becomes an empty list.
        _childEffects = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(childEffects));
    }

    public AbilityInvocation Invocation { get; }
    /// <summary>
    /// For a formula invocation this returns the default handle, because the Formula factory leaves
    /// AuthoredAbility unset.
    /// </summary>
    public ContentHandle Ability => Invocation.AuthoredAbility;
    public ushort FormulaOperationIndex { get; }
    public ContentHandle Effect { get; }
    public AbilityEffectFamily Family { get; }
    public EntityId SourceActor { get; }
    public AbilityTarget Target { get; }
    public EntityId AffectedEntity { get; }
    public ContentHandle Payload { get; }
    public int Magnitude { get; }
    public uint DurationTicks { get; }
    public uint RadiusMillimeters { get; }
    public ulong ServerTick { get; }
    public IReadOnlyList<ContentHandle> ChildEffects => _childEffects;
}

public sealed class AbilityAuthorityDecision
{
    private readonly ReadOnlyCollection<AbilityEffectRuntimeEvent> _effects;

    /// <summary>
    /// Neither snapshot is checked for null. A null effects sequence becomes an empty list.
    /// </summary>
    internal AbilityAuthorityDecision(
        AbilityDecisionPhase phase,
        AbilityResult result,
        AbilityActorRuntimeSnapshot actorState,
        AbilityActorRuntimeSnapshot targetState,
        IEnumerable<AbilityEffectRuntimeEvent> effects)
    {
        Phase = phase;
        Result = result;
        ActorState = actorState;
        TargetState = targetState;
        _effects = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(effects));
    }

    public AbilityDecisionPhase Phase { get; }
    public AbilityResult Result { get; }
    public AbilityActorRuntimeSnapshot ActorState { get; }
    public AbilityActorRuntimeSnapshot TargetState { get; }
    public IReadOnlyList<AbilityEffectRuntimeEvent> Effects => _effects;
}

public sealed class AbilityAuthorityStep
{
    private readonly ReadOnlyCollection<AbilityAuthorityDecision> _completedCasts;

    /// <summary>
    /// Only the request is required. A null completedCasts becomes an empty list.
    /// </summary>
    internal AbilityAuthorityStep(
        AbilityAuthorityDecision request,
        IEnumerable<AbilityAuthorityDecision> completedCasts)
    {
        Request = request ?? throw new ArgumentNullException(nameof(request));
        _completedCasts = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(completedCasts));
    }

    public AbilityAuthorityDecision Request { get; }
    public IReadOnlyList<AbilityAuthorityDecision> CompletedCasts => _completedCasts;
}
