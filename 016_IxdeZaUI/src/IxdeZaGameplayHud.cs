/*
 * Keeps the state of one gameplay HUD component: references to the Unity UI objects of each HUD
 * element, plus the timers, cached signatures and layout sizes those elements use.
 * DisallowMultipleComponent allows only one per GameObject. DefaultExecutionOrder(-3000) runs its
 * Unity callbacks ahead of scripts with a higher order value. The one built element here is the
 * crafting-details box. It is a fixed-height ScrollRect with a clipping viewport and a self-sizing
 * vertical content column, linked to a right-edge scrollbar. StretchCraftingRect fills a rect over
 * its parent before any inset is applied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Presentation;
using IxdeZa.UI.FormulaEditor;
using Input = UnityEngine.Input;

namespace IxdeZa.UI;

/// <summary>The minimal default player HUD and pause menu, always present during local play.</summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-3000)]
public sealed partial class IxdeZaGameplayHud : MonoBehaviour
{
    /// <summary>
    /// BuildCraftingDetailsSurface stores the ScrollRect of the crafting-details box here, and its
    /// rows are laid out inside that ScrollRect's content.
    /// </summary>
    ScrollRect? _craftingDetails;
    readonly List<CraftingDetailRow> _craftingRows = new();
    string? _craftingPageIdentity;
    /// <summary>
    /// Cell and icon sizes are in canvas units. Seven cells sit in a row that is 462 units wide in
    /// total (7 × 66).
    /// </summary>
    const float AfflictionCellWidth = 66f, AfflictionIconSize = 22f;
    const int AfflictionCellCount = 7;
    RectTransform? _afflictionRow;
    /// <summary>
    /// These four arrays all take their length from AfflictionCellCount, so each has exactly seven
    /// entries and none can be longer.
    /// </summary>
    readonly GameObject[] _afflictionCells = new GameObject[AfflictionCellCount];
    readonly Image[] _afflictionIcons = new Image[AfflictionCellCount];
    readonly Image[] _afflictionTimers = new Image[AfflictionCellCount];
    readonly Text[] _afflictionTexts = new Text[AfflictionCellCount];
    RawImage? _afflictionVeil, _afflictionDim;
    RectTransform? _swingMeter;
    Image? _swingFill;
    RectTransform? _poiseMeter;
    Image? _poiseFill;
    Text? _combatCallout;
    float _combatCalloutUntil;
    Color _combatCalloutInk;
    Text? _afflictionBanner;
    /// <summary>
    /// These static fields are shared by every instance of the class rather than held per HUD.
    /// </summary>
    static Texture2D? _vignetteTexture;
    static Sprite? _breathSprite;
    readonly List<IxdeZaAfflictionHudEntry> _afflictions = new();
    float _breath;
    /// <summary>How long a blow callout holds before it fades back out.</summary>
    public const float CombatCalloutSeconds = 0.9f;
    const int BossBarTicks = 4;
    const float BossBarWidth = 560f;
    RectTransform? _bossBar;
    Text? _bossName;
    Text? _bossTitle;
    Image? _bossFill, _bossTrail, _bossPoise;
    /// <summary>
    /// The array has one slot per tick. BossBarTicks is 4, so it holds four tick rects for a bar
    /// 560 units wide.
    /// </summary>
    readonly RectTransform?[] _bossTicks = new RectTransform[BossBarTicks];
    float _bossTrailShare, _bossShownShare, _bossTrailHoldUntil;

    GameObject? _containerScreenRoot;
    IxdeZaContainerPanel? _containerScreen;
    readonly List<IxdeZaBenchBagSlotView> _containerBag = new();
    IxdeZaScreenFade? _screenFade;
    const float ControlsHintHeight = 48f, ControlsRowHeight = 26f;
    GameObject? _controlsListRoot;
    TextAnchor _panelBodyAlignment;
    bool _panelBodyAlignmentKnown;
    const float CraftingViewsMaxAge = 0.5f;
    GameObject? _craftingScreenRoot;
    IxdeZaCraftingPanel? _craftingScreen;
    readonly List<IxdeZaCraftingRecipeView> _craftingViews = new();
    uint _craftingViewsRevision;
    /// <summary>
    /// Negative infinity places the last build time before any real clock value.
    /// </summary>
    float _craftingViewsAt = float.NegativeInfinity;
    bool _craftingViewsVietnamese;
    ContentKey _craftingStationOnOpen = ContentKey.None;
    bool _craftingScreenWasShown;
    ContentKey _craftingOpenedAt = ContentKey.None;
    const float StationNoticeSeconds = 5f;
    GameObject? _benchTableRoot;
    IxdeZaBenchTablePanel? _benchTable;
    GameObject? _stationSideRoot;
    IxdeZaStationSidePanel? _stationSide;
    readonly List<IxdeZaBenchBagSlotView> _benchBag = new();
    readonly List<IxdeZaCraftingRecipeView> _stationRecipes = new();
    ContentKey _stationRecipesFor = ContentKey.None;
    /// <summary>
    /// Both build markers start at -1, which is below any non-negative build number.
    /// </summary>
    int _stationRecipesBuild = -1;
    int _craftingViewsBuild = -1;
    float _stationNoticeUntil;
    bool _stationWasWorking;
    Text? _stationsLine;
    GameObject? _stationsPlate;
    float _stationsLineAt = float.NegativeInfinity;

    /// <summary>
    /// The HashSet keeps each content key at most once, so adding the same item twice leaves one
    /// entry.
    /// </summary>
    readonly HashSet<ContentKey> _discoveredItems = new();

    const int ItemNoteMaximumLines = 4;
    const int ItemUseMaximumLines = 6;

    const float KeyHintRowHeight = 20f;
    const float KeyHintRowGap = 3f;
    const float KeyHintPadding = 3f;
    /// <summary>
    /// The chip, cap, padding and label gaps are all spacing in canvas units. Cap text is one point
    /// smaller than label text (11 versus 12).
    /// </summary>
    const float KeyHintChipGap = 12f, KeyHintCapGap = 2f,
        KeyHintCapPadding = 5f, KeyHintCapMinWidth = 20f;
    const float KeyHintLabelGap = 5f;
    const float KeyHintLeft = 22f, KeyHintBottom = 16f, KeyHintHotbarClearance = 16f;
    /// <summary>
    /// The key-hint strip allows at most two rows of 20 units each.
    /// </summary>
    const int KeyHintMaxRows = 2;
    const int KeyHintFontSize = 12;
    const int KeyHintCapFontSize = 11;
    RectTransform? _keyHintRect;
    readonly List<GameObject> _keyHintChips = new();
    IxdeZaGameplayInputBindingProfile? _keyHintBindings;
    string? _keyHintSessionLine;
    bool _keyHintVietnamese;
    int _keyHintFlags;
    int _keyHintWidth;
    string? _keyHintPanelText;

    const float NeedStripGap = 4f, NeedStripHeight = 30f,
        NeedCellWidth = 60f, NeedIconSize = 26f;
    const int NeedLowThreshold = 20;
    RectTransform? _needStripRect;
    GameObject? _hungerNeed, _thirstNeed;
    Image? _hungerNeedFill, _thirstNeedFill;
    Text? _hungerNeedValue, _thirstNeedValue;
    static Sprite? _drumstickSprite, _waterDropSprite;

    const float PauseColumnWidth = 460f, PauseColumnLeft = 88f;
    const float PauseEntryHeight = 46f;
    const float PauseKeysWidth = 420f, PauseKeysRight = 72f,
        PauseKeyRowHeight = 26f;
    /// <summary>
    /// The pause keys card has its own minimum canvas width, separate from the column and card
    /// widths above.
    /// </summary>
    const float PauseKeysMinimumCanvasWidth = 1088f;
    static Texture2D? _pauseShadeTexture;
    GameObject? _pauseRoot;
    bool _pauseBuiltVietnamese;
    Text? _pausePlaceText, _pauseStatusText;
    Button? _pauseResume, _pauseSave, _pauseSettings, _pauseControls, _pauseHelp,
        _pauseReturnToMenu, _pauseQuit, _pauseReset;
    Text? _pauseResetLabel;
    GameObject? _pauseLeaveGap, _pauseLeaveHeader;
    RectTransform? _pauseKeysCard;
    readonly List<GameObject> _pauseKeyRows = new();
    IxdeZaGameplayInputBindingProfile? _pauseKeysBindings;
    string? _pauseKeysSessionLine;
    int _pauseKeysFlags;
    string? _pauseSavedAt;
    bool _pauseReturn;
    bool _controlsOpenedFromPause;

    const string GuildCommissionQuestId = "guild_first_commission";

    Func<IReadOnlyList<IxdeZaQuestUiEntry>>? _questJournalProvider;
    GameObject? _questJournalRoot;
    IxdeZaQuestJournalPanel? _questJournalPanel;
    string _questJournalSignature = string.Empty;
    string _trackedQuestId = string.Empty;
    bool _trackedQuestChosen;
    readonly List<IxdeZaQuestUiEntry> _questScratch = new();

    GameObject? _settingsControls;
    IxdeZaClientSettingsDraft? _settingsDraft;

    const float SettingsPanelWidth = 1040f, SettingsPanelHeight = 640f;

    const float SkillCardHeight = 50f, SkillCardGap = 4f;
    GameObject? _skillCardsRoot;
    readonly List<IxdeZaAbilityUiSnapshot> _skillCardsShown = new();

    const float SkillBookHeadingHeight = 24f, SkillBookRowHeight = 36f;
    readonly List<ContentKey> _skillBookLearned = new();
    ContentKey _skillBookSelected;

    const int SkillBookEntriesPerRow = 4;

    GameObject? _spellBookRoot;
    IxdeZaSpellBookPanel? _spellBookPanel;
    string _spellBookSignature = string.Empty;
    readonly List<IxdeZaSpellBookSlotUi> _spellBookSlots = new();
    readonly List<IxdeZaSpellBookEntryUi> _spellBookEntries = new();

    const float SpellOrbSize = 40f;

    /// <summary>
    /// These arrays take their length from IxdeZaHudLayout.VisibleAbilitySlotCount. That is a
    /// different constant from the local VisibleAbilitySlotCount declared below.
    /// </summary>
    readonly Image[] _abilityOrbs = new Image[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Image[] _abilityCooldownSweeps = new Image[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Text[] _abilityCooldownTexts = new Text[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly float[] _abilityCooldownPeaks = new float[IxdeZaHudLayout.VisibleAbilitySlotCount];

    const float RefreshInterval = 0.1f;
    const int CanonicalAbilitySlotCount = 6;
    const int VisibleAbilitySlotCount = 3;
    public const float GuildTurnInInteractionRadius = 4.5f;

    readonly Text[] _abilityTexts = new Text[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Text[] _abilityKeyTexts = new Text[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Text[] _abilityStateTexts = new Text[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Button[] _abilityButtons = new Button[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Image[] _abilityImages = new Image[IxdeZaHudLayout.VisibleAbilitySlotCount];
    readonly Text[] _itemTexts = new Text[IxdeZaHudLayout.ItemSlotCount];
    readonly Text[] _itemKeyTexts = new Text[IxdeZaHudLayout.ItemSlotCount];
    readonly Text[] _itemCountTexts = new Text[IxdeZaHudLayout.ItemSlotCount];
    readonly Image[] _itemImages = new Image[IxdeZaHudLayout.ItemSlotCount];
    readonly RawImage[] _itemIcons = new RawImage[IxdeZaHudLayout.ItemSlotCount];
    readonly ContentKey[] _itemIconKeys = new ContentKey[IxdeZaHudLayout.ItemSlotCount];
    readonly Outline[] _itemOutlines = new Outline[IxdeZaHudLayout.ItemSlotCount];
    /// <summary>
    /// Ordinal comparison matches argument names by exact character codes. It is case-sensitive and
    /// ignores the current culture.
    /// </summary>
    readonly Dictionary<string, object> _objectiveArguments = new(StringComparer.Ordinal);
    readonly Dictionary<string, object> _guildWaypointArguments = new(StringComparer.Ordinal);

    IIxdeZaPlayerUiSession? _session;
    LocalizationService? _localization;
    Text? _healthText;
    Text? _manaText;
    Text? _statusText;
    Text? _needsText;
    Text? _objectiveTitleText;
    Text? _objectiveStepText;
    GameObject? _guildWaypointPanel;
    Text? _guildWaypointText;
    Transform? _guildWaypointPlayer;
    Transform? _guildWaypointView;
    Vector3 _guildWaypointTarget;
    Vector3 _guildTurnInTarget;
    GameObject? _targetPanel;
    Text? _targetText;
    Text? _targetPromptText;
    Text? _notificationText;
    const float NotificationLine = 0.8f;
    const float NotificationLineAboveWindow = 0.92f;

    GameObject? _commissionTrackerPanel;
    Text? _commissionTrackerTitleText;
    Text? _commissionTrackerContentText;
    GameObject? _dungeonPanel;
    Text? _dungeonTitleText;
    Text? _dungeonCountdownText;
    Text? _dungeonCompassText;
    GameObject? _simulationTierPanel;
    Text? _simulationTierText;
    GameObject? _placementHintPanel;
    RectTransform? _placementHintRect;
    Image? _placementHintBackground;
    Outline? _placementHintOutline;
    Text? _placementHintText;
    GameObject? _abilityPanel;
    Text? _abilityPageText;
    int _activeAbilityPage;
    IxdeZaGameplayInputBindingProfile? _abilityCaptionBindings;
    IxdeZaClientSettings? _abilityCaptionSettings;
    int _abilityCaptionPage;
    string _abilityCaption = string.Empty;
    ContentKey _submissionFeedbackKey;
    IxdeZaUiMessageSeverity _submissionFeedbackSeverity;
    float _submissionFeedbackExpiresAt;
    float _nextRefreshAt;
    int _notificationHomeSibling = -1;
    GameObject? _vitalsPanel;
    RectTransform? _vitalsEmblemRect;
    RectTransform? _stationsPlateRect;
    Text? _vitalsEmblemText;
    const float VitalSingleRowHeight = 50f;
    GameObject? _healthTrack, _manaTrack, _hungerTrack, _thirstTrack;
    Image? _hungerFill, _thirstFill;
    Text? _hungerText, _thirstText;
    const float VitalRowHeight = 25f,
        VitalRowGap = 2f,
        VitalMargin = 8f,
        VitalMinimumHeight = 94f;
    Image? _healthFill;
    Image? _manaFill;
    GameObject? _objectivePanel;
    Text? _objectiveProgressText;
    readonly Text[] _abilityIconTexts = new Text[IxdeZaHudLayout.VisibleAbilitySlotCount];
    Text? _dimensionText;
    RectTransform? _brandRect, _itemsRect;
    GameObject[]? _crosshair;
    RectTransform? _waypointRect, _dungeonRect;
    RectTransform? _commissionTrackerRect;
    RectTransform? _abilityRect, _targetRect;
    const float TargetPromptWidth = 280f, TargetPromptHeight = 52f,
        TargetPromptBelowCrosshair = 98f;
    const float AbilitySlotWidth = 76f,
        AbilitySlotHeight = 88f,
        AbilityPanelWidth = 256f,
        AbilityPanelHeight = 117f,
        AbilityBesideHotbarWidth = 1080f;
    string _keyHint = string.Empty;
    IxdeZaGameplayInputBindingProfile? _inputBindings;
    /// <summary>
    /// These are command-line switches. The two ending in '=' are prefixes, and a value follows
    /// directly after the sign.
    /// </summary>
    const string PreviewModeArgument = "--ixdeza-ui-preview-mode";
    const string PreviewPanelArgumentPrefix = "--ixdeza-ui-preview=";
    const string CaptureArgumentPrefix = "--ixdeza-ui-capture=";
    const string CaptureAndExitArgument = "--ixdeza-ui-capture-and-exit";

    const int BindingPageSize = 4;

    readonly Button[] _panelButtons = new Button[6];
    readonly Text[] _panelButtonTexts = new Text[6];
    /// <summary>
    /// The six panel commands are listed in fixed order. _panelButtons, _panelButtonTexts and
    /// _panelButtonVisible each also have six entries.
    /// </summary>
    readonly PanelCommand[] _panelCommands =
    {
        PanelCommand.Map, PanelCommand.Creative, PanelCommand.Quests, PanelCommand.Bindings,
        PanelCommand.Settings, PanelCommand.CloseOrMenu
    };
    /// <summary>
    /// There is one entry per position of _panelCommands. Map, Creative and Quests carry an input
    /// action; Bindings, Settings and CloseOrMenu hold null.
    /// </summary>
    readonly IxdeZaGameplayInputAction?[] _panelBindingActions =
    {
        IxdeZaGameplayInputAction.OpenMap,
        IxdeZaGameplayInputAction.OpenCreativeInventory,
        IxdeZaGameplayInputAction.OpenQuests,
        null, null, null
    };
    readonly bool[] _panelButtonVisible = new bool[6];
    InputField? _recipeSearch;
    Text? _recipeSearchHint;
    int _recipePage;
    /// <summary>
    /// Starts at the largest uint value rather than zero.
    /// </summary>
    uint _recipeRevision = uint.MaxValue;
    readonly ContentKey[] _panelRecipeKeys = new ContentKey[6];
    readonly Button[] _targetActionButtons = new Button[2];
    readonly Text[] _targetActionTexts = new Text[2];
    /// <summary>
    /// Capacity 1 sizes the dictionary for a single argument entry.
    /// </summary>
    readonly Dictionary<string, object> _craftArguments = new(1, StringComparer.Ordinal);
    readonly Dictionary<string, object> _countArguments = new(1, StringComparer.Ordinal);
    ActiveWorldPackSet _playerUiActivePack;
    CraftingSubstitutionCatalog _substitutionCatalog;
    /// <summary>
    /// Starts from IxdeZaClientSettings.Default rather than a zeroed struct or null.
    /// </summary>
    IxdeZaClientSettings _playerUiSettings = IxdeZaClientSettings.Default;
    IxdeZaClientSettingsRepository? _playerUiSettingsRepository;
    Func<ContentKey, Texture2D?>? _itemIconResolver;
    IxdeZaPlayerUiSnapshot _latestSnapshot;
    GameObject? _panelBackdrop;
    RectTransform? _panelSurface;
    VerticalLayoutGroup? _panelSurfaceLayout;
    Text? _panelTitle;
    Text? _panelBody;
    GameObject? _panelBodyScrollHost;
    ScrollRect? _panelBodyScroll;
    bool _bodyScrollNeedsReset;
    GameObject? _inventoryPanelRoot;
    IxdeZaInventoryPanel? _inventoryPanel;
    IxdeZaItemCatalogProjection? _itemCatalogProjection;
    IIxdeZaCreativeInventoryUiSession? _creativeInventorySession;
    GameObject? _itemCatalogPanelRoot;
    IxdeZaItemCatalogPanel? _itemCatalogPanel;
    Text? _onboardingText;
    IxdeZaGameplayPanel _activePanel = IxdeZaGameplayPanel.None;
    EventSystem? _eventSystem;
    bool _ownsEventSystem;
    CursorLockMode _previousCursorLock;
    bool _previousCursorVisible;
    bool _pointerModeActive;
    bool _resetConfirmationArmed;
    int _bindingPage;
    bool _rebindCaptureActive;
    IxdeZaGameplayInputAction _rebindAction;
    string? _rebindFeedback;
    IIxdeZaFormulaEditorUiSession? _formulaSession;
    GameObject? _formulaModalRoot;
    AbilityFormulaEditorView? _formulaEditorView;
    AbilityVfxStylePanel? _formulaVfxPanel;
    Button? _formulaVfxButton;
    AbilityFormulaEditorModel? _formulaEditorModel;
    AbilityFormulaEditorModel? _formulaCanonicalModel;
    AbilityFormulaEditorModel? _formulaPendingBaseline;
    Button? _formulaSaveButton;
    Button? _formulaDeleteButton;
    Button? _formulaEquipSetButton;
    Button? _formulaEquipKeyButton;
    Button? _formulaEquipButton;
    Button? _formulaCloseButton;
    Button? _formulaDraftPreviousButton;
    Button? _formulaDraftNextButton;
    Button? _formulaDraftNewButton;
    Text? _formulaDraftLibraryText;
    IReadOnlyList<IxdeZaFormulaDraftUiSnapshot>? _formulaDraftLibrary;
    int _formulaEquipSet;
    int _formulaEquipVisibleSlot;
    bool _formulaDiscardConfirmationArmed;
    bool _formulaDeleteConfirmationArmed;
    bool _formulaModalOpen;
    bool _authoringInputCaptured;
    bool _storyInputCaptured;
    int _storyReleasedFrame;
    bool _sharedWorld;
    Func<bool, string>? _worldHint;
    Func<string>? _worldStatus;
    Action? _returnToMenu;
    string _statusShown = string.Empty;
    float _statusShownUntil;
    GameObject? _onboardingPlate;
    IxdeZaGameplayInputAction[]? _sharedRebindable;
    bool _formulaCommandPending;
    IIxdeZaCharacterProgressionUiSession? _characterSession;
    GameObject? _characterPanelRoot;
    IxdeZaCharacterProgressionPanel? _characterPanel;
    string _characterPresentationSignature = string.Empty;
    IIxdeZaMarketUiSession? _marketSession;
    GameObject? _marketPanelRoot;
    IxdeZaMarketPanel? _marketPanel;
    ContentKey _currentMarketKey = ContentKey.None;
    string _marketPresentationSignature = string.Empty;
    IIxdeZaCommissionBoardUiSession? _commissionSession;
    GameObject? _commissionPanelRoot;
    IxdeZaCommissionBoardPanel? _commissionPanel;
    ContentKey _currentCommissionBoardKey = ContentKey.None;
    string _commissionPresentationSignature = string.Empty;
    IIxdeZaRegionalMapUiSession? _regionalMapSession;
    GameObject? _regionalMapPanelRoot;
    IxdeZaRegionalMapPanel? _regionalMapPanel;
    string _regionalMapPresentationSignature = string.Empty;

    int _inputReleasedFrame;

    const float PanelSpacing = 8f,
        PanelTitleHeight = 40f,
        PanelScreenMargin = 16f;

    /// <summary>
    /// An always-reachable scrolling region rather than a growing row, so a large recipe
    /// inventory cannot push the panel, the hotbar, or the sibling stations panel.
    /// </summary>
    void BuildCraftingDetailsSurface(RectTransform parent)
    {
        // The surface carries the background Image, the ScrollRect that does the scrolling, and
        // the LayoutElement a parent layout group reads for its height.
        GameObject surface = CreateObject("CraftingDetails", parent,
            typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
        surface.GetComponent<Image>().color = IxdeZaUiTheme.CardBackground;
        // Minimum and preferred height are both set to 280, the value of TargetPromptWidth. The
        // box keeps that height however many rows exist, and extra rows lengthen the scroll
        // content instead.
        surface.GetComponent<LayoutElement>().preferredHeight = TargetPromptWidth;
        surface.GetComponent<LayoutElement>().minHeight = TargetPromptWidth;
        _craftingDetails = surface.GetComponent<ScrollRect>();
        // Scrolling is vertical only. Clamped stops the content at its edges with no elastic
        // overshoot. A sensitivity of 32 sets how far one wheel step moves it.
        _craftingDetails.horizontal = false;
        _craftingDetails.movementType = ScrollRect.MovementType.Clamped;
        _craftingDetails.scrollSensitivity = 32f;

        // RectMask2D clips rows to the viewport rectangle, so rows scrolled out of view are not
        // drawn over the panel. The viewport's Image is transparent but still a raycast target by
        // default, so a drag over empty space reaches the ScrollRect.
        GameObject viewport = CreateObject("CraftingViewport", surface.transform, typeof(Image), typeof(RectMask2D));
        RectTransform viewportRect = viewport.GetComponent<RectTransform>();
        // The stretch must run before the inset below, because StretchCraftingRect zeroes
        // offsetMax and would erase the 20-unit gap.
        StretchCraftingRect(viewportRect);
        // This leaves 20 units free on the right. The scrollbar spans 17 to 3 units from the right
        // edge (14 wide, inset 3), so there is a 3-unit gap between the viewport and the bar.
        viewportRect.offsetMax = new Vector2(-20f, 0f);
        viewport.GetComponent<Image>().color = Color.clear;

        GameObject content = CreateObject("CraftingContent", viewport.transform,
            typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        RectTransform contentRect = content.GetComponent<RectTransform>();
        // Content is anchored to the top edge, stretched across the width, with its pivot at the
        // top, so it grows downward from the top of the viewport.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = Vector2.one;
        contentRect.pivot = new Vector2(0.5f, 1f);
        // A zero sizeDelta makes the content exactly as wide as the viewport. Its height is then
        // set by the ContentSizeFitter.
        contentRect.sizeDelta = Vector2.zero;
        VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 12, 12);
        layout.spacing = 8f;
        // The layout drives each row's width and height. Rows stretch to full width but keep their
        // preferred height instead of sharing spare space.
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        // PreferredSize sets the content height to the layout's total. For example, two 40-unit
        // rows give 12 + 40 + 8 + 40 + 12 = 112.
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Without these links the ScrollRect has no region to clip against and no rect to move.
        _craftingDetails.viewport = viewportRect;
        _craftingDetails.content = contentRect;

        GameObject bar = CreateObject("CraftingScrollbar", surface.transform,
            typeof(Image), typeof(Scrollbar));
        RectTransform barRect = bar.GetComponent<RectTransform>();
        barRect.anchorMin = new Vector2(1f, 0f);
        barRect.anchorMax = Vector2.one;
        barRect.pivot = new Vector2(1f, 0.5f);
        // The bar is 14 units wide, with its pivot on the right edge and 3 units in from it. A
        // height delta of -8 makes it 8 units shorter than the surface, leaving 4 at top and
        // bottom.
        barRect.sizeDelta = new Vector2(14f, -8f);
        barRect.anchoredPosition = new Vector2(-3f, 0f);
        bar.GetComponent<Image>().color = IxdeZaUiTheme.NavBackground;
        // The handle starts stretched over the whole bar. The Scrollbar then resizes and moves it
        // through its anchors as value and size change.
        GameObject fill = CreateObject("Handle", bar.transform, typeof(Image));
        StretchCraftingRect(fill.GetComponent<RectTransform>());
        fill.GetComponent<Image>().color = IxdeZaUiTheme.AccentMint;
        Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
        scrollbar.handleRect = fill.GetComponent<RectTransform>();
        scrollbar.targetGraphic = fill.GetComponent<Image>();
        // BottomToTop makes value 1 the top, the same direction as the ScrollRect's vertical
        // position, where 1 also means the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // Once linked, scrolling moves the handle and dragging the handle scrolls. The handle's
        // size is the visible share: a 280-unit viewport over 560 units of content gives a handle
        // half the bar's length.
        _craftingDetails.verticalScrollbar = scrollbar;
    }

    /// <summary>Stretches the viewport and the scrollbar handle over their parent.</summary>
    static void StretchCraftingRect(RectTransform rect)
    {
        // Anchoring to both corners with zero offsets makes the rect match its parent exactly, and
        // it keeps matching when the parent resizes.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
