/*
 * Drives several parts of the gameplay HUD: timed feedback after a progression submission, the
 * labels and change signature for the character panel, three mutually exclusive panels (market,
 * commission board and regional map), pointer mode, and routing of target actions and panel soft
 * keys. Each panel follows the same path. A toggle closes whatever other panel `_activePanel`
 * names, takes a snapshot from its session and binds it, and only then marks the panel active and
 * shows it on top. A refresh later recaptures the snapshot and rebinds only when its string
 * signature differs from the stored one. Clearing a stored signature to null forces the next
 * refresh to rebind. Every transition reports the input-capture state from before the change to
 * `ApplyInputCaptureTransition`.
 */
using System;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>Bounded view-only 2D gameplay shell over the runtime UI port.</summary>
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Maps a submission status to a localization key and severity for the transient feedback
        /// line. NotReady and Pending share one message. Accepted is the only case shown as
        /// Success, and every other status, including any added later, falls to the Rejected
        /// warning.
        /// </summary>
        private void SetProgressionSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus status)
        {
            switch (status)
            {
                case IxdeZaPlayerUiSubmissionStatus.Accepted:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionAccepted;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Success;
                    break;
                case IxdeZaPlayerUiSubmissionStatus.NotReady:
                case IxdeZaPlayerUiSubmissionStatus.Pending:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionNotReady;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
                case IxdeZaPlayerUiSubmissionStatus.Unsupported:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionUnsupported;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
                default:
                    _submissionFeedbackKey = BuiltInLocalizationKeys.SubmissionRejected;
                    _submissionFeedbackSeverity = IxdeZaUiMessageSeverity.Warning;
                    break;
            }

            // Uses unscaled time so the message still expires while game time is paused or slowed;
            // for example, a submission at unscaledTime 10.5 stays visible until 13.5.
            _submissionFeedbackExpiresAt = Time.unscaledTime + 3f;
        }

        private IxdeZaCharacterProgressionLabels BuildCharacterLabels()
        {
            // Builds the progression panel labels from the localization catalog, in the positional
            // order the labels constructor expects. In a shared world, the four guild-related
            // labels (availability heading, available, unavailable and the guild-only explanation)
            // are replaced by fixed village-hall text, chosen as Vietnamese or English by
            // `IsVietnameseHud` rather than resolved from the catalog.
            return new IxdeZaCharacterProgressionLabels(
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionPanelTitle),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionRevision),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionUnspentPoints),
                _sharedWorld
                    ? (IsVietnameseHud ? "Tẩy điểm" : "Retraining")
                    : _localization.Resolve(BuiltInLocalizationKeys.ProgressionGuildAvailability),
                _sharedWorld
                    ? (IsVietnameseHud ? "Được, bạn đang ở nhà chung" : "Ready, you are at the village hall")
                    : _localization.Resolve(BuiltInLocalizationKeys.ProgressionGuildAvailable),
                _sharedWorld
                    ? (IsVietnameseHud ? "Cần tới cửa nhà chung của làng" : "Needs the door of the village hall")
                    : _localization.Resolve(BuiltInLocalizationKeys.ProgressionGuildUnavailable),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionAttributes),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionMasteries),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionKnowledge),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionTitles),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionUnmetPrerequisites),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionAllocate),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionRetrain),
                _sharedWorld
                    ? (IsVietnameseHud ? "Đứng ở cửa nhà chung trong làng để tẩy điểm." : "Stand at the village hall's door to retrain.")
                    : _localization.Resolve(BuiltInLocalizationKeys.ProgressionGuildOnlyExplanation),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionRank),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionExperience),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionLevel),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionNextThreshold),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionMaximumLevel),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionSource),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionRequiredKey),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionRequired),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionCurrent),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionKnowledgeKind),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionTitleKind),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionMasteryKind),
                _localization.Resolve(BuiltInLocalizationKeys.ProgressionEmpty));
        }

        /// <summary>Resolves a reviewed progression content key to its catalog name, falling back to the localized unavailable label.</summary>
        private string ResolveCharacterContentName(ContentKey contentKey)
        {
            // Derives a display key from a content key by inserting "ui/" after the namespace,
            // turning slashes into dots and adding ".name". Any failure returns the shared
            // unavailable label, and callers such as `ResolveMarketContentName` compare against
            // that label to detect a miss.
            string value = contentKey.Value;
            int separator = value.IndexOf(':');
            // Needs a non-empty namespace and a non-empty remainder: ":x", "pack:" and a key with
            // no colon all give the unavailable label.
            if (separator <= 0 || separator == value.Length - 1)
            {
                return _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable);
            }

            // For example, "pack:mastery/sword" becomes remainder "mastery.sword" and then display
            // key "pack:ui/mastery.sword.name".
            string remainder = value.Substring(separator + 1).Replace('/', '.');
            ContentKey displayKey;
            if (!ContentKey.TryParse($"{value.Substring(0, separator)}:ui/{remainder}.name", out displayKey))
            {
                return _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable);
            }

            string resolved = _localization.Resolve(displayKey);
            // A resolved text equal to the display key's own value is treated as a missing catalog
            // entry, so the raw key is never shown to the player.
            return !string.Equals(resolved, displayKey.Value, StringComparison.Ordinal)
                ? resolved
                : _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable);
        }

        /// <summary>
        /// Flattens every displayed part of a progression snapshot into one string, so a caller can
        /// compare two snapshots by ordinal string equality instead of field by field. The
        /// revision, unspent points and retrain flag come first, for example "7|2|1".
        /// </summary>
        private static string BuildCharacterPresentationSignature(IxdeZaCharacterProgressionSnapshot snapshot)
        {
            StringBuilder signature = new StringBuilder();
            signature.Append(snapshot.ProgressionRevision).Append('|')
                .Append(snapshot.UnspentAttributePoints).Append('|')
                .Append(snapshot.CanRetrainAtGuild ? '1' : '0');
            // Collections are appended in snapshot order, so the same contents in a different
            // order give a different signature. The "k:", "t:" and "e:" prefixes keep a knowledge
            // key from matching a title key with the same text.
            foreach (IxdeZaAttributeUiSnapshot attribute in snapshot.Attributes)
            {
                signature.Append('|').Append(attribute.AttributeKey.Value).Append(':')
                    .Append(attribute.Rank).Append(':')
                    .Append(attribute.MaximumRank);
            }

            foreach (IxdeZaMasteryUiSnapshot mastery in snapshot.Masteries)
            {
                signature.Append('|').Append(mastery.Handle.Value).Append(':')
                    .Append(mastery.Experience).Append(':')
                    .Append(mastery.Level);
            }

            foreach (ContentKey knowledge in snapshot.Knowledge)
            {
                signature.Append("|k:").Append(knowledge.Value);
            }

            foreach (ContentKey title in snapshot.Titles)
            {
                signature.Append("|t:").Append(title.Value);
            }

            foreach (IxdeZaEquippedItemUiSnapshot equipment in snapshot.Equipment)
            {
                // The equipment slot is written as its integer enum value, for example
                // "|e:3=pack:item/sword".
                signature.Append("|e:").Append((int)equipment.Slot).Append('=').Append(equipment.ItemKey.Value);
            }

            return signature.ToString();
        }
        /// <summary>Opens or closes the mediated market merchant panel for a server-valid market root.</summary>
        public void ToggleMarketPanel(ContentKey marketKey = default)
        {
            // Does nothing without a market session or while the formula modal is open, so a modal
            // keeps control of input.
            if (_marketSession == null || _formulaModalOpen)
            {
                return;
            }

            // A valid argument replaces the remembered market, while the default key reopens the
            // last one. The key is stored even when this call ends up closing the panel.
            if (marketKey.IsValid)
            {
                _currentMarketKey = marketKey;
            }

            // Captured before any panel state changes, so `ApplyInputCaptureTransition` can
            // compare the old and new capture state.
            bool wasCaptured = InputCaptured;
            // A toggle while the market is open always closes it, even when a different market key
            // was passed.
            if (_activePanel == IxdeZaGameplayPanel.Market)
            {
                DeactivateMarketPanel();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            // With no market ever chosen, there is nothing to open, and any other open panel stays
            // as it is.
            if (!_currentMarketKey.IsValid)
            {
                return;
            }

            // Leaves pointer mode, hides the backdrop and closes whichever other panel is open,
            // because only one panel is shown at a time.
            _pointerModeActive = false;
            _panelBackdrop.SetActive(false);
            if (_activePanel == IxdeZaGameplayPanel.Character)
            {
                DeactivateCharacterPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.Quests)
            {
                DeactivateQuestJournal();
            }

            if (_activePanel == IxdeZaGameplayPanel.Spells)
            {
                DeactivateSpellBook();
            }

            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                DeactivateCommissionBoardPanel();
            }

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            // `_activePanel` is cleared before binding, so if binding fails the earlier panel
            // stays closed and the HUD is left with no panel. The null signature makes the first
            // bind a full one.
            _activePanel = IxdeZaGameplayPanel.None;
            _marketPresentationSignature = null;
            if (!TryBindMarketPanel())
            {
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            // The panel is marked active and shown only after a snapshot has bound, then sized to
            // its content and moved last among its siblings so it draws above the other HUD
            // children.
            _activePanel = IxdeZaGameplayPanel.Market;
            _marketPanelRoot.SetActive(true);
            _marketPanel.FitToContent();
            _marketPanelRoot.transform.SetAsLastSibling();
            ApplyInputCaptureTransition(wasCaptured);
        }

        /// <summary>Opens a specific vendor market or updates the panel already bound to it.</summary>
        public void OpenMarket(ContentKey marketKey, string vendor = null, string place = null)
        {
            // An invalid key is ignored entirely: the remembered market and the vendor label stay
            // unchanged.
            if (!marketKey.IsValid)
            {
                return;
            }

            _currentMarketKey = marketKey;
            // The vendor and place labels are set before opening, so the first bind already shows
            // them. A null panel skips this step.
            _marketPanel?.SetVendor(vendor, place);
            // When the market panel is already open, it is rebound in place instead of toggled,
            // because a toggle would close it. Clearing the signature forces the rebind even when
            // the snapshot has not changed.
            if (_activePanel == IxdeZaGameplayPanel.Market)
            {
                _marketPresentationSignature = null;
                RefreshMarketPanelIfChanged();
                return;
            }

            ToggleMarketPanel(marketKey);
        }

        private bool TryBindMarketPanel()
        {
            // Fails without a chosen market or without the panel objects, so `ToggleMarketPanel`
            // never activates a panel it has nothing to show in.
            if (!_currentMarketKey.IsValid ||
                _marketPanelRoot == null ||
                _marketPanel == null)
            {
                return false;
            }

            try
            {
                // A session exception is logged as a warning and reported as a failed bind, so
                // opening the panel does not throw into the caller.
                IxdeZaMarketSnapshot snapshot = _marketSession.CaptureMarketSnapshot(_currentMarketKey);
                if (snapshot == null)
                {
                    return false;
                }

                BindMarketPanel(snapshot);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa market panel open failed: {exception.Message}",
                    this);
                return false;
            }
        }

        private void BindMarketPanel(IxdeZaMarketSnapshot snapshot)
        {
            // The icon resolver is set on every bind, before the rows are built. The stored
            // signature is updated only after `Bind` returns, so a bind that throws leaves the old
            // signature in place.
            _marketPanel.SetItemIconResolver(_itemIconResolver);
            _marketPanel.Bind(
                snapshot,
                _marketSession,
                ResolveMarketContentName,
                BuildMarketLabels());
            _marketPresentationSignature = BuildMarketPresentationSignature(snapshot);
        }

        /// <summary>Resolves a market or derived-trade content key for a visible assortment row.</summary>
        private string ResolveMarketContentName(ContentKey contentKey)
        {
            // Names a row in three tries. Keys whose remainder starts with "item/" use the item's
            // display name. Otherwise the key is tried with its slashes kept
            // ("pack:ui/good/salt.name"). Finally the dotted form from
            // `ResolveCharacterContentName` is tried, and the item display name is the last
            // fallback.
            string value = contentKey.Value;
            int separator = value.IndexOf(':');
            if (separator > 0 && separator < value.Length - 1)
            {
                string remainder = value.Substring(separator + 1);
                if (remainder.StartsWith("item/", StringComparison.Ordinal))
                {
                    return ItemDisplayName(contentKey);
                }

                // Unlike the character resolver, this form keeps slashes, so "pack:good/salt"
                // looks up "pack:ui/good/salt.name".
                if (ContentKey.TryParse($"{value.Substring(0, separator)}:ui/{remainder}.name", out ContentKey displayKey))
                {
                    string localized = _localization.Resolve(displayKey);
                    if (!string.Equals(localized, displayKey.Value, StringComparison.Ordinal))
                    {
                        return localized;
                    }
                }
            }

            // A miss in the character resolver is detected by comparing its result with the
            // localized unavailable label, so it falls through to `ItemDisplayName` rather than
            // showing that label.
            string characterName = ResolveCharacterContentName(contentKey);
            return !string.Equals(characterName, _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable), StringComparison.Ordinal)
                ? characterName
                : ItemDisplayName(contentKey);
        }

        private void RefreshMarketPanelIfChanged()
        {
            // Refreshes only a panel that is actually shown, so hidden panels never query the
            // session.
            if (_marketSession == null || _marketPanel == null || _marketPanelRoot == null || !_marketPanelRoot.activeSelf)
            {
                return;
            }

            try
            {
                IxdeZaMarketSnapshot snapshot = _marketSession.CaptureMarketSnapshot(_currentMarketKey);
                if (snapshot == null)
                {
                    return;
                }

                // Rebinds only when the signature differs. A null stored signature never equals a
                // built one, which is how callers force a rebind.
                if (!string.Equals(
                        BuildMarketPresentationSignature(snapshot),
                        _marketPresentationSignature,
                        StringComparison.Ordinal))
                {
                    BindMarketPanel(snapshot);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa market panel refresh failed: {exception.Message}",
                    this);
            }
        }

        private void DeactivateMarketPanel()
        {
            // Besides hiding the root, clears the signature and the vendor and feedback state, so
            // the next open starts without the previous vendor's labels.
            if (_marketPanelRoot != null)
            {
                _marketPanelRoot.SetActive(false);
            }

            _marketPresentationSignature = null;
            _marketPanel?.SetVendor(null, null);
            _marketPanel?.ClearFeedback();
        }

        private void HandleMarketTradeCompleted(
            IxdeZaMarketTradeAction action,
            MarketTradeResult result)
        {
            // Any completed trade, whatever its result, refreshes the open market with a forced
            // rebind, so stock, prices and counts update after the trade.
            if (_activePanel != IxdeZaGameplayPanel.Market || _marketSession == null)
            {
                return;
            }

            _marketPresentationSignature = null;
            RefreshMarketPanelIfChanged();
        }

        private IxdeZaMarketLabels BuildMarketLabels()
        {
            // Vietnamese labels are used only for the exact "vi-VN" locale. Missing settings or
            // any other locale get English.
            return _playerUiSettings != null &&
                   _playerUiSettings.Locale == LocaleId.Parse("vi-VN")
                ? IxdeZaMarketLabels.DefaultVietnamese
                : IxdeZaMarketLabels.DefaultEnglish;
        }

        /// <summary>
        /// Encodes the market key, pending flag, revision, both currency amounts and each commodity
        /// row's key, stock, prices and inventory count. Any of these changing triggers a rebind.
        /// Booleans are written as "True" or "False", so a header reads like
        /// "pack:market/x:False:4:120:35;".
        /// </summary>
        private static string BuildMarketPresentationSignature(IxdeZaMarketSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            StringBuilder signature = new StringBuilder();
            signature.Append(snapshot.MarketKey.Value).Append(':');
            signature.Append(snapshot.IsPending).Append(':');
            signature.Append(snapshot.Revision).Append(':');
            signature.Append(snapshot.MarketCurrency).Append(':');
            signature.Append(snapshot.PlayerCurrency).Append(';');
            for (int index = 0; index < snapshot.Commodities.Count; index++)
            {
                IxdeZaMarketCommodityUiSnapshot row = snapshot.Commodities[index];
                signature.Append(row.ItemKey.Value).Append(',');
                signature.Append(row.CurrentStock).Append(',');
                signature.Append(row.BuyPrice).Append(',');
                signature.Append(row.SellPrice).Append(',');
                signature.Append(row.PlayerInventoryCount).Append(';');
            }

            return signature.ToString();
        }

        /// <summary>Opens or closes the bounded commission board panel for a server-valid board root.</summary>
        public void ToggleCommissionBoardPanel(ContentKey boardKey = default)
        {
            // Mirrors `ToggleMarketPanel` for commission boards: the same modal guard, the same
            // key remembering and toggling, and the same rule of opening one panel at a time.
            if (_commissionSession == null || _formulaModalOpen)
            {
                return;
            }

            if (boardKey.IsValid)
            {
                _currentCommissionBoardKey = boardKey;
            }

            bool wasCaptured = InputCaptured;
            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                DeactivateCommissionBoardPanel();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            if (!_currentCommissionBoardKey.IsValid)
            {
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

            // The quest journal is closed here only when a journal provider is present.
            if (_activePanel == IxdeZaGameplayPanel.Quests && _questJournalProvider != null)
            {
                DeactivateQuestJournal();
            }

            if (_activePanel == IxdeZaGameplayPanel.Spells)
            {
                DeactivateSpellBook();
            }

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            _activePanel = IxdeZaGameplayPanel.None;
            _commissionPresentationSignature = null;
            if (!TryBindCommissionBoardPanel())
            {
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            _activePanel = IxdeZaGameplayPanel.CommissionBoard;
            _commissionPanelRoot.SetActive(true);
            _commissionPanel.FitToContent();
            _commissionPanelRoot.transform.SetAsLastSibling();
            ApplyInputCaptureTransition(wasCaptured);
        }

        /// <summary>Opens a specific board or updates the already-open panel when it names this same board root.</summary>
        public void OpenCommissionBoard(ContentKey boardKey)
        {
            if (!boardKey.IsValid)
            {
                return;
            }

            // Stores the key first, so a refresh of an already-open board reads this board's
            // snapshot. A forced rebind then replaces the panel content even if the signature
            // would match.
            _currentCommissionBoardKey = boardKey;
            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                _commissionPresentationSignature = null;
                RefreshCommissionBoardPanelIfChanged();
                return;
            }

            ToggleCommissionBoardPanel(boardKey);
        }

        private bool TryBindCommissionBoardPanel()
        {
            if (!_currentCommissionBoardKey.IsValid ||
                _commissionPanelRoot == null ||
                _commissionPanel == null)
            {
                return false;
            }

            try
            {
                // Snapshot failures are logged and reported as a failed bind, leaving the board
                // closed.
                IxdeZaCommissionBoardSnapshot snapshot = _commissionSession.CaptureCommissionBoardSnapshot(
                    _currentCommissionBoardKey);
                if (snapshot == null)
                {
                    return false;
                }

                BindCommissionBoardPanel(snapshot);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa commission board panel open failed: {exception.Message}",
                    this);
                return false;
            }
        }

        private void BindCommissionBoardPanel(IxdeZaCommissionBoardSnapshot snapshot)
        {
            // Board entries are named as market entries are: reward item keys by the item's name,
            // other keys with their slashes kept ("isekai:ui/item/copper_coin.name").
            _commissionPanel.Bind(
                snapshot,
                _commissionSession,
                ResolveMarketContentName,
                BuildCommissionBoardLabels());
            // The signature is stored after binding, and refreshes compare against it.
            _commissionPresentationSignature = BuildCommissionPresentationSignature(snapshot);
        }

        private void RefreshCommissionBoardPanelIfChanged()
        {
            // Refreshes only a shown board, and swallows session errors into a warning.
            if (_commissionSession == null ||
                _commissionPanel == null ||
                _commissionPanelRoot == null ||
                !_commissionPanelRoot.activeSelf)
            {
                return;
            }

            try
            {
                IxdeZaCommissionBoardSnapshot snapshot = _commissionSession.CaptureCommissionBoardSnapshot(
                    _currentCommissionBoardKey);
                if (snapshot == null)
                {
                    return;
                }

                if (!string.Equals(
                        BuildCommissionPresentationSignature(snapshot),
                        _commissionPresentationSignature,
                        StringComparison.Ordinal))
                {
                    BindCommissionBoardPanel(snapshot);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa commission board panel refresh failed: {exception.Message}",
                    this);
            }
        }

        /// <summary>
        /// Clears only the root and the signature; no vendor or feedback state belongs to the
        /// board.
        /// </summary>
        private void DeactivateCommissionBoardPanel()
        {
            if (_commissionPanelRoot != null)
            {
                _commissionPanelRoot.SetActive(false);
            }

            _commissionPresentationSignature = null;
        }

        private void HandleCommissionAcceptCompleted(
            IxdeZaCommissionAcceptAction action,
            CommissionAcceptResult result)
        {
            if (_activePanel != IxdeZaGameplayPanel.CommissionBoard || _commissionSession == null)
            {
                return;
            }

            // After an accept, the board is rebound whatever the result, so slot status and the
            // active count update.
            _commissionPresentationSignature = null;
            RefreshCommissionBoardPanelIfChanged();
        }

        private void HandleCommissionCompleteCompleted(
            IxdeZaCommissionCompleteAction action,
            CommissionCompleteResult result)
        {
            if (_activePanel != IxdeZaGameplayPanel.CommissionBoard || _commissionSession == null)
            {
                return;
            }

            // After a completion, the board is rebound whatever the result.
            _commissionPresentationSignature = null;
            RefreshCommissionBoardPanelIfChanged();
        }

        private void HandleCommissionAbandonCompleted(
            IxdeZaCommissionAbandonAction action,
            CommissionAbandonResult result)
        {
            if (_activePanel != IxdeZaGameplayPanel.CommissionBoard || _commissionSession == null)
            {
                return;
            }

            // After an abandon, the board is rebound the same way.
            _commissionPresentationSignature = null;
            RefreshCommissionBoardPanelIfChanged();
        }

        private IxdeZaCommissionBoardLabels BuildCommissionBoardLabels()
        {
            // Uses the same locale rule as the market labels: only "vi-VN" selects Vietnamese.
            return _playerUiSettings != null &&
                   _playerUiSettings.Locale == LocaleId.Parse("vi-VN")
                ? IxdeZaCommissionBoardLabels.DefaultVietnamese
                : IxdeZaCommissionBoardLabels.DefaultEnglish;
        }

        /// <summary>
        /// Encodes the board header (key, pending flag, cycle, active count out of the maximum, as
        /// in "…:2/3;") and, for each slot, its index, commission, status and the three action
        /// flags.
        /// </summary>
        private static string BuildCommissionPresentationSignature(IxdeZaCommissionBoardSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            StringBuilder signature = new StringBuilder();
            signature.Append(snapshot.BoardKey.Value).Append(':');
            signature.Append(snapshot.IsPending).Append(':');
            signature.Append(snapshot.CycleIndex).Append(':');
            signature.Append(snapshot.ActiveCommissionCount).Append('/');
            signature.Append(snapshot.MaxActiveCommissions).Append(';');
            for (int slotIndex = 0; slotIndex < snapshot.Slots.Count; slotIndex++)
            {
                IxdeZaCommissionSlotUiSnapshot slot = snapshot.Slots[slotIndex];
                signature.Append(slot.SlotIndex).Append(',');
                signature.Append(slot.CommissionKey.Value).Append(',');
                signature.Append(slot.Status).Append(',');
                signature.Append(slot.CanAccept).Append(',');
                signature.Append(slot.CanComplete).Append(',');
                signature.Append(slot.CanAbandon).Append(';');
                // Objectives are keyed by their position in the slot, so a change in progress,
                // target or completion of any objective causes a rebind.
                for (int objectiveIndex = 0; objectiveIndex < slot.Objectives.Count; objectiveIndex++)
                {
                    IxdeZaCommissionObjectiveUiSnapshot objective = slot.Objectives[objectiveIndex];
                    signature.Append(objectiveIndex).Append(',');
                    signature.Append(objective.CurrentProgress).Append(',');
                    signature.Append(objective.TargetProgress).Append(',');
                    signature.Append(objective.IsCompleted).Append(';');
                }
            }

            return signature.ToString();
        }

        /// <summary>Opens or closes the regional map panel from the currently bound client regional-map session.</summary>
        public void ToggleRegionalMapPanel()
        {
            // The regional map has no key: a single session supplies the snapshot, so toggling
            // only needs the session and no open formula modal.
            if (_regionalMapSession == null || _formulaModalOpen)
            {
                return;
            }

            bool wasCaptured = InputCaptured;
            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            // Closes every other panel kind before binding, just as the market and board toggles
            // do, leaving the HUD with no panel if this bind fails.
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

            if (_activePanel == IxdeZaGameplayPanel.Quests && _questJournalProvider != null)
            {
                DeactivateQuestJournal();
            }

            if (_activePanel == IxdeZaGameplayPanel.Spells)
            {
                DeactivateSpellBook();
            }

            if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
            {
                DeactivateCommissionBoardPanel();
            }

            _activePanel = IxdeZaGameplayPanel.None;
            _regionalMapPresentationSignature = null;
            if (!TryBindRegionalMapPanel())
            {
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            _activePanel = IxdeZaGameplayPanel.RegionalMap;
            _regionalMapPanelRoot.SetActive(true);
            _regionalMapPanel.FitToContent();
            _regionalMapPanelRoot.transform.SetAsLastSibling();
            ApplyInputCaptureTransition(wasCaptured);
        }

        /// <summary>Opens the singleton regional map or refreshes an already-open panel.</summary>
        public void OpenRegionalMap()
        {
            // When the map is already open, this refreshes it instead of toggling, so calling it
            // again never closes the map. Unlike the keyed panels, no rebind is forced.
            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                RefreshRegionalMapPanelIfChanged();
                return;
            }

            ToggleRegionalMapPanel();
        }

        private bool TryBindRegionalMapPanel()
        {
            // Requires the panel objects and the session. A null snapshot or an exception counts
            // as a failed open.
            if (_regionalMapPanelRoot == null || _regionalMapPanel == null || _regionalMapSession == null)
            {
                return false;
            }

            try
            {
                IxdeZaRegionalMapSnapshot snapshot = _regionalMapSession.CaptureRegionalMapSnapshot();
                if (snapshot == null)
                {
                    return false;
                }

                BindRegionalMapPanel(snapshot);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa regional map panel open failed: {exception.Message}",
                    this);
                return false;
            }
        }

        private void BindRegionalMapPanel(IxdeZaRegionalMapSnapshot snapshot)
        {
            // Settlement names keep their key's slashes ("isekai:ui/settlement/moonfall.name"), as
            // market names do.
            _regionalMapPanel.Bind(
                snapshot,
                _regionalMapSession,
                ResolveMarketContentName,
                BuildRegionalMapLabels());
            _regionalMapPresentationSignature = BuildRegionalMapPresentationSignature(snapshot);
        }

        private void RefreshRegionalMapPanelIfChanged()
        {
            if (_regionalMapSession == null ||
                _regionalMapPanel == null ||
                _regionalMapPanelRoot == null ||
                !_regionalMapPanelRoot.activeSelf)
            {
                return;
            }

            try
            {
                IxdeZaRegionalMapSnapshot snapshot = _regionalMapSession.CaptureRegionalMapSnapshot();
                if (snapshot == null)
                {
                    return;
                }

                // Rebinds only when the recaptured map differs from what is on screen.
                if (!string.Equals(
                    BuildRegionalMapPresentationSignature(snapshot), _regionalMapPresentationSignature, StringComparison.Ordinal))
                {
                    BindRegionalMapPanel(snapshot);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"IxdeZa regional map panel refresh failed: {exception.Message}",
                    this);
            }
        }

        /// <summary>
        /// Hides the root and clears the signature, so the next open performs a full bind.
        /// </summary>
        private void DeactivateRegionalMapPanel()
        {
            if (_regionalMapPanelRoot != null)
            {
                _regionalMapPanelRoot.SetActive(false);
            }

            _regionalMapPresentationSignature = null;
        }

        private IxdeZaRegionalMapLabels BuildRegionalMapLabels()
        {
            // Same locale rule as the other label builders.
            return _playerUiSettings != null &&
                   _playerUiSettings.Locale == LocaleId.Parse("vi-VN")
                ? IxdeZaRegionalMapLabels.DefaultVietnamese
                : IxdeZaRegionalMapLabels.DefaultEnglish;
        }

        /// <summary>
        /// Encodes the region, the count of discovered landmarks out of the total, each
        /// settlement's tier and commodity count, and each front's state and pressure. Enums are
        /// written as byte values.
        /// </summary>
        private static string BuildRegionalMapPresentationSignature(IxdeZaRegionalMapSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            StringBuilder signature = new StringBuilder();
            signature.Append(snapshot.RegionKey.Value).Append(':');
            signature.Append(snapshot.DiscoveredLandmarks).Append('/').Append(snapshot.TotalLandmarks).Append(';');
            for (int index = 0; index < snapshot.Settlements.Count; index++)
            {
                IxdeZaSettlementUiSnapshot row = snapshot.Settlements[index];
                signature.Append(row.SettlementKey.Value).Append(',');
                signature.Append((byte)row.Tier).Append(',');
                signature.Append(row.CommodityCount).Append(';');
            }

            for (int index = 0; index < snapshot.Fronts.Count; index++)
            {
                IxdeZaFactionFrontUiSnapshot front = snapshot.Fronts[index];
                signature.Append(front.FrontKey.Value).Append(',');
                signature.Append((byte)front.State).Append(',');
                signature.Append(front.Pressure).Append(';');
            }

            // The escort and boss sections appear only when present, so an escort appearing or
            // ending changes the signature.
            if (snapshot.Escort != null)
            {
                signature.Append((byte)snapshot.Escort.State).Append(',');
                signature.Append(snapshot.Escort.CurrentHealth).Append(',');
                signature.Append(snapshot.Escort.CurrentWaypointIndex).Append(';');
            }

            if (snapshot.Boss != null)
            {
                signature.Append((byte)snapshot.Boss.State).Append(',');
                signature.Append(snapshot.Boss.CurrentHealth).Append(',');
                signature.Append(snapshot.Boss.RespawnSecondsRemaining).Append(';');
            }

            return signature.ToString();
        }

        /// <summary>Switches the HUD between in-world gameplay input and cursor-driven panel interaction.</summary>
        /// <param name="active">False restores normal third-person gameplay input.</param>
        public void SetPointerMode(bool active)
        {
            // Pointer mode can't be turned on while a panel or the formula modal is open. Turning
            // it off is always allowed.
            if ((_activePanel != IxdeZaGameplayPanel.None || _formulaModalOpen) && active)
            {
                return;
            }

            bool wasCaptured = InputCaptured;
            _pointerModeActive = active;
            ApplyInputCaptureTransition(wasCaptured);
        }

        /// <summary>Activates the currently locked target's interaction or bond action, but only while the HUD owns gameplay input.</summary>
        public bool TryInvokeTargetFromGameplay()
        {
            // From gameplay input, only voxel interactions and bond prompts fire. A target that
            // `InvokeTargetPrimary` would weaken is left alone here, and the method returns false
            // so the caller can treat the input as unhandled.
            if (GameplayInputSuppressed ||
                IsTextInputFocused() ||
                _latestSnapshot == null ||
                !_latestSnapshot.Target.HasTarget ||
                !_latestSnapshot.Target.Actionable ||
                (_latestSnapshot.Target.PrimaryAction != IxdeZaTargetPrimaryActionKind.VoxelInteraction &&
                 _latestSnapshot.Target.PromptKey != BuiltInLocalizationKeys.ActionBond))
            {
                return false;
            }

            InvokeTargetPrimary();
            return true;
        }
        /// <summary>Routes the current entity target through its inspector-provided server surface.</summary>
        public void InvokeTargetPrimary()
        {
            if (_latestSnapshot == null || !_latestSnapshot.Target.HasTarget)
            {
                return;
            }

            // Voxel interactions submit an interact action, whatever the prompt says.
            if (_latestSnapshot.Target.PrimaryAction ==
                IxdeZaTargetPrimaryActionKind.VoxelInteraction)
            {
                SubmitPlayerAction(IxdeZaPlayerUiAction.InteractTarget());
                return;
            }

            // For entity targets the action is picked by the prompt key: the bond prompt bonds,
            // and any other prompt weakens.
            SubmitPlayerAction(
                _latestSnapshot.Target.PromptKey == BuiltInLocalizationKeys.ActionBond
                    ? IxdeZaPlayerUiAction.BondTarget()
                    : IxdeZaPlayerUiAction.WeakenTarget());
        }
        /// <summary>Attempts direct defeat through the current target's permissive inspector surface.</summary>
        public void InvokeTargetSecondary()
        {
            if (_latestSnapshot == null || !_latestSnapshot.Target.HasTarget)
            {
                return;
            }

            // Submits a defeat action for any present target, without checking whether the target
            // is actionable.
            SubmitPlayerAction(IxdeZaPlayerUiAction.DefeatTarget());
        }
        /// <summary>Invokes one visible compact soft-key slot. Merchant trades remain explicit buttons.</summary>
        public void InvokePanelButton(int index)
        {
            // Out-of-range indices throw rather than being ignored, since they indicate a caller
            // bug, not a state the player can reach.
            if (index < 0 || index >= _panelButtons.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // While the quest journal is open, only slot 0 does anything and it runs the first
            // quest action. The soft-key buttons' visibility and interactable state are not
            // consulted.
            if (_activePanel == IxdeZaGameplayPanel.Quests && IsQuestJournalOpen)
            {
                if (index == 0)
                {
                    InvokeFirstQuestAction();
                }

                return;
            }

            // Hidden or disabled buttons are ignored, so a key press can't trigger a command the
            // player can't see or use.
            if (!_panelButtons[index].gameObject.activeSelf ||
                !_panelButtons[index].interactable)
            {
                return;
            }

            ExecutePanelCommand(index);
        }
    }
}
