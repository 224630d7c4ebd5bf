/*
 * Builds and lays out the gameplay HUD's widgets and decides which full-screen panel is open and
 * whether the HUD holds player input. Small builders (bars, anchored images, outlines, shadows)
 * create uGUI objects that later layout code moves around. UpdateResponsiveLayout reads the canvas
 * size and repositions the cached panels for compact or wide screens. TogglePanel and ClosePanel
 * tear down whichever panel is active before opening another. Every state change passes through
 * ApplyInputCaptureTransition with the capture state read before the change. The character panel
 * has its own open path and only rebinds when its snapshot signature changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Builds a stat bar and returns its track object, handing back the fill image and label
        /// through out parameters. The track has zero anchors, so offsetMin and offsetMax place it
        /// in absolute pixels from the parent's bottom-left corner. The fill stretches inside it
        /// with a 2px inset, and the label covers the track with 5px side padding.
        /// </summary>
        private GameObject AddBar(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax,
            Color fillColor, out Image fill, out Text label)
        {
            // Decorative images from AddAnchoredImage are not raycast targets, so the bar never
            // blocks pointer clicks.
            RectTransform track = AddAnchoredImage(parent, name, IxdeZaUiTheme.HudTrack,
                Vector2.zero, Vector2.zero, offsetMin, offsetMax);
            AddOutline(track.gameObject, IxdeZaUiTheme.StatTrackBorder, new Vector2(1f, -1f));
            RectTransform fillRect = AddAnchoredImage(track, name + " Fill", fillColor,
                Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill = fillRect.GetComponent<Image>();
            label = AddAnchoredText(track, name + " Label", 14, FontStyle.Bold, Vector2.zero, Vector2.one,
                new Vector2(5f, 0f), new Vector2(-5f, 0f), TextAnchor.MiddleCenter, IxdeZaUiTheme.HudText);
            // The label uses the number font instead of the default theme font; the shadow keeps
            // it readable over any fill color.
            label.font = IxdeZaUiTheme.LoadNumberFont();
            AddShadow(label.gameObject, new Color32(0, 0, 0, 220), new Vector2(1f, -1f));
            return track.gameObject;
        }

        /// <summary>
        /// Sets how full the bar is by moving the fill's right anchor. A fraction of 0.25 anchors
        /// the fill from 0 to 0.25 of the track width. Values above 1 clamp to 1. A null fill is
        /// ignored.
        /// </summary>
        private static void SetBarFill(Image fill, float normalized)
        {
            if (fill == null) return;
            RectTransform rect = fill.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(Mathf.Clamp01(normalized), 1f);
            // The offsets are set again with the anchors so the 2px inset from AddBar stays in
            // place at every fill level.
            rect.offsetMin = new Vector2(2f, 2f);
            rect.offsetMax = new Vector2(-2f, -2f);
        }

        /// <summary>
        /// Creates an empty container with fixed anchors, pivot, position and size. When anchorMin
        /// equals anchorMax, sizeDelta is the container's actual pixel size.
        /// </summary>
        private RectTransform Group(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Vector2 size, Vector2 pivot)
        {
            GameObject obj = CreateObject(name, parent);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Creates a tinted Image placed by anchors plus pixel offsets from those anchors. With
        /// anchors (0,0) and (1,1) it stretches over the parent, inset by the offsets.
        /// </summary>
        private RectTransform AddAnchoredImage(Transform parent, string name, Color color, Vector2 anchorMin,
            Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject obj = CreateObject(name, parent, typeof(Image));
            Image image = obj.GetComponent<Image>();
            image.color = color;
            // Turning off raycastTarget lets clicks pass through to the controls underneath.
            image.raycastTarget = false;
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// Applies surface color, a 1px border and a 3px drop shadow to a panel. The color is
        /// skipped if the panel has no Image. Each call adds a new Outline and a new Shadow
        /// component.
        /// </summary>
        private static void StyleConceptPanel(RectTransform panel, Color surface, Color border)
        {
            Image image = panel.GetComponent<Image>();
            if (image != null) image.color = surface;
            AddOutline(panel.gameObject, border, new Vector2(1f, -1f));
            AddShadow(panel.gameObject, new Color32(0, 0, 0, 170), new Vector2(3f, -3f));
        }

        /// <summary>
        /// With useGraphicAlpha, the outline fades along with the graphic's own alpha. AddShadow
        /// works the same way.
        /// </summary>
        private static void AddOutline(GameObject target, Color color, Vector2 distance)
        {
            Outline outline = target.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = distance;
            outline.useGraphicAlpha = true;
        }

        private static void AddShadow(GameObject target, Color color, Vector2 distance)
        {
            Shadow shadow = target.AddComponent<Shadow>();
            shadow.effectColor = color;
            shadow.effectDistance = distance;
            shadow.useGraphicAlpha = true;
        }

        /// <summary>
        /// Sets the canvas and safe area to a given size, then runs the responsive layout for that
        /// size. The safe area is first reset to stretch over its parent with no offsets.
        /// SetSizeWithCurrentAnchors then gives it exactly width by height.
        /// </summary>
        public void ApplyCanvasSize(float width, float height)
        {
            if (UiRoot != null)
            {
                if (UiRoot.Canvas != null)
                {
                    RectTransform canvas = UiRoot.Canvas.GetComponent<RectTransform>();
                    if (canvas != null) canvas.sizeDelta = new Vector2(width, height);
                }
                if (UiRoot.SafeArea != null)
                {
                    UiRoot.SafeArea.anchorMin = Vector2.zero;
                    UiRoot.SafeArea.anchorMax = Vector2.one;
                    UiRoot.SafeArea.offsetMin = Vector2.zero;
                    UiRoot.SafeArea.offsetMax = Vector2.zero;
                    UiRoot.SafeArea.sizeDelta = Vector2.zero;
                    UiRoot.SafeArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                    UiRoot.SafeArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                }
            }

            // Canvases are refreshed before the layout so the rect values it reads are current,
            // and again afterward so the moved panels settle in the same frame.
            Canvas.ForceUpdateCanvases();
            UpdateResponsiveLayout(width, height);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Picks the size to lay out for, trying in order: the safe area rect, the canvas rect,
        /// then the CanvasScaler reference resolution. A source is used only when its width and
        /// height are positive (the scaler only needs a positive width). If none qualifies, the
        /// defaults set here stay.
        /// </summary>
        public void UpdateResponsiveLayout()
        {
            float width = 1920f;
            float height = AbilityBesideHotbarWidth;
            if (UiRoot != null)
            {
                if (UiRoot.SafeArea != null && UiRoot.SafeArea.rect.width > 0f && UiRoot.SafeArea.rect.height > 0f)
                {
                    width = UiRoot.SafeArea.rect.width;
                    height = UiRoot.SafeArea.rect.height;
                }
                else if (UiRoot.Canvas != null)
                {
                    Rect canvasRect = UiRoot.Canvas.GetComponent<RectTransform>().rect;
                    if (canvasRect.width > 0f && canvasRect.height > 0f)
                    {
                        width = canvasRect.width;
                        height = canvasRect.height;
                    }
                    else if (UiRoot.CanvasScaler != null && UiRoot.CanvasScaler.referenceResolution.x > 0f)
                    {
                        width = UiRoot.CanvasScaler.referenceResolution.x;
                        height = UiRoot.CanvasScaler.referenceResolution.y;
                    }
                }
            }

            UpdateResponsiveLayout(width, height);
        }

        /// <summary>
        /// Repositions each HUD panel that exists, taking its cached RectTransform or falling back
        /// to GetComponent. A zero or negative size does nothing. Widths under 1320 use the compact
        /// arrangement: 1280 is compact, 1600 is not.
        /// </summary>
        public void UpdateResponsiveLayout(float width, float height)
        {
            if (width <= 0f || height <= 0f) return;

            bool compact = width < 1320f;

            if (_guildWaypointPanel != null)
            {
                RectTransform r = _waypointRect != null
                    ? _waypointRect
                    : _guildWaypointPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    // In compact mode the waypoint panel drops to 144px below the top edge,
                    // staying top-centered.
                    if (compact)
                    {
                        r.anchorMin = new Vector2(0.5f, 1f);
                        r.anchorMax = new Vector2(0.5f, 1f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, -144f);
                        r.sizeDelta = new Vector2(
                            Mathf.Min(440f, width - ControlsHintHeight),
                            PauseEntryHeight);
                    }
                    else
                    {
                        // Standard HUD top-center: 24px below canvas top.
                        r.anchorMin = new Vector2(0.5f, 1f);
                        r.anchorMax = new Vector2(0.5f, 1f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, -24f);
                        r.sizeDelta = new Vector2(440f, PauseEntryHeight);
                    }
                }
            }

            if (_dungeonPanel != null)
            {
                RectTransform r = _dungeonRect != null
                    ? _dungeonRect
                    : _dungeonPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    // In compact mode the dungeon panel stacks below the waypoint panel when that
                    // panel is active (198px down) and takes its 144px slot otherwise. activeSelf
                    // is read now, so a later visibility change needs another layout pass to
                    // restack.
                    if (compact)
                    {
                        bool guildAlsoVisible = _guildWaypointPanel != null && _guildWaypointPanel.activeSelf;
                        r.anchorMin = new Vector2(0.5f, 1f);
                        r.anchorMax = new Vector2(0.5f, 1f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, guildAlsoVisible ? -198f : -144f);
                        r.sizeDelta = new Vector2(
                            Mathf.Min(520f, width - ControlsHintHeight),
                            88f);
                    }
                    else
                    {
                        // This equals max(300, width - 808), capped at 520 below. At width 1920
                        // that gives 1112, so 520 is used; at 1320 it gives 512.
                        float availablePanelWidth = Mathf.Max(300f, (width / 2f - 404f) * 2f);
                        float r_width = Mathf.Min(520f, availablePanelWidth);
                        r.anchorMin = new Vector2(0.5f, 1f);
                        r.anchorMax = new Vector2(0.5f, 1f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, -80f);
                        r.sizeDelta = new Vector2(r_width, 88f);
                    }
                }
            }

            if (_commissionTrackerPanel != null)
            {
                RectTransform r = _commissionTrackerRect != null
                    ? _commissionTrackerRect
                    : _commissionTrackerPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    // Despite its name, this flag is true when either the waypoint or the dungeon
                    // panel is active.
                    bool guildAlsoVisible = (_guildWaypointPanel != null && _guildWaypointPanel.activeSelf) ||
                                           (_dungeonPanel != null && _dungeonPanel.activeSelf);
                    // Only the position changes here; the tracker's anchors and size are left as
                    // set elsewhere. In compact mode with a top panel showing, it moves 58px
                    // further down (from 146 to 204) to clear the stack.
                    if (compact && guildAlsoVisible)
                    {
                        r.anchoredPosition = new Vector2(-24f, -204f);
                    }
                    else
                    {
                        r.anchoredPosition = new Vector2(-24f, -146f);
                    }
                }
            }

            if (_abilityPanel != null)
            {
                RectTransform r = _abilityRect != null
                    ? _abilityRect
                    : _abilityPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    // Anchored to the bottom-right corner. On screens narrower than
                    // AbilityBesideHotbarWidth, the panel rises from 16px to 101px above the
                    // bottom.
                    r.anchorMin = new Vector2(1f, 0f);
                    r.anchorMax = new Vector2(1f, 0f);
                    r.pivot = new Vector2(1f, 0f);
                    r.anchoredPosition = new Vector2(
                        -22f,
                        width >= AbilityBesideHotbarWidth ? 16f : 101f);
                    r.sizeDelta = new Vector2(AbilityPanelWidth, AbilityPanelHeight);
                }
            }

            if (_targetPanel != null)
            {
                RectTransform r = _targetRect != null
                    ? _targetRect
                    : _targetPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    const float crosshairRadius = 26f;
                    // Checks whether the space below the crosshair, after the prompt offset,
                    // leaves at least 271px for the card. At height 1080 that is 540 - 26 -
                    // TargetPromptBelowCrosshair, so it holds when the constant is at most 243.
                    // Otherwise the prompt moves to 46px above centre.
                    bool cardRoom = height * 0.5f - TargetPromptBelowCrosshair - crosshairRadius >= 271f;
                    r.anchoredPosition = new Vector2(0f, cardRoom ? -98f : 20f + crosshairRadius);
                    // The width keeps 16px margins on each side on narrow screens.
                    r.sizeDelta = new Vector2(Mathf.Min(TargetPromptWidth, width - 32f), TargetPromptHeight);
                }
            }

            if (_placementHintPanel != null)
            {
                RectTransform r = _placementHintRect != null
                    ? _placementHintRect
                    : _placementHintPanel.GetComponent<RectTransform>();
                if (r != null)
                {
                    // Short screens move the placement hint to the bottom-left corner, 202px up.
                    // Its width is 41% of the screen, kept between 180 and 350: a 600px width
                    // gives 246, 1000 gives 350, 400 gives 180.
                    if (height < SettingsPanelHeight)
                    {
                        r.anchorMin = Vector2.zero;
                        r.anchorMax = Vector2.zero;
                        r.pivot = Vector2.zero;
                        r.anchoredPosition = new Vector2(22f, 202f);
                        r.sizeDelta = new Vector2(
                            Mathf.Min(350f, Mathf.Max(180f, width * 0.41f)),
                            ControlsHintHeight);
                    }
                    else
                    {
                        // Otherwise the hint hangs from the screen centre, with its top edge 22px
                        // below it.
                        r.anchorMin = new Vector2(0.5f, 0.5f);
                        r.anchorMax = new Vector2(0.5f, 0.5f);
                        r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, -22f);
                        r.sizeDelta = new Vector2(Mathf.Min(480f, width - 32f), 42f);
                    }
                }
            }

            // An open panel is redrawn so its contents follow the new size.
            if (_activePanel != IxdeZaGameplayPanel.None)
            {
                RefreshPanel();
            }
        }

        public bool IsVietnameseLocale => IsVietnameseHud;
        private bool IsVietnameseHud
        {
            // False when no player settings are set; otherwise compares the locale with the parsed
            // vi-VN identifier.
            get { return _playerUiSettings != null && _playerUiSettings.Locale == LocaleId.Parse("vi-VN"); }
        }

        public IxdeZaGameplayInputBindingProfile InputBindings => _inputBindings;

        public void ConfigureInputBindings(IxdeZaGameplayInputBindingProfile profile)
        {
            // A null profile falls back to the default bindings, so _inputBindings is never left
            // null by this call.
            _inputBindings = profile ?? IxdeZaGameplayInputBindingProfile.CreateDefault();
        }

        private bool HasGuildQuest
        {
            get
            {
                // Only checks whether the active pack defines the first guild commission quest;
                // the quest itself is discarded.
                return _playerUiActivePack != null &&
                    _playerUiActivePack.TryGetQuest(BuiltInWorldPackIds.GuildFirstCommissionQuest, out _);
            }
        }

        /// <summary>
        /// Reports whether a panel can open given the sessions, providers and pack currently bound.
        /// Panels not listed here (such as Pause, Settings, Controls and None) are always
        /// supported.
        /// </summary>
        private bool SupportsPanel(IxdeZaGameplayPanel panel)
        {
            switch (panel)
            {
                case IxdeZaGameplayPanel.Quests:
                    return HasGuildQuest || _questJournalProvider != null;
                case IxdeZaGameplayPanel.Spells:
                    return _playerUiActivePack != null && _playerUiActivePack.AbilityCount > 0;
                case IxdeZaGameplayPanel.Character:
                    return _characterSession != null;
                case IxdeZaGameplayPanel.Market:
                    return _marketSession != null;
                case IxdeZaGameplayPanel.CommissionBoard:
                    return _commissionSession != null;
                case IxdeZaGameplayPanel.RegionalMap:
                    return _regionalMapSession != null;
                case IxdeZaGameplayPanel.Crafting:
                    return IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack) ||
                        HasSimpleRecipeCrafting();
                case IxdeZaGameplayPanel.ItemCatalog:
                    return _itemCatalogProjection != null;
                default:
                    return true;
            }
        }

        public event Action<bool> InputCaptureChanged;
        public event Action<IxdeZaClientSettings> ClientSettingsChanged;
        public IxdeZaGameplayPanel ActivePanel => _activePanel;
        /// <summary>
        /// The HUD holds input while any panel is open or any of the four capture flags is set.
        /// </summary>
        public bool InputCaptured => _activePanel != IxdeZaGameplayPanel.None ||
            _formulaModalOpen || _pointerModeActive || _authoringInputCaptured || _storyInputCaptured;

        /// <summary>
        /// Also suppresses gameplay input during the single frame recorded in _inputReleasedFrame,
        /// so input in the frame where capture ended is not passed to gameplay.
        /// </summary>
        public bool GameplayInputSuppressed => InputCaptured || Time.frameCount == _inputReleasedFrame;

        public bool PointerModeActive => _pointerModeActive;
        public bool TargetPanelVisible => _targetPanel != null && _targetPanel.activeSelf;
        public string OnboardingText => _onboardingText == null ? string.Empty : _onboardingText.text;
        /// <summary>
        /// Empty unless the shared panel backdrop is active.
        /// </summary>
        public string PanelVisibleText => _panelBackdrop != null && _panelBackdrop.activeSelf
            ? VisibleText(_panelBackdrop)
            : string.Empty;

        /// <summary>
        /// The capture state is read before the flag changes so ApplyInputCaptureTransition can
        /// compare old and new. Setting the same value again returns without a transition.
        /// </summary>
        public void SetAuthoringInputCaptured(bool captured)
        {
            bool wasCaptured = InputCaptured;
            if (_authoringInputCaptured == captured)
            {
                return;
            }

            _authoringInputCaptured = captured;
            ApplyInputCaptureTransition(wasCaptured);
        }

        public bool IsStoryInputCaptured => _storyInputCaptured;

        public void SetStoryInputCaptured(bool captured)
        {
            bool wasCaptured = InputCaptured;
            if (_storyInputCaptured == captured) return;
            _storyInputCaptured = captured;
            // Records the frame on which story capture ended.
            if (!captured) _storyReleasedFrame = Time.frameCount;
            ApplyInputCaptureTransition(wasCaptured);
            if (_crosshair != null)
            {
                for (int i = 0; i < _crosshair.Length; i++)
                {
                    // Crosshair pieces show only when story capture is off and no station is in
                    // view.
                    if (_crosshair[i] != null) _crosshair[i].SetActive(!captured && !IsStationInView);
                }
            }
            // Starting story capture also hides the target prompt.
            if (captured && _targetPanel != null) _targetPanel.SetActive(false);
        }

        /// <summary>
        /// Switches the HUD into shared-world mode. This narrows the rebindable actions and enables
        /// status descriptions in DescribeJustDone. hint and returnToMenu are stored for use
        /// elsewhere, and a null status leaves the baseline null.
        /// </summary>
        public void ConfigureSharedWorld(Func<bool, string> hint, Func<string> status = null,
            Action returnToMenu = null)
        {
            _sharedWorld = true;
            _worldHint = hint;
            _worldStatus = status;
            // Baseline = the status when the world came into view: descriptions
            // only print once they change.
            _statusShown = status?.Invoke();
            _returnToMenu = returnToMenu;
        }

        private IxdeZaGameplayInputAction[] ShownRebindableActions
        {
            get
            {
                // In shared-world mode, four actions (MapOrMarket, GuildCraft, GuildTurnIn,
                // GuildBond) are left out. The filtered array is built once and cached in
                // _sharedRebindable, so later calls return the same array.
                if (!_sharedWorld) return RebindableActions;
                return _sharedRebindable ??= System.Array.FindAll(RebindableActions,
                    action => action is not (IxdeZaGameplayInputAction.MapOrMarket
                        or IxdeZaGameplayInputAction.GuildCraft or IxdeZaGameplayInputAction.GuildTurnIn
                        or IxdeZaGameplayInputAction.GuildBond));
            }
        }

        /// <summary>
        /// Returns the world status for 3 seconds after it changes, and null otherwise. It also
        /// returns null without a status provider, outside the Vietnamese HUD, or when the status
        /// is blank. Unscaled time keeps the timer running while the game's timeScale is changed.
        /// </summary>
        private string DescribeJustDone()
        {
            if (_worldStatus == null || !IsVietnameseHud) return null;
            string current = _worldStatus();
            if (current != _statusShown)
            {
                _statusShown = current;
                _statusShownUntil = Time.unscaledTime + 3f;
            }
            return Time.unscaledTime <= _statusShownUntil && !string.IsNullOrWhiteSpace(current)
                ? current : null;
        }

        /// <summary>
        /// Opens the requested panel, or closes it if it is already active or None is passed.
        /// Unsupported panels are ignored. Character, Market, CommissionBoard, RegionalMap, the
        /// quest journal and the spell book have their own toggles and return early. All other
        /// panels share the backdrop and the teardown below.
        /// </summary>
        public void TogglePanel(IxdeZaGameplayPanel panel)
        {
            if (!SupportsPanel(panel))
            {
                return;
            }

            if (_activePanel == IxdeZaGameplayPanel.Controls && panel != IxdeZaGameplayPanel.Controls)
            {
                // Leaving the Controls panel cancels any rebind waiting for a key.
                CancelRebindCapture(true);
            }

            if (panel == IxdeZaGameplayPanel.Character)
            {
                ToggleCharacterPanel();
                RefreshPanelHudExtras();
                return;
            }

            if (panel == IxdeZaGameplayPanel.Market)
            {
                ToggleMarketPanel(_currentMarketKey);
                RefreshPanelHudExtras();
                return;
            }

            if (panel == IxdeZaGameplayPanel.CommissionBoard)
            {
                ToggleCommissionBoardPanel(_currentCommissionBoardKey);
                RefreshPanelHudExtras();
                return;
            }

            if (panel == IxdeZaGameplayPanel.RegionalMap)
            {
                ToggleRegionalMapPanel();
                RefreshPanelHudExtras();
                return;
            }

            if (panel == IxdeZaGameplayPanel.Quests && _questJournalProvider != null)
            {
                ToggleQuestJournal();
                RefreshPanelHudExtras();
                return;
            }

            if (panel == IxdeZaGameplayPanel.Spells &&
                (IsSpellBookOpen || SpellBookWanted))
            {
                ToggleSpellBook();
                RefreshPanelHudExtras();
                return;
            }

            bool wasCaptured = InputCaptured;
            // An open formula editor must close first; if it refuses, the toggle is abandoned and
            // nothing changes.
            if (_formulaModalOpen && !TryCloseFormulaEditorModal())
            {
                return;
            }

            if (_activePanel == IxdeZaGameplayPanel.Settings)
            {
                // Leaving Settings reapplies audio from the stored player settings instead of the
                // draft.
                IxdeZaAudioChannel.Apply(_playerUiSettings);
            }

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

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            // Passing None or the active panel closes it and clears the pause-return and
            // reset-confirmation state.
            if (panel == IxdeZaGameplayPanel.None || panel == _activePanel)
            {
                _activePanel = IxdeZaGameplayPanel.None;
                _resetConfirmationArmed = false;
                _pauseReturn = false;
                _controlsOpenedFromPause = false;
                HidePauseScreen();
                _panelBackdrop.SetActive(false);
                ApplyInputCaptureTransition(wasCaptured);
                RefreshPanelHudExtras();
                return;
            }

            _pointerModeActive = false;

            _panelBackdrop.SetActive(true);
            // TrackPauseReturn runs before _activePanel is overwritten, so it still sees the panel
            // being left.
            TrackPauseReturn(_activePanel, panel);
            if (panel == IxdeZaGameplayPanel.Pause)
            {
                _pauseSavedAt = null;
            }
            _activePanel = panel;
            _bodyScrollNeedsReset = true;
            if (panel == IxdeZaGameplayPanel.Settings)
            {
                // Each time Settings opens, a fresh draft is built from the current settings and
                // the controls are reset to it.
                _settingsDraft = new IxdeZaClientSettingsDraft(_playerUiSettings);
                ResetSettingsControls();
            }
            _resetConfirmationArmed = false;
            // The panel is drawn before the capture transition, so listeners see it already filled
            // in.
            RefreshPanel();
            ApplyInputCaptureTransition(wasCaptured);
            RefreshPanelHudExtras();
        }

        /// <summary>
        /// Closes the topmost layer. An open formula editor closes alone and leaves its panel open.
        /// If TryReturnToPause succeeds, the HUD goes back to the pause screen instead. Otherwise
        /// the active panel is torn down and input released.
        /// </summary>
        public void ClosePanel()
        {
            if (_activePanel == IxdeZaGameplayPanel.Settings)
            {
                IxdeZaAudioChannel.Apply(_playerUiSettings);
            }

            if (_formulaModalOpen)
            {
                bool modalWasCaptured = InputCaptured;
                if (!TryCloseFormulaEditorModal())
                {
                    return;
                }

                ApplyInputCaptureTransition(modalWasCaptured);
                return;
            }

            if (_activePanel == IxdeZaGameplayPanel.None)
            {
                return;
            }

            if (TryReturnToPause())
            {
                return;
            }

            if (_activePanel == IxdeZaGameplayPanel.Controls)
            {
                CancelRebindCapture(true);
            }

            // wasCaptured is taken after the early returns, so it describes the panel actually
            // being closed.
            bool wasCaptured = InputCaptured;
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

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            _activePanel = IxdeZaGameplayPanel.None;
            _resetConfirmationArmed = false;
            _pauseReturn = false;
            _controlsOpenedFromPause = false;
            HidePauseScreen();
            _panelBackdrop.SetActive(false);
            ApplyInputCaptureTransition(wasCaptured);
            RefreshPanelHudExtras();
        }

        /// <summary>
        /// Opens or closes the character panel, which uses its own root instead of the shared
        /// backdrop. Nothing happens without a character session or while the formula editor is
        /// open. Other session panels are deactivated first.
        /// </summary>
        private void ToggleCharacterPanel()
        {
            if (_characterSession == null || _formulaModalOpen)
            {
                return;
            }

            bool wasCaptured = InputCaptured;
            if (_activePanel == IxdeZaGameplayPanel.Character)
            {
                DeactivateCharacterPanel();
                _activePanel = IxdeZaGameplayPanel.None;
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            _pointerModeActive = false;
            _panelBackdrop.SetActive(false);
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

            if (_activePanel == IxdeZaGameplayPanel.RegionalMap)
            {
                DeactivateRegionalMapPanel();
            }

            // _activePanel is set to None and the signature cleared before binding. If binding
            // fails, the HUD ends with no panel open, and the transition releases input.
            _activePanel = IxdeZaGameplayPanel.None;
            _characterPresentationSignature = null;

            if (!TryBindCharacterPanel())
            {
                ApplyInputCaptureTransition(wasCaptured);
                return;
            }

            _activePanel = IxdeZaGameplayPanel.Character;
            _characterPanelRoot.SetActive(true);
            _characterPanel.FitToContent();
            // Moving the root to last sibling draws it above the other HUD elements.
            _characterPanelRoot.transform.SetAsLastSibling();
            ApplyInputCaptureTransition(wasCaptured);
        }

        /// <summary>
        /// A null snapshot or any exception leaves the panel closed and marks progression as not
        /// ready. Exceptions are logged with only their message.
        /// </summary>
        private bool TryBindCharacterPanel()
        {
            try
            {
                IxdeZaCharacterProgressionSnapshot snapshot = _characterSession.CaptureProgressionSnapshot();
                if (snapshot == null)
                {
                    SetProgressionSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus.NotReady);
                    RenderNotification(IxdeZaUiMessage.None);
                    return false;
                }

                BindCharacterPanel(snapshot);
                return true;
            }
            catch (Exception ex)
            {
                SetProgressionSubmissionFeedback(IxdeZaPlayerUiSubmissionStatus.NotReady);
                RenderNotification(IxdeZaUiMessage.None);
                Debug.LogWarning("IxdeZa character progression panel open failed: " + ex.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the character panel from a snapshot and stores the snapshot's signature. That
        /// signature lets RefreshCharacterPanelIfChanged skip rebinds when nothing changed.
        /// Equipment and undress are bound empty, and no formula prerequisite requests are passed.
        /// </summary>
        private void BindCharacterPanel(IxdeZaCharacterProgressionSnapshot snapshot)
        {
            IxdeZaCharacterProgressionPresentation presentation =
                IxdeZaCharacterProgressionPresentation.Create(_playerUiActivePack, snapshot, new IxdeZaFormulaPrerequisiteRequest[0]);
            bool vi = IsVietnameseHud;
            _characterPanel.SetEquipment(vi ? "Trang bị" : "Equipment",
                new KeyValuePair<string, string>[0]);
            _characterPanel.SetUndress(string.Empty, null);
            _characterPanel.SetStatus(StatusWindowName(vi), StatusWindowTitle(vi),
                StatusWindowBars(vi));
            _characterPanel.Bind(
                presentation,
                _characterSession,
                ResolveCharacterContentName,
                BuildCharacterLabels());
            _characterPresentationSignature = BuildCharacterPresentationSignature(snapshot);
        }

        /// <summary>
        /// Rebinds only while the character root is active and the snapshot's signature differs,
        /// compared ordinally. A null stored signature always forces a rebind. A null snapshot
        /// keeps the current display. Exceptions are logged, and the panel keeps its last content.
        /// </summary>
        private void RefreshCharacterPanelIfChanged()
        {
            if (_characterSession == null || _characterPanel == null ||
                !_characterPanelRoot.activeSelf)
            {
                return;
            }

            try
            {
                IxdeZaCharacterProgressionSnapshot snapshot = _characterSession.CaptureProgressionSnapshot();
                if (snapshot == null)
                {
                    return;
                }

                string signature = BuildCharacterPresentationSignature(snapshot);
                if (!string.Equals(signature, _characterPresentationSignature, StringComparison.Ordinal))
                {
                    BindCharacterPanel(snapshot);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("IxdeZa character progression panel refresh failed: " + ex.Message, this);
            }
        }

        private void DeactivateCharacterPanel()
        {
            if (_characterPanelRoot != null)
            {
                _characterPanelRoot.SetActive(false);
            }

            // Clearing the signature makes the next open or refresh rebuild the panel fully.
            _characterPresentationSignature = null;
        }

        /// <summary>
        /// Feedback is always updated. The panel is refreshed only while the character panel is
        /// active. The stored signature is cleared first so the refresh rebinds even if the
        /// snapshot signature is unchanged.
        /// </summary>
        private void HandleCharacterProgressionSubmission(
            IxdeZaCharacterProgressionAction action,
            IxdeZaPlayerUiSubmissionStatus status)
        {
            SetProgressionSubmissionFeedback(status);
            if (_activePanel != IxdeZaGameplayPanel.Character || _characterSession == null)
            {
                return;
            }

            _characterPresentationSignature = null;
            RefreshCharacterPanelIfChanged();
            RenderNotification(IxdeZaUiMessage.None);
        }
    }
}
