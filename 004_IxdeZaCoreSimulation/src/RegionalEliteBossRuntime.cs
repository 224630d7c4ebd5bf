/*
 * Holds the fixed settings of a regional elite boss, checked once in the constructor, and a record
 * describing one participant's share of the token reward.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class RegionalEliteBossDefinition
{
    public RegionalEliteBossDefinition(
        ContentKey bossKey,
        ContentKey creatureKey,
        ContentKey landmarkKey,
        VoxelAddress spawnAddress,
        uint maxHealth,
        uint defaultReservationDurationTicks,
        uint respawnDelayTicks,
        ContentKey tokenRewardKey,
        uint totalTokenReward)
    {
        // The boss, creature and landmark keys must be valid, and all four counts must be nonzero.
        // The token reward key and spawn address are stored without any check.
        if (!bossKey.IsValid)
        {
            throw new ArgumentException("Boss key must be valid.", nameof(bossKey));
        }

        if (!creatureKey.IsValid)
        {
            throw new ArgumentException("Creature key must be valid.", nameof(creatureKey));
        }

        if (!landmarkKey.IsValid)
        {
            throw new ArgumentException("Landmark key must be valid.", nameof(landmarkKey));
        }

        if (maxHealth == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxHealth));
        }

        if (defaultReservationDurationTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultReservationDurationTicks));
        }

        if (respawnDelayTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(respawnDelayTicks));
        }

        if (totalTokenReward == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalTokenReward));
        }

        BossKey = bossKey;
        CreatureKey = creatureKey;
        LandmarkKey = landmarkKey;
        SpawnAddress = spawnAddress;
        MaxHealth = maxHealth;
        DefaultReservationDurationTicks = defaultReservationDurationTicks;
        RespawnDelayTicks = respawnDelayTicks;
        TokenRewardKey = tokenRewardKey;
        TotalTokenReward = totalTokenReward;
    }

    public ContentKey BossKey { get; }
    public ContentKey CreatureKey { get; }
    public ContentKey LandmarkKey { get; }
    public VoxelAddress SpawnAddress { get; }
    public uint MaxHealth { get; }
    public uint DefaultReservationDurationTicks { get; }
    public uint RespawnDelayTicks { get; }
    public ContentKey TokenRewardKey { get; }
    public uint TotalTokenReward { get; }
}

/// <summary>
/// ContributionPermille is in thousandths, so 1000 stands for the whole; the ushort type caps it at
/// 65535.
/// </summary>
public readonly record struct BossRewardShare(
    EntityId Participant,
    uint DamageContributed,
    ushort ContributionPermille,
    uint TokensAwarded);
