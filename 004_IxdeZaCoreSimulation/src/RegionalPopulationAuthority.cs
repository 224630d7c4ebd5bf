using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Defines a spawnable creature population zone within an adapter pack.
/// </summary>
public sealed class RegionalPopulationZoneDefinition
{
    public RegionalPopulationZoneDefinition(
        ContentKey zoneKey,
        ContentKey creatureKey,
        int minPopulation,
        int maxPopulation,
        uint respawnDelayTicks,
        uint defaultReservationDurationTicks,
        ulong randomSeed,
        VoxelAddress centerAddress,
        int spawnRadiusVoxels = 16,
        ContentKey associatedMasteryKey = default,
        int baseHealth = 50)
    {
        if (!zoneKey.IsValid)
        {
            throw new ArgumentException("Zone key must be valid.", nameof(zoneKey));
        }
        if (!creatureKey.IsValid)
        {
            throw new ArgumentException("Creature key must be valid.", nameof(creatureKey));
        }
        if (minPopulation < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minPopulation));
        }
        // Max must be at least 1 even when MinPopulation is 0, so min 0 with max 0 is rejected.
        if (maxPopulation < minPopulation || maxPopulation == 0)
        {
            throw new ArgumentException("Max population must be >= min population and > 0.", nameof(maxPopulation));
        }
        // Zero respawn delays and zero lease durations are refused here, not clamped.
        if (respawnDelayTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(respawnDelayTicks));
        }
        if (defaultReservationDurationTicks == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultReservationDurationTicks));
        }
        if (spawnRadiusVoxels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(spawnRadiusVoxels));
        }

        ZoneKey = zoneKey;
        CreatureKey = creatureKey;
        MinPopulation = minPopulation;
        MaxPopulation = maxPopulation;
        RespawnDelayTicks = respawnDelayTicks;
        DefaultReservationDurationTicks = defaultReservationDurationTicks;
        RandomSeed = randomSeed;
        CenterAddress = centerAddress;
        SpawnRadiusVoxels = spawnRadiusVoxels;
        AssociatedMasteryKey = associatedMasteryKey;
        // BaseHealth is clamped to 1 rather than rejected.
        BaseHealth = Math.Max(1, baseHealth);
    }

    public ContentKey ZoneKey { get; }
    public ContentKey CreatureKey { get; }
    public int MinPopulation { get; }
    public int MaxPopulation { get; }
    public uint RespawnDelayTicks { get; }
    public uint DefaultReservationDurationTicks { get; }
    public ulong RandomSeed { get; }
    public VoxelAddress CenterAddress { get; }
    public int SpawnRadiusVoxels { get; }
    public ContentKey AssociatedMasteryKey { get; }
    public int BaseHealth { get; }
}

/// <summary>
/// Single active regional population authority.
/// Maintains spawned creatures, enforces minimum population, resolves deterministic spawning,
/// handles respawn queueing, executes anti-kill-steal checks, and tags reservations.
/// </summary>
public sealed class RegionalPopulationAuthority
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly IEntityIdAllocator _entityIds;
    private readonly MasteryEvidenceIdAllocator _evidenceIds;
    private readonly Dictionary<ContentKey, RegionalPopulationZoneDefinition> _zones = new();
    /// <summary>
    /// Records are never removed on death; counts and queries filter on IsAlive instead.
    /// </summary>
    private readonly Dictionary<EntityId, SpawnedCreatureRecord> _creatures = new();
    /// <summary>
    /// One entry per defeat. Entries carry only the zone, not the dead creature.
    /// </summary>
    private readonly List<QueuedRespawn> _respawnQueue = new();

    public RegionalPopulationAuthority(ActiveWorldPackSet packSet, IEntityIdAllocator entityIds, MasteryEvidenceIdAllocator evidenceIds)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        _entityIds = entityIds ?? throw new ArgumentNullException(nameof(entityIds));
        _evidenceIds = evidenceIds ?? throw new ArgumentNullException(nameof(evidenceIds));
    }

    public int TotalActiveCreatures
    {
        get
        {
            int count = 0;
            foreach (var creature in _creatures.Values)
            {
                if (creature.IsAlive)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Registers a regional population zone.
    /// </summary>
    public void RegisterZone(RegionalPopulationZoneDefinition zone)
    {
        if (zone is null)
        {
            throw new ArgumentNullException(nameof(zone));
        }

        if (_zones.ContainsKey(zone.ZoneKey))
        {
            throw new ArgumentException($"Zone {zone.ZoneKey} already registered.");
        }

        _zones[zone.ZoneKey] = zone;
    }

    /// <summary>
    /// Spawns initial population up to MinPopulation for the given zone.
    /// </summary>
    public void InitializeZone(ContentKey zoneKey, uint currentTick)
    {
        if (!_zones.TryGetValue(zoneKey, out var zone))
        {
            throw new KeyNotFoundException($"Zone {zoneKey} not found.");
        }

        int currentCount = CountActiveCreaturesInZone(zoneKey);
        // Negative when the zone already meets MinPopulation, which skips the loop. Spawn indices
        // restart at 0 on every call, so repeated calls reuse the same jitter offsets.
        int toSpawn = zone.MinPopulation - currentCount;
        for (int i = 0; i < toSpawn; i++)
        {
            SpawnCreature(zone, currentTick, i);
        }
    }

    /// <summary>
    /// Retrieves all alive creature records in a zone.
    /// </summary>
    public IReadOnlyCollection<SpawnedCreatureRecord> GetActiveCreatures(ContentKey zoneKey)
    {
        var active = new List<SpawnedCreatureRecord>();
        foreach (var creature in _creatures.Values)
        {
            if (creature.ZoneKey == zoneKey && creature.IsAlive)
            {
                active.Add(creature);
            }
        }
        // Returns a snapshot array, but the records inside are the live mutable ones.
        return active.ToArray();
    }

    /// <summary>
    /// Attempts to retrieve a spawned creature record.
    /// </summary>
    public bool TryGetCreature(EntityId creatureId, out SpawnedCreatureRecord creature)
    {
        return _creatures.TryGetValue(creatureId, out creature!);
    }

    /// <summary>
    /// Attempts to lease a reservation over a creature for exclusive headless combat driving.
    /// </summary>
    public bool TryReserve(EntityId claimant, EntityId creatureId, uint currentTick, uint durationTicks = 0)
    {
        // Dead or unknown creatures cannot be reserved.
        if (!claimant.IsValid || !_creatures.TryGetValue(creatureId, out var creature) || !creature.IsAlive)
        {
            return false;
        }

        // Check anti-kill-steal reservation lock
        if (creature.IsReserved(currentTick) && creature.ClaimedPartyOrActor != claimant)
        {
            return false;
        }

        if (!_zones.TryGetValue(creature.ZoneKey, out var zone))
        {
            return false;
        }

        // The current holder may re-reserve, which restarts the lease from currentTick. A zero
        // duration uses the zone default.
        uint duration = durationTicks > 0 ? durationTicks : zone.DefaultReservationDurationTicks;
        creature.ClaimedPartyOrActor = claimant;
        // checked: an expiry past uint.MaxValue throws OverflowException.
        creature.ReservationExpiryTick = checked(currentTick + duration);
        return true;
    }

    /// <summary>
    /// Releases a reservation lease held by the claiming actor.
    /// </summary>
    public bool TryReleaseReservation(EntityId claimant, EntityId creatureId)
    {
        // Releasing does not require the creature to be alive.
        if (!claimant.IsValid || !_creatures.TryGetValue(creatureId, out var creature))
        {
            return false;
        }

        if (creature.ClaimedPartyOrActor != claimant)
        {
            return false;
        }

        creature.ClaimedPartyOrActor = EntityId.Invalid;
        creature.ReservationExpiryTick = 0;
        return true;
    }

    /// <summary>
    /// Validates whether an actor is allowed to engage/tag a creature.
    /// Blocks engagement if an active lease is held by another party (Anti-Kill-Steal).
    /// </summary>
    public bool IsCreatureReservedByOther(EntityId actor, EntityId creatureId, uint currentTick)
    {
        // Unknown or dead creatures report false, so false does not mean the creature can be
        // tagged.
        if (!_creatures.TryGetValue(creatureId, out var creature) || !creature.IsAlive)
        {
            return false;
        }

        return creature.IsReserved(currentTick) && creature.ClaimedPartyOrActor != actor;
    }

    /// <summary>
    /// Records actor engagement on a creature. Returns false if violated by anti-kill-steal logic.
    /// </summary>
    public bool TryTagCreature(EntityId actor, EntityId creatureId, uint currentTick, out string reason)
    {
        reason = string.Empty;
        if (!actor.IsValid)
        {
            reason = "Actor is invalid.";
            return false;
        }

        if (!_creatures.TryGetValue(creatureId, out var creature) || !creature.IsAlive)
        {
            reason = "Creature not found or dead.";
            return false;
        }

        // Check current reservation status
        if (creature.IsReserved(currentTick) && creature.ClaimedPartyOrActor != actor)
        {
            reason = "Creature is reserved by another party (anti-kill-steal).";
            return false;
        }

        // If unreserved, the first engaging actor becomes the first tagger
        if (!creature.FirstTagger.IsValid)
        {
            // Set once per record; a respawn creates a fresh record with no tagger. A lease
            // holder's tag sets it too.
            creature.FirstTagger = actor;
        }

        return true;
    }

    /// <summary>
    /// Processes a creature defeat, queues its respawn, and accrues mastery evidence
    /// routed strictly to the single killer (or the reserved party representative).
    /// </summary>
    /// <param name="killer">The actor (or party representative) who dealt the final blow.</param>
    /// <param name="creatureId">The creature entity killed.</param>
    /// <param name="currentTick">Current simulation tick.</param>
    /// <param name="evidence">The resulting mastery evidence if successful.</param>
    /// <param name="reason">Rejection reason if verification or kill-stealing fails.</param>
    /// <returns>True if defeat was validated and accepted.</returns>
    public bool TryDefeatCreature(EntityId killer, EntityId creatureId, uint currentTick, out MasteryEvidence evidence, out string reason)
    {
        evidence = default;
        reason = string.Empty;

        if (!killer.IsValid)
        {
            reason = "Killer is invalid.";
            return false;
        }

        if (!_creatures.TryGetValue(creatureId, out var creature) || !creature.IsAlive)
        {
            reason = "Creature not found or already dead.";
            return false;
        }

        // Verify validity using a noncoop lease reservation predicate before issuing mastery semantic evidence.

        if (creature.IsReserved(currentTick) && creature.ClaimedPartyOrActor != killer)
        {
            reason = "Creature is reserved by another party (anti-kill-steal).";
            return false;
        }

        // First-tagger protection applies only when no lease is live. A lease holder may therefore
        // finish a creature someone else tagged first.
        if (!creature.IsReserved(currentTick))
        {
            var firstTagger = creature.FirstTagger;
            if (firstTagger.IsValid && creature.FirstTagger != killer)
            {
                reason = "Creature was first engaged by another actor (anti-kill-steal).";
                return false;
            }
        }

        // Valid kill! Apply defeat logic.
        if (!_zones.TryGetValue(creature.ZoneKey, out var zone))
        {
            reason = "Zone definition not found.";
            return false;
        }

        // The zone lookup happens before any change, so a missing zone leaves the creature alive.
        // Health is forced to 0 whatever it was; damage is not tracked here.
        creature.CurrentHealth = 0;
        creature.DeathTick = currentTick;

        // Enqueue for respawn
        _respawnQueue.Add(new QueuedRespawn
        {
            ZoneKey = zone.ZoneKey,
            AvailableTick = currentTick + zone.RespawnDelayTicks,
        });

        // Create mastery evidence
        if (zone.AssociatedMasteryKey.IsValid)
        {
            var skillHandle = _packSet.Content.Resolve(zone.AssociatedMasteryKey);
            var creatureHandle = _packSet.Content.Resolve(creature.CreatureKey);

            var id = _evidenceIds.Allocate();
            evidence = new MasteryEvidence(
                id: id,
                actor: killer,
                skill: skillHandle,
                kind: MasteryEvidenceKind.Combat,
                operationKindHandleValue: creatureHandle.Value,
                targetOrWorkId: creature.EntityId.Value,
                magnitude: (uint)creature.MaxHealth,
                toolEfficiencyPermille: 1000,
                environmentScorePermille: 500,
                integrityPermille: 1000,
                tick: 1);
        }

        // True even when no evidence was built because the zone has no mastery key; evidence is
        // then default.
        return true;
    }

    /// <summary>
    /// Processes a single simulation tick update: expires reservations and resolves queued respawns.
    /// </summary>
    public void AdvanceTime(uint currentTick, RegionalSimulationTierAuthority? tierAuthority = null)
    {
        // Expire active leases
        foreach (var creature in _creatures.Values)
        {
            // Strict > matches IsReserved's inclusive expiry. Leases with expiry 0 are left in
            // place, and dead creatures' leases expire too.
            if (creature.ClaimedPartyOrActor.IsValid && creature.ReservationExpiryTick > 0 && currentTick > creature.ReservationExpiryTick)
            {
                creature.ClaimedPartyOrActor = EntityId.Invalid;
                creature.ReservationExpiryTick = 0;
            }
        }

        // Process respawns
        var remaining = new List<QueuedRespawn>();
        for (int i = 0; i < _respawnQueue.Count; i++)
        {
            // ShouldSimulateZone runs before the readiness check. When it returns true, it moves
            // the zone's LastSimulatedTick to currentTick, so each call consumes that zone's
            // pending ticks. A zone the tier authority does not know counts as suspended.
            var queued = _respawnQueue[i];

            // Check tier suspending status if registered
            bool isSuspended = tierAuthority != null && !tierAuthority.ShouldSimulateZone(queued.ZoneKey, currentTick, out _);
            // A ready, unsuspended entry is consumed even when the zone is full or unregistered,
            // and no creature spawns for it.
            if (currentTick >= queued.AvailableTick && !isSuspended)
            {
                if (_zones.TryGetValue(queued.ZoneKey, out var zone))
                {
                    int currentCount = CountActiveCreaturesInZone(queued.ZoneKey);
                    if (currentCount < zone.MaxPopulation)
                    {
                        // The live count doubles as the spawn index, so jitter depends on how many
                        // creatures are alive.
                        SpawnCreature(zone, currentTick, currentCount);
                    }
                }
            }
            else
            {
                remaining.Add(queued);
            }
        }

        // The queue is rebuilt rather than edited in place, keeping the survivors' order.
        _respawnQueue.Clear();
        _respawnQueue.AddRange(remaining);
    }

    private int CountActiveCreaturesInZone(ContentKey zoneKey)
    {
        int count = 0;
        foreach (var creature in _creatures.Values)
        {
            if (creature.ZoneKey == zoneKey && creature.IsAlive)
            {
                count++;
            }
        }
        return count;
    }

    private void SpawnCreature(RegionalPopulationZoneDefinition zone, uint currentTick, int spawnIndex)
    {
        var entityId = _entityIds.Allocate();
        
        // Deterministic spawn coordinate jitter: deterministic offset based on seed and spawn index
        long seedJitter = (long)zone.RandomSeed ^ (spawnIndex * 31337L);
        // Offsets fall in -r..r, with r = SpawnRadiusVoxels; z uses bits 16 and up of the same
        // value. Example with seed 100, index 0 and r 16: x = 100 mod 33 - 16 = -15, and z = 0 -
        // 16 = -16.
        int xJitter = (int)((ulong)seedJitter % (ulong)(zone.SpawnRadiusVoxels * 2 + 1)) - zone.SpawnRadiusVoxels;
        int zJitter = (int)(((ulong)seedJitter >> 16) % (ulong)(zone.SpawnRadiusVoxels * 2 + 1)) - zone.SpawnRadiusVoxels;

        var center = zone.CenterAddress;
        // Truncating division turns the offsets into whole chunks, so only an offset of 16 or more
        // moves a chunk; the example gives x 0 and z -1. Y and the local index are copied from the
        // center.
        var spawnChunk = new ChunkCoord(
            center.Chunk.X + (xJitter / 16),
            center.Chunk.Y,
            center.Chunk.Z + (zJitter / 16));

        var spawnAddress = new VoxelAddress(spawnChunk, center.LocalIndex);

        var record = new SpawnedCreatureRecord(
            entityId: entityId,
            zoneKey: zone.ZoneKey,
            creatureKey: zone.CreatureKey,
            address: spawnAddress,
            maxHealth: zone.BaseHealth,
            currentHealth: zone.BaseHealth,
            spawnTick: currentTick);

        _creatures[entityId] = record;
    }

    private struct QueuedRespawn
    {
        public ContentKey ZoneKey;
        public uint AvailableTick;
    }
}
