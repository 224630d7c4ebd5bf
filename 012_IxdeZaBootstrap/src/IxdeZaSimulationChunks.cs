using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Tiers every loaded chunk around the main camera and decides, per frame,
    /// whether a chunk's work is due at its tier's cadence (`TierIntervals`).
    /// Classifications are cached until the next refresh or reconfiguration.
    /// </summary>
    public sealed class IxdeZaSimulationChunks
    {
        public static IxdeZaSimulationChunks Current { get; set; }

        /// <summary>VoxelPlay 4's fixed chunk edge, in voxels.</summary>
        public const int ChunkSize = 16;

        /// <summary>
        /// How far the light is traced for the shadow tier's receive test.
        /// </summary>
        public const float ShadowCastLength = 40f;

        public const float SunDownSine = 0.02f;

        /// <summary>
        /// The selectable active radii, in chunks.
        /// </summary>
        public static readonly int[] ActiveRadiusChunks = { 2, 3, 5 };

        /// <summary>
        /// Indexed by (byte)tier, like _counts, so both need one entry per tier. An interval of 1
        /// runs every frame.
        /// </summary>
        public static readonly int[] TierIntervals = { 1, 1, 1, 4, 16 };

        private readonly Plane[] _planes = new Plane[6];
        private readonly Dictionary<Vector3Int, IxdeZaSimulationTier> _tiers =
            new Dictionary<Vector3Int, IxdeZaSimulationTier>();
        private readonly int[] _counts = new int[5];

        private Vector3Int _playerChunk;
        private Vector3 _camera;
        private Vector3 _light;
        private bool _hasView;
        private bool _castsShadows;
        private float _shadowDistance;
        private int _loadedChunks = 8;

        /// <summary>Chunks. Changing it discards the cached classifications.</summary>
        public int ActiveRadius { get; private set; } = ActiveRadiusChunks[1];

        public int Frame { get; private set; }

        public Vector3 CameraPosition => _camera;

        public void Configure(int simulationDistance)
        {
            // The argument is an index into ActiveRadiusChunks, clamped: 0 gives 2 chunks, 1 gives
            // 3, 2 and above give 5.
            ActiveRadius = ActiveRadiusChunks[Mathf.Clamp(simulationDistance, 0, ActiveRadiusChunks.Length - 1)];
            _tiers.Clear();
        }

        /// <summary>
        /// Refreshes the view from the ordinary Unity camera and discards the
        /// cached classifications.
        /// </summary>
        public void Refresh(int frame, Vector3 player, Camera camera, Vector3 light,
            bool shadowsOn, float shadowDistance, int loadedChunks)
        {
            Frame = frame;
            _tiers.Clear();
            System.Array.Clear(_counts, 0, _counts.Length);

            _playerChunk = ChunkOf(player);
            // At least 1, so the dormant cutoff is never below ring 3.
            _loadedChunks = Mathf.Max(1, loadedChunks);
            _hasView = camera != null;
            if (_hasView)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, _planes);
                _camera = camera.transform.position;
            }
            else
            {
                _camera = player;
            }

            float m = light.magnitude;
            _light = m > 0.0001f ? light / m : Vector3.zero;
            // _light is the direction light travels, so the sun is up only when its y is negative.
            // A zero light never casts.
            _castsShadows = shadowsOn && _hasView && -_light.y > SunDownSine;
            _shadowDistance = Mathf.Max(0f, shadowDistance);
        }

        public void Refresh(int frame, Vector3 player, Plane[] planes, Vector3 camera, Vector3 light,
            bool shadowsOn, float shadowDistance, int loadedChunks)
        {
            // Passing a null camera resets frame, counts and light. The supplied planes are laid
            // over that. Invalid planes leave no-view mode, where every non-active, non-dormant
            // chunk is Far.
            Refresh(frame, player, null, light, shadowsOn, shadowDistance, loadedChunks);
            if (planes == null || planes.Length != 6)
                return;
            System.Array.Copy(planes, _planes, 6);
            _hasView = true;
            _camera = camera;
            // Recomputed because the null-camera call above forced it to false.
            _castsShadows = shadowsOn && -_light.y > SunDownSine;
        }

        public static Vector3Int ChunkOf(Vector3 position)
        {
            // FloorToInt keeps negative positions in the right chunk: x = -1 maps to chunk -1, not
            // 0.
            return new Vector3Int(
                Mathf.FloorToInt(position.x / ChunkSize),
                Mathf.FloorToInt(position.y / ChunkSize),
                Mathf.FloorToInt(position.z / ChunkSize));
        }

        public static Bounds BoundsOf(Vector3Int chunk)
        {
            // Chunk (1, 0, -1) has center (24, 8, -8) and size 16.
            return new Bounds(new Vector3(chunk.x, chunk.y, chunk.z) * ChunkSize + Vector3.one * (ChunkSize * 0.5f),
                Vector3.one * ChunkSize);
        }

        public IxdeZaSimulationTier TierAt(Vector3 position)
        {
            return TierOf(ChunkOf(position));
        }

        public IxdeZaSimulationTier TierOf(Vector3Int chunk)
        {
            if (_tiers.TryGetValue(chunk, out var cached))
                return cached;
            var tier = Classify(chunk);
            _tiers[chunk] = tier;
            // Counted only on first query after a refresh, so CountOf covers queried chunks only.
            _counts[(byte)tier]++;
            return tier;
        }

        public int CountOf(IxdeZaSimulationTier tier)
        {
            return _counts[(byte)tier];
        }

        private IxdeZaSimulationTier Classify(Vector3Int chunk)
        {
            int lateral = Mathf.Abs(chunk.x - _playerChunk.x);
            int longitudinal = Mathf.Abs(chunk.z - _playerChunk.z);
            int vertical = Mathf.Abs(chunk.y - _playerChunk.y);
            // Chebyshev ring in the horizontal plane; vertical is checked separately.
            int ring = Mathf.Max(lateral, longitudinal);
            // Vertical distance gets no free ring on top of the active area: a
            // chunk far above or below the player is not active.
            if (ring <= ActiveRadius && vertical <= ActiveRadius)
                return IxdeZaSimulationTier.Active;

            // Beyond the loaded shell plus one ring.
            if (ring > _loadedChunks + 1)
                return IxdeZaSimulationTier.Dormant;

            if (!_hasView)
                return IxdeZaSimulationTier.Far;

            var bounds = BoundsOf(chunk);
            if (GeometryUtility.TestPlanesAABB(_planes, bounds))
                return IxdeZaSimulationTier.Visible;
            if (_castsShadows && CastsIntoView(bounds))
                return IxdeZaSimulationTier.Shadow;
            return IxdeZaSimulationTier.Far;
        }

        /// <summary>
        /// Can this unseen chunk still cast a shadow the viewer sees? The chunk's
        /// bounds are stretched along the light direction and the result must
        /// intersect the frustum.
        /// </summary>
        private bool CastsIntoView(Bounds bounds)
        {
            // Distance cull before the frustum test. With shadowDistance 50 the reach is 50 + 40 +
            // 16 = 106. Squaring avoids a square root.
            float reach = _shadowDistance + ShadowCastLength + ChunkSize;
            if ((bounds.center - _camera).sqrMagnitude > reach * reach)
                return false;

            var ray = bounds;
            // A conservative sweep: the union AABB of the chunk and its copy moved 40 units along
            // the light.
            ray.Encapsulate(new Bounds(bounds.center + _light * ShadowCastLength, bounds.size));
            return GeometryUtility.TestPlanesAABB(_planes, ray);
        }

        /// <summary>
        /// Call once per chunk per frame. Time is ACCUMULATED, so a slower cadence
        /// hands over a larger delta exactly when it next runs and the simulated
        /// amount matches the full-rate case.
        /// </summary>
        public bool Due(Vector3 position, int phase, ref float carry, float deltaTime, out float step)
        {
            return Due(TierAt(position), Frame, phase, ref carry, deltaTime, out step);
        }

        public static bool Due(IxdeZaSimulationTier tier, int frame, int phase, ref float carry,
            float deltaTime, out float step)
        {
            // Negative deltas are ignored rather than subtracted.
            carry += Mathf.Max(0f, deltaTime);
            int interval = TierIntervals[(byte)tier];
            // Phase staggers chunks so a slow tier doesn't run all its chunks on one frame.
            // Interval 4, frame 10, phase 2 gives Mod(12, 4) = 0, so it runs.
            if (interval > 1 && Mod(frame + phase, interval) != 0)
            {
                step = 0f;
                return false;
            }
            // Hands over all time accumulated since the last run. A tier with interval 4 at 0.016
            // s per frame gets a step of 0.064.
            step = carry;
            carry = 0f;
            return true;
        }

        /// <summary>
        /// The integration-free seam a sibling system calls once per chunk per
        /// ADVANCE. Without a current instance every call is full-rate.
        /// </summary>
        public static bool DueNow(Vector3 position, int phase, ref float carry,
            float deltaTime, out float step)
        {
            var current = Current;
            if (current == null)
            {
                // With no current instance, any carried time plus this delta runs at once.
                step = carry + deltaTime;
                carry = 0f;
                return true;
            }
            return current.Due(position, phase, ref carry, deltaTime, out step);
        }

        private static int Mod(int value, int interval)
        {
            // C# % keeps the dividend's sign, so -3 % 4 is -3. Shifting it gives 1 and keeps
            // negative frame + phase on the same cadence.
            int m = value % interval;
            return m < 0 ? m + interval : m;
        }
    }
}
