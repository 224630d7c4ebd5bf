/*
 * Immutable value structs report the outcome of launching a timed projectile, of advancing one,
 * and each damage event one causes. Every non-rejected result is built from plain scalars. Each
 * Rejected factory keeps only the status and sets every other field to zero or default, so
 * IsAccepted should be checked before any other field is read. Advance outcomes pack their stopped
 * and detonation facts into one Flags word, and only the internal factories below set it.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Plain scalar outcome of one timed-projectile launch.</summary>
public readonly struct TimedProjectileLaunchOutput
{
    public readonly TimedProjectileItemStatus Status;
    public readonly uint InventoryRevision;
    public readonly ulong InstanceId;
    public readonly EntityId Owner;
    public readonly ContentHandle Item;
    public readonly int ConsumedSlot;
    public readonly AbilityVector Position;
    public readonly AbilityVector Velocity;
    public readonly ulong SpawnedAt;
    public readonly ulong DetonatesAt;

    public TimedProjectileLaunchOutput(
        TimedProjectileItemStatus status,
        uint inventoryRevision,
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        int consumedSlot,
        AbilityVector position,
        AbilityVector velocity,
        ulong spawnedAt,
        ulong detonatesAt)
    {
        Status = status;
        InventoryRevision = inventoryRevision;
        InstanceId = instanceId;
        Owner = owner;
        Item = item;
        ConsumedSlot = consumedSlot;
        Position = position;
        Velocity = velocity;
        SpawnedAt = spawnedAt;
        DetonatesAt = detonatesAt;
    }

    /// <summary>
    /// True only for the Accepted status. Outputs from Rejected carry zeros, so InstanceId 0 or
    /// default Owner here does not name a real projectile.
    /// </summary>
    public bool IsAccepted => Status == TimedProjectileItemStatus.Accepted;

    /// <summary>
    /// Every value except the status is zero or default. ConsumedSlot is 0 here, which looks like a
    /// real slot index, so it cannot mark a rejection on its own.
    /// </summary>
    internal static TimedProjectileLaunchOutput Rejected(TimedProjectileItemStatus status)
    {
        return new(
            status,
            0,
            0,
            default,
            default,
            0,
            default,
            default,
            0,
            0);
    }
}

/// <summary>Plain scalar outcome of advancing one timed projectile.</summary>
public readonly struct TimedProjectileAdvanceOutput
{
    /// <summary>
    /// Bit 0 marks a stopped projectile and bit 1 marks a detonation. The bits are independent, so
    /// Flags ranges over 0 to 3.
    /// </summary>
    private const uint StoppedFlag = 1U;
    private const uint DetonationFlag = 1U << 1;

    public readonly TimedProjectileItemStatus Status;
    public readonly int DamageCount;
    public readonly ulong InstanceId;
    public readonly EntityId Owner;
    public readonly ContentHandle Item;
    public readonly uint Flags;
    public readonly AbilityVector Position;
    public readonly AbilityVector Velocity;
    public readonly ulong SpawnedAt;
    public readonly ulong DetonatesAt;
    public readonly ulong AdvancedThrough;

    private TimedProjectileAdvanceOutput(
        TimedProjectileItemStatus status,
        int damageCount,
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        uint flags,
        AbilityVector position,
        AbilityVector velocity,
        ulong spawnedAt,
        ulong detonatesAt,
        ulong advancedThrough)
    {
        Status = status;
        DamageCount = damageCount;
        InstanceId = instanceId;
        Owner = owner;
        Item = item;
        Flags = flags;
        Position = position;
        Velocity = velocity;
        SpawnedAt = spawnedAt;
        DetonatesAt = detonatesAt;
        AdvancedThrough = advancedThrough;
    }

    public bool IsAccepted => Status == TimedProjectileItemStatus.Accepted;
    /// <summary>
    /// Each property tests its own bit. For example, Flags 3 reports both stopped and detonated.
    /// </summary>
    public bool IsStopped => (Flags & StoppedFlag) != 0;
    public bool HasDetonation => (Flags & DetonationFlag) != 0;

    /// <summary>
    /// The outcome is always Accepted with DamageCount 0 and never has the detonation bit. Flags is
    /// 1 when isStopped is true and 0 otherwise.
    /// </summary>
    internal static TimedProjectileAdvanceOutput Moved(
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        AbilityVector position,
        AbilityVector velocity,
        ulong spawnedAt,
        ulong detonatesAt,
        ulong advancedThrough,
        bool isStopped)
    {
        return new(
            TimedProjectileItemStatus.Accepted,
            0,
            instanceId,
            owner,
            item,
            isStopped ? StoppedFlag : 0,
            position,
            velocity,
            spawnedAt,
            detonatesAt,
            advancedThrough);
    }

    /// <summary>
    /// The detonation bit is always set, and the stopped bit is added when isStopped is true. For
    /// example, isStopped false gives Flags 2, and true gives Flags 3. Velocity is forced to
    /// default whatever the projectile's last motion was.
    /// </summary>
    internal static TimedProjectileAdvanceOutput Detonated(
        ulong instanceId,
        EntityId owner,
        ContentHandle item,
        AbilityVector position,
        ulong spawnedAt,
        ulong detonatesAt,
        ulong advancedThrough,
        int damageCount,
        bool isStopped)
    {
        return new(
            TimedProjectileItemStatus.Accepted,
            damageCount,
            instanceId,
            owner,
            item,
            DetonationFlag | (isStopped ? StoppedFlag : 0),
            position,
            default,
            spawnedAt,
            detonatesAt,
            advancedThrough);
    }

    /// <summary>
    /// Unlike the Accepted factories, this leaves AdvancedThrough, DamageCount and Flags at 0. A
    /// rejected advance therefore reports neither stopped nor detonated.
    /// </summary>
    internal static TimedProjectileAdvanceOutput Rejected(TimedProjectileItemStatus status)
    {
        return new(
            status,
            0,
            0,
            default,
            default,
            0,
            default,
            default,
            0,
            0,
            0);
    }
}

/// <summary>One scalar damage event caused by a timed projectile.</summary>
public readonly struct TimedProjectileDamageOutput
{
    /// <summary>
    /// Instance id of the projectile that caused this damage, with one value per damaged target.
    /// </summary>
    public readonly ulong ProjectileInstanceId;
    public readonly EntityId Target;
    /// <summary>
    /// The target's revision number as it was given to the constructor, paired with the damage
    /// actually applied.
    /// </summary>
    public readonly uint NewRevision;
    public readonly int ActualDamage;

    public TimedProjectileDamageOutput(
        ulong projectileInstanceId,
        EntityId target,
        uint newRevision,
        int actualDamage)
    {
        ProjectileInstanceId = projectileInstanceId;
        Target = target;
        NewRevision = newRevision;
        ActualDamage = actualDamage;
    }
}
