/*
 * Immutable content definitions for abilities, their effects and the status effects they apply,
 * each checked in full by its constructor so a built object always meets its rules. The authored
 * types name other content by ContentKey and snapshot caller collections through
 * ContentRegistryBuilder.CopyToArray before checking them. The later checks then read the private
 * array, and caller changes cannot reach it. The Resolved types hold ContentHandle values instead
 * and do no checks of their own; they take values shaped by the authored types. They clone the
 * arrays they receive and expose read-only wrappers. ResolvedAbilityDefinition reuses the authored
 * targeting, cast and cooldown objects directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// One resource charge of an ability; the amount must be strictly positive, so a zero-cost entry is
/// refused rather than kept as a no-op.
/// </summary>
public sealed class AbilityCostDefinition
{
    public AbilityCostDefinition(ContentKey resourceKey, int amount)
    {
        if (!resourceKey.IsValid)
        {
            throw new ArgumentException("Ability resource key must be valid.", nameof(resourceKey));
        }

        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        ResourceKey = resourceKey;
        Amount = amount;
    }

    public ContentKey ResourceKey { get; }
    public int Amount { get; }
}

/// <summary>
/// How an ability picks its target, with range and line of sight tied to the mode.
/// </summary>
public sealed class AbilityTargetingDefinition
{
    public AbilityTargetingDefinition(
        AbilityTargetMode mode,
        uint maximumRangeMillimeters,
        bool requiresLineOfSight)
    {
        // None is refused explicitly because Enum.IsDefined alone would accept it, and IsDefined
        // also rejects a cast integer outside the enum.
        if (mode == AbilityTargetMode.None || !Enum.IsDefined(typeof(AbilityTargetMode), mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Self needs range 0 and no line of sight; every other mode needs a positive range. For
        // example, (Self, 0, false) passes, and any mode other than None or Self with range 0
        // throws.
        if (mode == AbilityTargetMode.Self)
        {
            if (maximumRangeMillimeters != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumRangeMillimeters), "Self targeting has no range.");
            }

            if (requiresLineOfSight)
            {
                throw new ArgumentException("Self targeting cannot require line of sight.", nameof(requiresLineOfSight));
            }
        }
        else if (maximumRangeMillimeters == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRangeMillimeters), "Non-self targeting requires a positive range.");
        }

        Mode = mode;
        MaximumRangeMillimeters = maximumRangeMillimeters;
        RequiresLineOfSight = requiresLineOfSight;
    }

    public AbilityTargetMode Mode { get; }
    public uint MaximumRangeMillimeters { get; }
    public bool RequiresLineOfSight { get; }
}

/// <summary>
/// Cast timing with no checks: any tick count, including 0, and either movement flag is accepted as
/// given.
/// </summary>
public sealed class AbilityCastDefinition
{
    public AbilityCastDefinition(uint durationTicks, bool allowsMovement)
    {
        DurationTicks = durationTicks;
        AllowsMovement = allowsMovement;
    }

    public uint DurationTicks { get; }
    public bool AllowsMovement { get; }
}

/// <summary>
/// Cooldown length and how its state persists; the persistence value must be a defined enum member.
/// </summary>
public sealed class AbilityCooldownDefinition
{
    public AbilityCooldownDefinition(uint durationTicks, AbilityStatePersistence persistence)
    {
        if (!Enum.IsDefined(typeof(AbilityStatePersistence), persistence))
        {
            throw new ArgumentOutOfRangeException(nameof(persistence));
        }

        // A zero-tick cooldown is legal only as Transient: (0, Transient) passes, and 0 with any
        // other defined persistence throws. Any positive duration may use any persistence.
        if (durationTicks == 0 && persistence != AbilityStatePersistence.Transient)
        {
            throw new ArgumentException("A zero-duration cooldown cannot be persisted.", nameof(persistence));
        }

        DurationTicks = durationTicks;
        Persistence = persistence;
    }

    public uint DurationTicks { get; }
    public AbilityStatePersistence Persistence { get; }
}

/// <summary>
/// One effect node; its family decides which of magnitude, payload, duration, radius and children
/// are required, allowed or forbidden.
/// </summary>
public sealed class AbilityEffectDefinition
{
    private readonly ReadOnlyCollection<ContentKey> _childEffectKeys;

    public AbilityEffectDefinition(
        ContentKey key,
        AbilityEffectFamily family,
        int magnitude,
        ContentKey payloadKey = default,
        uint durationTicks = 0,
        uint radiusMillimeters = 0,
        IEnumerable<ContentKey>? childEffectKeys = null)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Ability effect key must be valid.", nameof(key));
        }

        // As in targeting, None is refused on top of the IsDefined check.
        if (family == AbilityEffectFamily.None || !Enum.IsDefined(typeof(AbilityEffectFamily), family))
        {
            throw new ArgumentOutOfRangeException(nameof(family));
        }

        // Zero magnitude is refused for every family; the next check narrows the sign further for
        // some families.
        if (magnitude == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(magnitude));
        }

        // These six families need magnitude > 0. Families not listed, such as ModifyStat, may take
        // a negative magnitude, so -5 passes for ModifyStat and throws for Damage.
        if ((family == AbilityEffectFamily.Damage ||
             family == AbilityEffectFamily.Heal ||
             family == AbilityEffectFamily.ApplyStatus ||
             family == AbilityEffectFamily.SpawnProjectile ||
             family == AbilityEffectFamily.AreaQuery ||
             family == AbilityEffectFamily.Knockback) && magnitude < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(magnitude), $"{family} effects require a positive magnitude.");
        }

        // Damage, Heal, ModifyStat and ApplyStatus need a valid payload key; the other families
        // keep whatever payload key they are given without checking it.
        if ((family == AbilityEffectFamily.Damage ||
             family == AbilityEffectFamily.Heal ||
             family == AbilityEffectFamily.ModifyStat ||
             family == AbilityEffectFamily.ApplyStatus) && !payloadKey.IsValid)
        {
            throw new ArgumentException($"{family} effects require a payload content key.", nameof(payloadKey));
        }

        // Radius belongs to AreaQuery alone: it needs one above zero, and every other family must
        // leave it at 0.
        if (family == AbilityEffectFamily.AreaQuery && radiusMillimeters == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radiusMillimeters), "AreaQuery effects require a positive radius.");
        }

        if (family != AbilityEffectFamily.AreaQuery && radiusMillimeters != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radiusMillimeters), "Only AreaQuery effects declare a radius.");
        }

        // SpawnProjectile uses durationTicks as a lifetime that must be positive; other families
        // accept any duration, including 0.
        if (family == AbilityEffectFamily.SpawnProjectile && durationTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(durationTicks), "SpawnProjectile effects require a positive lifetime.");
        }

        // Children are snapshotted first. Validity is checked over all of them before uniqueness,
        // so an invalid key reports the validity error even when keys also repeat.
        var children = ContentRegistryBuilder.CopyToArray(childEffectKeys);
        for (var index = 0; index < children.Length; index++)
        {
            if (!children[index].IsValid)
            {
                throw new ArgumentException("Child effect keys must be valid.", nameof(childEffectKeys));
            }
        }

        // A list of zero or one child cannot hold a duplicate, so the set is built only for two or
        // more.
        if (children.Length > 1)
        {
            var seen = new HashSet<ContentKey>(children.Length);
            for (var index = 0; index < children.Length; index++)
            {
                if (!seen.Add(children[index]))
                {
                    throw new ArgumentException("Child effect keys must be unique.", nameof(childEffectKeys));
                }
            }
        }

        // SpawnProjectile and AreaQuery need at least one child effect, and every other family
        // must have none. An AreaQuery with radius 3000 and two distinct child keys passes; a
        // Damage effect with one child throws.
        var makesBatch = family == AbilityEffectFamily.SpawnProjectile || family == AbilityEffectFamily.AreaQuery;
        if (makesBatch && children.Length == 0)
        {
            throw new ArgumentException($"{family} effects require at least one child effect.", nameof(childEffectKeys));
        }

        if (!makesBatch && children.Length != 0)
        {
            throw new ArgumentException($"{family} effects cannot contain child effects.", nameof(childEffectKeys));
        }

        Key = key;
        Family = family;
        Magnitude = magnitude;
        PayloadKey = payloadKey;
        DurationTicks = durationTicks;
        RadiusMillimeters = radiusMillimeters;
        // The constructor's own array is wrapped in a read-only view, so ChildEffectKeys keeps the
        // checked order and cannot be changed through this object.
        _childEffectKeys = Array.AsReadOnly(children);
    }

    public ContentKey Key { get; }
    public AbilityEffectFamily Family { get; }
    public int Magnitude { get; }
    public ContentKey PayloadKey { get; }
    public uint DurationTicks { get; }
    public uint RadiusMillimeters { get; }
    public IReadOnlyList<ContentKey> ChildEffectKeys => _childEffectKeys;
}

/// <summary>
/// A status effect template. Duration and maximum stacks must be at least 1, and both enums must be
/// defined.
/// </summary>
public sealed class StatusEffectDefinition
{
    public StatusEffectDefinition(
        ContentKey key,
        uint durationTicks,
        byte maximumStacks,
        StatusStackingPolicy stacking,
        AbilityStatePersistence persistence,
        ushort incomingDamagePermille = 1000,
        ushort movementSpeedPermille = 1000)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Status effect key must be valid.", nameof(key));
        }

        if (durationTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(durationTicks));
        }

        if (maximumStacks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumStacks));
        }

        if (!Enum.IsDefined(typeof(StatusStackingPolicy), stacking))
        {
            throw new ArgumentOutOfRangeException(nameof(stacking));
        }

        if (!Enum.IsDefined(typeof(AbilityStatePersistence), persistence))
        {
            throw new ArgumentOutOfRangeException(nameof(persistence));
        }

        // Both modifiers are capped at 1000 per mille, which is 100%, and 1000 is also their
        // default. A value such as 500 is accepted, and 1200 throws.
        if (incomingDamagePermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(incomingDamagePermille));
        }

        if (movementSpeedPermille > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(movementSpeedPermille));
        }

        Key = key;
        DurationTicks = durationTicks;
        MaximumStacks = maximumStacks;
        Stacking = stacking;
        Persistence = persistence;
        IncomingDamagePermille = incomingDamagePermille;
        MovementSpeedPermille = movementSpeedPermille;
    }

    public ContentKey Key { get; }
    public uint DurationTicks { get; }
    public byte MaximumStacks { get; }
    public StatusStackingPolicy Stacking { get; }
    public AbilityStatePersistence Persistence { get; }
    public ushort IncomingDamagePermille { get; }
    public ushort MovementSpeedPermille { get; }
}

/// <summary>
/// An ability as authored: its costs, targeting, cast, cooldown and the ordered list of effect keys
/// it runs.
/// </summary>
public sealed class AbilityDefinition
{
    private readonly ReadOnlyCollection<AbilityCostDefinition> _costs;
    private readonly ReadOnlyCollection<ContentKey> _effectKeys;

    public AbilityDefinition(
        ContentKey key,
        IEnumerable<AbilityCostDefinition> costs,
        AbilityTargetingDefinition targeting,
        AbilityCastDefinition cast,
        AbilityCooldownDefinition cooldown,
        IEnumerable<ContentKey> effectKeys)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Ability key must be valid.", nameof(key));
        }

        // Costs may be empty, but each entry must be non-null. The null pass runs before the
        // duplicate pass because the duplicate pass reads ResourceKey from every entry.
        var copiedCosts = ContentRegistryBuilder.CopyToArray(costs);
        for (var index = 0; index < copiedCosts.Length; index++)
        {
            if (copiedCosts[index] is null)
            {
                throw new ArgumentException("Ability costs cannot contain null entries.", nameof(costs));
            }
        }

        // Each resource may appear only once. Two costs on the same resource key throw instead of
        // being summed.
        if (copiedCosts.Length > 1)
        {
            var resources = new HashSet<ContentKey>(copiedCosts.Length);
            for (var index = 0; index < copiedCosts.Length; index++)
            {
                if (!resources.Add(copiedCosts[index].ResourceKey))
                {
                    throw new ArgumentException("An ability cannot charge the same resource more than once.", nameof(costs));
                }
            }
        }

        // Effects must hold at least one key, and every key must be valid and distinct. They are
        // checked in that order, so an empty list reports the count error.
        var copiedEffects = ContentRegistryBuilder.CopyToArray(effectKeys);
        if (copiedEffects.Length == 0)
        {
            throw new ArgumentException("An ability requires at least one effect.", nameof(effectKeys));
        }

        for (var index = 0; index < copiedEffects.Length; index++)
        {
            if (!copiedEffects[index].IsValid)
            {
                throw new ArgumentException("Ability effect keys must be valid.", nameof(effectKeys));
            }
        }

        if (copiedEffects.Length > 1)
        {
            var seen = new HashSet<ContentKey>((copiedEffects.Length));
            for (var index = 0; index < copiedEffects.Length; index++)
            {
                if (!seen.Add(copiedEffects[index]))
                {
                    throw new ArgumentException("Ability effect keys must be unique.", nameof(effectKeys));
                }
            }
        }

        Key = key;
        // The null checks on targeting, cast and cooldown run after all collection checks, so bad
        // costs or effects are reported before a missing targeting object.
        Targeting = targeting ?? throw new ArgumentNullException(nameof(targeting));
        Cast = cast ?? throw new ArgumentNullException(nameof(cast));
        Cooldown = cooldown ?? throw new ArgumentNullException(nameof(cooldown));
        _costs = Array.AsReadOnly(copiedCosts);
        _effectKeys = Array.AsReadOnly(copiedEffects);
    }

    public ContentKey Key { get; }
    public IReadOnlyList<AbilityCostDefinition> Costs => _costs;
    public AbilityTargetingDefinition Targeting { get; }
    public AbilityCastDefinition Cast { get; }
    public AbilityCooldownDefinition Cooldown { get; }
    public IReadOnlyList<ContentKey> EffectKeys => _effectKeys;
}

/// <summary>
/// A cost whose resource has been turned into a handle. Being a struct, cloning an array of these
/// copies each value.
/// </summary>
public readonly struct ResolvedAbilityCostDefinition
{
    internal ResolvedAbilityCostDefinition(
        ContentHandle resource,
        int amount)
    {
        Resource = resource;
        Amount = amount;
    }

    public ContentHandle Resource { get; }
    public int Amount { get; }
}

/// <summary>
/// An effect with its key, payload and children held as handles. It is built only inside this
/// assembly and keeps whatever values it is given.
/// </summary>
public sealed class ResolvedAbilityEffectDefinition
{
    private readonly ReadOnlyCollection<ContentHandle> _childEffects;

    internal ResolvedAbilityEffectDefinition(
        ContentHandle handle,
        AbilityEffectFamily family,
        int magnitude,
        ContentHandle payload,
        uint durationTicks,
        uint radiusMillimeters,
        ContentHandle[] childEffects)
    {
        Handle = handle;
        Family = family;
        Magnitude = magnitude;
        Payload = payload;
        DurationTicks = durationTicks;
        RadiusMillimeters = radiusMillimeters;
        // The incoming array is cloned before wrapping, so later writes by the builder to its own
        // array do not show here.
        _childEffects = Array.AsReadOnly((ContentHandle[])childEffects.Clone());
    }

    public ContentHandle Handle { get; }
    public AbilityEffectFamily Family { get; }
    public int Magnitude { get; }
    public ContentHandle Payload { get; }
    public uint DurationTicks { get; }
    public uint RadiusMillimeters { get; }
    public IReadOnlyList<ContentHandle> ChildEffects => _childEffects;
}

/// <summary>
/// The handle-based form of a status effect. Each value is read once from the authored definition,
/// so this object does not keep a reference to that definition.
/// </summary>
public sealed class ResolvedStatusEffectDefinition
{
    internal ResolvedStatusEffectDefinition(
        ContentHandle handle,
        StatusEffectDefinition definition)
    {
        Handle = handle;
        DurationTicks = definition.DurationTicks;
        MaximumStacks = definition.MaximumStacks;
        Stacking = definition.Stacking;
        Persistence = definition.Persistence;
        IncomingDamagePermille = definition.IncomingDamagePermille;
        MovementSpeedPermille = definition.MovementSpeedPermille;
    }

    public ContentHandle Handle { get; }
    public uint DurationTicks { get; }
    public byte MaximumStacks { get; }
    public StatusStackingPolicy Stacking { get; }
    public AbilityStatePersistence Persistence { get; }
    public ushort IncomingDamagePermille { get; }
    public ushort MovementSpeedPermille { get; }
}

/// <summary>
/// An ability with its costs and effects held as handles, while sharing the authored targeting,
/// cast and cooldown objects.
/// </summary>
public sealed class ResolvedAbilityDefinition
{
    private readonly ReadOnlyCollection<ResolvedAbilityCostDefinition> _costs;
    private readonly ReadOnlyCollection<ContentHandle> _effects;

    internal ResolvedAbilityDefinition(
        ContentHandle handle,
        ResolvedAbilityCostDefinition[] costs,
        AbilityTargetingDefinition targeting,
        AbilityCastDefinition cast,
        AbilityCooldownDefinition cooldown,
        ContentHandle[] effects)
    {
        Handle = handle;
        Targeting = targeting;
        Cast = cast;
        Cooldown = cooldown;
        // Both arrays are cloned before wrapping, so the lists this object exposes cannot be
        // changed through the caller's arrays.
        _costs = Array.AsReadOnly((ResolvedAbilityCostDefinition[])costs.Clone());
        _effects = Array.AsReadOnly((ContentHandle[])effects.Clone());
    }

    public ContentHandle Handle { get; }
    public IReadOnlyList<ResolvedAbilityCostDefinition> Costs => _costs;
    public AbilityTargetingDefinition Targeting { get; }
    public AbilityCastDefinition Cast { get; }
    public AbilityCooldownDefinition Cooldown { get; }
    public IReadOnlyList<ContentHandle> Effects => _effects;
}
