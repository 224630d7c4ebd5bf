/*
 * Defines the content and message shapes for timed projectiles. TimedProjectileItemDefinition
 * rejects invalid item handles, non-positive damage, zero tick counts and physics values that are
 * not positive or whose square overflows. TimedProjectileItemRequest carries a launch order and
 * converts to the internal launch input. TimedProjectileSnapshot and TimedProjectileItemDecision
 * are immutable results built only inside the assembly.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Validated content definition of a timed kinematic projectile item.</summary>
public readonly struct TimedProjectileItemDefinition
{
    /// <summary>
    /// Validation runs before any property is assigned, so a constructed definition always has a
    /// valid item, damage ≥ 1, four positive finite doubles and non-zero cooldown and fuse ticks.
    /// </summary>
    public TimedProjectileItemDefinition(
        ContentHandle item,
        int damage,
        double blastRadius,
        double launchSpeed,
        double gravity,
        double collisionRadius,
        uint cooldownTicks,
        uint fuseTicks)
    {
        if (!item.IsValid) throw new ArgumentException("Projectile item must be valid.", nameof(item));
        if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
        PositiveFinite(blastRadius, nameof(blastRadius));
        PositiveFinite(launchSpeed, nameof(launchSpeed));
        PositiveFinite(gravity, nameof(gravity));
        PositiveFinite(collisionRadius, nameof(collisionRadius));
        if (cooldownTicks == 0) throw new ArgumentOutOfRangeException(nameof(cooldownTicks));
        if (fuseTicks == 0) throw new ArgumentOutOfRangeException(nameof(fuseTicks));
        Item = item;
        Damage = damage;
        BlastRadius = blastRadius;
        LaunchSpeed = launchSpeed;
        Gravity = gravity;
        CollisionRadius = collisionRadius;
        CooldownTicks = cooldownTicks;
        FuseTicks = fuseTicks;
    }

    public ContentHandle Item { get; }
    public int Damage { get; }
    public double BlastRadius { get; }
    public double LaunchSpeed { get; }
    public double Gravity { get; }
    public double CollisionRadius { get; }
    public uint CooldownTicks { get; }
    public uint FuseTicks { get; }

    /// <summary>
    /// value &lt;= 0 rejects zero and negatives. NaN needs its own test because every comparison
    /// with NaN is false. Squaring catches both infinity and finite values above about 1.34e154,
    /// whose square exceeds double.MaxValue.
    /// </summary>
    private static void PositiveFinite(double value, string name)
    {
        // Finite arithmetic used by the private deterministic path bounds the direct value and its square; both must be checked for float64 overflow.
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value * value))
            throw new ArgumentOutOfRangeException(name);
    }
}

/// <summary>Launch order DTO that names only inert authority state and a direction, never a projectile instance.</summary>
public sealed class TimedProjectileItemRequest
{
    /// <summary>
    /// Slot 0 is accepted, and the direction is stored without any check.
    /// </summary>
    public TimedProjectileItemRequest(AbilityVector direction, uint expectedInventoryRevision, int selectedSlot, ulong sequence)
    {
        // Revision mismatches are left to the authority; a negative slot or a zero sequence is rejected here.
        if (selectedSlot < 0) throw new ArgumentOutOfRangeException(nameof(selectedSlot));
        if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        Direction = direction;
        ExpectedInventoryRevision = expectedInventoryRevision;
        SelectedSlot = selectedSlot;
        Sequence = sequence;
    }

    public AbilityVector Direction { get; }
    public uint ExpectedInventoryRevision { get; }
    public int SelectedSlot { get; }
    public ulong Sequence { get; }

    /// <summary>
    /// Copies the four fields in order without validating them again.
    /// </summary>
    internal TimedProjectileLaunchInput ToInput()
        => new(Direction, ExpectedInventoryRevision, SelectedSlot, Sequence);
}

/// <summary>An immutable exact-state view; it neither retains mutable objects nor exposes the authority's packed array.</summary>
public sealed class TimedProjectileSnapshot
{
    /// <summary>
    /// Only code inside the assembly can create snapshots, and every value is stored as given.
    /// </summary>
    internal TimedProjectileSnapshot(
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        AbilityVector position,
        AbilityVector velocity,
        ulong spawnedAt,
        ulong detonatesAt,
        ulong? advancedThrough = null,
        bool stopped = false)
    {
        InstanceId = instanceId;
        Owner = owner;
        Item = item;
        Position = position;
        Velocity = velocity;
        SpawnedAt = spawnedAt;
        DetonatesAt = detonatesAt;
        // A snapshot built without advancedThrough reports its spawn tick, as a projectile that
        // has not yet been advanced.
        AdvancedThrough = advancedThrough ?? spawnedAt;
        IsStopped = stopped;
    }

    public ulong InstanceId { get; }
    public EntityId Owner { get; }
    public ContentHandle Item { get; }
    public AbilityVector Position { get; }
    public AbilityVector Velocity { get; }
    public ulong SpawnedAt { get; }
    public ulong DetonatesAt { get; }
    public ulong AdvancedThrough { get; }
    public bool IsStopped { get; }
}

/// <summary>Launch result with optional inventory and projectile snapshots.</summary>
public sealed class TimedProjectileItemDecision
{
    /// <summary>
    /// Inventory and projectile snapshots stay null unless supplied. The message is stored without
    /// a null check.
    /// </summary>
    internal TimedProjectileItemDecision(
        TimedProjectileItemStatus status,
        string message,
        InventorySnapshot? inventory = null,
        TimedProjectileSnapshot? projectile = null)
    {
        Status = status;
        Message = message;
        Inventory = inventory;
        Projectile = projectile;
    }

    public TimedProjectileItemStatus Status { get; }
    public string Message { get; }
    public InventorySnapshot? Inventory { get; }
    public TimedProjectileSnapshot? Projectile { get; }
}
