/*
 * Holds a read-only, validated snapshot of timed-projectile state: a configuration hash, a tick
 * rate, the next instance ID to allocate, projectile rows and one use record per owner. The class
 * constructor throws on any invalid argument before it sets a property. Every projectile must
 * point at an owner that has a use record. Both lists are sorted, so the exposed order does not
 * depend on the order the rows came in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Latest launch sequence for one authoritative account.</summary>
public readonly struct TimedProjectileUseCheckpoint
{
    /// <summary>
    /// An owner that is not valid or a sequence of zero throws. A default value of this struct
    /// skips the constructor and so can carry both, which is why the checkpoint constructor checks
    /// each row again.
    /// </summary>
    public TimedProjectileUseCheckpoint(
        EntityId owner,
        ulong lastSequence,
        uint remainingCooldownTicks)
    {
        if (!owner.IsValid || lastSequence == 0)
            throw new ArgumentException("Projectile use identity and sequence must be valid.");
        Owner = owner;
        LastSequence = lastSequence;
        RemainingCooldownTicks = remainingCooldownTicks;
    }

    public EntityId Owner { get; }
    public ulong LastSequence { get; }
    public uint RemainingCooldownTicks { get; }
}

/// <summary>
/// Built only through its constructor, which either throws or leaves every property set. The ID
/// allocator, projectile rows and owner records are checked against each other there.
/// </summary>
public sealed class TimedProjectileCheckpoint
{
    public TimedProjectileCheckpoint(
        Hash256 configurationHash,
        uint ticksPerSecond,
        ulong nextInstanceId,
        IEnumerable<TimedProjectileCheckpointEntry> projectiles,
        IEnumerable<TimedProjectileUseCheckpoint> uses)
    {
        // A zero hash, a zero tick rate or a zero allocator value is rejected, as is a null
        // sequence.
        if (configurationHash.IsZero)
            throw new ArgumentException("Projectile configuration hash must be valid.", nameof(configurationHash));
        if (ticksPerSecond == 0) throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
        if (nextInstanceId == 0) throw new ArgumentOutOfRangeException(nameof(nextInstanceId));
        if (projectiles == null) throw new ArgumentNullException(nameof(projectiles));
        if (uses == null) throw new ArgumentNullException(nameof(uses));

        // The array returned here is the one that is checked, sorted and exposed as Projectiles.
        var copiedProjectiles = AbilityRuntimeState.CopyToArray(projectiles);
        foreach (var projectile in copiedProjectiles)
            if (projectile == null)
                throw new ArgumentException("Null projectile row.", nameof(projectiles));

        var copiedUses = AbilityRuntimeState.CopyToArray(uses);
        var owners = new HashSet<EntityId>();
        foreach (var use in copiedUses)
        {
            // Building a throwaway checkpoint row repeats the owner and sequence check for rows
            // that never went through the constructor, such as default values.
            _ = new TimedProjectileUseCheckpoint(
                use.Owner,
                use.LastSequence,
                use.RemainingCooldownTicks);
            // HashSet.Add returns false for an owner already seen, so two use records for one
            // owner throw.
            if (!owners.Add(use.Owner))
                throw new ArgumentException("Duplicate projectile owner use state.", nameof(uses));
        }

        // The owners set filled above must be complete before this loop can check that each
        // projectile has an owner.
        var instances = new HashSet<ulong>();
        foreach (var projectile in copiedProjectiles)
        {
            // With NextInstanceId 5, a row with ID 5 or 7 throws, two rows both with ID 3 throw,
            // and a row whose owner has no use record throws.
            if (projectile.InstanceId >= nextInstanceId ||
                !instances.Add(projectile.InstanceId) ||
                !owners.Contains(projectile.Owner))
                throw new ArgumentException(
                    "Projectile IDs must precede the allocator, be unique and have an owner use state.",
                    nameof(projectiles));
        }

        // Projectiles are ordered by ascending InstanceId and uses by EntityId comparison, so
        // equal contents give equal lists.
        if (copiedProjectiles.Length > 1)
            Array.Sort(copiedProjectiles, static (a, b) => a.InstanceId.CompareTo(b.InstanceId));
        if (copiedUses.Length > 1)
            Array.Sort(copiedUses, static (a, b) => a.Owner.CompareTo(b.Owner));

        ConfigurationHash = configurationHash;
        TicksPerSecond = ticksPerSecond;
        NextInstanceId = nextInstanceId;
        Projectiles = Array.AsReadOnly(copiedProjectiles);
        Uses = Array.AsReadOnly(copiedUses);
    }

    public Hash256 ConfigurationHash { get; }
    public uint TicksPerSecond { get; }
    public ulong NextInstanceId { get; }
    public IReadOnlyList<TimedProjectileCheckpointEntry> Projectiles { get; }
    public IReadOnlyList<TimedProjectileUseCheckpoint> Uses { get; }
}
