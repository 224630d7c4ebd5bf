/*
 * Handles the player's ability casts, hotbar equip changes and guild commission actions for the
 * offline composition root. Every path checks for a pending creative publication and for readiness
 * before it changes anything. Each cast runs inside an ability-authority mutation scope. It copies
 * the controller position into the authority, re-reads the actor snapshot, and passes the
 * progression and ability-state revisions it read so the authority can refuse stale requests.
 * Accepted casts go to PresentPlayerCast and set _statusMessage; refusals go through
 * SetRejectedStatus. The same file sets up the Isekai-only presentation and locomotion helpers,
 * and RefreshAbilityLocomotion later applies the movement limits that combine authority modifiers
 * with afflictions.
 */
namespace IxdeZa.Bootstrap
{
    using System;
    using FishNet;
    using FishNet.Connection;
    using FishNet.Managing;
    using FishNet.Transporting;
    using FishNet.Transporting.Multipass;
    using FishNet.Transporting.Tugboat;
    using IxdeZa.Core.Content;
    using IxdeZa.Core.Entities;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.Presentation;
    using IxdeZa.Core.Simulation;
    using IxdeZa.Packs.BuiltIn;
    using IxdeZa.Packs.Isekai;
    using IxdeZa.UI;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;

    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Casts the ability bound to one loadout entry and returns true only when the authority
        /// accepts the command. The guards run in order: readiness, mutation scope, disabled entry,
        /// and actor lookup. An authored ability must then resolve in the active pack and be
        /// unlocked. After that come the meditation pre-check, position sync, the execution plan
        /// and target resolution. Displayed slot numbers are one-based, so slot 0 shows as 1.
        /// </summary>
        private bool TryCastLoadoutEntry(AbilityLoadoutEntry entry)
        {
            if (!IsReady || _abilityAuthority == null)
            {
                return false;
            }

            // The scope stays open to the end of the method through the using declaration, so
            // every later authority read and the Execute call happen inside one mutation.
            using var mutation = _abilityAuthority.EnterMutation();
            if (!mutation.IsEntered)
            {
                return false;
            }

            if (entry.IsDisabled)
            {
                SetRejectedStatus("Kỹ năng ở ô " + (entry.Slot + 1).ToString() + " hiện không khả dụng.");
                return false;
            }
            if (!_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }
            // Stays null for non-authored invocations, which skips the meditation check below.
            ResolvedAbilityDefinition authoredCandidate = null;
            if (entry.Invocation.IsAuthored)
            {
                if (!_activePack.TryGetAbility(entry.Invocation.AuthoredAbility, out authoredCandidate) ||
                    !ContainsHandle(actor.UnlockedAbilities, entry.Invocation.AuthoredAbility))
                {
                    SetRejectedStatus("Kỹ năng ở ô " + (entry.Slot + 1).ToString() + " hiện không khả dụng.");
                    return false;
                }
            }
            if (authoredCandidate != null && RejectAuthoredSkillWithoutResult(authoredCandidate, actor))
            {
                return false;
            }
            // The actor is fetched again after the position sync because the earlier snapshot was
            // taken before the authority saw the new position, and its revisions could be stale.
            if (!SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out actor))
            {
                return false;
            }
            var plan = _abilityAuthority.GetExecutionPlan(entry.Invocation);
            if (plan == null)
            {
                SetRejectedStatus("Kỹ năng ở ô " + (entry.Slot + 1).ToString() + " hiện không khả dụng.");
                return false;
            }

            if (!TryResolveLoadoutTarget(plan, actor, out var target, out var targetRevision))
            {
                return false;
            }
            // Sends the caster's and target's current revisions with the command. This lets the
            // authority refuse it if either actor changed after these snapshots were read.
            var step = _abilityAuthority.Execute(new AbilityCommand(
                AbilityCommand.CurrentSchemaVersion,
                _actor,
                entry.Invocation,
                target,
                actor.AbilityState.Revision,
                targetRevision), CurrentAbilityTick);
            if (step.Request.Result.Status != AbilityResultStatus.Accepted)
            {
                SetRejectedStatus("Kỹ năng ô " + (entry.Slot + 1).ToString() + ": " + IxdeZaIsekaiAbilityHud.FormatRejection(step.Request.Result.Status));
                return false;
            }
            PresentPlayerCast(step);
            // A positive DurationTicks means a channelled or timed cast has only begun, so the
            // message says "started"; an instant cast reports completion.
            _statusMessage = plan.Cast.DurationTicks > 0
                ? "Đã bắt đầu thi triển kỹ năng ở ô " + (entry.Slot + 1).ToString() + "."
                : "Đã thi triển kỹ năng ở ô " + (entry.Slot + 1).ToString() + ".";
            return true;
        }

        /// <summary>
        /// Turns the plan's targeting mode into an AbilityTarget and an expected target revision.
        /// Self and entity targets carry the target actor's ability-state revision. Direction and
        /// terrain targets leave the revision at 0 because no actor is involved. Any other mode is
        /// refused with a status message.
        /// </summary>
        private bool TryResolveLoadoutTarget(
            AbilityExecutionPlan plan,
            AbilityActorRuntimeSnapshot actor,
            out AbilityTarget target,
            out uint targetRevision)
        {
            target = default(AbilityTarget);
            targetRevision = 0;
            switch (plan.Targeting.Mode)
            {
                case AbilityTargetMode.Self:
                    target = AbilityTarget.Self();
                    targetRevision = actor.AbilityState.Revision;
                    return true;
                case AbilityTargetMode.Entity:
                    // The crosshair creature counts only if the authority knows it as an actor.
                    // For healing plans it must also pass IsFriendlyHealTarget.
                    var creature = _creatureScene != null ? _creatureScene.CurrentTarget : null;
                    bool healsCreature = HealsTarget(plan);
                    AbilityActorRuntimeSnapshot candidateActor = null;
                    bool hasCreature = creature != null && _abilityAuthority.TryGetActor(creature.EntityId, out candidateActor) && (!healsCreature || IsFriendlyHealTarget(candidateActor));
                    // A healing ability with no valid friendly target falls back to the caster, so
                    // a heal never fails for lack of a target. A damaging ability with no creature
                    // is refused on the next branch instead.
                    if (!hasCreature && healsCreature)
                    {
                        target = AbilityTarget.ForEntity(_actor);
                        targetRevision = actor.AbilityState.Revision;
                        return true;
                    }
                    if (!hasCreature)
                    {
                        SetRejectedStatus("Kỹ năng cần một sinh vật trong tâm ngắm.");
                        return false;
                    }
                    target = AbilityTarget.ForEntity(creature.EntityId);
                    targetRevision = candidateActor.AbilityState.Revision;
                    return true;
                case AbilityTargetMode.Direction:
                    // A zero-length aim vector cannot give a direction, so it is refused before
                    // building the target.
                    var direction = PlayerAimDirection();
                    if (direction.sqrMagnitude <= Mathf.Epsilon)
                    {
                        SetRejectedStatus("Kỹ năng cần một hướng thi triển hợp lệ.");
                        return false;
                    }
                    target = AbilityTarget.AlongDirection(new AbilityVector(direction.x, direction.y, direction.z));
                    return true;
                case AbilityTargetMode.Terrain:
                    // TryGetAimedVoxel supplies the voxel address; the rejection text tells the
                    // player it must be within 20 m.
                    if (!TryGetAimedVoxel(out var address))
                    {
                        SetRejectedStatus("Kỹ năng cần một khối trong tâm ngắm (trong 20 m).");
                        return false;
                    }
                    target = AbilityTarget.AtVoxel(address);
                    targetRevision = 0;
                    return true;
                default:
                    SetRejectedStatus("Kiểu mục tiêu của kỹ năng hiện chưa được hỗ trợ.");
                    return false;
            }
        }

        /// <summary>
        /// Returns true when the cast must be refused, after setting the status itself. Only the
        /// meditation ability is checked here. It passes only if it has exactly one positive
        /// ResourceAmount effect, the pack defines the stat named by that effect's payload, the
        /// actor has that resource, and the current value is below the stat's maximum. For example,
        /// with 40 of 100 the cast continues, but at 100 of 100 it is refused as full.
        /// </summary>
        private bool RejectAuthoredSkillWithoutResult(ResolvedAbilityDefinition ability, AbilityActorRuntimeSnapshot actor)
        {
            if (_activePack.Content.GetDeclaration(ability.Handle).Key != BuiltInWorldPackIds.MeditationAbility)
            {
                return false;
            }
            if (ability.Effects.Count != 1 ||
                !_activePack.TryGetAbilityEffect(ability.Effects[0], out var effect) ||
                effect.Family != AbilityEffectFamily.ResourceAmount ||
                effect.Magnitude <= 0)
            {
                SetRejectedStatus("Thiền định hiện không khả dụng.");
                return true;
            }
            // The effect's payload handle names the resource. Its content key finds the stat
            // definition, which holds the maximum.
            var resourceKey = _activePack.Content.GetDeclaration(effect.Payload).Key;
            if (!_activePack.TryGetStat(resourceKey, out var statDefinition) ||
                !actor.TryGetResource(effect.Payload, out var resourceCurrent))
            {
                SetRejectedStatus("Thiền định hiện không khả dụng.");
                return true;
            }
            if (resourceCurrent < statDefinition.Maximum)
            {
                return false;
            }
            SetRejectedStatus("Pháp lực đã đầy.");
            return true;
        }

        /// <summary>
        /// Binds an authored ability to hotbar slot 0–5 when the caller's expected loadout revision
        /// still matches. If the ability already sits in another slot, it moves: the target slot's
        /// old binding goes to the source slot, or the source slot is cleared when the target was
        /// empty. For example, with the ability in slot 1 and another in slot 4, equipping to slot
        /// 4 swaps them.
        /// </summary>
        private bool TryEquipAuthoredAbility(int slot, ContentKey abilityKey, uint expectedLoadoutRevision)
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            ContentHandle handle = default(ContentHandle);
            // One combined guard. Any missing service, an out-of-range slot, an unresolved or
            // locked ability, or a loadout whose owner or revision differs gives the same
            // rejection.
            if (!IsReady || !_actor.IsValid || _activePack == null || _formulaLoadoutStore == null ||
                _abilityAuthority == null || slot < 0 || slot >= 6 ||
                !abilityKey.IsValid || !_activePack.TryResolveAbility(abilityKey, ref handle) ||
                !_formulaLoadoutStore.TryGet(_actor, out var loadout) ||
                loadout.Owner != _actor || loadout.Revision != expectedLoadoutRevision ||
                !_abilityAuthority.TryGetActor(_actor, out var actor) ||
                !ContainsHandle(actor.UnlockedAbilities, handle))
            {
                SetRejectedStatus("Không thể trang bị kỹ năng vào ô đã chọn.");
                return false;
            }
            var desired = AbilityInvocation.Authored(handle);
            var sourceSlot = -1;
            // Finds the first other slot that already holds this exact invocation, so the ability
            // never ends up bound twice.
            foreach (var existing in loadout.Entries)
            {
                if (existing.Slot != slot && existing.Invocation.Equals(desired))
                {
                    sourceSlot = existing.Slot;
                    break;
                }
            }
            AbilityLoadoutEntry previousBinding = default(AbilityLoadoutEntry);
            // The old binding is read before the write so it can be moved into the source slot
            // afterwards.
            var previousTarget = loadout.TryGetEntry((byte)slot, out previousBinding);
            // The store re-checks expectedLoadoutRevision. A concurrent change makes this fail,
            // and the player is asked to retry.
            if (!_formulaLoadoutStore.TrySetEntry(_actor, expectedLoadoutRevision, (byte)slot, desired, out var assigned))
            {
                SetRejectedStatus("Bộ kỹ năng đã thay đổi; hãy thử lại.");
                return false;
            }
            if (sourceSlot >= 0 && assigned != null)
            {
                if (previousTarget)
                {
                    // Uses assigned.Revision because the first write advanced the loadout
                    // revision. Passing the old expected revision here would no longer match. The
                    // disabled reason moves with the binding.
                    _formulaLoadoutStore.TrySetEntry(_actor, assigned.Revision, (byte)sourceSlot, previousBinding.Invocation, out _, previousBinding.DisabledReason);
                }
                else
                {
                    _formulaLoadoutStore.TryClearSlot(_actor, assigned.Revision, (byte)sourceSlot, out _);
                }
                return CompleteAcceptedAction("Đã chuyển kỹ năng từ ô " + SpellSlotLabel(sourceSlot) + " sang ô " + SpellSlotLabel(slot) + ".");
            }
            return CompleteAcceptedAction("Đã trang bị kỹ năng vào ô " + SpellSlotLabel(slot) + ".");
        }

        private static string SpellSlotLabel(int slot)
        {
            return (slot / 3 == 0 ? "I·" : "II·") + "ZXC"[Mathf.Clamp(slot % 3, 0, 2)];
        }

        /// <summary>
        /// Crafts the guild ward through the guild gameplay service using the current inventory
        /// revision. The returned inventory is applied before the status check, so the view follows
        /// the service's result even when crafting is refused. The refusal message lists the
        /// required ingredients.
        /// </summary>
        public bool TryCraftGuildWard()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectUnavailableIdentityCreatureGameplay())
            {
                return false;
            }
            if (!IsReady || _guildGameplay == null || _inventory == null) { return false; }
            var result = _guildGameplay.CraftGuildWard(_actor, _inventory.Revision);
            ApplyInventory(result.Inventory);
            if (result.Status != IsekaiGuildActionStatus.Accepted)
            {
                SetRejectedStatus("Không thể chế tác ấn công hội: " + result.Status + ". Cần 1 ván tre, 1 giấy và 1 linh thạch.");
                return false;
            }
            return CompleteAcceptedAction("Đã chế tác Ấn Công Hội tại lò rèn ma cụ.");
        }

        /// <summary>
        /// Reports the guild commission and, on acceptance, grants the permanent unlocks and
        /// re-synchronizes the player's abilities. The new technique becomes castable only after
        /// that sync. Inventory and progression revisions are passed so the service can refuse
        /// stale state.
        /// </summary>
        public bool TryTurnInGuildCommission()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectUnavailableIdentityCreatureGameplay())
            {
                return false;
            }
            if (!IsReady || _guildGameplay == null || _inventory == null || Progression == null) { return false; }
            var result = _guildGameplay.TurnInGuildCommission(_actor, _inventory.Revision, Progression.Revision);
            ApplyInventory(result.Inventory);
            if (result.Status != IsekaiGuildActionStatus.Accepted)
            {
                SetRejectedStatus("Không thể giao nhiệm vụ: " + result.Status + ".");
                return false;
            }
            // Called for its grants; the snapshot it returns is not used here.
            ApplyM8TurnInUnlocks(result.Progression);
            // Pushes the newly unlocked ability into the authority. A zero vector is passed as the
            // position argument.
            if (!_isekaiAbilities.SynchronizeActor(_actor, default(AbilityVector), out _))
            {
                SetRejectedStatus("Đã nhận kỹ thuật nhưng chưa thể đồng bộ AbilityAuthority.");
                return false;
            }
            return CompleteAcceptedAction("Đã báo cáo commission tại công hội và mở khóa Arcane Ward.");
        }

        private ProgressionSnapshot ApplyM8TurnInUnlocks(ProgressionSnapshot progression) => ApplyM8TurnInUnlocks(progression, _actor);

        /// <summary>
        /// Grants the guild lesson, then the title, and chains the revision each grant returns into
        /// the next. The most recent snapshot available is returned. If the lesson grant returns no
        /// snapshot, the title is not tried and the input progression comes back unchanged. If only
        /// the title grant fails, the lesson snapshot is returned.
        /// </summary>
        private ProgressionSnapshot ApplyM8TurnInUnlocks(ProgressionSnapshot progression, EntityId actor)
        {
            if (_permanentUnlockAuthority == null || progression == null || _content == null) { return progression; }
            var lessonHandle = _content.Resolve(BuiltInWorldPackIds.KnowledgeGuildLesson);
            var lesson = _permanentUnlockAuthority.TryGrant(actor, lessonHandle, progression.Revision);
            if (lesson.Snapshot == null) { return progression; }
            var titleHandle = _content.Resolve(BuiltInWorldPackIds.TitleMoonfallHelper);
            return _permanentUnlockAuthority.TryGrant(actor, titleHandle, lesson.Snapshot.Revision).Snapshot ?? lesson.Snapshot;
        }

        /// <summary>
        /// The interaction entry point at the guild. When the tracked objective is not at the
        /// turn-in step, it still tries a turn-in. If that is refused while the player stands at
        /// the commission board, it opens the board's commission list and counts as handled. When
        /// the objective is ready, turning in requires being near the board; otherwise it warns the
        /// player to go there.
        /// </summary>
        public bool TryTurnInGuildCommissionAtGuild()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectUnavailableIdentityCreatureGameplay())
            {
                return false;
            }
            if (!IsReady || _guildGameplay == null || _inventory == null || Progression == null)
            {
                return false;
            }

            if (!IsGuildCommissionReadyToTurnIn())
            {
                if (TryTurnInGuildCommission()) return true;
                // At the board a refused turn-in opens the board's own commissions.
                if (!IsNearGuildCommissionBoard || _playerUi == null) return false;
                _playerUi.OpenCommissionBoard(IxdeZa.Packs.Isekai.Runtime.IsekaiLivingVillageCatalog.MoonfallCommissionsBoard);
                return true;
            }

            if (IsNearGuildCommissionBoard)
            {
                return TryTurnInGuildCommission();
            }

            SetRejectedStatus("Hãy đến Bàn ủy thác trong Hội để nộp nhiệm vụ.");
            // Adds a localized warning notification alongside the plain status text.
            _playerNotification = new IxdeZaUiMessage(BuiltInLocalizationKeys.GuildTurnInTooFar, IxdeZaUiMessageSeverity.Warning);
            return false;
        }

        /// <summary>
        /// Readiness comes from the objective step in a freshly captured player UI snapshot. It is
        /// ready only when that step is the first-commission turn-in key.
        /// </summary>
        private bool IsGuildCommissionReadyToTurnIn()
        {
            if (_activePack == null)
            {
                return false;
            }

            var snapshot = CapturePlayerUiSnapshot();
            return snapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionTurnIn;
        }

        /// <summary>
        /// Meditation is not cast directly; this always refuses and points the player to equip it
        /// from the skill panel.
        /// </summary>
        public bool TryMeditate() { SetRejectedStatus("Hãy trang bị Thiền định trong bảng kỹ năng."); return false; }

        /// <summary>
        /// Casts the arcane ward on the caster through the Isekai ability service. The pattern is
        /// the same as the other direct casts below: publication and mana checks, mutation scope,
        /// position sync, then a cast with the progression and ability-state revisions just read
        /// and the current tick.
        /// </summary>
        public bool TryCastArcaneWard()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            // With no authority, a default scope is used, and the IsEntered check below decides
            // whether to go on.
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            var result = _isekaiAbilities.CastArcaneWard(_actor, progression.Revision, actor.AbilityState.Revision, CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Kết giới Huyền thuật", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = "Đã thi triển Kết giới Huyền thuật, pháp lực còn " + result.Mana + ".";
            return true;
        }

        public bool TryCastEmberBolt()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            // The current aim direction is sent as is; this path does not check it for zero length
            // as the loadout direction targeting does.
            var aim = PlayerAimDirection();
            var result = _isekaiAbilities.CastEmberBolt(_actor, new AbilityVector(aim.x, aim.y, aim.z), progression.Revision, actor.AbilityState.Revision, CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Hỏa tinh Tiễn", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = "Đã phát Hỏa tinh Tiễn, pháp lực còn " + result.Mana + ".";
            return true;
        }

        /// <summary>
        /// Binds the crosshair creature when the authority knows it. Otherwise it binds the caster,
        /// and the status message names that self-bind as practice.
        /// </summary>
        public bool TryCastFrostBind()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            // Defaults to the caster and the caster's revision; both are replaced only when the
            // creature lookup succeeds.
            var target = _actor;
            var targetRevision = actor.AbilityState.Revision;
            if (_creatureScene != null && _creatureScene.CurrentTarget != null)
            {
                var creatureId = _creatureScene.CurrentTarget.EntityId;
                if (_abilityAuthority.TryGetActor(creatureId, out var creatureState))
                {
                    target = creatureId;
                    targetRevision = creatureState.AbilityState.Revision;
                }
            }

            var result = _isekaiAbilities.CastFrostBind(_actor, target, progression.Revision, actor.AbilityState.Revision, targetRevision, CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Băng phược", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = target == _actor
                ? "Không có mục tiêu: Băng phược trói chính bạn (luyện tập); pháp lực còn " + result.Mana + "."
                : "Băng phược đã trói mục tiêu; pháp lực còn " + result.Mana + ".";
            return true;
        }


        public bool TryCastStoneSkin()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            var result = _isekaiAbilities.CastStoneSkin(_actor, progression.Revision, actor.AbilityState.Revision, CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Thạch giáp", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = "Thạch giáp phủ quanh người; pháp lực còn " + result.Mana + ".";
            return true;
        }

        public bool TryCastHealingLight()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            // Heals the crosshair creature only when it is a known actor that passes
            // IsFriendlyHealTarget; otherwise it heals the caster.
            var targetActor = actor;
            if (_creatureScene != null && _creatureScene.CurrentTarget != null &&
                _abilityAuthority.TryGetActor(_creatureScene.CurrentTarget.EntityId, out var candidate) &&
                IsFriendlyHealTarget(candidate))
            {
                targetActor = candidate;
            }
            // Sends the caster's and the target's ability-state revisions separately, even when
            // both are the caster.
            var result = _isekaiAbilities.CastHealingLight(_actor, targetActor.AbilityState.Actor, progression.Revision, actor.AbilityState.Revision, targetActor.AbilityState.Revision, CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Ánh sáng Hồi phục", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = (targetActor.AbilityState.Actor == _actor ? "Ánh sáng Hồi phục chữa cho chính bạn" : "Ánh sáng Hồi phục chữa cho đồng đội") + "; pháp lực còn " + result.Mana + ".";
            return true;
        }

        public bool TryCastWindStep()
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (RejectCastWithoutMana())
            {
                return false;
            }
            using var mutation = _abilityAuthority?.EnterMutation() ?? default(AbilityAuthority.MutationScope);
            if (!mutation.IsEntered)
            {
                return false;
            }
            var progression = Progression;
            if (!IsReady || _isekaiAbilities == null || progression == null || !SynchronizeLocalAbilityPosition() || !_abilityAuthority.TryGetActor(_actor, out var actor))
            {
                return false;
            }

            // A near-zero view heading has no usable direction, so the dash is refused before
            // normalizing.
            var heading = PlayerViewHeading();
            if (heading.sqrMagnitude <= Mathf.Epsilon)
            {
                SetRejectedStatus("Không thể thi triển Phong bộ: hướng lướt không hợp lệ.");
                return false;
            }
            heading.Normalize();

            // Only the horizontal components of the heading are sent, so the dash stays level; the
            // message reports a 6 m glide.
            var result = _isekaiAbilities.CastWindStep(
                _actor,
                new AbilityVector(heading.x, 0, heading.z),
                progression.Revision,
                actor.AbilityState.Revision,
                CurrentAbilityTick);
            if (result.Status != IsekaiAbilityCastStatus.Accepted)
            {
                SetAbilityRejectedStatus("Phong bộ", result);
                return false;
            }
            PresentPlayerCast(result.AuthorityStep);
            _statusMessage = "Phong bộ lướt 6 m; pháp lực còn " + result.Mana + ".";
            return true;
        }

        /// <summary>
        /// Copies the character controller's world position into the authority for the player
        /// actor. It returns false when either object is missing or the authority refuses the
        /// update. The pose-lease overload is used only when a lease is supplied.
        /// </summary>
        private bool SynchronizeLocalAbilityPosition(AbilityAuthority.TemplatePoseLease poseLease = null)
        {
            if (_abilityAuthority == null || controller == null)
            {
                return false;
            }
            var position = controller.transform.position;
            var authorityPosition = new AbilityVector(position.x, position.y, position.z);
            return poseLease == null
                ? _abilityAuthority.TrySynchronizePosition(_actor, authorityPosition, out _)
                : _abilityAuthority.TrySynchronizePosition(_actor, authorityPosition, poseLease, out _);
        }

        /// <summary>
        /// Creates the ability presentation controller once, and only for the Isekai Nexus pack, on
        /// a child object so it follows this root. The controller gets the content and recipes, the
        /// tick rate and an origin resolver, with an effect pool that starts at 4 and is capped at
        /// 32.
        /// </summary>
        private void InitializeAbilityPresentation()
        {
            if (_selectedPack != IxdeZaBuiltInPack.IsekaiNexus || _abilityPresentation != null)
            {
                return;
            }
            var host = new GameObject("Isekai Ability Presentation");
            host.transform.SetParent(transform, false);
            _abilityPresentation = host.AddComponent<IsekaiAbilityPresentationController>();
            _abilityPresentation.Initialize(
                _content,
                IsekaiAbilityPresentationRecipe.LoadAll(),
                AbilityTicksPerSecond,
                ResolveAbilityPresentationOrigin,
                initialPoolSize: 4,
                maximumPoolSize: 32);
        }

        /// <summary>
        /// Sets up movement tuning and the locomotion adapter once, for the Isekai Nexus pack with
        /// a controller present. It then applies the current limits straight away.
        /// </summary>
        private void InitializeAbilityLocomotion()
        {
            if (_selectedPack != IxdeZaBuiltInPack.IsekaiNexus || controller == null ||
                _abilityLocomotion != null)
            {
                return;
            }
            IxdeZaMovementTuning.Apply(controller);
            _abilityLocomotion = gameObject.AddComponent<IxdeZaAbilityLocomotionAdapter>();
            _abilityLocomotion.Initialize(controller);
            RefreshAbilityLocomotion();
        }

        /// <summary>
        /// Combines the authority's movement-speed modifier with affliction effects, both in
        /// permille. For example, 1200 from modifiers and 500 from afflictions gives 1200 × 500 /
        /// 1000 = 600. Sprint is blocked by afflictions and jumping by stun. The adapter is updated
        /// only when speed or a block flag changed.
        /// </summary>
        private void RefreshAbilityLocomotion()
        {
            AbilityActorModifiers modifiers = default(AbilityActorModifiers);
            // Without an adapter, an authority or actor modifiers there is nothing to apply, and
            // the current limits stay as they are.
            if (_abilityLocomotion == null || _abilityAuthority == null || !_abilityAuthority.TryGetActorModifiers(_actor, out modifiers))
            {
                return;
            }
            var speed = modifiers.MovementSpeedPermille;
            var blocksSprint = false;
            var blocksJump = false;
            if (_afflictions != null && _actor.IsValid)
            {
                speed = (ushort)(speed * _afflictions.MovementPermille(_actor) / 1000);
                blocksSprint = _afflictions.BlocksSprint(_actor);
                blocksJump = _afflictions.IsStunned(_actor);
            }
            if (_abilityLocomotion.AppliedMovementSpeedPermille == speed &&
                _abilityLocomotion.SprintBlocked == blocksSprint &&
                _abilityLocomotion.JumpBlocked == blocksJump)
            {
                return;
            }
            _abilityLocomotion.ApplyLimits(speed, blocksSprint, blocksJump);
        }

        /// <summary>
        /// Gives the presentation controller a world origin for each caster: the player's spell
        /// hand, half a metre above a known creature, or null when the actor is neither.
        /// </summary>
        private Vector3? ResolveAbilityPresentationOrigin(EntityId sourceActor)
        {
            if (sourceActor == _actor)
            {
                return PlayerSpellHand();
            }
            if (_creatureScene != null && _creatureScene.TryGetActor(sourceActor, out var creature))
            {
                return creature.transform.position + Vector3.up * 0.5f;
            }
            return null;
        }
    }
}
