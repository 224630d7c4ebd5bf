/*
 * Builds and runs the spell formula editor modal inside the gameplay HUD.
 * BuildFormulaEditorHierarchy creates the overlay once and leaves it hidden.
 * OpenFormulaEditorModal asks the session to open the editor and passes the captured model to
 * BindFormulaEditor, which stores it as both the working model and the canonical model. Edits from
 * the view come back through HandleFormulaEditorModelChanged, which replaces only the working
 * model. Changing drafts or closing while the editor is dirty takes two presses, and delete always
 * takes two presses. Save, delete and equip hand SubmitFormulaCommand a lambda that reads the
 * working model when it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Creates the modal's object tree under root and fills the fields the other methods use:
        /// the modal root, editor view, draft-library label and buttons, action buttons and the
        /// optional look panel. The tree ends inactive, so nothing shows until
        /// OpenFormulaEditorModal activates _formulaModalRoot.
        /// </summary>
        private void BuildFormulaEditorHierarchy(RectTransform root)
        {
            _formulaModalRoot = CreateObject("Formula Editor Modal", root, typeof(Image));
            RectTransform modal = _formulaModalRoot.GetComponent<RectTransform>();
            // The backdrop stretches over the whole root, and raycastTarget is set on it, so
            // clicks land on the modal rather than the HUD underneath.
            modal.anchorMin = Vector2.zero;
            modal.anchorMax = Vector2.one;
            modal.offsetMin = Vector2.zero;
            modal.offsetMax = Vector2.zero;
            Image backdrop = _formulaModalRoot.GetComponent<Image>();
            backdrop.color = IxdeZaUiTheme.Background;
            backdrop.raycastTarget = true;

            GameObject surface = CreateObject("Formula Editor Surface", modal, typeof(Image));
            RectTransform surfaceRect = surface.GetComponent<RectTransform>();
            surfaceRect.anchorMin = Vector2.zero;
            surfaceRect.anchorMax = Vector2.one;
            // The surface is inset 20 px from every edge of the backdrop.
            surfaceRect.offsetMin = new Vector2(20f, 20f);
            surfaceRect.offsetMax = new Vector2(-20f, -20f);
            Image surfaceImage = surface.GetComponent<Image>();
            surfaceImage.color = IxdeZaUiTheme.Surface;
            surfaceImage.raycastTarget = true;
            IxdeZaUiSystemWindow.Apply(surfaceRect, null, 50f, true);
            Text title = AddText(surfaceRect, 28, FontStyle.Bold, ControlsHintHeight, null,
                VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
            title.name = "Formula Editor Title";
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            title.color = IxdeZaUiTheme.Gold;
            title.alignment = TextAnchor.MiddleLeft;
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            title.raycastTarget = false;
            title.text = IsVietnameseHud ? "◈ Xưởng phép" : "◈ Spell workshop";
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            // The header band is split by anchors: the title takes 0–0.28 of the width, the draft
            // library 0.28–0.72 and the hint 0.72–1, so the three never overlap.
            titleRect.anchorMax = new Vector2(0.28f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            titleRect.anchoredPosition = new Vector2(SkillBookHeadingHeight, -10f);
            titleRect.sizeDelta = new Vector2(-24f, ControlsHintHeight);

            Text hint = AddText(surfaceRect, KeyHintFontSize, FontStyle.Normal, 20f, null,
                VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
            hint.name = "Formula Editor Hint";
            hint.color = IxdeZaUiTheme.TextSecondary;
            hint.alignment = TextAnchor.MiddleRight;
            hint.horizontalOverflow = HorizontalWrapMode.Overflow;
            hint.raycastTarget = false;
            hint.text = IsVietnameseHud
                ? "Chọn mảnh bên trái → bấm ô trên bàn · R xoay · Del xóa · Ctrl+Z hoàn tác"
                : "Pick a piece on the left → click a cell · R rotate · Del remove · Ctrl+Z undo";
            RectTransform hintRect = hint.rectTransform;
            hintRect.anchorMin = new Vector2(0.72f, 1f);
            hintRect.anchorMax = new Vector2(1f, 1f);
            hintRect.pivot = new Vector2(1f, 1f);
            hintRect.anchoredPosition = new Vector2(-24f, -24f);
            hintRect.sizeDelta = new Vector2(-24f, 20f);

            Image headerRule = CreateObject("Formula Editor Header Rule", surfaceRect, typeof(Image))
                .GetComponent<Image>();
            headerRule.color = IxdeZaUiTheme.SystemDivider;
            headerRule.raycastTarget = false;
            RectTransform headerRuleRect = headerRule.rectTransform;
            headerRuleRect.anchorMin = new Vector2(0f, 1f);
            headerRuleRect.anchorMax = new Vector2(1f, 1f);
            headerRuleRect.pivot = new Vector2(0.5f, 1f);
            // The divider sits 64 px below the surface top and is 2 px tall, ending at 66 px; the
            // view's 68 px top offset starts just below it.
            headerRuleRect.anchoredPosition = new Vector2(0f, -64f);
            headerRuleRect.sizeDelta = new Vector2(-28f, 2f);

            GameObject view = CreateObject("Formula Editor View", surfaceRect,
                typeof(AbilityFormulaEditorView));
            RectTransform viewRect = view.GetComponent<RectTransform>();
            viewRect.anchorMin = Vector2.zero;
            viewRect.anchorMax = Vector2.one;
            // The view fills the surface minus 10 px at each side. It leaves 78 px at the bottom
            // for the action row, which is 58 px tall and raised 10 px (10 + 58 = 68, plus a 10 px
            // gap), and 68 px at the top for the header and divider.
            viewRect.offsetMin = new Vector2(10f, 78f);
            viewRect.offsetMax = new Vector2(-10f, -68f);
            _formulaEditorView = view.GetComponent<AbilityFormulaEditorView>();
            // Every model the view reports goes to HandleFormulaEditorModelChanged, which is the
            // only place the working model changes between binds.
            _formulaEditorView.ModelChanged += HandleFormulaEditorModelChanged;

            GameObject library = CreateObject("Formula Draft Library", surfaceRect,
                typeof(HorizontalLayoutGroup));
            RectTransform libraryRect = library.GetComponent<RectTransform>();
            libraryRect.anchorMin = new Vector2(0.28f, 1f);
            libraryRect.anchorMax = new Vector2(0.72f, 1f);
            libraryRect.pivot = new Vector2(0.5f, 1f);
            libraryRect.anchoredPosition = new Vector2(0f, -10f);
            libraryRect.sizeDelta = new Vector2(0f, ControlsHintHeight);
            HorizontalLayoutGroup libraryLayout = library.GetComponent<HorizontalLayoutGroup>();
            ConfigureHorizontal(libraryLayout, 6, 2, 8f);
            libraryLayout.childAlignment = TextAnchor.MiddleCenter;
            // The previous and next arrows call MoveFormulaDraft with -1 and +1; that method wraps
            // around the draft library.
            _formulaDraftPreviousButton = CreateFormulaActionButton(
                "Formula Draft Previous", libraryRect, "‹",
                delegate { MoveFormulaDraft(-1); }, 64f);
            _formulaDraftLibraryText = AddText(libraryRect, 14, FontStyle.Bold, 44f, null,
                VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
            _formulaDraftLibraryText.name = "Formula Draft Library Current";
            _formulaDraftLibraryText.alignment = TextAnchor.MiddleCenter;
            LayoutElement libraryLabelLayout =
                _formulaDraftLibraryText.GetComponent<LayoutElement>();
            // With a preferred width of 320 and a flexible width of 1, the current-draft label
            // takes whatever row width the arrows and the New button leave.
            libraryLabelLayout.preferredWidth = 320f;
            _formulaDraftLibraryText.color = IxdeZaUiTheme.TextPrimary;
            libraryLabelLayout.flexibleWidth = 1f;
            _formulaDraftNextButton = CreateFormulaActionButton(
                "Formula Draft Next", libraryRect, "›",
                delegate { MoveFormulaDraft(1); }, 64f);
            // RefreshFormulaDraftLibrary enables the New button only when the current draft has a
            // valid id.
            _formulaDraftNewButton = CreateFormulaActionButton(
                "Formula Draft New", libraryRect, IsVietnameseHud ? "+ Bản nháp" : "+ Draft",
                CreateNewFormulaDraft, 160f);

            // Editor actions belong to the modal, not the gameplay ToolMenu. Keeping this layer
            // self-sufficient keeps editing discoverable even if the shared command bar is hidden
            // or retuned by a wider accessibility layout pass.
            GameObject actions = CreateObject("Formula Editor Actions", surfaceRect,
                typeof(HorizontalLayoutGroup));
            RectTransform actionsRect = actions.GetComponent<RectTransform>();
            actionsRect.anchorMin = new Vector2(0f, 0f);
            actionsRect.anchorMax = new Vector2(1f, 0f);
            actionsRect.pivot = new Vector2(0.5f, 0f);
            actionsRect.anchoredPosition = new Vector2(0f, 10f);
            actionsRect.sizeDelta = new Vector2(-20f, 58f);
            HorizontalLayoutGroup actionsLayout = actions.GetComponent<HorizontalLayoutGroup>();
            ConfigureHorizontal(actionsLayout, 8, 2, 10f);
            actionsLayout.childAlignment = TextAnchor.MiddleRight;
            _formulaSaveButton = CreateFormulaActionButton(
                "Formula Editor Save", actionsRect,
                "✓ " + _localization.Resolve(BuiltInLocalizationKeys.FormulaActionSave),
                SubmitFormulaSave, 180f, true);
            _formulaDeleteButton = CreateFormulaActionButton(
                "Formula Editor Delete", actionsRect,
                "− " + _localization.Resolve(BuiltInLocalizationKeys.FormulaActionDelete),
                SubmitFormulaDelete, 160f);
            // These two buttons start with empty labels. They cycle _formulaEquipSet and
            // _formulaEquipVisibleSlot, which SubmitFormulaEquip combines into the slot index.
            _formulaEquipSetButton = CreateFormulaActionButton(
                "Formula Editor Equip Set", actionsRect, string.Empty, CycleFormulaEquipSet, 120f);
            _formulaEquipKeyButton = CreateFormulaActionButton(
                "Formula Editor Equip Key", actionsRect, string.Empty, CycleFormulaEquipKey, 120f);
            _formulaEquipButton = CreateFormulaActionButton(
                "Formula Editor Equip", actionsRect,
                "⇧ " + _localization.Resolve(BuiltInLocalizationKeys.FormulaActionEquip),
                SubmitFormulaEquip);
            // The look panel and its button exist only when the session implements
            // IIxdeZaSkillVfxUiSession. Other methods reach _formulaVfxPanel through null checks
            // or ?., so they work without it.
            if (_session is IIxdeZaSkillVfxUiSession)
            {
                _formulaVfxPanel = AbilityVfxStylePanel.Create(surfaceRect, IsVietnameseHud);
                _formulaVfxButton = CreateFormulaActionButton(
                    "Formula Editor Skill Look", actionsRect,
                    IsVietnameseHud ? "✦ Hiệu ứng" : "✦ Look", ToggleFormulaVfxPanel, 160f);
            }
            _formulaCloseButton = CreateFormulaActionButton(
                "Formula Editor Close", actionsRect,
                "× " + _localization.Resolve(BuiltInLocalizationKeys.CommonClose), ClosePanel, 160f);
            // The row is right-aligned, so moving Save to the last sibling places it at the far
            // right, after Close.
            _formulaSaveButton.transform.SetAsLastSibling();
            // Button states are refreshed once here, after every button exists and before the
            // modal is hidden.
            RefreshFormulaActionButtons();
            _formulaModalRoot.SetActive(false);
        }

        /// <summary>
        /// Makes one action button. Slot provides a button of the given width and
        /// TargetPromptHeight wired to action, and a centred bold label is added. A primary button
        /// gets a gold background and dark brown text. The Button component of the slot is
        /// returned.
        /// </summary>
        private Button CreateFormulaActionButton(
            string name,
            Transform parent,
            string label,
            UnityEngine.Events.UnityAction action,
            float width = 220f,
            bool primary = false)
        {
            RectTransform slot = Slot(name, parent, width, TargetPromptHeight, action);
            if (primary)
            {
                Image image = slot.GetComponent<Image>();
                if (image != null) image.color = IxdeZaUiTheme.Gold;
            }
            Text text = AddText(slot, 14, FontStyle.Bold, ControlsHintHeight, null,
                VerticalWrapMode.Truncate, HorizontalWrapMode.Wrap);
            text.alignment = TextAnchor.MiddleCenter;
            text.text = label;
            if (primary) text.color = new Color32(58, 42, 5, 255);
            return slot.GetComponent<Button>();
        }

        /// <summary>
        /// Does nothing if the modal is already open or there is no formula session. It records the
        /// input-capture flag and the active panel so a failure can put both back.
        /// </summary>
        private void OpenFormulaEditorModal()
        {
            if (_formulaModalOpen || _formulaSession == null) return;
            bool previousInputCapture = InputCaptured;
            IxdeZaGameplayPanel previousPanel = _activePanel;
            try
            {
                // The session must accept the OpenFormulaEditor action. Any other status returns
                // before any HUD state has changed, so there is nothing to undo.
                IxdeZaPlayerUiSubmissionStatus result =
                    SubmitPlayerAction(IxdeZaPlayerUiAction.OpenFormulaEditor());
                if (result != IxdeZaPlayerUiSubmissionStatus.Accepted)
                    return;
                IxdeZa.UI.FormulaEditor.AbilityFormulaEditorModel model =
                    _formulaSession.CaptureFormulaEditor();
                // The modal replaces pointer mode, any open panel and its backdrop, and a pending
                // reset confirmation, so all of these are cleared before it shows.
                _pointerModeActive = false;
                _activePanel = IxdeZaGameplayPanel.None;
                _resetConfirmationArmed = false;
                _panelBackdrop.SetActive(false);

                _formulaModalOpen = true;
                // The equip target starts on the current ability page, clamped to set 0 or 1 (page
                // 3 gives set 1), with the first key selected.
                _formulaEquipSet = Mathf.Clamp(_activeAbilityPage, 0, 1);
                _formulaEquipVisibleSlot = 0;
                _formulaDiscardConfirmationArmed = false;
                _formulaDeleteConfirmationArmed = false;
                _formulaModalRoot.SetActive(true);
                // The modal root is made the last sibling so it draws above the rest of the HUD.
                // Canvases are updated so layout is done before the view binds.
                _formulaModalRoot.transform.SetAsLastSibling();
                Canvas.ForceUpdateCanvases();
                // If binding throws, for example on a null model, the catch block below undoes the
                // open.
                BindFormulaEditor(model);
                ApplyInputCaptureTransition(previousInputCapture);
            }
            catch (Exception exception)
            {
                // Recovery is best effort: the session is told to close, and an error from that
                // close is swallowed so the UI can still be restored. The modal is hidden and the
                // previous panel and its backdrop come back.
                try
                {
                    _formulaSession.Execute(IxdeZaPlayerUiAction.CloseFormulaEditor());
                }
                catch (Exception)
                {
                }
                _formulaModalOpen = false;
                _formulaModalRoot.SetActive(false);
                _activePanel = previousPanel;
                _panelBackdrop.SetActive(previousPanel != IxdeZaGameplayPanel.None);
                ApplyInputCaptureTransition(previousInputCapture);
                Debug.LogWarning("IxdeZa formula editor open failed: "
                    + exception.Message,
                    this);
            }
        }

        /// <summary>
        /// Closes without asking. A failed session close is only logged, and the UI state is reset
        /// anyway: the models, the pending flag, the baseline and both confirmations are cleared
        /// and the modal is hidden.
        /// </summary>
        private void CloseFormulaEditorModalInternal()
        {
            if (!_formulaModalOpen) return;
            try
            {
                _formulaSession?.Execute(IxdeZaPlayerUiAction.CloseFormulaEditor());
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa formula editor close failed: " + exception.Message, this);
            }
            _formulaVfxPanel?.Close();
            _formulaModalOpen = false;
            _formulaCommandPending = false;
            _formulaEditorModel = null;
            _formulaCanonicalModel = null;
            _formulaPendingBaseline = null;
            _formulaDiscardConfirmationArmed = false;
            _formulaDeleteConfirmationArmed = false;
            _formulaModalRoot.SetActive(false);
            RefreshFormulaActionButtons();
        }

        /// <summary>
        /// Returns true when the modal ends up closed, including when it was never open. It returns
        /// false while a command is pending. When the editor is dirty, the first call only arms the
        /// discard confirmation, so an edit needs two calls to close.
        /// </summary>
        private bool TryCloseFormulaEditorModal()
        {
            if (!_formulaModalOpen)
            {
                return true;
            }
            if (_formulaCommandPending)
            {
                return false;
            }
            if (IsFormulaEditorDirty() && !_formulaDiscardConfirmationArmed)
            {
                _formulaDiscardConfirmationArmed = true;
                RefreshFormulaActionButtons();
                return false;
            }
            CloseFormulaEditorModalInternal();
            return true;
        }

        /// <summary>
        /// Escape undoes one layer per press, in this order: a pending inventory transfer, a bench
        /// bag selection, the formula modal, an open panel, pointer mode. Only when none of these
        /// applies does it toggle the pause panel.
        /// </summary>
        private void HandleEscape()
        {
            if (_inventoryPanel != null && _inventoryPanel.HasPendingTransfer)
            {
                _inventoryPanel.CancelTransfer();
                return;
            }
            if (IsBenchTableShown && _benchTable.SelectedBagSlot >= 0)
            {
                _benchTable.ClearSelection();
                return;
            }
            if (_formulaModalOpen)
            {
                ClosePanel();
                return;
            }
            if (_activePanel != IxdeZaGameplayPanel.None)
            {
                ClosePanel();
                return;
            }
            if (_pointerModeActive)
            {
                SetPointerMode(false);
                return;
            }
            TogglePanel(IxdeZaGameplayPanel.Pause);
        }

        /// <summary>
        /// Throws on a null model. The palette is projected before any field changes, so a failed
        /// projection leaves the previous binding in place.
        /// </summary>
        private void BindFormulaEditor(IxdeZa.UI.FormulaEditor.AbilityFormulaEditorModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            IxdeZa.UI.FormulaEditor.AbilityFormulaPiecePalette palette =
                ProjectFormulaPalette(model);
            // After a bind, the working and canonical models are the same instance and the view is
            // marked clean.
            _formulaEditorModel = model;
            _formulaCanonicalModel = model;
            _formulaEditorView.Bind(
                model,
                palette,
                _localization.Resolve,
                _playerUiSettings.Locale.Equals(LocaleId.Parse("vi-VN")),
                ResolveCharacterContentName,
                handle => ResolveCharacterContentName(
                    _playerUiActivePack.Content.GetDeclaration(handle).Key));
            _formulaEditorView.SetDirtyState(false);
            _formulaDiscardConfirmationArmed = false;
            _formulaDeleteConfirmationArmed = false;
            RefreshFormulaActionButtons();
            RefreshFormulaDraftLibrary();
            _formulaVfxPanel?.Refresh(model.Draft);
        }

        /// <summary>
        /// Projects the pack palette twice. The first projection, with an empty key list, only
        /// lists the entries. The prerequisites of every entry the model's catalog marks as learned
        /// are then collected in first-seen order, with the HashSet removing repeats, and passed to
        /// the second projection.
        /// </summary>
        private IxdeZa.UI.FormulaEditor.AbilityFormulaPiecePalette ProjectFormulaPalette(
            IxdeZa.UI.FormulaEditor.AbilityFormulaEditorModel model)
        {
            IxdeZa.UI.FormulaEditor.AbilityFormulaPiecePalette all =
                IxdeZa.UI.FormulaEditor.AbilityFormulaPiecePalette.Project(
                    _playerUiActivePack,
                    Array.Empty<ContentKey>());
            HashSet<ContentKey> prerequisites = new HashSet<ContentKey>();
            List<ContentKey> learned = new List<ContentKey>();
            for (int i = 0; i < all.Entries.Count; i++)
            {
                IxdeZa.UI.FormulaEditor.AbilityFormulaPieceProjection entry = all.Entries[i];
                // Entries missing from the catalog are skipped, and so are entries not marked
                // learned.
                if (!model.TryGetCatalogEntry(entry.Piece, out IxdeZa.UI.FormulaEditor.AbilityFormulaPieceCatalogEntry state)
                    || !state.IsLearned)
                {
                    continue;
                }
                for (int p = 0; p < entry.Prerequisites.Count; p++)
                {
                    ContentKey prerequisite = entry.Prerequisites[p];
                    // Example: learned A needs [X, Y] and learned B needs [Y, Z], which gives [X,
                    // Y, Z].
                    if (prerequisites.Add(prerequisite))
                    {
                        learned.Add(prerequisite);
                    }
                }
            }
            return IxdeZa.UI.FormulaEditor.AbilityFormulaPiecePalette.Project(
                _playerUiActivePack, learned);
        }

        /// <summary>
        /// Ignores events after the modal has closed and ignores null models. Only the working
        /// model is replaced; the canonical model stays as it was bound.
        /// </summary>
        private void HandleFormulaEditorModelChanged(
            IxdeZa.UI.FormulaEditor.AbilityFormulaEditorModel model)
        {
            if (!_formulaModalOpen || model == null) return;
            _formulaEditorModel = model;
            // Any edit disarms both confirmations, so a second press after further changes cannot
            // discard or delete straight away.
            _formulaDiscardConfirmationArmed = false;
            _formulaDeleteConfirmationArmed = false;
            _formulaEditorView?.SetDirtyState(IsFormulaEditorDirty());
            RefreshFormulaActionButtons();
            RefreshFormulaDraftLibrary();
            _formulaVfxPanel?.Refresh(model.Draft);
        }

        /// <summary>
        /// Only works while the modal is open and the look panel exists. Opening needs the session
        /// cast again and passes the current draft, which may be null.
        /// </summary>
        private void ToggleFormulaVfxPanel()
        {
            if (_formulaVfxPanel == null || !_formulaModalOpen) return;
            if (_formulaVfxPanel.IsOpen)
            {
                _formulaVfxPanel.Close();
                return;
            }
            if (_session is IIxdeZaSkillVfxUiSession vfxSession)
            {
                _formulaVfxPanel.Open(vfxSession, _formulaEditorModel?.Draft);
            }
        }

        /// <summary>
        /// Ignored while closed, while a command is pending, with an empty library or with
        /// direction 0. Only the sign of direction matters.
        /// </summary>
        private void MoveFormulaDraft(int direction)
        {
            if (!_formulaModalOpen || _formulaCommandPending || _formulaSession == null
                || _formulaDraftLibrary.Count == 0 || direction == 0)
            {
                return;
            }
            // If the editor is dirty, the first press only arms the discard prompt and is used up.
            if (!TryConfirmFormulaDraftDiscard())
            {
                return;
            }
            int current = -1;
            AbilityFormulaId currentId = _formulaEditorModel?.Draft?.Id ?? default;
            for (int i = 0; i < _formulaDraftLibrary.Count; i++)
            {
                if (_formulaDraftLibrary[i].FormulaId == currentId)
                {
                    current = i;
                    break;
                }
            }
            // A draft that is not in the library starts from the first entry going forward or the
            // last going back. Otherwise the index wraps: with 4 drafts, current index 0 and
            // direction -1, (0 - 1 + 4) % 4 = 3.
            int next = current < 0
                ? (direction > 0 ? 0 : _formulaDraftLibrary.Count - 1)
                : (current + (direction > 0 ? 1 : -1) + _formulaDraftLibrary.Count)
                    % _formulaDraftLibrary.Count;
            try
            {
                BindFormulaEditor(_formulaSession.SelectFormulaDraft(
                    _formulaDraftLibrary[next].FormulaId));
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is InvalidOperationException)
            {
                Debug.LogWarning("IxdeZa formula draft selection failed: " + exception.Message,
                    this);
            }
        }

        /// <summary>
        /// Same guards and discard confirmation as MoveFormulaDraft. On success, the new draft from
        /// the session is bound in place of the current one.
        /// </summary>
        private void CreateNewFormulaDraft()
        {
            if (!_formulaModalOpen || _formulaCommandPending || _formulaSession == null)
            {
                return;
            }
            if (!TryConfirmFormulaDraftDiscard())
            {
                return;
            }
            try
            {
                BindFormulaEditor(_formulaSession.CreateFormulaDraft());
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is InvalidOperationException)
            {
                Debug.LogWarning("IxdeZa formula draft creation failed: " + exception.Message,
                    this);
            }
        }

        /// <summary>
        /// Returns true when the caller may replace the draft: the editor is clean, or the discard
        /// was already confirmed. Otherwise it arms the confirmation and refreshes both strips so
        /// the prompt appears, then returns false. It does not disarm; BindFormulaEditor does that
        /// after a successful bind.
        /// </summary>
        private bool TryConfirmFormulaDraftDiscard()
        {
            if (!IsFormulaEditorDirty())
            {
                return true;
            }
            if (_formulaDiscardConfirmationArmed)
            {
                return true;
            }
            _formulaDiscardConfirmationArmed = true;
            RefreshFormulaActionButtons();
            RefreshFormulaDraftLibrary();
            return false;
        }

        private void RefreshFormulaDraftLibrary()
        {
            if (_formulaDraftLibraryText == null)
            {
                return;
            }
            // When the modal is closed or has no session, the cached library is emptied, the label
            // is blanked and all three library buttons are disabled.
            if (!_formulaModalOpen || _formulaSession == null)
            {
                _formulaDraftLibrary = Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
                _formulaDraftLibraryText.text = string.Empty;
                if (_formulaDraftPreviousButton != null)
                {
                    _formulaDraftPreviousButton.interactable = false;
                }
                if (_formulaDraftNextButton != null)
                {
                    _formulaDraftNextButton.interactable = false;
                }
                if (_formulaDraftNewButton != null)
                {
                    _formulaDraftNewButton.interactable = false;
                }
                return;
            }
            try
            {
                // A null library from the session counts as empty.
                _formulaDraftLibrary = _formulaSession.CaptureFormulaDraftLibrary()
                    ?? Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            }
            catch (Exception)
            {
                // The Editor owns the current Draft state. A transient session-library refresh
                // issue leaves it usable and removes inapplicable draft navigation.
                _formulaDraftLibrary = Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            }

            bool dirty = IsFormulaEditorDirty();
            bool ready = !_formulaCommandPending;
            // Without a model or draft the id is default. A current id that is not valid shows the
            // new, unsaved label.
            AbilityFormulaId current = _formulaEditorModel?.Draft?.Id ?? default;
            int currentIndex = -1;
            for (int i = 0; i < _formulaDraftLibrary.Count; i++)
            {
                if (_formulaDraftLibrary[i].FormulaId == current)
                {
                    currentIndex = i;
                    break;
                }
            }
            if (!current.IsValid)
            {
                _formulaDraftLibraryText.text = IsVietnameseHud
                    ? "Bản nháp mới • Chưa lưu"
                    : "New draft • Unsaved";
            }
            else if (currentIndex >= 0)
            {
                IxdeZaFormulaDraftUiSnapshot entry = _formulaDraftLibrary[currentIndex];
                // Drafts without a display name are labelled "#" plus the id. With a name, the
                // label reads like "2/5 · name · r3": the 1-based position, the library count, the
                // resolved name and the revision.
                string label = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? "#" + entry.FormulaId.Value.ToString(CultureInfo.InvariantCulture)
                    : ResolveFormulaName(entry.DisplayName);
                _formulaDraftLibraryText.text =
                    (currentIndex + 1).ToString(CultureInfo.InvariantCulture)
                    + "/" + _formulaDraftLibrary.Count.ToString(CultureInfo.InvariantCulture)
                    + " · " + label + " · r"
                    + entry.Revision.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // A draft with a valid id that is not in the library shows its own display name,
                // or an empty string.
                _formulaDraftLibraryText.text =
                    _formulaEditorModel?.Draft?.DisplayName ?? string.Empty;
            }
            // The discard prompt is added only while the editor is dirty and the confirmation is
            // armed.
            if (dirty && _formulaDiscardConfirmationArmed)
            {
                _formulaDraftLibraryText.text += IsVietnameseHud
                    ? " • Nhấn lại để bỏ thay đổi"
                    : " • Press again to discard changes";
            }
            // Traversal needs no pending command and somewhere to go. When the current draft is in
            // the library, another entry must exist, so a single draft that is already current
            // disables the arrows. When it is not in the library, any entry will do.
            bool canTraverse = ready
                && ((currentIndex >= 0 && _formulaDraftLibrary.Count > 1)
                    || (currentIndex < 0 && _formulaDraftLibrary.Count > 0));
            if (_formulaDraftPreviousButton != null)
            {
                _formulaDraftPreviousButton.interactable = canTraverse;
            }
            if (_formulaDraftNextButton != null)
            {
                _formulaDraftNextButton.interactable = canTraverse;
            }
            if (_formulaDraftNewButton != null)
            {
                // A new draft can be started only from a draft with a valid id, so an unsaved new
                // draft cannot start another.
                _formulaDraftNewButton.interactable = ready && current.IsValid;
            }
        }

        /// <summary>
        /// Saving disarms the delete confirmation. The lambda reads _formulaEditorModel only when
        /// SubmitFormulaCommand invokes it.
        /// </summary>
        private void SubmitFormulaSave()
        {
            _formulaDeleteConfirmationArmed = false;
            SubmitFormulaCommand(() =>
                IxdeZa.UI.FormulaEditor.AbilityFormulaEditorCommands.Save(_formulaEditorModel));
        }

        /// <summary>
        /// The first press only arms the confirmation and refreshes the buttons. The second press
        /// disarms it and submits the delete.
        /// </summary>
        private void SubmitFormulaDelete()
        {
            if (!_formulaDeleteConfirmationArmed)
            {
                _formulaDeleteConfirmationArmed = true;
                RefreshFormulaActionButtons();
                return;
            }
            _formulaDeleteConfirmationArmed = false;
            SubmitFormulaCommand(() =>
                IxdeZa.UI.FormulaEditor.AbilityFormulaEditorCommands.Delete(_formulaEditorModel));
        }

        /// <summary>
        /// Equipping needs a preparation context. With None, rejected feedback is shown and nothing
        /// is submitted.
        /// </summary>
        private void SubmitFormulaEquip()
        {
            _formulaDeleteConfirmationArmed = false;
            FormulaPreparationContext preparationContext = CaptureFormulaPreparationContext();
            if (preparationContext == FormulaPreparationContext.None)
            {
                SetFormulaSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus.Rejected);
                RefreshFormulaActionButtons();
                return;
            }
            SubmitFormulaCommand(() => IxdeZa.UI.FormulaEditor.AbilityFormulaEditorCommands.Equip(
                _formulaEditorModel,
                (byte)(_formulaEquipSet * 3 + _formulaEquipVisibleSlot),
                preparationContext));
        }

        /// <summary>
        /// Alternates between set 0 and set 1. Ignored while closed or while a command is pending.
        /// </summary>
        private void CycleFormulaEquipSet()
        {
            if (!_formulaModalOpen || _formulaCommandPending) return;
            _formulaEquipSet = (_formulaEquipSet + 1) % 2;
            RefreshFormulaActionButtons();
        }

        /// <summary>
        /// Cycles the key through 0, 1 and 2, then back to 0. Same guards as the set toggle.
        /// </summary>
        private void CycleFormulaEquipKey()
        {
            if (!_formulaModalOpen || _formulaCommandPending) return;
            _formulaEquipVisibleSlot = (_formulaEquipVisibleSlot + 1) % 3;
            RefreshFormulaActionButtons();
        }

    }
}
