/*
 * Runs dungeon instances for a party, from creation with a fresh id, through Forming, Exploring,
 * Boss, CollapseWarning and Collapsing, to Extracted or Failed. Cleanup removes an instance and
 * returns a completion summary. Each instance keeps a status and last-seen tick per participant,
 * which drive reconnect checks and automatic abandonment. Boss progress must be recorded in order,
 * boss defeat then reward commit, before the instance may enter CollapseWarning. ProcessTicks
 * applies grace expiry and timed phase changes for the tick passed in, and callers read instance
 * state only through summaries.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation
{
    public sealed class DungeonAuthority
    {
        /// <summary>
        /// Mutable per-instance record, kept private; outside code sees it only through
        /// DungeonInstanceSummary.
        /// </summary>
        private sealed class InstanceState
        {
            /// <summary>
            /// Every instance starts in Forming with its creation and lifecycle-change ticks set to
            /// currentTick. Each party member starts Active with LastSeenTick at that tick, and a
            /// repeated member id collapses to a single participant.
            /// </summary>
            public InstanceState(DungeonInstanceId id, ContentHandle dungeonHandle, uint seed, IReadOnlyList<EntityId> partyMembers, uint currentTick, uint reconnectGraceTicks, uint collapseWarningTicks, uint escapeCountdownTicks, EscortPosition safeEntrancePosition = default, ContentKey entranceLandmarkKey = default)
            {
                Id = id;
                DungeonHandle = dungeonHandle;
                Seed = seed;
                Lifecycle = DungeonLifecycle.Forming;
                CreatedTick = currentTick;
                LifecycleChangeTick = currentTick;
                ReconnectGraceTicks = reconnectGraceTicks;
                CollapseWarningTicks = collapseWarningTicks;
                EscapeCountdownTicks = escapeCountdownTicks;
                SafeEntrancePosition = safeEntrancePosition;
                EntranceLandmarkKey = entranceLandmarkKey;
                TemporaryEntities = new List<EntityId>();

                Participants = new Dictionary<EntityId, DungeonParticipant>();
                foreach (EntityId actor in partyMembers)
                {
                    Participants[actor] = new DungeonParticipant(actor, DungeonParticipantStatus.Active, currentTick);
                }
            }

            public DungeonInstanceId Id { get; }
            public ContentHandle DungeonHandle { get; }
            public uint Seed { get; }
            public DungeonLifecycle Lifecycle { get; set; }
            public uint CreatedTick { get; }
            /// <summary>
            /// Tick of the last lifecycle change; the CollapseWarning and escape countdowns in
            /// ProcessTicks are measured from it.
            /// </summary>
            public uint LifecycleChangeTick { get; set; }
            public uint ReconnectGraceTicks { get; }
            public uint CollapseWarningTicks { get; }
            public uint EscapeCountdownTicks { get; }
            public bool BossDefeated { get; set; }
            public bool RewardCommitted { get; set; }
            public EscortPosition SafeEntrancePosition { get; set; }
            public ContentKey EntranceLandmarkKey { get; set; }
            public List<EntityId> TemporaryEntities { get; }
            public Dictionary<EntityId, DungeonParticipant> Participants { get; }

            /// <summary>
            /// Participants go into a new list, but that list holds the same participant objects as
            /// the live state.
            /// </summary>
            public DungeonInstanceSummary ToSummary()
            {
                return new DungeonInstanceSummary(
                    Id,
                    DungeonHandle,
                    Seed,
                    Lifecycle,
                    CreatedTick,
                    LifecycleChangeTick,
                    ReconnectGraceTicks,
                    CollapseWarningTicks,
                    EscapeCountdownTicks,
                    BossDefeated,
                    RewardCommitted,
                    new List<DungeonParticipant>(Participants.Values),
                    SafeEntrancePosition,
                    EntranceLandmarkKey);
            }
        }

        /// <summary>
        /// Instances stay here from creation until TryCleanupInstance removes them; no lifecycle
        /// state removes them on its own.
        /// </summary>
        private readonly Dictionary<DungeonInstanceId, InstanceState> _instances = new Dictionary<DungeonInstanceId, InstanceState>();
        /// <summary>
        /// Ids start at 1 and are handed out in creation order, so one authority never hands out
        /// the same id twice.
        /// </summary>
        private ulong _nextInstanceId = 1UL;
        public bool TryCreateInstance(
            ContentHandle dungeonHandle,
            uint seed,
            IReadOnlyList<EntityId> partyMembers,
            uint currentTick,
            uint reconnectGraceTicks,
            uint collapseWarningTicks,
            uint escapeCountdownTicks,
            out DungeonInstanceId instanceId)
        {
            // Delegates with a default safe entrance position and a default landmark key.
            return TryCreateInstance(dungeonHandle, seed, partyMembers, currentTick, reconnectGraceTicks, collapseWarningTicks, escapeCountdownTicks, out instanceId, default, default);
        }

        public bool TryCreateInstance(
            ContentHandle dungeonHandle,
            uint seed,
            IReadOnlyList<EntityId> partyMembers,
            uint currentTick,
            uint reconnectGraceTicks,
            uint collapseWarningTicks,
            uint escapeCountdownTicks,
            out DungeonInstanceId instanceId,
            EscortPosition safeEntrancePosition,
            ContentKey entranceLandmarkKey = default)
        {
            // A null or empty party is refused before an id is taken, so failed calls leave the id
            // sequence unchanged.
            if (partyMembers == null || partyMembers.Count == 0)
            {
                instanceId = DungeonInstanceId.Invalid;
                return false;
            }

            instanceId = new DungeonInstanceId(_nextInstanceId++);
            InstanceState state = new InstanceState(
                instanceId,
                dungeonHandle,
                seed,
                partyMembers,
                currentTick,
                reconnectGraceTicks,
                collapseWarningTicks,
                escapeCountdownTicks,
                safeEntrancePosition,
                entranceLandmarkKey);

            _instances[instanceId] = state;
            return true;
        }

        public bool TryAdvanceLifecycle(DungeonInstanceId instanceId, DungeonLifecycle target, uint currentTick, out string failureReason)
        {
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                failureReason = "Instance not found.";
                return false;
            }

            // Asking for the current state succeeds without touching LifecycleChangeTick, so
            // repeated calls do not restart timers. This check also makes Cleanup to Cleanup
            // succeed before the Cleanup case below could reject it.
            if (target == state.Lifecycle)
            {
                failureReason = null;
                return true; // Already at target
            }

            // Enforce lifecycle transition validity
            if (target < state.Lifecycle && target != DungeonLifecycle.Cleanup)
            {
                failureReason = $"Cannot regress lifecycle from {state.Lifecycle} to {target}.";
                return false;
            }

            // Each case names the only targets allowed from that state, so steps cannot be
            // skipped: Exploring may go to Boss but not straight to CollapseWarning.
            switch (state.Lifecycle)
            {
                case DungeonLifecycle.Forming:
                    if (target != DungeonLifecycle.Exploring && target != DungeonLifecycle.Failed && target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from Forming to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.Exploring:
                    if (target != DungeonLifecycle.Boss && target != DungeonLifecycle.Failed && target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from Exploring to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.Boss:
                    // Entering CollapseWarning from Boss needs both flags: the one set by
                    // TryRecordBossDefeated and then the one set by TryRecordRewardCommitted.
                    if (target == DungeonLifecycle.CollapseWarning)
                    {
                        if (!state.BossDefeated)
                        {
                            failureReason = "Cannot enter CollapseWarning before boss is defeated.";
                            return false;
                        }
                        if (!state.RewardCommitted)
                        {
                            failureReason = "Cannot enter CollapseWarning before boss reward is atomically committed.";
                            return false;
                        }
                    }
                    else if (target != DungeonLifecycle.Failed && target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from Boss to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.CollapseWarning:
                    if (target != DungeonLifecycle.Collapsing && target != DungeonLifecycle.Failed && target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from CollapseWarning to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.Collapsing:
                    if (target != DungeonLifecycle.Extracted && target != DungeonLifecycle.Failed && target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from Collapsing to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.Extracted:
                case DungeonLifecycle.Failed:
                    if (target != DungeonLifecycle.Cleanup)
                    {
                        failureReason = $"Invalid transition from {state.Lifecycle} to {target}.";
                        return false;
                    }
                    break;
                case DungeonLifecycle.Cleanup:
                    failureReason = "Instance is already in Cleanup.";
                    return false;
            }

            // A successful change stamps currentTick, which restarts the countdown ProcessTicks
            // uses for CollapseWarning and Collapsing.
            state.Lifecycle = target;
            state.LifecycleChangeTick = currentTick;
            failureReason = null;
            return true;
        }

        public bool TryRecordBossDefeated(DungeonInstanceId instanceId, uint currentTick, out string failureReason)
        {
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                failureReason = "Instance not found.";
                return false;
            }

            // Defeat can be recorded only while in Boss; recording it again succeeds and leaves
            // the flag true.
            if (state.Lifecycle != DungeonLifecycle.Boss)
            {
                failureReason = $"Cannot record boss defeat while in lifecycle {state.Lifecycle}.";
                return false;
            }

            state.BossDefeated = true;
            failureReason = null;
            return true;
        }

        public bool TryRecordRewardCommitted(DungeonInstanceId instanceId, uint currentTick, out string failureReason)
        {
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                failureReason = "Instance not found.";
                return false;
            }

            if (state.Lifecycle != DungeonLifecycle.Boss)
            {
                failureReason = $"Cannot record reward commit while in lifecycle {state.Lifecycle}.";
                return false;
            }

            // The reward commit must follow the defeat record, which keeps the order defeat,
            // commit, then CollapseWarning.
            if (!state.BossDefeated)
            {
                failureReason = "Cannot commit reward before boss is defeated.";
                return false;
            }

            state.RewardCommitted = true;
            failureReason = null;
            return true;
        }

        public bool TryExtractParticipant(DungeonInstanceId instanceId, EntityId actor, uint currentTick)
        {
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                return false;
            }

            if (!state.Participants.TryGetValue(actor, out DungeonParticipant? participant))
            {
                return false;
            }

            // The participant is marked Extracted whatever the instance's lifecycle; only the
            // instance-level change below depends on the lifecycle.
            participant.Status = DungeonParticipantStatus.Extracted;
            participant.LastSeenTick = currentTick;

            // If all active participants have extracted, transition instance to Extracted
            if (state.Lifecycle == DungeonLifecycle.Collapsing || state.Lifecycle == DungeonLifecycle.Exploring)
            {
                bool allDone = true;
                bool anyExtracted = false;
                foreach (var part in state.Participants.Values)
                {
                    if (part.Status == DungeonParticipantStatus.Extracted)
                    {
                        anyExtracted = true;
                    }
                    else if (part.Status != DungeonParticipantStatus.Abandoned)
                    {
                        allDone = false;
                        // One participant who is neither Extracted nor Abandoned is enough to stop
                        // the scan.
                        break;
                    }
                }

                if (allDone && anyExtracted)
                {
                    state.Lifecycle = DungeonLifecycle.Extracted;
                    state.LifecycleChangeTick = currentTick;
                }
            }

            return true;
        }

        public bool TryUpdateParticipantStatus(DungeonInstanceId instanceId, EntityId actor, DungeonParticipantStatus status, uint currentTick)
        {
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                return false;
            }

            if (!state.Participants.TryGetValue(actor, out DungeonParticipant? participant))
            {
                return false;
            }

            // Any status is accepted without lifecycle checks, and LastSeenTick is refreshed,
            // which restarts that participant's reconnect grace window.
            participant.Status = status;
            participant.LastSeenTick = currentTick;
            return true;
        }

        public bool CheckReconnectAllowed(DungeonInstanceId instanceId, EntityId actor, uint currentTick, out string reason)
        {
            // Checks run in a fixed order, so the reason given is the first that fails: instance,
            // membership, Extracted, Abandoned, Cleanup, then grace.
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                reason = "Instance does not exist or has expired.";
                return false;
            }

            if (!state.Participants.TryGetValue(actor, out DungeonParticipant? participant))
            {
                reason = "Actor is not a member of this dungeon instance.";
                return false;
            }

            if (participant.Status == DungeonParticipantStatus.Extracted)
            {
                reason = "Actor has already extracted from the dungeon.";
                return false;
            }

            if (participant.Status == DungeonParticipantStatus.Abandoned)
            {
                reason = "Actor has abandoned or reconnect grace has expired.";
                return false;
            }

            if (state.Lifecycle == DungeonLifecycle.Cleanup)
            {
                reason = "Instance is in terminal cleanup.";
                return false;
            }

            // A grace of zero disables expiry. Otherwise, with LastSeenTick 100 and a grace of 30,
            // tick 130 is still allowed and tick 131 is refused.
            if (state.ReconnectGraceTicks > 0 && currentTick > participant.LastSeenTick + state.ReconnectGraceTicks)
            {
                reason = "Reconnect grace period expired.";
                return false;
            }

            reason = null;
            return true;
        }

        public bool TryRecordParticipantReconnect(DungeonInstanceId instanceId, EntityId actor, uint currentTick, out string failureReason)
        {
            if (!CheckReconnectAllowed(instanceId, actor, currentTick, out failureReason))
            {
                return false;
            }

            // The indexers cannot throw here, because CheckReconnectAllowed has just confirmed
            // that the instance and the participant exist.
            InstanceState state = _instances[instanceId];
            DungeonParticipant participant = state.Participants[actor];
            // A reconnect makes the participant Active even if they were Downed, and refreshes
            // LastSeenTick for a new grace window.
            participant.Status = DungeonParticipantStatus.Active;
            participant.LastSeenTick = currentTick;
            failureReason = null;
            return true;
        }

        public void RegisterTemporaryEntity(DungeonInstanceId instanceId, EntityId entityId)
        {
            // Unknown instances, invalid ids and ids already listed are ignored without error; the
            // duplicate check is a linear scan of the list.
            if (_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                if (entityId.IsValid && !state.TemporaryEntities.Contains(entityId))
                {
                    state.TemporaryEntities.Add(entityId);
                }
            }
        }

        public IReadOnlyList<EntityId> GetTemporaryEntities(DungeonInstanceId instanceId)
        {
            if (_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                // Returns a new list, so callers cannot change the instance's own list.
                return new List<EntityId>(state.TemporaryEntities);
            }
            return Array.Empty<EntityId>();
        }

        public void ProcessTicks(uint currentTick)
        {
            foreach (InstanceState state in _instances.Values)
            {
                // Instances in Cleanup get no abandonment or timing updates.
                if (state.Lifecycle == DungeonLifecycle.Cleanup)
                {
                    continue;
                }

                // 1. Process reconnect abandons
                if (state.ReconnectGraceTicks > 0)
                {
                    // Only Active participants are abandoned when their grace runs out; Downed,
                    // Extracted and Abandoned ones keep their status. Abandonment runs before the
                    // phase checks, so anyone abandoned on this tick no longer counts as remaining
                    // in the dungeon below.
                    foreach (DungeonParticipant participant in state.Participants.Values)
                    {
                        if (participant.Status == DungeonParticipantStatus.Active &&
                            currentTick > participant.LastSeenTick + state.ReconnectGraceTicks)
                        {
                            participant.Status = DungeonParticipantStatus.Abandoned;
                        }
                    }
                }

                // 2. Process phase timing advances
                if (state.Lifecycle == DungeonLifecycle.CollapseWarning)
                {
                    // A zero duration disables the automatic advance. With LifecycleChangeTick 200
                    // and CollapseWarningTicks 50, the instance moves to Collapsing at tick 250.
                    if (state.CollapseWarningTicks > 0 && currentTick >= state.LifecycleChangeTick + state.CollapseWarningTicks)
                    {
                        state.Lifecycle = DungeonLifecycle.Collapsing;
                        state.LifecycleChangeTick = currentTick;
                    }
                }
                else if (state.Lifecycle == DungeonLifecycle.Collapsing)
                {
                    if (state.EscapeCountdownTicks > 0 && currentTick >= state.LifecycleChangeTick + state.EscapeCountdownTicks)
                    {
                        // Escape countdown expired. Check if any active/downed participants remain in dungeon.
                        bool remainingInDungeon = false;
                        foreach (DungeonParticipant participant in state.Participants.Values)
                        {
                            if (participant.Status == DungeonParticipantStatus.Active || participant.Status == DungeonParticipantStatus.Downed)
                            {
                                remainingInDungeon = true;
                                break;
                            }
                        }

                        // The instance fails only if someone Active or Downed is still inside. If
                        // no one is, it stays in Collapsing, because the move to Extracted happens
                        // only through TryExtractParticipant.
                        if (remainingInDungeon)
                        {
                            state.Lifecycle = DungeonLifecycle.Failed;
                            state.LifecycleChangeTick = currentTick;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works from any lifecycle, not just Cleanup. The summary is built from the current state,
        /// then the instance is removed, so every later lookup for this id fails.
        /// </summary>
        public bool TryCleanupInstance(DungeonInstanceId instanceId, uint currentTick, out DungeonCompletionSummary? completion, out IReadOnlyList<EntityId> cleanedEntities)
        {
            cleanedEntities = Array.Empty<EntityId>();
            if (!_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                completion = null;
                return false;
            }

            // Clamped to zero when currentTick is before creation, so the unsigned subtraction
            // cannot wrap.
            uint duration = currentTick >= state.CreatedTick ? currentTick - state.CreatedTick : 0;
            List<EntityId> extractedParticipants = new List<EntityId>();
            foreach (DungeonParticipant participant in state.Participants.Values)
            {
                if (participant.Status == DungeonParticipantStatus.Extracted)
                {
                    extractedParticipants.Add(participant.ActorId);
                }
            }

            // True only when the instance reached Extracted or every participant is Extracted; one
            // extracted member among several still inside leaves it false. The count check keeps
            // an empty participant table from matching zero against zero.
            bool anyExtracted = state.Lifecycle == DungeonLifecycle.Extracted || (state.Participants.Count > 0 && extractedParticipants.Count == state.Participants.Count);

            completion = new DungeonCompletionSummary(
                state.Id,
                state.DungeonHandle,
                state.Seed,
                state.BossDefeated,
                state.RewardCommitted,
                anyExtracted,
                duration,
                extractedParticipants,
                state.SafeEntrancePosition);

            // Hand back all temporary entities registered to this instance
            List<EntityId> temporaryEntities = new List<EntityId>(state.TemporaryEntities);
            // Handed back as a new list; this method does not remove the entities themselves.
            cleanedEntities = temporaryEntities;

            _instances.Remove(instanceId);
            return true;
        }

        public bool TryCleanupInstance(DungeonInstanceId instanceId, uint currentTick, out DungeonCompletionSummary? completion)
        {
            return TryCleanupInstance(instanceId, currentTick, out completion, out _);
        }

        public bool TryResolvePostDungeonSafePosition(EntityId actor, out EscortPosition safePosition)
        {
            // Searches only instances still stored, so after TryCleanupInstance their participants
            // resolve to nothing. If an actor is in several instances, whichever is enumerated
            // first wins.
            foreach (InstanceState state in _instances.Values)
            {
                if (state.Participants.ContainsKey(actor))
                {
                    safePosition = state.SafeEntrancePosition;
                    return true;
                }
            }

            safePosition = default;
            return false;
        }

        public bool TryGetInstance(DungeonInstanceId instanceId, out DungeonInstanceSummary? summary)
        {
            if (_instances.TryGetValue(instanceId, out InstanceState? state))
            {
                summary = state.ToSummary();
                return true;
            }

            summary = null;
            return false;
        }

        /// <summary>
        /// Same search as the safe-position lookup, returning a summary of the first instance that
        /// lists the actor, including extracted or abandoned participants.
        /// </summary>
        public bool TryGetInstanceForActor(EntityId actor, out DungeonInstanceSummary? summary)
        {
            foreach (InstanceState state in _instances.Values)
            {
                if (state.Participants.ContainsKey(actor))
                {
                    summary = state.ToSummary();
                    return true;
                }
            }

            summary = null;
            return false;
        }

        /// <summary>
        /// Builds a new list of summaries on every read and includes every stored instance whatever
        /// its lifecycle, including Extracted and Failed ones not yet cleaned up.
        /// </summary>
        public IReadOnlyList<DungeonInstanceSummary> ActiveInstances
        {
            get
            {
                List<DungeonInstanceSummary> activeSummaries = new List<DungeonInstanceSummary>(_instances.Count);
                foreach (InstanceState state in _instances.Values)
                {
                    activeSummaries.Add(state.ToSummary());
                }

                return activeSummaries;
            }
        }
    }
}
