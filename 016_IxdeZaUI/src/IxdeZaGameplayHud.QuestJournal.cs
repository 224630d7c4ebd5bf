/*
 * Collects quest cards from the configured provider plus a synthesized guild-commission entry,
 * chooses the quest that the HUD tracker line follows, and drives the quest journal panel.
 * CollectQuests feeds TrackedQuest, the journal refresh, the tracker text and quest-action
 * invocation. Every call refills one shared scratch list. The journal rebinds only when a text
 * signature of language, tracked id and entries changes. Anything that must force a rebind, such
 * as a new provider, a new tracked quest or a fired action, clears _questJournalSignature to null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
// The quest journal lists the provider's quests and the standing commission, one card each, and
// lets one quest be tracked on the HUD's quest line.

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        public void ConfigureQuestJournal(Func<IReadOnlyList<IxdeZaQuestUiEntry>> provider)
        {
            // Clearing the signature forces the next refresh to rebind with the new source.
            _questJournalProvider = provider;
            _questJournalSignature = null;
        }

        public bool IsQuestJournalOpen => _questJournalRoot != null && _questJournalRoot.activeSelf;
        public IxdeZaQuestJournalPanel QuestJournalPanel => _questJournalPanel;
        public string TrackedQuestId => TrackedQuest()?.Id;

        public void TrackQuest(string id)
        {
            // A chosen null id means tracking was switched off: TrackedQuest then returns null
            // instead of falling back.
            _trackedQuestId = id;
            _trackedQuestChosen = true;
            _questJournalSignature = null;
        }

        // Everything the journal shows. The commission rides along as an entry, so one panel holds
        // all sources; provider quests keep their data order.
        public IReadOnlyList<IxdeZaQuestUiEntry> CollectQuests()
        {
            // The same list instance is returned every call, so a later call clears and refills
            // what an earlier caller holds; callers that keep it must copy it.
            _questScratch.Clear();
            IReadOnlyList<IxdeZaQuestUiEntry> provided = null;
            try
            {
                // If the provider throws, the exception is logged and the journal still lists the
                // commission; null entries are dropped.
                provided = _questJournalProvider?.Invoke();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"IxdeZa quest list failed: {exception.Message}", this);
            }

            if (provided != null)
            {
                foreach (var entry in provided)
                {
                    if (entry != null)
                    {
                        _questScratch.Add(entry);
                    }
                }
            }

            var commission = GuildCommissionEntry();
            if (commission != null)
            {
                _questScratch.Add(commission);
            }

            return _questScratch;
        }

        // What the tracker line follows. Until the player picks one the line falls to the first open
        // story quest, then to any open quest. A tracked quest that has since completed is not shown.
        private IxdeZaQuestUiEntry TrackedQuest()
        {
            var all = CollectQuests();
            if (_trackedQuestChosen)
            {
                if (_trackedQuestId == null)
                {
                    return null;
                }

                // A chosen quest that is missing or completed falls through to the automatic
                // choice below.
                foreach (var entry in all)
                {
                    if (entry.Id == _trackedQuestId && !entry.Completed)
                    {
                        return entry;
                    }
                }
            }

            // Pass 0 accepts only open story quests and pass 1 accepts any open quest; for
            // example, with [open side A, open story B] pass 0 returns B, and with only side
            // quests open pass 1 returns A.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var entry in all)
                {
                    if (entry.Completed)
                    {
                        continue;
                    }

                    if (pass == 1 || entry.Kind == IxdeZaQuestKind.Story)
                    {
                        return entry;
                    }
                }
            }

            return null;
        }

        // The standing commission is an entry in its own right, not a special case in the renderer;
        // without one the journal simply has no commission card.
        private IxdeZaQuestUiEntry GuildCommissionEntry()
        {
            // No guild quest or an invalid title key yields null, so CollectQuests adds no card.
            if (!HasGuildQuest || !_latestSnapshot.ObjectiveTitleKey.IsValid)
            {
                return null;
            }

            string step;
            if (_latestSnapshot.ObjectiveRequired > 0)
            {
                // The shared argument dictionary is overwritten on each call; with current 3 and
                // required 5, the step key is formatted with those two values.
                _objectiveArguments["current"] = _latestSnapshot.ObjectiveCurrent;
                _objectiveArguments["required"] = _latestSnapshot.ObjectiveRequired;
                step = _localization.Format(_latestSnapshot.ObjectiveStepKey, _objectiveArguments);
            }
            else
            {
                step = _localization.Resolve(_latestSnapshot.ObjectiveStepKey);
            }

            // The step key drives the state: the Complete key marks the entry done and the TurnIn
            // key makes it ready to hand in.
            var completed = _latestSnapshot.ObjectiveStepKey ==
                            BuiltInLocalizationKeys.GuildFirstCommissionComplete;
            var readyForTurnIn = _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionTurnIn;
            var description = _localization.Resolve(BuiltInLocalizationKeys.GuildFirstCommissionSummary);
            if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather)
            {
                description = $"{description}\n\n{_localization.Resolve(BuiltInLocalizationKeys.GuildFirstCommissionSupplyHint)}";
            }

            // Before the turn-in step, the prompt shows the locked text; once the entry is
            // completed, no prompt is shown at all.
            var actionPrompt = readyForTurnIn || completed
                ? _latestSnapshot.ObjectiveStepKey
                : BuiltInLocalizationKeys.GuildFirstCommissionTurnInLocked;

            return new IxdeZaQuestUiEntry(
                GuildCommissionQuestId,
                IxdeZaQuestKind.Commission,
                _localization.Resolve(_latestSnapshot.ObjectiveTitleKey),
                description,
                new[] { new IxdeZaQuestStepUi(step, completed) },
                null,
                null,
                null,
                completed,
                completed ? null : _localization.Resolve(actionPrompt),
                () =>
                {
                    SubmitPlayerAction(IxdeZaPlayerUiAction.TurnInCommission());
                },
                readyForTurnIn);
        }

        // Activate a quest's own action. The journal asks the entry, so new sources plug in without
        // the HUD learning about them.
        private void InvokeFirstQuestAction()
        {
            // Runs only the first open, enabled action in collection order, then forces a rebind
            // so the card reflects the result.
            foreach (var entry in CollectQuests())
            {
                if (entry.Action != null && entry.ActionEnabled && !entry.Completed)
                {
                    entry.Action();
                    _questJournalSignature = null;
                    return;
                }
            }
        }

        private void ToggleQuestJournal()
        {
            // The journal cannot open or close while the formula modal is open.
            if (_formulaModalOpen)
            {
                return;
            }

            // The capture state is read before any panel change so ApplyInputCaptureTransition can
            // compare before and after.
            var wasCaptured = InputCaptured;
            if (_activePanel == IxdeZaGameplayPanel.Quests)
            {
                DeactivateQuestJournal();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            _pointerModeActive = false;
            _panelBackdrop.SetActive(false);
            if (_activePanel == IxdeZaGameplayPanel.Character)
            {
                DeactivateCharacterPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.Market)
            {
                DeactivateMarketPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                DeactivateCommissionBoardPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.Spells)
            {
                DeactivateSpellBook();
            }

            // Opening the journal over any panel hides pause and clears _pauseReturn, so closing
            // the journal does not return to pause.
            if (_activePanel != IxdeZaGameplayPanel.None)
            {
                HidePauseScreen();
                _pauseReturn = false;
            }

            // _activePanel stays None while the journal is built, and is set to Quests only
            // afterwards.
            _activePanel = IxdeZaGameplayPanel.None;
            EnsureQuestJournal();
            _activePanel = IxdeZaGameplayPanel.Quests;
            _questJournalSignature = null;
            _questJournalRoot.SetActive(true);
            _questJournalRoot.transform.SetAsLastSibling();
            RefreshQuestJournalIfChanged();
            ApplyInputCaptureTransition(wasCaptured);
        }

        private void EnsureQuestJournal()
        {
            // The journal is built once; because of that, the event handlers below are subscribed
            // only once.
            if (_questJournalRoot != null)
            {
                return;
            }

            var parent = _panelBackdrop.transform.parent;
            _questJournalRoot = new GameObject("Quest Journal Panel", typeof(RectTransform), typeof(Image));
            _questJournalRoot.layer = parent.gameObject.layer;
            _questJournalRoot.transform.SetParent(parent, false);
            var rect = (RectTransform)_questJournalRoot.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // The full-screen scrim catches raycasts, so clicks do not reach the UI behind the
            // journal.
            var scrim = _questJournalRoot.GetComponent<Image>();
            scrim.color = new Color(0f, 0.02f, 0.05f, 0.55f);
            scrim.raycastTarget = true;
            _questJournalPanel = _questJournalRoot.AddComponent<IxdeZaQuestJournalPanel>();
            _questJournalPanel.CloseRequested += ClosePanel;
            _questJournalPanel.TrackRequested += TrackQuest;
            _questJournalRoot.SetActive(false);
        }

        private void DeactivateQuestJournal()
        {
            if (_questJournalRoot != null)
            {
                _questJournalRoot.SetActive(false);
            }

            _questJournalSignature = null;
        }

        // Rebuild the card rows only when what they show changed; expansion state lives on the rows,
        // so a timer tick must not collapse what the player opened.
        private void RefreshQuestJournalIfChanged()
        {
            // A journal that was never built or is hidden skips both the collection and the
            // signature work.
            if (_questJournalPanel == null || !_questJournalRoot.activeSelf)
            {
                return;
            }

            var quests = CollectQuests();
            // Reading TrackedQuestId calls CollectQuests again, which refills the same list that
            // quests refers to.
            var trackedId = TrackedQuestId;
            // The signature is built with a StringBuilder to keep the per-call garbage down.
            var signatureBuilder = new StringBuilder(256);
            signatureBuilder.Append(IsVietnameseHud).Append('|').Append(trackedId).Append('\n');
            foreach (var entry in quests)
            {
                entry.AppendSignature(signatureBuilder);
            }

            var signature = signatureBuilder.ToString();
            if (signature == _questJournalSignature)
            {
                return;
            }

            _questJournalSignature = signature;
            // With nothing to list, the empty state names what to do next.
            var emptyHint = _worldHint != null
                ? (IsVietnameseHud ? "Chưa có nhiệm vụ nào.\n\nViệc nên làm tiếp: " : "No quest yet.\n\nWhat to do next: ") + _worldHint(IsVietnameseHud)
                : null;
            // The panel receives a copy, because the scratch list behind quests is cleared on the
            // next collection.
            _questJournalPanel.Bind(new List<IxdeZaQuestUiEntry>(quests), trackedId, IsVietnameseHud, emptyHint);
        }

        // An incomplete quest always has a step, so the tracker shows exactly what to do next. The
        // step is the entry's job, so authored quests, the commission and new fixtures all qualify.
        private string QuestTrackerText()
        {
            var entry = TrackedQuest();
            if (entry == null)
            {
                return null;
            }

            // The title is tinted with the journal's colour for the quest kind, converted to an
            // RGB hex string for rich text.
            var kindHue = ColorUtility.ToHtmlStringRGB(IxdeZaQuestJournalPanel.KindColor(entry.Kind));
            var text = new StringBuilder(160);
            text.Append("<color=#").Append(kindHue).Append(">◆ ").Append(entry.Title).Append("</color>");
            var step = entry.CurrentStep;
            if (!string.IsNullOrEmpty(step))
            {
                text.Append("\n<size=15><color=#E6EEF5>").Append(step).Append("</color>");
                // The detail is appended only after a non-empty step.
                if (!string.IsNullOrEmpty(entry.Detail))
                {
                    text.Append("  <color=#F3C969>").Append(entry.Detail).Append("</color>");
                }

                text.Append("</size>");
            }

            return text.ToString();
        }
    }
}
