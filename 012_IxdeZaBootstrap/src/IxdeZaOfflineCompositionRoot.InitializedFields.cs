/*
 * Declares the per-instance state of the offline composition root, a MonoBehaviour that also
 * serves as the hotbar view. The state covers ability effects, afflictions, offline agents,
 * benches, farming, structures, workstations, drops and village ground, held as lookup tables,
 * reusable scratch lists, timestamps, frame stamps, counters and random generators. No methods are
 * declared here; only starting values are set. Readonly collection fields keep one instance for
 * the object's lifetime, so they are changed in place rather than replaced. Many time and frame
 * fields start negative, below anything Unity's time and frame counters report.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FishNet;
using GameKit.Dependencies.Utilities;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Keyed by the runtime event, so each ability effect event maps to at most one flight at a
    /// time.
    /// </summary>
    private readonly Dictionary<AbilityEffectRuntimeEvent, AbilityVfxFlight> _abilityVfxFlights = new();
    private readonly List<IxdeZaAbilityProjectilePose> _abilityVfxPoses = new();
    private readonly List<IxdeZaAbilityProjectilePose> _abilityVfxEnds = new();
    private readonly HashSet<AbilityEffectRuntimeEvent> _abilityVfxSeen = new();
    private readonly List<AbilityEffectRuntimeEvent> _abilityVfxGone = new();
    /// <summary>
    /// The key is a value tuple compared element by element, so the same formula paired with a
    /// different uint gets its own entry; each value pairs a style with a flag.
    /// </summary>
    private readonly Dictionary<(AbilityFormulaId, uint), (VfxSkillStyle Style, bool Custom)> _skillVfxStyles = new();
    /// <summary>
    /// Starts at uint.MaxValue, the largest uint, rather than zero.
    /// </summary>
    private uint _abyssFolkSeed = uint.MaxValue;
    private float _abyssQuietSince = -1f;
    private float _visionStartedAt = -1f;
    private float _visionBrokenAt = -1f;
    private readonly List<VoxelChunk> _abyssChunks = new();
    private readonly List<ContentKey> _wornPieces = new();
    /// <summary>
    /// Starts at uint.MaxValue like the seed above, so it differs from a revision counted up from
    /// zero.
    /// </summary>
    private uint _wornPiecesRevision = uint.MaxValue;
    /// <summary>
    /// Unseeded, so its picks differ between runs, unlike the fixed-seed generators below.
    /// </summary>
    private readonly System.Random _wornRandom = new();
    /// <summary>
    /// True unless IXDEZA_FIRST_PERSON_BODY is exactly "0". An unset variable yields null, which is
    /// not "0", so the body stays on, and a value such as "false" also leaves it on. The variable
    /// is read once, when the object is created, and the public setter can change the value
    /// afterwards.
    /// </summary>
    public bool FirstPersonBody { get; set; } =
        System.Environment.GetEnvironmentVariable("IXDEZA_FIRST_PERSON_BODY") != "0";
    private readonly List<ActiveAffliction> _afflictionScratch = new();
    private readonly List<IxdeZaAfflictionHudEntry> _afflictionHud = new();
    /// <summary>
    /// The fixed seed 9137 makes this sequence repeat identically on every run.
    /// </summary>
    private readonly System.Random _afflictionRandom = new(9137);
    private float _breath = 12f;
    /// <summary>
    /// This table and the reservation table below both map an entity to a session.
    /// </summary>
    private readonly Dictionary<EntityId, OfflineAgentSession> _offlineAgents = new();
    private readonly Dictionary<EntityId, OfflineAgentSession> _offlineAgentReservations = new();
    private readonly HashSet<EntityId> _offlineAgentActors = new();
    /// <summary>
    /// Built with 256, the same figure as the upper bound of the tick budget range below.
    /// </summary>
    private readonly AgentBehaviorScheduler _offlineAgentScheduler = new AgentBehaviorScheduler(256);
    /// <summary>
    /// Range only limits what the inspector accepts, 1 to 256 with a default of 16; values assigned
    /// from code are not clamped by it.
    /// </summary>
    [SerializeField, Range(1, 256)] private int offlineAgentTickBudget = 16;
    /// <summary>
    /// The bench and slot tuple key gives each slot of a bench its own visual, and the spot table
    /// below uses the same key.
    /// </summary>
    private readonly Dictionary<(VoxelAddress Bench, int Slot), BenchVisual> _benchVisuals = new();
    private readonly Dictionary<(VoxelAddress Bench, int Slot), Vector3> _benchSpots = new();
    private readonly Dictionary<VoxelAddress, BenchSurface> _benchSurfaces = new();
    private readonly List<(VoxelAddress Bench, int Slot)> _benchVisualStale = new();
    /// <summary>
    /// Each of these one-element arrays holds exactly one quest entry and is reused.
    /// </summary>
    private readonly IxdeZaQuestUiEntry[] _bossQuestScratch = new IxdeZaQuestUiEntry[1];
    private readonly IxdeZaQuestUiEntry[] _slimeQuestScratch = new IxdeZaQuestUiEntry[1];
    private float _guardianBarsNoticeAt = -100f;
    private readonly List<Canvas> _captureHiddenCanvases = new();
    private int _captureWeather = -1;
    private float _cineSpeed = 6f;
    private int _cineSlot = 1;
    private IxdeZaCaptureKit.CameraPath _cinePath = new();
    private readonly HashSet<ContentHandle> _treeTrunks = new();
    private readonly HashSet<ContentHandle> _treeLeaves = new();
    private readonly HashSet<ContentHandle> _bambooCanes = new();
    private readonly Dictionary<ContentHandle, bool> _holdsLeaves = new();
    private int _combatAudioHealth = -1;
    private readonly List<CropState> _farmScratch = new();
    private readonly List<CropState> _farmExpired = new();
    /// <summary>
    /// Groups voxel writes by chunk, so the writes for one chunk collect in a single list.
    /// </summary>
    private readonly Dictionary<ChunkCoord, List<VoxelWrite>> _farmBatch = new();
    private readonly List<VoxelAddress> _farmBatchAddresses = new();
    internal float TilledSoilIdleSeconds { get; set; } = 300f;
    private readonly List<(ContentKey Creature, AbilityVector Position)> _preparedCreatureSpawns = new();
    private ulong _nextMeleeSequence = 1;
    private readonly Dictionary<IxdeZaFigure, IsekaiFigureCombat.Vitality> _figureVitals = new();
    private readonly Dictionary<IxdeZaFigure, float> _figureBlowReadyAt = new();
    private readonly Dictionary<IxdeZaFigure, float> _figureBlowLandsAt = new();
    private readonly List<IxdeZaFigure> _figureCombatGone = new();
    private readonly List<Func<IxdeZaFigure, IEnumerable<IxdeZaTalkTopic>>> _talkTopicSources = new();
    private readonly Dictionary<string, float> _talkServedAt = new();
    /// <summary>
    /// Two entries, both -1 at the start.
    /// </summary>
    private readonly int[] _designCornerFrame = { -1, -1 };
    private int _designDragButton = -1;
    /// <summary>
    /// An initial capacity of 32 only avoids early growth; the list can hold more.
    /// </summary>
    private readonly List<Vector3Int> _designExcludedPreview = new(32);
    private readonly List<Vector3Int> _designIncludedPreview = new(32);
    private int _dialogueGestureLine = -1;
    private float _standardAutosaveAt = -1f;
    private int _lastSavedFrame = -1;
    private readonly List<IxdeZaFigure> _figures = new();
    private readonly Dictionary<ContentKey, GameObject> _figurePrefabs = new();
    private readonly Dictionary<ContentKey, GameObject> _handItemPrefabs = new();
    private readonly Dictionary<ContentKey, int> _bedSleepers = new();
    private readonly Dictionary<ContentKey, WorkstationStore> _containers = new();
    private readonly Dictionary<VoxelAddress, int> _containerMissing = new();
    private float _appraisalShownAt = -1f;
    private readonly IxdeZaQuestUiEntry[] _heroTrialQuestScratch = new IxdeZaQuestUiEntry[1];
    private ulong _nextHitscanSequence = 1;
    private ulong _nextTimedProjectileSequence = 1;
    private readonly List<TimedProjectileDetonationProjection> _committedProjectileDetonations = new();
    /// <summary>
    /// Starts at 32.
    /// </summary>
    private int _timedProjectileAdvanceBudget = 32;
    private ulong _timedProjectileScheduleCursor = 1;
    private bool _actorExitedPortalZone = true;
    /// <summary>
    /// Negative infinity is earlier than any finite time, so a comparison of the current time
    /// against it never finds it still in the future.
    /// </summary>
    private float _musicCombatUntil = float.NegativeInfinity;
    private readonly List<RaisedStoneCell> _stoneRingPlanned = new();
    private readonly List<RaisedStoneCell> _stoneRingStanding = new();
    private readonly List<VoxelWrite> _stoneRingWrites = new();
    private float _stoneRingStartedAt = -1f;
    /// <summary>
    /// Five slots, each null until assigned.
    /// </summary>
    private readonly Light[] _stoneRuneLights = new Light[5];
    private readonly List<Vector3> _stoneRingTops = new();
    private int _stoneRingLastCrumbled = -1;
    private float _magicEyeOpenedAt = -1f;
    private readonly List<UnityEngine.UI.Text> _magicEyeMarks = new();
    private float _openingFirstSeenAt = -1f;
    private float _openingStepSince = -1f;
    private float _openingEyesOpenedAt = -1f;
    /// <summary>
    /// NaN compares unequal to every value, itself included, so every equality or ordering test
    /// against it fails until a real yaw is stored.
    /// </summary>
    private float _openingLastYaw = float.NaN;
    private float _respawnAt = -1f;
    private float _nightfallStartedAt = -1f;
    private readonly List<Func<IEnumerable<IxdeZaQuestUiEntry>>> _questSources = new();
    private readonly List<IxdeZaQuestUiEntry> _questList = new();
    private readonly List<CropState> _grownSaplings = new();
    private bool _simulationShadowsOn = true;
    private readonly List<IxdeZaAbilityProjectilePose> _spellWorldHits = new();
    private readonly List<(IxdeZaAbilityProjectilePose Pose, IxdeZaWildlife.Animal Prey, IxdeZaFigure Harmed)> _spellBystanderHits = new();
    /// <summary>
    /// The clock is constructed with 20u.
    /// </summary>
    private readonly StartupAbilityClock _startupAbilityClock = new(20u);
    private readonly Dictionary<ContentHandle, float> _nearStations = new();
    private float _nearStationsAt = -10f;
    private readonly TimedWorkSession _stationWork = new();

/// <summary>
/// Holds X and Z integer pairs as named tuples.
/// </summary>
private readonly List<(int X, int Z)> _structureFarChanged = new();
    /// <summary>
    /// Regions are keyed by a long rather than by a coordinate type.
    /// </summary>
    private readonly Dictionary<long, Vector2> _structureFarRegions = new();
    private readonly List<long> _structureFarDue = new();
    private int _distantTerrainEdgeLevel = -1;
    private int _distantTerrainEdgeView = -1;
    /// <summary>
    /// Starts at -2, one below the -1 used by the two fields above.
    /// </summary>
    private int _farLandAwayFrame = -2;
    /// <summary>
    /// This table and the preparing table below are both keyed by the placement job; the second
    /// holds a pending task per job.
    /// </summary>
    private readonly Dictionary<StructurePlacementJob, StructureGenerationPrepare> _structureGenerationContexts = new();
    private readonly Dictionary<StructurePlacementJob, Task<StructurePlacementJob>> _structureGenerationPreparing = new();
    private readonly HashSet<ChunkCoord> _structureGenerationRepairedChunks = new();
    private readonly HashSet<ChunkCoord> _structureGenerationChunks = new();
    private readonly Dictionary<string, float> _entrySitesDone = new();

    /// <summary>
    /// Starts at -1000, far below any frame number.
    /// </summary>
    private int _structureWardNoticeFrame = -1000;
    private readonly HashSet<ChunkCoord> _structureRedrawDirty = new();
    private readonly List<ChunkCoord> _structureRedrawReady = new();
    /// <summary>
    /// The home village style starts as "plains".
    /// </summary>
    private string _homeVillageStyle = "plains";
    private readonly List<int?> _earthworksSamples = new();
    private readonly List<float> _structureHeightScratch = new();

    /// <summary>
    /// Nested tables: the outer key selects an inner table, which maps a second key to a saved
    /// placement state.
    /// </summary>
    private readonly Dictionary<ContentKey, Dictionary<ContentKey, StructurePlacementSaveState>>
        _structureRecords = new();

    private readonly Dictionary<ContentKey, StructurePlacementSaveState>
        _villageGroundRecords = new();

    private int _structureReviewOpenFrame = -1;
    private int _structureReviewKind = 1;
    private readonly List<StructurePlacementJob> _structureSightOrder = new();
    private readonly List<float> _structureSightDistances = new();
    private readonly Dictionary<ChunkCoord, float> _structureSightRequested = new();
    private int _structureRegistryCitadel = -1;
    private readonly HashSet<ContentKey> _structureSpreadKnown = new();
    private readonly List<WorldStructureSite> _structureSpreadFound = new();
    private float _summoningOfferAt = -1f;
    /// <summary>
    /// Queue order is first in, first out, so lines come back in the order they were added, each
    /// with its urgent flag.
    /// </summary>
    private readonly Queue<(string Line, bool Urgent)> _systemVoiceQueue = new();
    private float _arrowLength = 0.74f;
    private int _attachmentInputFrame = -1;
    private int _avatarHealth = -1;
        /// <summary>
        /// The fixed seed 8122 gives a repeatable sequence.
        /// </summary>
        private readonly System.Random _arrowLuck = new(8122);
    private readonly List<FlyingArrow> _arrows = new();
    private float _lastSwingAt = -10f;
    private float _swingSeconds = 0.45f;
    private readonly List<(ContentKey Item, int Count, Vector3 Position)> _heldDrops = new();
    private readonly Dictionary<VoxelAddress, int> _workstationMissing = new();
    private readonly Dictionary<ContentKey, WorkstationStore> _workstations = new();
    private readonly Dictionary<ContentHandle, ItemStack[]> _workstationCosts = new();
    /// <summary>
    /// A double starting at -1.
    /// </summary>
    private double _workstationServicedAt = -1d;
    /// <summary>
    /// Starts at -1L.
    /// </summary>
    private long _settleBudgetWas = -1L;
    private readonly Dictionary<EntityId, DropViewState> _dropViews = new();
    private readonly List<EntityId> _dropScratch = new();
    private readonly Dictionary<int, VoxelAddress> _villageFieldPlants = new();
    private readonly HashSet<int> _villageFieldSettled = new();
    private readonly HashSet<Vector2Int> _villageFieldKeepOut = new();
    private readonly List<Vector2Int> _trailScratch = new();
    private readonly Dictionary<ChunkCoord, List<VoxelWrite>> _villageGroundWrites = new();
    private readonly HashSet<VoxelAddress> _villageGroundWritten = new();
    private readonly Dictionary<Vector2Int, int> _villageGroundBeds = new();
    private readonly Dictionary<ContentHandle, bool> _villageGrowthCache = new();
    private readonly HashSet<VoxelAddress> _paddyReserved = new();
    private readonly Dictionary<VoxelAddress, int> _paddySowBasins = new();
    private int _templateInputFrame = -1;
    /// <summary>
    /// A fixed buffer of eight slots, so at most eight hits fit in it at once.
    /// </summary>
    private readonly RaycastHit[] _travelArrivalHits = new RaycastHit[8];
    /// <summary>
    /// The fixed seed 7177 gives a repeatable sequence.
    /// </summary>
    private readonly System.Random _wildlifeDrops = new(7177);
    /// <summary>
    /// Starting values: survival mode, 1000 currency and 100 reputation.
    /// </summary>
    private WorldGameplayMode _selectedGameplayMode = WorldGameplayMode.Survival;
    private long _playerCurrency = 1000L;
    private int _playerReputation = 100;
    /// <summary>
    /// The startup status text shown before initialization replaces it.
    /// </summary>
    private string _statusMessage = "Đang khởi tạo IxdeZa offline...";
    private IxdeZaUiMessage _playerNotification = IxdeZaUiMessage.None;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated or counted before
    /// anything is assigned.
    /// </summary>
    private IReadOnlyList<ContentKey> _savedContentMissingKeys = Array.Empty<ContentKey>();
    private readonly Dictionary<IxdeZaBuiltInPack, ActiveWorldPackSet> _catalogContentPacks = new();
    private readonly Dictionary<ContentKey, int> _forageCounts = new();
}
