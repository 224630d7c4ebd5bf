/*
 * Holds the state and tuning constants of a Unity MonoBehaviour that wires the offline game
 * together and also serves as the IHotbarView for the hotbar. DefaultExecutionOrder(-2000) makes
 * Unity call its Awake, OnEnable and Update ahead of scripts left at the default order 0, so
 * whatever it prepares in those callbacks is in place before such scripts run theirs. Fields are
 * grouped into regions by feature. Constants fix distances, timings, frame budgets and limits.
 * Instance fields carry per-session state such as timestamps, flags and service references. Static
 * fields are shared by every instance and outlive any single one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    [DefaultExecutionOrder(-2000)]
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        IxdeZaSkillVfxStore _skillVfxStore;
        AbilityEffectRuntimeEvent _abilityVfxPresenting;

        #region Demon Route record

        /// <summary>
        /// Parsed once when the type initialises (the static constructor), so the key and the
        /// record always share one spelling. An exception thrown there appears as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        static readonly ContentKey DemonRouteRecordKey;

        #endregion

        #region Abyss

        /// <summary>
        /// Distances are in world units. The meet distance of 4.5 is larger than the throne
        /// distance of 3.2, so any spot close enough to sit is also close enough to meet.
        /// </summary>
        const float AbyssFolkMeetDistance = 4.5f;
        const float AbyssThroneSitDistance = 3.2f;
        const float AbyssGaugeInterval = 1.15f;

        IxdeZaAbyssGround _abyssGround;
        VoxelGeneratedWriteOverlay _abyssOverlay;
        IxdeZaAbyssAmbience _abyssAmbience;
        IsekaiDemonFolk.Folk _abyssFolk;
        float _abyssWeight;
        float _abyssKeeperAt;

        /// <summary>
        /// Declared as double while its neighbours are float. A float compared against it is
        /// widened to double implicitly, so comparisons need no cast.
        /// </summary>
        const double AbyssKeeperReach = 72.0;

        int _visionKind;
        int _visionGaugeShown;
        bool _visionDialogueOpened;
        bool _visionDialogueRead;
        ContentKey _visionOutfit;

        #endregion

        #region Demon Route offer card

        bool _demonRouteUiHooked;

        #endregion

        #region Guild hall board

        /// <summary>
        /// Built the same way as the Demon Route key: parsed once at type initialisation.
        /// </summary>
        static readonly ContentKey AdventurerGuildRecordKey;

        bool _guildUiHooked;
        bool _guildBoardOpen;

        #endregion

        #region Conditions and falls

        AfflictionAuthority _afflictions;
        float _playerHurtGuardUntil;
        /// <summary>
        /// Nullable, so "no value" stays distinct from every real height, including 0. Reading
        /// .Value while it is null throws InvalidOperationException, so check HasValue first.
        /// </summary>
        float? _fallTop;
        Vector3 _hazardLastPosition;
        bool _hazardPositionKnown;

        /// <summary>
        /// Public consts are copied into every assembly that references them at compile time.
        /// Changing this value, or the other public consts here, does not reach already-built
        /// consumers until they are recompiled.
        /// </summary>
        public const float PlayerHurtGuardSeconds = 0.5f;

        bool _stepClimbHeld;
        const float AirStepOffset = 0.2f;

        #endregion

        #region Default NPCs

        /// <summary>
        /// SerializeField makes Unity serialize this private field, so its value comes from the
        /// scene or prefab through the Inspector. Left unset, it stays false.
        /// </summary>
        [SerializeField] bool populateDefaultNpcs;

        ulong _offlineAgentEnrollmentEpoch;
        int _offlineAgentEnrollmentMutationDepth;
        bool _disposingOfflineAgents;

        #endregion

        #region Native bow

        /// <summary>
        /// BowFullPoints and StuckArrowSeconds are public and can be read from outside the class.
        /// MostArrowsInTheWorld is private and holds 24.
        /// </summary>
        public const int BowFullPoints = 8;
        public const float StuckArrowSeconds = 5f;
        const int MostArrowsInTheWorld = 24;

        bool _bowDrawing;
        bool _bowNoArrowSaid;
        float _bowHeld;
        float _bowAtFull;
        float _bowFollowThrough;
        ContentKey _arrowsDimension;
        GameObject _arrowTemplate;
        GameObject _bowViewVisual;
        Vector3 _bowViewRestScale;
        Vector3 _bowViewRestPosition;
        IxdeZaBowString _bowViewString;
        float _bowViewRaise;
        /// <summary>
        /// static readonly creates the Vector3 once, when the type initialises. Vector3 is a
        /// struct, so its x, y and z cannot be assigned through this field either. In Unity's axes
        /// (+x right, +y up, +z forward) the offset is 0.10 right, 0.12 down and 0.46 forward of
        /// the frame it is applied in.
        /// </summary>
        public static readonly Vector3 BowViewPlace = new Vector3(0.10f, -0.12f, 0.46f);
        public const float BowViewGrow = 2.3f;
        public const float BowViewCant = 14f;
        public const float BowViewPull = 0.34f;
        #endregion

        #region Weather - rain / clear cycle

        IxdeZaAtmosphere _atmosphere;
        IxdeZaRain _rain;

        /// <summary>
        /// A spacing of 0.5 seconds between probe times allows at most two shelter probes per
        /// second. _sheltered keeps one bool between probes.
        /// </summary>
        bool _sheltered;
        float _nextShelterProbe;
        const float ShelterInterval = 0.5f;

        #endregion

        #region Surface attachments

        SurfaceAttachmentAuthority _surfaceAttachmentAuthority;
        VoxelPlay4AttachmentOccupancy _surfaceAttachmentOccupancy;
        IxdeZaSurfaceAttachmentPresentation _surfaceAttachmentPresentation;
        FrozenSurfaceAttachmentCatalog _surfaceAttachmentCatalog;

        #endregion

        #region Clothing and avatar

        IxdeZaPlayerAvatar _avatar;
        CharacterDna _playerDna;
        CharacterAppearanceCheckpoint _restoredAppearance;
        bool _appearanceKept;
        bool _avatarDressed;
        bool _avatarOutfitSet;
        bool _avatarWasSleeping;
        bool _avatarHeldSet;
        ContentKey _avatarOutfit;
        ContentKey _avatarHeldKey;
        string _avatarBody;
        GameObject _avatarHeldVisual;
        IxdeZaHeldItemPresentation _avatarPresentation;
        float _avatarLightLeft;
        float _avatarRetryAt;

        public const float EyeLevel = 0.88f;
        const float StockCameraRise = 0.8f;
        const float StockCrouchDrop = 1.0f;
        Transform _eyeMount;

        /// <summary>
        /// As a worked number, CrouchEyeShare 0.85 of EyeLevel 0.88 gives 0.748. CrouchEyeForward
        /// of 0.13 is a separate forward offset. The two stock values above, 0.8 and 1.0, stay
        /// private.
        /// </summary>
        public const float CrouchEyeShare = 0.85f;
        public const float CrouchEyeForward = 0.13f;

        #endregion

        #region Sleep - bed behaviour
        public const float PlayerBedTop = 0.5f;
        #endregion

        #region Crafting bench
        /// <summary>
        /// Slots are indexed from zero. The grid takes indices 0 to 8 (BenchGridSlots 9), and the
        /// output sits at index 9, one past the grid, which makes BenchSlots 10. Keep the grid
        /// count, the output index and the total in step when any of them changes.
        /// </summary>
        public const int BenchGridSlots = 9;
        public const int BenchOutputSlot = 9;
        const int BenchSlots = 10;
        const float BenchLeash = 5.5f;

        bool _benchHomeBlocked;
        uint _benchHomeBlockedRevision;
        bool _benchContinuous;
        int _benchRemaining;
        ContentHandle _benchContinuousRecipe;
        #endregion

        #region 3D voxel preview
        /// <summary>
        /// In the preview geometry, two items at BenchItemScale 0.15 placed BenchItemSeparation
        /// 0.17 apart leave a 0.02 gap. BenchItemFootprint 0.075 is exactly half the scale.
        /// BenchSurfaceSamples 33 is odd, so a row of samples can have one at the centre with 16 on
        /// each side.
        /// </summary>
        const float BenchItemScale = 0.15f;
        const float BenchItemFootprint = 0.075f;
        const float BenchItemSeparation = 0.17f;
        const float BenchFlatness = 0.03f;
        const float BenchRaisedLimit = 0.1f;
        const float BenchPickSlack = 0.03f;
        const float BenchDefaultSpotDistance = 0.22f;
        const float BenchVisualReach = 24f;
        /// <summary>
        /// 0.25 seconds is four intervals per second. _benchVisualsAt and _benchVisualsDimension
        /// are kept next to it as a time and a dimension key.
        /// </summary>
        const float BenchVisualInterval = 0.25f;
        const int BenchSurfaceSamples = 33;
        float _benchVisualsAt;
        ContentKey _benchVisualsDimension;
        #endregion

        /// <summary>
        /// Two lookups lead to content handles, one keyed by voxel definition and one by string. A
        /// per-column cache maps a long key to a pair of VoxelValue entries. _biomeGroundWorld
        /// stores a world definition alongside these caches.
        /// </summary>
        Dictionary<VoxelDefinition, ContentHandle> _biomeGroundHandles;
        Dictionary<string, ContentHandle> _biomeGroundHandlesByName;
        /// <summary>
        /// These counters are static, so every instance adds to the same totals and the numbers
        /// remain after the component is destroyed. As 64-bit values they reach about 9.2 × 10^18
        /// before wrapping.
        /// </summary>
        static long _groundAsks;
        static long _groundCached;
        static long _groundPoint;
        static long _groundDeclined;
        static long _groundChecked;
        static long _groundMismatches;
        /// <summary>
        /// static readonly fixes the set reference at type initialisation, but its contents stay
        /// writable and are shared across instances. _heightMapCacheField is a reflection
        /// FieldInfo, which reads or writes a field at runtime through GetValue and SetValue.
        /// </summary>
        static readonly HashSet<long> _groundMissedColumns;
        static FieldInfo _heightMapCacheField;
        Dictionary<long, (VoxelValue, VoxelValue)> _biomeGroundCache;
        VoxelPlay.WorldDefinition _biomeGroundWorld;

        /// <summary>
        /// BossNearDistance 90 and BossFarDistance 150 leave a 60-unit band between them.
        /// CampRaisedFlag is 1, which sets only the lowest bit of an int.
        /// </summary>
        static readonly ContentKey WarlordRecordKey;
        static readonly ContentKey ThanhVanSite;
        const int CampRaisedFlag = 1;
        const float BossNearDistance = 90f;
        const float BossFarDistance = 150f;
        IxdeZaBossFight _warlordFight;
        VfxHandle _warlordCampfire;
        Func<IEnumerable<IxdeZaQuestUiEntry>> _bossQuestSource;
        bool _warlordLairSearched;
        static readonly ContentKey GuardianRecordKey;
        static readonly ContentKey SlimeKingRecordKey;
        IxdeZaBossFight _guardianFight;
        IxdeZaBossFight _slimeKingFight;
        Func<IEnumerable<IxdeZaQuestUiEntry>> _slimeQuestSource;
        bool _slimeLairSearched;
        bool _guardianWakeTold;

        CanonicalPaintWitnessRequest _canonicalPaintRequest;
        bool _canonicalPaintPosting;
        bool _canonicalPaintDeferredDisable;
        bool _canonicalPaintDeferredTeardown;

        #region Capture mode
        /// <summary>
        /// At 0.08 degrees per pixel, a 1000-pixel mouse sweep comes to 80 degrees. Both ease
        /// factors are below 1: 0.16 for turning and 0.3 for moving. CinePathLeadIn is one second.
        /// </summary>
        const float CineLookDegreesPerPixel = 0.08f;
        const float CineTurnEase = 0.16f;
        const float CineMoveEase = 0.3f;
        const float CinePathLeadIn = 1f;
        bool _captureUiHidden;
        float _captureNextCanvasScan;
        bool _cineActive;
        Transform _cineCamera;
        Transform _cineCameraParent;
        Vector3 _cineSavedLocalPosition;
        Quaternion _cineSavedLocalRotation;
        Vector3 _cinePosition;
        Vector3 _cineTarget;
        float _cineYaw;
        float _cinePitch;
        float _cineTargetYaw;
        float _cineTargetPitch;
        string _cinePathWorld;
        float _cinePlayClock;
        bool _cinePlaying;
        bool _captureHoldTime;
        float _captureHeldHour;
        string _captureTimeAppliedFor;
        #endregion

        const int TreeFellLimit = 400;
        const int LeafReach = 6;
        const int LeafGroupLimit = 600;
        /// <summary>
        /// As a HashSet, each content handle appears in it at most once, and adding a duplicate
        /// leaves the set unchanged.
        /// </summary>
        HashSet<ContentHandle> _fragileFloraSet;

        #region Combat audio
        IxdeZaCombatAudio _combatAudio;
        EntityId _combatAudioActor;
        #endregion

        #region Creative-build autosave
        /// <summary>
        /// The quiet period and the retry delay are both 10 seconds. The 60-second ceiling is six
        /// times the quiet period.
        /// </summary>
        InventoryVoxelTransactionService _creativeVoxelTransactions;
        const float CreativeAutosaveQuietSeconds = 10f;
        const float CreativeAutosaveMaxSeconds = 60f;
        const float CreativeAutosaveRetrySeconds = 10f;
        bool _creativeEditsUnsaved;
        float _creativeFirstUnsavedAt;
        float _creativeLastEditAt;
        float _creativeAutosaveNotBefore;
        #endregion

        #region Mouse-capture transition

        bool _previousManageFly;
        bool _previousFreeCam;

        bool _creativeFlightActive;
        VoxelPlay4PlayerInput _creativeFlightInput;

        #endregion

        #region Melee attack
        MeleeItemAuthority _meleeAuthority;
        MeleeItemCommandHandler _meleeHandler;
        ulong _unarmedMeleeReadyTick;
        #endregion

        #region Design extraction
        IxdeZaDesignExtractionController _designExtraction;
        IxdeZaDesignExtractionPanel _designPanel;
        IxdeZaDesignSelectionView _designSelectionView;

        VoxelPlay.WorldDefinition _designContextWorld;
        ContentKey _designContextDimension;
        object _designContext;
        bool _designEditing;
        Vector3Int _designDragStart;
        Vector3Int _designDragEnd;
        bool _designDragValid;
        object _designDragContext;
        object _designPanelContext;
        #endregion

        #region NPC dialogue

        GameObject _dialogueBox;
        IxdeZaUiDialogueView _dialogueView;
        WorldDialogueReading _dialogueReading;
        Func<ContentKey, string> _dialogueSpeakerName;
        Func<ContentKey, string> _dialogueSpeakerRole;
        Action _dialogueRead;

        #endregion

        #region Standard/continue save autosave

        /// <summary>
        /// StandardAutosaveSeconds 120 is two minutes, and the 10-second retry delay is a twelfth
        /// of that. _backgroundSave holds a nested BackgroundSave type of OfflineWorldReadySession.
        /// </summary>
        const float StandardAutosaveSeconds = 120f;
        const float StandardAutosaveRetrySeconds = 10f;
        IxdeZa.Core.Network.OfflineWorldReadySession.BackgroundSave _backgroundSave;
        #endregion

        #region Item drops

        /// <summary>
        /// DropMergeInterval 0.4 comes to two and a half intervals per second. DropMergeRadius 1.6
        /// is close to PickupRadius 1.5, declared further down.
        /// </summary>
        float _nextDropViewSync;
        float _nextDropMergeCheck;
        const float DropMergeRadius = 1.6f;
        const float DropMergeInterval = 0.4f;
        #endregion

        #region Earth rend
        const float EarthRendRange = 20f;
        const int EarthRendMana = 20;
        const float EarthRendRestSeconds = 6f;
        const int EarthRendBlastPoints = 4;
        float _earthRendReadyAt;
        #endregion

        #region Plowing
        /// <summary>
        /// These constants carry the whole key text, including the "built_in:" namespace prefix.
        /// The kingdom road keys further down give ContentKey.BuiltIn only the path.
        /// </summary>
        const string PlainEarthVoxel = "built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslanddirt";
        const string PlainGrassVoxel = "built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslandtop";
        #endregion

        #region Gardening
        const float FarmServiceSeconds = 1f;
        float _nextFarmServiceAt;
        #endregion

        #region Instant harvest
        const int CropLooksPerPass = 768;
        #endregion

        #region Villagers' talk
        int _pickedSeedCount;
        int _figureLineSeed;
        const float TalkReach = 3.6f;
        const float TalkAimRadius = 0.55f;
        #endregion

        #region Well to elixir to bed
        /// <summary>
        /// HealingCooldownSeconds 90 is half of MealCooldownSeconds 180. MealHunger and MealThirst
        /// both restore the same amount, 40.
        /// </summary>
        const float HealingCooldownSeconds = 90f;
        const float MealCooldownSeconds = 180f;
        const int MealHunger = 40;
        const int MealThirst = 40;
        #endregion

        IxdeZaFigure _talkTarget;
        IxdeZaFigure _talkFigure;
        IsekaiFigureTalk.Profile _talkProfile;
        GameObject _talkBox;
        GameObject _talkHint;
        IxdeZaUiDialogueView _talkView;
        UnityEngine.UI.Text _talkHintLabel;
        /// <summary>
        /// Three separate int counters let each kind of talk keep its own position.
        /// _talkOpenedFrame and _talkChoiceCount are ints as well.
        /// </summary>
        int _talkTurn;
        int _talkLoreTurn;
        int _talkCraftTurn;
        int _talkOpenedFrame;
        int _talkChoiceCount;
        IxdeZaFigure _talkHintFigure;
        IxdeZaFigure _talkNameFigure;
        string _talkName;

        #region Living figures
        /// <summary>
        /// FigureNearRange 120 and FigureFarRange 170 leave a 50-unit band between them.
        /// FigureSiteMargin of 3 is a separate, much smaller margin.
        /// </summary>
        const float FigureNearRange = 120f;
        const float FigureFarRange = 170f;
        Transform _figureHost;
        ContentKey _figuresDimension;
        Vector3 _figuresCenter;
        float _figureRetryAt;
        float _figureLightLeft;
        bool _figuresFestival;
        float _figuresTownCheckAt;
        ContentKey _figuresTown;
        bool _figuresHall;
        bool _citadelFiguresAdded;
        /// <summary>
        /// A static dictionary keyed by string, so every instance shares it and its entries remain
        /// after the component is destroyed. Each value is a tuple of a prefab GameObject and a
        /// palette TextAsset. The readonly reference cannot change, but entries can still be added
        /// and removed.
        /// </summary>
        static readonly Dictionary<string, (GameObject prefab, TextAsset paletteText)> PartCache;
        static readonly bool FigureAppearGateEnabled;
        const float FigureSiteMargin = 3f;
        #endregion

        #region Containers

        /// <summary>
        /// As a worked number, two strikes counted at sweeps ContainerSweepInterval 2 seconds apart
        /// span 4 seconds.
        /// </summary>
        const float ContainerReach = 6f;
        const float ContainerSweepInterval = 2f;
        const int ContainerMissingStrikes = 2;

        #endregion

        #region Sleep, home village and starter access

        IxdeZa.Core.Persistence.RespawnAnchorSaveState _respawnAnchor;
        bool _householdKept;
        float _containerSweepAt;
        bool _hasOpenContainer;
        VoxelAddress _openContainerAddress;
        ContentKey _openContainerDimension;
        IsekaiFurnitureContent.Piece _openContainerPiece;
        Animation _openContainerMotion;
        bool _sleeping;

        IxdeZaGlowLights _glowLights;
        VoxelPlay.WorldDefinition _glowLightsWorld;
        ContentKey _glowLightsDimension;
        #endregion

        #region Hero-trial chapter

        static readonly ContentKey HeroTrialRecordKey;
        /// <summary>
        /// As a worked number, five appraisal lines revealed 0.6 seconds apart take 3.0 seconds, a
        /// little less than the 3.2-second hold.
        /// </summary>
        const float AppraisalLineSeconds = 0.6f;
        const float AppraisalHoldSeconds = 3.2f;

        WorldDialogueSequence _heroTrialPendingDialogue;
        Action _heroTrialPendingRead;

        GameObject _appraisalBox;
        RectTransform _appraisalLines;
        UnityEngine.UI.Text _appraisalVerdict;
        IReadOnlyList<IsekaiHeroTrialContent.AppraisalLine> _appraisal;
        string _appraisalVerdictText;
        bool _appraisalHero;
        int _appraisalLinesShown;
        bool _appraisalAnnounced;

        Func<IEnumerable<IxdeZaQuestUiEntry>> _heroTrialQuestSource;
        #endregion

        #region Owned projectile capture

        bool _ownedProjectileCaptureRequested;
        CoreCaptureProfile _coreCaptureProfile;
        CoreCaptureRuntimeContext _coreCaptureContext;
        IxdeZa.Core.Simulation.TimedProjectileOwnedIO _ownedProjectileIO;
        bool _ownedProjectileUseHistoryRootOwned;
        RootProjectileCleanupAck _projectileCleanupAck;
        #endregion

        #region Timed projectiles
        HitscanItemCommandHandler _hitscanHandler;
        IxdeZaTimedProjectilePresentation _timedProjectilePresentation;
        ProjectileDetonationOutput _ownedDetonationOutput;
        /// <summary>
        /// TimedProjectileOutputCapacity 1024 is four times MaximumTimedProjectileSaveAdvances 256.
        /// That in turn is eight times the default per-frame advance budget of 32.
        /// </summary>
        const int TimedProjectileOutputCapacity = 1024;
        TimedProjectileItemAuthority _timedProjectileAuthority;
        IxdeZaTimedProjectileWorldQuery _timedProjectileWorldQuery;
        IxdeZaProjectileChunkReadiness _timedProjectileReadiness;
        IxdeZa.Packs.Isekai.IsekaiMeleeWorldQuery _timedProjectileTargetPolicy;
        const int DefaultTimedProjectileAdvanceBudgetPerFrame = 32;
        const int MaximumTimedProjectileSaveAdvances = 256;
        #endregion

        #region Home village ambience
        const float HomeAmbienceRange = 150f;
        IxdeZaHomeAmbience _homeAmbience;
        #endregion

        #region Earthworks
        const int StructureClearanceMaxRise = 64;
        const int StructureClearanceMargin = 4;
        #endregion

        #region Whole-world memory

        string _citadelDistrict;
        bool _initialMesherConstructionRequested;
        bool _wholeWorldMemoryRequested;
        bool _wholeWorldMemorySelectorInvalid;
        #endregion

        #region Interactive doors

        /// <summary>
        /// DoorInteractionRange is the same number as AbyssFolkMeetDistance and
        /// OpeningMeetDistance, 4.5, but it is typed double.
        /// </summary>
        const double DoorInteractionRange = 4.5;
        FrozenVoxelStateTransitionCatalog _doorTransitions;
        DoorInteractionTarget _doorInteractionTarget;
        PortalInteractionTarget _portalInteractionTarget;
        IxdeZaPortalPresentation _portalPresentation;
        #endregion

        #region Interactive world audio slots

        IxdeZaWorldAudio _worldAudio;
        string _lastInteractiveWorldSlot;
        #endregion

        #region Kingdom roads

        /// <summary>
        /// A road stretch of 24 with steps every 2 gives 12 steps per stretch.
        /// KingdomRoadMaxWaitFrames 900 is 15 seconds at 60 frames per second.
        /// KingdomRoadSearchMargin 56 is 14 lattice steps of KingdomRoadLattice 4.
        /// </summary>
        const int KingdomRoadStretchLength = 24;
        const int KingdomRoadStepSpacing = 2;
        const float KingdomRoadRange = 112f;
        const int KingdomRoadMaxWaitFrames = 900;
        const int KingdomRoadFillDepth = 6;
        const int KingdomRoadPostDepth = 32;

        /// <summary>
        /// Static field initialisers run in textual order during type initialisation, before any
        /// static constructor body. These three keys and the settings below therefore already exist
        /// when that body runs.
        /// </summary>
        static readonly ContentKey KingdomRoadDirtKey = ContentKey.BuiltIn("voxel/vp/voxels/standard/darkstone");
        static readonly ContentKey KingdomRoadDeckKey = ContentKey.BuiltIn("voxel/vp/voxels/earth/kingdombrick");
        static readonly ContentKey KingdomRoadRailKey = ContentKey.BuiltIn("voxel/vp/voxels/earth/kingdomtimber");

        /// <summary>
        /// Built once with the arguments 10, 0.25 and 10, and shared by all instances of this class
        /// through the static field.
        /// </summary>
        static readonly EarthworksSettings KingdomRoadEarthworksSettings = new EarthworksSettings(10, 0.25, 10);

        const int KingdomRoadBankClearHeight = 10;

        List<KingdomRoad> _kingdomRoads;
        HashSet<Vector2Int> _kingdomRoadColumns;
        HashSet<Vector2Int> _kingdomRoadKeepOut;
        Dictionary<Vector2Int, int> _kingdomRoadBeds;
        /// <summary>
        /// Typed object, so any reference can be stored. == on object compares references, not
        /// contents.
        /// </summary>
        object _kingdomRoadsOwner;
        Dictionary<long, float> _kingdomRoadGround;
        object _kingdomRoadGroundWorld;
        ContentKey _kingdomRoadGroundDimension;
        Dictionary<long, float> _kingdomRoadPlanGround;
        object _kingdomRoadPlanGroundWorld;
        /// <summary>
        /// The Stopwatch measures elapsed wall-clock time, so it is independent of Unity's
        /// Time.timeScale. _kingdomRoadsTried is a HashSet, so a town is held once no matter how
        /// often it is added.
        /// </summary>
        Task<KingdomRoad> _kingdomRoadTask;
        IsekaiKingdomTowns.Town _kingdomRoadTaskTown;
        Stopwatch _kingdomRoadTaskWatch;
        HashSet<IsekaiKingdomTowns.Town> _kingdomRoadsTried;

        /// <summary>
        /// The preparation delay is 15 seconds, and the per-frame figure of 0.05 seconds is 50
        /// milliseconds.
        /// </summary>
        const float KingdomTownPrepareDelaySeconds = 15f;
        const float KingdomTownPrepareFrameSeconds = 0.05f;
        float _kingdomTownPrepareAfter;
        const int KingdomRoadLattice = 4;
        const int KingdomRoadSearchMargin = 56;
        const int KingdomRoadSiteFoundationDepth = 8;
        #endregion

        #region Pack music player
        /// <summary>
        /// The enter value 0.35 sits above the leave value 0.2, leaving a 0.15 gap between them.
        /// MusicCombatHoldSeconds is 12. These are public consts, so referencing assemblies copy
        /// them at compile time.
        /// </summary>
        public const float MusicCombatHoldSeconds = 12f;
        public const float MusicAbyssEnter = 0.35f;
        public const float MusicAbyssLeave = 0.2f;
        bool _musicInAbyss;
        #endregion

        VoxelPlay4PlayerHealthBridge _nativeHealthBridge;

        #region Stone ring
        /// <summary>
        /// Ten pillars on a radius of 4.2: the circumference is about 26.39, so evenly spaced
        /// pillars would stand about 2.64 apart, 36 degrees each. StoneRingRadii and StoneRingTurns
        /// are static readonly arrays, so the array references are fixed but their elements can
        /// still be written.
        /// </summary>
        const int StoneRingPillars = 10;
        const float StoneRingRadius = 4.2f;
        static readonly float[] StoneRingRadii;
        static readonly float[] StoneRingTurns;
        int _stoneRingSkipped;
        /// <summary>
        /// As a worked number, ten layers take 0.9 seconds to raise at 0.09 seconds each and 1.2
        /// seconds to crumble at 0.12 seconds each. StoneStandSeconds 14 is much longer than
        /// either.
        /// </summary>
        const float StoneLayerSeconds = 0.09f;
        const float StoneStandSeconds = 14f;
        const float StoneCrumbleLayerSeconds = 0.12f;
        ContentKey _stoneRingDimension;
        int _stoneRingLayersRaised;
        int _stoneRingTopLayer;
        Vector3 _stoneRingCentre;
        Light _stoneRingGlow;
        VoxelValue _stoneRingValue;
        VoxelValue _stoneRingCap;
        const int StoneRuneLights = 5;
        #endregion

        #region Magic Eye

        /// <summary>
        /// If the rest starts when the 15-second effect ends, one use to the next takes 35 seconds.
        /// MagicEyeRange is 48 and MagicEyeMarks is 24.
        /// </summary>
        const float MagicEyeSeconds = 15f;
        const float MagicEyeRestSeconds = 20f;
        const float MagicEyeRange = 48f;
        const int MagicEyeMarks = 24;
        float _magicEyeReadyAt;

        GameObject _magicEyeCanvas;
        UnityEngine.UI.RawImage _magicEyeRim;
        RectTransform _magicEyeMarkRoot;
        Light _magicEyeSight;
        float _magicEyeLogAt;
        StringBuilder _magicEyeProbeLog;
        /// <summary>
        /// Static, so a single Texture2D reference is shared across instances and outlives any one
        /// of them.
        /// </summary>
        static Texture2D _magicEyeRimTexture;
        #endregion

        #region Opening Sequence
        static readonly ContentKey OpeningRecordKey;
        const string OpeningSwitch = "IXDEZA_STORY_OPENING";
        /// <summary>
        /// Read as hours on a 24-hour clock, 7.25 is 07:15. OpeningBedWaitSeconds 30 and
        /// OpeningSisterCallsSeconds 75 are further waits in seconds.
        /// </summary>
        const float OpeningWakeHour = 7.25f;
        const float OpeningBedWaitSeconds = 30f;
        const float OpeningMeetDistance = 4.5f;
        const float OpeningFieldDistance = 9f;
        const float OpeningSisterCallsSeconds = 75f;
        /// <summary>
        /// OpeningMonologueAt 1.4 falls within the 3.2 seconds of OpeningEyesSeconds.
        /// </summary>
        const float OpeningEyesSeconds = 3.2f;
        const float OpeningMonologueAt = 1.4f;
        bool _openingRequested;
        bool _openingWakeStarted;
        bool _openingMonologueOpened;
        GameObject _openingEyes;
        RectTransform _openingLidTop;
        RectTransform _openingLidBottom;
        UnityEngine.UI.Image _openingShade;
        bool _openingHomecomingPending;
        int _openingMoves;
        float _openingMoveHeld;
        float _openingLookTurned;
        bool _openingStatusSeen;
        /// <summary>
        /// 120 degrees is a third of a full turn. The walk and sprint thresholds below are 1.2 and
        /// 1 seconds.
        /// </summary>
        const float OpeningLookDegrees = 120f;
        const float OpeningWalkSeconds = 1.2f;
        const float OpeningSprintSeconds = 1f;
        #endregion

        #region Horde summoning

        VfxHandle _summoningCircle;
        const float RespawnDelaySeconds = 2f;
        const float VillageHallRange = 8f;
        #endregion

        #region Night and dawn
        /// <summary>
        /// On a 24-hour clock, NightHour 20.5 is 20:30 and MorningHour 8 is 08:00, 11.5 hours apart
        /// across midnight (3.5 hours to midnight plus 8 after). NightfallSeconds is 6.
        /// </summary>
        const float NightfallSeconds = 6f;
        const float NightHour = 20.5f;
        const float MorningHour = 8f;
        float _nightfallFrom;
        #endregion

        #region First-chapter quest progression

        public const string FirstChapterQuestId = "isekai_chapter_1";
        public const string WorldsRoadQuestId = "isekai_worlds_road";
        #endregion

        #region Floor-covering pieces
        Dictionary<ContentHandle, IsekaiRugContent.Piece> _rugPieces;
        Dictionary<string, ContentHandle> _rugVoxels;
        #endregion

        #region Tree saplings
        /// <summary>
        /// Saplings are checked every 2 seconds. Like the plowing keys, the look and sprout voxel
        /// strings carry the full "built_in:" prefix.
        /// </summary>
        const float SaplingCheckSeconds = 2f;
        float _nextSaplingCheckAt;
        const string SaplingLookVoxel = "built_in:voxel/vp/worlds/earth/vegetation/greenbush";
        const string SaplingSproutVoxel = "built_in:voxel/vp/worlds/earth/vegetation/greenbushbig";
        #endregion

        #region Chunk save persistence

        IxdeZaSimulationChunks _simulationChunks;
        MasteryEvidenceIdAllocator _masteryEvidenceIds;
        /// <summary>
        /// On a per-thousand scale, a ushort of 1000 is 1000/1000, the whole amount.
        /// _sourceRetirement is static and shared by all instances, while _sourceRetirementToken
        /// belongs to each instance.
        /// </summary>
        const ushort HarvestPermille = 1000;
        static NativeRootSourceRetirementHandle _sourceRetirement;
        object _sourceRetirementToken;
        #endregion

        #region Egg hatching and critter growth
        /// <summary>
        /// Eggs are capped at 40 creatures. At 0.25 seconds apart, egg steps can come four times a
        /// second.
        /// </summary>
        const int MaxCreaturesFromEggs = 40;
        const float EggSeconds = 0.25f;
        float _nextEggAt;
        #endregion

        #region World-mirror spell cast
        const float SpellAimReach = 64f;
        SpellBystanderQuery _spellBystanderQuery;
        const int UnnamedSpellDamage = 12;
        IxdeZaSpellAudio _spellAudio;
        IxdeZaSpellLights _spellLights;
        #endregion

        /// <summary>
        /// _hasStagedProjectileCustodyTicket records separately whether
        /// _stagedProjectileCustodyTicket stands for a live reservation. The two CoreMemoryAccount
        /// fields hold separate accounts.
        /// </summary>
        TimedProjectileItemAuthority _stagedTimedProjectileAuthority;
        CoreMemoryAccount _ownedStagedCustodyAccount;
        CoreMemoryAccount _stagedProjectileCustodyAccount;
        CoreMemoryAccount.Reservation _stagedProjectileCustodyTicket;
        bool _hasStagedProjectileCustodyTicket;
        bool _stagedCustodyLoadPreReserved;

        /// <summary>
        /// Read as a square reaching 5 each way, the scan covers 11 × 11 = 121 columns, and three
        /// layers of height make 363 cells. For station work, the base of 2.0 seconds plus eight
        /// steps of 1.0 reaches the 10.0-second ceiling.
        /// </summary>
        const int StationScanReach = 5;
        const int StationScanHeight = 3;
        const float StationScanInterval = 0.4f;
        const int PlacedStationTier = 1;
        HashSet<ContentHandle> _stationContents;
        object _stationContentsPack;
        const double StationWorkBaseSeconds = 2.0;
        const double StationWorkSecondsPerDifficulty = 1.0;
        const double StationWorkMaxSeconds = 10.0;
        const float StationWorkLeash = 2.5f;
        Vector3 _stationWorkAt;
        float _stationWorkNoteAt;
        Animation _stationWorkMotion;
        int _stationWorkRemaining;
        bool _stationSightClear;

        /// <summary>
        /// StoryCastRange 9 lies well inside StoryCastPostRange 30, and StoryCastGiveUpSeconds is
        /// 45. _storySceneWaitLogged stores a string rather than a flag.
        /// </summary>
        const float StoryCastRange = 9f;
        const float StoryCastPostRange = 30f;
        const float StoryCastGiveUpSeconds = 45f;
        WorldDialogueSequence _storyScene;
        Func<ContentKey, string> _storySceneName;
        Func<ContentKey, string> _storySceneRole;
        Action _storySceneRead;
        ContentKey _storySceneDimension;
        float _storySceneSince;
        string _storySceneWaitLogged;

        VoxelGeneratedFarSilhouettes _structureFar;
        Func<VoxelPlayEnvironment, ISuperChunkSampler> _structureFarSampler;
        VoxelGeneratedWriteOverlay _structureFarOverlay;
        VoxelPlay.WorldDefinition _structureFarWorld;
        int _structureFarOverlayFrame;
        static readonly FieldInfo SuperChunkManagerField;
        bool _structureFarInvalidateMissing;
        /// <summary>
        /// A region of 8 chunks is checked every 15 frames. The quiet window is 1 second, and the
        /// latest deadline is 4 seconds, four times as long.
        /// </summary>
        const int StructureFarRegionChunks = 8;
        const float StructureFarQuietSeconds = 1f;
        const float StructureFarLatestSeconds = 4f;
        const int StructureFarOverlayCheckFrames = 15;

        /// <summary>
        /// Static readonly fields hold one value for the life of the loaded type. Nothing can
        /// assign them after type initialisation.
        /// </summary>
        static readonly bool DistantTerrainHoldEnabled;
        int _distantTerrainChoice;
        bool _distantTerrainChosen;
        bool _distantTerrainHeld;
        static readonly bool DistantTerrainPastEdge;
        VoxelPlay.WorldDefinition _distantTerrainEdgeWorld;
        ContentKey _distantTerrainEdgeDimension;
        bool _distantTerrainEdged;
        static readonly FieldInfo SuperChunkWorkerStopField;
        static readonly FieldInfo SuperChunkWorkerCancelField;

        static readonly bool FarLandOpeningEnabled;
        static readonly int VoxelPlayFogDataId;
        static readonly FieldInfo SuperChunkInFlightField;
        /// <summary>
        /// The three timings are ordered earliest 2, standard 5 and latest 45 seconds. The queue is
        /// checked every 10 frames.
        /// </summary>
        const float FarLandOpeningSeconds = 5f;
        const float FarLandOpeningLatestSeconds = 45f;
        const float FarLandOpeningEarliestSeconds = 2f;
        const int FarLandOpeningCheckFrames = 10;
        bool _farLandOpening;
        Vector4 _farLandHaze;
        float _farLandStartedAt;
        float _farLandOpeningAt;
        int _farLandMostQueued;
        int _farLandQueueFrame;

        List<StructurePlacementJob> _structureGenerationJobs;
        const long StructureGenerationVeiledGroundMs = 60L;
        static readonly bool StructureGenerationTrace;
        ContentKey _structureGenerationDimension;
        int _structureGenerationRegistered;
        int _structureGenerationRepaired;
        int _structureGenerationLateApplied;
        int _structureGenerationSweepFrame;
        int _structureGenerationSweepRedraws;
        const int StructureStrayTreeChunksPerFrame = 4;
        int _structureGenerationRingCleared;
        bool _structureEntryViewWait;
        static readonly bool StructureFollowLandEnabled;
        static readonly TerrainFollowSettings StructureLandFollowSettings;
        static readonly bool StructurePartLiftEnabled;
        /// <summary>
        /// ProfilerRecorder implements IDisposable and holds a native recorder until it is
        /// disposed. The two millisecond totals are doubles.
        /// </summary>
        Unity.Profiling.ProfilerRecorder _structurePaintRecorder;
        Unity.Profiling.ProfilerRecorder _structureDetailRecorder;
        double _structureVisitPaintMs;
        double _structureVisitDetailMs;
        /// <summary>
        /// At 60 frames per second, StructurePlacementWaitLogFrames 600 is 10 seconds and
        /// StructureArrivalHoldFrames 300 is 5 seconds. StructurePlacementActivationRange 96 is
        /// twice StructurePlacementSnapRange 48.
        /// </summary>
        const int StructurePlacementMaxRejections = 240;
        const int StructurePlacementWaitLogFrames = 600;
        const float StructurePlacementActivationRange = 96f;
        const float StructurePlacementSnapRange = 48f;
        const float StructurePlacementSkyArrivalMargin = 24f;
        const int StructureSiteSearchRadius = 40;
        const int StructureSiteLatticeStep = 8;
        const long StructureSiteFrameBudgetMs = 20L;
        const float StructureSiteMaxSpread = 28f;
        const int StructureFoundationMaxDepth = 32;
        const int StructurePlacementChunkRequestsPerFrame = 2;
        const int StructureWarmupChunkRequestsPerFrame = 8;
        const int StructureArrivalKeepClearChunks = 1;
        const int StructureArrivalPinFrames = 20;
        static readonly bool ArrivalHoldByCondition;
        float _structureArrivalSnapAt;
        const int StructureArrivalHoldFrames = 300;
        List<StructurePlacementJob> _structurePlacementJobs;
        object _structurePlacementOwner;
        ContentKey _structurePlacementDimension;
        bool _structurePlacementSkyArrival;
        StructurePlacementJob _structureArrivalHold;
        int _structureArrivalHoldFrames;
        StructureWard _structureWard;
        bool _structureVisitSettled;
        Action<VoxelChunk> _structureRedrawSink;
        const int StructureRedrawNearActorChunks = 2;
        /// <summary>
        /// internal and writable, so any code in the same assembly can assign or replace the
        /// predicate.
        /// </summary>
        internal static Predicate<ContentKey> StructureBuildHoldForTests;
        int _structureProgress;
        bool _structureEntryWarmup;
        float _structureVisitWarmupUntil;
        /// <summary>
        /// The warm-up lasts 30 seconds. Its frame budget of 40 ms is ten times the 4 ms play
        /// budget. Chunk requests per frame are likewise 8 during warm-up and 2 during placement.
        /// </summary>
        const float StructureVisitWarmupSeconds = 30f;
        const long StructureWarmupFrameBudgetMs = 40L;
        const long StructurePlayFrameBudgetMs = 4L;

        bool _homeVillagePlaced;
        /// <summary>
        /// A radius of 320 searched in steps of 16 is 20 steps each way, or 41 positions across one
        /// axis including the centre.
        /// </summary>
        const int HomeVillageSearchRadius = 320;
        const int HomeVillageSearchStep = 16;
        int _homeVillageCenterX;
        int _homeVillageCenterZ;
        bool _homeVillageSquareKnown;
        int _homeVillageSquareX;
        int _homeVillageSquareZ;
        int _homeVillageSquareSamples;
        float _homeVillageSquareSpread;
        const int HomeVillageEdgeMargin = 24;
        static readonly bool EntrySightWaitEnabled;
        const long SitedStructureGroundBudgetMs = 4L;
        const int StructureOpenSkyMargin = 24;
        static readonly EarthworksSettings StructureEarthworksSettings;
        static readonly ContentKey StructureMoundTopVoxel;
        static readonly ContentKey StructureMoundDirtVoxel;
        static readonly ContentKey StructureFoundationVoxel;
        bool _structureCheckpointKept;
        /// <summary>
        /// The prefix is namespaced with "isekai:" and ends in a slash, so appending a name yields
        /// a key under that path. VillageGroundRecordLimit is 3584.
        /// </summary>
        const string VillageGroundKeyPrefix = "isekai:village_ground/";
        static readonly ContentKey VillageGroundTrackedKey;
        const int VillageGroundRecordLimit = 3584;

        public const string ContentReviewCommandLineArgument = "--ixdeza-content-review";
        /// <summary>
        /// StructureReviewReach 192 is twice StructurePlacementActivationRange 96.
        /// StructureReviewOutline is a static readonly Color, and Color is a struct, so its
        /// channels cannot be assigned through the field.
        /// </summary>
        const float StructureReviewReach = 192f;
        static readonly Color StructureReviewOutline;
        GameObject _structureReviewWindow;
        GameObject _structureReviewOutline;
        Material _structureReviewMaterial;
        IxdeZaReviewableStructure _structureReviewTarget;
        IxdeZaStructureReviewView _structureReviewView;
        int _structureReviewAgent;
        UnityEngine.UI.InputField _structureReviewNote;
        UnityEngine.UI.Text _structureReviewStatus;
        IxdeZaUiButtonHandle _structureReviewKindButton;
        IxdeZaUiButtonHandle _structureReviewAgentButton;

        static readonly bool StructureSightEnabled;
        bool _structureSightStep;
        bool _structureSightPass;
        /// <summary>
        /// The backlog limit is 8, requests go out at 4 per frame, and the backlog is looked at
        /// over 5 frames. The two Func&lt;ChunkCoord, bool&gt; fields answer yes or no for a chunk
        /// coordinate.
        /// </summary>
        const int StructureSightBacklogLimit = 8;
        const int StructureSightChunkRequestsPerFrame = 4;
        const int StructureSightBacklogFrames = 5;
        const float StructureSightRequestSeconds = 10f;
        int _structureSightBacklog;
        int _structureSightBacklogFrame;
        Func<ChunkCoord, bool> _structureChunkInView;
        Func<ChunkCoord, bool> _structureChunkComingIntoView;

        static readonly bool StructureRegistryEnabled;
        static readonly bool StructureSpreadEnabled;
        /// <summary>
        /// StructureSpreadRecordLimit 384 is one and a half times StructureSpreadJobLimit 256.
        /// StructureTidyLargestFloatingGroup 4096 is 16 × 16 × 16.
        /// </summary>
        const int StructureSpreadStepChunks = 2;
        const int StructureSpreadMargin = 256;
        const int StructureSpreadJobLimit = 256;
        const int StructureSpreadRecordLimit = 384;
        WorldStructureRegistry _structureRegistry;
        object _structureRegistryPack;
        object _structureSpreadOwner;
        ContentKey _structureSpreadDimension;
        int _structureSpreadChunkX;
        int _structureSpreadChunkZ;
        int _structureSpreadJobs;
        bool _structureSpreadFull;
        const int StructureTidyMaxWaitFrames = 30;
        const int StructureTidyLargestFloatingGroup = 4096;

        #region Summoning
        GameObject _summoningDialog;
        ContentKey _summoningReplayOutcome;
        ulong _summoningSelectionSeed;
        WorldChoiceEventDefinition _summoningEvent;
        bool _summoningOffered;
        ContentKey _summoningCardOutcome;
        GameObject _summoningCard;
        float _summoningCardShownAt;
        bool _homecomingCardPending;
        WorldDialogueSequence _arrivalDialogue;
        ContentKey _arrivalOutfit;
        bool _arrivalDialogueSkipped;
        bool _guideStonePlaced;
        VoxelAddress _guideStone;
        /// <summary>
        /// The summoning offer waits 3 seconds and the card lasts 6. StoryCanvasOrder 20010 is an
        /// int order value.
        /// </summary>
        const float SummoningOfferDelaySeconds = 3f;
        const float SummoningCardSeconds = 6f;
        const int StoryCanvasOrder = 20010;
        bool _summoningDialogClosable;
        bool _arrivalOutfitChecked;
        const int GuideStoneOffsetX = 5;
        #endregion

        GameObject _systemVoiceBox;
        CanvasGroup _systemVoiceGroup;
        RectTransform _systemVoicePanel;
        float _systemVoiceShownAt;
        /// <summary>
        /// As a worked number, if both fades fall inside the 4.2 seconds, the panel is fully shown
        /// for 4.2 − 0.35 − 0.6 = 3.25 seconds. SystemVoiceNotice and SystemVoiceWarning are static
        /// readonly Color structs.
        /// </summary>
        const float SystemVoiceSeconds = 4.2f;
        const float SystemVoiceFadeIn = 0.35f;
        const float SystemVoiceFadeOut = 0.6f;
        static readonly Color SystemVoiceNotice;
        static readonly Color SystemVoiceWarning;

        int _templateTurns;
        int _templateSourceThread;
        int _templateSourceLifetime;
        bool _templateSourcePosting;
        bool _templateRootUpdateExecuting;
        TemplateSourceCaptureRequest _templateSourceRequest;
        OfflineVoxelTemplatePolicy _templatePolicy;
        VoxelTemplateAuthority _templateAuthority;
        VoxelPlay4AttachmentOccupancy _templateOccupancy;
        IVoxelTemplateReadView _templateReadView;
        RootTemplateCallerBinding _templateCallers;
        TemplateManagedOccupancyLease _templateAgentEnrollmentOwner;
        int _templateRootSceneMutationDepth;

        const float TravelArrivalHoldSeconds = 45f;
        /// <summary>
        /// From 48 above to 96 below, the probe spans 144 units in height. TravelArrivalStandHeight
        /// is 1, and the hold lasts at most 45 seconds.
        /// </summary>
        const float TravelArrivalProbeAbove = 48f;
        const float TravelArrivalProbeBelow = 96f;
        const float TravelArrivalStandHeight = 1f;
        const string TravelArrivalWaitingStatus = "Đang dựng địa hình nơi đến, vui lòng chờ...";
        bool _travelArrivalHoldActive;
        bool _travelArrivalBuried;
        int _travelArrivalHoldFrame;
        Vector3 _travelArrivalHoldPoint;
        float _travelArrivalHoldDeadline;

        const int VillageFieldOffsetX = -8;
        const int VillageFieldMaximumShift = 16;
        /// <summary>
        /// A static readonly array, so its reference is fixed but its elements can be written.
        /// VillageFieldOffsetX −8 has half the magnitude of VillageFieldMaximumShift 16.
        /// </summary>
        static readonly int[] VillageFieldRowShifts;
        const int LegacyFieldCells = 6;
        const int PlotWidth = 7;
        const int PlotDepth = 3;
        /// <summary>
        /// PlotCells 21 equals PlotWidth 7 × PlotDepth 3, so keep it in step if either changes.
        /// With rows indexed 0 to 2, PlotChannelRow 1 is the middle row.
        /// </summary>
        const int PlotCells = 21;
        const int PlotChannelRow = 1;
        const int PlotMaximumSlope = 3;
        FarmingAuthority _villageFieldFarming;
        bool _villageFieldLegacy;
        const string VillageFieldChannelWater = "built_in:voxel/vp/voxelplay/defaults/water/voxelwater";

        /// <summary>
        /// Scanning 3 up and 4 down from a starting layer covers 8 layers, including the start.
        /// VillageGroundMaxWaitFrames 900 matches KingdomRoadMaxWaitFrames.
        /// </summary>
        const int VillageGroundScanUp = 3;
        const int VillageGroundScanDown = 4;
        const int VillageClearHeight = 14;
        const int VillageLaneDepth = 3;
        const int VillageLaneHeadroom = 4;
        const int VillageTrailHeadroom = 3;
        const int VillageRoadMaxFill = 16;
        const int VillageClearMargin = 3;
        const int VillageDoorPathMaxRun = 6;
        const int VillageYardFlat = 2;
        const int VillageYardGentle = 6;
        const int VillageYardReach = 10;
        const float VillageGroundRange = 72f;
        const int VillageGroundMaxWaitFrames = 900;
        List<VillageGroundGroup> _villageGroundGroups;
        Dictionary<Vector3Int, VillageGroundGroup> _villageGroundGroupIndex;
        int _villageGroundStretch;
        HashSet<Vector2Int> _villageRoadColumns;
        HashSet<Vector2Int> _villagePathColumns;
        Dictionary<Vector2Int, int> _villageRoadBed;
        HashSet<Vector2Int> _villageFootprint;
        HashSet<Vector2Int> _villageBankKeepOut;
        VoxelValue _villageTurfVoxel;
        VoxelValue _villageSoilVoxel;
        VoxelValue _villageRockVoxel;
        static readonly EarthworksSettings VillageLaneEarthworksSettings;
        static readonly EarthworksSettings VillageTrailEarthworksSettings;
        VoxelValue _villageLaneVoxel;
        VoxelValue _villageTrailVoxel;
        VoxelValue _villagePathVoxel;
        int _villageLaneCells;
        int _villageClearedCells;
        int _villageCutCells;
        int _villageFillCells;
        int _villageLamps;
        int _villageBedAtLand;
        int _villageBedOneUnder;
        int _villageBedDeepUnder;
        int _villageBedOver;
        static readonly ContentKey VillageTrailVoxelKey;
        /// <summary>
        /// Symmetric sentinels of ±1,000,000 around zero.
        /// </summary>
        const int RoadNoPinLow = -1000000;
        const int RoadNoPinHigh = 1000000;
        const int RoadOutlierReach = 2;

        /// <summary>
        /// −1.5707964 is −π/2 to float precision, a quarter turn in radians. Eight legs of 8 make
        /// 64 cells per segment, so TrailMaxLength 24000 allows 375 full segments.
        /// </summary>
        const float TrailBaseHeading = -1.5707964f;
        const float TrailMaxDrift = 1.1f;
        const int TrailLegLength = 8;
        const int TrailLegsPerSegment = 8;
        const int TrailMaxLength = 24000;
        const float TrailExtendRange = 200f;
        const int TrailMaxDeviation = 6;
        const int TrailEdgeMargin = 20;
        bool _trailActive;
        HashSet<Vector2Int> _trailCells;
        int _trailX;
        int _trailZ;
        int _trailY;
        int _trailLength;
        float _trailHeading;
        const int VillageBridgeOver = 4;
        const float VillageTrailBand = 0.055f;
        const float VillageCrossTrailBand = 0.045f;
        const float VillageEdgeWear = 0.62f;

        static readonly TerraceFieldSettings PaddySettings;
        static readonly TerraceFieldSettings OuterPaddySettings;
        /// <summary>
        /// OuterPaddyMostUnderWater 0.04 and OuterPaddyMostSand 0.08 are fractions below one tenth.
        /// OuterPaddyMostRise is an integer, 10.
        /// </summary>
        const float OuterPaddyMostUnderWater = 0.04f;
        const int OuterPaddyMostRise = 10;
        const float OuterPaddyMostSand = 0.08f;
        static readonly EarthworksSettings PaddyEarthworksSettings;
        const float PaddyLayRange = 96f;
        const int PaddyWorkReach = 2;
        const int PaddyMaxFailures = 6;
        /// <summary>
        /// PaddyRipeHoldSeconds 90 is eighteen times PaddySeasonCheckSeconds 5. PaddyMaxFailures is
        /// 6.
        /// </summary>
        const float PaddyRipeHoldSeconds = 90f;
        const float PaddySeasonCheckSeconds = 5f;
        float _paddyNextSeasonAt;
        List<VillagePaddy> _paddies;
        FarmingAuthority _paddyFarming;
        float _paddyNextTryAt;
        PaddyWork _paddyWorkInstance;

        IxdeZaWildlife _wildlife;
        float _wildlifeStrikeReadyAt;
        bool _wildlifeIsKingdom;
        bool _villageHensPlaced;
        float _villageHenClock;
        const float VillageHenRespawnSeconds = 150f;
        /// <summary>
        /// A static readonly array, so its reference is fixed but its elements can still be
        /// written. VillageHenRespawnSeconds 150 is two and a half minutes.
        /// </summary>
        static readonly ContentKey[] HenFeed;

        /// <summary>
        /// MinimumSwingGap 0.12 is shorter than BareHandSwingSeconds 0.45. BareHandPoints is 3, and
        /// PoiseBarSeconds is 4.
        /// </summary>
        const float MinimumSwingGap = 0.12f;
        const int BareHandPoints = 3;
        const float BareHandSwingSeconds = 0.45f;
        const float PoiseBarSeconds = 4f;

        /// <summary>
        /// At 20 ticks per second, one tick is 0.05 seconds. The catch-up limit of 604800 seconds
        /// is 7 days, or 12,096,000 ticks at that rate. For holding batches, the base of 8 plus 11
        /// steps of 2 reaches the 30-second ceiling.
        /// </summary>
        const int WorkstationTicksPerSecond = 20;
        const int HoldingStationSlots = 6;
        const double HoldingBatchBaseSeconds = 8.0;
        const double HoldingBatchSecondsPerDifficulty = 2.0;
        const double HoldingBatchMaxSeconds = 30.0;
        const long WorkstationCatchUpLimitSeconds = 604800L;
        const float WorkstationSweepInterval = 2f;
        const float WorkstationSweepGrace = 12f;
        const int WorkstationMissingStrikes = 2;
        HashSet<ContentHandle> _holdingStations;
        object _holdingStationsPack;
        bool _workstationCheckpointKept;
        /// <summary>
        /// A double can carry fractional tick counts between frames.
        /// </summary>
        double _workstationTickDebt;
        float _workstationSweepAt;
        VoxelAddress _usedStationAddress;
        ContentHandle _usedStationContent;
        bool _hasUsedStation;
        ContentKey _usedStationDimension;

        /// <summary>
        /// The 25-second timeout is a fifth of TravelVeilTimeoutSeconds 120.
        /// WorldSettleCoverageNeeded 0.97 is 97 percent. The near ring waits 10 quiet frames
        /// against 30 for the general case.
        /// </summary>
        const float WorldSettleTimeoutSeconds = 25f;
        const int WorldSettleMeshStallFrames = 45;
        const float WorldSettleSmoothFrameSeconds = 0.1f;
        const int WorldSettleQuietFrames = 30;
        const int WorldSettleQueueSlack = 2;
        const float WorldSettleCoverageNeeded = 0.97f;
        const long WorldSettleSampleBudgetMs = 3L;
        const int WorldSettleColumnStep = 2;
        const float TravelVeilTimeoutSeconds = 120f;
        const float PostEntryFpsWindowSeconds = 10f;
        static readonly string WorldSettleCriterionOverride;
        static readonly bool WorldSettleNearRing;
        static readonly int WorldSettleNearChunks;
        const int WorldSettleNearQuietFrames = 10;
        const float WorldSettleFarRingSeconds = 90f;
        static readonly long WorldSettleBudgetMs;
        static readonly bool VeilGenerateEveryFrame;
        static readonly int VeilUploadExtraMs;
        static readonly bool VeilDeferredNearFirst;
        static readonly bool ColliderBakeWaitAll;

        #region Travel veil

        IxdeZaTravelVeil _travelVeil;
        bool _travelVeilActive;
        TravelVeilPhase _travelVeilPhase;
        float _travelVeilStarted;
        int _travelVeilChunksAtStart;
        float _travelVeilDeadline;
        WorldViewSettle _travelVeilSettle;
        int _travelVeilMostSites;
        bool _travelVeilFroze;
        bool _travelVeilControllerWas;
        static readonly bool KingdomRoadsAfterVeil;
        /// <summary>
        /// internal static readonly: readable from anywhere in the assembly, and fixed after type
        /// initialisation.
        /// </summary>
        internal static readonly int GroundThreads;
        bool _structureArrivalReleaseLogged;

        #endregion

        IxdeZaBlockAudio _blockAudio;
        IxdeZa.Bootstrap.Vfx.IxdeZaVoxelVfx _voxelVfx;
        /// <summary>
        /// A slash-separated path with no file extension.
        /// </summary>
        const string SampleVoxelResourcePath = "Worlds/DefaultWorld/Voxels/SampleVoxel";
        /// <summary>
        /// InventorySlotCount 36 is four times HotbarSlotCount 9.
        /// </summary>
        const int InventorySlotCount = 36;
        const int HotbarSlotCount = 9;
        const float PickupDelay = 0.35f;
        const float PickupRadius = 1.5f;
        const string DefaultSaveName = "default-world";
        const string DefaultWorldCatalogDirectoryName = "Worlds";
        const string InteractiveWorldFailureMessage = "Không thể mở thế giới đã chọn. Dữ liệu được giữ nguyên; hãy quay lại danh sách và thử thế giới khác.";
        const float StartupReadinessTimeoutSeconds = 120f;
        const float StartupReadinessRepairRetrySeconds = 1f;
        /// <summary>
        /// Same value as WorkstationTicksPerSecond, 20, but unsigned.
        /// </summary>
        const uint AbilityTicksPerSecond = 20u;
        /// <summary>
        /// Ends with "=", so the value sits in the same argument right after the prefix.
        /// </summary>
        const string PersistenceBaseArgumentPrefix = "--ixdeza-persistence-base=";

        /// <summary>
        /// Serialized references that are filled through the Inspector. They stay unassigned unless
        /// set there or in code.
        /// </summary>
        [SerializeField] VoxelPlayEnvironment environment;
        [SerializeField] VoxelPlayFirstPersonController controller;

        VoxelPlay4Backend _backend;
        RootVoxelCallerBinding _voxelCallers;
        internal IChunkSnapshotRestoreBackend _chunkSnapshotRestoreOverride;
        IEntityIdAllocator _entityIds;
        IxdeZaBuiltInPack _selectedPack;
        /// <summary>
        /// Nullable, so null stays distinct from both true and false. _identityGenerationSeed and
        /// _selectedGenerationPresetKey are nullable in the same way, so an unset seed is distinct
        /// from a seed of 0.
        /// </summary>
        bool? _selectedWorldInfinite;
        ActiveWorldPackSet _activePack;
        IxdeZaPackRuntimeBindings _packBindings;
        FrozenContentRegistry _content;
        FrozenItemCatalog _itemCatalog;
        FrozenItemBlockCatalog _itemBlockCatalog;
        FrozenVoxelShapePlacementCatalog _shapePlacementCatalog;
        Hash256 _packSetHash;
        InventoryStore _inventories;
        InventoryVoxelTransactionService _agentVoxelTransactions;
        ProgressionStore _progressions;
        AttributeProgressionRuntime _attributeProgression;
        QuestProgressionRuntime _questProgression;
        IsekaiGuildQuestHandoff _guildQuestHandoff;
        IsekaiGuildGameplayRuntime _guildGameplay;
        AbilityAuthority _abilityAuthority;
        AbilityFormulaAuthority _formulaAuthority;
        MasteryAuthority _masteryAuthority;
        PermanentUnlockAuthority _permanentUnlockAuthority;
        FarmingAuthority _farmingAuthority;
        VoxelEnvironmentCoordinator _environmentCoordinator;
        VoxelDynamicSimulationAuthority _dynamicSimulationAuthority;
        CropEnvironmentalGrowthAuthority _cropGrowthAuthority;
        SaplingGrowthAuthority _saplingGrowthAuthority;
        FloraEcosystemAuthority _floraEcosystemAuthority;
        SurvivalNeedsAuthority _survivalNeedsAuthority;
        GatheringAuthority _gatheringAuthority;
        CraftingAuthority _craftingAuthority;
        CraftingSubstitutionCatalog _craftingSubstitutions;
        SettlementMarketAuthority _settlementMarketAuthority;
        CommissionBoardRuntime _commissionBoardRuntime;
        IsekaiMasteryEvidenceAdapter _masteryEvidenceAdapter;
        AbilityLoadoutStore _formulaLoadoutStore;
        EquipmentStore _equipmentStore;
        IsekaiAbilityWorldQuery _abilityWorldQuery;
        IsekaiAbilityRuntime _isekaiAbilities;
        IxdeZaAbilityProjectileRuntime _abilityProjectiles;
        IxdeZaAbilityProjectileWorldCollisionQuery _abilityProjectileCollision;
        IsekaiAbilityPresentationController _abilityPresentation;
        IxdeZaAbilityLocomotionAdapter _abilityLocomotion;
        DroppedItemStore _drops;
        ChunkRevisionStore _chunkRevisions;
        WorldCommandBus _commandBus;
        WorldCommandContext _commandContext;
        OfflineWorldSaveService _worldSaveService;
        InventoryPersistenceService _inventoryPersistence;
        ProgressionPersistenceService _progressionPersistence;
        AbilityPersistenceService _abilityPersistence;
        WorldSaveGenerationCoordinator _saveCoordinator;
        string _saveBasePath;
        ExclusiveWorldPathLease _persistenceLease;
        IxdeZaIdentityOfflineLaunchKind? _identityLaunchKind;
        WorldId _identityWorldId;
        uint? _identityGenerationSeed;
        ContentKey? _selectedGenerationPresetKey;
        OfflineWorldNewPreparation _identityNewPreparation;
        OfflineWorldLoadPreparation _identityLoadPreparation;
        OfflineWorldReadySession _identitySession;
        EntityId _actor;
        EntityId _forestSpriteEntity;
        EntityId _roadMimicEntity;
        CreatureInteractionAuthority _creatureAuthority;
        IsekaiCreatureSceneController _creatureScene;
        HotbarPresenter _hotbarPresenter;
        HotbarViewModel _hotbarModel;
        VoxelDefinition _sampleVoxelDefinition;
        ContentHandle _sampleVoxelContent;
        ContentHandle _sampleItemContent;
        InventorySnapshot _inventory;
        SavedContentCompatibility _savedContentCompatibility;
        /// <summary>
        /// Starts with a space, so appending it straight after another sentence keeps the two
        /// apart. As an internal const, it is visible to the whole assembly.
        /// </summary>
        internal const string OutdatedSaveWarning = " CẢNH BÁO: thế giới này được lưu bằng phiên bản nội dung cũ hơn, có thể gặp lỗi.";
        bool _saveAndQuitPending;
        bool _subscribed;
        bool _controllerConfigured;
        bool _previousManageAttack;
        bool _previousManageBuild;
        bool _previousManageSelectVoxel;
        bool _previousStartOnFlat;
        LayerMask _previousCrosshairHitLayerMask;
        IgnoreWaterOption _previousCrosshairIgnoreWater;
        double _resetConfirmationUntil;
        IxdeZaLaunchShell _launchShell;
        IxdeZaOfflineWorldCatalog _offlineWorldCatalog;
        string _offlineWorldCatalogRoot;
        string _interactiveRecoveryMessage;
        bool _interactiveOfflineLaunchInFlight;
        int _runtimeAttemptEpoch;
        IxdeZaGameplayHud _playerUi;
        Vector3 _guildCommissionBoardPosition;
        bool _hasGuildCommissionBoard;
        bool _isekaiGatheringNodesRegistered;
        /// <summary>
        /// Static, so a single value is shared by all instances and outlives any one component.
        /// </summary>
        static InteractiveWorldRecovery _pendingInteractiveRecovery;
        VoxelPlay.WorldDefinition _ownedPreparedWorld;
        ActiveWorldPackSet _preparedActivation;
        IxdeZaPackRuntimeBindings _preparedBindings;
        bool _generationRecoveryRequired;
        bool _generationRecoveryStarted;
        const string GenerationRecoveryMessage = "Sinh thế giới bị gián đoạn. Phiên này không được lưu; hãy mở lại bản lưu đã hoàn tất hoặc tạo world mới.";
        /// <summary>
        /// EntryStructureWaitSeconds 60 is half of StartupReadinessTimeoutSeconds 120.
        /// </summary>
        const float EntryStructureWaitSeconds = 60f;
        bool _offlineWorldRequestPending;
        ContentKey _needsDimension;
        float _nextMealAt;
        const float MealSeconds = 0.6f;
        /// <summary>
        /// A static readonly array: the reference is fixed at type initialisation, but its Vector3
        /// elements can be replaced.
        /// </summary>
        static readonly Vector3[] WaterProbeSteps;
        /// <summary>
        /// Both static, so a single reflection handle and a single flag are shared across
        /// instances.
        /// </summary>
        static FieldInfo _detailSearchAheadHold;
        static bool _detailSearchAheadGate;
        /// <summary>
        /// Nullable, so "no tick yet" stays distinct from tick 0.
        /// </summary>
        ulong? _environmentTick;
        int _harvestSeedCount;
    }
}
