using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Single durable authority for a regional elite boss world encounter.
/// </summary>
public sealed class RegionalEliteBossAuthority
{
    /// <summary>
    /// Contributions, lease and timers are reset only by Spawn. CalculateRewardDistribution must
    /// therefore run before the boss respawns, or the damage log is lost.
    /// </summary>
    private readonly RegionalEliteBossDefinition _definition;
    private EliteBossLifecycleState _state;
    private uint _currentHealth;
    private EntityId _claimedParty;
    private uint _reservationExpiryTick;
    private uint _respawnAvailableTick;
    private uint _deathTick;
    private readonly Dictionary<EntityId, uint> _contributions = new();

    public RegionalEliteBossAuthority(RegionalEliteBossDefinition definition)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _state = EliteBossLifecycleState.Dormant;
        _currentHealth = definition.MaxHealth;
    }

    public RegionalEliteBossDefinition Definition => _definition;
    public EliteBossLifecycleState State => _state;
    public uint CurrentHealth => _currentHealth;
    public uint MaxHealth => _definition.MaxHealth;
    public EntityId ClaimedParty => _claimedParty;
    public uint ReservationExpiryTick => _reservationExpiryTick;
    public uint RespawnAvailableTick => _respawnAvailableTick;
    public uint DeathTick => _deathTick;
    public IReadOnlyDictionary<EntityId, uint> Contributions => _contributions;

    public bool IsReserved(uint currentTick)
    {
        // A valid claim with expiry 0 never lapses here. The expiry tick is inclusive: a lease
        // ending at tick 100 still blocks others at tick 100 and frees at 101.
        return _claimedParty.IsValid && (_reservationExpiryTick == 0 || currentTick <= _reservationExpiryTick);
    }

    /// <summary>
    /// Transitions the encounter to Active and resets transient combat logs.
    /// </summary>
    public void Spawn(uint currentTick)
    {
        // Resets every per-life field, including the lease and the contribution log. currentTick
        // is not stored.
        _state = EliteBossLifecycleState.Active;
        _currentHealth = _definition.MaxHealth;
        _contributions.Clear();
        _claimedParty = EntityId.Invalid;
        _reservationExpiryTick = 0;
        _respawnAvailableTick = 0;
        _deathTick = 0;
    }

    /// <summary>
    /// Claims a temporary lease reservation over this encounter for a party or solo player.
    /// Anti-dog-pile: blocks others from reserving while lease is active.
    /// </summary>
    public bool TryClaimReservation(EntityId partyOrActor, uint currentTick, uint durationTicks = 0)
    {
        if (!partyOrActor.IsValid)
        {
            return false;
        }

        if (_state != EliteBossLifecycleState.Active)
        {
            return false; // Cannot reserve dormant or dead encounters
        }

        // The current holder may claim again. That restarts the lease from currentTick rather than
        // adding to the old expiry.
        if (IsReserved(currentTick) && _claimedParty != partyOrActor)
        {
            return false; // Locked out by another party, preventing dog-pile
        }

        // A zero duration falls back to the definition default.
        uint duration = durationTicks > 0 ? durationTicks : _definition.DefaultReservationDurationTicks;
        _claimedParty = partyOrActor;
        // checked: an expiry past uint.MaxValue throws OverflowException instead of wrapping to a
        // small tick.
        _reservationExpiryTick = checked(currentTick + duration);
        return true;
    }

    /// <summary>
    /// Explicitly releases a reservation held by the claiming party.
    /// </summary>
    public bool TryReleaseReservation(EntityId partyOrActor)
    {
        if (!partyOrActor.IsValid || _claimedParty != partyOrActor)
        {
            return false;
        }

        _claimedParty = EntityId.Invalid;
        _reservationExpiryTick = 0;
        return true;
    }

    /// <summary>
    /// Processes combat damage contribution from an actor. 
    /// Validates lease reservation before recording damage.
    /// </summary>
    public bool TryRecordDamage(EntityId attacker, uint damage, uint currentTick, out uint actualDamage, out bool defeated, out string rejectionReason)
    {
        actualDamage = 0;
        defeated = false;
        rejectionReason = string.Empty;

        if (!attacker.IsValid)
        {
            rejectionReason = "Attacker is invalid.";
            return false;
        }

        if (_state != EliteBossLifecycleState.Active)
        {
            rejectionReason = "Boss is not currently active.";
            return false;
        }

        if (damage == 0)
        {
            rejectionReason = "Damage must be greater than zero.";
            return false;
        }

        // Honor reservation: only the lease owner can deal damage if lease is active
        if (IsReserved(currentTick) && _claimedParty != attacker)
        {
            rejectionReason = "Boss is reserved by another party lease.";
            return false;
        }

        // Clamp against current remaining health
        actualDamage = Math.Min(damage, _currentHealth);
        // The attacker id must equal the claimed id exactly. A lapsed lease that Update has not
        // cleared yet no longer blocks anyone. Clamping keeps health from underflowing, so one
        // life's contributions sum to at most MaxHealth. For example, 30 damage against 12
        // remaining records 12.
        _currentHealth -= actualDamage;

        if (!_contributions.TryGetValue(attacker, out var current))
        {
            current = 0;
        }
        _contributions[attacker] = checked(current + actualDamage);

        // The killing blow moves straight to Defeated, so later hits are rejected. Respawn delay
        // counts from this tick.
        if (_currentHealth == 0)
        {
            defeated = true;
            _state = EliteBossLifecycleState.Defeated;
            _deathTick = currentTick;
            _respawnAvailableTick = checked(currentTick + _definition.RespawnDelayTicks);
        }

        return true;
    }

    /// <summary>
    /// Computes a proportional reward distribution based on total damage contributed.
    /// Sum of awarded tokens is guaranteed to equal TotalTokenReward exactly (top participant sweep).
    /// </summary>
    public IReadOnlyList<BossRewardShare> CalculateRewardDistribution()
    {
        // Empty before any damage and after every Spawn.
        if (_contributions.Count == 0)
        {
            return Array.Empty<BossRewardShare>();
        }

        uint totalDamage = 0;
        foreach (var dmg in _contributions.Values)
        {
            totalDamage = checked(totalDamage + dmg);
        }

        if (totalDamage == 0)
        {
            return Array.Empty<BossRewardShare>();
        }

        // Each share is floor(TotalTokenReward * damage / totalDamage), and permille is floored
        // the same way. Example: 100 tokens, A dealt 2 and B dealt 1. A gets 66 tokens (666
        // permille), B gets 33 (333), and 1 token is left for the remainder step.
        var shares = new List<BossRewardShare>(_contributions.Count);
        uint distributedTokens = 0;
        EntityId topParticipant = EntityId.Invalid;
        uint topDamage = 0;

        // First pass: compute base distribution percentages
        foreach (var kv in _contributions)
        {
            // Calculate permille (0-1000)
            ushort permille = checked((ushort)((kv.Value * 1000UL) / totalDamage));            
            
            // Calculate tokens awarded
            uint tokens = checked((uint)((ulong)_definition.TotalTokenReward * kv.Value / totalDamage));
            distributedTokens = checked(distributedTokens + tokens);

            // Strict comparison: on a damage tie, the participant met first in enumeration stays
            // top.
            if (kv.Value > topDamage)
            {
                topDamage = kv.Value;
                topParticipant = kv.Key;
            }

            shares.Add(new BossRewardShare(kv.Key, kv.Value, permille, tokens));
        }

        // Rounding remainder token correction: distribute remaining tokens to the top participant
        uint remainderTokens = _definition.TotalTokenReward > distributedTokens ? _definition.TotalTokenReward - distributedTokens : 0;
        // Flooring only loses tokens, so the remainder is never negative. In the example A ends
        // with 67 and the total is 100. Permille is not adjusted and may sum below 1000.
        if (remainderTokens > 0 && topParticipant.IsValid)
        {
            for (int i = 0; i < shares.Count; i++)
            {
                if (shares[i].Participant == topParticipant)
                {
                    shares[i] = new BossRewardShare(
                        shares[i].Participant,
                        shares[i].DamageContributed,
                        shares[i].ContributionPermille,
                        shares[i].TokensAwarded + remainderTokens);
                    break;
                }
            }
        }

        // Deterministic final ordering: sort top damage contributors first
        for (int i = 1; i < shares.Count; i++)
        {
            // Insertion sort, descending by damage. It is stable, so ties keep enumeration order.
            var key = shares[i];
            int j = i - 1;
            while (j >= 0 && shares[j].DamageContributed < key.DamageContributed)
            {
                shares[j + 1] = shares[j];
                j--;
            }
            shares[j + 1] = key;
        }

        return shares.ToArray();
    }

    /// <summary>
    /// Tick update to manage lease expiry and respawn timers.
    /// </summary>
    public void Update(uint currentTick)
    {
        // Defeated lasts only until the next Update call, whatever the tick. The respawn check
        // starts in Respawning, so a respawn takes at least two calls.
        if (_state == EliteBossLifecycleState.Active)
        {
            // Mirrors IsReserved: the expiry tick is inclusive, and a claim with expiry 0 is never
            // released here.
            if (_claimedParty.IsValid && _reservationExpiryTick > 0 && currentTick > _reservationExpiryTick)
            {
                // Lease expired, free the encounter to be claimed by others
                _claimedParty = EntityId.Invalid;
                _reservationExpiryTick = 0;
            }
        }
        else if (_state == EliteBossLifecycleState.Defeated)
        {
            // Transition to respawning queue timer
            _state = EliteBossLifecycleState.Respawning;
        }
        else if (_state == EliteBossLifecycleState.Respawning)
        {
            // Reached at or after DeathTick + RespawnDelayTicks.
            if (currentTick >= _respawnAvailableTick)
            {
                Spawn(currentTick);
            }
        }
    }
}

/// <summary>
/// Transient live aggregate capturing a spawned creature's combat state inside a zone.
/// </summary>
public sealed class SpawnedCreatureRecord
{
    public SpawnedCreatureRecord(
        EntityId entityId,
        ContentKey zoneKey,
        ContentKey creatureKey,
        VoxelAddress address,
        int maxHealth,
        int currentHealth,
        uint spawnTick,
        EntityId claimedPartyOrActor = default,
        uint reservationExpiryTick = 0,
        EntityId firstTagger = default,
        uint deathTick = 0)
    {
        EntityId = entityId;
        ZoneKey = zoneKey;
        CreatureKey = creatureKey;
        Address = address;
        // MaxHealth is at least 1, and CurrentHealth is clamped into 0..MaxHealth. For example,
        // maxHealth 0 with currentHealth 5 gives 1 and 1.
        MaxHealth = Math.Max(1, maxHealth);
        CurrentHealth = Math.Max(0, Math.Min(currentHealth, MaxHealth));
        SpawnTick = spawnTick;
        ClaimedPartyOrActor = claimedPartyOrActor;
        ReservationExpiryTick = reservationExpiryTick;
        FirstTagger = firstTagger;
        DeathTick = deathTick;
    }

    public EntityId EntityId { get; }
    public ContentKey ZoneKey { get; }
    public ContentKey CreatureKey { get; }
    public VoxelAddress Address { get; }
    public int MaxHealth { get; }
    public int CurrentHealth { get; set; }
    public uint SpawnTick { get; }
    public EntityId ClaimedPartyOrActor { get; set; }
    public uint ReservationExpiryTick { get; set; }
    public EntityId FirstTagger { get; set; }
    public uint DeathTick { get; set; }

    public bool IsAlive => CurrentHealth > 0;

    public bool IsReserved(uint currentTick)
    {
        // A valid claim with expiry 0 never lapses, and the expiry tick itself still counts as
        // reserved.
        return ClaimedPartyOrActor.IsValid && (ReservationExpiryTick == 0 || currentTick <= ReservationExpiryTick);
    }
}
