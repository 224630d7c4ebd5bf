/*
 * Runs an unattended lighting benchmark when an environment variable supplies a report path. A
 * static hook creates a persistent probe object. Its Start coroutine waits for the offline
 * composition root to be ready, lets the world settle, and then walks a fixed list of phases
 * forward and then backward. Each phase sets the point-light reach, glow cache grouping and VFX
 * switches, builds or removes a field of virtual stress lights and flame effects, and warms up. It
 * then samples frame, CPU, GPU, glow and VFX times and appends one JSON entry. At the end the
 * saved switches are restored and the JSON is written to the report path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Opt-in, autonomous light scenario probe. It is installed after the scene loads when
    /// an environment variable names a report path, measures each lighting phase and writes
    /// the results as JSON.
    /// </summary>
    public sealed class IxdeZaLightPerformanceProbe : MonoBehaviour
    {
        /// <summary>
        /// Frames skipped after each phase change so new switches and freshly built lights settle
        /// before sampling; 360 frames are then measured per phase.
        /// </summary>
        private const int WarmFrames = 90;
        private const int MeasuredFrames = 360;

        /// <summary>
        /// The first 48 stress markers are lanterns and the next 32 torches, 80 in all. TorchFlames
        /// and HearthFires cap how many torches and lanterns get a flame effect in LightFlames.
        /// </summary>
        private const int LanternLights = 48;
        private const int TorchLights = 32;
        private const int TorchFlames = 32;
        private const int HearthFires = 12;
        /// <summary>
        /// Global shader int read after each phase to report the GPU point-light count;
        /// SetPointLights zeroes it when the light manager is switched off.
        /// </summary>
        private static readonly int LightCountId = Shader.PropertyToID("_VPPointLightCount");

        /// <summary>
        /// Report path; Install assigns it right after AddComponent, before Start runs.
        /// </summary>
        private string _report;
        private IxdeZaOfflineCompositionRoot _root;
        /// <summary>
        /// Markers and flame handles owned by the probe. An empty _stress list is what makes the
        /// phase loop build markers again.
        /// </summary>
        private readonly List<GameObject> _stress = new List<GameObject>();
        private readonly List<VfxHandle> _flames = new List<VfxHandle>();
        private readonly StringBuilder _json = new StringBuilder();
        /// <summary>
        /// One-element buffer reused by GetLatestTimings on every measured frame, so sampling does
        /// not allocate.
        /// </summary>
        private readonly FrameTiming[] _timing = new FrameTiming[1];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Without this variable the method returns before creating anything, so normal
            // sessions have no probe.
            string report = Environment.GetEnvironmentVariable("IXDEZA_LIGHT_PERF");
            if (string.IsNullOrEmpty(report))
            {
                return;
            }

            GameObject probe = new GameObject("IxdeZaLightPerformanceProbe");
            // Keeps the probe alive across scene loads for the whole run.
            DontDestroyOnLoad(probe);
            probe.AddComponent<IxdeZaLightPerformanceProbe>()._report = report;
        }

        private IEnumerator Start()
        {
            // Polls once per frame, repeating the lookup because the root may appear or become
            // ready only after this component starts.
            while (_root == null || !_root.IsReady || _root.Controller == null || _root.Environment == null)
            {
                _root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                yield return null;
            }

            // Settle is observable and overridable: dynamic chunk editing must not be
            // profiled while the generator is still dirtying chunks.
            float settle = 20.0f;
            string settleText = Environment.GetEnvironmentVariable("IXDEZA_LIGHT_PERF_SETTLE");
            if (!string.IsNullOrEmpty(settleText))
            {
                // TryParse sets settle to 0 when the text does not parse, so an unreadable value
                // means no settling at all.
                float.TryParse(settleText, NumberStyles.Float, CultureInfo.InvariantCulture, out settle);
            }

            UnityEngine.Debug.Log("LIGHT_PERF ready, settling " + settle + " s");
            yield return new WaitForSecondsRealtime(settle);
            // Uncaps the frame rate so frame times reflect rendering and simulation work rather
            // than vsync or target pacing.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // Current switch values, restored after the last phase.
            bool reach = IxdeZaPointLightReach.Enabled;
            bool cache = IxdeZaGlowLights.CacheGrouping;
            bool vfx = VfxSystem.Enabled;
            _json.Append("{\n  \"screen\": \"").Append(Screen.width).Append('x').Append(Screen.height)
                .Append("\",\n  \"gpu\": \"").Append(Escape(SystemInfo.graphicsDeviceName))
                .Append("\",\n  \"pixelLights\": ").Append(_root.Environment.usePixelLights ? "true" : "false")
                .Append(",\n  \"phases\": [\n");
            bool first = true;

            // A fixed order followed by its reverse keeps the run deterministic without
            // a random phase order that could vary between two local runs.
            List<string> phases = new List<string>
            {
                "stress_new", "stress_stock_shader", "stress_stock_all", "stress_no_point_lights", "stress_no_flames",
                "plain_new", "plain_stock_all"
            };
            // The seven phases are followed by their reverse, giving 14 entries. plain_stock_all
            // runs twice back to back in the middle, and stress_new opens and closes the run.
            List<string> order = new List<string>(phases);
            List<string> reverse = new List<string>(phases);
            reverse.Reverse();
            order.AddRange(reverse);

            foreach (string phase in order)
            {
                // "stock_all" phases turn off both point-light reach and cache grouping.
                // stress_stock_shader turns off only reach, stress_no_flames turns off VFX, and
                // stress_no_point_lights disables the light manager.
                bool stress = phase.StartsWith("stress", StringComparison.Ordinal);
                bool stock = phase.EndsWith("stock_all", StringComparison.Ordinal);
                IxdeZaPointLightReach.Apply(phase != "stress_stock_shader" && !stock);
                IxdeZaGlowLights.CacheGrouping = !stock;
                VfxSystem.Enabled = phase != "stress_no_flames";
                // Markers are built only when a stress phase finds none and are cleared when a
                // plain phase starts, so consecutive stress phases share one layout.
                if (stress && _stress.Count == 0)
                {
                    BuildStress();
                }
                if (!stress && _stress.Count > 0)
                {
                    ClearStress();
                }
                // Flames are relit when a VFX-enabled stress phase has no handles, for example
                // right after stress_no_flames emptied the list.
                if (stress && _flames.Count == 0 && VfxSystem.Enabled)
                {
                    LightFlames();
                }
                if (!VfxSystem.Enabled)
                {
                    // Emptying the handle list while VFX is off makes the next VFX-enabled stress
                    // phase call LightFlames again.
                    _flames.Clear();
                }
                SetPointLights(phase != "stress_no_point_lights");

                for (int i = 0; i < WarmFrames; ++i)
                {
                    yield return null;
                }

                List<float> frames = new List<float>(MeasuredFrames);
                double cpu = 0.0;
                double gpu = 0.0;
                double glow = 0.0;
                double vfxMs = 0.0;
                int timed = 0;
                int gpuTimed = 0;
                for (int i = 0; i < MeasuredFrames; ++i)
                {
                    yield return null;
                    // Unscaled delta in milliseconds, so time scale does not affect the sample.
                    frames.Add(Time.unscaledDeltaTime * 1000.0f);
                    FrameTimingManager.CaptureFrameTimings();
                    // CPU and GPU means divide only by frames that returned timing data, and -1 is
                    // reported when there were none.
                    if (FrameTimingManager.GetLatestTimings(1, _timing) > 0)
                    {
                        cpu += _timing[0].cpuMainThreadFrameTime;
                        ++timed;
                        // Mobile GPUs commonly omit this counter. Zero means unavailable,
                        // not a zero-cost GPU.
                        if (_timing[0].gpuFrameTime > 0f)
                        {
                            gpu += _timing[0].gpuFrameTime;
                            ++gpuTimed;
                        }
                    }
                    // Glow and VFX times are summed per frame and divided by MeasuredFrames, so a
                    // missing subsystem counts as zero for that frame.
                    if (_root.GlowLights != null)
                    {
                        glow += _root.GlowLights.LastUpdateMilliseconds;
                    }
                    if (VfxSystem.Shared != null) { vfxMs += VfxSystem.Shared.LastStepMs; }
                }

                // After sorting, p95 is read by index: with 360 samples, (int)(360 × 0.95) = 342,
                // the 343rd smallest frame time.
                frames.Sort();
                double mean = 0.0;
                foreach (float value in frames) { mean += value; }
                // fps is derived from the mean frame time, e.g. a mean of 16.667 ms gives 60.0.
                mean /= frames.Count;
                float p95 = frames[(int)(frames.Count * 0.95f)];
                int count = Shader.GetGlobalInt(LightCountId);
                // Invariant culture keeps dots as decimal separators in the JSON, and doubled
                // braces emit literal braces. Missing glow or VFX subsystems report -1 for their
                // counts.
                string entry = string.Format(CultureInfo.InvariantCulture,
                    "    {{\"phase\": \"{0}\", \"meanMs\": {1:F3}, \"p95Ms\": {2:F3}, \"fps\": {3:F1}, \"cpuMainMs\": {4:F3}, \"gpuMs\": {5:F3}, \"glowUpdateMs\": {6:F4}, \"gpuPointLights\": {7}, \"glowLit\": {8}, \"glowCells\": {9}, \"particles\": {10}, \"vfxMs\": {11:F4}, \"vfxSleeping\": {12}}}",
                    phase, mean, p95, 1000.0 / mean,
                    timed > 0 ? cpu / timed : -1.0,
                    gpuTimed > 0 ? gpu / gpuTimed : -1.0,
                    glow / MeasuredFrames, count,
                    _root.GlowLights != null ? _root.GlowLights.LitCount : -1,
                    _root.GlowLights != null ? _root.GlowLights.GlowCellCount : -1,
                    VfxSystem.Shared != null ? VfxSystem.Shared.ParticleCount : -1,
                    vfxMs / MeasuredFrames,
                    VfxSystem.Shared != null ? VfxSystem.Shared.SleepingEmitters : -1);
                UnityEngine.Debug.Log("LIGHT_PERF " + entry.Trim());
                // A separator goes before every entry except the first, so the array has no
                // trailing comma.
                if (!first) { _json.Append(",\n"); }
                _json.Append(entry);
                first = false;
            }

            _json.Append("\n  ]\n}\n");
            // Teardown mirrors the saved state: markers and flames go away, the light manager is
            // re-enabled and the three switches get their starting values.
            ClearStress();
            SetPointLights(true);
            IxdeZaPointLightReach.Apply(reach);
            IxdeZaGlowLights.CacheGrouping = cache;
            VfxSystem.Enabled = vfx;

            // GetFullPath resolves a relative report path against the working directory before its
            // parent folder is created.
            string directory = Path.GetDirectoryName(Path.GetFullPath(_report));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(_report, _json.ToString());
            UnityEngine.Debug.Log("LIGHT_PERF done: " + _report);
            // The application quits only when this variable is exactly "1".
            if (Environment.GetEnvironmentVariable("IXDEZA_LIGHT_PERF_QUIT") == "1")
            {
                Application.Quit();
            }
        }

        private void BuildStress()
        {
            // The viewer is the environment's main camera, else Camera.main, else the controller's
            // transform.
            Camera camera = _root.Environment.cameraMain != null ? _root.Environment.cameraMain : Camera.main;
            Transform viewer = camera != null ? camera.transform : _root.Controller.transform;
            // Horizontal view direction. A nearly vertical view (squared length under 0.01) falls
            // back to world forward so the field is not degenerate.
            Vector3 forward = Vector3.ProjectOnPlane(viewer.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // A fixed seed gives the same layout relative to the viewer on every run.
            System.Random rng = new System.Random(20261208);
            for (int i = 0; i < LanternLights + TorchLights; ++i)
            {
                bool lantern = i < LanternLights;
                // Markers land 4–36 units ahead, with a lateral offset up to ±0.6 × distance (±12
                // at distance 20) and a height of ±1.5 units.
                float distance = 4.0f + (float)rng.NextDouble() * 32.0f;
                float side = ((float)rng.NextDouble() - 0.5f) * distance * 1.2f;
                Vector3 position = viewer.position + forward * distance + right * side + Vector3.up * ((float)rng.NextDouble() * 3.0f - 1.5f);

                GameObject marker = new GameObject(lantern ? "PerfLantern" : "PerfTorch");
                // Configure the light while the marker is inactive, then enable it.
                marker.SetActive(false);
                // Parented under the persistent probe object so ClearStress and scene loads treat
                // the markers together; the world position is set after parenting.
                marker.transform.SetParent(transform, false);
                marker.transform.position = position;
                VoxelPlayLight light = marker.AddComponent<VoxelPlayLight>();
                light.virtualLight = true;
                if (lantern)
                {
                    light.overrideWorldLighting = true;
                    light.lightColor = new Color(1.0f, 0.62f, 0.26f);
                    light.lightIntensity = 1.8f;
                    light.lightRange = 9.0f;
                    light.lightScattering = 1.0f;
                }
                else
                {
                    light.lightColor = new Color(1.0f, 1.0f, 0.86f);
                    light.lightIntensity = 1.0f;
                    light.lightRange = 10.0f;
                }
                marker.SetActive(true);
                _stress.Add(marker);
            }
        }

        private void LightFlames()
        {
            VfxSystem system = VfxSystem.Shared;
            if (system == null) { return; }
            // Cap how many flames each kind of stress marker receives.
            int torches = 0;
            int hearths = 0;
            foreach (GameObject marker in _stress)
            {
                // Markers not named PerfTorch are lanterns and get hearth_fire. The counters
                // post-increment, so the first 32 torches and the first 12 lanterns get flames, 44
                // in total.
                bool torch = marker.name == "PerfTorch";
                if (torch && torches++ >= TorchFlames)
                {
                    continue;
                }
                if (!torch && hearths++ >= HearthFires)
                {
                    continue;
                }
                _flames.Add(system.Play(torch ? "torch_flame" : "hearth_fire", marker.transform.position, Quaternion.identity));
            }
        }

        private void ClearStress()
        {
            // Flames are stopped only if the shared system exists, but the handle list is cleared
            // either way.
            if (VfxSystem.Shared != null)
            {
                foreach (VfxHandle flame in _flames)
                {
                    VfxSystem.Shared.Stop(flame);
                }
            }
            _flames.Clear();
            foreach (GameObject marker in _stress)
            {
                // Unity's null check skips markers that were already destroyed.
                if (marker != null)
                {
                    Destroy(marker);
                }
            }
            _stress.Clear();
        }

        private void SetPointLights(bool on)
        {
            Camera camera = _root.Environment.cameraMain != null ? _root.Environment.cameraMain : Camera.main;
            VoxelPlay.GPULighting.VoxelPlayLightManager manager;
            // With no camera or no light manager on it, the call does nothing and the count is
            // left as is.
            if (camera == null || !camera.TryGetComponent(out manager))
            {
                return;
            }
            manager.enabled = on;
            if (!on)
            {
                // Forces the shader count to 0 while the manager is off, so shaders and the
                // gpuPointLights field see no lights.
                Shader.SetGlobalInt(LightCountId, 0);
            }
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again.
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
