using System.Diagnostics;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// MonoBehaviour shell and public facade over <see cref="VfxSimulation"/>: one
    /// simulation advanced in LateUpdate, one instanced batch collected from it and
    /// drawn. <see cref="Enabled"/> is the rollout gate: off stops plays and clears
    /// live particles.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VfxSystem : MonoBehaviour
    {
        /// <summary>Rollout gate (default on).</summary>
        public static bool Enabled = true;

        static VfxSystem _shared;

        readonly VfxSimulation _simulation = new VfxSimulation();
        readonly System.Collections.Generic.List<VfxCubeRenderer.Instance> _instances = new System.Collections.Generic.List<VfxCubeRenderer.Instance>();
        /// <summary>
        /// One group with a null texture array starting at 0; its count is rewritten every frame,
        /// so all instances draw as a single batch.
        /// </summary>
        readonly System.Collections.Generic.List<UnityEngine.Texture2DArray> _groups = new System.Collections.Generic.List<UnityEngine.Texture2DArray> { null };
        readonly System.Collections.Generic.List<int> _starts = new System.Collections.Generic.List<int> { 0 };
        readonly System.Collections.Generic.List<int> _counts = new System.Collections.Generic.List<int> { 0 };
        VfxCubeRenderer _renderer;
        /// <summary>Reused per frame for the camera frustum planes.</summary>
        readonly Plane[] _planes = new Plane[6];

        /// <summary>
        /// Lazily-created shared instance that survives scene loads; the first
        /// instance to wake becomes the shared one.
        /// </summary>
        public static VfxSystem Shared
        {
            get
            {
                // Unity's null check also catches a destroyed component, so a destroyed shared
                // instance is replaced here.
                if (_shared != null) return _shared;
                GameObject go = new GameObject("IxdeZa VFX");
                // Keeps the shared object alive across scene loads.
                DontDestroyOnLoad(go);
                _shared = go.AddComponent<VfxSystem>();
                return _shared;
            }
        }

        /// <summary>Backing simulation.</summary>
        public VfxSimulation Simulation { get { return _simulation; } }
        public int ParticleCount { get { return _simulation.ParticleCount; } }
        public int LastDrawCalls { get { return _renderer?.LastDrawCalls ?? 0; } }
        /// <summary>Mirrors <see cref="VfxSimulation.HdrOutput"/>.</summary>
        public bool HdrOutput { get { return _simulation.HdrOutput; } set { _simulation.HdrOutput = value; } }


        /// <summary>Returns an inactive handle when disabled.</summary>
        public VfxHandle Play(VfxEffect effect, Vector3 position, Quaternion rotation, float scale = 1f, Color? tint = null)
        {
            // The default handle is inactive, so later SetPose, Stop and IsAlive calls on it do
            // nothing useful.
            if (!Enabled) return default(VfxHandle);
            return _simulation.Play(effect, position, rotation, scale, tint, null);
        }

        public VfxHandle Play(string presetId, Vector3 position, Quaternion rotation, float scale = 1f, Color? tint = null)
        {
            VfxEffect effect;
            // An unknown preset id returns an inactive handle instead of throwing.
            return VfxPresets.TryGet(presetId, out effect) ? Play(effect, position, rotation, scale, tint) : default(VfxHandle);
        }

        public bool SetPose(VfxHandle handle, Vector3 position, Quaternion rotation)
        {
            return _simulation.SetPose(handle, position, rotation);
        }

        public void Stop(VfxHandle handle)
        {
            _simulation.Stop(handle);
        }

        public bool IsAlive(VfxHandle handle)
        {
            return _simulation.IsAlive(handle);
        }

        /// <summary>World readers for solidity and light level.</summary>
        public void SetWorld(System.Func<Vector3, bool> solid, System.Func<Vector3, float> lightAt)
        {
            _simulation.Solid = solid;
            _simulation.LightAt = lightAt;
        }

        /// <summary>Removes every live effect.</summary>
        public void Clear() => _simulation.Clear();

        void Awake()
        {
            // Only the first instance to wake becomes shared; later ones do not take over, though
            // each still steps its own simulation.
            if (_shared == null) _shared = this;
        }

        void LateUpdate()
        {
            if (!Enabled)
            {
                // While disabled, live particles are cleared on the first such frame, and later
                // frames skip the clear because the count is zero.
                LastStepMs = 0f;
                if (_simulation.ParticleCount > 0) _simulation.Clear();
                return;
            }
            // Without a main camera the view is cleared instead of keeping last frame's planes.
            Camera cam = Camera.main;
            if (cam != null)
            {
                GeometryUtility.CalculateFrustumPlanes(cam, _planes);
                _simulation.SetView(cam.transform.position, _planes);
            }
            else _simulation.ClearView();
            // The timing covers stepping, collecting and drawing, not stepping alone.
            long t0 = Stopwatch.GetTimestamp();
            _simulation.Step(UnityEngine.Time.deltaTime);
            LastStepMs = 0f;
            // With no particles, the frame returns before any renderer is created.
            if (_simulation.ParticleCount == 0) { LastStepMs = Elapsed(t0); return; }
            // The renderer is created only once there is something to draw.
            if (_renderer == null) _renderer = new VfxCubeRenderer();
            // On unsupported hardware the simulation still advances, but nothing is drawn.
            if (!_renderer.IsSupported) { LastStepMs = Elapsed(t0); return; }
            _instances.Clear();
            Bounds region = default(Bounds);
            bool hasRegion = false;
            _simulation.Collect(_instances, ref region, ref hasRegion);
            if (_instances.Count > 0)
            {
                // Bounds.Expand grows the total size, so 8 adds 4 units on each side.
                region.Expand(8f); // glow, stretch and shard length can carry past center bounds
                _counts[0] = _instances.Count;
                _renderer.Draw(_instances, _groups, _starts, _counts, region);
            }
            LastStepMs = Elapsed(t0);
        }

        /// <summary>Last LateUpdate Step+collect time in ms; 0 while disabled.</summary>
        public float LastStepMs { get; private set; }
        /// <summary>Diagnostics: sleeping emitters (see VfxSimulation.SleepingEmitters).</summary>
        public int SleepingEmitters { get { return _simulation.SleepingEmitters; } }
        /// <summary>Diagnostics: live emitters in the simulation (see VfxSimulation.EmitterCount).</summary>
        public int EmitterCount { get { return _simulation.EmitterCount; } }

        static float Elapsed(long started)
        {
            // Converts ticks to milliseconds: 25,000 ticks at a frequency of 10,000,000 gives 2.5
            // ms.
            return (float)((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Clearing the shared reference lets the next Shared access build a fresh instance.
        /// </summary>
        void OnDestroy()
        {
            if (_shared == this) _shared = null;
            _renderer?.Dispose();
            _renderer = null;
        }
    }
}
