using System;
using System.Collections.Generic;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;



namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Tracks monster encounter states and boss health/phase progression inside transient dungeon instances.
    /// Maintains server-authoritative boss vulnerability, phase thresholds, and accumulated damage contributions.
    /// </summary>
    public sealed class DungeonEncounterAuthority
    {
        /// <summary>
        /// There is one entry per instance. Calling InitializeEncounters again for the same id
        /// replaces it, resetting all room and boss progress.
        /// </summary>
        private readonly Dictionary<DungeonInstanceId, InstanceEncounters> _encounters = new Dictionary<DungeonInstanceId, InstanceEncounters>();

        private sealed class InstanceEncounters
        {
            public DungeonBossEncounterState Boss { get; set; }
            public Dictionary<int, DungeonRoomEncounterState> Rooms { get; } = new Dictionary<int, DungeonRoomEncounterState>();
        }

        /// <summary>
        /// Initializes room encounters and boss state based on the procedural layout and content templates.
        /// </summary>
        public void InitializeEncounters(
            DungeonInstanceId instanceId,
            DungeonLayout layout,
            uint bossMaxHealth,
            ContentHandle bossHandle,
            int monstersPerRoom = 2)
        {
            var state = new InstanceEncounters();

            // A null layout yields boss state with no rooms, so every room then reads as cleared.
            if (layout != null)
            {
                foreach (var node in layout.Nodes)
                {
                    // Only monster and treasure rooms get counters; every other room reads as
                    // cleared.
                    if (node.Kind == Content.DungeonModuleKind.MonsterEncounter ||
                        node.Kind == Content.DungeonModuleKind.Treasure)
                    {
                        // A monstersPerRoom of zero or less makes the room cleared from the start.
                        state.Rooms[node.NodeIndex] = new DungeonRoomEncounterState(node.NodeIndex, monstersPerRoom);
                    }
                }
            }

            state.Boss = new DungeonBossEncounterState(bossHandle, bossMaxHealth);
            _encounters[instanceId] = state;
        }

        /// <summary>
        /// Records a defeated monster in a specific room.
        /// Returns true if the defeat was recorded; roomNowCleared reports whether the room is now cleared.
        /// </summary>
        public bool TryRecordRoomMonsterDefeated(DungeonInstanceId instanceId, int nodeIndex, out bool roomNowCleared)
        {
            roomNowCleared = false;
            if (!_encounters.TryGetValue(instanceId, out var state))
            {
                return false;
            }

            if (!state.Rooms.TryGetValue(nodeIndex, out var roomState))
            {
                return false;
            }

            // The count floors at zero, so extra defeat reports still return true.
            if (roomState.RemainingMonsters > 0)
            {
                roomState.RemainingMonsters--;
            }

            // This reports current state, not the moment of clearing; it stays true for every
            // later report in a room already cleared.
            roomNowCleared = roomState.IsCleared;
            return true;
        }

        /// <summary>
        /// Checks whether all monsters inside a specific room are defeated.
        /// </summary>
        public bool IsRoomCleared(DungeonInstanceId instanceId, int nodeIndex)
        {
            // An unknown or cleaned-up instance reads as cleared.
            if (!_encounters.TryGetValue(instanceId, out var state))
            {
                return true; // default to cleared if missing
            }

            if (!state.Rooms.TryGetValue(nodeIndex, out var roomState))
            {
                return true; // rooms without monster templates are cleared on enter
            }

            return roomState.IsCleared;
        }

        /// <summary>
        /// Checks if all non-special rooms in the layout are cleared of monsters.
        /// This gates extraction zone emission and exit conditions.
        /// </summary>
        public bool AreIntermediateRoomsCleared(DungeonInstanceId instanceId, DungeonLayout layout)
        {
            if (!_encounters.TryGetValue(instanceId, out var state))
            {
                return true;
            }

            if (layout != null)
            {
                foreach (var node in layout.Nodes)
                {
                    // Exclude entrance, boss arena, and extraction rooms
                    if (node.NodeIndex != layout.EntranceNodeIndex &&
                        node.NodeIndex != layout.BossArenaNodeIndex &&
                        node.NodeIndex != layout.ExtractionNodeIndex)
                    {
                        // Rooms without a counter are skipped, so only monster and treasure rooms
                        // can hold extraction back.
                        if (state.Rooms.TryGetValue(node.NodeIndex, out var roomState))
                        {
                            if (!roomState.IsCleared)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the boss encounter health and phase statuses.
        /// </summary>
        public bool TryGetBossStatus(DungeonInstanceId instanceId, out uint currentHealth, out uint maxHealth, out byte currentPhase, out bool isDefeated)
        {
            // When the instance or boss is missing, the outputs mirror a fresh boss at phase 1.
            currentHealth = 0;
            maxHealth = 0;
            currentPhase = 1;
            isDefeated = false;

            if (!_encounters.TryGetValue(instanceId, out var state) || state.Boss == null)
            {
                return false;
            }

            currentHealth = state.Boss.CurrentHealth;
            maxHealth = state.Boss.MaxHealth;
            currentPhase = state.Boss.CurrentPhase;
            isDefeated = state.Boss.IsDefeated;

            return true;
        }

        /// <summary>
        /// Applies damage to the boss and records damage contribution from the attacker.
        /// Dispatches server-authoritative phase changes at 66% and 33% thresholds.
        /// </summary>
        public bool TryRecordBossDamage(DungeonInstanceId instanceId, EntityId attacker, uint damage, out uint remainingHealth, out byte currentPhase, out bool bossDefeated)
        {
            remainingHealth = 0;
            currentPhase = 1;
            bossDefeated = false;

            if (!_encounters.TryGetValue(instanceId, out var state) || state.Boss == null)
            {
                return false;
            }

            var boss = state.Boss;
            // Hits on a defeated boss change nothing and return false with bossDefeated set.
            if (boss.IsDefeated)
            {
                bossDefeated = true;
                currentPhase = boss.CurrentPhase;
                return false;
            }

            // Safe subtraction
            uint appliedDamage = Math.Min(damage, boss.CurrentHealth);
            boss.CurrentHealth -= appliedDamage;

            // Damage from an invalid attacker still lowers health but is left out of the reward
            // split.
            if (attacker.IsValid && appliedDamage > 0)
            {
                boss.DamageContributions.TryGetValue(attacker, out var existing);
                boss.DamageContributions[attacker] = existing + appliedDamage;
            }

            // Authoritative phase progression thresholds
            if (boss.MaxHealth > 0)
            {
                // Phase is recomputed from health after the hit, and the thresholds are inclusive.
                // Example: max 300 and health 198 give 0.66 and phase 2, while health 99 gives
                // 0.33 and phase 3. Health only falls here, so the phase never goes back down.
                double hpFraction = (double)boss.CurrentHealth / boss.MaxHealth;
                if (hpFraction <= 0.33)
                {
                    boss.CurrentPhase = 3;
                }
                else if (hpFraction <= 0.66)
                {
                    boss.CurrentPhase = 2;
                }
                else
                {
                    boss.CurrentPhase = 1;
                }
            }

            remainingHealth = boss.CurrentHealth;
            currentPhase = boss.CurrentPhase;
            bossDefeated = boss.IsDefeated;

            return true;
        }

        /// <summary>
        /// Computes shared rewards based on damage contribution weights and marks the reward committed.
        /// Distributes mastery XP via the progression store.
        /// </summary>
        public bool TryCommitBossReward(
            DungeonInstanceId instanceId,
            uint currentTick,
            DungeonAuthority dungeonAuthority,
            ProgressionStore progressionStore,
            ContentHandle masteryHandle,
            uint totalMasteryXp,
            out IReadOnlyList<DungeonBossRewardShare> shares,
            out string failureReason)
        {
            shares = null;
            if (dungeonAuthority is null)
            {
                throw new ArgumentNullException(nameof(dungeonAuthority));
            }

            if (!_encounters.TryGetValue(instanceId, out var state) || state.Boss == null)
            {
                failureReason = "Encounter state not found.";
                return false;
            }

            var boss = state.Boss;
            if (!boss.IsDefeated)
            {
                failureReason = "Boss has not been defeated yet.";
                return false;
            }

            if (boss.RewardCommitted)
            {
                failureReason = "Boss reward has already been committed.";
                return false;
            }

            // Calculate denominator
            long totalSum = 0;
            // When contributions come only from TryRecordBossDamage, each one is health actually
            // removed. They then total at most MaxHealth and fit the uint cast below.
            foreach (var val in boss.DamageContributions.Values)
            {
                totalSum += val;
            }

            uint denominator = (uint)totalSum;
            // With no credited damage, this fallback only avoids division by zero. The loop below
            // then has no entries and shares is empty.
            if (denominator == 0)
            {
                denominator = (uint)Math.Max(boss.MaxHealth, 1);
            }

            var results = new List<DungeonBossRewardShare>();
            // Shares follow Dictionary enumeration order, which is not a defined order.
            foreach (var kvp in boss.DamageContributions)
            {
                var participant = kvp.Key;
                var damage = kvp.Value;

                // Permille is floored before XP is derived from it, so shares can total under 1000
                // and some XP goes unawarded. Example: three players at 100 of 300 damage get 333
                // each; with 1000 XP each earns 333, 999 in total.
                var permille = (ushort)Math.Clamp((ulong)damage * 1000 / denominator, 0, 1000);
                var earnedXp = (uint)Math.Clamp((ulong)totalMasteryXp * permille / 1000, 0, totalMasteryXp);

                // Commit authoritative progression reward
                if (progressionStore != null && masteryHandle.IsValid && earnedXp > 0)
                {
                    if (progressionStore.TryGetSnapshot(participant, out var snapshot))
                    {
                        progressionStore.TryAwardMastery(
                            participant,
                            snapshot.Revision,
                            masteryHandle,
                            earnedXp,
                            level: 1,
                            out _,
                            out _);
                    }
                }

                results.Add(new DungeonBossRewardShare(participant, damage, permille, earnedXp));
            }

            // Commit authoritative dungeon states
            dungeonAuthority.TryRecordBossDefeated(instanceId, currentTick, out _);
            dungeonAuthority.TryRecordRewardCommitted(instanceId, currentTick, out _);

            // This flag is set last, and it alone rejects a second commit.
            boss.RewardCommitted = true;
            shares = results;
            failureReason = null;
            return true;
        }

        /// <summary>
        /// Cleans up encounter state tracking on instance destruction.
        /// </summary>
        public void Cleanup(DungeonInstanceId instanceId)
        {
            // After removal, room queries for this instance report cleared and boss queries return
            // false.
            _encounters.Remove(instanceId);
        }
    }

    /// <summary>
    /// Represents the state of monster encounters in a dungeon room node.
    /// </summary>
    public sealed class DungeonRoomEncounterState
    {
        public DungeonRoomEncounterState(int nodeIndex, int totalMonsters)
        {
            NodeIndex = nodeIndex;
            TotalMonsters = totalMonsters;
            RemainingMonsters = totalMonsters;
        }

        public int NodeIndex { get; }

        public int TotalMonsters { get; }

        public int RemainingMonsters { get; set; }

        /// <summary>
        /// Zero or negative counts read as cleared.
        /// </summary>
        public bool IsCleared => RemainingMonsters <= 0;
    }

    /// <summary>
    /// Represents the authoritative boss encounter state, phase progression, and contribution tracking.
    /// </summary>
    public sealed class DungeonBossEncounterState
    {
        public DungeonBossEncounterState(ContentHandle bossHandle, uint maxHealth)
        {
            BossHandle = bossHandle;
            MaxHealth = maxHealth;
            CurrentHealth = maxHealth;
            CurrentPhase = 1;
            DamageContributions = new Dictionary<EntityId, uint>();
        }

        public ContentHandle BossHandle { get; }

        public uint MaxHealth { get; }

        public uint CurrentHealth { get; set; }

        public byte CurrentPhase { get; set; }

        public Dictionary<EntityId, uint> DamageContributions { get; }

        /// <summary>
        /// A boss created with MaxHealth 0 is defeated from the start.
        /// </summary>
        public bool IsDefeated => CurrentHealth == 0;

        public bool RewardCommitted { get; set; }
    }

    /// <summary>
    /// Represents a participant's computed share of boss rewards based on contribution thresholds.
    /// </summary>
    public readonly struct DungeonBossRewardShare
    {
        public DungeonBossRewardShare(EntityId participant, uint damageContributed, ushort contributionPermille, uint awardedXp)
        {
            Participant = participant;
            DamageContributed = damageContributed;
            ContributionPermille = contributionPermille;
            AwardedXp = awardedXp;
        }

        public EntityId Participant { get; }

        public uint DamageContributed { get; }

        /// <summary>
        /// The range is 0 to 1000, as clamped by TryCommitBossReward.
        /// </summary>
        public ushort ContributionPermille { get; }

        public uint AwardedXp { get; }
    }
}
