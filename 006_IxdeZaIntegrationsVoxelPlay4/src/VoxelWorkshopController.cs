/*
 * Turns a Voxel Play scene into an in-game editing workshop driven from the crosshair. Each frame,
 * Update reads the mouse and keyboard through the Input System. A press either reaches a floating
 * panel button found by a physics ray from the screen centre, or applies the current mode's tool
 * (build, sculpt, paint, rotate, select) to the voxel under the crosshair. Once play starts, a
 * coroutine waits for the environment, then swaps in clones of the world and the active voxel
 * definition (and its custom model materials). Runtime material, texture and time edits change
 * those copies, and disabling puts the originals back. Every edit first snapshots the chunks it
 * may touch into an undo history and commits that snapshot only if something changed. Selection
 * corners feed model capture, a preview mesh and the export hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Only one instance is allowed per GameObject. Each instance captures the character
    /// controller's action flags and swaps the environment's world and voxel definition, and it
    /// restores them in OnDisable.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VoxelWorkshopController : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the cube edge of the block brush. Setters and OnValidate clamp
        /// blockBrushSize to 1..16, so one click places at most 16³ = 4096 cells.
        /// </summary>
        private const int MaxBlockBrushSize = 16;
        /// <summary>
        /// Upper bound for the micro brush size. It is also written to the character controller's
        /// microVoxels while sculpting or painting.
        /// </summary>
        private const int MaxMicroBrushSize = 16;
        /// <summary>
        /// Largest allowed edge of a selection, in cells. It also caps undoCapacity in OnValidate
        /// and the number of interpolation steps between two paint dabs.
        /// </summary>
        private const int MaxSelectionAxis = 64;
        /// <summary>
        /// Opacity at or above this counts as fully opaque. It picks the opaque block render type,
        /// turns face occlusion on, keeps custom submeshes opaque and makes play setup choose the
        /// Opaque preset.
        /// </summary>
        private const float OpaqueThreshold = 0.995f;

        [Header("Voxel Play")]
        [SerializeField] private VoxelPlayEnvironment environment;
        /// <summary>
        /// Found through the environment or a scene search when left empty. ResolveReferences keeps
        /// retrying until the controller's flags have been captured.
        /// </summary>
        [SerializeField] private VoxelPlayCharacterControllerBase characterController;
        /// <summary>
        /// Definition used by Build and Sculpt. During play it is replaced by a runtime clone, and
        /// the original is put back when the component is disabled.
        /// </summary>
        [SerializeField] private VoxelDefinition activeVoxel;

        [Header("Brush")]
        [SerializeField] private VoxelWorkshopMode mode;
        [SerializeField, Range(1, MaxBlockBrushSize)] private int blockBrushSize = 1;
        [SerializeField, Range(1, MaxMicroBrushSize)] private int microBrushSize = 2;
        /// <summary>
        /// Number of 90-degree turns applied to placed or sculpted voxels, always kept in 0..3 by
        /// modular arithmetic.
        /// </summary>
        [SerializeField, Range(0, 3)] private int quarterTurns;
        [SerializeField] private Color32 paintColor = new Color32(72, 190, 255, 255);
        /// <summary>
        /// Fraction of the brush radius painted at full strength before the smooth falloff starts.
        /// See CalculateBrushFalloff.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float paintBrushHardness = 0.65f;
        [SerializeField, Range(0.01f, 1f)] private float paintBrushOpacity = 1f;
        /// <summary>
        /// Per-dab strength factor. Each micro cell is blended by falloff × opacity × flow, so at
        /// the defaults a cell at the brush centre moves 35% of the way to the paint colour per
        /// dab.
        /// </summary>
        [SerializeField, Range(0.01f, 1f)] private float paintBrushFlow = 0.35f;
        /// <summary>
        /// Dabs per second while the mouse button is held. The gap between dabs is 1 / this value
        /// in unscaled time, so 12 gives about 0.083 s.
        /// </summary>
        [SerializeField, Range(1f, 30f)] private float paintDabsPerSecond = 12f;
        /// <summary>
        /// Colours stepped through by the C key. paletteIndex starts at 0, so the first press
        /// selects the second entry.
        /// </summary>
        [SerializeField] private Color32[] palette = new[]
        {
            new Color32(72, 190, 255, 255),
            new Color32(255, 92, 120, 255),
            new Color32(255, 196, 74, 255),
            new Color32(93, 218, 130, 255),
            new Color32(210, 120, 255, 255),
            new Color32(255, 255, 255, 160)
        };

        [Header("Runtime Material Lab")]
        [SerializeField, Range(0f, 1f)] private float materialOpacity = 1f;
        /// <summary>
        /// Play setup derives this from the source voxel's opacity. Any manual opacity or light
        /// change switches it to Custom.
        /// </summary>
        [SerializeField] private VoxelWorkshopMaterialPreset materialPreset = VoxelWorkshopMaterialPreset.Opaque;
        /// <summary>
        /// Light level 0..15. It is written to lightIntensity and also scales emission on block
        /// faces and custom submeshes.
        /// </summary>
        [SerializeField, Range(0, 15)] private int voxelLight;

        [Header("Runtime Surface Lab")]
        [SerializeField] private VoxelWorkshopSurfaceTarget surfaceTarget;
        [SerializeField] private Texture2D[] texturePalette;
        /// <summary>
        /// Kept inside the bounds of texturePalette by OnValidate and SetTexturePreset.
        /// </summary>
        [SerializeField] private int texturePaletteIndex;

        [Header("Runtime Undo")]
        [SerializeField, Range(1, 64)] private int undoCapacity = 32;

        [Header("Selection & Capture")]
        [SerializeField] private string exportName = "WorkshopModel";
        [SerializeField] private bool captureTintColors = true;
        /// <summary>
        /// Corner A and corner B flags. HasSelection needs both, and ValidateSelectionSize clears
        /// only the B flag when the box grows too large.
        /// </summary>
        [SerializeField] private bool hasSelectionMin;
        [SerializeField] private bool hasSelectionMax;
        /// <summary>
        /// Despite the names, these hold corner A and corner B as they were clicked, unordered.
        /// CreateInclusiveCellBounds and GetSelectionSize sort or abs the components.
        /// </summary>
        [SerializeField] private Vector3Int selectionMinCell;
        [SerializeField] private Vector3Int selectionMaxCell;

        [Header("Runtime UI")]
        [SerializeField] private bool captureMouseInput = true;
        [SerializeField] private bool showHud = true;
        /// <summary>
        /// When true, the character controller's own attack, build, place, select and rotate
        /// handling is switched off while this component is enabled.
        /// </summary>
        [SerializeField] private bool disableDefaultVoxelActions = true;
        /// <summary>
        /// Maximum ray length used when looking for panel buttons under the crosshair.
        /// </summary>
        [SerializeField, Min(1f)] private float panelInteractionDistance = 7f;

        private int paletteIndex;
        /// <summary>
        /// Last message shown in the HUD. Every action overwrites it through SetStatus.
        /// </summary>
        private string status = "Voxel Workshop ready";
        /// <summary>
        /// Model produced by the last capture. The preview reuses it instead of capturing again.
        /// </summary>
        private ModelDefinition lastCapturedModel;
        private GameObject modelPreview;
        private VoxelWorkshopPanelButton hoveredPanel;
        /// <summary>
        /// Fixed buffer for the non-allocating panel raycast. Hits beyond 16 are dropped.
        /// </summary>
        private readonly RaycastHit[] panelRaycastHits = new RaycastHit[16];
        /// <summary>
        /// Reused list of chunks gathered for one undo snapshot. GetChunks fills it and
        /// AddUndoChunk appends to it without duplicates.
        /// </summary>
        private readonly List<VoxelChunk> undoChunks = new List<VoxelChunk>(8);

        /// <summary>
        /// Original definition and its runtime clone. The clone is the one registered with the
        /// environment and edited; the original is restored into activeVoxel on disable.
        /// </summary>
        private VoxelDefinition sourceVoxel;
        private VoxelDefinition runtimeVoxel;
        /// <summary>
        /// Original world and its runtime clone, swapped into environment.world during play so
        /// day-cycle and other edits do not touch the original asset.
        /// </summary>
        private WorldDefinition sourceWorld;
        private WorldDefinition runtimeWorld;
        /// <summary>
        /// Hidden, inactive copy of a custom voxel's model, with one cloned material per submesh,
        /// so material edits leave the source prefab and its materials untouched.
        /// </summary>
        private GameObject runtimeModel;
        private Renderer runtimeModelRenderer;
        private Material[] runtimeSubmeshMaterials;
        /// <summary>
        /// Handle of the setup coroutine. It is cleared when the coroutine finishes or when
        /// OnDisable stops it.
        /// </summary>
        private Coroutine runtimeSetupRoutine;
        private VoxelWorkshopUndoHistory undoHistory;
        /// <summary>
        /// Undo snapshot taken at the start of a paint stroke. Chunks touched by later dabs are
        /// added to it, and it is committed once on release if anything changed.
        /// </summary>
        private VoxelWorkshopUndoHistory.PendingEntry paintStrokeUndo;
        private bool paintStrokeActive;
        private bool paintStrokeChanged;
        private float nextPaintDabTime;
        /// <summary>
        /// Centre and face normal of the previous dab. Together they let ContinuePaintStroke fill
        /// the gap between dabs on the same face.
        /// </summary>
        private bool hasLastPaintCenter;
        private Vector3d lastPaintCenter;
        private Vector3 lastPaintNormal;
        /// <summary>
        /// Point where the chosen panel was hit. FindPanelUnderCrosshair sets it and it is passed
        /// to the panel's Interact.
        /// </summary>
        private Vector3 hoveredPanelHitPoint;
        /// <summary>
        /// Time of day and day-cycle speed before the workshop first changed them. They are
        /// captured once and written back on disable.
        /// </summary>
        private bool timeStateCaptured;
        private float originalTimeOfDay;
        private float originalDayCycleSpeed;
        /// <summary>
        /// Speed chosen by the user. It is kept while paused so that resuming can reapply it.
        /// </summary>
        private float configuredDayCycleSpeed = 1f;
        private bool dayCyclePaused;
        /// <summary>
        /// True while the controller's original flags are stored and its own actions are disabled.
        /// It guards both capture and restore so each runs once per pair.
        /// </summary>
        private bool controllerStateCaptured;
        private bool previousManageAttack;
        private bool previousManageBuild;
        private bool previousManagePlaceVoxels;
        private bool previousManageSelectVoxel;
        private bool previousManageVoxelRotation;
        private int previousMicroVoxels;
        private VoxelWorkshopSelectionVisualizer selectionVisualizer;

        /// <summary>
        /// Static export hooks. Something outside this class must assign them; while they are null,
        /// the export methods only report that export is unavailable.
        /// </summary>
        public static Func<VoxelWorkshopController, string> OnExportObjRequested;
        public static Func<VoxelWorkshopController, string> OnExportPrefabRequested;

        public VoxelPlayEnvironment Environment => environment;
        public VoxelPlayCharacterControllerBase CharacterController => characterController;
        public VoxelDefinition ActiveVoxel { get => activeVoxel; set => activeVoxel = value; }
        public VoxelWorkshopMode Mode { get => mode; set => SetMode(value); }
        public int BlockBrushSize => blockBrushSize;
        public int MicroBrushSize => microBrushSize;
        public int QuarterTurns => quarterTurns;
        public Color32 PaintColor => paintColor;
        public float PaintBrushHardness => paintBrushHardness;
        public float PaintBrushOpacity => paintBrushOpacity;
        public float PaintBrushFlow => paintBrushFlow;
        public float PaintDabsPerSecond => paintDabsPerSecond;
        /// <summary>
        /// Hue, saturation and brightness are recomputed from paintColor on every read. The HSV
        /// setters therefore round-trip through Color32 and its 8-bit rounding.
        /// </summary>
        public float Hue { get { Color.RGBToHSV(paintColor, out var h, out _, out _); return h; } }
        public float Saturation { get { Color.RGBToHSV(paintColor, out _, out var s, out _); return s; } }
        public float Brightness { get { Color.RGBToHSV(paintColor, out _, out _, out var v); return v; } }
        public float ColorAlpha => paintColor.a / 255f;
        public float MaterialOpacity => materialOpacity;
        /// <summary>
        /// Light level mapped to 0..1, for example 12 → 0.8.
        /// </summary>
        public float VoxelLightNormalized => voxelLight / 15f;
        public int VoxelLight => voxelLight;
        public VoxelWorkshopMaterialPreset MaterialPreset => materialPreset;
        public VoxelWorkshopSurfaceTarget SurfaceTarget => surfaceTarget;
        public int TexturePaletteIndex => texturePaletteIndex;
        /// <summary>
        /// Both undo properties fall back to 0 and "None" while no history exists, before play
        /// setup and after disable.
        /// </summary>
        public int UndoCount => undoHistory == null ? 0 : undoHistory.Count;
        public string LastUndoLabel => undoHistory == null ? "None" : undoHistory.LastLabel;
        public string BlockDimensionsLabel => FormatBrushDimensions(blockBrushSize);
        public string MicroDimensionsLabel => FormatBrushDimensions(microBrushSize);
        public string CurrentSurfaceLabel => GetSurfaceLabel(surfaceTarget);
        public string CurrentTextureName => GetCurrentTextureName();

        /// <summary>
        /// Block voxels show the preset with a global note, because block settings apply to the
        /// whole definition. Custom models show the targeted submesh material name with the preset.
        /// </summary>
        public string CurrentMaterialLabel
        {
            get
            {
                if (runtimeVoxel == null || runtimeVoxel.renderType != RenderType.Custom)
                {
                    return materialPreset + " / GLOBAL BLOCK";
                }

                return GetCurrentSubmeshMaterialName() + " [" + materialPreset + "]";
            }
        }

        public bool DayCyclePaused => dayCyclePaused;
        public float DayCycleSpeed => configuredDayCycleSpeed;

        public float TimeOfDay
        {
            get
            {
                // Reads the live sun-driven time when a sun exists, otherwise the world's stored
                // timeOfDay, and 0 when there is no environment or world.
                if (environment == null || environment.world == null) return 0f;
                return environment.sun != null ? environment.GetTimeOfDay() : environment.world.timeOfDay;
            }
        }

        /// <summary>
        /// Setting the name runs it through SanitizeAssetName, so the stored value is never empty
        /// or whitespace-only and has no invalid file-name characters.
        /// </summary>
        public string ExportName { get => exportName; set => exportName = SanitizeAssetName(value); }
        public bool HasSelection => hasSelectionMin && hasSelectionMax;
        public ModelDefinition LastCapturedModel => lastCapturedModel;

        /// <summary>
        /// Turns on tinting and micro-voxel snapping on the environment. Painting stores colours in
        /// tints and micro cells. When no voxel is assigned, the environment's default voxel is
        /// used.
        /// </summary>
        void Awake()
        {
            ResolveReferences();

            if (environment != null)
            {
                environment.enableTinting = true;
                environment.microVoxelsSnap = true;

                if (activeVoxel == null)
                {
                    activeVoxel = environment.defaultVoxel;
                }
            }
        }

        /// <summary>
        /// Steps in order: find references, take over the controller's actions, set the micro-voxel
        /// size for the current mode, and show the selection gizmos. Cloning runs in a coroutine
        /// and only in play mode, because it must wait for the environment to initialise.
        /// </summary>
        void OnEnable()
        {
            ResolveReferences();
            CaptureAndDisableDefaultActions();
            SyncCharacterControllerMicroVoxels();
            EnsureSelectionVisualizer();
            UpdateSelectionVisualizer();

            if (Application.isPlaying)
            {
                runtimeSetupRoutine = StartCoroutine(PrepareRuntimeWorkshop());
            }
        }

        /// <summary>
        /// Ends any open paint stroke first, so its pending undo is committed before
        /// RestoreRuntimeState clears the history. Stopping the coroutine keeps a half-finished
        /// setup from resuming after the restore.
        /// </summary>
        void OnDisable()
        {
            EndPaintStroke();
            SetHoveredPanel(null);

            if (selectionVisualizer != null)
            {
                selectionVisualizer.HideAll();
            }

            if (runtimeSetupRoutine != null)
            {
                StopCoroutine(runtimeSetupRoutine);
                runtimeSetupRoutine = null;
            }

            RestoreRuntimeState();
            RestoreDefaultActions();
        }

        /// <summary>
        /// Frees objects created at runtime. The captured model is destroyed only outside the
        /// editor. The runtime voxel and world are destroyed here as well, in case OnDisable did
        /// not already clear them.
        /// </summary>
        void OnDestroy()
        {
            if (modelPreview != null) Destroy(modelPreview);
            if (lastCapturedModel != null && !Application.isEditor) Destroy(lastCapturedModel);
            if (runtimeVoxel != null) Destroy(runtimeVoxel);
            if (runtimeWorld != null) Destroy(runtimeWorld);
            DestroyRuntimeModelResources();
        }

        /// <summary>
        /// Keeps inspector edits within the ranges the runtime code expects. For quarterTurns, −1
        /// becomes ((−1 % 4) + 4) % 4 = 3.
        /// </summary>
        void OnValidate()
        {
            blockBrushSize = Mathf.Clamp(blockBrushSize, 1, MaxBlockBrushSize);
            microBrushSize = Mathf.Clamp(microBrushSize, 1, MaxMicroBrushSize);
            quarterTurns = ((quarterTurns % 4) + 4) % 4;
            paintBrushHardness = Mathf.Clamp01(paintBrushHardness);
            paintBrushOpacity = Mathf.Clamp(paintBrushOpacity, 0.01f, 1f);
            paintBrushFlow = Mathf.Clamp(paintBrushFlow, 0.01f, 1f);
            paintDabsPerSecond = Mathf.Clamp(paintDabsPerSecond, 1f, 30f);
            materialOpacity = Mathf.Clamp01(materialOpacity);
            voxelLight = Mathf.Clamp(voxelLight, 0, 15);
            // Undo capacity is clamped to 1..64 through the shared axis constant, which matches
            // its Range attribute.
            undoCapacity = Mathf.Clamp(undoCapacity, 1, MaxSelectionAxis);
            texturePaletteIndex = texturePalette == null || texturePalette.Length == 0 ? 0 : Mathf.Clamp(texturePaletteIndex, 0, texturePalette.Length - 1);
            exportName = SanitizeAssetName(exportName);
        }

        void Update()
        {
            // Keeps looking for the environment and character controller every frame until the
            // controller's flags have been captured, so a controller spawned after enabling is
            // still taken over.
            if (!controllerStateCaptured)
            {
                ResolveReferences();
            }

            // Hotkeys and panel hover update before pointer input, so a mode switch made this
            // frame already applies to this frame's clicks.
            HandleHotkeys();
            UpdatePanelHover();

            var mouse = Mouse.current;
            bool primaryPressed = mouse != null && mouse.leftButton.wasPressedThisFrame;
            bool primaryHeld = mouse != null && mouse.leftButton.isPressed;
            bool primaryReleased = mouse != null && mouse.leftButton.wasReleasedThisFrame;
            bool secondaryPressed = mouse != null && mouse.rightButton.wasPressedThisFrame;
            bool panelInteractPressed = Keyboard.current != null &&
                                        Keyboard.current.eKey.wasPressedThisFrame;

            // Paint mode uses press, hold and release instead of single clicks. A press starts a
            // stroke, holding adds throttled dabs, and release commits it. Press and hold are
            // exclusive within one frame, so the first dab never runs twice.
            if (captureMouseInput && mode == VoxelWorkshopMode.Paint)
            {
                if (primaryPressed)
                {
                    BeginPaintStroke();
                }
                else if (primaryHeld && paintStrokeActive && Time.unscaledTime >= nextPaintDabTime)
                {
                    ContinuePaintStroke();
                }

                if (primaryReleased)
                {
                    EndPaintStroke();
                }
            }
            else if (captureMouseInput && primaryPressed)
            {
                // Other modes act once per press, and panel buttons take precedence inside
                // HandlePointer.
                HandlePointer(VoxelWorkshopPointerButton.Primary);
            }

            // The right button always goes through HandlePointer, so in Paint mode it samples a
            // colour rather than painting.
            if (captureMouseInput && secondaryPressed)
            {
                HandlePointer(VoxelWorkshopPointerButton.Secondary);
            }

            // E acts on a panel even when mouse capture is off.
            if (panelInteractPressed)
            {
                TryInteractWithHoveredPanel();
            }
        }

        /// <summary>
        /// The gizmos refresh after Update, so a corner or mode set this frame is shown at once.
        /// </summary>
        void LateUpdate()
        {
            UpdateSelectionVisualizer();
        }

        /// <summary>
        /// Reuses a visualizer found under this object, including inactive ones. If none exists, it
        /// creates a child object to hold one.
        /// </summary>
        private void EnsureSelectionVisualizer()
        {
            if (selectionVisualizer == null)
            {
                selectionVisualizer = GetComponentInChildren<VoxelWorkshopSelectionVisualizer>(true);
                if (selectionVisualizer == null)
                {
                    var vizObject = new GameObject("SelectionVisualizer");
                    vizObject.transform.SetParent(transform, false);
                    selectionVisualizer = vizObject.AddComponent<VoxelWorkshopSelectionVisualizer>();
                }
            }
        }

        /// <summary>
        /// Returns early while disabled or inactive. The hover cell is computed only in Select
        /// mode, from the voxel under the crosshair floored to a cell.
        /// </summary>
        public void UpdateSelectionVisualizer()
        {
            if (!enabled || !gameObject.activeInHierarchy) return;

            EnsureSelectionVisualizer();
            if (selectionVisualizer == null) return;

            Vector3Int? hoverCell = null;
            if (mode == VoxelWorkshopMode.Select && TryGetHit(out VoxelHitInfo hit))
            {
                hoverCell = WorldCenterToCell(hit.voxelCenter);
            }

            selectionVisualizer.UpdateVisuals(
                hasSelectionMin,
                selectionMinCell,
                hasSelectionMax,
                selectionMaxCell,
                mode == VoxelWorkshopMode.Select,
                hoverCell
            );
        }

        /// <summary>
        /// Looks for the environment, then the environment's controller, then any controller in the
        /// scene. The first time a controller appears, it is captured and given the current
        /// micro-voxel size.
        /// </summary>
        private void ResolveReferences()
        {
            if (environment == null) environment = VoxelPlayEnvironment.instance;
            if (characterController == null && environment != null)
            {
                characterController = environment.characterController as VoxelPlayCharacterControllerBase;
            }
            if (characterController == null) characterController = FindAnyObjectByType<VoxelPlayCharacterControllerBase>();

            if (characterController != null && !controllerStateCaptured)
            {
                CaptureAndDisableDefaultActions();
                SyncCharacterControllerMicroVoxels();
            }
        }

        /// <summary>
        /// Waits each frame until the environment reports it is initialised, and stops if there is
        /// no environment. Afterwards it builds the undo history and swaps in the world clone. It
        /// also clones the active voxel and registers the clone with the environment.
        /// </summary>
        private IEnumerator PrepareRuntimeWorkshop()
        {
            while (environment != null && !environment.initialized)
            {
                yield return null;
            }

            if (environment == null)
            {
                yield break;
            }

            ResolveReferences();
            CaptureAndDisableDefaultActions();
            SyncCharacterControllerMicroVoxels();
            CaptureTimeState();

            undoHistory = new VoxelWorkshopUndoHistory(environment, undoCapacity);

            // The world is cloned only once per enable. environment.world points at the clone
            // until RestoreRuntimeState swaps it back.
            if (environment.world != null && runtimeWorld == null)
            {
                sourceWorld = environment.world;
                runtimeWorld = CloneRuntimeWorld(sourceWorld);
                environment.world = runtimeWorld;
            }

            if (activeVoxel != null && runtimeVoxel == null)
            {
                sourceVoxel = activeVoxel;
                runtimeVoxel = CloneRuntimeVoxel(sourceVoxel);
                // The clone's index is reset to 0 before it is passed to AddVoxelDefinition.
                runtimeVoxel.index = 0;

                // Custom voxels get a private copy of their model and materials, and the clone is
                // pointed at that copy.
                if (runtimeVoxel.renderType == RenderType.Custom && sourceVoxel.model != null)
                {
                    PrepareRuntimeCustomModel(sourceVoxel.model);
                    runtimeVoxel.model = runtimeModel;
                    runtimeVoxel.prefabMaterial = CustomVoxelMaterial.PrefabMaterial;
                }

                // Runtime opacity starts from the source voxel's alpha. Block render types are
                // switched between the opaque and transparent six-texture variants to match, and
                // the light level is copied from the source.
                materialOpacity = Mathf.Clamp01(sourceVoxel.alpha);
                if (IsWorkshopBlockRenderType(runtimeVoxel.renderType))
                {
                    runtimeVoxel.renderType = ResolveBlockRenderType(materialOpacity);
                }
                materialPreset = materialOpacity >= OpaqueThreshold ? VoxelWorkshopMaterialPreset.Opaque : VoxelWorkshopMaterialPreset.Custom;
                voxelLight = sourceVoxel.lightIntensity;
                environment.AddVoxelDefinition(runtimeVoxel);
                // Waits one frame after registering the clone before making it the active voxel
                // and applying material settings.
                yield return null;
                activeVoxel = runtimeVoxel;

                // PrepareRuntimeCustomModel fills the submesh materials, and they are assigned
                // after the wait.
                if (runtimeSubmeshMaterials != null)
                {
                    runtimeVoxel.materials = runtimeSubmeshMaterials;
                }

                ApplyRuntimeMaterialSettings();
            }

            runtimeSetupRoutine = null;
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Clones are hidden and marked not to be saved, so they never appear in the scene or get
        /// written to disk. They must be destroyed explicitly, which RestoreRuntimeState and
        /// OnDestroy do.
        /// </summary>
        private static WorldDefinition CloneRuntimeWorld(WorldDefinition source)
        {
            WorldDefinition clone = Instantiate(source);
            clone.name = source.name + " (Workshop Runtime)";
            clone.hideFlags = HideFlags.HideAndDontSave;
            return clone;
        }

        private static VoxelDefinition CloneRuntimeVoxel(VoxelDefinition source)
        {
            VoxelDefinition clone = Instantiate(source);
            clone.name = source.name + " (Workshop Runtime)";
            clone.hideFlags = HideFlags.HideAndDontSave;
            return clone;
        }

        /// <summary>
        /// Runs once until the next restore. A stored speed of 0 counts as paused, with a resume
        /// speed of 1. A speed of 2.5 is kept as the configured speed, with the cycle running.
        /// </summary>
        private void CaptureTimeState()
        {
            if (timeStateCaptured || environment == null || environment.world == null)
            {
                return;
            }

            originalTimeOfDay = environment.sun != null ? environment.GetTimeOfDay() : environment.world.timeOfDay;
            originalDayCycleSpeed = environment.world.dayCycleSpeed;
            configuredDayCycleSpeed = Mathf.Approximately(originalDayCycleSpeed, 0f) ? 1f : originalDayCycleSpeed;
            dayCyclePaused = Mathf.Approximately(originalDayCycleSpeed, 0f);
            timeStateCaptured = true;
        }

        /// <summary>
        /// Undoes everything that enabling changed. Time is set back only when a sun exists. The
        /// original world replaces the clone only if the clone is still installed. The original
        /// voxel becomes active again only if the clone is still active. Undo history and custom
        /// model copies are discarded.
        /// </summary>
        private void RestoreRuntimeState()
        {
            if (timeStateCaptured && environment != null && environment.world != null)
            {
                environment.world.dayCycleSpeed = originalDayCycleSpeed;
                if (environment.sun != null)
                {
                    environment.SetTimeOfDay(originalTimeOfDay);
                }
            }

            timeStateCaptured = false;

            if (runtimeWorld != null)
            {
                if (environment != null && environment.world == runtimeWorld)
                {
                    environment.world = sourceWorld;
                }
                Destroy(runtimeWorld);
                runtimeWorld = null;
            }
            sourceWorld = null;

            if (runtimeVoxel != null)
            {
                if (activeVoxel == runtimeVoxel)
                {
                    activeVoxel = sourceVoxel;
                }
                Destroy(runtimeVoxel);
                runtimeVoxel = null;
            }
            sourceVoxel = null;

            if (undoHistory != null) undoHistory.Clear();
            undoHistory = null;

            DestroyRuntimeModelResources();
        }

        /// <summary>
        /// Clears any earlier copies first. The model copy stays inactive. Only the first renderer
        /// found, inactive ones included, gets cloned materials; empty material slots stay null in
        /// the array.
        /// </summary>
        private void PrepareRuntimeCustomModel(GameObject sourceModel)
        {
            DestroyRuntimeModelResources();
            runtimeModel = Instantiate(sourceModel);
            runtimeModel.name = sourceModel.name + " (Workshop Runtime)";
            runtimeModel.hideFlags = HideFlags.HideAndDontSave;
            runtimeModel.SetActive(false);

            runtimeModelRenderer = runtimeModel.GetComponentInChildren<Renderer>(true);
            if (runtimeModelRenderer == null) return;

            Material[] sources = runtimeModelRenderer.sharedMaterials;
            runtimeSubmeshMaterials = new Material[sources.Length];
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] == null) continue;
                Material clone = Instantiate(sources[i]);
                clone.name = sources[i].name + " (Workshop SubMesh " + i + ")";
                clone.hideFlags = HideFlags.HideAndDontSave;
                runtimeSubmeshMaterials[i] = clone;
            }
            // The renderer is pointed at the clones, so edits to runtimeSubmeshMaterials show on
            // this copy only.
            runtimeModelRenderer.sharedMaterials = runtimeSubmeshMaterials;
        }

        /// <summary>
        /// Destroys each cloned material and the model copy, then clears the fields so later calls
        /// and property reads see no custom model.
        /// </summary>
        private void DestroyRuntimeModelResources()
        {
            if (runtimeSubmeshMaterials != null)
            {
                for (int i = 0; i < runtimeSubmeshMaterials.Length; i++)
                {
                    if (runtimeSubmeshMaterials[i] != null) Destroy(runtimeSubmeshMaterials[i]);
                }
            }
            runtimeSubmeshMaterials = null;
            runtimeModelRenderer = null;

            if (runtimeModel != null) Destroy(runtimeModel);
            runtimeModel = null;
        }

        /// <summary>
        /// Does nothing when disabling is turned off, when there is no controller, or when the
        /// flags are already stored. microVoxels is saved here but set by
        /// SyncCharacterControllerMicroVoxels.
        /// </summary>
        private void CaptureAndDisableDefaultActions()
        {
            if (!disableDefaultVoxelActions || characterController == null || controllerStateCaptured)
            {
                return;
            }

            previousManageAttack = characterController.manageAttack;
            previousManageBuild = characterController.manageBuild;
            previousManagePlaceVoxels = characterController.managePlaceVoxels;
            previousManageSelectVoxel = characterController.manageSelectVoxel;
            previousManageVoxelRotation = characterController.manageVoxelRotation;
            previousMicroVoxels = characterController.microVoxels;
            controllerStateCaptured = true;

            characterController.manageAttack = false;
            characterController.manageBuild = false;
            characterController.managePlaceVoxels = false;
            characterController.manageSelectVoxel = false;
            characterController.manageVoxelRotation = false;
        }

        /// <summary>
        /// Writes back every stored flag and the micro-voxel size, then clears the captured flag so
        /// a later enable can capture again.
        /// </summary>
        private void RestoreDefaultActions()
        {
            if (!controllerStateCaptured || characterController == null)
            {
                return;
            }

            characterController.manageAttack = previousManageAttack;
            characterController.manageBuild = previousManageBuild;
            characterController.managePlaceVoxels = previousManagePlaceVoxels;
            characterController.manageSelectVoxel = previousManageSelectVoxel;
            characterController.manageVoxelRotation = previousManageVoxelRotation;
            characterController.microVoxels = previousMicroVoxels;
            controllerStateCaptured = false;
        }

        /// <summary>
        /// Ctrl+Z undoes and returns at once, so no other hotkey is handled in that frame. The
        /// other keys are checked independently, and several can fire in one frame.
        /// </summary>
        private void HandleHotkeys()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            bool control = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            if (control && keyboard.zKey.wasPressedThisFrame)
            {
                UndoLastEdit();
                return;
            }

            if (keyboard.digit1Key.wasPressedThisFrame) SetMode(VoxelWorkshopMode.Build);
            if (keyboard.digit2Key.wasPressedThisFrame) SetMode(VoxelWorkshopMode.Sculpt);
            if (keyboard.digit3Key.wasPressedThisFrame) SetMode(VoxelWorkshopMode.Paint);
            if (keyboard.digit4Key.wasPressedThisFrame) SetMode(VoxelWorkshopMode.Rotate);
            if (keyboard.digit5Key.wasPressedThisFrame) SetMode(VoxelWorkshopMode.Select);

            if (keyboard.leftBracketKey.wasPressedThisFrame) AdjustMicroBrush(-1);
            if (keyboard.rightBracketKey.wasPressedThisFrame) AdjustMicroBrush(1);
            if (keyboard.minusKey.wasPressedThisFrame) AdjustBlockBrush(-1);
            if (keyboard.equalsKey.wasPressedThisFrame) AdjustBlockBrush(1);
            if (keyboard.cKey.wasPressedThisFrame) CyclePaintColor();
            if (keyboard.rKey.wasPressedThisFrame) StepPlacementRotation(1);
            if (keyboard.f7Key.wasPressedThisFrame) AutoSelectEditingBounds();
            if (keyboard.f8Key.wasPressedThisFrame) CaptureSelectionToMemory();
            if (keyboard.f9Key.wasPressedThisFrame) CreateOrReplacePreview();
            if (keyboard.f10Key.wasPressedThisFrame) ClearPreview();
            if (keyboard.hKey.wasPressedThisFrame) showHud = !showHud;
        }

        /// <summary>
        /// A panel under the crosshair takes the click. The tool runs only when no panel is hit.
        /// </summary>
        private void HandlePointer(VoxelWorkshopPointerButton button)
        {
            var panel = FindPanelUnderCrosshair();
            if (panel != null)
            {
                SetHoveredPanel(panel);
                panel.Interact(this, hoveredPanelHitPoint);
                return;
            }

            TryApplyTask(button);
        }

        /// <summary>
        /// Clicking a panel in Paint mode interacts with it and does not start a stroke. Otherwise
        /// the undo snapshot is taken before the first dab, so the state before the stroke can be
        /// restored. The dab timer starts one interval after the press.
        /// </summary>
        private void BeginPaintStroke()
        {
            var panel = FindPanelUnderCrosshair();
            if (panel != null)
            {
                SetHoveredPanel(panel);
                panel.Interact(this, hoveredPanelHitPoint);
                return;
            }

            if (!TryGetHit(out VoxelHitInfo hit))
            {
                SetStatus("Aim at a paintable voxel first");
                return;
            }

            paintStrokeUndo = CaptureUndoEntry(hit, VoxelWorkshopPointerButton.Primary);
            paintStrokeActive = true;
            paintStrokeChanged = PaintSurfaceBrush(hit);
            hasLastPaintCenter = true;
            lastPaintCenter = hit.voxelCenter;
            lastPaintNormal = hit.normal;
            nextPaintDabTime = Time.unscaledTime + 1f / paintDabsPerSecond;
            // The stroke stays active even when the first dab changed nothing, so dragging onto a
            // paintable surface can still paint.
            SetStatus(paintStrokeChanged ? "Paint stroke" : "Surface cannot be painted");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// The next dab time advances even when the crosshair hits nothing, so a missed frame waits
        /// a full interval before retrying.
        /// </summary>
        private void ContinuePaintStroke()
        {
            nextPaintDabTime = Time.unscaledTime + 1f / paintDabsPerSecond;
            if (!TryGetHit(out VoxelHitInfo hit))
            {
                return;
            }

            paintStrokeChanged |= PaintInterpolatedSurfaceBrush(hit);
            hasLastPaintCenter = true;
            lastPaintCenter = hit.voxelCenter;
            lastPaintNormal = hit.normal;
        }

        /// <summary>
        /// Commits the snapshot only if some dab changed a colour. The snapshot is then dropped,
        /// and the last centre is cleared so the next stroke does not interpolate from this one.
        /// </summary>
        private void EndPaintStroke()
        {
            if (!paintStrokeActive)
            {
                return;
            }

            if (paintStrokeChanged && paintStrokeUndo != null && undoHistory != null)
            {
                undoHistory.Commit(paintStrokeUndo);
            }

            paintStrokeUndo = null;
            paintStrokeActive = false;
            paintStrokeChanged = false;
            hasLastPaintCenter = false;
            RefreshPanelVisuals();
        }

        private void UpdatePanelHover()
        {
            SetHoveredPanel(FindPanelUnderCrosshair());
        }

        /// <summary>
        /// Looks up the panel again instead of using hoveredPanel, so the hit point passed to
        /// Interact is current.
        /// </summary>
        private bool TryInteractWithHoveredPanel()
        {
            VoxelWorkshopPanelButton panel = FindPanelUnderCrosshair();
            SetHoveredPanel(panel);
            return panel != null && panel.Interact(this, hoveredPanelHitPoint);
        }

        /// <summary>
        /// Casts a ray from the viewport centre of the environment camera, or of Camera.main.
        /// Trigger colliders are included. Among the hits it keeps the closest one whose parent has
        /// an interactable panel. A solid voxel in front of that panel cancels it, and the hit
        /// point is stored either way.
        /// </summary>
        private VoxelWorkshopPanelButton FindPanelUnderCrosshair()
        {
            Camera camera = null;
            if (environment != null)
            {
                camera = environment.cameraMain;
            }
            if (camera == null)
            {
                camera = Camera.main;
            }
            if (camera == null)
            {
                return null;
            }

            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            int hits = Physics.RaycastNonAlloc(ray, panelRaycastHits, panelInteractionDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            float closest = float.PositiveInfinity;
            VoxelWorkshopPanelButton panel = null;
            Vector3 panelPoint = default;

            // RaycastNonAlloc does not sort its hits, so the loop compares distances to find the
            // nearest usable panel.
            for (int i = 0; i < hits; i++)
            {
                Collider collider = panelRaycastHits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                VoxelWorkshopPanelButton candidate = collider.GetComponentInParent<VoxelWorkshopPanelButton>();
                if (candidate == null || !candidate.CanInteract || panelRaycastHits[i].distance >= closest)
                {
                    continue;
                }

                panel = candidate;
                closest = panelRaycastHits[i].distance;
                panelPoint = panelRaycastHits[i].point;
            }

            if (panel != null && IsPanelOccludedByVoxel(ray, closest))
            {
                hoveredPanelHitPoint = default;
                return null;
            }

            hoveredPanelHitPoint = panelPoint;
            return panel;
        }

        /// <summary>
        /// Casts against voxel colliders only, up to the panel's distance, and lets
        /// ShouldBlockPanelInteraction decide.
        /// </summary>
        private bool IsPanelOccludedByVoxel(Ray ray, float panelDistance)
        {
            ResolveReferences();
            if (environment == null || panelDistance <= 0f)
            {
                return false;
            }

            bool voxelWasHit = environment.RayCast(
                ray.origin,
                ray.direction,
                out VoxelHitInfo voxelHit,
                panelDistance,
                0,
                ColliderTypes.VoxelCollider);
            return ShouldBlockPanelInteraction(voxelWasHit, voxelHit.distance, panelDistance);
        }

        /// <summary>
        /// Blocks only when a voxel was hit clearly in front of the panel. With a voxel at 3.00 and
        /// a panel at 3.02, 3.025 is not less than 3.02, so nothing blocks. With a panel at 3.10
        /// the panel is blocked.
        /// </summary>
        public static bool ShouldBlockPanelInteraction(bool voxelWasHit, float voxelDistance, float panelDistance)
        {
            const float tolerance = 0.025f;
            return voxelWasHit && voxelDistance >= 0f && panelDistance > 0f && voxelDistance + tolerance < panelDistance;
        }

        /// <summary>
        /// Switches the highlight only when the panel changes: it clears the old panel and lights
        /// the new one.
        /// </summary>
        private void SetHoveredPanel(VoxelWorkshopPanelButton next)
        {
            if (hoveredPanel == next)
            {
                return;
            }

            if (hoveredPanel != null)
            {
                hoveredPanel.SetHovered(false);
            }

            hoveredPanel = next;
            if (hoveredPanel != null)
            {
                hoveredPanel.SetHovered(true);
            }
        }

        /// <summary>
        /// Searches child panels, inactive ones included, on every call, and lets each redraw from
        /// this controller's state.
        /// </summary>
        private void RefreshPanelVisuals()
        {
            var panels = GetComponentsInChildren<VoxelWorkshopPanelButton>(true);
            foreach (VoxelWorkshopPanelButton panel in panels)
            {
                panel.RefreshVisual(this);
            }
        }

        /// <summary>
        /// Leaving Paint ends the stroke so its undo is committed. The micro-voxel size is then
        /// re-synced, because only Sculpt and Paint use micro-voxels.
        /// </summary>
        public void SetMode(VoxelWorkshopMode nextMode)
        {
            if (mode == VoxelWorkshopMode.Paint && nextMode != VoxelWorkshopMode.Paint)
            {
                EndPaintStroke();
            }

            mode = nextMode;
            SyncCharacterControllerMicroVoxels();
            GetPointerActionLabels(mode, out string primaryAction, out string secondaryAction);
            SetStatus($"{mode}: LMB {primaryAction} | RMB {secondaryAction}");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Clamps both sizes into 1..16 and sets no status message.
        /// </summary>
        public void SetBrushSizes(int blockSize, int microSize)
        {
            blockBrushSize = Mathf.Clamp(blockSize, 1, MaxBlockBrushSize);
            microBrushSize = Mathf.Clamp(microSize, 1, MaxMicroBrushSize);
            SyncCharacterControllerMicroVoxels();
            RefreshPanelVisuals();
        }

        public void AdjustBlockBrush(int delta)
        {
            blockBrushSize = Mathf.Clamp(blockBrushSize + delta, 1, MaxBlockBrushSize);
            SetStatus("Block brush: " + blockBrushSize);
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Changing the micro size re-syncs the controller at once, because it uses that size in
        /// Sculpt and Paint.
        /// </summary>
        public void AdjustMicroBrush(int delta)
        {
            microBrushSize = Mathf.Clamp(microBrushSize + delta, 1, MaxMicroBrushSize);
            SyncCharacterControllerMicroVoxels();
            SetStatus("Micro brush: " + microBrushSize + "/" + MaxMicroBrushSize);
            RefreshPanelVisuals();
        }

        /// <summary>
        /// The controller gets the micro brush size in Sculpt and Paint and 0 in every other mode.
        /// </summary>
        public void SyncCharacterControllerMicroVoxels()
        {
            if (characterController != null)
            {
                characterController.microVoxels = mode == VoxelWorkshopMode.Sculpt || mode == VoxelWorkshopMode.Paint
                    ? microBrushSize
                    : 0;
            }
        }

        /// <summary>
        /// Wraps in both directions: 3 + 1 gives 0, and 0 − 1 gives ((−1 % 4) + 4) % 4 = 3.
        /// </summary>
        public void StepPlacementRotation(int delta)
        {
            quarterTurns = (((quarterTurns + delta) % 4) + 4) % 4;
            SetStatus("Placement rotation: " + (quarterTurns * 90) + " degrees");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Custom models take their submesh base and emission colours from paintColor, so their
        /// materials are refreshed here. Block voxels receive the colour only when something is
        /// placed or painted.
        /// </summary>
        public void SetPaintColor(Color32 color)
        {
            paintColor = color;
            if (runtimeVoxel != null && runtimeVoxel.renderType == RenderType.Custom)
            {
                ApplyRuntimeMaterialSettings();
            }
            SetStatus($"Paint: #{color.r:X2}{color.g:X2}{color.b:X2}{color.a:X2}");
            RefreshPanelVisuals();
        }

        public void SetPaintBrush(float hardness, float opacity, float flow, float dabsPerSecond)
        {
            paintBrushHardness = Mathf.Clamp01(hardness);
            paintBrushOpacity = Mathf.Clamp(opacity, 0.01f, 1f);
            paintBrushFlow = Mathf.Clamp(flow, 0.01f, 1f);
            paintDabsPerSecond = Mathf.Clamp(dabsPerSecond, 1f, 30f);
            SetStatus($"Paint brush: H {paintBrushHardness:P0} • O {paintBrushOpacity:P0} • F {paintBrushFlow:P0}");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Each setter reads the other three HSV components from the current colour. Hue wraps with
        /// Repeat (1.2 becomes 0.2), and the others are clamped to 0..1.
        /// </summary>
        public void SetHue(float value) { SetPaintColorFromHsv(Mathf.Repeat(value, 1f), Saturation, Brightness, ColorAlpha); }
        public void SetSaturation(float value) { SetPaintColorFromHsv(Hue, Mathf.Clamp01(value), Brightness, ColorAlpha); }
        public void SetBrightness(float value) { SetPaintColorFromHsv(Hue, Saturation, Mathf.Clamp01(value), ColorAlpha); }
        public void SetColorAlpha(float value) { SetPaintColorFromHsv(Hue, Saturation, Brightness, Mathf.Clamp01(value)); }

        /// <summary>
        /// The highest allowed enum value is 6, or the submesh count when it is smaller. With 3
        /// submeshes the value is clamped to 0..3, which reaches submesh indices 0..2.
        /// </summary>
        public void SetSurfaceTarget(int value)
        {
            int maximumIndex = runtimeSubmeshMaterials != null && runtimeSubmeshMaterials.Length > 0 ? Mathf.Min(6, runtimeSubmeshMaterials.Length) : 6;
            surfaceTarget = (VoxelWorkshopSurfaceTarget)Mathf.Clamp(value, 0, maximumIndex);
            SetStatus("Surface target: " + CurrentSurfaceLabel);
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Clamps the index into the palette. An empty slot or no runtime clone only updates the
        /// status. Custom models get the texture on the targeted submeshes; block voxels get it on
        /// the targeted faces, and the environment is asked to rebuild their textures.
        /// </summary>
        public void SetTexturePreset(int index)
        {
            if (texturePalette == null || texturePalette.Length == 0)
            {
                SetStatus("Texture palette is empty");
                return;
            }

            texturePaletteIndex = Mathf.Clamp(index, 0, texturePalette.Length - 1);
            Texture2D texture = texturePalette[texturePaletteIndex];
            if (texture == null || runtimeVoxel == null)
            {
                SetStatus("Texture slot is not configured");
                RefreshPanelVisuals();
                return;
            }

            if (runtimeVoxel.renderType == RenderType.Custom)
            {
                ForEachTargetSubmesh(material => ApplyTextureToMaterial(material, texture));
            }
            else
            {
                ApplyTextureToBlockSurface(runtimeVoxel, surfaceTarget, texture);
                if (Application.isPlaying && environment != null)
                {
                    environment.UpdateVoxelDefinitionTextures(runtimeVoxel);
                }
            }

            SetStatus("Texture: " + texture.name + " → " + CurrentSurfaceLabel);
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Sets the texture under both common property names, when present, and through
        /// mainTexture.
        /// </summary>
        private static void ApplyTextureToMaterial(Material material, Texture2D texture)
        {
            if (material == null || texture == null) return;
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            material.mainTexture = texture;
        }

        /// <summary>
        /// All assigns every face. A single slot assigns one face. The icon and sample texture
        /// always follow the top face, even when another face changed.
        /// </summary>
        private static void ApplyTextureToBlockSurface(VoxelDefinition definition, VoxelWorkshopSurfaceTarget target, Texture2D texture)
        {
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot0) definition.textureTop = texture;
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot1) definition.textureBottom = texture;
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot2) definition.textureSide = texture;
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot3) definition.textureRight = texture;
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot4) definition.textureForward = texture;
            if (target == VoxelWorkshopSurfaceTarget.All || target == VoxelWorkshopSurfaceTarget.Slot5) definition.textureLeft = texture;
            definition.icon = definition.textureTop;
            definition.textureSample = definition.textureTop;
        }

        /// <summary>
        /// Custom models report the first targeted submesh's texture. Block voxels report the
        /// selected face's texture, or the current palette entry when All is targeted, and "Mixed
        /// faces" when that entry is missing.
        /// </summary>
        private string GetCurrentTextureName()
        {
            if (runtimeVoxel != null && runtimeVoxel.renderType == RenderType.Custom)
            {
                Material material = GetFirstTargetSubmeshMaterial();
                Texture texture = material != null ? material.mainTexture : null;
                return texture != null ? texture.name : "None";
            }

            VoxelDefinition source = runtimeVoxel != null ? runtimeVoxel : activeVoxel;
            if (source == null)
            {
                return "None";
            }

            Texture2D sample;
            switch (surfaceTarget)
            {
                case VoxelWorkshopSurfaceTarget.Slot0: sample = source.textureTop; break;
                case VoxelWorkshopSurfaceTarget.Slot1: sample = source.textureBottom; break;
                case VoxelWorkshopSurfaceTarget.Slot2: sample = source.textureSide; break;
                case VoxelWorkshopSurfaceTarget.Slot3: sample = source.textureRight; break;
                case VoxelWorkshopSurfaceTarget.Slot4: sample = source.textureForward; break;
                case VoxelWorkshopSurfaceTarget.Slot5: sample = source.textureLeft; break;
                default:
                    return texturePalette != null && texturePalette.Length > 0 && texturePaletteIndex >= 0 && texturePaletteIndex < texturePalette.Length && texturePalette[texturePaletteIndex] != null
                        ? texturePalette[texturePaletteIndex].name
                        : "Mixed faces";
            }
            return sample != null ? sample.name : "None";
        }

        /// <summary>
        /// All gives "ALL". Otherwise the enum value minus one gives the submesh number for custom
        /// models or a face name for blocks. Indices past the six names also give "ALL".
        /// </summary>
        private string GetSurfaceLabel(VoxelWorkshopSurfaceTarget target)
        {
            if (target == VoxelWorkshopSurfaceTarget.All) return "ALL";
            int index = (int)target - 1;
            if (runtimeVoxel != null && runtimeVoxel.renderType == RenderType.Custom) return "SUBMESH " + index;
            string[] surfaceNames = { "TOP", "BOTTOM", "BACK/SIDE", "RIGHT", "FORWARD", "LEFT" };
            return index >= 0 && index < surfaceNames.Length ? surfaceNames[index] : "ALL";
        }

        /// <summary>
        /// Uses submesh (enum value − 1). For All, or an index past the array, it returns submesh
        /// 0, so labels always show some material.
        /// </summary>
        private Material GetFirstTargetSubmeshMaterial()
        {
            if (runtimeSubmeshMaterials == null || runtimeSubmeshMaterials.Length == 0)
            {
                return null;
            }

            int index = (int)surfaceTarget - 1;
            return index >= 0 && index < runtimeSubmeshMaterials.Length ? runtimeSubmeshMaterials[index] : runtimeSubmeshMaterials[0];
        }

        /// <summary>
        /// Removes the " (Workshop SubMesh n)" suffix added when the material was cloned, so the
        /// label shows the source material's name.
        /// </summary>
        private string GetCurrentSubmeshMaterialName()
        {
            Material material = GetFirstTargetSubmeshMaterial();
            if (material == null)
            {
                return "None";
            }

            int markerIndex = material.name.IndexOf(" (Workshop SubMesh", StringComparison.Ordinal);
            return markerIndex >= 0 ? material.name.Substring(0, markerIndex) : material.name;
        }

        /// <summary>
        /// Builds an RGB colour from HSV, sets alpha separately, then goes through SetPaintColor,
        /// which converts to Color32 and refreshes custom materials.
        /// </summary>
        private void SetPaintColorFromHsv(float hue, float saturation, float brightness, float alpha)
        {
            Color color = Color.HSVToRGB(hue, saturation, brightness);
            color.a = alpha;
            SetPaintColor(color);
        }

        /// <summary>
        /// Any manual opacity marks the preset Custom, then pushes the new values to the runtime
        /// voxel.
        /// </summary>
        public void SetMaterialOpacity(float value)
        {
            materialOpacity = Mathf.Clamp01(value);
            materialPreset = VoxelWorkshopMaterialPreset.Custom;
            ApplyRuntimeMaterialSettings();
            SetStatus($"Material opacity: {materialOpacity:P0}");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// The 0..1 slider maps to light 0..15 with rounding. 0.5 × 15 = 7.5 rounds to 8.
        /// </summary>
        public void SetVoxelLightNormalized(float value)
        {
            voxelLight = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(value) * 15f), 0, 15);
            materialPreset = VoxelWorkshopMaterialPreset.Custom;
            ApplyRuntimeMaterialSettings();
            SetStatus("Voxel light: " + voxelLight + "/15");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Opaque, Glass and Glow set fixed opacity and light pairs. Any other preset keeps the
        /// current values and only re-applies them.
        /// </summary>
        public void ApplyMaterialPreset(VoxelWorkshopMaterialPreset preset)
        {
            materialPreset = preset;
            switch (preset)
            {
                case VoxelWorkshopMaterialPreset.Opaque:
                    materialOpacity = 1f;
                    voxelLight = 0;
                    break;

                case VoxelWorkshopMaterialPreset.Glass:
                    materialOpacity = 0.35f;
                    voxelLight = 0;
                    break;

                case VoxelWorkshopMaterialPreset.Glow:
                    materialOpacity = 1f;
                    voxelLight = 12;
                    break;
            }

            ApplyRuntimeMaterialSettings();
            SetStatus("Material preset: " + preset);
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Pushes opacity and light into the runtime clone. Block types may swap between opaque and
        /// transparent variants. All six faces get opacity strength 1 and the same emission.
        /// Occlusion is on only at the opaque threshold. Custom models also update their submesh
        /// materials.
        /// </summary>
        private void ApplyRuntimeMaterialSettings()
        {
            if (runtimeVoxel == null)
            {
                return;
            }

            bool customModel = runtimeVoxel.renderType == RenderType.Custom;
            bool blockVariantChanged = false;
            if (!customModel && IsWorkshopBlockRenderType(runtimeVoxel.renderType))
            {
                RenderType resolvedRenderType = ResolveBlockRenderType(materialOpacity);
                blockVariantChanged = runtimeVoxel.renderType != resolvedRenderType;
                runtimeVoxel.renderType = resolvedRenderType;
            }
            runtimeVoxel.alpha = materialOpacity;
            runtimeVoxel.lightIntensity = (byte)voxelLight;
            // Opacity maps onto a 0..15 scale: 0.35 gives 5.25, which rounds to 5, and 1.0 gives
            // 15.
            runtimeVoxel.opaque = (byte)Mathf.Clamp(Mathf.RoundToInt(materialOpacity * 15f), 0, 15);
            runtimeVoxel.opacityStrengthTop = 1f;
            runtimeVoxel.opacityStrengthSide = 1f;
            runtimeVoxel.opacityStrengthRight = 1f;
            runtimeVoxel.opacityStrengthForward = 1f;
            runtimeVoxel.opacityStrengthLeft = 1f;
            runtimeVoxel.opacityStrengthBottom = 1f;

            // Emission runs linearly from 1 at light 0 to 4 at light 15; light 12 gives 1 + 3 ×
            // 0.8 = 3.4.
            float emission = Mathf.Lerp(1f, 4f, voxelLight / 15f);
            runtimeVoxel.emissionStrengthTop = emission;
            runtimeVoxel.emissionStrengthSide = emission;
            runtimeVoxel.emissionStrengthRight = emission;
            runtimeVoxel.emissionStrengthForward = emission;
            runtimeVoxel.emissionStrengthLeft = emission;
            runtimeVoxel.emissionStrengthBottom = emission;

            bool opaque = materialOpacity >= OpaqueThreshold;
            runtimeVoxel.occludesTop = opaque;
            runtimeVoxel.occludesBottom = opaque;
            runtimeVoxel.occludesLeft = opaque;
            runtimeVoxel.occludesRight = opaque;
            runtimeVoxel.occludesForward = opaque;
            runtimeVoxel.occludesBack = opaque;

            if (customModel)
            {
                ForEachTargetSubmesh(ApplyCustomSubmeshMaterialSettings);
                runtimeVoxel.materials = runtimeSubmeshMaterials;
                return;
            }

            // The environment rebuilds the definition's textures only when the block render type
            // switched. Property-only changes skip that call.
            if (blockVariantChanged && Application.isPlaying && environment != null)
            {
                environment.UpdateVoxelDefinitionTextures(runtimeVoxel);
            }
        }

        /// <summary>
        /// Only these three block render types may be switched between opaque and transparent. All
        /// others, custom included, keep their render type.
        /// </summary>
        private static bool IsWorkshopBlockRenderType(RenderType renderType)
        {
            return renderType == RenderType.Opaque ||
                   renderType == RenderType.Opaque6tex ||
                   renderType == RenderType.Transparent6tex;
        }

        /// <summary>
        /// Example: 0.995 or 1.0 gives Opaque6tex, and 0.99 gives Transparent6tex. Input is clamped
        /// first, so values above 1 count as opaque.
        /// </summary>
        public static RenderType ResolveBlockRenderType(float opacity)
        {
            return Mathf.Clamp01(opacity) >= OpaqueThreshold
                ? RenderType.Opaque6tex
                : RenderType.Transparent6tex;
        }

        /// <summary>
        /// Runs the action on every non-null submesh for All, or on the single targeted submesh
        /// when it exists. The material array is then reassigned to the renderer so the changes
        /// show.
        /// </summary>
        private void ForEachTargetSubmesh(Action<Material> action)
        {
            if (action == null || runtimeSubmeshMaterials == null)
            {
                return;
            }

            int selected = (int)surfaceTarget - 1;
            if (surfaceTarget == VoxelWorkshopSurfaceTarget.All)
            {
                for (int i = 0; i < runtimeSubmeshMaterials.Length; i++)
                {
                    if (runtimeSubmeshMaterials[i] != null) action(runtimeSubmeshMaterials[i]);
                }
            }
            else if (selected >= 0 && selected < runtimeSubmeshMaterials.Length && runtimeSubmeshMaterials[selected] != null)
            {
                action(runtimeSubmeshMaterials[selected]);
            }

            if (runtimeModelRenderer != null)
            {
                runtimeModelRenderer.sharedMaterials = runtimeSubmeshMaterials;
            }
        }

        /// <summary>
        /// Base colour is paintColor with alpha set to the material opacity. The Glass preset
        /// forces transparent blending even at full opacity. Transparent materials get alpha
        /// blending, no depth writes and the transparent queue. Opaque materials use one/zero
        /// blending, write depth and reset the queue to the shader's default.
        /// </summary>
        private void ApplyCustomSubmeshMaterialSettings(Material material)
        {
            if (material == null)
            {
                return;
            }

            Color color = paintColor;
            color.a = materialOpacity;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);

            bool transparent = materialOpacity < OpaqueThreshold || materialPreset == VoxelWorkshopMaterialPreset.Glass;
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", transparent ? 1f : 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", transparent ? (float)UnityEngine.Rendering.BlendMode.SrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", transparent ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.Zero);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", transparent ? 0f : 1f);

            if (transparent)
            {
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            else
            {
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.renderQueue = -1;
            }

            // Emission is paint colour × 0.6 at light 1, rising to × 3 at light 15, and black at
            // light 0, with the emission keyword toggled to match.
            Color emission = voxelLight > 0 ? (Color)paintColor * Mathf.Lerp(0.6f, 3f, voxelLight / 15f) : Color.black;
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", emission);
                if (voxelLight > 0) material.EnableKeyword("_EMISSION");
                else material.DisableKeyword("_EMISSION");
            }
        }

        /// <summary>
        /// Only in play mode and with a world. Input 0..1 maps to hours 0..24, and 1.0 wraps to 0.
        /// The sun's time changes only when a sun exists, but the status still reports the
        /// requested time.
        /// </summary>
        public void SetTimeOfDayNormalized(float value)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveReferences();
            if (environment == null || environment.world == null)
            {
                return;
            }

            CaptureTimeState();
            float hours = Mathf.Repeat(Mathf.Clamp01(value) * 24f, 24f);
            if (environment.sun != null)
            {
                environment.SetTimeOfDay(hours);
            }
            SetStatus("Time: " + FormatTime(hours));
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Wraps the hour first, so 26 becomes 2 and is passed on as 2 / 24.
        /// </summary>
        public void SetTimePreset(float hours)
        {
            SetTimeOfDayNormalized(Mathf.Repeat(hours, 24f) / 24f);
        }

        /// <summary>
        /// Maps 0..1 to speeds 0..10. While paused, the new speed is only stored and takes effect
        /// on resume.
        /// </summary>
        public void SetDayCycleSpeedNormalized(float value)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveReferences();
            if (environment == null || environment.world == null)
            {
                return;
            }

            CaptureTimeState();
            configuredDayCycleSpeed = Mathf.Clamp01(value) * 10f;
            if (!dayCyclePaused)
            {
                environment.world.dayCycleSpeed = configuredDayCycleSpeed;
            }
            SetStatus($"Day cycle speed: {configuredDayCycleSpeed:0.0}x");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Sets the world speed to 0 but keeps configuredDayCycleSpeed, so resume can return to the
        /// earlier rate.
        /// </summary>
        public void PauseDayCycle()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveReferences();
            if (environment == null || environment.world == null)
            {
                return;
            }

            CaptureTimeState();
            dayCyclePaused = true;
            environment.world.dayCycleSpeed = 0f;
            SetStatus("Day cycle paused for testing");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// A stored speed of 0 or less becomes 1, so resuming always leaves the cycle moving.
        /// </summary>
        public void ResumeDayCycle()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveReferences();
            if (environment == null || environment.world == null)
            {
                return;
            }

            CaptureTimeState();
            dayCyclePaused = false;
            if (configuredDayCycleSpeed <= 0f)
            {
                configuredDayCycleSpeed = 1f;
            }
            environment.world.dayCycleSpeed = configuredDayCycleSpeed;
            SetStatus($"Day cycle running at {configuredDayCycleSpeed:0.0}x");
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Converts hours to whole minutes within one day. 13.5 gives 810, shown as "13:30". 23.999
        /// rounds to 1440, which % 1440 turns into "00:00".
        /// </summary>
        public static string FormatTime(float hours)
        {
            int minutes = Mathf.RoundToInt(Mathf.Repeat(hours, 24f) * 60f) % 1440;
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        /// <summary>
        /// Sets both corners at once. The size check may still drop corner B if the box is larger
        /// than 64 cells on any axis.
        /// </summary>
        public void SetSelectionCells(Vector3Int first, Vector3Int second)
        {
            selectionMinCell = first;
            selectionMaxCell = second;
            hasSelectionMin = true;
            hasSelectionMax = true;
            ValidateSelectionSize();
            UpdateSelectionVisualizer();
            RefreshPanelVisuals();
        }

        /// <summary>
        /// Clears only the flags; the corner cells keep their values until corners are set again.
        /// </summary>
        public void ClearSelection()
        {
            hasSelectionMin = false;
            hasSelectionMax = false;

            if (selectionVisualizer != null)
            {
                selectionVisualizer.HideAll();
            }

            SetStatus("Selection cleared");
            RefreshPanelVisuals();
        }

        public bool TryApplyCurrentTool()
        {
            return TryApplyTask(VoxelWorkshopPointerButton.Primary);
        }

        /// <summary>
        /// Finds the voxel under the crosshair. Build and Sculpt need an active definition for the
        /// primary button. An undo snapshot is taken before the edit in every mode except Select.
        /// The mode's action runs, and the snapshot is committed only when that action reports a
        /// change.
        /// </summary>
        public bool TryApplyTask(VoxelWorkshopPointerButton button)
        {
            if (!TryGetHit(out VoxelHitInfo hit))
            {
                SetStatus("Aim at a voxel first");
                return false;
            }

            bool requiresVoxelDefinition = button == VoxelWorkshopPointerButton.Primary &&
                                           (mode == VoxelWorkshopMode.Build || mode == VoxelWorkshopMode.Sculpt);
            if (activeVoxel == null && requiresVoxelDefinition)
            {
                SetStatus("No VoxelDefinition selected");
                return false;
            }

            VoxelWorkshopUndoHistory.PendingEntry pendingUndo = mode == VoxelWorkshopMode.Select
                ? null
                : CaptureUndoEntry(hit, button);
            bool changed;
            switch (mode)
            {
                case VoxelWorkshopMode.Build:
                    changed = button == VoxelWorkshopPointerButton.Primary ? PlaceBlocks(hit) : RemoveBlocks(hit);
                    break;

                case VoxelWorkshopMode.Sculpt:
                    changed = button == VoxelWorkshopPointerButton.Primary ? SculptAdd(hit) : SculptRemove(hit);
                    break;

                case VoxelWorkshopMode.Paint:
                    changed = button == VoxelWorkshopPointerButton.Primary
                        ? PaintSurfaceBrush(hit)
                        : SampleSurfaceColor(hit);
                    break;

                case VoxelWorkshopMode.Rotate:
                    changed = Rotate(hit, button == VoxelWorkshopPointerButton.Primary ? 1 : -1);
                    break;

                case VoxelWorkshopMode.Select:
                    changed = TrySetSelectionCorner(button == VoxelWorkshopPointerButton.Secondary);
                    break;

                default:
                    changed = false;
                    break;
            }

            GetPointerActionLabels(mode, out string primaryAction, out string secondaryAction);
            string action = button == VoxelWorkshopPointerButton.Primary ? primaryAction : secondaryAction;
            if (changed && pendingUndo != null && undoHistory != null)
            {
                undoHistory.Commit(pendingUndo);
            }

            SetStatus(changed ? action + " applied" : action + " made no change");
            RefreshPanelVisuals();
            return changed;
        }

        /// <summary>
        /// Collects chunks inside a box around the hit. The box is brush size + 4 for Build, 4 for
        /// Sculpt and 3 otherwise, and is centred on the neighbouring cell when placing. The hit's
        /// own chunk is added, and for Build so is the chunk of every brush cell. Returns null
        /// until the history exists.
        /// </summary>
        private VoxelWorkshopUndoHistory.PendingEntry CaptureUndoEntry(VoxelHitInfo hit, VoxelWorkshopPointerButton button)
        {
            if (undoHistory == null || environment == null) return null;
            float brushPadding = mode == VoxelWorkshopMode.Build ? blockBrushSize + 4f : mode == VoxelWorkshopMode.Sculpt ? 4f : 3f;
            Vector3d center = hit.voxelCenter;
            if (mode == VoxelWorkshopMode.Build && button == VoxelWorkshopPointerButton.Primary) center += (Vector3d)hit.normal;
            environment.GetChunks(new Boundsd(center, Vector3.one * brushPadding), undoChunks, ChunkModifiedFilter.Anyone);
            AddUndoChunk(hit.chunk);
            if (mode == VoxelWorkshopMode.Build)
            {
                List<Vector3d> positions = BuildBlockBrush(
                    button == VoxelWorkshopPointerButton.Primary ? environment.GetVoxelPosition(hit.voxelCenter + (Vector3d)hit.normal) : hit.voxelCenter,
                    blockBrushSize);
                for (int i = 0; i < positions.Count; i++)
                {
                    // For placement, GetChunk is called with true, so brush cells that fall past
                    // the loaded chunks still get a chunk recorded.
                    if (environment.GetChunk(positions[i], out VoxelChunk chunk, button == VoxelWorkshopPointerButton.Primary)) AddUndoChunk(chunk);
                }
            }
            GetPointerActionLabels(mode, out string primary, out string secondary);
            string action = button == VoxelWorkshopPointerButton.Primary ? primary : secondary;
            return undoHistory.Capture(undoChunks, mode + " • " + action);
        }

        /// <summary>
        /// Skips null and already-listed chunks, so a chunk is snapshotted only once.
        /// </summary>
        private void AddUndoChunk(VoxelChunk chunk)
        {
            if (chunk != null && !undoChunks.Contains(chunk)) undoChunks.Add(chunk);
        }

        /// <summary>
        /// Reports an empty history both before play setup and when nothing is left to undo.
        /// </summary>
        public bool UndoLastEdit()
        {
            if (undoHistory == null || !undoHistory.Undo(out string label))
            {
                SetStatus("Undo history is empty");
                RefreshPanelVisuals();
                return false;
            }

            SetStatus("Undo: " + label);
            RefreshPanelVisuals();
            return true;
        }

        /// <summary>
        /// The brush is centred on the cell next to the hit face. All cells are placed in one call
        /// with the paint colour as tint, and each is rotated when the definition allows it. The
        /// result reports a change whenever the list is non-empty.
        /// </summary>
        private bool PlaceBlocks(VoxelHitInfo hit)
        {
            List<Vector3d> targets = BuildBlockBrush(environment.GetVoxelPosition(hit.voxelCenter + (Vector3d)hit.normal), blockBrushSize);
            environment.VoxelPlace(targets, activeVoxel, paintColor);

            if (activeVoxel.allowsTextureRotation && quarterTurns != 0)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    environment.VoxelSetTexturesRotation(targets[i], quarterTurns);
                }
            }

            return targets.Count > 0;
        }

        /// <summary>
        /// Destroys the brush cube centred on the hit voxel itself. The result is true if at least
        /// one cell was destroyed.
        /// </summary>
        private bool RemoveBlocks(VoxelHitInfo hit)
        {
            List<Vector3d> targets = BuildBlockBrush(hit.voxelCenter, blockBrushSize);
            bool changed = false;
            for (int i = 0; i < targets.Count; i++)
            {
                changed |= environment.VoxelDestroy(targets[i]);
            }
            return changed;
        }

        /// <summary>
        /// Needs a definition that supports micro-voxels. It then adds a micro-voxel brush of the
        /// current size with the paint colour and rotation, working on a copy of the hit passed by
        /// reference.
        /// </summary>
        private bool SculptAdd(VoxelHitInfo hit)
        {
            if (activeVoxel == null)
            {
                SetStatus("No VoxelDefinition selected");
                return false;
            }

            if (!activeVoxel.supportsMicroVoxels)
            {
                SetStatus("Sculpting requires an opaque block definition (transparent/custom models not supported)");
                return false;
            }

            VoxelHitInfo sculptHit = hit;
            return environment.MicroVoxelPlace(
                ref sculptHit,
                microBrushSize,
                activeVoxel,
                1f,
                paintColor,
                quarterTurns);
        }

        /// <summary>
        /// Refuses only when the target voxel has a type without micro-voxel support. A voxel with
        /// no type is passed on.
        /// </summary>
        private bool SculptRemove(VoxelHitInfo hit)
        {
            Voxel voxel = hit.GetVoxelNow();
            if (voxel.type != null && !voxel.type.supportsMicroVoxels)
            {
                SetStatus("Target voxel does not support micro-sculpting");
                return false;
            }

            VoxelHitInfo sculptHit = hit;
            return environment.MicroVoxelDestroy(ref sculptHit, microBrushSize);
        }

        private bool PaintSurfaceBrush(VoxelHitInfo hit)
        {
            if (!IsPaintableSurface(hit))
            {
                return false;
            }

            return PaintSurfaceBrushAt(hit.voxelCenter, hit.normal);
        }

        /// <summary>
        /// On the same face (normal dot product at least 0.99), dabs fill the gap at one step per
        /// 1/16 unit. A gap of 0.5 gives 8 dabs, and the count is clamped to 1..64. A new face or a
        /// first dab paints only at the hit.
        /// </summary>
        private bool PaintInterpolatedSurfaceBrush(VoxelHitInfo hit)
        {
            if (!IsPaintableSurface(hit))
            {
                return false;
            }

            if (!hasLastPaintCenter || Vector3.Dot(lastPaintNormal, hit.normal) < 0.99f)
            {
                return PaintSurfaceBrushAt(hit.voxelCenter, hit.normal);
            }

            double dx = hit.voxelCenter.x - lastPaintCenter.x;
            double dy = hit.voxelCenter.y - lastPaintCenter.y;
            double dz = hit.voxelCenter.z - lastPaintCenter.z;
            int steps = Mathf.Clamp(Mathf.CeilToInt((float)(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 0.0625)), 1, MaxSelectionAxis);
            bool changed = false;
            for (int i = 1; i <= steps; i++)
            {
                double ratio = i / (double)steps;
                Vector3d center = new Vector3d(
                    lastPaintCenter.x + dx * ratio,
                    lastPaintCenter.y + dy * ratio,
                    lastPaintCenter.z + dz * ratio);
                changed |= PaintSurfaceBrushAt(center, hit.normal);
            }
            return changed;
        }

        /// <summary>
        /// Also sets the status when it fails, so the HUD explains why a stroke painted nothing.
        /// </summary>
        private bool IsPaintableSurface(VoxelHitInfo hit)
        {
            Voxel voxel = hit.GetVoxelNow();
            if (voxel.type == null || !voxel.type.supportsMicroVoxels)
            {
                SetStatus("Detail paint requires a block definition that supports micro-voxels");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lays a square grid of micro-cell offsets (1/16 unit) across the hit face and weights
        /// each by falloff from the centre. Size 2 gives radius 1.5 and a 5 × 5 grid, of which the
        /// 9 cells closer than 1.5 are painted.
        /// </summary>
        private bool PaintSurfaceBrushAt(Vector3d center, Vector3 normal)
        {
            GetPaintPlaneAxes(normal, out Vector3 u, out Vector3 v);
            float radius = Mathf.Max(1f, (microBrushSize + 1) * 0.5f);
            int extent = Mathf.CeilToInt(radius);
            bool changed = false;
            for (int row = -extent; row <= extent; row++)
            {
                for (int column = -extent; column <= extent; column++)
                {
                    float distance = Mathf.Sqrt((float)(column * column + row * row));
                    float local = CalculateBrushFalloff(distance, radius, paintBrushHardness);
                    if (local <= 0f) continue;

                    Vector3 microOffset = (u * column + v * row) * 0.0625f;
                    Vector3d position = center + (Vector3d)microOffset;
                    float strength = local * paintBrushOpacity * paintBrushFlow;
                    changed |= PaintMicroCell(position, strength);
                }
            }
            return changed;
        }

        /// <summary>
        /// Paints one micro cell. It skips empty voxels and types without micro support, adds the
        /// chunk to the stroke's undo, makes sure the voxel has its own micro data, blends the
        /// occupied cell toward the paint colour by strength, and writes it back.
        /// </summary>
        private bool PaintMicroCell(Vector3d position, float strength)
        {
            if (!environment.GetVoxelIndex(position, out VoxelChunk chunk, out int voxelIndex, false)) return false;
            if (chunk == null || voxelIndex < 0 || chunk.voxels[voxelIndex].isEmpty) return false;
            VoxelDefinition definition = chunk.voxels[voxelIndex].type;
            if (definition == null || !definition.supportsMicroVoxels) return false;

            if (paintStrokeUndo != null && undoHistory != null) undoHistory.CaptureAdditional(paintStrokeUndo, chunk);
            Color32 blockColor = chunk.voxels[voxelIndex].color;
            MicroVoxels micro = environment.GetMicroVoxels(chunk, voxelIndex);
            // A voxel without micro data, or with shared data, is given its own data by setting
            // its colour at this position to the current block tint.
            if (micro == null || micro.isShared)
            {
                environment.MicroVoxelSetColor(position, blockColor);
                micro = environment.GetMicroVoxels(chunk, voxelIndex);
            }
            if (micro == null) return false;

            // A non-white block tint is copied into every occupied cell of the 16³ grid, then the
            // block tint is reset to white with its alpha kept. After this the cell colours alone
            // set the voxel's colour.
            if (!IsWhite(blockColor))
            {
                for (int cell = 0; cell < 4096; cell++) if (micro.IsOccupied(cell)) micro.SetCellColor(cell, blockColor);
                micro.needsMeshDataUpdate = true;
                environment.VoxelSetColor(chunk, voxelIndex, new Color32(255,255,255, blockColor.a));
            }

            // The cell index allows for the voxel's texture rotation, so painting lands on the
            // cell that is actually shown.
            int rotation = chunk.voxels[voxelIndex].GetTextureRotation();
            int index = WorldPositionToMicroIndex(position, rotation);
            if (!micro.IsOccupied(index)) return false;
            Color32 existing = micro.GetCellColor(index, new Color32(255,255,255,255));
            Color32 painted = BlendBrushColor(existing, paintColor, strength);
            return environment.MicroVoxelSetColor(position, painted);
        }

        /// <summary>
        /// Reads the micro cell at the hit's voxel centre, or the block tint when the voxel has no
        /// micro data, and makes it the paint colour. Returns true whenever a solid voxel was
        /// found.
        /// </summary>
        private bool SampleSurfaceColor(VoxelHitInfo hit)
        {
            Vector3d p = hit.voxelCenter;
            if (!environment.GetVoxelIndex(p, out VoxelChunk chunk, out int i, false)) return false;
            if (chunk == null || i < 0 || chunk.voxels[i].isEmpty) return false;
            Color32 blockColor = chunk.voxels[i].color;
            MicroVoxels micro = environment.GetMicroVoxels(chunk, i);
            Color32 sampled = blockColor;
            if (micro != null)
            {
                int rotation = chunk.voxels[i].GetTextureRotation();
                int index = WorldPositionToMicroIndex(p, rotation);
                sampled = micro.GetCellColor(index, blockColor);
            }
            SetPaintColor(sampled);
            SetStatus($"Sampled #{sampled.r:X2}{sampled.g:X2}{sampled.b:X2}");
            return true;
        }

        /// <summary>
        /// Custom and dynamic voxels are turned 90° about Y per step and always report a change.
        /// Other blocks rotate their textures, if their definition allows it.
        /// </summary>
        private bool Rotate(VoxelHitInfo hit, int direction)
        {
            VoxelDefinition definition = hit.GetVoxelNow().type;
            if (definition == null) return false;

            if (definition.renderType == RenderType.Custom || definition.isDynamic)
            {
                environment.VoxelRotate(hit.chunk, hit.voxelIndex, 0f, 90f * direction, 0f);
                return true;
            }

            if (!definition.allowsTextureRotation)
            {
                SetStatus("Voxel definition does not allow texture rotation");
                return false;
            }

            return environment.VoxelRotateTextures(hit.voxelCenter, direction);
        }

        /// <summary>
        /// Sculpt and Paint first cast their own ray against micro-voxel colliders, up to the
        /// controller's crosshair distance or 30. Otherwise, or when that ray misses, the
        /// controller's crosshair hit is used. Either way the hit must carry a chunk and a valid
        /// index.
        /// </summary>
        private bool TryGetHit(out VoxelHitInfo hit)
        {
            ResolveReferences();
            if (environment == null)
            {
                hit = default;
                return false;
            }

            if (mode == VoxelWorkshopMode.Sculpt || mode == VoxelWorkshopMode.Paint)
            {
                Camera camera = environment.cameraMain != null ? environment.cameraMain : Camera.main;
                if (camera != null)
                {
                    Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                    float maximumDistance = characterController != null ? characterController.crosshairMaxDistance : 30f;
                    if (environment.RayCast(ray.origin, ray.direction, out hit, maximumDistance, 0, ColliderTypes.MicroVoxelCollider))
                    {
                        return hit.chunk != null && hit.voxelIndex >= 0;
                    }
                }
            }

            if (characterController == null || !characterController.crosshairOnBlock)
            {
                hit = default;
                return false;
            }

            hit = characterController.crosshairHitInfo;
            return hit.chunk != null && hit.voxelIndex >= 0;
        }

        /// <summary>
        /// Sets corner A for the primary button or B for the secondary one, at the cell under the
        /// crosshair. The result is that corner's flag, so a B corner dropped by the size check
        /// reports failure.
        /// </summary>
        private bool TrySetSelectionCorner(bool second)
        {
            if (!TryGetHit(out VoxelHitInfo hit))
            {
                SetStatus("Aim at a voxel to set a selection corner");
                return false;
            }

            Vector3Int cell = WorldCenterToCell(hit.voxelCenter);
            if (second)
            {
                selectionMaxCell = cell;
                hasSelectionMax = true;
                SetStatus("Selection corner B: " + cell);
            }
            else
            {
                selectionMinCell = cell;
                hasSelectionMin = true;
                SetStatus("Selection corner A: " + cell);
            }

            if (HasSelection) ValidateSelectionSize();
            UpdateSelectionVisualizer();
            RefreshPanelVisuals();
            return second ? hasSelectionMax : hasSelectionMin;
        }

        /// <summary>
        /// Sizes are inclusive: corners at x = 0 and x = 64 give 65 cells, which is over the limit,
        /// so corner B is cleared and HasSelection becomes false.
        /// </summary>
        private void ValidateSelectionSize()
        {
            Vector3Int size = GetSelectionSize(selectionMinCell, selectionMaxCell);
            if (size.x > MaxSelectionAxis || size.y > MaxSelectionAxis || size.z > MaxSelectionAxis)
            {
                hasSelectionMax = false;
                SetStatus($"Selection exceeds the {MaxSelectionAxis}-cell axis limit: {size}");
            }
        }

        public Bounds GetSelectionBounds()
        {
            if (!HasSelection)
            {
                throw new InvalidOperationException("Both selection corners are required.");
            }

            return CreateInclusiveCellBounds(selectionMinCell, selectionMaxCell);
        }

        /// <summary>
        /// Scans a 33-cell cube centred on this object's position, starting no lower than y = 0,
        /// and fits the selection around every cell with content. That is up to 35,937 lookups per
        /// call. An edge of 33 always passes the 64-cell check.
        /// </summary>
        public bool AutoSelectEditingBounds()
        {
            ResolveReferences();
            if (environment == null)
            {
                SetStatus("Environment not available for auto-selection");
                return false;
            }

            Vector3 center = transform.position;
            int checkRadius = 16;

            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            bool found = false;

            int startX = Mathf.FloorToInt(center.x) - checkRadius;
            int endX = Mathf.FloorToInt(center.x) + checkRadius;
            int startY = Mathf.Max(0, Mathf.FloorToInt(center.y) - checkRadius);
            int endY = Mathf.FloorToInt(center.y) + checkRadius;
            int startZ = Mathf.FloorToInt(center.z) - checkRadius;
            int endZ = Mathf.FloorToInt(center.z) + checkRadius;

            for (int y = startY; y <= endY; y++)
            {
                for (int z = startZ; z <= endZ; z++)
                {
                    for (int x = startX; x <= endX; x++)
                    {
                        Vector3d pos = new Vector3d(x + 0.5, y + 0.5, z + 0.5);
                        if (environment.GetVoxelIndex(pos, out VoxelChunk chunk, out int index, false))
                        {
                            if (chunk != null && index >= 0 && chunk.voxels[index].hasContent)
                            {
                                found = true;
                                if (x < minX) minX = x;
                                if (x > maxX) maxX = x;
                                if (y < minY) minY = y;
                                if (y > maxY) maxY = y;
                                if (z < minZ) minZ = z;
                                if (z > maxZ) maxZ = z;
                            }
                        }
                    }
                }
            }

            if (!found)
            {
                SetStatus("No voxels found in workspace to auto-select");
                return false;
            }

            selectionMinCell = new Vector3Int(minX, minY, minZ);
            selectionMaxCell = new Vector3Int(maxX, maxY, maxZ);
            hasSelectionMin = true;
            hasSelectionMax = true;

            ValidateSelectionSize();
            UpdateSelectionVisualizer();

            Vector3Int size = GetSelectionSize(selectionMinCell, selectionMaxCell);
            SetStatus($"Auto-selected {size.x}x{size.y}x{size.z} bounds: {selectionMinCell} to {selectionMaxCell}");
            RefreshPanelVisuals();
            return true;
        }

        /// <summary>
        /// Falls back to auto-selection when no box is set. It captures the world inside the
        /// inclusive bounds, optionally with tint colours, and fails when the result has no bits.
        /// On success it names the model and keeps it for the preview.
        /// </summary>
        public ModelDefinition CaptureSelectionToMemory()
        {
            if (environment == null)
            {
                SetStatus("Environment not ready");
                return null;
            }

            if (!HasSelection && !AutoSelectEditingBounds())
            {
                SetStatus("Use Select task: LMB corner A, RMB corner B before capture");
                return null;
            }

            ModelDefinition model = environment.ModelWorldCapture(GetSelectionBounds(), captureTintColors);
            if (model == null || model.bits == null || model.bits.Length == 0)
            {
                SetStatus("Selection contains no voxels");
                return null;
            }

            model.name = SanitizeAssetName(exportName);
            lastCapturedModel = model;
            SetStatus($"Captured {model.bits.Length} model bit(s) as {model.name}");
            return model;
        }

        /// <summary>
        /// Reuses the last capture or makes a new one, and replaces any existing preview. The
        /// preview is placed 2.5 units past the selection's +X side, or beside this object when
        /// there is no selection. The status reports its vertex and triangle counts and its size.
        /// </summary>
        public GameObject CreateOrReplacePreview()
        {
            ModelDefinition model = lastCapturedModel != null ? lastCapturedModel : CaptureSelectionToMemory();
            if (model == null || environment == null)
            {
                return null;
            }

            if (modelPreview != null) Destroy(modelPreview);
            modelPreview = environment.VoxelCreateGameObject(model, true);
            if (modelPreview == null)
            {
                SetStatus("Failed to generate preview mesh from model");
                return null;
            }

            modelPreview.name = model.name + " Preview";
            
            Bounds bounds = HasSelection ? GetSelectionBounds() : new Bounds(transform.position, Vector3.one);
            Vector3 previewPosition = bounds.center + new Vector3(bounds.extents.x + 2.5f, 0f, 0f);
            modelPreview.transform.position = previewPosition;

            MeshFilter meshFilter = modelPreview.GetComponentInChildren<MeshFilter>();
            int vertexCount = meshFilter != null && meshFilter.sharedMesh != null ? meshFilter.sharedMesh.vertexCount : 0;
            // Reading triangles copies the mesh's index array, and its length divided by 3 gives
            // the triangle count.
            int triangleCount = meshFilter != null && meshFilter.sharedMesh != null ? meshFilter.sharedMesh.triangles.Length / 3 : 0;
            
            SetStatus($"Preview generated: {vertexCount} verts, {triangleCount} tris | {model.sizeX}x{model.sizeY}x{model.sizeZ}");
            return modelPreview;
        }

        public void ClearPreview()
        {
            if (modelPreview != null)
            {
                Destroy(modelPreview);
                modelPreview = null;
                SetStatus("Preview mesh cleared");
            }
            else
            {
                SetStatus("No active preview mesh to clear");
            }
        }

        /// <summary>
        /// Auto-selects only when there is neither a selection nor a captured model, then hands off
        /// to the export hook. Any exception is turned into a status message and a warning, and
        /// null is returned.
        /// </summary>
        public string ExportCurrentSelectionObj()
        {
            try
            {
                if (!HasSelection && lastCapturedModel == null)
                {
                    AutoSelectEditingBounds();
                }

                if (OnExportObjRequested != null)
                {
                    string path = OnExportObjRequested(this);
                    SetStatus("Exported OBJ: " + Path.GetFileName(path));
                    return path;
                }

                SetStatus("Export OBJ is available in Unity Editor");
                return null;
            }
            catch (Exception exception)
            {
                SetStatus("Export OBJ failed: " + exception.Message);
                Debug.LogWarning("Export OBJ error: " + exception);
                return null;
            }
        }

        /// <summary>
        /// Same flow as the OBJ export, using the prefab hook and its own messages.
        /// </summary>
        public string ExportCurrentSelectionPrefab()
        {
            try
            {
                if (!HasSelection && lastCapturedModel == null)
                {
                    AutoSelectEditingBounds();
                }

                if (OnExportPrefabRequested != null)
                {
                    string path = OnExportPrefabRequested(this);
                    SetStatus("Saved Prefab: " + Path.GetFileName(path));
                    return path;
                }

                SetStatus("Save Prefab is available in Unity Editor");
                return null;
            }
            catch (Exception exception)
            {
                SetStatus("Save Prefab failed: " + exception.Message);
                Debug.LogWarning("Save Prefab error: " + exception);
                return null;
            }
        }

        /// <summary>
        /// Does nothing with an empty palette. Otherwise it steps forward and wraps, so 6 entries
        /// cycle through indices 1, 2, 3, 4, 5, 0.
        /// </summary>
        private void CyclePaintColor()
        {
            if (palette == null || palette.Length == 0)
            {
                return;
            }

            paletteIndex = (paletteIndex + 1) % palette.Length;
            SetPaintColor(palette[paletteIndex]);
        }

        /// <summary>
        /// Only stores the text. OnGUI shows it on the next repaint.
        /// </summary>
        public void SetStatus(string value)
        {
            status = value;
        }

        /// <summary>
        /// Shared with panels and the HUD, so button labels and status messages use the same words
        /// for each mode.
        /// </summary>
        public static void GetPointerActionLabels(VoxelWorkshopMode workshopMode, out string primary, out string secondary)
        {
            switch (workshopMode)
            {
                case VoxelWorkshopMode.Build:
                    primary = "Place";
                    secondary = "Remove";
                    break;

                case VoxelWorkshopMode.Sculpt:
                    primary = "Add micro";
                    secondary = "Carve micro";
                    break;

                case VoxelWorkshopMode.Paint:
                    primary = "Paint stroke";
                    secondary = "Sample color";
                    break;

                case VoxelWorkshopMode.Rotate:
                    primary = "Rotate +90";
                    secondary = "Rotate -90";
                    break;

                case VoxelWorkshopMode.Select:
                    primary = "Corner A";
                    secondary = "Corner B";
                    break;

                default:
                    primary = "Apply";
                    secondary = "Alternate";
                    break;
            }
        }

        /// <summary>
        /// Draws the HUD box in the bottom-left corner, at most 580 px wide. It grows from 96 to
        /// 114 px to fit a selection line. A small swatch shows the paint colour, and a centred
        /// prompt appears while a panel is hovered.
        /// </summary>
        void OnGUI()
        {
            if (!showHud)
            {
                return;
            }

            GetPointerActionLabels(mode, out string primaryAction, out string secondaryAction);
            float width = Mathf.Min(580f, Screen.width - 24f);
            float height = HasSelection ? 114f : 96f;
            Rect panel = new Rect(12f, Screen.height - height - 12f, width, height);
            GUI.Box(panel, string.Empty);

            GUI.Label(new Rect(panel.x + 12f, panel.y + 8f, panel.width - 24f, 22f),
                $"VOXEL WORKSHOP  |  {mode}  |  LMB {primaryAction}  |  RMB {secondaryAction}");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 31f, panel.width - 70f, 20f),
                $"Block {BlockDimensionsLabel}  |  Micro {MicroDimensionsLabel}  |  Rot {quarterTurns * 90}°  |  {status}");

            Color previousColor = GUI.color;
            // GUI.color tints the white texture to the paint colour and is restored afterwards, so
            // later widgets are unaffected.
            GUI.color = paintColor;
            GUI.DrawTexture(new Rect(panel.xMax - 48f, panel.y + 30f, 28f, 20f), Texture2D.whiteTexture);
            GUI.color = previousColor;

            GUI.Label(new Rect(panel.x + 12f, panel.y + 52f, panel.width - 24f, 20f),
                "Walk to a floating board, aim at a button, then click or press E.  1-5 tasks | H HUD");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 72f, panel.width - 24f, 20f),
                $"Surface {CurrentSurfaceLabel}  |  Brush H {paintBrushHardness:P0} O {paintBrushOpacity:P0} F {paintBrushFlow:P0}  |  Undo {UndoCount}  |  Time {FormatTime(TimeOfDay)} {(dayCyclePaused ? "PAUSED" : configuredDayCycleSpeed.ToString("0.0") + "x")}");
            if (HasSelection)
            {
                Vector3Int size = GetSelectionSize(selectionMinCell, selectionMaxCell);
                GUI.Label(new Rect(panel.x + 12f, panel.y + 92f, panel.width - 24f, 20f),
                    $"Selection: {selectionMinCell} -> {selectionMaxCell} | {size.x} x {size.y} x {size.z}");
            }

            if (hoveredPanel != null)
            {
                float width2 = Mathf.Min(420f, Screen.width - 24f);
                GUI.Box(new Rect((Screen.width - width2) * 0.5f, Screen.height * 0.68f, width2, 34f),
                    "E / CLICK  •  " + hoveredPanel.InteractionLabel);
            }
        }

        /// <summary>
        /// Builds a size³ list of cell centres around the centre. Odd sizes are symmetric: 3 gives
        /// offsets −1..1. Even sizes lean toward positive: 4 gives −1..2 on each axis.
        /// </summary>
        private static List<Vector3d> BuildBlockBrush(Vector3d center, int size)
        {
            int startOffset = -((size - 1) / 2);
            int endOffset = size / 2;
            var positions = new List<Vector3d>(size * size * size);
            for (int dy = startOffset; dy <= endOffset; dy++)
            {
                for (int dz = startOffset; dz <= endOffset; dz++)
                {
                    for (int dx = startOffset; dx <= endOffset; dx++)
                    {
                        positions.Add(center + new Vector3d(dx, dy, dz));
                    }
                }
            }
            return positions;
        }

        /// <summary>
        /// Picks the two world axes across the face's dominant normal axis; ties go to x, then y.
        /// An x-facing normal paints in the up/forward plane.
        /// </summary>
        private static void GetPaintPlaneAxes(Vector3 normal, out Vector3 axisU, out Vector3 axisV)
        {
            Vector3 absolute = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
            if (absolute.x >= absolute.y && absolute.x >= absolute.z)
            {
                axisU = Vector3.up;
                axisV = Vector3.forward;
                return;
            }

            if (absolute.y >= absolute.z)
            {
                axisU = Vector3.right;
                axisV = Vector3.forward;
                return;
            }

            axisU = Vector3.right;
            axisV = Vector3.up;
        }

        /// <summary>
        /// Full strength inside radius × hardness, then a smoothstep fade to 0 at the radius. With
        /// radius 1.5 and hardness 0.65, the core ends at 0.975. Distance 1 gives ratio 0.952 and a
        /// weight of about 0.99, while distance 1.414 gives ratio 0.164 and a weight of about 0.07.
        /// </summary>
        public static float CalculateBrushFalloff(float distance, float radius, float hardness)
        {
            radius = Mathf.Max(0.0001f, radius);
            distance = Mathf.Max(0f, distance);
            if (distance >= radius) return 0f;
            float denseRadius = radius * Mathf.Clamp01(hardness);
            if (distance <= denseRadius || denseRadius >= radius - 0.0001f) return 1f;

            float ratio = 1f - (distance - denseRadius) / (radius - denseRadius);
            return ratio * ratio * (3f - 2f * ratio);
        }

        /// <summary>
        /// Moves each channel, alpha included, toward the target by the clamped strength and
        /// rounds. A channel at 200 with target 0 and strength 0.5 becomes 100.
        /// </summary>
        public static Color32 BlendBrushColor(Color32 current, Color32 target, float strength)
        {
            float amount = Mathf.Clamp01(strength);
            return new Color32(
                (byte)Mathf.RoundToInt(Mathf.Lerp(current.r, target.r, amount)),
                (byte)Mathf.RoundToInt(Mathf.Lerp(current.g, target.g, amount)),
                (byte)Mathf.RoundToInt(Mathf.Lerp(current.b, target.b, amount)),
                (byte)Mathf.RoundToInt(Mathf.Lerp(current.a, target.a, amount)));
        }

        /// <summary>
        /// Splits the position's fraction within its voxel into 16 steps per axis and turns the
        /// texture rotation back into cell coordinates. The index is x + 16z + 256y. For (3.53,
        /// 7.1, −0.2), rotation 0 gives cell (8, 1, 12), so index 456; rotation 1 gives x = 3, z =
        /// 8, so index 387.
        /// </summary>
        public static int WorldPositionToMicroIndex(Vector3d position, int rotation)
        {
            double baseX = Math.Floor(position.x);
            double baseY = Math.Floor(position.y);
            double baseZ = Math.Floor(position.z);
            int x = Mathf.Clamp((int)((position.x - baseX) * 16d), 0, 15);
            int y = Mathf.Clamp((int)((position.y - baseY) * 16d), 0, 15);
            int z = Mathf.Clamp((int)((position.z - baseZ) * 16d), 0, 15);

            switch (((rotation % 4) + 4) % 4)
            {
                case 1:
                    (x, z) = (15 - z, x);
                    break;
                case 2:
                    x = 15 - x;
                    z = 15 - z;
                    break;
                case 3:
                    (x, z) = (z, 15 - x);
                    break;
            }

            return x + z * 16 + y * 256;
        }

        private static bool IsWhite(Color32 color) => color.r == 255 && color.g == 255 && color.b == 255;

        /// <summary>
        /// Floors each component after converting to float, so a centre of (2.5, 0.5, −0.5) gives
        /// cell (2, 0, −1).
        /// </summary>
        public static Vector3Int WorldCenterToCell(Vector3d center)
        {
            return new Vector3Int(
                Mathf.FloorToInt((float)center.x),
                Mathf.FloorToInt((float)center.y),
                Mathf.FloorToInt((float)center.z));
        }

        /// <summary>
        /// Inclusive size per axis: corners (0,0,0) and (3,−1,2) give 4 × 2 × 3.
        /// </summary>
        public static Vector3Int GetSelectionSize(Vector3Int first, Vector3Int second)
        {
            return new Vector3Int(
                Mathf.Abs(second.x - first.x) + 1,
                Mathf.Abs(second.y - first.y) + 1,
                Mathf.Abs(second.z - first.z) + 1);
        }

        /// <summary>
        /// Sorts the corners and builds bounds that cover whole cells. Corners (2,0,5) and (0,3,5)
        /// give minimum (0,0,5), size (3,4,1) and centre (1.5,2,5.5).
        /// </summary>
        public static Bounds CreateInclusiveCellBounds(Vector3Int first, Vector3Int second)
        {
            Vector3Int min = Vector3Int.Min(first, second);
            Vector3Int size = Vector3Int.Max(first, second) - min + Vector3Int.one;
            return new Bounds((Vector3)min + (Vector3)size * 0.5f, size);
        }

        /// <summary>
        /// Empty or whitespace-only names become "WorkshopModel". Otherwise the name is trimmed and
        /// each invalid file-name character becomes '_'.
        /// </summary>
        public static string SanitizeAssetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "WorkshopModel";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            string cleaned = value.Trim();
            for (int i = 0; i < invalid.Length; i++)
            {
                cleaned = cleaned.Replace(invalid[i], '_');
            }
            return string.IsNullOrWhiteSpace(cleaned) ? "WorkshopModel" : cleaned;
        }

        /// <summary>
        /// Sizes below 1 are shown as 1, so size 3 reads "3×3×3 (27)".
        /// </summary>
        public static string FormatBrushDimensions(int size)
        {
            int safeSize = Mathf.Max(1, size);
            return $"{safeSize}×{safeSize}×{safeSize} ({safeSize * safeSize * safeSize})";
        }
    }
}
