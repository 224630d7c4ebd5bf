/*
 * Reads the developer preview flags from the command line, then sets up and builds the
 * player-facing HUD surfaces. InitializePlayerSurfaces stores the active pack, settings and
 * catalog. It also decides which optional session interfaces are used, and
 * BuildPlayerSurfaceHierarchy reads those fields to choose which optional panels to create, so it
 * depends on that earlier setup. The hierarchy places the modal panel surface and the inventory,
 * crafting, container and catalog screens under one shared backdrop, while the character, market,
 * commission and map panels sit directly under the root. GetAvailableCanvasSize gives a usable
 * screen size with several fallbacks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using Object = UnityEngine.Object;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud
    {
        /// <summary>
        /// Scans every argument, so flag order does not matter and a later panel or capture
        /// argument overwrites an earlier one. It returns true only when the preview flag is
        /// present and there is either a parsable panel other than None or a non-blank capture
        /// path. For example, the preview flag plus a capture argument and no panel gives true,
        /// with panel None. On false, all three outputs are reset, so callers never see partial
        /// values.
        /// </summary>
        public static bool TryResolveDeveloperPreview(
            string[] arguments,
            out IxdeZaGameplayPanel panel,
            out string capturePath,
            out bool exitAfterCapture)
        {
            // Out parameters must be assigned before any return, including the early return for a
            // null array, so defaults are set first.
            panel = IxdeZaGameplayPanel.None;
            capturePath = string.Empty;
            exitAfterCapture = false;
            if (arguments == null)
                return false;

            var sawPreviewModeFlag = false;
            var rawPanelValue = string.Empty;
            for (var index = 0; index < arguments.Length; index++)
            {
                // A null entry is treated as empty so the comparisons below never run on null.
                var argument = arguments[index] ?? string.Empty;
                // Exact flags are matched case-insensitively and then skipped, so they are never
                // also tested against the prefixes below.
                if (string.Equals(argument, PreviewModeArgument, StringComparison.OrdinalIgnoreCase))
                {
                    sawPreviewModeFlag = true;
                    continue;
                }

                if (string.Equals(argument, CaptureAndExitArgument, StringComparison.OrdinalIgnoreCase))
                {
                    exitAfterCapture = true;
                    continue;
                }

                // The panel prefix is checked before the capture prefix. The panel value is kept
                // untrimmed, while the capture path has surrounding whitespace removed.
                if (argument.StartsWith(PreviewPanelArgumentPrefix, StringComparison.OrdinalIgnoreCase))
                    rawPanelValue = argument.Substring(PreviewPanelArgumentPrefix.Length);
                else if (argument.StartsWith(CaptureArgumentPrefix, StringComparison.OrdinalIgnoreCase))
                    capturePath = argument.Substring(CaptureArgumentPrefix.Length).Trim();
            }

            // Enum.TryParse ignores case here and also accepts numeric text. None is rejected so
            // that naming it does not count as choosing a panel.
            var hasValidPanel =
                Enum.TryParse(rawPanelValue, true, out panel)
                && panel != IxdeZaGameplayPanel.None;
            // The capture-and-exit flag alone never makes a preview valid. It only rides along
            // when the preview flag and a panel or path are present.
            if (!sawPreviewModeFlag || (!hasValidPanel && string.IsNullOrWhiteSpace(capturePath)))
            {
                panel = IxdeZaGameplayPanel.None;
                capturePath = string.Empty;
                exitAfterCapture = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the pack, settings, repository, icon resolver and catalog for later HUD code, and
        /// applies the input bindings from settings. Each optional session field is the current
        /// session cast to that interface. The cast is made only when the pack has content for the
        /// feature; otherwise the field is null, and BuildPlayerSurfaceHierarchy then skips that
        /// panel.
        /// </summary>
        private void InitializePlayerSurfaces(
            ActiveWorldPackSet activePack,
            IxdeZaClientSettings settings,
            IxdeZaClientSettingsRepository settingsRepository,
            Func<ContentKey, Texture2D> itemIconResolver,
            IxdeZaItemCatalogProjection itemCatalog)
        {
            _playerUiActivePack = activePack;
            _substitutionCatalog = activePack == null
                ? null
                : BuiltInCraftingSubstitutions.CreateCatalog(activePack.Content);
            _playerUiSettings = settings;
            _playerUiSettingsRepository = settingsRepository;
            ConfigureInputBindings(settings.InputBindings);
            _itemIconResolver = itemIconResolver;
            _itemCatalogProjection = itemCatalog;
            // The creative inventory session has no pack gate; the 'as' cast leaves it null when
            // the session lacks that interface.
            _creativeInventorySession = _session as IIxdeZaCreativeInventoryUiSession;
            // Example: a pack whose MarketCount is 0 leaves _marketSession null even if the
            // session implements the market interface, so no Market Panel is built.
            _formulaSession = activePack.FormulaPieceCount > 0 ? _session as IIxdeZaFormulaEditorUiSession : null;
            _characterSession = activePack.AttributeCount > 0 ? _session as IIxdeZaCharacterProgressionUiSession : null;
            _marketSession = activePack.MarketCount > 0 ? _session as IIxdeZaMarketUiSession : null;
            // Commissions are gated on HasGuildQuest rather than a pack count.
            _commissionSession = HasGuildQuest ? _session as IIxdeZaCommissionBoardUiSession : null;
            _regionalMapSession = activePack.SettlementCount > 0 ? _session as IIxdeZaRegionalMapUiSession : null;
            EnsureGameplayEventSystem();
        }
        /// <summary>
        /// Creates one row and one button per _targetActionButtons entry. The button at index 0
        /// invokes the primary target action and every later button invokes the secondary action.
        /// _targetActionTexts is filled at the same index, so it must be at least as long as the
        /// button array.
        /// </summary>
        private void BuildContextActions(RectTransform target)
        {
            var row = CreateObject("Context Actions", target, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            ConfigureHorizontal(row.GetComponent<HorizontalLayoutGroup>(), 0, 0, KeyHintChipGap);
            row.GetComponent<LayoutElement>().preferredHeight = ControlsHintHeight;
            for (var index = 0; index < _targetActionButtons.Length; index++)
            {
                var captured = index;
                var slot = Slot(
                    "Target Action " + (index + 1).ToString(),
                    row.transform,
                    230f,
                    PauseEntryHeight,
                    index == 0 ? new UnityAction(InvokeTargetPrimary) : new UnityAction(InvokeTargetSecondary));
                _targetActionButtons[captured] = slot.GetComponent<Button>();
                _targetActionTexts[captured] = AddText(slot, 18, FontStyle.Bold, 42f);
                _targetActionTexts[captured].alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Public entry point for outside layout changes; it simply re-runs the full panel refresh.
        /// </summary>
        public void UpdateGameplayPanelsLayout()
        {
            RefreshPanel();
        }

        /// <summary>
        /// Returns a size no smaller than 320 by 240 where possible. The canvas rect and the safe
        /// area rect are each used only if both of their axes meet that minimum; when both qualify,
        /// their per-axis minimum is taken. Example: a canvas of 1920x1080 with a 1800x1000 safe
        /// area gives 1800x1000. A canvas of 200x100 with the same safe area also gives 1800x1000.
        /// Later fallbacks are the scaler reference resolution, then the parent canvas rect, then
        /// 1920 by AbilityBesideHotbarWidth.
        /// </summary>
        private Vector2 GetAvailableCanvasSize()
        {
            if (UiRoot != null)
            {
                var width = 0f;
                var height = 0f;
                if (UiRoot.Canvas != null)
                {
                    var canvasRect = UiRoot.Canvas.GetComponent<RectTransform>().rect;
                    if (canvasRect.width >= 320f && canvasRect.height >= 240f)
                    {
                        width = canvasRect.width;
                        height = canvasRect.height;
                    }
                }

                if (UiRoot.SafeArea != null)
                {
                    var safeAreaRect = UiRoot.SafeArea.rect;
                    if (safeAreaRect.width >= 320f && safeAreaRect.height >= 240f)
                    {
                        // Taking the minimum keeps the result inside both rectangles; a width of
                        // zero means the canvas was rejected, so the safe area is used alone.
                        width = width > 0f ? Mathf.Min(width, safeAreaRect.width) : safeAreaRect.width;
                        height = height > 0f ? Mathf.Min(height, safeAreaRect.height) : safeAreaRect.height;
                    }
                }

                if (width >= 320f && height >= 240f)
                    return new Vector2(width, height);

                // Reached when neither rect qualified, which can happen before the first layout
                // pass has given the rects a size.
                if (UiRoot.Canvas != null
                    && UiRoot.CanvasScaler != null
                    && UiRoot.CanvasScaler.referenceResolution.x >= 320f
                    && UiRoot.CanvasScaler.referenceResolution.y >= 240f)
                {
                    return UiRoot.CanvasScaler.referenceResolution;
                }
            }
            // Used when UiRoot is absent or gave no usable size.
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
                return new Vector2(1920f, AbilityBesideHotbarWidth);
            var rect = canvas.transform as RectTransform;
            if (rect != null && rect.rect.width >= 320f && rect.rect.height >= 240f)
                return new Vector2(rect.rect.width, rect.rect.height);
            return new Vector2(1920f, AbilityBesideHotbarWidth);
        }

        /// <summary>
        /// Builds every HUD surface once and leaves all of them inactive, except the onboarding
        /// text. Children of the backdrop (panel surface, inventory, crafting, container, catalog)
        /// are hidden along with it. The panels parented to root are shown and hidden on their own.
        /// </summary>
        private void BuildPlayerSurfaceHierarchy(RectTransform root)
        {
            // The plate is anchored top-left at (12, -104) and sized 376x60. It does not take
            // raycasts, so it never blocks clicks on the world.
            _onboardingPlate = CreateObject("Onboarding Plate", root, typeof(Image));
            var onboardingPlate = _onboardingPlate.GetComponent<Image>();
            onboardingPlate.color = IxdeZaUiTheme.ModalBackdrop;
            onboardingPlate.raycastTarget = false;
            var onboardingPlateRect = onboardingPlate.rectTransform;
            onboardingPlateRect.anchorMin = onboardingPlateRect.anchorMax = new Vector2(0f, 1f);
            onboardingPlateRect.pivot = new Vector2(0f, 1f);
            onboardingPlateRect.anchoredPosition = new Vector2(12f, -104f);
            onboardingPlateRect.sizeDelta = new Vector2(376f, 60f);
            _onboardingPlate.SetActive(false);
            _onboardingText = AddText(root, 15, FontStyle.Bold, 42f, IxdeZaUiTheme.TextPrimary);
            var onboardingRect = _onboardingText.rectTransform;
            onboardingRect.anchorMin = onboardingRect.anchorMax = new Vector2(0f, 1f);
            onboardingRect.pivot = new Vector2(0f, 1f);
            // The text sits 10 units right of and 6 units below the plate's corner, so it reads as
            // inset within the plate.
            onboardingRect.anchoredPosition = new Vector2(22f, -110f);
            onboardingRect.sizeDelta = new Vector2(356f, 96f);
            _onboardingText.fontSize = 16;
            _onboardingText.alignment = TextAnchor.UpperLeft;
            AddShadow(_onboardingText.gameObject, new Color32(0, 0, 0, 240), new Vector2(1f, -1f));
            // The backdrop stretches over the whole root with zero offsets, which makes it a
            // full-screen cover for every surface parented to it.
            _panelBackdrop = CreateObject("Gameplay Panel Backdrop", root, typeof(Image));
            var backdrop = _panelBackdrop.GetComponent<RectTransform>();
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = Vector2.zero;
            backdrop.offsetMax = Vector2.zero;
            _panelBackdrop.GetComponent<Image>().color = IxdeZaUiTheme.Background;
            var panel = CreateObject(
                "Gameplay Panel Surface",
                backdrop,
                typeof(Image),
                typeof(VerticalLayoutGroup));
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // Starts at the width for no panel and a height of 240. The transform is kept in
            // _panelSurface for later layout passes.
            panelRect.sizeDelta = new Vector2(PanelWidth(IxdeZaGameplayPanel.None), 240f);
            _panelSurface = panelRect;
            var panelImage = panel.GetComponent<Image>();
            panelImage.color = IxdeZaUiTheme.Surface;
            panelImage.raycastTarget = false;
            var panelLayout = panel.GetComponent<VerticalLayoutGroup>();
            // With forced width expansion off, children keep their own widths, and only the title
            // stretches because of its flexible width.
            ConfigureVertical(panelLayout, 16, 16, 8f);
            panelLayout.childForceExpandWidth = false;
            panelLayout.childAlignment = TextAnchor.UpperCenter;
            _panelSurfaceLayout = panelLayout;
            IxdeZaUiSystemWindow.Apply(panelRect, null, 50f, true);
            _panelTitle = AddText(panelRect, 28, FontStyle.Normal, 40f, IxdeZaUiTheme.Gold);
            _panelTitle.font = IxdeZaUiTheme.LoadHeadingFont();
            _panelTitle.verticalOverflow = VerticalWrapMode.Overflow;
            _panelTitle.alignment = TextAnchor.MiddleLeft;
            _panelTitle.GetComponent<LayoutElement>().flexibleWidth = 1f;
            // The recipe search field is hidden by default. Its text and placeholder share the
            // same 12-by-4 insets so they overlap exactly, and input is capped at 80 characters.
            var searchRoot = CreateObject(
                "CraftingSearch",
                panelRect,
                typeof(Image),
                typeof(InputField),
                typeof(LayoutElement));
            searchRoot.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            searchRoot.GetComponent<LayoutElement>().preferredHeight = 44f;
            _recipeSearch = searchRoot.GetComponent<InputField>();
            var text = AddText(searchRoot.transform, 20, FontStyle.Normal, 40f);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(12f, 4f);
            text.rectTransform.offsetMax = new Vector2(-12f, -4f);
            _recipeSearch.textComponent = text;
            _recipeSearchHint = AddText(searchRoot.transform, 20, FontStyle.Italic, 40f, IxdeZaUiTheme.TextSecondary);
            _recipeSearchHint.rectTransform.anchorMin = Vector2.zero;
            _recipeSearchHint.rectTransform.anchorMax = Vector2.one;
            _recipeSearchHint.rectTransform.offsetMin = new Vector2(12f, 4f);
            _recipeSearchHint.rectTransform.offsetMax = new Vector2(-12f, -4f);
            _recipeSearch.placeholder = _recipeSearchHint;
            _recipeSearch.characterLimit = 80;
            // Any edit resets paging to the first page so filtered results are not shown from a
            // stale page. Refresh happens only while crafting is the open panel.
            _recipeSearch.onValueChanged.AddListener(_ =>
            {
                _recipePage = 0;
                if (_activePanel == IxdeZaGameplayPanel.Crafting)
                    RefreshPanel();
            });
            searchRoot.SetActive(false);
            // An existing tracker is reused so rebuilding does not add a second component.
            // Assigning the callback replaces any earlier handler instead of stacking handlers.
            var responsiveTracker = root.gameObject.GetComponent<PanelResponsiveTracker>();
            if (responsiveTracker == null) responsiveTracker = root.gameObject.AddComponent<PanelResponsiveTracker>();
            responsiveTracker.OnDimensionsChanged = () =>
            {
                if (_activePanel != IxdeZaGameplayPanel.None)
                    RefreshPanel();
            };
            // The scroll host is its own viewport. RectMask2D clips the body to it, and only
            // vertical, clamped scrolling is allowed.
            var scrollHost = CreateObject(
                "Panel Body Scroll",
                panelRect,
                typeof(Image),
                typeof(ScrollRect),
                typeof(LayoutElement),
                typeof(RectMask2D));
            scrollHost.GetComponent<Image>().color = Color.clear;
            _panelBodyScrollHost = scrollHost;
            _panelBodyScroll = scrollHost.GetComponent<ScrollRect>();
            _panelBodyScroll.horizontal = false;
            _panelBodyScroll.vertical = true;
            _panelBodyScroll.movementType = ScrollRect.MovementType.Clamped;
            var scrollLayout = scrollHost.GetComponent<LayoutElement>();
            scrollLayout.preferredHeight = 120f;
            scrollLayout.flexibleWidth = 1f;
            var bodyContent = CreateObject(
                "Content",
                scrollHost.transform,
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            // Content is anchored to the top edge and stretched across the width, with a top-left
            // pivot, so it grows downward. The size fitter sets its height to the preferred
            // height, which gives the scroll range.
            var bodyContentRect = bodyContent.GetComponent<RectTransform>();
            bodyContentRect.anchorMin = new Vector2(0f, 1f);
            bodyContentRect.anchorMax = Vector2.one;
            bodyContentRect.pivot = new Vector2(0f, 1f);
            bodyContentRect.anchoredPosition = Vector2.zero;
            bodyContentRect.sizeDelta = Vector2.zero;
            var bodyLayout = bodyContent.GetComponent<VerticalLayoutGroup>();
            bodyLayout.childControlWidth = true;
            bodyLayout.childControlHeight = true;
            bodyLayout.childForceExpandWidth = true;
            bodyLayout.childForceExpandHeight = false;
            bodyContent.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _panelBodyScroll.viewport = scrollHost.GetComponent<RectTransform>();
            _panelBodyScroll.content = bodyContentRect;
            // Rich text is off, so any markup in body strings shows literally.
            _panelBody = AddText(bodyContentRect, 18, FontStyle.Normal, -1f, IxdeZaUiTheme.TextSecondary);
            _panelBody.supportRichText = false;
            _panelBody.verticalOverflow = VerticalWrapMode.Overflow;
            var bodyText = _panelBody.GetComponent<LayoutElement>();
            if (bodyText != null)
            {
                // A value of -1 leaves these layout sizes unset, so the text's own preferred
                // height decides the content height.
                bodyText.preferredHeight = -1f;
                bodyText.minHeight = -1f;
            }
            BuildCraftingDetailsSurface(panelRect);
            for (var index = 0; index < _panelButtons.Length; index++)
            {
                // The loop variable is copied because a lambda capturing 'index' directly would
                // see its final value; every button would then run the command for the last index.
                var captured = index;
                var row = Slot(
                    "Panel Action " + (index + 1).ToString(),
                    panelRect,
                    120f,
                    SkillBookRowHeight,
                    () => ExecutePanelCommand(captured));
                _panelButtons[captured] = row.GetComponent<Button>();
                _panelButtonTexts[captured] = AddText(row, 14, FontStyle.Bold, SkillBookRowHeight);
                _panelButtonTexts[captured].alignment = TextAnchor.MiddleCenter;
            }
            // Hiding the backdrop here also hides the panel surface and every screen built under
            // it below.
            _panelBackdrop.SetActive(false);
            // The inventory screen is full size and transparent, and it ignores raycasts on its
            // root image. Its events route back into this HUD to close, toggle crafting or the
            // catalog, select a hotbar slot, or re-render after items move.
            _inventoryPanelRoot = CreateObject("Inventory Panel", backdrop, typeof(Image));
            var inventoryRect = _inventoryPanelRoot.GetComponent<RectTransform>();
            inventoryRect.anchorMin = Vector2.zero;
            inventoryRect.anchorMax = Vector2.one;
            inventoryRect.offsetMin = Vector2.zero;
            inventoryRect.offsetMax = Vector2.zero;
            var inventoryImage = _inventoryPanelRoot.GetComponent<Image>();
            inventoryImage.color = new Color(0f, 0f, 0f, 0f);
            inventoryImage.raycastTarget = false;
            _inventoryPanel = _inventoryPanelRoot.AddComponent<IxdeZaInventoryPanel>();
            _inventoryPanel.CloseRequested += () => ClosePanel();
            _inventoryPanel.CraftingRequested += () => TogglePanel(IxdeZaGameplayPanel.Crafting);
            _inventoryPanel.CatalogRequested += () => TogglePanel(IxdeZaGameplayPanel.ItemCatalog);
            _inventoryPanel.HotbarSelectionRequested += slot =>
                SubmitPlayerAction(IxdeZaPlayerUiAction.SelectHotbar(slot));
            _inventoryPanel.CreativeRemoveRequested += HandleCreativeInventoryRemove;
            // Each of these is null when the session does not implement the matching interface.
            _inventoryPanel.TransferSession = _session as IIxdeZaInventoryTransferUiSession;
            _inventoryPanel.EquipmentSession = _session as IIxdeZaEquipmentUiSession;
            _inventoryPanel.ItemNotes = BuildItemNotes;
            _inventoryPanel.InventoryMoved += RenderFreshSnapshot;
            _inventoryPanelRoot.SetActive(false);
            // Crafting and container screens are also parented to the backdrop, so they share its
            // visibility.
            BuildCraftingScreen(backdrop.transform as RectTransform);
            BuildContainerScreen(backdrop.transform as RectTransform);
            // The catalog exists only when a catalog projection was supplied during
            // initialization.
            if (_itemCatalogProjection != null)
            {
                _itemCatalogPanelRoot = CreateObject("Item Catalog Panel", backdrop);
                var catalogRect = _itemCatalogPanelRoot.GetComponent<RectTransform>();
                catalogRect.anchorMin = Vector2.zero;
                catalogRect.anchorMax = Vector2.one;
                catalogRect.offsetMin = catalogRect.offsetMax = Vector2.zero;
                _itemCatalogPanel = _itemCatalogPanelRoot.AddComponent<IxdeZaItemCatalogPanel>();
                _itemCatalogPanel.CloseRequested += () => ClosePanel();
                _itemCatalogPanel.ItemNotes = BuildItemNotes;
                _itemCatalogPanel.InventoryRequested += () => TogglePanel(IxdeZaGameplayPanel.Inventory);
                _itemCatalogPanel.GrantRequested += HandleCreativeCatalogGrant;
                _itemCatalogPanel.ClearInventoryRequested += HandleCreativeInventoryClear;
                _itemCatalogPanelRoot.SetActive(false);
            }
            BuildFormulaEditorHierarchy(root);
            // Built only when a character session was chosen during initialization. Unlike the
            // other panels, it is inset 120 units from the bottom and 160 from the top.
            if (_characterSession != null)
            {
                _characterPanelRoot = CreateObject("Character Progression Panel", root, typeof(Image));
                var characterRect = _characterPanelRoot.GetComponent<RectTransform>();
                characterRect.anchorMin = Vector2.zero;
                characterRect.anchorMax = Vector2.one;
                characterRect.offsetMin = new Vector2(0f, 120f);
                characterRect.offsetMax = new Vector2(0f, -160f);
                var characterImage = _characterPanelRoot.GetComponent<Image>();
                characterImage.color = new Color(0f, 0f, 0f, 0f);
                characterImage.raycastTarget = false;
                _characterPanel = _characterPanelRoot.AddComponent<IxdeZaCharacterProgressionPanel>();
                _characterPanel.SubmissionCompleted += HandleCharacterProgressionSubmission;
                _characterPanelRoot.SetActive(false);
            }
            // Built only for a market session; completed trades and close requests are forwarded
            // to this HUD.
            if (_marketSession != null)
            {
                _marketPanelRoot = CreateObject("Market Panel", root, typeof(Image));
                var marketRect = _marketPanelRoot.GetComponent<RectTransform>();
                marketRect.anchorMin = Vector2.zero;
                marketRect.anchorMax = Vector2.one;
                marketRect.offsetMin = Vector2.zero;
                marketRect.offsetMax = Vector2.zero;
                var marketImage = _marketPanelRoot.GetComponent<Image>();
                marketImage.color = new Color(0f, 0f, 0f, 0f);
                marketImage.raycastTarget = false;
                _marketPanel = _marketPanelRoot.AddComponent<IxdeZaMarketPanel>();
                _marketPanel.TradeCompleted += HandleMarketTradeCompleted;
                _marketPanel.CloseRequested += ClosePanel;
                _marketPanelRoot.SetActive(false);
            }
            // Built only for a commission session. Accept, complete and abandon results each go to
            // their own handler.
            if (_commissionSession != null)
            {
                _commissionPanelRoot = CreateObject("Commission Board Panel", root, typeof(Image));
                var commissionRect = _commissionPanelRoot.GetComponent<RectTransform>();
                commissionRect.anchorMin = Vector2.zero;
                commissionRect.anchorMax = Vector2.one;
                commissionRect.offsetMin = Vector2.zero;
                commissionRect.offsetMax = Vector2.zero;
                var commissionImage = _commissionPanelRoot.GetComponent<Image>();
                commissionImage.color = new Color(0f, 0f, 0f, 0f);
                commissionImage.raycastTarget = false;
                _commissionPanel = _commissionPanelRoot.AddComponent<IxdeZaCommissionBoardPanel>();
                _commissionPanel.AcceptCompleted += HandleCommissionAcceptCompleted;
                _commissionPanel.CompleteCompleted += HandleCommissionCompleteCompleted;
                _commissionPanel.AbandonCompleted += HandleCommissionAbandonCompleted;
                _commissionPanel.CloseRequested += ClosePanel;
                _commissionPanelRoot.SetActive(false);
            }
            // Built only for a regional map session; its only wired event is close.
            if (_regionalMapSession != null)
            {
                _regionalMapPanelRoot = CreateObject("Regional Map Panel", root, typeof(Image));
                var regionalMapRect = _regionalMapPanelRoot.GetComponent<RectTransform>();
                regionalMapRect.anchorMin = Vector2.zero;
                regionalMapRect.anchorMax = Vector2.one;
                regionalMapRect.offsetMin = Vector2.zero;
                regionalMapRect.offsetMax = Vector2.zero;
                var regionalMapImage = _regionalMapPanelRoot.GetComponent<Image>();
                regionalMapImage.color = new Color(0f, 0f, 0f, 0f);
                regionalMapImage.raycastTarget = false;
                _regionalMapPanel = _regionalMapPanelRoot.AddComponent<IxdeZaRegionalMapPanel>();
                _regionalMapPanel.CloseRequested += ClosePanel;
                _regionalMapPanelRoot.SetActive(false);
            }
        }
    }
}
