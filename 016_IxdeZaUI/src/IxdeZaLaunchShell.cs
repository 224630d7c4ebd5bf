/*
 * Runs the game's launch screens before a world is played: main menu, the offline world list with
 * creation and deletion, multiplayer connect, settings, help, a world-pack manager, the loading
 * screen and failure screens. The current screen is held as a state in IxdeZaLaunchShellModel.
 * Each public Show or Request method changes that state and calls Rebuild, which destroys the
 * previous screen and builds a new one by switching on the state. Outside code creates the shell
 * with Create, may supply the save catalog through ConfigureOfflineWorlds, and listens to the
 * events. It answers through ReportLoading, ShowWorldDeletionResult or ShowWorldDeletionFailure,
 * and ShowWorldLaunchFailure. Every frame, Update turns Escape into back navigation, and
 * LateUpdate moves the backdrop, animates the loading bar and scrolls the focused new-world
 * control into view; the shell also takes over the cursor and may create its own EventSystem, and
 * OnDestroy undoes these.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    [DisallowMultipleComponent]
    public sealed class IxdeZaLaunchShell : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key that ConfigureOfflineWorlds reads when it is not given a last-played
        /// slot; the stored string is used as a world slot, and an empty default means no world to
        /// resume.
        /// </summary>
        public const string LastWorldPreferenceKey = "ixdeza.last-world.v1";
        /// <summary>
        /// Width of the left main-menu column, also used as the width of the version label under
        /// it.
        /// </summary>
        const float MainMenuColumnWidth = 500f;
        /// <summary>
        /// Height of each main-menu entry; it is also reused as a distance: the loading window sits
        /// this far above the bottom, and the left panel of the other screens is inset by it.
        /// </summary>
        const float MainMenuEntryHeight = 48f;
        /// <summary>
        /// Only _loadingWorldName gets the empty-string initializer; _lastPlayedWorldSlot starts
        /// null until ConfigureOfflineWorlds sets it.
        /// </summary>
        string _lastPlayedWorldSlot, _loadingWorldName = string.Empty;
        /// <summary>
        /// Dismiss clears this so the locked, hidden gameplay cursor it sets is not replaced by the
        /// cursor captured in Initialize when OnDestroy runs.
        /// </summary>
        bool _restoreCursorOnDestroy = true;
        /// <summary>
        /// Editable copy of the settings for the settings page; it is null after an apply and is
        /// recreated by ResetDraftSettings, or lazily in BuildConceptSettings, so rebuilding the
        /// page keeps unsaved edits.
        /// </summary>
        IxdeZaClientSettingsDraft _settingsDraft;
        /// <summary>
        /// The loaded backdrop image and the slot it came from; LoadBackdrop loads again only when
        /// the wanted slot differs, and the texture is destroyed when replaced and in OnDestroy.
        /// </summary>
        Texture2D _lastWorldView; string _lastWorldViewSlot;
        /// <summary>
        /// _backdrop is recreated on every Rebuild; BackdropDrift is the largest horizontal UV
        /// shift in the main menu, and it fits inside the 0.035 that BuildBackdrop leaves
        /// uncropped.
        /// </summary>
        RawImage _backdrop; const float BackdropDrift = 0.035f;
        /// <summary>
        /// Shared by all instances, built once on first use, and flagged HideAndDontSave so it
        /// outlives scene loads.
        /// </summary>
        static Texture2D _shadeTexture;

        // --- Loading screen, fed by the pipeline's stage reports ---
        const int LoadingStepCount = 6;
        /// <summary>
        /// Overall bar fraction at which each loading stage starts; stage index i fills the slice
        /// from entry i to entry i+1, so seven entries bound six stages. For example, index 1
        /// covers 0.05 to 0.42, so it owns 37% of the bar.
        /// </summary>
        static readonly float[] LoadingStageStart = { 0f, 0.05f, 0.42f, 0.48f, 0.60f, 0.75f, 1f };
        /// <summary>
        /// Each tip holds the Vietnamese text, then '|', then the English text; LoadingTipText
        /// splits on that bar and picks a side by the menu language.
        /// </summary>
        static readonly string[] LoadingTips = {
            "Esc trong game mở Cài đặt. Tầm nhìn xa đẹp hơn nhưng nặng máy hơn.|Esc in game opens Settings. A longer view looks better but costs more.",
            "Mỗi món đồ cần đúng bàn chế tác. Chỉ ván gỗ và bàn mộc làm được bằng tay.|Each item needs its bench. Only planks and the carpentry bench are made by hand.",
            "Công trình có pha lê kết giới được bảo hộ. Tháo pha lê để gỡ kết giới.|A structure with a ward crystal is protected. Remove the crystal to lift it.",
            "Đồ của thế giới khác không tự sinh ra ở đây. Chỉ có thể mang qua cổng.|Things of other worlds never grow here. They can only be carried through the gate.",
            "Mana chỉ có ở các thế giới isekai.|Mana exists only in the isekai worlds.",
        };
        /// <summary>
        /// Seconds each tip stays on screen before AnimateLoading moves to the next one.
        /// </summary>
        const float LoadingTipSeconds = 7f;
        /// <summary>
        /// Furthest stage reported; ReportLoading ignores any stage lower than this, so the stage
        /// can only move forward.
        /// </summary>
        IxdeZaLoadingStage _loadingStage;
        /// <summary>
        /// _loadingStageProgress is 0 to 1 within the current stage, _loadingTarget is the overall
        /// fraction the bar heads for and only grows, and _loadingShown is the displayed fraction
        /// eased toward the target.
        /// </summary>
        float _loadingStageProgress; float _loadingTarget; float _loadingShown;
        /// <summary>
        /// A non-blank _loadingDetail replaces the stage's built-in detail line; _loadingSlot picks
        /// the backdrop while loading, and _loadingNewWorld switches the wording to creating rather
        /// than opening.
        /// </summary>
        string _loadingDetail; string _loadingSlot; bool _loadingNewWorld;
        /// <summary>
        /// Time the current tip appeared (unscaled) and its index into LoadingTips.
        /// </summary>
        float _loadingTipSince; int _loadingTip;
        /// <summary>
        /// Widgets built by BuildLoading. Rebuild clears them through ClearLoadingView, so a null
        /// _loadingFill or _loadingTitle means no loading screen is present, and the refresh and
        /// animation code checks for that.
        /// </summary>
        RectTransform _loadingFill; Text _loadingTitle, _loadingDetailText, _loadingPercent, _loadingTipText;
        /// <summary>
        /// Six step markers and labels, one per stage index 0 to 5; the floor gradient texture is
        /// cached statically like the menu shade.
        /// </summary>
        Image[] _loadingMarkers; Text[] _loadingLabels; static Texture2D _floorShadeTexture;

        /// <summary>
        /// Pack set handed to every LocalizationService the shell creates.
        /// </summary>
        ActiveWorldPackSet _activePack;
        IxdeZaClientSettings _settings;
        /// <summary>
        /// Store that ApplyDraftSettings saves applied settings into.
        /// </summary>
        IxdeZaClientSettingsRepository _settingsRepository;
        LocalizationService _localization;
        /// <summary>
        /// Holds the current screen state; it is null until Initialize, which is why Update,
        /// LateUpdate paths and HandleEscape check it first.
        /// </summary>
        IxdeZaLaunchShellModel _model;
        /// <summary>
        /// Root of the screen currently on show; Rebuild destroys it and creates a new one.
        /// </summary>
        RectTransform _screen;
        /// <summary>
        /// True only when EnsureEventSystem created the EventSystem itself; OnDestroy then destroys
        /// it unless ReleaseEventSystemOwnership cleared the flag.
        /// </summary>
        bool _ownsEventSystem;
        /// <summary>
        /// Cursor state captured in Initialize, before the shell unlocks and shows the cursor, and
        /// restored in OnDestroy.
        /// </summary>
        CursorLockMode _previousCursorLock;
        bool _previousCursorVisible;
        /// <summary>
        /// Set by ConfigureOfflineWorlds. It switches the main menu from the single offline launch
        /// to the saved-world catalog, and methods that need the catalog throw through
        /// EnsureOfflineWorldsConfigured until it is set.
        /// </summary>
        bool _offlineWorldsConfigured;
        /// <summary>
        /// Zero-based page of the world list, clamped to the page count whenever the list is shown.
        /// </summary>
        int _worldListPage;
        /// <summary>
        /// The world awaiting delete confirmation, the identity token that the confirm button must
        /// present, and whether the host is still deleting.
        /// </summary>
        IxdeZaWorldEntry _pendingDeleteWorld;
        object _deleteConfirmation;
        bool _worldDeletionInFlight;
        /// <summary>
        /// World-pack manager selection and toggles; they live on the shell so they survive the
        /// Rebuild that every click causes.
        /// </summary>
        int _selectedManagerPackIndex;
        bool _managerSurvivalEnabled = true, _managerIsekaiEnabled = true, _managerWorkshopEnabled;
        /// <summary>
        /// Size set by SetCanvasSizeForLayout; when both sides are positive it wins over every
        /// measured size in GetCanvasSafeAreaSize.
        /// </summary>
        Vector2? _canvasSizeOverride;

        /// <summary>
        /// LocaleId.Parse runs on each call; any locale other than vi-VN gives English menu text.
        /// </summary>
        bool MenuVietnamese => _settings.Locale == LocaleId.Parse("vi-VN");
        /// <summary>
        /// Both strings are built by the caller; only the language test picks which one is
        /// returned.
        /// </summary>
        string MenuText(string vietnamese, string english) => MenuVietnamese ? vietnamese : english;

        /// <summary>
        /// Picks the loading world's slot during loading, when one is set, and the last-played slot
        /// otherwise. For a new world _loadingSlot is empty, not null, so the empty slot gives no
        /// saved view and the portal art shows; for RequestOffline the slot is null, so the
        /// last-played view is used.
        /// </summary>
        Texture LoadBackdrop()
        {
            var slot = _model != null && _model.State == IxdeZaLaunchShellState.Loading && _loadingSlot != null
                ? _loadingSlot : _lastPlayedWorldSlot;
            // Before anything loads, the cache slot and the last-played slot are both null, so
            // nothing is loaded and the portal art is returned.
            if (_lastWorldViewSlot != slot)
            {
                // The texture belongs to the shell, so the old one is destroyed before the cache
                // points at a new one.
                if (_lastWorldView != null) DestroyOwnedObject(_lastWorldView);
                _lastWorldView = string.IsNullOrEmpty(slot)
                    ? null
                    : IxdeZaMenuBackdrop.Load(slot);
                _lastWorldViewSlot = slot;
            }
            // With no saved view, the MenuPortal texture from Resources is used instead.
            return _lastWorldView != null
                ? (Texture)_lastWorldView
                : Resources.Load<Texture2D>("IxdeZa/Art/MenuPortal");
        }

        /// <summary>
        /// Called from LateUpdate. It moves the backdrop's UV window only on the main menu and
        /// loading screens, using unscaled time so a paused time scale does not stop it.
        /// </summary>
        void DriftBackdrop()
        {
            if (_backdrop == null || _model == null) return;
            if (_model.State == IxdeZaLaunchShellState.Loading)
            {
                // Sway moves between 0 and 0.06 at 0.003 per second, so one sweep takes 20 seconds
                // and the next sweep runs back.
                var sway = Mathf.PingPong(Time.unscaledTime * 0.003f, 0.06f);
                // The crop shrinks and grows around the centre. At sway 0.06 the window is 0.905
                // wide and 0.94 high, starting at x 0.0475 and y 0.03, which reads as a slow zoom.
                var cut = 0.965f - sway;
                var height = 1f - sway;
                _backdrop.uvRect = new Rect((1f - cut) * 0.5f, (1f - height) * 0.5f, cut, height);
                return;
            }
            if (_model.State != IxdeZaLaunchShellState.MainMenu) return;
            // The sine is mapped to 0 to 1, then scaled to 0 to 0.035, so the 0.965-wide window
            // slides sideways without passing the right edge. One full cycle takes about 126
            // seconds.
            var drift = (Mathf.Sin(Time.unscaledTime * 0.05f) * 0.5f + 0.5f) * BackdropDrift;
            var uv = _backdrop.uvRect;
            _backdrop.uvRect = new Rect(drift, uv.y, uv.width, uv.height);
        }

        /// <summary>
        /// Creates the full-screen backdrop for each rebuild. It is fully bright on the main menu,
        /// dimmed to 0.82 while loading and to 0.45 on every other screen, and only the main menu
        /// adds the dark side shade.
        /// </summary>
        void BuildBackdrop(RectTransform screen)
        {
            var view = CreateObject("World Backdrop", screen, typeof(RawImage), typeof(AspectRatioFitter));
            _backdrop = view.GetComponent<RawImage>();
            _backdrop.texture = LoadBackdrop();
            _backdrop.raycastTarget = false;
            var main = _model.State == IxdeZaLaunchShellState.MainMenu;
            var loading = _model.State == IxdeZaLaunchShellState.Loading;
            _backdrop.color = main
                ? Color.white
                : loading
                    ? new Color(0.82f, 0.82f, 0.82f, 1f)
                    : new Color(0.45f, 0.45f, 0.45f, 1f);
            // Starts with 3.5% of the width cropped, which is the room DriftBackdrop slides
            // within.
            _backdrop.uvRect = new Rect(0, 0, 0.965f, 1f);
            var fit = view.GetComponent<AspectRatioFitter>();
            // EnvelopeParent grows the image until it covers the screen on both axes, cutting off
            // what overflows instead of letterboxing.
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // The ratio uses the cropped width so the shown part keeps its shape. A 1920 by 1080
            // texture gives 1852.8 / 1080, about 1.716; Max(1, height) avoids a divide by zero,
            // and no texture falls back to 16:9.
            fit.aspectRatio = _backdrop.texture != null
                ? _backdrop.texture.width * 0.965f / Mathf.Max(1f, _backdrop.texture.height)
                : 16f / 9f;
            // Loading and the other screens stop here; only the main menu gets the shade behind
            // its column.
            if (!main) return;
            var shade = CreateObject("Backdrop Shade", screen, typeof(RawImage));
            var rect = shade.GetComponent<RectTransform>();
            // The shade covers the left 62% of the screen, the side where the menu column sits.
            rect.anchorMin = Vector2.zero; rect.anchorMax = new Vector2(0.62f, 1f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var panel = shade.GetComponent<RawImage>();
            panel.texture = ShadeTexture();
            // The gradient texture is white with varying alpha, so this color sets its tint while
            // the texture supplies only the fade.
            panel.color = new Color(0.02f, 0.07f, 0.14f, 1f);
            panel.raycastTarget = false;
        }

        /// <summary>
        /// Builds a 128 by 1 horizontal gradient once and caches it. Alpha is 0.9 at the left and
        /// falls to 0 at the right through SmoothStep over u 0.25 to 1, so the left quarter stays
        /// at full darkness.
        /// </summary>
        static Texture2D ShadeTexture()
        {
            if (_shadeTexture != null) return _shadeTexture;
            var t = new Texture2D(128, 1, TextureFormat.RGBA32, false)
            { name = "Menu Shade", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Stored in the static field before the pixels are written; Apply then uploads them.
            _shadeTexture = t;
            for (var x = 0; x < 128; x++)
            {
                var u = x / 127f;
                var darkness = Mathf.Lerp(0.9f, 0f, Mathf.SmoothStep(0.25f, 1f, u));
                _shadeTexture.SetPixel(x, 0, new Color(1f, 1f, 1f, darkness));
            }
            _shadeTexture.Apply();
            return _shadeTexture;
        }

        /// <summary>
        /// Turns the shared panel into a fixed-width column 88 units from the left edge. It fills
        /// the column with title, tagline, continue card and entries, then focuses one of them.
        /// Which entries appear depends on whether a world catalog was configured.
        /// </summary>
        void BuildConceptMainMenu(RectTransform panel)
        {
            panel.anchorMin = new Vector2(0f, 0f);
            panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.sizeDelta = new Vector2(MainMenuColumnWidth, 0f);
            panel.anchoredPosition = new Vector2(88f, 0f);
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            var title = AddPlainText(panel, "IXDEZA", 64, IxdeZaUiTheme.TextBright, 84f);
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            title.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            var titleGlow = title.gameObject.AddComponent<Shadow>();
            titleGlow.effectColor = new Color(IxdeZaUiTheme.SystemBorder.r, IxdeZaUiTheme.SystemBorder.g, IxdeZaUiTheme.SystemBorder.b, 0.55f);
            titleGlow.effectDistance = new Vector2(0f, -3f);
            var tagline = AddPlainText(panel, MenuText("[ HỆ THỐNG ]  Chào mừng trở lại, lữ khách.",
                "[ SYSTEM ]  Welcome back, traveller."), 16, IxdeZaUiTheme.SystemBorder, 26f);
            tagline.font = IxdeZaUiTheme.LoadHeadingFont();
            var tagRim = tagline.gameObject.AddComponent<Outline>();
            tagRim.effectColor = new Color(0.01f, 0.04f, 0.09f, 0.85f);
            tagRim.effectDistance = new Vector2(1.5f, -1.5f);
            AddMenuGap(panel, 18f);
            // Finds the entry to resume: the first catalog world whose slot equals the last-played
            // slot and that can load. Otherwise the card shows no world.
            IxdeZaWorldEntry resume = null;
            for (var i = 0; i < _offlineWorlds.Count; ++i)
            {
                var candidate = _offlineWorlds[i];
                if (candidate.WorldSlot == _lastPlayedWorldSlot && candidate.CanLoad) { resume = candidate; break; }
            }
            var continueButton = BuildContinueCard(panel, resume);
            AddMenuGap(panel, 8f);
            Button openButton;
            // With a catalog, the menu offers the world list and the new-world form. Without one,
            // it offers the single offline launch, a profile reset and multiplayer.
            if (_offlineWorldsConfigured)
            {
                openButton = AddMenuEntry(panel, "Button Open Worlds", MenuText("Thế giới", "Worlds"), () => ShowWorldList());
                // Switches the model to the new-world state and rebuilds, bypassing the catalog
                // checks that the Request methods make.
                AddMenuEntry(panel, "Button Create World", MenuText("Tạo thế giới", "Create world"), () => { _model.ShowNewWorld(); Rebuild(); });
            }
            else
            {
                openButton = AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuOffline.Value,
                    _localization.Resolve(BuiltInLocalizationKeys.MenuOffline), () => RequestOffline());
                AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuNewProfile.Value,
                    _localization.Resolve(BuiltInLocalizationKeys.MenuNewProfile), () => { _model.ShowProfileConfirmation(); Rebuild(); });
                AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuMultiplayer.Value,
                    _localization.Resolve(BuiltInLocalizationKeys.MenuMultiplayer), ShowMultiplayer);
            }
            AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuSettings.Value,
                _localization.Resolve(BuiltInLocalizationKeys.MenuSettings), ShowSettings);
            AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuHelp.Value,
                _localization.Resolve(BuiltInLocalizationKeys.MenuHelp), () => { _model.ShowHelp(); Rebuild(); });
            AddMenuEntry(panel, "Button " + BuiltInLocalizationKeys.MenuQuit.Value,
                _localization.Resolve(BuiltInLocalizationKeys.MenuQuit), () => QuitRequested?.Invoke());
            // Parented to the screen root, not the panel, so the column's layout group does not
            // place it; it is pinned 28 units above the bottom-left corner.
            var version = CreateObject("Version", _screen, typeof(Text)).GetComponent<Text>();
            var versionRect = version.rectTransform;
            versionRect.pivot = new Vector2(0f, 0f);
            versionRect.anchorMin = versionRect.anchorMax = new Vector2(0f, 0f);
            versionRect.anchoredPosition = new Vector2(88f, 28f);
            versionRect.sizeDelta = new Vector2(MainMenuColumnWidth, 24f);
            version.font = UiRoot.BodyFont;
            version.fontSize = 14;
            version.color = IxdeZaUiTheme.TextSecondary;
            version.raycastTarget = false;
            version.text = MenuText("Bản demo ngoại tuyến", "Offline demo") + "  ·  v" + Application.version;
            // The continue card gets focus unless a catalog exists with nothing to resume, when
            // the Worlds entry gets it. SelectForNavigation skips a card that is not interactable,
            // which leaves nothing selected.
            PrimarySelectable = !_offlineWorldsConfigured || resume != null ? continueButton : openButton;
            SelectForNavigation(PrimarySelectable);
        }

        // The resume card shows the world, its content and mode, and the label.
        Button BuildContinueCard(RectTransform panel, IxdeZaWorldEntry last)
        {
            // Named after the continue key, like the other localized entries, so it can be found
            // by that name in the hierarchy.
            var cardObject = CreateObject($"Button {BuiltInLocalizationKeys.MenuContinue.Value}", panel,
                typeof(Image), typeof(Button), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            cardObject.GetComponent<LayoutElement>().preferredHeight = 118f;
            var card = cardObject.GetComponent<RectTransform>();
            IxdeZaUiSystemWindow.Apply(card);
            var innerLayout = cardObject.GetComponent<VerticalLayoutGroup>();
            innerLayout.padding = new RectOffset(26, 22, 14, 14);
            innerLayout.spacing = 2f;
            innerLayout.childControlWidth = innerLayout.childControlHeight = true;
            innerLayout.childForceExpandWidth = true;
            innerLayout.childForceExpandHeight = false;
            innerLayout.childAlignment = TextAnchor.MiddleLeft;
            var button = cardObject.GetComponent<Button>();
            var halo = button.colors;
            halo.normalColor = Color.white;
            // Highlight values above 1 together with colorMultiplier 1.4 let the tint brighten the
            // card past its normal look on hover and focus.
            halo.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            halo.selectedColor = halo.highlightedColor;
            halo.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            halo.disabledColor = new Color(0.7f, 0.7f, 0.7f, 0.8f);
            halo.colorMultiplier = 1.4f;
            button.colors = halo;
            // Listeners run in the order added, so the click sound plays before the launch
            // request.
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            // With a catalog it loads the resume world and does nothing when there is none;
            // without a catalog it starts the single offline launch.
            button.onClick.AddListener(() => { if (_offlineWorldsConfigured) { if (last != null) RequestLoadWorld(last.WorldSlot); } else RequestOffline(); });
            // With a catalog the card works only when a resume world exists; without one, the
            // model's CanContinue decides.
            button.interactable = _offlineWorldsConfigured ? last != null : _model.CanContinue;
            // The label is composed to Unicode Form C before upper-casing, and it is gold when
            // usable and grey when not.
            var label = AddPlainText(card, _localization.Resolve(BuiltInLocalizationKeys.MenuContinue).Normalize().ToUpperInvariant(), 15, button.interactable ? IxdeZaUiTheme.Gold : IxdeZaUiTheme.TextDisabled, 24f);
            label.font = IxdeZaUiTheme.LoadHeadingFont();
            label.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            label.raycastTarget = false;
            string name, detail;
            if (last != null)
            {
                name = last.DisplayName;
                // Worlds on SharedWorldPack show a fixed home-and-other-worlds line instead of the
                // pack label, followed by the mode label.
                detail = (last.Pack == SharedWorldPack ? MenuText("Quê nhà và các thế giới khác", "Home and the other worlds") : GetPackLabel(last.Pack)) + "  ·  " + GetModeLabel(last.Mode);
            }
            else if (_offlineWorldsConfigured)
            {
                name = MenuText("Chưa có chuyến đi nào", "No journey yet");
                detail = MenuText("Tạo một thế giới để bắt đầu.", "Create a world to begin.");
            }
            else
            {
                name = _localization.Resolve(BuiltInLocalizationKeys.MenuOffline);
                detail = string.Empty;
            }
            var nameText = AddPlainText(card, name, 26, button.interactable ? IxdeZaUiTheme.TextBright : IxdeZaUiTheme.TextSecondary, 38f, FontStyle.Bold);
            nameText.raycastTarget = false; nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The detail line is left out when empty, which happens only in the branch without a
            // catalog.
            if (!string.IsNullOrEmpty(detail))
                AddPlainText(card, detail, 14, IxdeZaUiTheme.TextSecondary, 22f).raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Builds a main-menu entry: a sliced plate at 48 units high and 380 wide, a small square
        /// rotated 45 degrees into a diamond at x 22, and a bold label inset 44 units to clear it.
        /// The click sound is added before the caller's action.
        /// </summary>
        Button AddMenuEntry(RectTransform panel, string objectName, string label, UnityAction action)
        {
            var entryObject = CreateObject(objectName, panel, typeof(Image), typeof(Button), typeof(LayoutElement));
            entryObject.GetComponent<LayoutElement>().preferredHeight = MainMenuEntryHeight;
            entryObject.GetComponent<LayoutElement>().preferredWidth = 380f;
            var panelImage = entryObject.GetComponent<Image>();
            panelImage.sprite = IxdeZaUiSprites.Plate;
            panelImage.type = Image.Type.Sliced;
            panelImage.color = Color.white;
            var button = entryObject.GetComponent<Button>();
            var colors = button.colors;
            // The resting plate is the system surface color at 55% alpha, so the backdrop shows
            // through until hover or focus.
            colors.normalColor = new Color(IxdeZaUiTheme.SystemSurface.r, IxdeZaUiTheme.SystemSurface.g, IxdeZaUiTheme.SystemSurface.b, 0.55f);
            colors.highlightedColor = IxdeZaUiTheme.CardBackgroundHover;
            colors.selectedColor = IxdeZaUiTheme.CardBackgroundHover;
            colors.pressedColor = IxdeZaUiTheme.AccentMintDark;
            colors.disabledColor = new Color(0.1f, 0.15f, 0.2f, 0.5f);
            button.colors = colors;
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            button.onClick.AddListener(action);
            var diamondObject = CreateObject("Marker", entryObject.transform, typeof(Image));
            var diamond = diamondObject.GetComponent<RectTransform>();
            diamond.anchorMin = diamond.anchorMax = new Vector2(0f, 0.5f);
            diamond.anchoredPosition = new Vector2(22f, 0f);
            diamond.sizeDelta = new Vector2(8f, 8f);
            diamond.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var diamondImage = diamondObject.GetComponent<Image>();
            diamondImage.color = IxdeZaUiTheme.SystemBorder;
            diamondImage.raycastTarget = false;
            var text = CreateObject("Label", entryObject.transform, typeof(Text)).GetComponent<Text>();
            Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(44f, 0f);
            text.rectTransform.offsetMax = new Vector2(-16f, 0f);
            text.font = UiRoot.BodyFont;
            text.fontSize = 20;
            text.fontStyle = FontStyle.Bold;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.text = label;
            return button;
        }

        /// <summary>
        /// An empty layout child whose preferred height adds vertical space between menu groups.
        /// </summary>
        void AddMenuGap(RectTransform panel, float height)
        {
            var gap = CreateObject("Gap", panel, typeof(LayoutElement));
            gap.GetComponent<LayoutElement>().preferredHeight = height;
        }

        /// <summary>
        /// Keeps an existing draft so a rebuild does not lose edits. The page gets Apply and Cancel
        /// callbacks, and each change pushes the draft's audio settings live so volume can be heard
        /// before applying; CancelSettings restores the saved audio.
        /// </summary>
        void BuildConceptSettings(RectTransform panel)
        {
            if (_settingsDraft == null) _settingsDraft = new IxdeZaClientSettingsDraft(_settings);
            var page = new IxdeZaSettingsPage(panel, _localization, MenuVietnamese,
                _settingsDraft, ApplyDraftSettings, CancelSettings, openKeyBindings: null,
                changed: () => IxdeZaAudioChannel.Apply(_settingsDraft.ToSettings()));
            page.Build();
            PrimarySelectable = page.ApplyButton;
            SelectForNavigation(PrimarySelectable);
        }
        public IxdeZaLaunchShellState State => _model.State;
        public IxdeZaUiRoot UiRoot { get; private set; }
        public EventSystem EventSystem { get; private set; }
        public Selectable PrimarySelectable { get; private set; }
        public IxdeZaLoadingStage LoadingStage => _loadingStage;
        /// <summary>
        /// This is the target fraction, not the eased value the bar currently shows.
        /// </summary>
        public float LoadingProgress => _loadingTarget;

        // Live loading progress. The stage may never move backwards.
        public void ReportLoading(IxdeZaLoadingStage stage, float progress = 0f, string detail = null)
        {
            if (!Enum.IsDefined(typeof(IxdeZaLoadingStage), stage)) return;
            if (stage < _loadingStage) return;
            progress = Mathf.Clamp01(progress);
            if (stage == _loadingStage) progress = Mathf.Max(progress, _loadingStageProgress);
            _loadingStage = stage;
            _loadingStageProgress = progress;
            _loadingDetail = detail;
            var index = (int)stage;
            var begin = LoadingStageStart[index];
            // Guards the index + 1 read; a stage index of 6 reads its start of 1 and ends at 1, so
            // it pins the bar to full.
            var end = index + 1 < LoadingStageStart.Length ? LoadingStageStart[index + 1] : 1f;
            _loadingTarget = Mathf.Max(_loadingTarget, Mathf.Lerp(begin, end, progress));
            // Also runs when no loading screen is built; RefreshLoadingTexts then returns at once.
            RefreshLoadingTexts();
        }

        /// <summary>
        /// Resets every loading field for a new attempt, starting at OpeningSave with zero
        /// progress. It must run before the loading screen is built, because BuildLoading reads
        /// these fields.
        /// </summary>
        void BeginLoading(string worldName, string slot, bool newWorld)
        {
            _loadingWorldName = worldName ?? string.Empty;
            _loadingSlot = slot; _loadingNewWorld = newWorld;
            _loadingStage = IxdeZaLoadingStage.OpeningSave;
            _loadingStageProgress = 0f; _loadingTarget = 0f; _loadingShown = 0f;
            _loadingDetail = null;
            // The first tip comes from the world name's hash, so it changes with the name; the
            // modulo keeps the index inside the five tips.
            _loadingTip = Mathf.Abs(_loadingWorldName.GetHashCode()) % LoadingTips.Length;
            _loadingTipSince = Time.unscaledTime;
        }

        /// <summary>
        /// The title shown for a stage and the step labels' text; any stage value not listed here
        /// reads as ready.
        /// </summary>
        string LoadingStageName(IxdeZaLoadingStage stage) => stage switch
        {
            IxdeZaLoadingStage.OpeningSave => _loadingNewWorld ? MenuText("Tạo thế giới", "Creating the world") : MenuText("Mở thế giới", "Opening the world"),
            IxdeZaLoadingStage.Terrain => MenuText("Xây địa hình", "Shaping the land"),
            IxdeZaLoadingStage.Player => MenuText("Đặt nhân vật", "Placing you"),
            IxdeZaLoadingStage.People => MenuText("Gọi cư dân", "Waking the people"),
            IxdeZaLoadingStage.Structures => MenuText("Dựng công trình", "Raising buildings"),
            IxdeZaLoadingStage.Scenery => MenuText("Vẽ cảnh vật", "Drawing the view"),
            _ => MenuText("Sẵn sàng", "Ready"),
        };

        /// <summary>
        /// Built-in detail line per stage; a non-blank detail passed to ReportLoading is shown
        /// instead.
        /// </summary>
        string LoadingStageDetail(IxdeZaLoadingStage stage) => stage switch
        {
            IxdeZaLoadingStage.OpeningSave => _loadingNewWorld ? MenuText("Gieo hạt giống và quy luật của thế giới mới", "Sowing the seed and laws of a new world") : MenuText("Đọc bản lưu và quy luật của thế giới", "Reading the save and the laws of the world"),
            IxdeZaLoadingStage.Terrain => MenuText("Đất, đá, nước và cây quanh chỗ bạn đứng", "Ground, stone, water and trees around you"),
            IxdeZaLoadingStage.Player => MenuText("Tìm chỗ đứng vững cho bạn", "Finding solid ground for you"),
            IxdeZaLoadingStage.People => MenuText("Nhân vật, sinh vật và kỹ năng", "Characters, creatures and skills"),
            IxdeZaLoadingStage.Structures => MenuText("Nhà cửa và thành trì gần bạn", "Houses and walls near you"),
            IxdeZaLoadingStage.Scenery => MenuText("Dựng hết cảnh vật trong tầm nhìn, mọi hướng", "Building everything in sight, every way you look"),
            _ => MenuText("Cánh cổng đã mở", "The gate is open"),
        };

        /// <summary>
        /// The index wraps by modulo, so any non-negative count is valid; part 0 is the Vietnamese
        /// text and part 1 the English.
        /// </summary>
        string LoadingTipText(int index)
        {
            var parts = LoadingTips[index % LoadingTips.Length].Split('|');
            return MenuText("Mẹo · ", "Tip · ") + (MenuVietnamese ? parts[0] : parts[1]);
        }

        // The loading screen: the saved world's last view over a floor that
        // fades into the sky, with the name, the stage and a step row over it.
        void BuildLoading(RectTransform panel)
        {
            // The loading screen places every child by hand with Place, so the panel's vertical
            // layout is switched off and the panel is stretched to fill the screen.
            var layout = panel.GetComponent<VerticalLayoutGroup>();
            if (layout != null) layout.enabled = false;
            Stretch(panel);
            var shadeObject = CreateObject("Loading Shade", panel, typeof(RawImage));
            var shade = shadeObject.GetComponent<RectTransform>();
            // The floor gradient covers the bottom 55% of the screen, under the step window and
            // text.
            shade.anchorMin = Vector2.zero; shade.anchorMax = new Vector2(1f, 0.55f);
            shade.offsetMin = shade.offsetMax = Vector2.zero;
            var floor = shadeObject.GetComponent<RawImage>();
            floor.texture = FloorShadeTexture();
            floor.color = new Color(0.02f, 0.06f, 0.12f, 1f);
            floor.raycastTarget = false;
            var notice = LoadingText(panel, "Loading Notice", 16, IxdeZaUiTheme.SystemBorder,
                TextAnchor.UpperLeft, IxdeZaUiTheme.LoadHeadingFont());
            // Place pins the top-left corner, so negative y moves down from the top: the notice
            // sits 64 units down and 88 in.
            Place(notice.rectTransform, new Vector2(0f, 1f), new Vector2(88f, -64f), new Vector2(900f, 26f));
            notice.text = _loadingNewWorld
                ? MenuText("[ HỆ THỐNG ]  Một thế giới mới đang hình thành", "[ SYSTEM ]  A new world is taking shape")
                : MenuText("[ HỆ THỐNG ]  Cánh cổng đang mở tới", "[ SYSTEM ]  The gate is opening to");
            AddRim(notice);
            var name = LoadingText(panel, "Loading World Name", 46, IxdeZaUiTheme.TextBright,
                TextAnchor.UpperLeft, IxdeZaUiTheme.LoadHeadingFont());
            Place(name.rectTransform, new Vector2(0f, 1f), new Vector2(88f, -94f), new Vector2(1100f, 64f));
            name.text = string.IsNullOrWhiteSpace(_loadingWorldName)
                ? MenuText("Thế giới", "The world")
                : _loadingWorldName.Trim();
            name.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            AddRim(name);

            // Window width is the safe-area width minus 96, held between 320 and 1120. A 1024-wide
            // area gives 928, and a 1280-wide area is capped at 1120.
            var availableSize = GetCanvasSafeAreaSize();
            var panelObject = CreateObject("Loading Window", panel, typeof(Image));
            var window = panelObject.GetComponent<RectTransform>();
            var pinned = new Vector2(0.5f, 0f);
            window.anchorMin = window.anchorMax = pinned;
            window.pivot = new Vector2(0.5f, 0f);
            var width = Mathf.Min(1120f, Mathf.Max(320f, availableSize.x - 96f));
            window.sizeDelta = new Vector2(width, 196f);
            // Anchored to the bottom centre and lifted 48 units.
            window.anchoredPosition = new Vector2(0f, MainMenuEntryHeight);
            IxdeZaUiSystemWindow.Apply(window);
            // Leaves PanelMargin (32) on each side for the step row, rule, texts, bar and tip.
            var innerWidth = width - 64f;
            _loadingMarkers = new Image[6];
            _loadingLabels = new Text[6];
            for (var i = 0; i < 6; i++)
            {
                // The six steps share the inner width equally. With width 928, inner is 864 and
                // each cell is 144, so step 2 starts at 32 + 288 = 320; its marker sits at +7 and
                // its label at +22, with a width of 114.
                var cell = PanelMargin + i * (innerWidth / 6f);
                var markerObject = CreateObject($"Loading Step {i}", window, typeof(Image));
                var marker = markerObject.GetComponent<RectTransform>();
                Place(marker, new Vector2(0f, 1f), new Vector2(cell + 7f, -31f), new Vector2(12f, 12f));
                marker.pivot = new Vector2(0.5f, 0.5f);
                marker.localRotation = Quaternion.Euler(0f, 0f, 45f);
                _loadingMarkers[i] = markerObject.GetComponent<Image>();
                _loadingMarkers[i].raycastTarget = false;
                var label = LoadingText(window, $"Loading Step Label {i}", 14, IxdeZaUiTheme.TextSecondary,
                    TextAnchor.MiddleLeft, IxdeZaUiTheme.LoadHeadingFont());
                Place(label.rectTransform, new Vector2(0f, 1f), new Vector2(cell + 22f, -20f), new Vector2(innerWidth / 6f - 30f, 22f));
                // Labels stage values 0 to 5 in order, the same indexes AnimateLoading compares
                // with the current stage.
                label.text = LoadingStageName((IxdeZaLoadingStage)i).ToUpperInvariant();
                _loadingLabels[i] = label;
            }
            var railObject = CreateObject("Loading Steps Rule", window, typeof(Image));
            Place(railObject.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(PanelMargin, -52f), new Vector2(innerWidth, 1f));
            var rail = railObject.GetComponent<Image>();
            rail.color = IxdeZaUiTheme.SystemDivider;
            rail.raycastTarget = false;
            _loadingTitle = LoadingText(window, "Loading Stage Title", 26, IxdeZaUiTheme.Gold,
                TextAnchor.MiddleLeft, IxdeZaUiTheme.LoadHeadingFont());
            // The text row splits the inner width into 40% for the stage title, 45% for the detail
            // and 15% for the percentage, all at 64 units down.
            Place(_loadingTitle.rectTransform, new Vector2(0f, 1f), new Vector2(PanelMargin, -64f), new Vector2(innerWidth * 0.4f, 38f));
            _loadingDetailText = LoadingText(window, "Loading Stage Detail", 16, IxdeZaUiTheme.TextPrimary,
                TextAnchor.MiddleLeft, UiRoot.BodyFont);
            Place(_loadingDetailText.rectTransform, new Vector2(0f, 1f), new Vector2(PanelMargin + innerWidth * 0.4f, -64f), new Vector2(innerWidth * 0.45f, 38f));
            _loadingPercent = LoadingText(window, "Loading Percent", 26, IxdeZaUiTheme.TextBright,
                TextAnchor.MiddleRight, IxdeZaUiTheme.LoadHeadingFont());
            Place(_loadingPercent.rectTransform, new Vector2(0f, 1f), new Vector2(PanelMargin + innerWidth * 0.85f, -64f), new Vector2(innerWidth * 0.15f, 38f));
            var trackObject = CreateObject("Loading Progress Track", window, typeof(Image));
            Place(trackObject.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(PanelMargin, -110f),
                new Vector2(innerWidth, 12f));
            var track = trackObject.GetComponent<Image>();
            track.color = IxdeZaUiTheme.StatTrack;
            track.raycastTarget = false;
            var borderObject = CreateObject("Border", trackObject.transform, typeof(Image));
            // Negative padding makes the border 2 units larger than the track on every side.
            Stretch(borderObject.GetComponent<RectTransform>(), -2f, -2f);
            var border = borderObject.GetComponent<Image>();
            border.sprite = IxdeZaUiSprites.Border;
            border.type = Image.Type.Sliced;
            border.color = IxdeZaUiTheme.HudBorder;
            border.raycastTarget = false;
            var fillObject = CreateObject("Loading Progress Fill", trackObject.transform, typeof(Image));
            _loadingFill = fillObject.GetComponent<RectTransform>();
            _loadingFill.anchorMin = Vector2.zero;
            // The fill's right anchor is the shown fraction; starting from _loadingShown keeps the
            // bar where it was when a rebuild happens mid-load.
            _loadingFill.anchorMax = new Vector2(_loadingShown, 1f);
            _loadingFill.offsetMin = _loadingFill.offsetMax = Vector2.zero;
            var fill = fillObject.GetComponent<Image>();
            fill.color = IxdeZaUiTheme.SystemBorder;
            fill.raycastTarget = false;
            var sheenObject = CreateObject("Sheen", fillObject.transform, typeof(Image));
            var sheen = sheenObject.GetComponent<RectTransform>();
            // The sheen covers the top half of the fill and lightens it.
            sheen.anchorMin = new Vector2(0f, 0.5f);
            sheen.anchorMax = Vector2.one;
            sheen.offsetMin = sheen.offsetMax = Vector2.zero;
            var glow = sheenObject.GetComponent<Image>();
            glow.color = new Color(1f, 1f, 1f, 0.28f);
            glow.raycastTarget = false;
            _loadingTipText = LoadingText(window, "Loading Tip", 15, IxdeZaUiTheme.TextSecondary,
                TextAnchor.MiddleLeft, UiRoot.BodyFont);
            Place(_loadingTipText.rectTransform, new Vector2(0f, 1f), new Vector2(PanelMargin, -138f), new Vector2(innerWidth, 40f));
            RefreshLoadingTexts();
            // A zero time step paints the colors, percentage and fill for the first frame without
            // moving the bar.
            AnimateLoading(0f);
        }

        /// <summary>
        /// Does nothing when no loading screen is built. It rewrites the stage title, the detail (a
        /// reported detail wins over the built-in one) and the tip.
        /// </summary>
        void RefreshLoadingTexts()
        {
            if (_loadingTitle == null) return;
            _loadingTitle.text = LoadingStageName(_loadingStage);
            _loadingDetailText.text = string.IsNullOrWhiteSpace(_loadingDetail)
                ? LoadingStageDetail(_loadingStage) : _loadingDetail;
            _loadingTipText.text = LoadingTipText(_loadingTip);
        }

        /// <summary>
        /// Runs every LateUpdate, only while a loading screen exists and the state is Loading. It
        /// creeps the target inside the current stage, eases the shown value toward it, colors the
        /// steps and rotates tips.
        /// </summary>
        void AnimateLoading(float deltaTime)
        {
            if (_loadingFill == null || _model == null
                || _model.State != IxdeZaLaunchShellState.Loading) return;
            // Within the current stage the bar trickles toward that
            // stage's own ceiling, so a long stage never reads as frozen.
            var index = (int)_loadingStage;
            // The ceiling is where the next stage starts, or 1 for the last index.
            var ceiling = index + 1 < LoadingStageStart.Length ? LoadingStageStart[index + 1] : 1f;
            // The creep may go at most 60% of the remaining distance to the stage end, so it
            // approaches that end but does not reach it until the next stage is reported.
            var stageCeiling = Mathf.Lerp(_loadingTarget, ceiling, 0.6f);
            // The target creeps 0.004 per second, limited by stageCeiling, and the Max terms keep
            // it from dropping. For example, at 0.42 in stage index 2 the limit is 0.456, and one
            // second moves the target to 0.424.
            _loadingTarget = Mathf.Min(Mathf.Max(_loadingTarget, _loadingTarget + deltaTime * 0.004f),
                Mathf.Max(_loadingTarget, stageCeiling));
            // The shown value closes four times the gap per second, but moves at least 0.002 per
            // frame. A 0.1 gap at a 0.016 s frame moves 0.0064.
            _loadingShown = Mathf.MoveTowards(_loadingShown, _loadingTarget,
                Mathf.Max(0.002f, (_loadingTarget - _loadingShown) * 4f * deltaTime));
            _loadingFill.anchorMax = new Vector2(Mathf.Clamp01(_loadingShown), 1f);
            // Floored, so 100% shows only when the shown value reaches 1.
            _loadingPercent.text = $"{Mathf.FloorToInt(_loadingShown * 100f)}%";
            // Pulse swings between 0.1 and 1 at 4 radians per second and drives the current step's
            // color and scale.
            var pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
            for (var i = 0; i < 6; i++)
            {
                // Steps below the current index show success, the current step pulses gold and
                // grows up to 1.18 times, and later steps stay faint; a stage index of 6 or more
                // marks all six as reached.
                var reached = i < index;
                var current = i == index;
                _loadingMarkers[i].color = reached
                    ? IxdeZaUiTheme.Success
                    : current ? Color.Lerp(IxdeZaUiTheme.Gold, IxdeZaUiTheme.TextBright, pulse * 0.35f)
                        : new Color(0.56f, 0.72f, 0.84f, 0.35f);
                var scale = current ? 1f + 0.18f * pulse : 1f;
                _loadingMarkers[i].rectTransform.localScale = new Vector3(scale, scale, 1f);
                _loadingLabels[i].color = reached ? IxdeZaUiTheme.Success
                    : current ? IxdeZaUiTheme.Gold
                        : new Color(0.56f, 0.72f, 0.84f, 0.55f);
            }
            // After LoadingTipSeconds of unscaled time, the tip advances and wraps back to the
            // first.
            if (Time.unscaledTime - _loadingTipSince >= LoadingTipSeconds)
            {
                _loadingTipSince = Time.unscaledTime;
                _loadingTip = (_loadingTip + 1) % LoadingTips.Length;
                _loadingTipText.text = LoadingTipText(_loadingTip);
            }
        }

        /// <summary>
        /// Called by every Rebuild before the new screen is built, so the loading methods never
        /// write to widgets of a destroyed screen.
        /// </summary>
        void ClearLoadingView()
        {
            _loadingFill = null; _loadingTitle = null; _loadingDetailText = null;
            _loadingPercent = null; _loadingTipText = null;
            _loadingMarkers = null; _loadingLabels = null;
        }

        /// <summary>
        /// Text for the loading screen. A null font falls back to the body font, lines wrap across
        /// and are cut off at the bottom, rich text is off and the text does not block clicks.
        /// </summary>
        Text LoadingText(RectTransform parent, string name, int size, Color color,
            TextAnchor alignment, Font font)
        {
            var text = CreateObject(name, parent, typeof(Text)).GetComponent<Text>();
            text.font = font != null ? font : UiRoot.BodyFont;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.supportRichText = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Anchors both corners to one point and uses a top-left pivot, so position is the offset
        /// of the top-left corner from that anchor and size is the absolute size.
        /// </summary>
        static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        // The abyss rim that keeps a label readable over a bright peak.
        static void AddRim(Text text)
        {
            var rim = text.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(0.01f, 0.04f, 0.09f, 0.85f);
            rim.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// Builds a 1 by 128 vertical gradient once and caches it. Unity rows start at the bottom,
        /// so row 0 has alpha 0.92 and row 127 has alpha 0; at row 64 the SmoothStep value is about
        /// 0.506, giving alpha about 0.455.
        /// </summary>
        static Texture2D FloorShadeTexture()
        {
            if (_floorShadeTexture != null) return _floorShadeTexture;
            var texture = new Texture2D(1, 128, TextureFormat.RGBA32, false)
                { name = "Loading Shade", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Cached before filling; Apply then uploads the pixels.
            _floorShadeTexture = texture;
            for (var y = 0; y < 128; y++)
            {
                var floor = y / 127f;
                // Transparent at the sky line, dark where the text sits.
                texture.SetPixel(0, y, new Color(1f, 1f, 1f,
                    Mathf.Lerp(0.92f, 0f, Mathf.SmoothStep(0f, 1f, floor))));
            }
            texture.Apply();
            return _floorShadeTexture;
        }

        /// <summary>
        /// Raised by RequestOffline with the offline kind and by TryRequestClient with the client
        /// kind, each after the screen has already switched.
        /// </summary>
        public event Action<IxdeZaLaunchRequest> LaunchRequested;
        /// <summary>
        /// Raised by RequestNewWorld and RequestLoadWorld after the loading screen is built, so a
        /// handler may call ReportLoading or ShowWorldLaunchFailure straight away.
        /// </summary>
        public event Action<IxdeZaOfflineWorldRequest> OfflineWorldRequested;
        /// <summary>
        /// Carries the slot being deleted. The host is expected to answer with
        /// ShowWorldDeletionResult or ShowWorldDeletionFailure, since the shell stays locked until
        /// one of them runs.
        /// </summary>
        public event Action<string> WorldDeletionRequested;
        /// <summary>
        /// Raised by the retry button after the shell has switched to the connecting screen.
        /// </summary>
        public event Action RetryRequested;
        /// <summary>
        /// When nothing listens, RequestCancel returns to the main menu itself.
        /// </summary>
        public event Action CancelRequested;
        /// <summary>
        /// Raised by the quit entries on the main menu and the failure screens.
        /// </summary>
        public event Action QuitRequested;

        /// <summary>
        /// Stores the size, resizes the canvas and safe area to it when the UI root exists, and
        /// rebuilds so every size-based layout is computed again.
        /// </summary>
        public void SetCanvasSizeForLayout(Vector2 size)
        {
            _canvasSizeOverride = size;
            if (UiRoot != null)
            {
                var canvasRect = UiRoot.Canvas.transform as RectTransform;
                if (canvasRect != null) canvasRect.sizeDelta = size;
                if (UiRoot.SafeArea != null) UiRoot.SafeArea.sizeDelta = size;
            }
            Rebuild();
        }

        /// <summary>
        /// Returns the first usable size in this order: the override, the safe-area rect, then its
        /// sizeDelta, the screen rect, the canvas rect, then its sizeDelta, and the scaler's
        /// reference resolution; 1920 by 1080 is the last resort. A source counts only when both
        /// sides are positive, so a zero-sized rect falls through.
        /// </summary>
        Vector2 GetCanvasSafeAreaSize()
        {
            if (_canvasSizeOverride.HasValue && _canvasSizeOverride.Value.x > 0f && _canvasSizeOverride.Value.y > 0f)
                return _canvasSizeOverride.Value;
            if (UiRoot != null && UiRoot.SafeArea != null)
            {
                var safeRect = UiRoot.SafeArea.rect;
                if (safeRect.width > 0f && safeRect.height > 0f) return new Vector2(safeRect.width, safeRect.height);
                var safeSize = UiRoot.SafeArea.sizeDelta;
                if (safeSize.x > 0f && safeSize.y > 0f) return safeSize;
            }
            if (_screen != null)
            {
                var screenRect = _screen.rect;
                if (screenRect.width > 0f && screenRect.height > 0f) return new Vector2(screenRect.width, screenRect.height);
            }
            if (UiRoot != null && UiRoot.Canvas != null)
            {
                var canvasRect = UiRoot.Canvas.transform as RectTransform;
                if (canvasRect != null)
                {
                    var rect = canvasRect.rect;
                    if (rect.width > 0f && rect.height > 0f) return new Vector2(rect.width, rect.height);
                    var canvasSize = canvasRect.sizeDelta;
                    if (canvasSize.x > 0f && canvasSize.y > 0f) return canvasSize;
                }
            }
            if (UiRoot != null && UiRoot.CanvasScaler != null)
            {
                var reference = UiRoot.CanvasScaler.referenceResolution;
                if (reference.x > 0f && reference.y > 0f) return reference;
            }
            return new Vector2(1920f, 1080f);
        }

        /// <summary>
        /// Checks the three required arguments, then creates the GameObject and keeps it across
        /// scene loads in play mode. Initialize builds the first screen at once, so the shell is
        /// visible when Create returns. hasProfile goes to the model.
        /// </summary>
        public static IxdeZaLaunchShell Create(ActiveWorldPackSet activePack,
            IxdeZaClientSettings settings, IxdeZaClientSettingsRepository settingsRepository,
            bool hasProfile)
        {
            if (activePack == null) throw new ArgumentNullException(nameof(activePack));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (settingsRepository == null) throw new ArgumentNullException(nameof(settingsRepository));
            var objectValue = new GameObject("IxdeZa Launch Shell", typeof(IxdeZaLaunchShell));
            if (Application.isPlaying) DontDestroyOnLoad(objectValue);
            var shell = objectValue.GetComponent<IxdeZaLaunchShell>();
            shell.Initialize(activePack, settings, settingsRepository, hasProfile);
            return shell;
        }

        public void ShowWorldPackManager()
        {
            _model.ShowWorldPackManager();
            Rebuild();
        }

        public void ShowHelp()
        {
            _model.ShowHelp();
            Rebuild();
        }

        public void ShowMainMenu()
        {
            _model.ShowMainMenu();
            Rebuild();
        }

        /// <summary>
        /// Starts a fresh draft from the current settings, so edits left unapplied from an earlier
        /// visit are dropped.
        /// </summary>
        public void ShowSettings()
        {
            ResetDraftSettings();
            _model.ShowSettings();
            Rebuild();
        }

        public void ShowMultiplayer()
        {
            _model.ShowMultiplayer();
            Rebuild();
        }

        /// <summary>
        /// Switches to the failure screen that offers retry, cancel and quit.
        /// </summary>
        public void ShowConnectionFailure(string details = null)
        {
            _model.ShowConnectionFailure();
            Rebuild();
        }

        /// <summary>
        /// Switches to the screen with the generic error text, a back button and quit.
        /// </summary>
        public void ShowFatalError(string details = null)
        {
            _model.ShowFatalError();
            Rebuild();
        }

        /// <summary>
        /// Checks the whole list before changing anything, so a null entry or duplicate slot
        /// (ordinal comparison) throws and keeps the old catalog. Then it copies the list, marks
        /// the catalog configured and resets deletion state, notices, the new-world form defaults
        /// and the page before showing the main menu.
        /// </summary>
        public void ConfigureOfflineWorlds(System.Collections.Generic.IReadOnlyList<IxdeZaWorldEntry> worlds,
            string lastPlayedWorldSlot = null)
        {
            if (worlds == null) throw new ArgumentNullException(nameof(worlds));
            var configuredWorlds = new System.Collections.Generic.List<IxdeZaWorldEntry>(worlds.Count);
            var slots = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < worlds.Count; ++index)
            {
                var entry = worlds[index];
                if (entry == null) throw new ArgumentException("The world catalog cannot contain null entries.", nameof(worlds));
                if (!slots.Add(entry.WorldSlot)) throw new ArgumentException("The world catalog cannot contain duplicate slots.", nameof(worlds));
                configuredWorlds.Add(entry);
            }
            _offlineWorlds.Clear();
            _offlineWorlds.AddRange(configuredWorlds);
            // A passed slot wins; otherwise the stored preference is read, and empty means nothing
            // to resume.
            _offlineWorldsConfigured = true; _lastPlayedWorldSlot = lastPlayedWorldSlot ?? PlayerPrefs.GetString(LastWorldPreferenceKey, string.Empty);
            _pendingDeleteWorld = null; _deleteConfirmation = null; _worldDeletionInFlight = false; _worldListNotice = string.Empty;
            _pendingCharacterName = string.Empty;
            _pendingWorldName = string.Empty;
            _selectedNewWorldPack = IxdeZaBuiltInPack.BuiltInIsekai;
            _selectedNewWorldMode = WorldGameplayMode.Standard;
            _selectedNewWorldInfinite = true;
            _worldLaunchFailureMessage = string.Empty;
            _worldListPage = 0; _model.ShowMainMenu(); Rebuild();
        }

        /// <summary>
        /// Throws without a catalog and does nothing while a deletion is running. It drops any
        /// pending deletion and clamps the page. For example, 9 worlds at 4 per page make 3 pages,
        /// so page 5 becomes page 2, and an empty catalog still counts as 1 page.
        /// </summary>
        public void ShowWorldList()
        {
            EnsureOfflineWorldsConfigured();
            if (_worldDeletionInFlight) return;
            _pendingDeleteWorld = null; _deleteConfirmation = null;
            var pageCount = Math.Max(1, (_offlineWorlds.Count + WorldsPerPage - 1) / WorldsPerPage);
            _worldListPage = Math.Max(0, Math.Min(_worldListPage, pageCount - 1));
            _model.ShowWorldList(); Rebuild();
        }

        /// <summary>
        /// Only accepted on the world list with no deletion running. The slot must match a catalog
        /// entry exactly (no trimming) or it throws; the confirmation screen is then built around
        /// the new token.
        /// </summary>
        public void RequestDeleteWorld(string slot)
        {
            EnsureOfflineWorldsConfigured();
            if (State != IxdeZaLaunchShellState.WorldList || _worldDeletionInFlight) return;
            _pendingDeleteWorld = _offlineWorlds.Find(entry => string.Equals(entry.WorldSlot, slot, StringComparison.Ordinal));
            if (_pendingDeleteWorld == null) throw new ArgumentException("The world is no longer in the catalog.", nameof(slot));
            // A fresh identity dies with this confirmation: a stored copy of
            // an older confirmation holds another identity and cannot match.
            _deleteConfirmation = new object();
            _model.ShowWorldDeletionConfirmation();
            Rebuild();
        }

        /// <summary>
        /// ConfigureOfflineWorlds resets the page to zero, so the old page is put back afterwards
        /// and ShowWorldList clamps it. For example, deleting the only world on page 2 of 5 leaves
        /// 4 worlds and returns to page 1; the success notice is set after the reset clears it.
        /// </summary>
        public void ShowWorldDeletionResult(System.Collections.Generic.IReadOnlyList<IxdeZaWorldEntry> worlds)
        {
            var page = _worldListPage;
            ConfigureOfflineWorlds(worlds);
            _worldListPage = page;
            _worldListNotice = "Đã xóa thế giới.";
            ShowWorldList();
        }

        /// <summary>
        /// Clearing the in-flight flag lets ShowWorldList proceed. The rebuilt list has fresh,
        /// interactable buttons and shows the message as its notice.
        /// </summary>
        public void ShowWorldDeletionFailure(string message)
        {
            _worldDeletionInFlight = false;
            _worldListNotice = message;
            ShowWorldList();
        }

        /// <summary>
        /// Acts only on the confirmation screen with a pending world, no deletion running, and a
        /// token that is the current one by reference; a button from an earlier confirmation passes
        /// a different object and is ignored. Without a listener it reports failure instead of
        /// waiting forever.
        /// </summary>
        void ConfirmWorldDeletion(object confirmation)
        {
            if (State != IxdeZaLaunchShellState.WorldDeletionConfirmation || _pendingDeleteWorld == null || _worldDeletionInFlight || confirmation == null || confirmation != _deleteConfirmation) return;
            if (WorldDeletionRequested == null) { ShowWorldDeletionFailure("Chức năng xóa thế giới chưa sẵn sàng."); return; }
            _worldDeletionInFlight = true;
            // Every button under the shell is disabled until the host answers, so nothing else can
            // start while the save is removed.
            foreach (var button in GetComponentsInChildren<Button>()) button.interactable = false;
            WorldDeletionRequested(_pendingDeleteWorld.WorldSlot);
        }


        /// <summary>
        /// Returns true when it handled the key by going back. It declines on the main menu,
        /// loading, connecting and failure screens, and while a deletion is running; settings go
        /// back through CancelSettings so the audio preview is undone.
        /// </summary>
        public bool HandleEscape()
        {
            if (_model == null) return false;
            switch (State)
            {
                case IxdeZaLaunchShellState.WorldDeletionConfirmation:
                    if (!_worldDeletionInFlight) { ShowWorldList(); return true; }
                    return false;
                case IxdeZaLaunchShellState.Settings: CancelSettings(); return true;
                case IxdeZaLaunchShellState.NewWorld:
                    if (_offlineWorldsConfigured) ShowWorldList(); else ShowMainMenu();
                    return true;
                case IxdeZaLaunchShellState.ProfileConfirmation:
                case IxdeZaLaunchShellState.MultiplayerSetup:
                case IxdeZaLaunchShellState.Help:
                case IxdeZaLaunchShellState.WorldPackManager:
                    ShowMainMenu(); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Polls the Input System keyboard each frame; with no keyboard attached, Escape is not
        /// handled.
        /// </summary>
        void Update()
        {
            if (_model == null) return;
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                HandleEscape();
        }
        /// <summary>
        /// Requires a catalog. A blank message becomes the built-in Vietnamese text, other messages
        /// are trimmed, and the failure screen leads back to the world list.
        /// </summary>
        public void ShowWorldLaunchFailure(string message)
        {
            EnsureOfflineWorldsConfigured();
            _worldLaunchFailureMessage = string.IsNullOrWhiteSpace(message) ? "Không thể mở thế giới. Vui lòng thử lại." : message.Trim();
            _model.ShowWorldLaunchFailure(); Rebuild();
        }

        /// <summary>
        /// Blocked while a deletion runs or is being confirmed, and ignored while already loading.
        /// The request carries the pending character name; the loading screen is built before
        /// OfflineWorldRequested is raised, and its empty slot makes the backdrop show the portal
        /// art.
        /// </summary>
        public void RequestNewWorld(string name, IxdeZaBuiltInPack pack,
            WorldGameplayMode mode = WorldGameplayMode.Standard, bool infinite = true,
            ContentKey? presetKey = null)
        {
            EnsureOfflineWorldsConfigured();
            if (_worldDeletionInFlight || State == IxdeZaLaunchShellState.WorldDeletionConfirmation) return;
            var request = new IxdeZaOfflineWorldRequest(IxdeZaOfflineWorldAction.New, name, null, pack, mode, infinite, presetKey, _pendingCharacterName);
            // No second request while one is already in flight.
            if (_model.State == IxdeZaLaunchShellState.Loading) return;
            // Kept so the form shows the same name if the shell returns to it.
            _pendingWorldName = request.WorldName;
            BeginLoading(request.WorldName, string.Empty, true);
            _model.ShowLoading(); Rebuild();
            OfflineWorldRequested?.Invoke(request);
        }

        /// <summary>
        /// Requires a catalog and the same idle state as RequestNewWorld. The slot is trimmed and
        /// must be non-empty, listed and loadable, else it throws; the request keeps the entry's
        /// pack and mode, is always infinite, and has no preset or character name.
        /// </summary>
        public void RequestLoadWorld(string slot)
        {
            EnsureOfflineWorldsConfigured();
            if (_worldDeletionInFlight || State == IxdeZaLaunchShellState.WorldDeletionConfirmation) return;
            var normalizedSlot = string.IsNullOrWhiteSpace(slot) ? string.Empty : slot.Trim();
            if (normalizedSlot.Length == 0) throw new ArgumentException("A saved-world slot is required.", nameof(slot));
            IxdeZaWorldEntry entry = null;
            for (var index = 0; index < _offlineWorlds.Count; ++index)
            {
                if (string.Equals(_offlineWorlds[index].WorldSlot, normalizedSlot, StringComparison.Ordinal)) { entry = _offlineWorlds[index]; break; }
            }
            if (entry == null) throw new ArgumentException("The saved world is not present in the configured catalog.", nameof(slot));
            if (!entry.CanLoad) throw new InvalidOperationException("The selected saved world cannot be loaded.");
            var request = new IxdeZaOfflineWorldRequest(IxdeZaOfflineWorldAction.Load, null, entry.WorldSlot,
                entry.Pack, entry.Mode, true, null, null);
            if (_model.State == IxdeZaLaunchShellState.Loading) return;
            // Passing the slot lets the loading backdrop show that world's saved view.
            BeginLoading(entry.DisplayName, entry.WorldSlot, false);
            _model.ShowLoading(); Rebuild();
            OfflineWorldRequested?.Invoke(request);
        }

        /// <summary>
        /// Runs without the catalog or already-loading checks. The loading title is empty with a
        /// catalog and the built-in world name without one; the null slot keeps the last-played
        /// backdrop; resetProfile also selects the new-world wording. The request uses the Isekai
        /// pack, no address and port 0.
        /// </summary>
        public void RequestOffline(bool resetProfile = false)
        {
            BeginLoading(_offlineWorldsConfigured ? string.Empty : "Isekai", null, resetProfile);
            _model.ShowLoading(); Rebuild();
            LaunchRequested?.Invoke(new IxdeZaLaunchRequest(IxdeZaLaunchKind.Offline, IxdeZaBuiltInPack.BuiltInIsekai, null, 0, resetProfile));
        }

        /// <summary>
        /// The address must be non-blank after trimming. NumberStyles.None rejects signs, spaces
        /// and separators, so " 7770" fails; ushort limits the port to 65535, and 0 is refused. On
        /// failure the connection-failure screen shows and false is returned.
        /// </summary>
        public bool TryRequestClient(string address, string portText)
        {
            var normalizedAddress = string.IsNullOrWhiteSpace(address) ? string.Empty : address.Trim();
            if (normalizedAddress.Length == 0 || !ushort.TryParse(
                    portText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var port)
                || port == 0)
            {
                ShowConnectionFailure();
                return false;
            }
            // The trimmed address is stored for the connecting message before the rebuild that
            // shows it.
            _model.ShowConnecting(); _pendingAddress = normalizedAddress; Rebuild();
            LaunchRequested?.Invoke(new IxdeZaLaunchRequest(
                IxdeZaLaunchKind.Client, IxdeZaBuiltInPack.BuiltInIsekai, normalizedAddress, port));
            return true;
        }

        /// <summary>
        /// Joins the text of active Text components under the shell, in hierarchy order, one per
        /// line, skipping empty ones.
        /// </summary>
        public string GetVisibleText()
        {
            var texts = GetComponentsInChildren<Text>(false);
            var value = new StringBuilder();
            for (var index = 0; index < texts.Length; ++index)
            {
                if (string.IsNullOrEmpty(texts[index].text)) continue;
                if (value.Length > 0) value.Append('\n');
                value.Append(texts[index].text);
            }
            return value.ToString();
        }

        /// <summary>
        /// Hands the cursor to gameplay locked and hidden, and stops OnDestroy from restoring the
        /// earlier cursor state. Destruction is deferred in play mode.
        /// </summary>
        public void Dismiss()
        {
            _restoreCursorOnDestroy = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            DestroyOwnedObject(gameObject);
        }

        /// <summary>
        /// After this, OnDestroy leaves a shell-created EventSystem in place for whoever keeps it.
        /// </summary>
        public void ReleaseEventSystemOwnership() => _ownsEventSystem = false;

        /// <summary>
        /// Unlike Dismiss, this leaves cursor restoring on, so OnDestroy puts back the cursor
        /// captured at start.
        /// </summary>
        public void Close() => DestroyOwnedObject(gameObject);

        /// <summary>
        /// Order matters here. Settings are applied to audio and display first, the model and
        /// localization are built, and the cursor is captured before being unlocked. The
        /// EventSystem is found or made before Rebuild, so the first screen can set focus.
        /// </summary>
        void Initialize(ActiveWorldPackSet activePack, IxdeZaClientSettings settings,
            IxdeZaClientSettingsRepository settingsRepository, bool hasProfile)
        {
            _activePack = activePack;
            _settings = settings;
            IxdeZaAudioChannel.Apply(settings);
            IxdeZaDisplaySettings.Apply(settings);
            _settingsRepository = settingsRepository;
            _model = new IxdeZaLaunchShellModel(hasProfile);
            _localization = new LocalizationService(activePack, settings.Locale);
            ResetDraftSettings();
            _previousCursorLock = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UiRoot = IxdeZaUiRoot.Create(transform, settings.UiScale);
            // A sorting order of 30000, with overrideSorting on, draws the shell over canvases
            // with lower orders.
            UiRoot.Canvas.sortingOrder = 30000;
            UiRoot.Canvas.overrideSorting = true;
            EnsureEventSystem();
            Rebuild();
        }

        /// <summary>
        /// Re-applies the saved audio so an unapplied preview does not outlast the shell. It also
        /// destroys the backdrop texture, restores the cursor unless Dismiss ran, and destroys the
        /// EventSystem only if the shell created it and still owns it.
        /// </summary>
        void OnDestroy()
        {
            if (_settings != null) IxdeZaAudioChannel.Apply(_settings);
            if (_lastWorldView != null) DestroyOwnedObject(_lastWorldView);
            if (_restoreCursorOnDestroy)
            {
                Cursor.lockState = _previousCursorLock;
                Cursor.visible = _previousCursorVisible;
            }
            if (_ownsEventSystem && EventSystem != null)
                DestroyOwnedObject(EventSystem.gameObject);
        }

        /// <summary>
        /// Reuses any EventSystem already in the scene without taking ownership. Otherwise it
        /// creates one with the Input System UI module, keeps it across scenes in play mode and
        /// marks it owned.
        /// </summary>
        void EnsureEventSystem()
        {
            EventSystem = FindAnyObjectByType<EventSystem>();
            if (EventSystem != null) return;
            var eventSystemObject = new GameObject(
                "IxdeZa UI EventSystem",
                typeof(EventSystem),
                typeof(InputSystemUIInputModule));
            if (Application.isPlaying) DontDestroyOnLoad(eventSystemObject);
            EventSystem = eventSystemObject.GetComponent<EventSystem>();
            // An InvalidOperationException from AssignDefaultActions is caught and ignored,
            // leaving the module without its default actions.
            try
            {
                eventSystemObject.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();
            }
            catch (InvalidOperationException)
            {
            }
            _ownsEventSystem = true;
        }

        /// <summary>
        /// Builds the screen for the current state from nothing. The old screen is deactivated
        /// first, because Destroy in play mode finishes later in the frame and the old screen would
        /// otherwise still draw and take input.
        /// </summary>
        void Rebuild()
        {
            if (_screen != null)
            {
                _screen.gameObject.SetActive(false);
                DestroyOwnedObject(_screen.gameObject);
            }
            // References into the old screen are cleared before building, so the loading animation
            // and new-world auto-scroll do not reach destroyed objects.
            PrimarySelectable = null;
            ClearLoadingView();
            _newWorldScroll = null;
            _lastNewWorldSelection = null;
            var screenObject = CreateObject("Launch Screen", UiRoot.SafeArea, typeof(Image));
            _screen = screenObject.GetComponent<RectTransform>();
            Stretch(_screen);
            // The opaque dark base shows wherever the backdrop image leaves a gap.
            screenObject.GetComponent<Image>().color = new Color32(6, 16, 30, 255);
            BuildBackdrop(_screen);
            var panel = CreatePanel(screenObject.transform);
            switch (_model.State)
            {
                case IxdeZaLaunchShellState.MainMenu: BuildConceptMainMenu(panel); break;
                case IxdeZaLaunchShellState.ProfileConfirmation: BuildProfileConfirmation(panel); break;
                case IxdeZaLaunchShellState.NewWorld: BuildNewWorld(panel); break;
                case IxdeZaLaunchShellState.WorldList: BuildWorldList(panel); break;
                case IxdeZaLaunchShellState.WorldDeletionConfirmation: BuildWorldDeletionConfirmation(panel); break;
                case IxdeZaLaunchShellState.MultiplayerSetup: BuildMultiplayer(panel); break;
                case IxdeZaLaunchShellState.Settings: BuildConceptSettings(panel); break;
                case IxdeZaLaunchShellState.Help: BuildHelp(panel); break;
                case IxdeZaLaunchShellState.Loading: BuildLoading(panel); break;
                case IxdeZaLaunchShellState.Connecting: BuildStatus(panel, BuiltInLocalizationKeys.LoadingConnecting, true); break;
                case IxdeZaLaunchShellState.ConnectionFailure: BuildFailure(panel, BuiltInLocalizationKeys.MultiplayerConnectionFailed, true); break;
                case IxdeZaLaunchShellState.WorldLaunchFailure: BuildWorldLaunchFailure(panel); break;
                case IxdeZaLaunchShellState.FatalError: BuildFailure(panel, BuiltInLocalizationKeys.ErrorGeneric, false); break;
                case IxdeZaLaunchShellState.WorldPackManager: BuildWorldPackManager(panel); break;
                // A state without a builder throws rather than leaving an empty screen.
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sizes and frames the shared panel for each state. Main menu and loading get a bare,
        /// transparent panel and return early, since their builders place it; every other state
        /// gets surface color, window chrome and padding.
        /// </summary>
        RectTransform CreatePanel(Transform parent)
        {
            var panelObject = CreateObject(
                "Menu Surface",
                parent,
                typeof(Image),
                typeof(VerticalLayoutGroup));
            var panel = panelObject.GetComponent<RectTransform>();
            if (_model.State == IxdeZaLaunchShellState.WorldPackManager)
            {
                panel.anchorMin = new Vector2(0.5f, 0.5f);
                panel.anchorMax = new Vector2(0.5f, 0.5f);
                panel.pivot = new Vector2(0.5f, 0.5f);
                // Pack manager: width is the safe-area width minus 32, held between 200 and 1120,
                // and height likewise up to 660. At 1280 by 720 this gives 1120 by 660.
                var canvasSize = GetCanvasSafeAreaSize();
                var width = Mathf.Min(1120f, Mathf.Max(200f, canvasSize.x - PanelMargin));
                var height = Mathf.Min(660f, Mathf.Max(200f, canvasSize.y - PanelMargin));
                panel.sizeDelta = new Vector2(width, height);
                const float TopHudMargin = 24f;
                var halfHeight = Mathf.Max(0f, (canvasSize.y - height) * 0.5f);
                // Lifts the window 24 units toward the top but never past the spare space. At 720
                // high the slack is 30, so y is -24; at 680 high the height is 648, slack 16, so y
                // is -16.
                var yPos = Mathf.Clamp(-TopHudMargin, -halfHeight, halfHeight);
                panel.anchoredPosition = new Vector2(0f, yPos);
            }
            else if (_model.State == IxdeZaLaunchShellState.MainMenu ||
                     _model.State == IxdeZaLaunchShellState.Loading)
            {
                // Transparent and not a raycast target, so clicks reach the menu items rather than
                // a full-screen panel.
                panelObject.GetComponent<Image>().color = Color.clear;
                panelObject.GetComponent<Image>().raycastTarget = false;
                var groupMenu = panelObject.GetComponent<VerticalLayoutGroup>();
                groupMenu.childControlHeight = true;
                groupMenu.childControlWidth = true;
                groupMenu.childForceExpandHeight = false;
                groupMenu.childForceExpandWidth = true;
                return panel;
            }
            else if (_model.State == IxdeZaLaunchShellState.Settings)
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                var cs = GetCanvasSafeAreaSize();
                // Settings: centred with no offset, capped at 1180 by 820 and never below 200 on
                // either side.
                panel.sizeDelta = new Vector2(Mathf.Min(1180f, Mathf.Max(200f, cs.x - PanelMargin)), Mathf.Min(820f, Mathf.Max(200f, cs.y - PanelMargin)));
                panel.anchoredPosition = Vector2.zero;
            }
            else if (_model.State == IxdeZaLaunchShellState.Help)
            {
                // Centered small window
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                var cs = GetCanvasSafeAreaSize();
                var width = Mathf.Min(640f, Mathf.Max(200f, cs.x - PanelMargin));
                var height = Mathf.Min(560f, Mathf.Max(200f, cs.y - PanelMargin));
                panel.sizeDelta = new Vector2(width, height);
                const float TopHudMargin = 24f;
                var halfHeight = Mathf.Max(0f, (cs.y - height) * 0.5f);
                var yPos = Mathf.Clamp(-TopHudMargin, -halfHeight, halfHeight);
                panel.anchoredPosition = new Vector2(0f, yPos);
            }
            else
            {
                // Left vertical panel with full height and fixed width
                panel.anchorMin = new Vector2(0f, 0f);
                panel.anchorMax = new Vector2(0f, 1f);
                panel.pivot = new Vector2(0f, 0.5f);
                // Left column 700 wide, inset by MainMenuEntryHeight (48) and lowered 28; the -112
                // height makes it 112 shorter than the screen.
                panel.anchoredPosition = new Vector2(MainMenuEntryHeight, -28f);
                panel.sizeDelta = new Vector2(MenuWidth, -112f);
            }
            panelObject.GetComponent<Image>().color = IxdeZaUiTheme.Surface;
            var settingsWindow = _model.State == IxdeZaLaunchShellState.Settings;
            // Only the settings window gets a caption title, and its top padding adds the caption
            // height plus 18 so content starts below the caption.
            IxdeZaUiSystemWindow.Apply(panel,
                settingsWindow ? _localization.Resolve(BuiltInLocalizationKeys.SettingsTitle) : null);
            var layout = panelObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = settingsWindow
                ? new RectOffset(28, 28, Mathf.RoundToInt(IxdeZaUiSystemWindow.CaptionHeight) + 18, 24)
                : new RectOffset(32, 32, 20, 20);
            layout.spacing = MenuSpacing;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            return panel;
        }

        /// <summary>
        /// Inner margin used by the loading window and subtracted from the safe area when sizing
        /// centred windows.
        /// </summary>
        const float PanelMargin = 32f;
        const float MenuWidth = 700f;
        const float MenuSpacing = 12f;
        const float ControlHeight = 58f;
        /// <summary>
        /// Rows per world-list page; the page count is rounded up with (count + 3) / 4.
        /// </summary>
        const int WorldsPerPage = 4;

        /// <summary>
        /// Builds the pack manager as two columns: a scrolling table of four fixed rows on the left
        /// and a detail card for the selected row on the right. Clicking a row or a toggle changes
        /// shell fields and rebuilds, so the detail card and row states are read again on each
        /// build.
        /// </summary>
        void BuildWorldPackManager(RectTransform panel)
        {
            AddPlainText(panel, "QUẢN LÝ WORLDPACK & BẢN MỞ RỘNG", 20, IxdeZaUiTheme.TextBright, 30f, FontStyle.Bold);
            AddPlainText(panel, "Quản lý các gói nội dung gameplay, quy tắc vật lý khối và tài nguyên thế giới.", 12, IxdeZaUiTheme.TextMuted, 20f);

            var splitObject = CreateObject("Manager Split Container", panel, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            var splitEl = splitObject.GetComponent<LayoutElement>();
            splitEl.flexibleHeight = 1f;
            splitEl.minHeight = 180f;
            var splitHl = splitObject.GetComponent<HorizontalLayoutGroup>();
            splitHl.spacing = 16f;
            splitHl.childControlWidth = true;
            splitHl.childControlHeight = true;
            splitHl.childForceExpandWidth = false;
            splitHl.childForceExpandHeight = true;

            // 1. Cột danh sách bảng gói (trái)
            var leftObject = CreateObject("Manager Pack Table", splitObject.transform, typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            leftObject.GetComponent<Image>().color = IxdeZaUiTheme.CardBackground;
            var leftEl = leftObject.GetComponent<LayoutElement>();
            leftEl.preferredWidth = 640f;
            leftEl.minWidth = 380f;
            leftEl.flexibleWidth = 1f;
            var leftVl = leftObject.GetComponent<VerticalLayoutGroup>();
            leftVl.padding = new RectOffset(14, 14, 12, 12);
            leftVl.spacing = 6f;
            leftVl.childControlWidth = true;
            leftVl.childControlHeight = true;
            leftVl.childForceExpandHeight = false;
            var leftRect = leftObject.GetComponent<RectTransform>();

            // Header table
            var headerObject = CreateObject("Table Header", leftRect, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            headerObject.GetComponent<LayoutElement>().preferredHeight = 26f;
            var headerHl = headerObject.GetComponent<HorizontalLayoutGroup>();
            headerHl.spacing = 8f;
            headerHl.padding = new RectOffset(12, 12, 2, 2);
            headerHl.childControlWidth = false;
            headerHl.childControlHeight = true;
            headerHl.childAlignment = TextAnchor.MiddleLeft;
            var headerRect = headerObject.GetComponent<RectTransform>();
            AddPlainText(headerRect, "TÊN GÓI NỘI DUNG", 11, IxdeZaUiTheme.TextMuted, 22f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 220f;
            AddPlainText(headerRect, "PHIÊN BẢN", 11, IxdeZaUiTheme.TextMuted, 22f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 65f;
            AddPlainText(headerRect, "DUNG LƯỢNG", 11, IxdeZaUiTheme.TextMuted, 22f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 65f;
            AddPlainText(headerRect, "ĐỒNG BỘ", 11, IxdeZaUiTheme.TextMuted, 22f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 90f;
            AddPlainText(headerRect, "TRẠNG THÁI", 11, IxdeZaUiTheme.TextMuted, 22f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 75f;

            // Scrolling pack rows
            var scrollObject = CreateObject("Manager Pack Scroll", leftRect,
                typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
            scrollObject.GetComponent<Image>().color = Color.clear;
            var scrollEl = scrollObject.GetComponent<LayoutElement>();
            scrollEl.flexibleHeight = 1f;
            scrollEl.minHeight = 96f;
            var viewportObject = CreateObject("Viewport", scrollObject.transform, typeof(RectMask2D));
            Stretch(viewportObject.GetComponent<RectTransform>());

            var contentObject = CreateObject("Pack Rows Content", viewportObject.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var contentRect = contentObject.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = Vector2.zero;
            var contentVl = contentObject.GetComponent<VerticalLayoutGroup>();
            contentVl.spacing = 6f;
            contentVl.childControlWidth = true;
            contentVl.childControlHeight = true;
            contentVl.childForceExpandHeight = false;
            contentVl.childForceExpandWidth = true;
            contentObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = viewportObject.GetComponent<RectTransform>();
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            // Các hàng dữ liệu gói
            BuildManagerPackRow(contentRect, 0, "Cơ bản (WorldCore)", "v1.0.0", "24.5 MB", "Đã đồng bộ", isLocked: true, isEnabled: true);
            BuildManagerPackRow(contentRect, 1, "Sinh tồn mở rộng (Survival)", "v1.2.0", "18.2 MB", "Đã đồng bộ", isLocked: false, isEnabled: _managerSurvivalEnabled);
            BuildManagerPackRow(contentRect, 2, "Isekai Magic & Skills", "v0.9.5", "45.8 MB", "Đã đồng bộ", isLocked: false, isEnabled: _managerIsekaiEnabled);
            BuildManagerPackRow(contentRect, 3, "Workshop / Modding API", "v0.5.1", "12.1 MB", "Chưa tải", isLocked: false, isEnabled: _managerWorkshopEnabled);

            AddLiteralButton(leftRect, $"Button Import Pack", "+ Nhập WorldPack từ tệp / URL", () => { }, false, false, 12, 36f, TextAnchor.MiddleCenter);

            // 2. Cột hiển thị chi tiết (phải)
            var rightObject = CreateObject("Manager Pack Detail", splitObject.transform, typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            rightObject.GetComponent<Image>().color = IxdeZaUiTheme.CardBackground;
            var rightEl = rightObject.GetComponent<LayoutElement>();
            rightEl.preferredWidth = 380f;
            rightEl.minWidth = 260f;
            rightEl.flexibleWidth = 0f;
            var rightVl = rightObject.GetComponent<VerticalLayoutGroup>();
            rightVl.padding = new RectOffset(16, 16, 12, 12);
            rightVl.spacing = 6f;
            rightVl.childControlWidth = true;
            rightVl.childControlHeight = true;
            rightVl.childForceExpandHeight = false;
            var rightRect = rightObject.GetComponent<RectTransform>();

            // The detail texts follow the selected row index; 3 and any other value show the last
            // entry.
            var (detailName, detailId, detailDesc) = _selectedManagerPackIndex switch
            {
                0 => ("Cơ bản (WorldCore)", "built_in:core", "Nền tảng vận hành thế giới cốt lõi: xử lý chunk, khối voxel, ánh sáng, va chạm vật lý và mạng đồng bộ."),
                1 => ("Sinh tồn mở rộng (Survival)", "built_in:survival", "Hệ thống sinh tồn hoàn chỉnh bổ sung thanh đói khát, thể lực, chu kỳ ngày đêm, cây công nghệ và công thức nấu nướng."),
                2 => ("Isekai Magic & Skills", "isekai:magic", "Hệ thống ma pháp dị giới bao gồm thanh mana (isekai:mana), hệ thống ghép công thức kỹ năng và hiệu ứng nguyên tố."),
                _ => ("Workshop / Modding API", "modding:workshop", "Giao diện tích hợp modding cộng đồng, tải kịch bản mở rộng và quản lý tài nguyên bên ngoài."),
            };

            AddPlainText(rightRect, detailName, 18, IxdeZaUiTheme.TextBright, 24f, FontStyle.Bold);
            AddPlainText(rightRect, $"Mã ID: {detailId}", 12, IxdeZaUiTheme.AccentMint, 18f);
            AddPlainText(rightRect, "Tác giả: IxdeZa Team · Bản phát hành chính thức", 11, IxdeZaUiTheme.TextMuted, 16f);
            AddPlainText(rightRect, "Phụ thuộc: WorldCore >= v1.0.0 (Thỏa mãn)", 11, IxdeZaUiTheme.TextMuted, 16f);

            var tagLine = CreateObject("Tags Row", rightRect, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            tagLine.GetComponent<LayoutElement>().preferredHeight = 24f;
            var tagHl = tagLine.GetComponent<HorizontalLayoutGroup>();
            tagHl.spacing = 6f;
            tagHl.childControlWidth = true;
            tagHl.childControlHeight = true;
            var tagRect = tagLine.GetComponent<RectTransform>();
            AddTagBadge(tagRect, "Khối");
            AddTagBadge(tagRect, "Vật phẩm");
            AddTagBadge(tagRect, "Công nghệ");
            AddTagBadge(tagRect, "Cân bằng");

            AddPlainText(rightRect, detailDesc, 11, IxdeZaUiTheme.TextSecondary, 54f);

            // Apply stores a notice for the world list and returns to the main menu;
            // ConfigureOfflineWorlds clears that notice.
            var applyButton = AddLiteralButton(rightRect, "Button Apply Packs", "ÁP DỤNG & TẢI LẠI", () =>
            {
                _worldListNotice = "Đã cập nhật danh sách WorldPack thành công.";
                ShowMainMenu();
            }, true, false, 13, 38f, TextAnchor.MiddleCenter);

            AddLiteralButton(rightRect, "Button Return From Packs", "Quay lại", () => ShowMainMenu(), false, false, 12, 34f, TextAnchor.MiddleCenter);

            PrimarySelectable = applyButton;
            SelectForNavigation(applyButton);
        }

        /// <summary>
        /// Builds one table row with fixed column widths that line up with the header. A Button
        /// added to the row selects it, and locked rows show a badge in place of an on/off toggle.
        /// </summary>
        void BuildManagerPackRow(RectTransform parent, int index, string name, string version, string size, string sync, bool isLocked, bool isEnabled)
        {
            var rowObject = CreateObject("Pack Row " + index, parent, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowObject.GetComponent<LayoutElement>().preferredHeight = 48f;
            // The selected row uses the selected-card background; the others use the plain
            // surface.
            rowObject.GetComponent<Image>().color = _selectedManagerPackIndex == index ? IxdeZaUiTheme.CardSelectedBackground : IxdeZaUiTheme.Surface;
            var rowHl = rowObject.GetComponent<HorizontalLayoutGroup>();
            rowHl.padding = new RectOffset(12, 12, 6, 6);
            rowHl.spacing = 8f;
            rowHl.childAlignment = TextAnchor.MiddleLeft;
            rowHl.childControlWidth = false;
            rowHl.childControlHeight = true;
            var rowRect = rowObject.GetComponent<RectTransform>();

            var btn = rowObject.AddComponent<Button>();
            int idx = index;
            btn.onClick.AddListener(() =>
            {
                _selectedManagerPackIndex = idx;
                Rebuild();
            });

            AddPlainText(rowRect, name, 13, IxdeZaUiTheme.TextBright, 32f, FontStyle.Bold).GetComponent<LayoutElement>().preferredWidth = 220f;
            AddPlainText(rowRect, version, 11, IxdeZaUiTheme.TextMuted, 32f).GetComponent<LayoutElement>().preferredWidth = 65f;
            AddPlainText(rowRect, size, 11, IxdeZaUiTheme.TextMuted, 32f).GetComponent<LayoutElement>().preferredWidth = 65f;
            AddPlainText(rowRect, sync, 11, IxdeZaUiTheme.AccentMint, 32f).GetComponent<LayoutElement>().preferredWidth = 90f;

            if (isLocked)
            {
                var lockedBadge = CreateObject("Locked Badge " + index, rowRect, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                lockedBadge.GetComponent<Image>().color = IxdeZaUiTheme.BadgeBackground;
                var bel = lockedBadge.GetComponent<LayoutElement>();
                bel.preferredWidth = 75f;
                bel.preferredHeight = 28f;
                var bhl = lockedBadge.GetComponent<HorizontalLayoutGroup>();
                bhl.childAlignment = TextAnchor.MiddleCenter;
                bhl.childControlWidth = true;
                bhl.childControlHeight = true;
                var badgeText = AddPlainText(lockedBadge.GetComponent<RectTransform>(), "Khóa", 11, IxdeZaUiTheme.TextMuted, 24f);
                badgeText.alignment = TextAnchor.MiddleCenter;
            }
            else
            {
                // The toggle shows the enabled text and primary styling when on. Indexes 1 to 3
                // each flip their own field, so a row with any other index only rebuilds.
                var togBtn = AddLiteralButton(rowRect, $"Toggle Pack {index}", isEnabled ? "BẬT" : "TẮT", () =>
                {
                    if (index == 1) _managerSurvivalEnabled = !_managerSurvivalEnabled;
                    else if (index == 2) _managerIsekaiEnabled = !_managerIsekaiEnabled;
                    else if (index == 3) _managerWorkshopEnabled = !_managerWorkshopEnabled;
                    Rebuild();
                }, isEnabled, false, 11, 28f, TextAnchor.MiddleCenter);
                togBtn.GetComponent<LayoutElement>().preferredWidth = 75f;
            }
        }

        /// <summary>
        /// A 72 by 24 badge with the tag text prefixed by '#', used in the detail card's tag row.
        /// </summary>
        void AddTagBadge(RectTransform parent, string tag)
        {
            var bObject = CreateObject("Tag " + tag, parent, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            bObject.GetComponent<Image>().color = IxdeZaUiTheme.BadgeBackground;
            var bEl = bObject.GetComponent<LayoutElement>();
            bEl.preferredWidth = 72f;
            bEl.preferredHeight = 24f;
            var bHl = bObject.GetComponent<HorizontalLayoutGroup>();
            bHl.padding = new RectOffset(6, 6, 2, 2);
            bHl.childAlignment = TextAnchor.MiddleCenter;
            bHl.childControlWidth = true;
            bHl.childControlHeight = true;
            var text = AddPlainText(bObject.GetComponent<RectTransform>(), "#" + tag, 11, IxdeZaUiTheme.AccentMint, 20f, FontStyle.Bold);
            text.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Builds the new-world form. The title and action buttons sit outside the scroll so they
        /// stay visible, and the fields sit inside it. Inputs write back to the pending fields on
        /// every change, so the typed values survive the Rebuild that each mode or size choice
        /// causes.
        /// </summary>
        void BuildNewWorld(RectTransform panel)
        {
            AddPlainText(panel, "Tạo thế giới", 32, IxdeZaUiTheme.TextPrimary, ControlHeight, FontStyle.Bold);
            var form = CreateNewWorldScrollContent(panel);
            AddPlainText(form, "Đặt tên, chọn nội dung và chế độ chơi. Cuộn để xem thêm.", 14, IxdeZaUiTheme.TextSecondary, ControlHeight);
            AddPlainText(form, "Tên thế giới", 14, IxdeZaUiTheme.TextSecondary, 34f);
            var nameInput = AddInput(form, "World Name Input", _pendingWorldName, "Tên thế giới");
            // 48 matches the trimmed limit in IsValidWorldName, so a name typed to the limit still
            // passes.
            nameInput.characterLimit = 48;
            nameInput.textComponent.fontSize = 22;
            var namePlaceholder = nameInput.placeholder as Text;
            if (namePlaceholder != null) namePlaceholder.fontSize = 22;
            AddPlainText(form, "Tên nhân vật (có thể để trống)", 14, IxdeZaUiTheme.TextSecondary, 34f);
            var characterInput = AddInput(form, "Character Name Input", _pendingCharacterName, "Lữ khách vô danh");
            characterInput.characterLimit = 24;
            characterInput.textComponent.fontSize = 22;
            var characterPlaceholder = characterInput.placeholder as Text;
            if (characterPlaceholder != null) characterPlaceholder.fontSize = 22;
            characterInput.onValueChanged.AddListener(value => _pendingCharacterName = value ?? string.Empty);
            AddPlainText(form, "Thế giới", 14, IxdeZaUiTheme.TextSecondary, 34f);
            // Shows only the description of the pack currently chosen; SelectNewWorldContent
            // changes the choice from outside.
            AddPlainText(form, GetPackDescription(_selectedNewWorldPack), 14, IxdeZaUiTheme.TextPrimary, 72f);
            AddPlainText(form, "Chế độ chơi", 14, IxdeZaUiTheme.TextSecondary, 34f);
            var modeObject = CreateObject("Gameplay Mode Selector", form, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            var modeRow = modeObject.GetComponent<RectTransform>();
            var modeElement = modeObject.GetComponent<LayoutElement>();
            modeElement.minHeight = 66f;
            modeElement.preferredHeight = 66f;
            modeElement.flexibleHeight = 0f;
            modeElement.layoutPriority = 2;
            var modeLayout = modeObject.GetComponent<HorizontalLayoutGroup>();
            modeLayout.spacing = 10f;
            modeLayout.childControlHeight = true;
            modeLayout.childControlWidth = true;
            modeLayout.childForceExpandHeight = false;
            modeLayout.childForceExpandWidth = true;
            // The chosen option is drawn as primary; clicking rebuilds and moves focus back onto
            // the button just chosen.
            AddLiteralButton(modeRow, "Mode Standard", "Sinh tồn", () => SelectNewWorldMode(WorldGameplayMode.Standard),
                _selectedNewWorldMode == WorldGameplayMode.Standard);
            AddLiteralButton(modeRow, "Mode Creative", "Sáng tạo", () => SelectNewWorldMode(WorldGameplayMode.Creative),
                _selectedNewWorldMode == WorldGameplayMode.Creative);
            AddPlainText(form, _selectedNewWorldMode == WorldGameplayMode.Creative
                    ? "Chế độ được giữ khi mở lại thế giới. Công cụ sáng tạo đang được hoàn thiện."
                    : "Kiếm ăn, thu thập và xây nhà ở quê nhà. Đói có ảnh hưởng tới máu.",
                14, IxdeZaUiTheme.TextSecondary, 72f);
            AddPlainText(form, "Kích thước thế giới", 14, IxdeZaUiTheme.TextSecondary, 34f);
            var sizeObject = CreateObject("World Size Selector", form, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            var sizeRow = sizeObject.GetComponent<RectTransform>();
            var sizeElement = sizeObject.GetComponent<LayoutElement>();
            sizeElement.minHeight = 66f;
            sizeElement.preferredHeight = 66f;
            sizeElement.flexibleHeight = 0f;
            sizeElement.layoutPriority = 2;
            var sizeLayout = sizeObject.GetComponent<HorizontalLayoutGroup>();
            sizeLayout.spacing = 10f;
            sizeLayout.childControlHeight = true;
            sizeLayout.childControlWidth = true;
            sizeLayout.childForceExpandHeight = false;
            sizeLayout.childForceExpandWidth = true;
            AddLiteralButton(sizeRow, "Size Infinite", "Vô hạn", () => SelectNewWorldInfinite(true), _selectedNewWorldInfinite);
            AddLiteralButton(sizeRow, "Size Bounded", "Giới hạn (256m)", () => SelectNewWorldInfinite(false), !_selectedNewWorldInfinite);
            AddPlainText(form, _selectedNewWorldInfinite
                    ? "Thế giới vô hạn sẽ liên tục sinh địa hình khi khám phá."
                    : "Thế giới giới hạn chỉ sinh trong bán kính 256m quanh điểm xuất phát.",
                14, IxdeZaUiTheme.TextSecondary, 72f);
            // Reads the name field when clicked, together with the current pack, mode and size
            // choices.
            var confirm = AddLiteralButton(panel, "Button Confirm Create World", "Tạo và bắt đầu",
                () => RequestNewWorld(nameInput.text, _selectedNewWorldPack, _selectedNewWorldMode, _selectedNewWorldInfinite), true);
            // Set for the restored name at build time, then kept current by the listener below as
            // the name is typed.
            confirm.interactable = IsValidWorldName(nameInput.text);
            nameInput.onValueChanged.AddListener(value =>
            {
                _pendingWorldName = value ?? string.Empty;
                confirm.interactable = IsValidWorldName(value);
            });
            AddLiteralButton(panel, "Button Back To Main Menu", "Quay lại", () => ShowMainMenu());
            PrimarySelectable = nameInput;
            SelectForNavigation(nameInput);
        }

        /// <summary>
        /// Creates the clipped, vertical-only scroll view that holds the form and returns its
        /// content rect. The content is anchored to the top and grows to its preferred height, and
        /// the scroll is stored for the LateUpdate auto-scroll and FocusNewWorldControl.
        /// </summary>
        RectTransform CreateNewWorldScrollContent(RectTransform panel)
        {
            var scrollObject = CreateObject("New World Scroll View", panel, typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
            scrollObject.GetComponent<Image>().color = IxdeZaUiTheme.Surface;
            var scrollElement = scrollObject.GetComponent<LayoutElement>();
            scrollElement.minHeight = 120f;
            scrollElement.flexibleHeight = 1f;
            scrollElement.layoutPriority = 2;
            var viewport = CreateObject("Viewport", scrollObject.transform, typeof(RectMask2D)).GetComponent<RectTransform>();
            Stretch(viewport);
            var formObject = CreateObject("New World Form", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var content = formObject.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var formLayout = formObject.GetComponent<VerticalLayoutGroup>();
            formLayout.spacing = 8f;
            // The 8-unit right padding keeps the form clear of the viewport's right edge.
            formLayout.padding = new RectOffset(0, 8, 4, 4);
            formLayout.childControlHeight = true;
            formLayout.childControlWidth = true;
            formLayout.childForceExpandHeight = false;
            formLayout.childForceExpandWidth = true;
            formObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _newWorldScroll = scrollObject.GetComponent<ScrollRect>();
            _newWorldScroll.viewport = viewport;
            _newWorldScroll.content = content;
            _newWorldScroll.horizontal = false;
            _newWorldScroll.movementType = ScrollRect.MovementType.Clamped;
            _newWorldScroll.scrollSensitivity = 32f;
            return content;
        }

        /// <summary>
        /// Runs after Update each frame; the backdrop and loading calls check their own state. The
        /// auto-scroll part acts only when the selected object changed since last frame and lies
        /// inside the new-world form.
        /// </summary>
        void LateUpdate()
        {
            DriftBackdrop();
            AnimateLoading(Time.unscaledDeltaTime);
            if (_newWorldScroll == null || EventSystem == null) return;
            var selected = EventSystem.currentSelectedGameObject;
            if (selected == _lastNewWorldSelection) return;
            _lastNewWorldSelection = selected;
            if (selected == null || !selected.transform.IsChildOf(_newWorldScroll.content)) return;
            // Forces layout to finish so this frame's rect sizes are used in the bounds below.
            Canvas.ForceUpdateCanvases();
            var viewport = _newWorldScroll.viewport;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, selected.transform);
            // The shift brings whichever edge overflows back inside. For example, viewport yMin
            // -300 and control bottom -340 give a shift of 40, which scrolls the content up by 40.
            var shift = bounds.min.y < viewport.rect.yMin
                ? viewport.rect.yMin - bounds.min.y
                : bounds.max.y > viewport.rect.yMax ? viewport.rect.yMax - bounds.max.y : 0f;
            if (Mathf.Approximately(shift, 0f)) return;
            _newWorldScroll.StopMovement();
            var position = _newWorldScroll.content.anchoredPosition;
            // With the content pivoted at its top, y 0 shows the top and larger y scrolls down;
            // the clamp stops at the content height minus the viewport height.
            position.y = Mathf.Clamp(position.y + shift, 0f,
                Mathf.Max(0f, _newWorldScroll.content.rect.height - viewport.rect.height));
            _newWorldScroll.content.anchoredPosition = position;
        }

        /// <summary>
        /// Finds a selectable in the form by GameObject name and focuses the first match. It must
        /// run after Rebuild, and the names must match those given in BuildNewWorld.
        /// </summary>
        void FocusNewWorldControl(string controlName)
        {
            if (_newWorldScroll == null) return;
            foreach (var selectable in _newWorldScroll.content.GetComponentsInChildren<Selectable>())
            {
                if (selectable.name != controlName) continue;
                SelectForNavigation(selectable);
                return;
            }
        }

        /// <summary>
        /// Shows the current page of saved worlds in a scroll view, with a load button and a delete
        /// button per row, then pagination and back. Focus goes to the first loadable world on the
        /// page, or else to a page or back button.
        /// </summary>
        void BuildWorldList(RectTransform panel)
        {
            AddPlainText(panel, "Mở thế giới", 24, IxdeZaUiTheme.TextPrimary, ControlHeight, FontStyle.Bold);
            // A notice from the last deletion or apply replaces the default hint.
            AddPlainText(panel, string.IsNullOrEmpty(_worldListNotice)
                    ? "Chọn để mở, hoặc xóa thế giới cũ."
                    : _worldListNotice,
                14, IxdeZaUiTheme.TextSecondary, 66f);

            Selectable firstSelectable = null;
            if (_offlineWorlds.Count == 0)
            {
                AddPlainText(panel, "Chưa có thế giới đã lưu.", 18, IxdeZaUiTheme.TextSecondary, 220f);
            }
            else
            {
                var listObject = CreateObject("World List Scroll View", panel,
                    typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
                listObject.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
                var listElement = listObject.GetComponent<LayoutElement>();
                listElement.minHeight = 180f;
                listElement.preferredHeight = 386f;
                listElement.flexibleHeight = 1f;
                listElement.layoutPriority = 2;
                // A Mask with a nearly transparent image clips the rows while the mask graphic
                // itself stays hidden.
                var viewportObject = CreateObject("Viewport", listObject.transform, typeof(Image), typeof(Mask));
                var viewport = viewportObject.GetComponent<RectTransform>();
                Stretch(viewport, 8f, 8f);
                viewportObject.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
                viewportObject.GetComponent<Mask>().showMaskGraphic = false;
                var contentObject = CreateObject("World List Content", viewportObject.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
                var content = contentObject.GetComponent<RectTransform>();
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
                content.anchoredPosition = Vector2.zero;
                content.sizeDelta = Vector2.zero;
                var contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
                contentLayout.spacing = 8f;
                contentLayout.childControlHeight = true;
                contentLayout.childControlWidth = true;
                contentLayout.childForceExpandHeight = false;
                contentLayout.childForceExpandWidth = true;
                contentObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                var scroll = listObject.GetComponent<ScrollRect>();
                scroll.viewport = viewport;
                scroll.content = content;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 28f;

                // Only this page's rows are built. With 9 worlds, page index 1 builds entries 4 to
                // 7, and the last page builds just entry 8.
                var firstIndex = _worldListPage * WorldsPerPage;
                var lastIndex = Math.Min(firstIndex + WorldsPerPage, _offlineWorlds.Count);
                for (var index = firstIndex; index < lastIndex; ++index)
                {
                var entry = _offlineWorlds[index];
                var rowObject = CreateObject($"World Entry Row {index}", content, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                rowObject.GetComponent<LayoutElement>().preferredHeight = 140f;
                rowObject.GetComponent<LayoutElement>().minHeight = 140f;
                var rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = 8f;
                rowLayout.childControlWidth = true;
                rowLayout.childControlHeight = true;
                rowLayout.childForceExpandWidth = false;
                rowLayout.childForceExpandHeight = true;
                var buttonObject = CreateObject($"World Entry Button {index}", rowObject.transform, typeof(Image), typeof(Button), typeof(LayoutElement), typeof(VerticalLayoutGroup));
                var buttonElement = buttonObject.GetComponent<LayoutElement>();
                buttonElement.minWidth = 0f;
                buttonElement.flexibleWidth = 1f;
                buttonElement.minHeight = 130f;
                buttonElement.preferredHeight = 130f;
                buttonElement.flexibleHeight = 0f;
                buttonElement.layoutPriority = 2;
                var image = buttonObject.GetComponent<Image>();
                // Worlds that cannot load get a dull reddish tint and a disabled button, but their
                // delete button still works.
                image.color = entry.CanLoad
                    ? IxdeZaUiTheme.Surface
                    : new Color(0.28f, 0.24f, 0.25f, 1f);
                var buttonLayout = buttonObject.GetComponent<VerticalLayoutGroup>();
                buttonLayout.padding = new RectOffset(18, 18, 4, 4);
                buttonLayout.spacing = 2f;
                buttonLayout.childControlHeight = true;
                buttonLayout.childControlWidth = true;
                buttonLayout.childForceExpandHeight = false;
                var button = buttonObject.GetComponent<Button>();
                button.interactable = entry.CanLoad;
                var colors = button.colors;
                colors.normalColor = image.color;
                colors.highlightedColor = IxdeZaUiTheme.PrimaryHighlighted;
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = image.color;
                button.colors = colors;
                // Each row's slot is copied into its own local, so its two lambdas act on their
                // own world.
                var selectedSlot = entry.WorldSlot;
                button.onClick.AddListener(() => RequestLoadWorld(selectedSlot));
                var name = AddPlainText(buttonObject.GetComponent<RectTransform>(), entry.DisplayName, 24, IxdeZaUiTheme.TextPrimary, 60f, FontStyle.Bold);
                name.supportRichText = false;
                // The entry's status message wins; otherwise the text says ready or cannot open
                // based on CanLoad.
                var detail = entry.StatusMessage.Length > 0 ? entry.StatusMessage : (entry.CanLoad ? "Sẵn sàng" : "Không thể mở");
                AddPlainText(buttonObject.GetComponent<RectTransform>(), $"{GetPackLabel(entry.Pack)} · {GetModeLabel(entry.Mode)} · {detail}", 20,
                    entry.CanLoad ? IxdeZaUiTheme.TextSecondary : IxdeZaUiTheme.Danger, 60f);
                if (firstSelectable == null && entry.CanLoad) firstSelectable = button;
                var deleteButton = AddLiteralButton(rowObject.GetComponent<RectTransform>(), $"World Delete Button {index}",
                    "Xóa", () => RequestDeleteWorld(selectedSlot), false, true, 14);
                var deleteElement = deleteButton.GetComponent<LayoutElement>();
                deleteElement.minWidth = 96f;
                deleteElement.preferredWidth = 96f;
                deleteElement.flexibleWidth = 0f;
                var deleteTextComponent = deleteButton.GetComponentInChildren<Text>();
                deleteTextComponent.fontSize = 14;
                deleteTextComponent.alignment = TextAnchor.MiddleCenter;
                }
            }

            var pageCount = Math.Max(1, (_offlineWorlds.Count + WorldsPerPage - 1) / WorldsPerPage);
            var paginationObject = CreateObject("World List Pagination", panel, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            paginationObject.GetComponent<LayoutElement>().preferredHeight = ControlHeight;
            var paginationLayout = paginationObject.GetComponent<HorizontalLayoutGroup>();
            paginationLayout.spacing = 10f;
            paginationLayout.childControlHeight = paginationLayout.childControlWidth = true;
            paginationLayout.childForceExpandHeight = false;
            paginationLayout.childForceExpandWidth = true;
            var previous = AddLiteralButton(paginationObject.GetComponent<RectTransform>(), "Button Previous World Page", "Trước", () => ShowWorldListPage(_worldListPage - 1));
            previous.interactable = _worldListPage > 0;
            var pageText = AddPlainText(paginationObject.GetComponent<RectTransform>(), $"Trang {_worldListPage + 1} / {pageCount}", 14,
                IxdeZaUiTheme.TextSecondary, ControlHeight);
            pageText.alignment = TextAnchor.MiddleCenter;
            var next = AddLiteralButton(paginationObject.GetComponent<RectTransform>(), "Button Next World Page", "Sau", () => ShowWorldListPage(_worldListPage + 1));
            next.interactable = _worldListPage + 1 < pageCount;
            var backButton = AddLiteralButton(panel, "Button Back To Main Menu", "Quay lại", () => ShowMainMenu());

            // Ensure all control elements have sufficient minHeight
            foreach (Transform tBc in panel)
            {
                // Minimum heights are raised to the preferred heights so fixed controls are not
                // squeezed; the list scroll view is skipped, so it is the part that shrinks when
                // space runs short.
                var leBc = tBc.GetComponent<LayoutElement>();
                if (leBc != null && tBc.GetComponent<ScrollRect>() == null)
                {
                    leBc.minHeight = Mathf.Max(leBc.minHeight, leBc.preferredHeight);
                }
            }

            // With no loadable world on the page, focus falls to next, then previous, then back.
            var selectedControl = firstSelectable;
            if (selectedControl == null)
                selectedControl = next.interactable ? next : (previous.interactable ? previous : backButton);
            PrimarySelectable = selectedControl;
            SelectForNavigation(PrimarySelectable);
        }

        /// <summary>
        /// Shows the name, the last eight characters of the slot and a permanent-deletion warning.
        /// For example, a 12-character slot shows its final 8, and a slot of 8 or fewer shows
        /// whole.
        /// </summary>
        void BuildWorldDeletionConfirmation(RectTransform panel)
        {
            AddPlainText(panel, "Xóa thế giới?", 24, IxdeZaUiTheme.TextPrimary, 64f, FontStyle.Bold);
            AddPlainText(panel, _pendingDeleteWorld.DisplayName, 18, IxdeZaUiTheme.TextPrimary,
                80f, FontStyle.Bold).supportRichText = false;
            var slot = _pendingDeleteWorld.WorldSlot;
            var tail = slot.Length > 8 ? slot.Substring(slot.Length - 8) : slot;
            AddPlainText(panel, "Mã: " + tail, 14, IxdeZaUiTheme.TextSecondary, 68f).supportRichText = false;
            AddPlainText(panel, "Toàn bộ dữ liệu của thế giới này sẽ bị xóa vĩnh viễn, kể cả công trình và tiến trình. Không thể hoàn tác.", 18,
                IxdeZaUiTheme.Danger, 120f);
            var cancel = AddLiteralButton(panel, "Button Cancel Delete World", "Hủy", () => ShowWorldList(), true);
            // The token is captured when the screen is built, and ConfirmWorldDeletion acts only
            // if it is still the current one.
            var confirmation = _deleteConfirmation;
            AddLiteralButton(panel, "Button Confirm Delete World", "Xóa vĩnh viễn", () => ConfirmWorldDeletion(confirmation), false, true);
            // Cancel is primary and focused, so pressing submit on arrival does not delete.
            PrimarySelectable = cancel; SelectForNavigation(cancel);
        }
        /// <summary>
        /// Shows the stored launch failure message in the danger color; the single button returns
        /// to the world list.
        /// </summary>
        void BuildWorldLaunchFailure(RectTransform panel)
        {
            AddPlainText(panel, "Không thể mở thế giới", 24, IxdeZaUiTheme.TextPrimary, 64f, FontStyle.Bold);
            AddPlainText(panel, _worldLaunchFailureMessage, 18, IxdeZaUiTheme.Danger, 220f);
            var returnButton = AddLiteralButton(
                panel, "Button Return To World List", "Quay lại danh sách", () => ShowWorldList(), true);
            PrimarySelectable = returnButton; SelectForNavigation(returnButton);
        }
        /// <summary>
        /// Confirming runs the offline launch with the profile reset flag; cancel returns to the
        /// main menu.
        /// </summary>
        void BuildProfileConfirmation(RectTransform panel)
        {
            AddHeading(panel, BuiltInLocalizationKeys.NewProfileTitle, 24);
            AddText(panel, BuiltInLocalizationKeys.PauseResetProfile, 18, IxdeZaUiTheme.TextSecondary, 150f);
            var confirm = AddButton(panel, BuiltInLocalizationKeys.CommonConfirm,
                () => RequestOffline(true), true);
            AddButton(panel, BuiltInLocalizationKeys.CommonCancel, () => ShowMainMenu());
            PrimarySelectable = confirm; SelectForNavigation(confirm);
        }

        void BuildMultiplayer(RectTransform panel)
        {
            AddHeading(panel, BuiltInLocalizationKeys.MultiplayerTitle, 24);
            AddText(panel, BuiltInLocalizationKeys.MultiplayerServerAddress, 18, IxdeZaUiTheme.TextSecondary,
                48f);
            var address = AddInput(panel, "Server Address", "127.0.0.1", "127.0.0.1");
            var port = AddInput(panel, "Server Port", "7770", "7770");
            port.contentType = InputField.ContentType.IntegerNumber;
            var connect = AddButton(panel, BuiltInLocalizationKeys.MultiplayerConnect,
                () => TryRequestClient(address.text, port.text), true);
            AddButton(panel, BuiltInLocalizationKeys.CommonBack, () => ShowMainMenu());
            PrimarySelectable = connect; SelectForNavigation(address);
        }

        /// <summary>
        /// Builds the help window: a scrolling list of rows from seven help keys, with back as the
        /// focused button.
        /// </summary>
        void BuildHelp(RectTransform panel)
        {
            AddHeading(panel, BuiltInLocalizationKeys.HelpTitle, 22);
            AddPlainText(panel, "Các phím điều khiển và thao tác cơ bản trong trò chơi.", 12, IxdeZaUiTheme.TextMuted, 22f);
            var scrollObject = CreateObject("Help Scroll View", panel, typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
            scrollObject.GetComponent<Image>().color = Color.clear;
            var scrollElement = scrollObject.GetComponent<LayoutElement>();
            scrollElement.flexibleHeight = 1f;
            scrollElement.minHeight = 120f;
            var viewportObject = CreateObject("Viewport", scrollObject.transform, typeof(RectMask2D));
            Stretch(viewportObject.GetComponent<RectTransform>());
            var listObject = CreateObject("Help Cards List", viewportObject.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var list = listObject.GetComponent<RectTransform>();
            list.anchorMin = new Vector2(0f, 1f);
            list.anchorMax = Vector2.one;
            list.pivot = new Vector2(0.5f, 1f);
            list.sizeDelta = Vector2.zero;
            var listLayout = listObject.GetComponent<VerticalLayoutGroup>();
            listLayout.spacing = 6f;
            listLayout.childControlWidth = true;
            listLayout.childControlHeight = true;
            listLayout.childForceExpandHeight = false;
            listLayout.childForceExpandWidth = true;
            listObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = viewportObject.GetComponent<RectTransform>();
            scroll.content = list;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
            AddHelpRow(list, BuiltInLocalizationKeys.HelpMove);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpLook);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpInteract);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpInventory);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpQuests);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpSpells);
            AddHelpRow(list, BuiltInLocalizationKeys.HelpPause);
            var back = AddButton(panel, BuiltInLocalizationKeys.CommonBack, () => ShowMainMenu(), true, false, 13, 40f, TextAnchor.MiddleCenter);
            PrimarySelectable = back; SelectForNavigation(back);
        }

        // A help text made of "label: keys" parts split by bullets becomes one row per part.
        void AddHelpRow(RectTransform parent, ContentKey key)
        {
            // The text is split on bullets and kept split only when there are several parts and
            // each has a colon. For example, "Move: WASD • Jump: Space" gives two rows named with
            // the key plus " 0" and " 1".
            var parts = _localization.Resolve(key).Split('•');
            var split = parts.Length > 1;
            foreach (var part in parts)
                if (part.IndexOf(':') < 0) split = false;
            if (!split)
            {
                AddHelpRow(parent, key.Value, _localization.Resolve(key));
                return;
            }
            for (var index = 0; index < parts.Length; ++index)
                AddHelpRow(parent, key.Value + " " + index, parts[index].Trim());
        }

        /// <summary>
        /// Splits at the first colon into a label and a key badge. A colon at position 0 or none
        /// keeps the whole text as the label with no badge, and the label's first letter is
        /// upper-cased.
        /// </summary>
        void AddHelpRow(RectTransform parent, string name, string fullText)
        {
            var separator = fullText.IndexOf(':');
            var label = separator > 0 ? fullText.Substring(0, separator).Trim() : fullText;
            var keys = separator > 0 ? fullText.Substring(separator + 1).Trim() : string.Empty;
            if (label.Length > 0) label = char.ToUpperInvariant(label[0]) + label.Substring(1);
            var rowObject = CreateObject("Help Row " + name, parent, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowObject.GetComponent<Image>().color = IxdeZaUiTheme.CardBackgroundHover;
            rowObject.GetComponent<LayoutElement>().preferredHeight = 30f;
            var rowLayout = rowObject.GetComponent<HorizontalLayoutGroup>();
            rowLayout.padding = new RectOffset(16, 16, 2, 2);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childControlHeight = true;
            var row = rowObject.GetComponent<RectTransform>();
            var labelText = AddPlainText(row, label, 13, IxdeZaUiTheme.TextBright, 28f);
            var labelElement = labelText.GetComponent<LayoutElement>();
            labelElement.preferredWidth = 180f;
            labelElement.minWidth = 180f;
            labelElement.flexibleWidth = 0f;
            // A flexible spacer pushes the key badge to the right end of the row.
            CreateObject("Spacer", row, typeof(LayoutElement)).GetComponent<LayoutElement>().flexibleWidth = 1f;
            if (string.IsNullOrEmpty(keys)) return;
            var badgeObject = CreateObject("Key Badge", row, typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            badgeObject.GetComponent<Image>().color = IxdeZaUiTheme.BadgeBackground;
            badgeObject.GetComponent<LayoutElement>().preferredHeight = 26f;
            badgeObject.GetComponent<LayoutElement>().minWidth = 60f;
            var badgeLayout = badgeObject.GetComponent<HorizontalLayoutGroup>();
            badgeLayout.padding = new RectOffset(10, 10, 2, 2);
            badgeLayout.childAlignment = TextAnchor.MiddleCenter;
            badgeLayout.childControlWidth = true;
            badgeLayout.childControlHeight = true;
            AddPlainText(badgeObject.GetComponent<RectTransform>(), keys, 12, IxdeZaUiTheme.AccentMint, 22f, FontStyle.Bold).alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Fills in the message for its key: the loading key gets a world argument, the connecting
        /// key the stored address, and others are plain text. When back is not allowed it returns
        /// without focusing anything.
        /// </summary>
        void BuildStatus(RectTransform panel, ContentKey key, bool allowBack)
        {
            AddHeading(panel, BuiltInLocalizationKeys.AppTitle, 28);
            var message = key == BuiltInLocalizationKeys.LoadingWorld
                ? _localization.Format(key, Arguments("world", _offlineWorldsConfigured ? "thế giới" : "Isekai"))
                : key == BuiltInLocalizationKeys.LoadingConnecting
                    ? _localization.Format(key, Arguments("address", _pendingAddress))
                    : _localization.Resolve(key);
            AddLiteralText(panel, message, 24, IxdeZaUiTheme.TextPrimary, 180f);
            if (!allowBack) return;
            var cancel = AddButton(panel, BuiltInLocalizationKeys.CommonCancel, RequestCancel);
            PrimarySelectable = cancel; SelectForNavigation(cancel);
        }

        /// <summary>
        /// The retry variant is the connection failure: a multiplayer heading, retry as primary and
        /// a cancel button. The other variant is the fatal error, with a generic message filled
        /// with the unavailable text and back to the main menu. Both end with a danger-styled quit
        /// button.
        /// </summary>
        void BuildFailure(RectTransform panel, ContentKey key, bool retry)
        {
            AddHeading(panel, retry ? BuiltInLocalizationKeys.MultiplayerTitle : BuiltInLocalizationKeys.ErrorTitle, 24);
            var message = key == BuiltInLocalizationKeys.ErrorGeneric
                ? _localization.Format(key, Arguments("message", _localization.Resolve(BuiltInLocalizationKeys.CommonUnavailable)))
                : _localization.Resolve(key);
            AddLiteralText(panel, message, 24, IxdeZaUiTheme.Danger, 120f);
            var primary = retry
                ? AddButton(panel, BuiltInLocalizationKeys.MultiplayerRetry, RequestRetry, true)
                : AddButton(panel, BuiltInLocalizationKeys.CommonBack, ShowMainMenu, true);
            if (retry) AddButton(panel, BuiltInLocalizationKeys.CommonCancel, RequestCancel);
            AddButton(panel, BuiltInLocalizationKeys.MenuQuit, () => QuitRequested?.Invoke(), false, true);
            PrimarySelectable = primary; SelectForNavigation(primary);
        }

        /// <summary>
        /// Clamps the page like ShowWorldList but skips its catalog, deletion and pending-delete
        /// handling; only the pagination buttons call it.
        /// </summary>
        void ShowWorldListPage(int page)
        {
            var pageCount = Math.Max(1, (_offlineWorlds.Count + WorldsPerPage - 1) / WorldsPerPage);
            _worldListPage = Math.Max(0, Math.Min(page, pageCount - 1));
            _model.ShowWorldList(); Rebuild();
        }

        /// <summary>
        /// The configured catalog in display order; ConfigureOfflineWorlds replaces it as a whole.
        /// </summary>
        readonly System.Collections.Generic.List<IxdeZaWorldEntry> _offlineWorlds =
            new System.Collections.Generic.List<IxdeZaWorldEntry>();
        /// <summary>
        /// Address shown on the connecting screen; TryRequestClient stores the trimmed address
        /// here.
        /// </summary>
        string _pendingAddress = "127.0.0.1";

        /// <summary>
        /// New-world form values kept across rebuilds; ConfigureOfflineWorlds resets them to empty
        /// names, Isekai, Standard and infinite.
        /// </summary>
        string _pendingWorldName = string.Empty;
        string _pendingCharacterName = string.Empty;
        IxdeZaBuiltInPack _selectedNewWorldPack = IxdeZaBuiltInPack.BuiltInIsekai;
        WorldGameplayMode _selectedNewWorldMode = WorldGameplayMode.Standard;
        bool _selectedNewWorldInfinite = true;
        /// <summary>
        /// The continue card shows a fixed home-and-other-worlds line for worlds on this pack.
        /// </summary>
        public const IxdeZaBuiltInPack SharedWorldPack = IxdeZaBuiltInPack.BuiltInIsekai;

        /// <summary>
        /// Message for the launch failure screen; ConfigureOfflineWorlds clears it.
        /// </summary>
        string _worldLaunchFailureMessage = string.Empty;
        /// <summary>
        /// One-off notice shown atop the world list in place of its default hint.
        /// </summary>
        string _worldListNotice = string.Empty;

        /// <summary>
        /// Rejects values outside the enum, rebuilds the form with the new pack and focuses the
        /// name field; focusing must follow Rebuild because the controls are new.
        /// </summary>
        void SelectNewWorldPack(IxdeZaBuiltInPack pack)
        {
            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack)) throw new ArgumentOutOfRangeException(nameof(pack));
            _selectedNewWorldPack = pack; _model.ShowNewWorld(); Rebuild();
            FocusNewWorldControl("World Name Input");
        }

        /// <summary>
        /// Only Standard and Creative are accepted; other values throw before anything changes.
        /// </summary>
        void SelectNewWorldMode(WorldGameplayMode mode)
        {
            if (mode != WorldGameplayMode.Standard && mode != WorldGameplayMode.Creative) throw new ArgumentOutOfRangeException(nameof(mode));
            _selectedNewWorldMode = mode; _model.ShowNewWorld(); Rebuild();
            FocusNewWorldControl(mode == WorldGameplayMode.Creative ? "Mode Creative" : "Mode Standard");
        }

        void SelectNewWorldInfinite(bool infinite)
        {
            _selectedNewWorldInfinite = infinite; _model.ShowNewWorld(); Rebuild();
            FocusNewWorldControl(infinite ? "Size Infinite" : "Size Bounded");
        }

        // The scroll viewport follows the controls, so focus is the only move
        // that reveals what keyboard and controller navigation selects.
        ScrollRect _newWorldScroll;
        /// <summary>
        /// Selection seen last frame by LateUpdate; Rebuild clears it so the first selection in a
        /// new form is checked.
        /// </summary>
        GameObject _lastNewWorldSelection;

        public void SelectNewWorldContent(IxdeZaBuiltInPack pack) => SelectNewWorldPack(pack);

        /// <summary>
        /// Short pack label for world rows and the continue card; values outside the three packs
        /// throw.
        /// </summary>
        static string GetPackLabel(IxdeZaBuiltInPack pack) => pack switch
        {
            IxdeZaBuiltInPack.BuiltInCore => "Cơ bản",
            IxdeZaBuiltInPack.BuiltInSurvival => "Sinh tồn",
            IxdeZaBuiltInPack.BuiltInIsekai => "Isekai",
            _ => throw new ArgumentOutOfRangeException(nameof(pack)),
        };

        /// <summary>
        /// Mode label for world rows and the continue card; values other than Standard and Creative
        /// throw.
        /// </summary>
        static string GetModeLabel(WorldGameplayMode mode) => mode switch
        {
            WorldGameplayMode.Standard => "Sinh tồn",
            WorldGameplayMode.Creative => "Sáng tạo",
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };

        /// <summary>
        /// One-paragraph description of a pack for the new-world form; unknown values throw.
        /// </summary>
        static string GetPackDescription(IxdeZaBuiltInPack pack) => pack switch
        {
            IxdeZaBuiltInPack.BuiltInCore => "Thu thập vật liệu, đặt khối và xây dựng.",
            IxdeZaBuiltInPack.BuiltInSurvival => "Sinh tồn với nhu cầu và thử thách khắc nghiệt hơn.",
            IxdeZaBuiltInPack.BuiltInIsekai => "Quê nhà có ngôi làng để sinh sống và xây dựng. Khi được triệu hồi, bạn sang dị giới, nơi có mana và phép thuật.",
            _ => throw new ArgumentOutOfRangeException(nameof(pack)),
        };

        /// <summary>
        /// Label naming which packs a choice combines; unknown values throw.
        /// </summary>
        static string GetPackChoiceLabel(IxdeZaBuiltInPack pack) => pack switch
        {
            IxdeZaBuiltInPack.BuiltInCore => "Chỉ Cơ bản",
            IxdeZaBuiltInPack.BuiltInSurvival => "Cơ bản + Sinh tồn",
            IxdeZaBuiltInPack.BuiltInIsekai => "Cơ bản + Isekai",
            _ => throw new ArgumentOutOfRangeException(nameof(pack)),
        };

        /// <summary>
        /// A name is valid when it is not blank and is at most 48 characters after trimming. "  a
        /// " passes, and a 49-character name fails.
        /// </summary>
        static bool IsValidWorldName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.Trim().Length <= 48;
        }

        void EnsureOfflineWorldsConfigured()
        {
            if (!_offlineWorldsConfigured)
                throw new InvalidOperationException("Offline worlds have not been configured.");
        }

        /// <summary>
        /// Goes to the connecting screen before raising the retry event, and does not check the
        /// address again.
        /// </summary>
        void RequestRetry()
        {
            _model.ShowConnecting(); Rebuild(); RetryRequested?.Invoke();
        }

        /// <summary>
        /// With no listener the shell returns to the main menu itself.
        /// </summary>
        void RequestCancel()
        {
            if (CancelRequested == null) ShowMainMenu(); else CancelRequested.Invoke();
        }

        /// <summary>
        /// Saves first, then applies audio, display and UI scale. The localization is rebuilt so a
        /// new locale takes effect, and the draft is dropped before the main menu is built in the
        /// chosen language.
        /// </summary>
        void ApplyDraftSettings(IxdeZaClientSettings applied)
        {
            _settings = applied;
            _settingsRepository.Save(_settings);
            IxdeZaAudioChannel.Apply(_settings);
            IxdeZaDisplaySettings.Apply(_settings);
            UiRoot.SetUiScale(_settings.UiScale);
            _localization = new LocalizationService(_activePack, _settings.Locale);
            _settingsDraft = null;
            ShowMainMenu();
        }

        void ResetDraftSettings()
        {
            _settingsDraft = new IxdeZaClientSettingsDraft(_settings);
        }

        void CancelSettings()
        {
            // The live preview changed the sound: put it back.
            IxdeZaAudioChannel.Apply(_settings);
            ResetDraftSettings();
            // Rebuilt from the saved locale, so the main menu shows the language in force before
            // the settings screen opened.
            _localization = new LocalizationService(_activePack, _settings.Locale);
            ShowMainMenu();
        }
        /// <summary>
        /// Section header: an upper-cased 10-point label over a one-unit line in the card border
        /// color, 18 units tall in total.
        /// </summary>
        void AddSectionDivider(RectTransform parent, string title)
        {
            var divider = CreateObject("Section Divider " + title, parent, typeof(VerticalLayoutGroup), typeof(LayoutElement));
            divider.GetComponent<LayoutElement>().preferredHeight = 18f;
            var layout = divider.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var label = AddPlainText(divider.GetComponent<RectTransform>(), title.ToUpperInvariant(), 10, IxdeZaUiTheme.AccentMint, 13f, FontStyle.Bold);
            label.alignment = TextAnchor.MiddleLeft;

            var lineObject = CreateObject("Line", divider.transform, typeof(Image), typeof(LayoutElement));
            lineObject.GetComponent<LayoutElement>().preferredHeight = 1f;
            var lineImage = lineObject.GetComponent<Image>();
            lineImage.color = new Color(IxdeZaUiTheme.CardBorder.r, IxdeZaUiTheme.CardBorder.g, IxdeZaUiTheme.CardBorder.b, 0.8f);
        }

        /// <summary>
        /// The row height is the font size plus 24, so a 24-point heading is 48 high.
        /// </summary>
        void AddHeading(RectTransform parent, ContentKey key, int size = 24)
        {
            AddText(parent, key, size, IxdeZaUiTheme.TextPrimary, size + 24f, FontStyle.Bold);
        }

        Text AddText(RectTransform parent, ContentKey key, int size, Color color, float height,
            FontStyle style = FontStyle.Normal)
        {
            return AddLiteralText(parent, _localization.Resolve(key), size, color, height, style);
        }

        /// <summary>
        /// Rich text is turned off so a world or character name containing markup shows as typed.
        /// </summary>
        Text AddPlainText(RectTransform parent, string value, int size, Color color, float height,
            FontStyle style = FontStyle.Normal)
        {
            var text = AddLiteralText(parent, value, size, color, height, style);
            text.supportRichText = false;
            return text;
        }

        /// <summary>
        /// Every text gets a LayoutElement whose preferred height is its row height in the parent
        /// layout; rich text stays at the component's default here.
        /// </summary>
        Text AddLiteralText(RectTransform parent, string value, int size, Color color, float height,
            FontStyle style = FontStyle.Normal)
        {
            var textObject = CreateObject("Text", parent, typeof(Text), typeof(LayoutElement));
            var text = textObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.text = value;
            textObject.GetComponent<LayoutElement>().preferredHeight = height;
            return text;
        }

        /// <summary>
        /// Button with a literal label. Normal, highlight and selected colors depend on danger and
        /// primary, and the image is then set to white so the button's color tint shows those
        /// colors unchanged. The click sound is added before the action.
        /// </summary>
        Button AddLiteralButton(
            RectTransform parent,
            string objectName,
            string label,
            UnityAction action,
            bool primary = false,
            bool danger = false,
            int fontSize = 14,
            float height = 42f,
            TextAnchor alignment = TextAnchor.MiddleLeft,
            float horizontalPadding = 16f)
        {
            var buttonObject = CreateObject(objectName, parent, typeof(Image), typeof(Button), typeof(LayoutElement));
            var image = buttonObject.GetComponent<Image>();
            image.color = danger
                ? IxdeZaUiTheme.Danger
                : primary
                    ? IxdeZaUiTheme.Primary
                    : IxdeZaUiTheme.SurfaceRaised;
            var button = buttonObject.GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = danger
                ? IxdeZaUiTheme.Danger
                : primary
                    ? IxdeZaUiTheme.HudSelectedSurface
                    : IxdeZaUiTheme.SurfaceRaised;
            colors.highlightedColor = danger
                ? IxdeZaUiTheme.Danger
                : IxdeZaUiTheme.CardBackgroundHover;
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.25f, 0.29f, 0.33f, 0.75f);
            button.colors = colors;
            image.color = Color.white;
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            button.onClick.AddListener(action);
            buttonObject.GetComponent<LayoutElement>().preferredHeight = height;
            var labelObject = CreateObject("Label", buttonObject.transform, typeof(Text));
            Stretch(labelObject.GetComponent<RectTransform>(), horizontalPadding, 2f);
            var text = labelObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = fontSize;
            text.fontStyle = primary ? FontStyle.Bold : FontStyle.Normal;
            text.alignment = alignment;
            text.color = primary && image.color == IxdeZaUiTheme.Primary
                ? IxdeZaUiTheme.TextDarkOnMint
                : IxdeZaUiTheme.TextPrimary;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = label ?? string.Empty;
            return button;
        }

        /// <summary>
        /// The same construction as AddLiteralButton, but the label is resolved from a localization
        /// key and the object is named after that key.
        /// </summary>
        Button AddButton(
            RectTransform parent,
            ContentKey key,
            UnityAction action,
            bool primary = false,
            bool danger = false,
            int fontSize = 14,
            float height = 42f,
            TextAnchor alignment = TextAnchor.MiddleLeft,
            float horizontalPadding = 16f)
        {
            var buttonObject = CreateObject("Button " + key.Value, parent, typeof(Image), typeof(Button), typeof(LayoutElement));
            var image = buttonObject.GetComponent<Image>();
            image.color = danger
                ? IxdeZaUiTheme.Danger
                : primary
                    ? IxdeZaUiTheme.Primary
                    : IxdeZaUiTheme.SurfaceRaised;
            var button = buttonObject.GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = danger
                ? IxdeZaUiTheme.Danger
                : primary
                    ? IxdeZaUiTheme.HudSelectedSurface
                    : IxdeZaUiTheme.SurfaceRaised;
            colors.highlightedColor = danger
                ? IxdeZaUiTheme.Danger
                : IxdeZaUiTheme.CardBackgroundHover;
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.25f, 0.29f, 0.33f, 0.75f);
            button.colors = colors;
            image.color = Color.white;
            button.onClick.AddListener(() => IxdeZaUiAudio.Click(gameObject));
            button.onClick.AddListener(action);
            buttonObject.GetComponent<LayoutElement>().preferredHeight = height;
            var labelObject = CreateObject("Label", buttonObject.transform, typeof(Text));
            Stretch(labelObject.GetComponent<RectTransform>(), horizontalPadding, 2f);
            var text = labelObject.GetComponent<Text>();
            text.font = UiRoot.BodyFont;
            text.fontSize = fontSize;
            text.fontStyle = primary ? FontStyle.Bold : FontStyle.Normal;
            text.alignment = alignment;
            text.color = primary && image.color == IxdeZaUiTheme.Primary
                ? IxdeZaUiTheme.TextDarkOnMint
                : IxdeZaUiTheme.TextPrimary;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = _localization.Resolve(key);
            return button;
        }

        /// <summary>
        /// An InputField needs both a text component and a placeholder, so both are created inset
        /// 16 by 4. The starting text is set only after they are wired.
        /// </summary>
        InputField AddInput(RectTransform parent, string name, string value, string placeholderValue, int fontSize = 14,
            float height = 42f)
        {
            var objectValue = CreateObject(name, parent, typeof(Image), typeof(InputField), typeof(LayoutElement));
            objectValue.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            objectValue.GetComponent<LayoutElement>().preferredHeight = height;
            var field = objectValue.GetComponent<InputField>();
            var placeholderObject = CreateObject("Placeholder", objectValue.transform, typeof(Text));
            Stretch(placeholderObject.GetComponent<RectTransform>(), 16f, 4f);
            var placeholder = placeholderObject.GetComponent<Text>();
            ConfigureInputText(placeholder, IxdeZaUiTheme.TextSecondary, fontSize);
            placeholder.text = placeholderValue;
            var valueObject = CreateObject("Value", objectValue.transform, typeof(Text));
            Stretch(valueObject.GetComponent<RectTransform>(), 16f, 4f);
            var text = valueObject.GetComponent<Text>();
            ConfigureInputText(text, IxdeZaUiTheme.TextPrimary, fontSize);
            field.textComponent = text;
            field.placeholder = placeholder;
            field.text = value;
            return field;
        }

        /// <summary>
        /// Shared text setup for an input's value and placeholder, with rich text off.
        /// </summary>
        void ConfigureInputText(Text text, Color color, int fontSize = 14)
        {
            text.font = UiRoot.BodyFont;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
        }


        /// <summary>
        /// A labelled slider: a header with the key's text and a live readout, above a track, fill
        /// and handle. The fill area is 16 narrower, matching the handle area's 8-unit inset on
        /// each side, so the fill ends under the handle.
        /// </summary>
        Slider AddSlider(RectTransform parent, ContentKey key, float minimum, float maximum, float value)
        {
            var sliderObject = CreateObject("Slider " + key.Value, parent, typeof(VerticalLayoutGroup), typeof(LayoutElement));
            sliderObject.GetComponent<LayoutElement>().preferredHeight = 62f;
            var container = sliderObject.GetComponent<VerticalLayoutGroup>();
            container.spacing = 4f;
            container.childControlWidth = true;
            container.childControlHeight = true;
            container.childForceExpandWidth = true;
            container.childForceExpandHeight = false;
            var header = CreateObject("Header", sliderObject.transform, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            header.GetComponent<LayoutElement>().preferredHeight = 28f;
            var headerLayout = header.GetComponent<HorizontalLayoutGroup>();
            headerLayout.spacing = 8f;
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = true;
            var labelElement = AddText(header.GetComponent<RectTransform>(), key, 18, IxdeZaUiTheme.TextPrimary, 28f).GetComponent<LayoutElement>();
            labelElement.flexibleWidth = 1f;
            labelElement.preferredHeight = 28f;
            var readout = AddLiteralText(header.GetComponent<RectTransform>(), FormatSliderValue(key, value), 18,
                IxdeZaUiTheme.AccentMint, 28f, FontStyle.Bold);
            readout.alignment = TextAnchor.MiddleRight;
            var readoutElement = readout.GetComponent<LayoutElement>();
            readoutElement.preferredWidth = 70f;
            readoutElement.preferredHeight = 28f;
            var controlObject = CreateObject("Control", sliderObject.transform, typeof(Slider), typeof(LayoutElement));
            controlObject.GetComponent<LayoutElement>().preferredHeight = 28f;
            var slider = controlObject.GetComponent<Slider>();
            slider.minValue = minimum;
            slider.maxValue = maximum;
            slider.value = value;
            var backgroundObject = CreateObject("Background", controlObject.transform, typeof(Image));
            var backgroundRect = backgroundObject.GetComponent<RectTransform>();
            backgroundRect.anchorMin = new Vector2(0f, 0.5f);
            backgroundRect.anchorMax = new Vector2(1f, 0.5f);
            backgroundRect.pivot = new Vector2(0.5f, 0.5f);
            backgroundRect.sizeDelta = new Vector2(0f, 6f);
            backgroundRect.anchoredPosition = Vector2.zero;
            backgroundObject.GetComponent<Image>().color = IxdeZaUiTheme.CardBorder;
            var fillAreaObject = CreateObject("Fill Area", controlObject.transform, Array.Empty<Type>());
            var fillAreaRect = fillAreaObject.GetComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0f, 0.5f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.5f);
            fillAreaRect.pivot = new Vector2(0.5f, 0.5f);
            fillAreaRect.sizeDelta = new Vector2(-16f, 6f);
            fillAreaRect.anchoredPosition = Vector2.zero;
            var fillObject = CreateObject("Fill", fillAreaObject.transform, typeof(Image));
            Stretch(fillObject.GetComponent<RectTransform>());
            fillObject.GetComponent<Image>().color = IxdeZaUiTheme.AccentMint;
            slider.fillRect = fillObject.GetComponent<RectTransform>();
            var handleAreaObject = CreateObject("Handle Slide Area", controlObject.transform, Array.Empty<Type>());
            var handleAreaRect = handleAreaObject.GetComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = new Vector2(8f, 0f);
            handleAreaRect.offsetMax = new Vector2(-8f, 0f);
            var handleObject = CreateObject("Handle", handleAreaObject.transform, typeof(Image));
            var handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.sizeDelta = new Vector2(16f, 16f);
            handleObject.GetComponent<Image>().color = IxdeZaUiTheme.TextBright;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleObject.GetComponent<Image>();
            slider.onValueChanged.AddListener(val => readout.text = FormatSliderValue(key, val));
            return slider;
        }

        /// <summary>
        /// Invariant culture gives a dot decimal. UI scale 1.25 shows "1.25x", any volume key 0.8
        /// shows "80%", mouse sensitivity 2 shows "2.0x", and other keys show two decimals.
        /// </summary>
        static string FormatSliderValue(ContentKey key, float value)
        {
            if (key == BuiltInLocalizationKeys.SettingsUiScale)
                return value.ToString("0.00", CultureInfo.InvariantCulture) + "x";
            if (key == BuiltInLocalizationKeys.SettingsMasterVolume
                || key == BuiltInLocalizationKeys.SettingsEffectsVolume
                || key == BuiltInLocalizationKeys.SettingsEnvironmentVolume
                || key == BuiltInLocalizationKeys.SettingsMusicVolume
                || key == BuiltInLocalizationKeys.SettingsUiVolume)
                return Mathf.RoundToInt(value * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            if (key == BuiltInLocalizationKeys.SettingsMouseSensitivity)
                return value.ToString("0.0", CultureInfo.InvariantCulture) + "x";
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // A square box with a check mark.
        Toggle AddToggle(RectTransform parent, ContentKey key, bool value)
        {
            var toggleObject = CreateObject("Toggle " + key.Value, parent, typeof(Toggle), typeof(LayoutElement));
            toggleObject.GetComponent<LayoutElement>().preferredHeight = 32f;
            var toggle = toggleObject.GetComponent<Toggle>();
            toggle.isOn = value;
            var backgroundObject = CreateObject("Background", toggleObject.transform, typeof(Image));
            var background = backgroundObject.GetComponent<RectTransform>();
            background.anchorMin = new Vector2(0f, 0.5f);
            background.anchorMax = new Vector2(0f, 0.5f);
            background.pivot = new Vector2(0f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = new Vector2(20f, 20f);
            backgroundObject.GetComponent<Image>().color = IxdeZaUiTheme.CardBorder;
            var checkObject = CreateObject("Checkmark", backgroundObject.transform, typeof(Image));
            var checkRect = checkObject.GetComponent<RectTransform>();
            checkRect.anchorMin = new Vector2(0.5f, 0.5f);
            checkRect.anchorMax = new Vector2(0.5f, 0.5f);
            checkRect.pivot = new Vector2(0.5f, 0.5f);
            checkRect.anchoredPosition = Vector2.zero;
            checkRect.sizeDelta = new Vector2(12f, 12f);
            checkObject.GetComponent<Image>().color = IxdeZaUiTheme.AccentMint;
            // The checkmark is shown while on, and the box is the graphic tinted on hover; the
            // label starts 30 units in to clear the 20-unit box.
            toggle.graphic = checkObject.GetComponent<Image>();
            toggle.targetGraphic = backgroundObject.GetComponent<Image>();
            var labelObject = CreateObject("Label", toggleObject.transform, typeof(Text));
            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(30f, 0f);
            labelRect.offsetMax = Vector2.zero;
            var label = labelObject.GetComponent<Text>();
            label.font = UiRoot.BodyFont;
            label.fontSize = 12;
            label.color = IxdeZaUiTheme.TextPrimary;
            label.alignment = TextAnchor.MiddleLeft;
            label.text = _localization.Resolve(key);
            return toggle;
        }

        /// <summary>
        /// Does nothing without an EventSystem, for null, or for a control that is not
        /// interactable, so a disabled primary control is not focused.
        /// </summary>
        void SelectForNavigation(Selectable selectable)
        {
            if (EventSystem == null || selectable == null || !selectable.interactable) return;
            EventSystem.SetSelectedGameObject(selectable.gameObject);
        }

        /// <summary>
        /// The RectTransform is put first so the object is created as a UI object. Parenting with
        /// worldPositionStays false keeps local layout values as set.
        /// </summary>
        static GameObject CreateObject(
            string name,
            Transform parent,
            params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            Array.Copy(components, 0, types, 1, components.Length);
            var objectValue = new GameObject(name, types);
            objectValue.transform.SetParent(parent, false);
            return objectValue;
        }



        /// <summary>
        /// Builds a one-entry ordinal dictionary for LocalizationService.Format.
        /// </summary>
        static System.Collections.Generic.IReadOnlyDictionary<string, object> Arguments(
            string key,
            object value)
        {
            return new System.Collections.Generic.Dictionary<string, object>(1, StringComparer.Ordinal)
            {
                { key, value },
            };
        }

        /// <summary>
        /// Fills the parent inset by the padding on each side; Stretch(rect, 8, 8) leaves 8 on
        /// every edge, and negative values grow it past the parent.
        /// </summary>
        static void Stretch(
            RectTransform rect,
            float horizontalPadding = 0f,
            float verticalPadding = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(horizontalPadding, verticalPadding);
            rect.offsetMax = new Vector2(-horizontalPadding, -verticalPadding);
        }

        /// <summary>
        /// Unity's null test also treats destroyed objects as null. In play mode Destroy runs later
        /// in the frame; outside play mode DestroyImmediate is used.
        /// </summary>
        static void DestroyOwnedObject(UnityEngine.Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) Destroy(target);
            else DestroyImmediate(target);
        }
    }
}
