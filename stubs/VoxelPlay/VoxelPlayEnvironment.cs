// Stand-in for Voxel Play's VoxelPlayEnvironment: the voxel world. It keeps chunks of 16x16x16
// voxels in memory, makes them around the player (and wherever asked) with the world definition's
// terrain and detail generators, gets, places and destroys voxels, casts rays over them and raises
// the chunk events. It draws nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment : MonoBehaviour {

        public const int CHUNK_SIZE = 16;
        public const int CHUNK_HALF_SIZE = 8;

        static VoxelPlayEnvironment _instance;

        /// <summary>The environment of the scene.</summary>
        public static VoxelPlayEnvironment instance {
            get {
                if (_instance == null) {
                    _instance = FindAnyObjectByType<VoxelPlayEnvironment>();
                }
                return _instance;
            }
        }

        [Header("World")]
        public WorldDefinition world;
        [Tooltip("Voxel used where a biome names none")]
        public VoxelDefinition defaultVoxel;
        [Tooltip("Visible distance in chunks; detail generators explore this far and beyond")]
        public int visibleChunksDistance = 10;
        public bool enableDetailGenerators = true;
        [Tooltip("Time given to making chunks and to detail generators each frame, in milliseconds")]
        public int maxCPUTimePerFrame = 10;
        [Tooltip("Init waits for an explicit call when set")]
        public bool delayedInitialization;

        [Header("Player")]
        public Camera cameraMain;
        public Transform distanceAnchor;
        public VoxelPlayCharacterControllerBase characterController;
        public VoxelPlayInputController input;
        public GameObject inputControllerPCPrefab;
        public GameObject inputControllerMobilePrefab;
        public Transform worldRoot;

        /// <summary>True once Init has run.</summary>
        [NonSerialized]
        public bool initialized;

        /// <summary>Height of the water surface of the world.</summary>
        [NonSerialized]
        public int waterLevel;

        /// <summary>Clock for frame time budgets (detail generators' endTime).</summary>
        public readonly Stopwatch stopWatch = new Stopwatch();

        public event VoxelPlayEvent OnInitialized;
        public event VoxelChunkBeforeCreationEvent OnChunkBeforeCreate;
        public event VoxelChunkBeforeDetailGenerationEvent OnChunkBeforeDetailGeneration;
        public event VoxelChunkEvent OnChunkAfterCreate;
        public event VoxelChunkEvent OnChunkChanged;
        public event VoxelChunkEvent OnChunkRender;
        public event VoxelChunkUnloadEvent OnChunkReuse;
        public event VoxelClickEvent OnVoxelClick;

        void Awake() {
            _instance = this;
        }

        void Start() {
            if (!delayedInitialization && !initialized) {
                Init();
            }
        }

        void OnDestroy() {
            if (_instance == this) {
                _instance = null;
            }
        }

        void Update() {
            if (!initialized) return;
            long endTime = stopWatch.ElapsedMilliseconds + maxCPUTimePerFrame;
            // The detail generators' work comes first: after the streaming of every chunk in view
            // it would get no time for half a minute, and a landmark would be built that late.
            UpdateDetailGenerators(endTime);
            UpdateChunkStreaming(endTime);
            CreateDeferredWriteChunks(endTime);
            RefreshDeferredWriteChunks();
        }

        /// <summary>
        /// Starts the world: seeds the random tables, registers the world's voxel definitions,
        /// initializes the terrain and detail generators and raises OnInitialized.
        /// </summary>
        public void Init(Action callback = null) {
            _instance = this;
            initialized = false;
            DisposeChunks();
            heightMapCache.Clear();
            stopWatch.Restart();
            int seed = world != null ? world.seed : 0;
            WorldRand.Randomize(seed);
            NoiseTools.SetSeed(seed);
            InitVoxelDefinitions();
            if (cameraMain == null) cameraMain = Camera.main;
            chunksRoot = worldRoot != null ? worldRoot : transform;
            InitInput();
            VoxelPlayTerrainGenerator tg = world != null ? world.terrainGenerator : null;
            if (tg != null) {
                tg.Initialize();
                waterLevel = tg.waterLevel + tg.groundOffset.y;
                hasWater = tg.addWater && tg.waterVoxel != null;
            }
            InitDetailGenerators();
            mainThread = System.Threading.Thread.CurrentThread;
            initialized = true;
            if (callback != null) callback();
            if (OnInitialized != null) OnInitialized();
        }

        void InitInput() {
            if (input != null) return;
            GameObject prefab = inputControllerPCPrefab != null ? inputControllerPCPrefab : inputControllerMobilePrefab;
            if (prefab != null) {
                GameObject go = Instantiate(prefab);
                input = go.GetComponent<VoxelPlayInputController>();
            }
            if (input == null) {
                input = gameObject.AddComponent<VoxelPlayInputController>();
            }
        }

        /// <summary>Raises OnVoxelClick for a voxel the player clicked.</summary>
        public void TriggerVoxelClickEvent(VoxelChunk chunk, int voxelIndex, int buttonIndex) {
            if (OnVoxelClick != null) OnVoxelClick(chunk, voxelIndex, buttonIndex);
        }

        /// <summary>Plays a sound where a voxel broke. The stand-in has no audio, so nothing is heard.</summary>
        public void PlayDestructionSound(AudioClip clip, Vector3 position) { }

        /// <summary>Emits a burst of particles. The stand-in draws nothing.</summary>
        public void ParticleBurst(Vector3 position, ParticleBurstStyle style, int count, float power, Material material = null, Gradient gradient = null) { }
    }
}
