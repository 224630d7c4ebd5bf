/*
 * Simulates up to 2400 rain streaks around the active camera and draws them each LateUpdate as one
 * instanced batch of thin tinted cubes. The live count follows Level times Density. Every frame
 * each drop moves by the same slanted velocity, and drops that leave the column, fall below the
 * ground or come too close to the eye are respawned near the top. Ground heights are kept in a 19
 * by 19 grid of 2-unit cells around the camera. The grid slides when the camera crosses a cell,
 * and the GroundProbe callback refreshes a few cells per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Tinted raindrop cubes falling around the camera, drawn through a
    /// <see cref="VfxCubeRenderer"/>. Drops respawn when they reach the probed ground.
    /// </summary>
    public sealed class IxdeZaRain : MonoBehaviour
    {
        /// <summary>
        /// Capacity of the drop array; the live count cannot exceed it because Level and Density
        /// are each clamped to 0..1 before they scale it.
        /// </summary>
        public const int MaxDrops = 2400;
        public const float Radius = 18f;
        public const float Above = 16f;
        public const float Below = 6f;
        public const float FallSpeed = 17f;
        private const float Cell = 2f;
        /// <summary>
        /// With the eye's cell at index 9, nineteen 2-unit cells reach at least 18 units from the
        /// eye on each axis, matching Radius.
        /// </summary>
        private const int Cells = 19;
        /// <summary>
        /// At 28 probes per frame, a full sweep of the 361 cells takes 13 frames.
        /// </summary>
        private const int ProbesPerFrame = 28;
        /// <summary>
        /// Inner spawn radius: Spawn never places a drop closer than 3 units to the eye
        /// horizontally.
        /// </summary>
        public const float NearClear = 3f;
        public const float ProbeFrom = 80f;

        public float Light { get; set; } = 1f;
        public float Level { get; set; }
        public float Density { get; set; } = 1f;
        /// <summary>
        /// Called with world x, z and a start height; a null result is stored as negative infinity,
        /// which no drop can fall below.
        /// </summary>
        public Func<float, float, float, float?> GroundProbe { get; set; }
        public Func<Camera> CameraSource { get; set; }
        public int LiveDrops => _count;

        private readonly List<VfxCubeRenderer.Instance> _instances =
            new List<VfxCubeRenderer.Instance>();
        /// <summary>
        /// Together with _starts and _counts this describes a single draw group with no texture
        /// array that starts at instance 0; only _counts[0] changes each frame.
        /// </summary>
        private readonly List<Texture2DArray> _groups =
            new List<Texture2DArray> { null };
        private readonly List<int> _starts = new List<int> { 0 };
        private readonly List<int> _counts = new List<int> { 0 };
        private VfxCubeRenderer _renderer;
        private Vector3[] _drops = new Vector3[MaxDrops];
        /// <summary>
        /// Row-major heights, index iz * Cells + ix; negative infinity marks cells not yet probed
        /// or with no ground.
        /// </summary>
        private readonly float[] _ground = new float[Cells * Cells];
        /// <summary>
        /// int.MinValue means no grid has been placed yet, so the first refresh starts with every
        /// cell empty instead of sliding old values.
        /// </summary>
        private int _gridX = int.MinValue, _gridZ = int.MinValue;
        private int _count, _probeCursor;
        private uint _random = 2463534242u;

        private void OnEnable()
        {
            // Created lazily, and created again after OnDisable has disposed it.
            if (_renderer == null) _renderer = new VfxCubeRenderer();
        }

        private void OnDisable()
        {
            _renderer?.Dispose();
            _renderer = null;
            // Clearing the count and the grid sentinel makes the next enable respawn every drop
            // and probe the ground from scratch.
            _count = 0;
            _gridX = _gridZ = int.MinValue;
        }

        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5; the low 24 bits divided by 2^24 give a value in
        /// [0, 1).
        /// </summary>
        private float Next01()
        {
            _random ^= _random << 13;
            _random ^= _random >> 17;
            _random ^= _random << 5;
            return (_random & 0xFFFFFF) / 16777216f;
        }

        private void LateUpdate()
        {
            Camera camera = CameraSource != null ? CameraSource() : Camera.main;
            // For example, Level 0.5 and Density 0.5 give round(2400 * 0.25) = 600 drops.
            int target = Mathf.RoundToInt(MaxDrops * Mathf.Clamp01(Level) * Mathf.Clamp01(Density));
            if (camera == null || _renderer == null || !_renderer.IsSupported || target <= 0)
            {
                // Zeroing the count means the next active frame refills the whole column rather
                // than resuming old drops.
                _count = 0;
                return;
            }
            Vector3 eye = camera.transform.position;
            RefreshGround(eye);
            while (_count < target) _drops[_count++] = Spawn(eye, Next01());
            // When the target shrinks, the surplus drops at the end of the array are discarded.
            if (_count > target) _count = target;
            // Capping the step at 0.1 s limits a hitch frame to at most 1.7 units of fall.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            Vector3 move = new Vector3(0.9f, -FallSpeed, 0.35f) * dt;
            _instances.Clear();
            Vector4 tint = new Vector4(0.62f, 0.68f, 0.80f, 1f);
            Vector4 scale = new Vector4(0.035f, 0.6f, 0.035f, 0f);
            // Turns the cube's long y axis along the drift direction, so each streak leans with
            // its motion.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.down, new Vector3(0.9f, -FallSpeed, 0.35f).normalized);
            float brightness = Mathf.Clamp01(Light);
            for (int i = 0; i < _count; i++)
            {
                Vector3 position = _drops[i] + move;
                float dx = position.x - eye.x, dz = position.z - eye.z;
                float ground = GroundAt(position.x, position.z);
                float dsq = dx * dx + dz * dz;
                // dsq < 4.5 catches drops within about 2.12 units horizontally of the eye. Spawn
                // places drops at least 3 units out, so only drift or camera movement brings them
                // that close.
                if (position.y < ground || position.y < eye.y - Below || dsq > Radius * Radius || dsq < 4.5f)
                    position = Spawn(eye, 1f);
                _drops[i] = position;
                _instances.Add(new VfxCubeRenderer.Instance
                {
                    PositionLight = new Vector4(position.x, position.y, position.z, brightness),
                    Rotation = rotation,
                    Scale = scale,
                    UvRect = new Vector4(0f, 0f, 1f, 1f),
                    Tint = tint,
                    Slices = new Vector4(-1f, -1f, -1f, 0f)
                });
            }
            _counts[0] = _instances.Count;
            // Culling box centred on the eye: 40 units wide and deep, 26 units tall.
            Bounds bounds = new Bounds(eye, new Vector3(Radius * 2f, Above + Below, Radius * 2f) + Vector3.one * 4f);
            _renderer.Draw(_instances, _groups, _starts, _counts, bounds, null, 0, false);
        }

        /// <summary>
        /// Picks a point in the ring between NearClear and Radius around the eye. A heightShare
        /// below 1 interpolates between the local floor and the top; 1 or more means just below the
        /// top.
        /// </summary>
        private Vector3 Spawn(Vector3 eye, float heightShare)
        {
            float inner = NearClear / Radius;
            float angle = Next01() * Mathf.PI * 2f;
            // The square root of a uniform value between inner squared and 1 spreads drops evenly
            // by area: u = 0 gives 18 * sqrt(0.0278) = 3, and u = 1 gives 18.
            float disc = Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, Next01())) * Radius;
            float x = eye.x + Mathf.Cos(angle) * disc;
            float z = eye.z + Mathf.Sin(angle) * disc;
            float top = eye.y + Above;
            // The floor is the higher of the probed ground and eye.y - Below, so an unprobed cell
            // falls back to 6 units under the eye.
            float ground = Mathf.Max(eye.y - Below, GroundAt(x, z));
            float y = heightShare >= 1f ? top - Next01() * 2f : Mathf.Lerp(ground, top, heightShare);
            return new Vector3(x, y, z);
        }

        private float GroundAt(float x, float z)
        {
            // For x = 7.3 the world cell is floor(3.65) = 3, which is then made relative to the
            // grid origin.
            int ix = Mathf.FloorToInt(x / Cell) - _gridX;
            int iz = Mathf.FloorToInt(z / Cell) - _gridZ;
            // Points outside the grid report no ground, so such drops respawn only at the Below
            // limit or the radius.
            if (ix < 0 || iz < 0 || ix >= Cells || iz >= Cells) return float.NegativeInfinity;
            return _ground[iz * Cells + ix];
        }

        private void RefreshGround(Vector3 eye)
        {
            // The origin is chosen so that the eye's cell lands at index 9 of 19.
            int originX = Mathf.FloorToInt(eye.x / Cell) - Cells / 2;
            int originZ = Mathf.FloorToInt(eye.z / Cell) - Cells / 2;
            if (originX != _gridX || originZ != _gridZ)
            {
                var slide = new float[_ground.Length];
                for (int i = 0; i < Cells; i++)
                    for (int j = 0; j < Cells; j++)
                    {
                        // Heights already probed are copied to their new indices, so moving one
                        // cell keeps 18 of the 19 columns or rows; cells newly in range stay empty
                        // until probed.
                        int from = (j + originX) - _gridX, fromZ = (i + originZ) - _gridZ;
                        slide[i * Cells + j] = _gridX != int.MinValue && from >= 0 && fromZ >= 0 && from < Cells && fromZ < Cells
                            ? _ground[fromZ * Cells + from] : float.NegativeInfinity;
                    }
                Array.Copy(slide, _ground, _ground.Length);
                _gridX = originX;
                _gridZ = originZ;
            }
            if (GroundProbe == null) return;
            for (int i = 0; i < ProbesPerFrame; i++)
            {
                // The cursor persists across frames and keeps its place even after the grid
                // slides, so every cell is eventually probed again.
                _probeCursor = (_probeCursor + 1) % _ground.Length;
                int lx = _probeCursor % Cells, lz = _probeCursor / Cells;
                // Each probe samples the centre of its cell.
                float worldX = (originX + lx + 0.5f) * Cell;
                float worldZ = (originZ + lz + 0.5f) * Cell;
                float? ground = GroundProbe(worldX, worldZ, eye.y + ProbeFrom);
                _ground[_probeCursor] = ground ?? float.NegativeInfinity;
            }
        }

        private void OnDestroy()
        {
            _renderer?.Dispose();
            _renderer = null;
        }
    }
}
