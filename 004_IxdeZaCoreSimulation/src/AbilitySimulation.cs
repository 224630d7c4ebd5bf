/*
 * Defines the validated values that make up ability commands, results and per-actor runtime state:
 * vectors, targets, cooldowns, casts, statuses, and an invocation identity that names either an
 * authored ability or a formula at a revision. Constructors throw on bad input, so instances built
 * through them hold their invariants. A default struct value still bypasses every check.
 * Collections are copied into arrays and wrapped read-only, and duplicate cooldown or status
 * handles are rejected. Schema version 2 is current for state, commands and results. Overloads
 * taking a plain ContentHandle wrap it in an authored invocation and delegate to the invocation
 * constructors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Uses double components. Equality uses double.Equals per component, so a NaN component equals
/// another NaN, unlike the == operator on doubles.
/// </summary>
public readonly struct AbilityVector : IEquatable<AbilityVector>
{
    public AbilityVector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public bool IsFinite => IsFiniteValue(X) && IsFiniteValue(Y) && IsFiniteValue(Z);
    /// <summary>
    /// Compares components with ==, so -0.0 counts as zero and a NaN component never does.
    /// </summary>
    public bool IsZero => X == 0 && Y == 0 && Z == 0;

    public bool Equals(AbilityVector other)
    {
        return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    }

    public override bool Equals(object? obj)
    {
        return obj is AbilityVector other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Multiplies by different constants so that swapping components usually changes the hash.
        // Equal vectors still hash alike because double.GetHashCode agrees with double.Equals.
        return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    }

    public static bool operator ==(AbilityVector left, AbilityVector right) => left.Equals(right);
    public static bool operator !=(AbilityVector left, AbilityVector right) => !left.Equals(right);

    /// <summary>
    /// Both conversions copy the three components as they are, with no finiteness check.
    /// </summary>
    public static implicit operator AbilityVector(WorldPosition3D pos) => new(pos.X, pos.Y, pos.Z);
    public static implicit operator WorldPosition3D(AbilityVector vec) => new(vec.X, vec.Y, vec.Z);

    private static bool IsFiniteValue(double value)
    {
        // Rejects NaN as well as positive and negative infinity.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// A tagged target in which Mode selects the field that matters. Each factory fills only that field
/// and leaves the others default, and the constructor is private so only the factories create
/// values.
/// </summary>
public readonly struct AbilityTarget
{
    private AbilityTarget(AbilityTargetMode mode, EntityId entity, AbilityVector vector, VoxelAddress voxel)
    {
        Mode = mode;
        Entity = entity;
        Vector = vector;
        Voxel = voxel;
    }

    public AbilityTargetMode Mode { get; }
    public EntityId Entity { get; }
    public AbilityVector Vector { get; }
    public VoxelAddress Voxel { get; }
    public bool IsValid => Mode != AbilityTargetMode.Unspecified;

    /// <summary>
    /// Self carries no entity, vector or voxel.
    /// </summary>
    public static AbilityTarget Self() => new(AbilityTargetMode.Self, default, default, default);

    public static AbilityTarget ForEntity(EntityId entity)
    {
        if (!entity.IsValid)
        {
            throw new ArgumentException("Ability target entity must be valid.", nameof(entity));
        }

        return new(AbilityTargetMode.Entity, entity, default, default);
    }

    public static AbilityTarget AtPoint(AbilityVector point)
    {
        if (!point.IsFinite) throw new ArgumentException("Ability target point must be finite.", nameof(point));
        return new(AbilityTargetMode.Point, default, point, default);
    }

    /// <summary>
    /// The direction must be finite and non-zero. It is not normalised, so its length is kept.
    /// </summary>
    public static AbilityTarget AlongDirection(AbilityVector direction)
    {
        if (!direction.IsFinite || direction.IsZero) throw new ArgumentException("Ability target direction must be finite and non-zero.", nameof(direction));
        return new(AbilityTargetMode.Direction, default, direction, default);
    }

    /// <summary>
    /// The voxel address is accepted without any check.
    /// </summary>
    public static AbilityTarget AtVoxel(VoxelAddress voxel)
    {
        return new(AbilityTargetMode.Voxel, default, default, voxel);
    }
}

/// <summary>
/// Only the handle is checked. Any readyAtTick, including 0, is accepted.
/// </summary>
public readonly struct AbilityCooldownRuntimeState
{
    public AbilityCooldownRuntimeState(ContentHandle ability, ulong readyAtTick)
    {
        if (!ability.IsValid)
        {
            throw new ArgumentException("Cooldown ability handle must be valid.", nameof(ability));
        }

        Ability = ability;
        ReadyAtTick = readyAtTick;
    }

    public ContentHandle Ability { get; }
    public ulong ReadyAtTick { get; }
}

public readonly struct AbilityCastRuntimeState
{
    /// <summary>
    /// An authored invocation needs a valid handle. A formula invocation needs a valid id and a
    /// revision other than 0. The target must be valid. completesAtTick may equal startedAtTick, so
    /// a cast may start and complete at tick 100, but a completion at 99 throws.
    /// </summary>
    public AbilityCastRuntimeState(
        AbilityInvocation invocation,
        AbilityTarget target,
        ulong startedAtTick,
        ulong completesAtTick)
    {
        if (invocation.IsAuthored)
        {
            if (!invocation.AuthoredAbility.IsValid)
            {
                throw new ArgumentException("Cast ability handle must be valid.", nameof(invocation));
            }
        }
        else if (!invocation.FormulaId.IsValid || invocation.FormulaRevision == 0)
        {
            throw new ArgumentException(
                "Cast formula identity and revision must be valid.",
                nameof(invocation));
        }

        if (!target.IsValid)
        {
            throw new ArgumentException("Cast target must be valid.", nameof(target));
        }

        if (completesAtTick < startedAtTick)
        {
            throw new ArgumentOutOfRangeException(nameof(completesAtTick));
        }

        Invocation = invocation;
        Target = target;
        StartedAtTick = startedAtTick;
        CompletesAtTick = completesAtTick;
    }

    /// <summary>
    /// Wraps the handle as an authored invocation. The delegated constructor then rejects an
    /// invalid handle.
    /// </summary>
    public AbilityCastRuntimeState(
        ContentHandle ability,
        AbilityTarget target,
        ulong startedAtTick,
        ulong completesAtTick)
        : this(
            AbilityInvocation.Authored(ability),
            target,
            startedAtTick,
            completesAtTick)
    {
    }

    public AbilityInvocation Invocation { get; }
    /// <summary>
    /// For a formula cast this is the default handle, since only authored invocations set it.
    /// </summary>
    public ContentHandle Ability => Invocation.AuthoredAbility;
    public AbilityTarget Target { get; }
    public ulong StartedAtTick { get; }
    public ulong CompletesAtTick { get; }
}

public readonly struct AbilityStatusRuntimeState
{
    /// <summary>
    /// Applies the same invocation rules as a cast, plus a valid source actor, at least one stack
    /// and a persistence value defined by the enum. expiresAtTick is not checked.
    /// </summary>
    public AbilityStatusRuntimeState(
        ContentHandle status,
        AbilityInvocation sourceInvocation,
        EntityId sourceActor,
        byte stacks,
        ulong expiresAtTick,
        AbilityStatePersistence persistence)
    {
        if (!status.IsValid)
        {
            throw new ArgumentException("Status handle must be valid.", nameof(status));
        }

        if (sourceInvocation.IsAuthored)
        {
            if (!sourceInvocation.AuthoredAbility.IsValid)
            {
                throw new ArgumentException("Source ability handle must be valid.", nameof(sourceInvocation));
            }
        }
        else if (!sourceInvocation.FormulaId.IsValid || sourceInvocation.FormulaRevision == 0)
        {
            throw new ArgumentException(
                "Source formula identity and revision must be valid.",
                nameof(sourceInvocation));
        }

        if (!sourceActor.IsValid)
        {
            throw new ArgumentException("Source actor must be valid.", nameof(sourceActor));
        }

        if (stacks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stacks));
        }

        // Enum.IsDefined rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(typeof(AbilityStatePersistence), persistence))
        {
            throw new ArgumentOutOfRangeException(nameof(persistence));
        }

        Status = status;
        SourceInvocation = sourceInvocation;
        SourceActor = sourceActor;
        Stacks = stacks;
        ExpiresAtTick = expiresAtTick;
        Persistence = persistence;
    }

    public AbilityStatusRuntimeState(
        ContentHandle status,
        ContentHandle sourceAbility,
        EntityId sourceActor,
        byte stacks,
        ulong expiresAtTick,
        AbilityStatePersistence persistence)
        : this(
            status,
            AbilityInvocation.Authored(sourceAbility),
            sourceActor,
            stacks,
            expiresAtTick,
            persistence)
    {
    }

    public ContentHandle Status { get; }
    public AbilityInvocation SourceInvocation { get; }
    public ContentHandle SourceAbility => SourceInvocation.AuthoredAbility;
    public EntityId SourceActor { get; }
    public byte Stacks { get; }
    public ulong ExpiresAtTick { get; }
    public AbilityStatePersistence Persistence { get; }
}

/// <summary>
/// Immutable, versioned ability state for one actor: an optional active cast plus read-only
/// cooldown and status lists, each keyed by a unique handle.
/// </summary>
public sealed class AbilityRuntimeState
{
    public const ushort CurrentSchemaVersion = 2;
    private readonly ReadOnlyCollection<AbilityCooldownRuntimeState> _cooldowns;
    private readonly ReadOnlyCollection<AbilityStatusRuntimeState> _statuses;

    /// <summary>
    /// Any non-zero schemaVersion is accepted, and IsCurrentSchema reports whether it equals 2.
    /// Null sequences become empty lists. Each sequence is copied before the uniqueness checks, so
    /// it is enumerated once and the checked items are exactly the stored ones.
    /// </summary>
    public AbilityRuntimeState(
        ushort schemaVersion,
        EntityId actor,
        uint revision,
        AbilityCastRuntimeState? activeCast,
        IEnumerable<AbilityCooldownRuntimeState>? cooldowns,
        IEnumerable<AbilityStatusRuntimeState>? statuses)
    {
        if (schemaVersion == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        if (!actor.IsValid)
        {
            throw new ArgumentException("Ability state actor must be valid.", nameof(actor));
        }

        AbilityCooldownRuntimeState[] cooldownItems = CopyToArray(cooldowns);
        AbilityStatusRuntimeState[] statusItems = CopyToArray(statuses);
        EnsureUniqueCooldowns(cooldownItems);
        EnsureUniqueStatuses(statusItems);

        SchemaVersion = schemaVersion;
        Actor = actor;
        Revision = revision;
        ActiveCast = activeCast;
        _cooldowns = Array.AsReadOnly(cooldownItems);
        _statuses = Array.AsReadOnly(statusItems);
    }

    public ushort SchemaVersion { get; }
    public EntityId Actor { get; }
    public uint Revision { get; }
    public AbilityCastRuntimeState? ActiveCast { get; }
    public IReadOnlyList<AbilityCooldownRuntimeState> Cooldowns => _cooldowns;
    public IReadOnlyList<AbilityStatusRuntimeState> Statuses => _statuses;
    public bool IsCurrentSchema => SchemaVersion == CurrentSchemaVersion;

    /// <summary>
    /// Re-checks handle validity because a default cooldown value never ran its constructor. Two
    /// entries for the same ability throw.
    /// </summary>
    private static void EnsureUniqueCooldowns(AbilityCooldownRuntimeState[] items)
    {
        if (items.Length == 0)
        {
            return;
        }

        // A single item cannot collide with itself, so the set is only allocated for two or more
        // items.
        HashSet<ContentHandle>? seen = items.Length > 1 ? new HashSet<ContentHandle>(items.Length) : null;
        for (int index = 0; index < items.Length; index++)
        {
            ContentHandle ability = items[index].Ability;
            if (!ability.IsValid)
            {
                throw new ArgumentException("Ability runtime cooldown ability handles must be valid.");
            }

            if (seen is not null && !seen.Add(ability))
            {
                throw new ArgumentException($"Ability runtime contains duplicate cooldown ability handle '{ability}'.");
            }
        }
    }

    private static void EnsureUniqueStatuses(AbilityStatusRuntimeState[] items)
    {
        if (items.Length == 0)
        {
            return;
        }

        // Same shape as the cooldown check, keyed by status handle, so one actor holds at most one
        // entry per status.
        HashSet<ContentHandle>? seen = items.Length > 1 ? new HashSet<ContentHandle>(items.Length) : null;
        for (int index = 0; index < items.Length; index++)
        {
            ContentHandle status = items[index].Status;
            if (!status.IsValid)
            {
                throw new ArgumentException("Ability runtime status handles must be valid.");
            }

            if (seen is not null && !seen.Add(status))
            {
                throw new ArgumentException($"Ability runtime contains duplicate status handle '{status}'.");
            }
        }
    }

    /// <summary>
    /// Always returns a fresh array, or the shared empty array when the input is null or empty.
    /// Arrays and lists take the ICollection path and are copied in a single CopyTo call. Read-only
    /// collections are sized from Count and filled by enumeration. Any other sequence is buffered
    /// in a List.
    /// </summary>
    internal static T[] CopyToArray<T>(IEnumerable<T>? values)
    {
        if (values is null)
        {
            return Array.Empty<T>();
        }

        if (values is ICollection<T> collection)
        {
            if (collection.Count == 0)
            {
                return Array.Empty<T>();
            }

            T[] items = new T[collection.Count];
            collection.CopyTo(items, 0);
            return items;
        }

        if (values is IReadOnlyCollection<T> readonlyCollection)
        {
            if (readonlyCollection.Count == 0)
            {
                return Array.Empty<T>();
            }

            T[] items = new T[readonlyCollection.Count];
            int index = 0;
            foreach (T value in values)
            {
                items[index++] = value;
            }

            return items;
        }

        List<T> list = new();
        foreach (T value in values)
        {
            list.Add(value);
        }

        return list.Count == 0 ? Array.Empty<T>() : list.ToArray();
    }
}

/// <summary>
/// A request from an actor to invoke an ability against a target. The expected revisions are
/// carried as given.
/// </summary>
public readonly struct AbilityCommand
{
    public const ushort CurrentSchemaVersion = 2;

    /// <summary>
    /// Rebuilds a schema-1 authored command as a version-2 command with the same actor, target and
    /// revisions. Only authored handles can take this path.
    /// </summary>
    public static AbilityCommand MigrateV1Authored(
        EntityId actor,
        ContentHandle ability,
        AbilityTarget target,
        uint expectedActorAbilityRevision,
        uint expectedTargetRevision)
    {
        if (!ability.IsValid)
        {
            throw new ArgumentException(
                "A schema-v1 command must contain a valid authored ability handle.",
                nameof(ability));
        }

        return new AbilityCommand(
            CurrentSchemaVersion,
            actor,
            AbilityInvocation.Authored(ability),
            target,
            expectedActorAbilityRevision,
            expectedTargetRevision);
    }

    /// <summary>
    /// Checks the schema, actor and target. The invocation is stored without checking its handle or
    /// formula fields.
    /// </summary>
    public AbilityCommand(
        ushort schemaVersion,
        EntityId actor,
        AbilityInvocation invocation,
        AbilityTarget target,
        uint expectedActorAbilityRevision,
        uint expectedTargetRevision)
    {
        if (schemaVersion == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        if (!actor.IsValid)
        {
            throw new ArgumentException("Ability command actor must be valid.", nameof(actor));
        }

        if (!target.IsValid)
        {
            throw new ArgumentException("Ability command target must be valid.", nameof(target));
        }

        SchemaVersion = schemaVersion;
        Actor = actor;
        Invocation = invocation;
        Target = target;
        ExpectedActorAbilityRevision = expectedActorAbilityRevision;
        ExpectedTargetRevision = expectedTargetRevision;
    }

    public AbilityCommand(
        ushort schemaVersion,
        EntityId actor,
        ContentHandle ability,
        AbilityTarget target,
        uint expectedActorAbilityRevision,
        uint expectedTargetRevision)
        : this(
            schemaVersion,
            actor,
            AbilityInvocation.Authored(ability),
            target,
            expectedActorAbilityRevision,
            expectedTargetRevision)
    {
        // This check runs after the chained constructor, so an invalid actor or target throws
        // before an invalid handle is reported.
        if (!ability.IsValid)
        {
            throw new ArgumentException("Ability command handle must be valid.", nameof(ability));
        }
    }

    public ushort SchemaVersion { get; }
    public EntityId Actor { get; }
    public AbilityInvocation Invocation { get; }
    public ContentHandle Ability => Invocation.AuthoredAbility;
    public AbilityTarget Target { get; }
    public uint ExpectedActorAbilityRevision { get; }
    public uint ExpectedTargetRevision { get; }
    public bool IsCurrentSchema => SchemaVersion == CurrentSchemaVersion;
}

/// <summary>
/// The outcome of an ability command, tagged with the revisions and server tick it was decided at.
/// </summary>
public readonly struct AbilityResult
{
    public const ushort CurrentSchemaVersion = 2;

    public AbilityResult(
        ushort schemaVersion,
        AbilityResultStatus status,
        EntityId actor,
        AbilityInvocation invocation,
        uint actorAbilityRevision,
        uint targetRevision,
        ulong serverTick)
    {
        if (schemaVersion == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        // Unspecified and undefined values are rejected, so a constructed result always names a
        // concrete status.
        if (status == AbilityResultStatus.Unspecified || !Enum.IsDefined(typeof(AbilityResultStatus), status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        if (!actor.IsValid)
        {
            throw new ArgumentException("Ability result actor must be valid.", nameof(actor));
        }

        SchemaVersion = schemaVersion;
        Status = status;
        Actor = actor;
        Invocation = invocation;
        ActorAbilityRevision = actorAbilityRevision;
        TargetRevision = targetRevision;
        ServerTick = serverTick;
    }

    public AbilityResult(
        ushort schemaVersion,
        AbilityResultStatus status,
        EntityId actor,
        ContentHandle ability,
        uint actorAbilityRevision,
        uint targetRevision,
        ulong serverTick)
        : this(
            schemaVersion,
            status,
            actor,
            AbilityInvocation.Authored(ability),
            actorAbilityRevision,
            targetRevision,
            serverTick)
    {
        // Runs after the chained constructor, so schema, status and actor errors surface first.
        if (!ability.IsValid)
        {
            throw new ArgumentException("Ability result handle must be valid.", nameof(ability));
        }
    }

    public ushort SchemaVersion { get; }
    public AbilityResultStatus Status { get; }
    public EntityId Actor { get; }
    public AbilityInvocation Invocation { get; }
    public ContentHandle Ability => Invocation.AuthoredAbility;
    public uint ActorAbilityRevision { get; }
    public uint TargetRevision { get; }
    public ulong ServerTick { get; }
    public bool IsAccepted => Status == AbilityResultStatus.Accepted;
    public bool IsCurrentSchema => SchemaVersion == CurrentSchemaVersion;
}

/// <summary>
/// Identifies what is invoked: an authored content handle, or a formula id paired with a revision.
/// The factories validate nothing; the cast and status constructors apply the checks.
/// </summary>
public readonly struct AbilityInvocation : IEquatable<AbilityInvocation>
{
    public static AbilityInvocation Authored(ContentHandle ability)
    {
        return new AbilityInvocation(ability, default, 0u, true);
    }

    public static AbilityInvocation Formula(AbilityFormulaId id, uint revision)
    {
        return new AbilityInvocation(default, id, revision, false);
    }

    private AbilityInvocation(
        ContentHandle authoredAbility,
        AbilityFormulaId formulaId,
        uint formulaRevision,
        bool isAuthored)
    {
        AuthoredAbility = authoredAbility;
        FormulaId = formulaId;
        FormulaRevision = formulaRevision;
        IsAuthored = isAuthored;
    }

    public bool IsAuthored { get; }
    public ContentHandle AuthoredAbility { get; }
    public AbilityFormulaId FormulaId { get; }
    public uint FormulaRevision { get; }

    /// <summary>
    /// Compares only the fields that belong to the kind. Two formula invocations with the same id
    /// but revisions 3 and 4 differ, and an authored invocation never equals a formula one.
    /// </summary>
    public bool Equals(AbilityInvocation other)
    {
        if (IsAuthored != other.IsAuthored) return false;

        return IsAuthored
            ? AuthoredAbility.Equals(other.AuthoredAbility)
            : FormulaId.Equals(other.FormulaId) && FormulaRevision == other.FormulaRevision;
    }

    public override bool Equals(object? obj) => obj is AbilityInvocation other && Equals(other);

    /// <summary>
    /// Hashes the kind flag together with the same fields that Equals compares, which keeps the
    /// hash consistent with equality.
    /// </summary>
    public override int GetHashCode()
    {
        return IsAuthored
            ? HashCode.Combine(true, AuthoredAbility)
            : HashCode.Combine(false, FormulaId, FormulaRevision);
    }

    public static bool operator ==(AbilityInvocation left, AbilityInvocation right) => left.Equals(right);
    public static bool operator !=(AbilityInvocation left, AbilityInvocation right) => !left.Equals(right);

    /// <summary>
    /// Shows only the fields that belong to the invocation's kind.
    /// </summary>
    public override string ToString()
    {
        return IsAuthored
            ? $"Authored({AuthoredAbility})"
            : $"Formula({FormulaId}, rev {FormulaRevision})";
    }
}
