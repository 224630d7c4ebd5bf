/*
 * Service is called every frame. It picks a target weather (held clear, a pinned override, or
 * IxdeZaWeather.Pick from the seed, a 7-minute stretch index, the sky and the time of day),
 * filters it through Allowed and eases from the previous look over 45 seconds. It then composes a
 * frame against the baseline captured from the world, eases in the Abyss weight, and writes only
 * changed values into VoxelPlay, the sun and global shader parameters. Capture snapshots the
 * shipped settings whenever a new environment, world or sun appears. Restore writes them back and
 * resets blending; it also runs on application quit until Dispose unsubscribes it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Weather for all worlds.
    ///
    /// Picks a weather kind from Isekai's sky signals and drives VoxelPlay's fog, ambient
    /// light, exposure, sky tint, stars, cloud coverage and sun toward its look, blending
    /// in the Abyss weight. Restore puts back the values captured from the world.
    /// </summary>
    public sealed class IxdeZaAtmosphere
    {
        /// <summary>
        /// References taken by Capture; Apply and Restore write back through these rather than
        /// through the caller's environment.
        /// </summary>
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        private Light _sun;

        /// <summary>
        /// Shipped world values, with fog fixed at 0.85 and 0.8, that Compose treats as the
        /// clear-weather baseline.
        /// </summary>
        private IxdeZaAtmosphereMix.Baseline _clear;

        private bool _captured;
        /// <summary>
        /// Values read from the world at capture, put back by Restore.
        /// </summary>
        private int _worldCloudsShipped;
        private float _worldExposureShipped;
        private Color _skyTintShipped;
        private bool _starsShipped;
        private bool _moonShipped;
        private Color _fogTintShipped;
        private float _ambientShipped;
        private float _sunIntensityShipped;
        private float _shadowStrengthShipped;

        /// <summary>
        /// The target kind, not the blended look, which may still be mid-ramp.
        /// </summary>
        public WeatherKind Weather => _target;

        // The frame last applied.
        public IxdeZaAtmosphereMix.Frame Current => _applied;

        // True between a capture and Restore.
        public bool IsActive => _captured;

        // Debugging: force one kind instead of letting Isekai decide. Setting
        // IXDEZA_WEATHER pins it when the component is created.
        public WeatherKind? Override { get; set; }

        /// <summary>
        /// Forces Clear and also turns off the instant switch an override would get.
        /// </summary>
        public bool HoldClear { get; set; }

        /// <summary>
        /// Clamped to 0–1 where used; AbyssApplied is the eased value actually shown.
        /// </summary>
        public float AbyssWeight { get; set; }

        public float AbyssApplied => _abyss;

        /// <summary>
        /// Restore does not reset this, so stretches keep counting from the very first sky frame.
        /// </summary>
        private float _openedAt = -1f;
        private int _stretch = -1;
        private WeatherKind _target;
        private float _abyss;
        private WeatherLook _from = IxdeZaWeather.LookOf(WeatherKind.Clear);

        /// <summary>
        /// Below zero means no turn has started, and the look counts as fully converged.
        /// </summary>
        private float _turnStartedAt = -1f;
        private WeatherLook _current = IxdeZaWeather.LookOf(WeatherKind.Clear);
        private IxdeZaAtmosphereMix.Frame _applied;
        private bool _hasApplied;
        /// <summary>
        /// Last fog start pushed to materials; -1 forces the next upload.
        /// </summary>
        private float _fogStartUploaded = -1f;
        private GameObject _cloudsMesh;
        /// <summary>
        /// Starting far below any frame count lets the first lookup happen immediately.
        /// </summary>
        private int _cloudsMeshLookedAt = -1000;
        private const string CloudsMeshName = "Clouds Mesh";

        public IxdeZaAtmosphere()
        {
            // An unset or unparsable value leaves Override null.
            if (IxdeZaWeather.TryParse(Environment.GetEnvironmentVariable("IXDEZA_WEATHER"), out WeatherKind pinned))
            {
                Override = pinned;
            }
            // Subscribed here and removed in Dispose, so shipped values return even if the game
            // quits mid-weather.
            Application.quitting += Restore;
        }

        /// <summary>
        /// Every frame the sky is showing. Without an initialized environment and world it
        /// restores and waits; a new environment, world or sun is captured afresh.
        /// </summary>
        public void Service(VoxelPlayEnvironment environment, in IsekaiAtmosphere.Sky sky, uint seed)
        {
            // Restore does nothing when nothing was captured, so this is cheap while waiting.
            if (environment == null || !environment.initialized || environment.world == null)
            {
                Restore();
                return;
            }
            bool captured = false;
            // The object cast compares references without Unity's overloaded equality. A sun that
            // became null does not trigger a recapture; only a different live sun does.
            if ((object)environment != _environment
                || environment.world != _world
                || (environment.sun != null && environment.sun != _sun))
            {
                Restore();
                Capture(environment);
                captured = true;
            }

            // Unscaled time keeps weather moving while the game is paused or time-scaled.
            float now = Time.unscaledTime;
            // Counted from the first frame the sky is on, in 7-minute stretches.
            if (_openedAt < 0f)
            {
                _openedAt = now;
            }
            // Without a sun there is no sky time; noon stands in.
            float time = _sun != null ? environment.GetTimeOfDay() : 12f;
            // For example, 900 seconds after the first sky frame gives floor(900 / 420) = 2.
            int stretch = Mathf.FloorToInt((now - _openedAt) / 420f);
            _stretch = stretch;

            WeatherKind wanted = HoldClear ? WeatherKind.Clear
                : Override ?? IxdeZaWeather.Pick(seed, _stretch, sky, time);
            // Allowed may replace the pick for the current sky and time, so the target can differ
            // from Override.
            wanted = IxdeZaWeather.Allowed(wanted, sky, time);
            if (wanted != _target)
            {
                // Resolving the current blend means a change mid-ramp starts from what is on
                // screen, not from the old target.
                _from = Resolve(_current);
                _target = wanted;
                // A freshly captured world, or an override not held clear, takes the new
                // look at once; any other change ramps over 45 seconds.
                _turnStartedAt = captured || (Override.HasValue && !HoldClear) ? now - 45f : now;
            }

            // For example, 22.5 seconds into a turn gives 0.5, which SmoothStep keeps at 0.5; the
            // ramp is slowest at either end.
            float converge = _turnStartedAt < 0f ? 1f : Mathf.Clamp01((now - _turnStartedAt) / 45f);
            _current = WeatherLook.Lerp(Resolve(_from), Resolve(IxdeZaWeather.LookOf(_target)),
                Mathf.SmoothStep(0f, 1f, converge));

            Vector3 sunForward = _sun != null ? _sun.transform.forward : Vector3.down;
            IxdeZaAtmosphereMix.Frame frame = IxdeZaAtmosphereMix.Compose(in _clear, in sky, in _current,
                IxdeZaAtmosphereMix.Daylight(sunForward),
                _sun == null || IxdeZaAtmosphereMix.SunUp(sunForward));
            // Eases at 0.5 per second, so 0 to 1 takes 2 seconds. On a capture frame the rate is
            // 100 per second, so at 60 fps a step of about 1.67 reaches any target at once.
            _abyss = Mathf.MoveTowards(_abyss, Mathf.Clamp01(AbyssWeight), Time.unscaledDeltaTime * (captured ? 100f : 0.5f));
            frame = IxdeZaAtmosphereMix.WithAbyss(in frame, _abyss);
            // Settled only when the weather ramp is done and the Abyss value has reached its
            // clamped target; Apply uses this to force a final fog upload.
            Apply(in frame, converge >= 1f && Mathf.Approximately(_abyss, Mathf.Clamp01(AbyssWeight)));
        }

        /// <summary>
        /// A negative cloud value in a look means to use the world's own captured coverage.
        /// </summary>
        private WeatherLook Resolve(WeatherLook look)
        {
            if (look.Clouds < 0f) look.Clouds = _clear.Clouds;
            return look;
        }

        /// <summary>
        /// Called only after Restore, so the shipped values are read from an untouched world.
        /// </summary>
        private void Capture(VoxelPlayEnvironment environment)
        {
            _environment = environment;
            _world = environment.world;
            _sun = environment.sun;
            _fogTintShipped = environment.fogTint;
            _ambientShipped = environment.ambientLight;
            _worldCloudsShipped = _world.cloudCoverage;
            _worldExposureShipped = _world.exposure;
            _skyTintShipped = _world.skyTint;
            _starsShipped = _world.showStars;
            _moonShipped = _world.showMoon;
            _sunIntensityShipped = _sun != null ? _sun.intensity : 1f;
            _shadowStrengthShipped = _sun != null ? _sun.shadowStrength : 1f;
            _clear = new IxdeZaAtmosphereMix.Baseline
            {
                FogAmount = 0.85f,
                FogStart = 0.8f,
                FogTint = _fogTintShipped,
                SkyTint = _skyTintShipped,
                Ambient = _ambientShipped,
                SunIntensity = _sunIntensityShipped,
                ShadowStrength = _shadowStrengthShipped,
                Exposure = _worldExposureShipped,
                Clouds = _worldCloudsShipped,
            };
            // Clearing _hasApplied makes the next Apply write every value once, whatever the world
            // currently holds.
            _captured = true;
            _hasApplied = false;
            _fogStartUploaded = -1f;
        }

        private void Apply(in IxdeZaAtmosphereMix.Frame frame, bool settled)
        {
            VoxelPlayEnvironment environment = _environment;
            bool first = !_hasApplied;

            // Each block writes the component field and its global shader value together, and only
            // on the first apply or a real change.
            if (first || !Mathf.Approximately(environment.fogAmount, frame.FogAmount))
            {
                environment.fogAmount = frame.FogAmount;
                Shader.SetGlobalFloat(ShaderParams.VPFogAmount, frame.FogAmount);
            }
            if (first || environment.fogTint != frame.FogTint)
            {
                environment.fogTint = frame.FogTint;
                Shader.SetGlobalColor(ShaderParams.VPFogTint, frame.FogTint);
            }
            if (first || !Mathf.Approximately(environment.ambientLight, frame.Ambient))
            {
                environment.ambientLight = frame.Ambient;
                Shader.SetGlobalFloat(ShaderParams.VPAmbientLight, frame.Ambient);
            }
            if (first || !Mathf.Approximately(_world.exposure, frame.Exposure))
            {
                _world.exposure = frame.Exposure;
                Shader.SetGlobalFloat(ShaderParams.VPExposure, frame.Exposure);
            }

            if (first || _world.skyTint != frame.SkyTint)
            {
                _world.skyTint = frame.SkyTint;
                Shader.SetGlobalColor(ShaderParams.VPSkyTint, frame.SkyTint);
            }
            // Stars and moon show only if the frame wants stars and the shipped world showed them.
            bool stars = frame.Stars && _starsShipped;
            bool moon = frame.Stars && _moonShipped;
            if (first || _world.showStars != stars || _world.showMoon != moon)
            {
                _world.showStars = stars;
                _world.showMoon = moon;
                // Packs sun, moon and star visibility plus star color variation into one shader
                // vector.
                Vector4 rig = new Vector4(_world.showSun ? 1f : 0f, moon ? 1f : 0f,
                    stars ? 1f : 0f, _world.starColorVariation);
                Shader.SetGlobalVector(ShaderParams.VPSunMoonVisible, rig);
            }

            // For example, a frame value of 300.4 becomes 255. When
            // IxdeZaAbyssDiagnostics.Off("cloudcap") is true, coverage is further capped at 140.
            int coverage = Mathf.Clamp(Mathf.RoundToInt(frame.Clouds), 0, 255);
            if (IxdeZaAbyssDiagnostics.Off("cloudcap"))
            {
                coverage = Mathf.Min(coverage, 140);
            }
            if (_world.cloudCoverage != coverage)
            {
                _world.cloudCoverage = coverage;
            }
            KeepCloudsShadowless();
            if (_sun != null)
            {
                if (first || !Mathf.Approximately(_sun.intensity, frame.SunIntensity))
                {
                    _sun.intensity = frame.SunIntensity;
                    // The floor of 0.001 keeps the shader light intensity above zero even when the
                    // sun is off.
                    Shader.SetGlobalFloat(ShaderParams.VPLightIntensity, Mathf.Max(frame.SunIntensity, 0.001f));
                }
                // Unlike most steps, shadow strength is compared directly with no first-apply
                // case; setting an equal value would change nothing.
                if (!Mathf.Approximately(_sun.shadowStrength, frame.ShadowStrength))
                {
                    _sun.shadowStrength = frame.ShadowStrength;
                }
                LightShadows shadows = frame.SunShadows && !IxdeZaAbyssDiagnostics.Off("sunshadow")
                    ? IxdeZaGraphicsQuality.SunShadows
                    : LightShadows.None;
                if (_sun.shadows != shadows)
                {
                    _sun.shadows = shadows;
                }
            }

            // The 0.001 tolerance keeps float noise from rewriting fog falloff every frame.
            if (first || Mathf.Abs(environment.fogFallOff - frame.FogStart) > 0.001f)
            {
                environment.fogFallOff = frame.FogStart;
                // Material properties are re-uploaded only on the first step, after a change
                // of at least 0.02, or once the look has settled.
                if ((_fogStartUploaded < 0f || Mathf.Abs(_fogStartUploaded - frame.FogStart) >= 0.02f) | settled)
                {
                    _fogStartUploaded = frame.FogStart;
                    environment.UpdateMaterialProperties();
                }
            }

            // Lamp scaling follows every frame; Restore resets it to 1.
            IxdeZaGlowLights.WeatherScale = frame.Lamps;
            _applied = frame;
            _hasApplied = true;
        }

        // Keeps the cloud renderers from casting shadows; looks for the cloud mesh at most
        // once every 120 frames until it is found.
        private void KeepCloudsShadowless()
        {
            // Once a live cloud object is cached, later calls do nothing.
            if (_cloudsMesh == null)
            {
                if (Time.frameCount - _cloudsMeshLookedAt < 120)
                {
                    return;
                }
                _cloudsMeshLookedAt = Time.frameCount;
                _cloudsMesh = GameObject.Find(CloudsMeshName);
                // A missing object or one with no mesh renderers means there is nothing to switch
                // off this time.
                int necessity = _cloudsMesh == null
                    || _cloudsMesh.GetComponentsInChildren<MeshRenderer>(true).Length == 0
                    ? 0
                    : 1;
                if (necessity == 0)
                {
                    return;
                }
                MeshRenderer[] renderers = _cloudsMesh.GetComponentsInChildren<MeshRenderer>(true);
                for (int index = 0; index < renderers.Length; index++)
                {
                    renderers[index].shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }

        /// <summary>
        /// The _captured check makes repeated calls from Service, quit and Dispose harmless.
        /// </summary>
        public void Restore()
        {
            if (!_captured)
            {
                return;
            }
            _captured = false;
            IxdeZaGlowLights.WeatherScale = 1f;
            if (_world != null)
            {
                _world.cloudCoverage = _worldCloudsShipped;
                _world.exposure = _worldExposureShipped;
                _world.skyTint = _skyTintShipped;
                _world.showStars = _starsShipped;
                _world.showMoon = _moonShipped;
            }
            if (_sun != null)
            {
                _sun.intensity = _sunIntensityShipped;
                _sun.shadowStrength = _shadowStrengthShipped;
                // Shadows go back to the quality setting rather than to a captured value.
                _sun.shadows = IxdeZaGraphicsQuality.SunShadows;
            }

            if (_environment != null)
            {
                _environment.fogTint = _fogTintShipped;
                _environment.ambientLight = _ambientShipped;
                // Fog returns to the same fixed 0.85 and 0.8 that the baseline uses, not to values
                // read from the environment.
                _environment.fogAmount = 0.85f;
                _environment.fogFallOff = 0.8f;
                // Material properties are pushed only to an environment that is still initialized.
                if (_environment.initialized)
                {
                    _environment.UpdateMaterialProperties();
                }
            }

            // Clearing these forces Service to capture afresh on the next valid frame, and the
            // look restarts from Clear.
            _environment = null;
            _world = null;
            _sun = null;
            _hasApplied = false;
            _applied = default(IxdeZaAtmosphereMix.Frame);
            _target = WeatherKind.Clear;
            _from = _current = IxdeZaWeather.LookOf(WeatherKind.Clear);
            _turnStartedAt = -1f;
            _abyss = 0f;
        }

        /// <summary>
        /// Call once when done; afterwards, quitting no longer triggers Restore.
        /// </summary>
        public void Dispose()
        {
            Restore();
            Application.quitting -= Restore;
        }
    }
}
