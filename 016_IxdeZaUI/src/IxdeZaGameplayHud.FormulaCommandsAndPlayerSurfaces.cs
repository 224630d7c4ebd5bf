/*
 * Formula-editor command submission and its pending-command lifecycle, creative-inventory actions,
 * timed submission feedback, a command-line developer screenshot preview, per-render player
 * surfaces, keyboard shortcuts and panel backdrop state for the gameplay HUD. A formula command
 * goes from a factory to the session, its status becomes feedback, and an accepted command locks
 * the editor until RenderPlayerSurfaces or the submit path sees a canonical snapshot that is a
 * different instance from the recorded baseline. _formulaCommandPending, _formulaPendingBaseline,
 * _formulaCanonicalModel and _formulaEditorModel are shared by submission, dirty checking and
 * button refresh. Creative-inventory actions reuse the same feedback and re-render the HUD only
 * when accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using Vector3 = UnityEngine.Vector3;

namespace IxdeZa.UI
{
	public sealed partial class IxdeZaGameplayHud : MonoBehaviour
	{
		/// <summary>
		/// Builds and runs one editor command. Factory failures of type ArgumentException or
		/// InvalidOperationException show Rejected, while other factory exceptions propagate. Any
		/// exception from Execute is logged and shown as NotReady.
		/// </summary>
		private void SubmitFormulaCommand(
			Func<IxdeZa.UI.FormulaEditor.AbilityFormulaEditorCommand> commandFactory)
		{
			// Returning while _formulaCommandPending is set keeps at most one command in flight;
			// only RefreshPendingFormulaEditor clears that flag.
			if (!_formulaModalOpen || _formulaSession == null
				|| _formulaEditorModel == null || _formulaCommandPending
				|| commandFactory == null) return;
			IxdeZa.UI.FormulaEditor.AbilityFormulaEditorCommand command;
			try
			{
				command = commandFactory();
			}
			catch (Exception exception) when (exception is ArgumentException
				|| exception is InvalidOperationException)
			{
				SetFormulaSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus.Rejected);
				return;
			}

			IxdeZaPlayerUiSubmissionStatus status;
			try
			{
				status = _formulaSession.Execute(command);
			}
			catch (Exception exception)
			{
				Debug.LogWarning(
					"IxdeZa formula command failed: " + exception.Message, this);
				status = IxdeZaPlayerUiSubmissionStatus.NotReady;
			}
			SetFormulaSubmissionFeedback(status);
			// A synchronously returned canonical snapshot may be the same managed
			// instance as the current editor model. Never let that result bypass
			// the pending-command lifecycle; this exact model must only be a
			// baseline and an asynchronous response is the sole unlock point.
			if (status == IxdeZaPlayerUiSubmissionStatus.Accepted)
			{
				// The baseline is kept by reference. For example, if the canonical model is
				// instance A at submit time, a later capture that returns A again still counts as
				// no response.
				_formulaPendingBaseline = _formulaCanonicalModel;
				_formulaCommandPending = true;
				// Checks at once in case the session already holds a newer snapshot instance.
				RefreshPendingFormulaEditor();
			}
			// Runs for every status, so the buttons are disabled while a command is pending and
			// stay usable after a rejection.
			RefreshFormulaActionButtons();
		}

		/// <summary>
		/// Polls the session for a canonical editor snapshot. Capture exceptions are swallowed, so
		/// the lock stays and the next render retries. Only a non-null snapshot that differs from
		/// the baseline ends the pending state and rebinds the editor. With baseline A, a capture
		/// of A changes nothing; a capture of B clears the lock and binds B.
		/// </summary>
		private void RefreshPendingFormulaEditor()
		{
			if (!_formulaModalOpen || !_formulaCommandPending || _formulaSession == null)
				return;
			IxdeZa.UI.FormulaEditor.AbilityFormulaEditorModel canonical;
			try
			{
				canonical = _formulaSession.CaptureFormulaEditor();
			}
			catch (Exception)
			{
				return;
			}
			if (canonical == null || ReferenceEquals(canonical, _formulaPendingBaseline))
				return;
			_formulaCommandPending = false;
			_formulaPendingBaseline = null;
			BindFormulaEditor(canonical);
		}

		/// <summary>
		/// Derives the state of every formula button from the modal, pending and model state. Save
		/// needs a valid source template key. Delete also needs a saved draft, meaning a valid Id
		/// and a Revision above zero.
		/// </summary>
		private void RefreshFormulaActionButtons()
		{
			bool dirty = IsFormulaEditorDirty();
			_formulaEditorView?.SetDirtyState(dirty);
			bool hasTemplate = _formulaModalOpen && !_formulaCommandPending &&
				_formulaEditorModel != null &&
				_formulaEditorModel.SourceTemplateKey.IsValid;
			if (_formulaSaveButton != null)
				_formulaSaveButton.interactable = hasTemplate;
			bool hasSaved = hasTemplate && _formulaEditorModel.Draft.Id.IsValid &&
				_formulaEditorModel.Draft.Revision > 0UL;
			if (_formulaDeleteButton != null)
			{
				_formulaDeleteButton.interactable = hasSaved;
				var deleteText = _formulaDeleteButton.GetComponentInChildren<Text>();
				if (deleteText != null)
					deleteText.text = _formulaDeleteConfirmationArmed && hasSaved
						? (IsVietnameseHud ? "! Xóa bản nháp?" : "! Delete draft?")
						: "− " + _localization.Resolve(BuiltInLocalizationKeys.FormulaActionDelete);
			}
			bool snapshotAvailable = _formulaModalOpen && !_formulaCommandPending &&
				_formulaEditorModel != null;
			if (_formulaEquipSetButton != null)
			{
				_formulaEquipSetButton.interactable = snapshotAvailable;
				var text = _formulaEquipSetButton.GetComponentInChildren<Text>();
				if (text != null)
					text.text = (IsVietnameseHud ? "Bộ " : "Set ") +
						(_formulaEquipSet == 0 ? "I" : "II");
			}
			if (_formulaEquipKeyButton != null)
			{
				_formulaEquipKeyButton.interactable = snapshotAvailable;
				var text = _formulaEquipKeyButton.GetComponentInChildren<Text>();
				// _formulaEquipVisibleSlot indexes this three-element array, so it must be 0, 1 or
				// 2, which map to Z, X and C.
				var keys = new[] { "Z", "X", "C" };
				if (text != null)
					text.text = (IsVietnameseHud ? "Phím " : "Key ") +
						keys[_formulaEquipVisibleSlot];
			}
			var context = CaptureFormulaPreparationContext();
			if (_formulaEquipButton != null)
			{
				// Equip needs a saved draft and any preparation context other than None. With
				// None, the label tells the player to go to the hall in the shared world or that a
				// preparation point is required.
				bool blockedOnly = hasSaved
					&& context != FormulaPreparationContext.None;
				_formulaEquipButton.interactable = blockedOnly;
				var text = _formulaEquipButton.GetComponentInChildren<Text>();
				if (text != null)
					text.text = context == FormulaPreparationContext.None
						? (_sharedWorld
							? (IsVietnameseHud ? "⇧ Ra nhà chung" : "⇧ Go to the hall")
							: (IsVietnameseHud
								? "⇧ Cần điểm chuẩn bị"
								: "⇧ Preparation required"))
						: ("⇧ " + _localization.Resolve(
							BuiltInLocalizationKeys.FormulaActionEquip));
			}
			if (_formulaCloseButton != null)
			{
				_formulaCloseButton.interactable = _formulaModalOpen && !_formulaCommandPending;
				var text = _formulaCloseButton.GetComponentInChildren<Text>();
				if (text != null)
					text.text = _formulaDiscardConfirmationArmed && dirty
						? (IsVietnameseHud ? "! Bỏ thay đổi" : "! Discard changes")
						: "× " + _localization.Resolve(BuiltInLocalizationKeys.CommonClose);
			}
		}

		/// <summary>
		/// A closed modal, a missing session or any capture exception yields None, which disables
		/// Equip.
		/// </summary>
		private FormulaPreparationContext CaptureFormulaPreparationContext()
		{
			if (!_formulaModalOpen || _formulaSession == null)
				return FormulaPreparationContext.None;
			try
			{
				return _formulaSession.CaptureFormulaPreparationContext();
			}
			catch (Exception)
			{
				return FormulaPreparationContext.None;
			}
		}

		/// <summary>
		/// Compares the editor draft with the canonical draft field by field. It returns false when
		/// the modal is closed or either model is missing. Null drafts count as dirty unless both
		/// are null.
		/// </summary>
		private bool IsFormulaEditorDirty()
		{
			if (!_formulaModalOpen || _formulaEditorModel == null ||
				_formulaCanonicalModel == null) return false;
			var draft = _formulaEditorModel.Draft;
			var canonical = _formulaCanonicalModel.Draft;
			if (draft == null || canonical == null) return !ReferenceEquals(draft, canonical);
			// An unsaved draft, with an invalid Id or Revision 0, is always reported as dirty.
			if (!draft.Id.IsValid || draft.Revision == 0UL) return true;
			if (draft.Id == canonical.Id && draft.Owner == canonical.Owner &&
				draft.Revision == canonical.Revision &&
				draft.SourceTemplateKey == canonical.SourceTemplateKey &&
				string.Equals(draft.DisplayName, canonical.DisplayName,
					StringComparison.Ordinal) &&
				draft.Cells.Count == canonical.Cells.Count)
			{
				// Cells are compared by index, so the same cells in a different order count as a
				// change.
				for (int i = 0; i < draft.Cells.Count; i++)
				{
					var a = draft.Cells[i];
					var b = canonical.Cells[i];
					if (a.Coordinate != b.Coordinate || a.Piece != b.Piece ||
						a.QuarterTurns != b.QuarterTurns ||
						a.LiteralValue != b.LiteralValue)
						return true;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// The three creative handlers report Unsupported when no creative session exists and share
		/// the formula feedback line.
		/// </summary>
		private void HandleCreativeCatalogGrant(ContentKey itemKey, ushort quantity)
		{
			var status = _creativeInventorySession == null
				? IxdeZaPlayerUiSubmissionStatus.Unsupported
				: _creativeInventorySession.GrantCreativeItem(itemKey, quantity);
			SetFormulaSubmissionFeedback(status);
			RefreshAfterCreativeInventorySubmission(status);
		}

		private void HandleCreativeInventoryClear()
		{
			var status = _creativeInventorySession == null
				? IxdeZaPlayerUiSubmissionStatus.Unsupported
				: _creativeInventorySession.ClearCreativeInventory();
			SetFormulaSubmissionFeedback(status);
			RefreshAfterCreativeInventorySubmission(status);
		}

		private void HandleCreativeInventoryRemove(int slot, ushort quantity)
		{
			var status = _creativeInventorySession == null
				? IxdeZaPlayerUiSubmissionStatus.Unsupported
				: _creativeInventorySession.RemoveCreativeItems(slot, quantity);
			SetFormulaSubmissionFeedback(status);
			RefreshAfterCreativeInventorySubmission(status);
		}

		private void RefreshAfterCreativeInventorySubmission(
			IxdeZaPlayerUiSubmissionStatus status)
		{
			// Only an accepted change triggers a full re-render from a fresh snapshot; a capture
			// or render failure is only logged.
			if (status != IxdeZaPlayerUiSubmissionStatus.Accepted) return;
			try { Render(_session.CaptureSnapshot()); }
			catch (Exception exception)
			{
				Debug.LogWarning(
					"IxdeZa Creative inventory refresh failed: " + exception.Message,
					this);
			}
		}

		/// <summary>
		/// Submissions are command ACKs. A successful ACK means the request was
		/// accepted by the current session; it never claims that canonical state
		/// has already changed.
		/// </summary>
		private void SetFormulaSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus status)
		{
			// Accepted maps to success. NotReady and Pending share the not-ready warning.
			// Unsupported has its own warning, and every other status falls back to Rejected.
			switch (status)
			{
				case IxdeZaPlayerUiSubmissionStatus.Accepted:
					_submissionFeedbackKey =
						BuiltInLocalizationKeys.SubmissionAccepted;
					_submissionFeedbackSeverity =
						IxdeZaUiMessageSeverity.Success;
					break;
				case IxdeZaPlayerUiSubmissionStatus.NotReady:
				case IxdeZaPlayerUiSubmissionStatus.Pending:
					_submissionFeedbackKey =
						BuiltInLocalizationKeys.SubmissionNotReady;
					_submissionFeedbackSeverity =
						IxdeZaUiMessageSeverity.Warning;
					break;
				case IxdeZaPlayerUiSubmissionStatus.Unsupported:
					_submissionFeedbackKey =
						BuiltInLocalizationKeys.SubmissionUnsupported;
					_submissionFeedbackSeverity =
						IxdeZaUiMessageSeverity.Warning;
					break;
				default:
					_submissionFeedbackKey =
						BuiltInLocalizationKeys.SubmissionRejected;
					_submissionFeedbackSeverity =
						IxdeZaUiMessageSeverity.Warning;
					break;
			}
			// Unscaled time keeps the three-second expiry running even when Time.timeScale is
			// zero, such as while paused.
			_submissionFeedbackExpiresAt = Time.unscaledTime + 3f;
			RenderNotification(IxdeZaUiMessage.None);
		}

		private void InitializeDeveloperPreview()
		{
			IxdeZaGameplayPanel panel;
			string capturePath;
			bool exitAfterCapture;
			// Nothing happens unless the process command line asks for a preview. The panel is
			// opened before capture is scheduled, so the screenshot includes it.
			if (!TryResolveDeveloperPreview(Environment.GetCommandLineArgs(),
				out panel, out capturePath, out exitAfterCapture)) return;
			if (panel != IxdeZaGameplayPanel.None) TogglePanel(panel);
			if (!string.IsNullOrWhiteSpace(capturePath))
				StartCoroutine(CaptureDeveloperPreview(capturePath, exitAfterCapture));
		}

		private System.Collections.IEnumerator CaptureDeveloperPreview(
			string capturePath, bool exitAfterCapture)
		{
			// Give the canvas and first snapshot one realtime second to settle, then
			// capture the completed backbuffer through Unity's native screenshot API.
			yield return new WaitForSecondsRealtime(1f);
			yield return new WaitForEndOfFrame();
			// A relative path resolves against the working directory, and a missing parent folder
			// is created before capture.
			string fullPath = Path.GetFullPath(capturePath);
			string directory = Path.GetDirectoryName(fullPath);
			if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
			ScreenCapture.CaptureScreenshot(fullPath);
			Debug.Log("IxdeZa UI preview captured: " + fullPath, this);
			if (!exitAfterCapture) yield break;
			// Gives the screenshot write a realtime second before the process quits with exit code
			// 0.
			yield return new WaitForSecondsRealtime(1f);
			Application.Quit(0);
		}

		private void RenderPlayerSurfaces(IxdeZaPlayerUiSnapshot snapshot)
		{
			// The quest journal is an external compatibility system and therefore
			// deliberately reads its own cached snapshot instead of mutating Core.
			string questTracker = _questJournalProvider != null ? QuestTrackerText() : null;
			// The order of sources is: quest tracker text, then an empty string when onboarding is
			// disabled, then the world-hint callback, then a localized key. The key is the guide's
			// pick only with a guild quest and a valid objective title, and the inventory help
			// otherwise.
			_onboardingText.text = questTracker ?? (!_playerUiSettings.OnboardingEnabled
				? string.Empty
				: _worldHint == null
					? _localization.Resolve(HasGuildQuest && snapshot.ObjectiveTitleKey.IsValid
						? IxdeZaOnboardingGuide.Select(snapshot)
						: BuiltInLocalizationKeys.HelpInventory)
					: _worldHint(IsVietnameseHud));
			if (_onboardingPlate != null)
			{
				// The plate is shown only for non-empty text. Its width stays 376, and its height
				// is the text's preferred height capped at 96 plus 14, so 40 gives 54 and 120
				// gives 110.
				bool textVisible = !string.IsNullOrEmpty(_onboardingText.text);
				if (_onboardingPlate.activeSelf != textVisible) _onboardingPlate.SetActive(textVisible);
				if (textVisible) ((RectTransform)_onboardingPlate.transform).sizeDelta = new Vector2(
					376, Mathf.Min(96, _onboardingText.preferredHeight) + 14);
			}
			// Only the active panel is refreshed. Quests and Spells refresh only while their books
			// are open, and any other open panel falls back to RefreshPanel.
			if (_activePanel == IxdeZaGameplayPanel.Quests && IsQuestJournalOpen)
				RefreshQuestJournalIfChanged();
			else if (_activePanel == IxdeZaGameplayPanel.Spells && IsSpellBookOpen)
				RefreshSpellBookIfChanged();
			else if (_activePanel == IxdeZaGameplayPanel.Character)
				RefreshCharacterPanelIfChanged();
			else if (_activePanel == IxdeZaGameplayPanel.Market)
				RefreshMarketPanelIfChanged();
			else if (_activePanel == IxdeZaGameplayPanel.CommissionBoard)
				RefreshCommissionBoardPanelIfChanged();
			else if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
				RefreshRegionalMapPanelIfChanged();
			else if (_activePanel != IxdeZaGameplayPanel.None)
				RefreshPanel();

			// A command can arrive while another panel visually owns the surface.
			// The editor remains logically open and must therefore continue to
			// recover its canonical snapshot the moment Formula regains focus.
			if (_formulaModalOpen && _formulaCommandPending)
				RefreshPendingFormulaEditor();
		}

		private void RenderContextActions(IxdeZaTargetUiSnapshot target)
		{
			// Only the first action button is ever shown, and only for an actionable target that
			// is not a creature; the second is always hidden.
			bool creature = target.PrimaryAction == IxdeZaTargetPrimaryActionKind.Creature;
			bool visible = target.HasTarget && target.Actionable && !creature;
			_targetActionButtons[0].gameObject.SetActive(visible);
			_targetActionButtons[1].gameObject.SetActive(false);
			if (!visible) return;
			// Voxel interactions use the right-mouse prompt and other actions use Alt. A supplied
			// prompt text wins over the localized prompt key.
			bool defense = target.PrimaryAction == IxdeZaTargetPrimaryActionKind.VoxelInteraction;
			_targetActionTexts[0].text = "<color=#F4CF6A>[" + (defense
					? (IsVietnameseHud ? "Chuột phải" : "RMB")
					: "Alt") + "]</color>  " + (target.PromptText ?? _localization.Resolve(target.PromptKey));
			_targetActionTexts[1].text = string.Empty;
		}

		/// <summary>
		/// Reads keyboard shortcuts once per frame in a fixed order: story capture, rebind capture,
		/// pointer mode, Escape, ability page, text focus, panel toggles, then ability slots.
		/// Default bindings are created lazily on first use.
		/// </summary>
		private void HandlePlayerSurfaceInput()
		{
			var keyboard = UnityEngine.InputSystem.Keyboard.current;
			if (keyboard == null) return;
			var bindings = _inputBindings ??= IxdeZaGameplayInputBindingProfile.CreateDefault();
			// The continuing Enter that starts an Observe/reward step is not allowed to
			// leak into a normal menu action on the following frame.
			if (_storyInputCaptured || _storyReleasedFrame == Time.frameCount) return;
			if (_rebindCaptureActive)
			{
				CaptureRebindInput(keyboard);
				return;
			}
			// Pointer mode follows the held key only while no panel is open.
			bool pointerHeld = bindings.IsHeld(IxdeZaGameplayInputAction.PointerMode, keyboard);
			if (_activePanel == IxdeZaGameplayPanel.None && pointerHeld != _pointerModeActive)
				SetPointerMode(pointerHeld);
			if (bindings.WasPressed(IxdeZaGameplayInputAction.Escape, keyboard))
			{
				HandleEscape();
				return;
			}
			bool gameplayShortcutsAvailable =
				!GameplayInputSuppressed && !IsTextInputFocused();
			// The page-cycle key is consumed even when shortcuts are suppressed, so nothing later
			// in the frame sees it.
			if (bindings.WasPressed(IxdeZaGameplayInputAction.CycleAbilityPage, keyboard))
			{
				if (gameplayShortcutsAvailable) CycleAbilityPage();
				return;
			}
			// From here on, a focused text field blocks panel toggles so typed letters do not open
			// panels.
			if (IsTextInputFocused()) return;
			if (bindings.WasPressed(IxdeZaGameplayInputAction.Inventory, keyboard))
			{
				// Container panels are one merged surface. Inventory retains device
				// ownership and must never open a second player-inventory overlay.
				if (IsStationPanelShown || IsContainerShown) ClosePanel();
				else TogglePanel(IxdeZaGameplayPanel.Inventory);
			}
			else if (bindings.WasPressed(IxdeZaGameplayInputAction.Quests, keyboard)) TogglePanel(IxdeZaGameplayPanel.Quests);
			else if (bindings.WasPressed(IxdeZaGameplayInputAction.Spells, keyboard)) TogglePanel(IxdeZaGameplayPanel.Spells);
			else if (bindings.WasPressed(IxdeZaGameplayInputAction.Help, keyboard)) TogglePanel(IxdeZaGameplayPanel.Help);
			else if (bindings.WasPressed(IxdeZaGameplayInputAction.Character, keyboard)
				&& !_formulaModalOpen) TogglePanel(IxdeZaGameplayPanel.Character);
			else if (bindings.WasPressed(
				IxdeZaGameplayInputAction.MapOrMarket, keyboard)
				&& !_formulaModalOpen)
			{
				// One key opens Market at a market node and otherwise shows the
				// Regional Map outside the shared world.
				if (_activePanel == IxdeZaGameplayPanel.Market)
					TogglePanel(IxdeZaGameplayPanel.Market);
				else if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
					TogglePanel(IxdeZaGameplayPanel.RegionalMap);
				else if (_currentMarketKey.IsValid)
					TogglePanel(IxdeZaGameplayPanel.Market);
				else if (!_sharedWorld)
					TogglePanel(IxdeZaGameplayPanel.RegionalMap);
			}
			else if (gameplayShortcutsAvailable)
			{
				// At most one ability fires per frame, checked in slot order 0, 1, 2.
				if (bindings.WasPressed(IxdeZaGameplayInputAction.AbilitySlot0, keyboard)) InvokeVisibleAbility(0);
				else if (bindings.WasPressed(IxdeZaGameplayInputAction.AbilitySlot1, keyboard)) InvokeVisibleAbility(1);
				else if (bindings.WasPressed(IxdeZaGameplayInputAction.AbilitySlot2, keyboard)) InvokeVisibleAbility(2);
			}
		}

		/// <summary>
		/// Text input counts as focused when the selected object, or one of its parents, has an
		/// active and enabled InputField.
		/// </summary>
		private bool IsTextInputFocused()
		{
			var selected = _eventSystem == null ? null : _eventSystem.currentSelectedGameObject;
			var input = selected == null ? null : selected.GetComponentInParent<InputField>();
			return input != null && input.isActiveAndEnabled;
		}

		private void RenderFreshSnapshot()
		{
			// Shared render path whose failures are logged, not thrown.
			try { Render(_session.CaptureSnapshot()); }
			catch (Exception exception) { Debug.LogWarning("IxdeZa HUD refresh failed: " + exception.Message, this); }
		}

		private void ApplyPanelSurroundings()
		{
			// Item panels get the light dim, Pause gets its own dim, a station view clears the
			// backdrop, and any other panel uses the theme background.
			bool transparentOverlay = _activePanel == IxdeZaGameplayPanel.Inventory ||
				_activePanel == IxdeZaGameplayPanel.Crafting ||
				_activePanel == IxdeZaGameplayPanel.Container ||
				_activePanel == IxdeZaGameplayPanel.ItemCatalog;
			bool stationShell = IsStationInView;
			if (_panelBackdrop != null)
			{
				_panelBackdrop.GetComponent<Image>().color = stationShell
					? Color.clear
					: transparentOverlay ? LightDim
						: _activePanel == IxdeZaGameplayPanel.Pause ? PauseDim
						: IxdeZaUiTheme.Background;
			}
			if (_itemsRect != null)
				_itemsRect.gameObject.SetActive(_activePanel != IxdeZaGameplayPanel.Inventory
					&& !IsStationPanelShown);
			if (_crosshair != null) for (int i = 0; i < _crosshair.Length; i++)
				_crosshair[i].SetActive(!stationShell && !_storyInputCaptured);
			if (stationShell && _targetPanel != null) _targetPanel.SetActive(false);
		}
	}
}
