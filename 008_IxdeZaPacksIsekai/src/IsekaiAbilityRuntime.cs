/*
 * Turns a player's progression snapshot into ability unlocks and cast commands for an
 * AbilityAuthority, which holds the actor state. The constructor resolves the spell, resource and
 * quest keys once into content handles and builds a table from summoning-quest outcomes to
 * starting spells. SynchronizeActor is this class's only path that registers an actor with the
 * authority: it grants starting spells to a new actor, or unlocks whatever the progression now
 * allows for a known one. Each Cast method first checks the caller's expected progression revision
 * and, for all but Ember Bolt, the arcane ward technique. It then builds a target and sends one
 * command through Execute, which maps the authority's status to an Isekai status and reports
 * current mana.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Adapter from hidden progression facts and pack-content keys to the
    /// authoritative ability command. Keeping both identities here prevents
    /// scene code from permanently caching a name/key/handle association.
    /// </summary>
    public sealed class IsekaiAbilityRuntime
    {
        /// <summary>
        /// Command kind placed in every AbilityCommand this class builds; all casts share it, and
        /// the ability handle tells them apart.
        /// </summary>
        private const ushort CastCommandKind = 2;

        private readonly ProgressionStore _progressions;
        private readonly AbilityAuthority _authority;
        private readonly ContentHandle _mana;
        private readonly ContentHandle _arcaneWard;
        private readonly ContentHandle _emberBolt;
        private readonly ContentHandle _frostBind;
        private readonly ContentHandle _stoneSkin;
        private readonly ContentHandle _healingLight;
        private readonly ContentHandle _windStep;
        private readonly ContentHandle _meditation;
        /// <summary>
        /// Read only in SynchronizeActor, where it adds Meditation to the guild spell set both at
        /// registration and when reconciling a known actor.
        /// </summary>
        private readonly bool _unlockMeditation;
        private readonly ContentHandle _arcaneWardTechnique;
        /// <summary>
        /// These two stay default when their quest key does not resolve in the active pack set, and
        /// TryGetResolvedOutcome then treats that quest as never resolved.
        /// </summary>
        private readonly ContentHandle _summoningQuest;
        private readonly ContentHandle _guildQuest;
        /// <summary>
        /// Ordered outcome-to-starting-spells table; OutcomeSpells returns the first entry whose
        /// outcome handle matches, so entry order decides duplicates.
        /// </summary>
        private readonly List<(ContentHandle Outcome, ContentHandle[] Spells)> _outcomeSpells =
            new List<(ContentHandle, ContentHandle[])>();

        /// <summary>
        /// Meditation is unlocked only when explicitly requested. Defaults
        /// preserve the summoning outcome sequence for ordinary play.
        /// </summary>
        public IsekaiAbilityRuntime(
            ActiveWorldPackSet packSet,
            ProgressionStore progressions,
            AbilityAuthority authority,
            bool unlockMeditation = false)
        {
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));
            _progressions = progressions ?? throw new ArgumentNullException(nameof(progressions));
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            // Core handles use Resolve, while the summoning quest, guild quest, outcomes and
            // outcome spells below use TryResolve and tolerate being absent.
            _mana = packSet.Content.Resolve(BuiltInWorldPackIds.Mana);
            _arcaneWard = packSet.Content.Resolve(BuiltInWorldPackIds.ArcaneWardAbility);
            _emberBolt = packSet.Content.Resolve(BuiltInWorldPackIds.EmberBoltAbility);
            _frostBind = packSet.Content.Resolve(BuiltInWorldPackIds.FrostBindAbility);
            _stoneSkin = packSet.Content.Resolve(BuiltInWorldPackIds.StoneSkinAbility);
            _healingLight = packSet.Content.Resolve(BuiltInWorldPackIds.HealingLightAbility);
            _windStep = packSet.Content.Resolve(BuiltInWorldPackIds.WindStepAbility);
            _meditation = packSet.Content.Resolve(BuiltInWorldPackIds.MeditationAbility);
            _unlockMeditation = unlockMeditation;
            _arcaneWardTechnique = packSet.Content.Resolve(BuiltInWorldPackIds.ArcaneWardTechnique);

            packSet.Content.TryResolve(IsekaiSummoningContent.SummoningQuest, ref _summoningQuest);
            // The leading default key covers progress with no resolved summoning outcome:
            // OutcomeSpells then looks up a default handle, which this entry carries when the key
            // is not valid.
            ContentKey[] keys =
            {
                default, IsekaiSummoningContent.AcceptedOutcome, IsekaiSummoningContent.DemonLordOutcome,
                IsekaiSummoningContent.LostOutcome
            };
            ContentHandle handle = default;
            foreach (ContentKey key in keys)
            {
                var resolved = new List<ContentHandle>();
                // Spells that fail to resolve are dropped, so an outcome can map to a shorter or
                // empty array; the shared handle is only added after a successful resolve.
                foreach (ContentKey spell in IsekaiSummoningContent.OutcomeSpells(key))
                    if (packSet.Content.TryResolve(spell, ref handle)) resolved.Add(handle);
                ContentHandle outcome = default;
                // An invalid key keeps its entry with a default outcome handle, while a valid
                // outcome key that does not resolve adds no entry at all.
                if (!key.IsValid || packSet.Content.TryResolve(key, ref outcome))
                    _outcomeSpells.Add((outcome, resolved.ToArray()));
            }

            packSet.Content.TryResolve(BuiltInWorldPackIds.GuildFirstCommissionQuest, ref _guildQuest);
        }

        public AbilityAuthority Authority => _authority;

        /// <summary>
        /// Registers an actor and reconciles unlocked abilities with its
        /// progression. Returns false if progression is absent or an unlock
        /// is rejected by the authority.
        /// </summary>
        public bool SynchronizeActor(
            EntityId owner,
            AbilityVector position,
            out AbilityActorRuntimeSnapshot snapshot)
        {
            // Without progression nothing is reconciled: snapshot is null and the authority is
            // untouched.
            if (!_progressions.TryGetSnapshot(owner, out ProgressionSnapshot progression))
                { snapshot = null; return false; }

            if (!_authority.TryGetActor(owner, out snapshot))
            {
                // First sight of the actor: it is registered with its whole spell set in one call
                // instead of a series of unlocks. Example: with the technique and no resolved
                // summoning outcome it gets the six guild spells (seven with Meditation);
                // otherwise the outcome's spells.
                ContentHandle[] initial = OpensGuildSpells(progression)
                    ? _unlockMeditation
                        ? new[] { _arcaneWard, _emberBolt, _frostBind, _stoneSkin, _healingLight, _windStep, _meditation }
                        : new[] { _arcaneWard, _emberBolt, _frostBind, _stoneSkin, _healingLight, _windStep }
                    : OutcomeSpells(progression);
                snapshot = _authority.RegisterActor(owner, position, initial);
                return true;
            }
            // Known actor: outcome spells first, then guild spells. Each unlock takes the
            // snapshot's current revision and replaces the snapshot, so the steps must run in this
            // sequence; the first rejection returns false with earlier unlocks already applied.
            foreach (ContentHandle spell in OutcomeSpells(progression))
                if (!TryUnlock(owner, spell, ref snapshot)) return false;
            bool guild = OpensGuildSpells(progression);
            // Same skip-if-present check as TryUnlock, but the authority writes straight into
            // snapshot.
            if (guild && !ContainsHandle(snapshot.UnlockedAbilities, _arcaneWard)
                && !_authority.TryUnlockAbility(owner, snapshot.AbilityState.Revision, _arcaneWard, out snapshot))
                return false;
            if (guild && !TryUnlock(owner, _frostBind, ref snapshot)) return false;
            if (guild && !TryUnlock(owner, _stoneSkin, ref snapshot)) return false;
            if (guild && !TryUnlock(owner, _healingLight, ref snapshot)) return false;
            if (guild && !TryUnlock(owner, _windStep, ref snapshot)) return false;
            // True when Meditation was not requested or the guild set is closed; otherwise the
            // outcome of unlocking Meditation.
            return !_unlockMeditation || !guild || TryUnlock(owner, _meditation, ref snapshot);
        }

        public IsekaiAbilityCastResult CastArcaneWard(
            EntityId owner, uint expectedProgressionRevision,
            uint expectedAbilityRevision, ulong serverTick)
        {
            if (!TryValidateProgression(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastStatus rejection))
                return Result(rejection, progression, null, owner);
            if (!HasArcaneWardTechnique(progression))
                return Result(IsekaiAbilityCastStatus.TechniqueLocked, progression, null, owner);
            // Self-targeted, so the caster's ability revision doubles as the expected target
            // revision.
            return Execute(owner, progression, _arcaneWard, AbilityTarget.Self(),
                expectedAbilityRevision, expectedAbilityRevision, serverTick);
        }

        public IsekaiAbilityCastResult CastEmberBolt(
            EntityId owner, AbilityVector direction,
            uint expectedProgressionRevision, uint expectedAbilityRevision, ulong serverTick)
        {
            // Ember Bolt needs no technique, only a matching progression revision.
            if (!TryValidateProgression(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastStatus rejection))
                return Result(rejection, progression, null, owner);
            AbilityTarget target;
            // A direction AlongDirection rejects with ArgumentException becomes InvalidTarget
            // without any command reaching the authority.
            try { target = AbilityTarget.AlongDirection(direction); }
            catch (ArgumentException) { return Result(IsekaiAbilityCastStatus.InvalidTarget, progression, null, owner); }
            // A direction target names no entity, so the expected target revision is 0.
            return Execute(owner, progression, _emberBolt, target, expectedAbilityRevision, 0U, serverTick);
        }

        public IsekaiAbilityCastResult CastFrostBind(
            EntityId owner, EntityId targetActor,
            uint expectedProgressionRevision, uint expectedAbilityRevision,
            uint expectedTargetRevision, ulong serverTick)
        {
            // Frost Bind, Stone Skin, Healing Light and Wind Step go through this check, which
            // also requires the arcane ward technique; a blocked result already carries status,
            // progression and current mana.
            if (!TryValidateUnlockedTechnique(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastResult blocked))
                return blocked;
            AbilityTarget target;
            // ForEntity failures become InvalidTarget; the caller's target revision lets the
            // authority reject a target whose state has changed since the caller read it.
            try { target = AbilityTarget.ForEntity(targetActor); }
            catch (ArgumentException) { return Result(IsekaiAbilityCastStatus.InvalidTarget, progression, null, owner); }
            return Execute(owner, progression, _frostBind, target, expectedAbilityRevision,
                expectedTargetRevision, serverTick);
        }

        public IsekaiAbilityCastResult CastStoneSkin(
            EntityId owner, uint expectedProgressionRevision,
            uint expectedAbilityRevision, ulong serverTick)
        {
            if (!TryValidateUnlockedTechnique(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastResult blocked))
                return blocked;
            // Self-targeted like Arcane Ward, with the ability revision reused as target revision.
            return Execute(owner, progression, _stoneSkin, AbilityTarget.Self(),
                expectedAbilityRevision, expectedAbilityRevision, serverTick);
        }

        public IsekaiAbilityCastResult CastHealingLight(
            EntityId owner, EntityId targetActor,
            uint expectedProgressionRevision, uint expectedAbilityRevision,
            uint expectedTargetRevision, ulong serverTick)
        {
            if (!TryValidateUnlockedTechnique(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastResult blocked))
                return blocked;
            AbilityTarget target;
            try { target = AbilityTarget.ForEntity(targetActor); }
            catch (ArgumentException) { return Result(IsekaiAbilityCastStatus.InvalidTarget, progression, null, owner); }
            return Execute(owner, progression, _healingLight, target, expectedAbilityRevision,
                expectedTargetRevision, serverTick);
        }

        public IsekaiAbilityCastResult CastWindStep(
            EntityId owner, AbilityVector direction,
            uint expectedProgressionRevision, uint expectedAbilityRevision, ulong serverTick)
        {
            if (!TryValidateUnlockedTechnique(owner, expectedProgressionRevision,
                out ProgressionSnapshot progression, out IsekaiAbilityCastResult blocked))
                return blocked;
            AbilityTarget target;
            try { target = AbilityTarget.AlongDirection(direction); }
            catch (ArgumentException) { return Result(IsekaiAbilityCastStatus.InvalidTarget, progression, null, owner); }
            return Execute(owner, progression, _windStep, target, expectedAbilityRevision, 0U, serverTick);
        }

        /// <summary>Public future-command gate; previews and owns no persistent ability queue.</summary>
        public IReadOnlyList<AbilityAuthorityDecision> AdvanceTo(ulong serverTick) =>
            _authority.AdvanceTo(serverTick);

        /// <summary>
        /// Sends exactly one command; the status is mapped, the actor state is taken from the
        /// step's request, and mana is read from that actor.
        /// </summary>
        private IsekaiAbilityCastResult Execute(
            EntityId owner, ProgressionSnapshot progression,
            ContentHandle ability, AbilityTarget target,
            uint expectedAbilityRevision, uint expectedTargetRevision, ulong serverTick)
        {
            var command = new AbilityCommand(
                CastCommandKind, owner, ability, target,
                expectedAbilityRevision, expectedTargetRevision);
            AbilityAuthorityStep step = _authority.Execute(command, serverTick);
            AbilityActorRuntimeSnapshot actor = step.Request.ActorState;
            return new IsekaiAbilityCastResult(
                Map(step.Request.Result.Status), progression, step, actor, GetMana(actor));
        }

        private bool TryValidateProgression(
            EntityId owner, uint expectedRevision,
            out ProgressionSnapshot progression, out IsekaiAbilityCastStatus rejection)
        {
            if (!_progressions.TryGetSnapshot(owner, out progression))
            { rejection = IsekaiAbilityCastStatus.OwnerNotFound; return false; }
            // Exact match only: any other revision, newer or older, is rejected before the
            // authority sees a command.
            if (progression.Revision != expectedRevision)
            { rejection = IsekaiAbilityCastStatus.ProgressionRevisionMismatch; return false; }
            // Accepted here only means the progression checks passed.
            rejection = IsekaiAbilityCastStatus.Accepted;
            return true;
        }

        private bool TryValidateUnlockedTechnique(
            EntityId owner, uint expectedRevision,
            out ProgressionSnapshot progression, out IsekaiAbilityCastResult rejectionResult)
        {
            if (!TryValidateProgression(owner, expectedRevision, out progression, out IsekaiAbilityCastStatus rejection))
            { rejectionResult = Result(rejection, progression, null, owner); return false; }
            if (!HasArcaneWardTechnique(progression))
            { rejectionResult = Result(IsekaiAbilityCastStatus.TechniqueLocked, progression, null, owner); return false; }
            // Left default on success; callers read it only when false comes back.
            rejectionResult = default;
            return true;
        }

        private bool TryUnlock(EntityId owner, ContentHandle ability,
            ref AbilityActorRuntimeSnapshot snapshot)
        {
            // Already unlocked abilities are skipped, so a repeated sync does not call the
            // authority for them.
            if (ContainsHandle(snapshot.UnlockedAbilities, ability)) return true;
            if (!_authority.TryUnlockAbility(owner, snapshot.AbilityState.Revision, ability,
                out AbilityActorRuntimeSnapshot unlocked)) return false;
            // Replaced only on success, so a failure leaves the caller's snapshot at its last good
            // revision.
            snapshot = unlocked;
            return true;
        }

        private IsekaiAbilityCastResult Result(
            IsekaiAbilityCastStatus status, ProgressionSnapshot progression,
            AbilityAuthorityStep step, EntityId owner)
        {
            // Looks the actor up again so rejected casts still report current mana; an
            // unregistered owner yields a null actor and mana 0.
            _authority.TryGetActor(owner, out AbilityActorRuntimeSnapshot actor);
            return new IsekaiAbilityCastResult(status, progression, step, actor, GetMana(actor));
        }

        private ContentHandle[] OutcomeSpells(ProgressionSnapshot progression)
        {
            // handle stays default when the summoning quest has no resolved outcome or its key did
            // not resolve, which is what the default-outcome entry from the constructor matches.
            TryGetResolvedOutcome(progression, _summoningQuest, out ContentHandle handle);
            foreach ((ContentHandle outcome, ContentHandle[] spells) in _outcomeSpells)
                if (outcome == handle) return spells;
            // No matching entry: Ember Bolt alone.
            return new[] { _emberBolt };
        }

        private bool OpensGuildSpells(ProgressionSnapshot progression)
        {
            // Needs the technique, plus either no resolved summoning outcome or a resolved guild
            // quest. Example: technique with summoning resolved but guild quest open gives false;
            // if the summoning quest handle is default, the technique alone is enough.
            return HasArcaneWardTechnique(progression)
                && (!TryGetResolvedOutcome(progression, _summoningQuest, out _)
                    || TryGetResolvedOutcome(progression, _guildQuest, out _));
        }

        private static bool TryGetResolvedOutcome(
            ProgressionSnapshot progression, ContentHandle quest,
            out ContentHandle outcome)
        {
            outcome = default;
            // A null progression or a default quest handle counts as no resolved outcome.
            if (progression == null || !quest.IsValid) return false;
            for (int i = 0; i < progression.Quests.Count; i++)
            {
                QuestProgressEntry entry = progression.Quests[i];
                // Only CompletedResolved counts, and the first matching entry's outcome is
                // returned.
                if (entry.Quest == quest && entry.Status == QuestProgressStatus.CompletedResolved)
                { outcome = entry.Outcome; return true; }
            }
            return false;
        }

        private bool HasArcaneWardTechnique(ProgressionSnapshot progression)
            => progression != null && ContainsHandle(progression.Techniques, _arcaneWardTechnique);

        private static bool ContainsHandle(IReadOnlyList<ContentHandle> handles, ContentHandle target)
        {
            for (int i = 0; i < handles.Count; i++) if (handles[i] == target) return true;
            return false;
        }

        private int GetMana(AbilityActorRuntimeSnapshot actor)
        {
            // 0 when the actor is absent or lacks a mana resource, so 0 cannot be told apart from
            // an empty pool.
            return actor != null && actor.TryGetResource(_mana, out int mana) ? mana : 0;
        }

        private static IsekaiAbilityCastStatus Map(AbilityResultStatus status)
        {
            // Both stale-revision statuses collapse into StaleAbilityRevision, a missing provider
            // reads as AbilityLocked, all target failures as InvalidTarget, and any status not
            // listed as Rejected.
            switch (status)
            {
                case AbilityResultStatus.Accepted: return IsekaiAbilityCastStatus.Accepted;
                case AbilityResultStatus.OwnerNotFound: return IsekaiAbilityCastStatus.OwnerNotFound;
                case AbilityResultStatus.ProviderMissing: return IsekaiAbilityCastStatus.AbilityLocked;
                case AbilityResultStatus.StaleAbilityRevision:
                case AbilityResultStatus.StaleTargetRevision: return IsekaiAbilityCastStatus.StaleAbilityRevision;
                case AbilityResultStatus.InsufficientMana: return IsekaiAbilityCastStatus.InsufficientMana;
                case AbilityResultStatus.CooldownActive: return IsekaiAbilityCastStatus.CooldownActive;
                case AbilityResultStatus.CastInProgress: return IsekaiAbilityCastStatus.CastInProgress;
                case AbilityResultStatus.TargetMissing:
                case AbilityResultStatus.InvalidTarget:
                case AbilityResultStatus.TargetOutOfRange: return IsekaiAbilityCastStatus.InvalidTarget;
                default: return IsekaiAbilityCastStatus.Rejected;
            }
        }
    }
}
