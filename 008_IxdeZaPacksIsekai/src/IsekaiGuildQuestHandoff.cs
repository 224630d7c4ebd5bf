/*
 * Connects creature interaction results to the guild's first commission quest. EnsureActor makes
 * sure the actor has progression state and has begun the commission, creating either one if
 * needed, and hands back the latest snapshot. Apply and ApplyDefeat filter interaction results
 * down to the two quest creatures and stage a pacify or defeat outcome against that snapshot's
 * revision. Both return null when the interaction does not bear on the quest.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Bridges Isekai creature interaction outcomes into the shared quest transactions.
    /// </summary>
    public sealed class IsekaiGuildQuestHandoff
    {
        private readonly ProgressionStore _progressions;
        private readonly QuestProgressionRuntime _quests;
        private readonly ContentHandle _questHandle;

        public IsekaiGuildQuestHandoff(
            ActiveWorldPackSet packSet, ProgressionStore progressions, QuestProgressionRuntime quests)
        {
            if (packSet == null) { throw new ArgumentNullException(nameof(packSet)); }
            _progressions = progressions ?? throw new ArgumentNullException(nameof(progressions));
            _quests = quests ?? throw new ArgumentNullException(nameof(quests));
            _questHandle = packSet.Content.Resolve(BuiltInWorldPackIds.GuildFirstCommissionQuest);
        }

        /// <summary>
        /// Creates and starts state on demand; it throws instead of returning a partial state when
        /// progression cannot be created or the quest cannot begin.
        /// </summary>
        public ProgressionSnapshot EnsureActor(EntityId actorId)
        {
            if (!actorId.IsValid) { throw new ArgumentException("Actor ID must be valid.", nameof(actorId)); }
            if (!_progressions.TryGetSnapshot(actorId, out var progression))
            {
                _progressions.Create(actorId, 0);
                if (!_progressions.TryGetSnapshot(actorId, out progression))
                {
                    throw new InvalidOperationException(
                        "Could not create progression state for actor " + actorId + ".");
                }
            }
            // If the commission is already present in any status, the snapshot is returned
            // unchanged, so repeated calls do not begin it again.
            for (int i = 0; i < progression.Quests.Count; i++)
            {
                if (progression.Quests[i].Quest == _questHandle) { return progression; }
            }

            // Begin is gated on the revision just read, so this lazy start uses the freshest
            // state.
            var begin = _quests.Begin(actorId, progression.Revision, BuiltInWorldPackIds.GuildFirstCommissionQuest);
            if (begin.Status != QuestProgressionStatus.Accepted || begin.Snapshot == null)
            {
                throw new InvalidOperationException(
                    "Could not begin the Isekai guild commission: " + begin.Status + ".");
            }
            // The snapshot from Begin carries the revision after the quest started, which callers
            // must use for their next change.
            return begin.Snapshot;
        }

        public QuestProgressionResult? Apply(EntityId actorId, CreatureInteractionExecutionResult interaction)
        {
            // Failed interactions, creatures still hostile and any creature other than the two
            // quest creatures are ignored.
            if (interaction.Status != CreatureInteractionExecutionStatus.Accepted ||
                interaction.Snapshot.Resolution == CreatureInteractionResolution.Hostile ||
                !IsQuestCreature(interaction.Snapshot.CreatureKey))
            {
                return null;
            }
            // Taken after the filter, so progression is created only for interactions that matter
            // to the quest.
            var progression = EnsureActor(actorId);
            // Pacified stages the pacify outcome; any other accepted, non-hostile resolution
            // stages the defeat outcome.
            var outcome = interaction.Snapshot.Resolution == CreatureInteractionResolution.Pacified
                ? BuiltInWorldPackIds.PacifyMonsterOutcome
                : BuiltInWorldPackIds.DefeatMonsterOutcome;
            return _quests.StageOutcome(
                actorId,
                progression.Revision,
                BuiltInWorldPackIds.GuildFirstCommissionQuest,
                outcome);
        }

        /// <summary>
        /// Handles a defeat read straight from a creature snapshot rather than from an interaction
        /// result, so no interaction status is checked here.
        /// </summary>
        public QuestProgressionResult? ApplyDefeat(
            EntityId actorId, CreatureInteractionSnapshot creatureSnapshot)
        {
            if (creatureSnapshot.Resolution != CreatureInteractionResolution.Defeated ||
                !IsQuestCreature(creatureSnapshot.CreatureKey))
            {
                return null;
            }
            var progression = EnsureActor(actorId);
            return _quests.StageOutcome(
                actorId,
                progression.Revision,
                BuiltInWorldPackIds.GuildFirstCommissionQuest,
                BuiltInWorldPackIds.DefeatMonsterOutcome);
        }

        private static bool IsQuestCreature(ContentKey creatureKey)
        {
            return creatureKey == BuiltInWorldPackIds.ForestSpriteCreature ||
                creatureKey == BuiltInWorldPackIds.RoadMimicCreature;
        }
    }
}
