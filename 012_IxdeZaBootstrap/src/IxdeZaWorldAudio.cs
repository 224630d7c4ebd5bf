/*
 * Plays the looping world ambience, the rain and the one-shot portal cues for the current
 * dimension. Initialize builds the clips and child AudioSources once and is skipped in batch mode.
 * Every other method treats a non-null _cue as the sign that setup ran. SynchronizeDimension
 * alternates between two ambience sources so Update can fade the old one out while the new one
 * fades in. Update polls ExposureProbe every 0.4 s, eases the wind and rain gains in unscaled time
 * and applies them through IxdeZaAudioChannel.Bind. OnDisable silences and resets everything, and
 * OnDestroy frees the clips.
 */
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaWorldAudio : MonoBehaviour
    {
        private AudioClip _ground;
        private AudioClip _sky;
        private AudioClip _travel;
        private AudioClip _failure;
        private AudioClip _rainClip;
        private readonly AudioSource[] _ambience = new AudioSource[2];
        private readonly float[] _gains = new float[2];
        private AudioSource _rain;
        private AudioSource _cue;
        private ContentKey _dimension;
        private int _active;
        private float _rainGain;
        private float _lastFailure = float.NegativeInfinity;
        public AudioClip PortalLoop { get; private set; }
        public const float GroundWindGain = 0.16f;
        public const float SkyWindGain = 0.22f;
        const float ExposureInterval = 0.4f;
        float _exposure, _exposureTarget;
        float _nextExposureProbe;
        bool _highSky;
        public System.Func<float> ExposureProbe { get; set; }
        public float WeatherWind { get; set; }
        public const float RainGain = 0.3f;
        public float RainLevel { get; set; }
        public float RainGainNow { get { return _rainGain; } }
        public float Exposure { get { return _exposure; } }
        public float AmbienceGain(int index) { return _gains[index]; }
        /// <summary>
        /// A roofed spot gives 0 and a NaN drop gives full exposure 1. Otherwise exposure ramps
        /// linearly from a drop of 6 to 30: a drop of 18 gives (18-6)/24 = 0.5, and anything under
        /// 6 clamps to 0.
        /// </summary>
        public static float ExposureFromClearance(float deepestDrop, bool roofed)
        {
            if (roofed) return 0;
            if (float.IsNaN(deepestDrop)) return 1;
            return Mathf.Clamp01((deepestDrop - 6) / 24);
        }

        public void Initialize()
        {
            if (_cue != null || Application.isBatchMode) return;
            _ground = IxdeZaAudioClips.CreateWind("Ground breeze", 14, 0.2f, 4211);
            _sky = IxdeZaAudioClips.CreateWind("High sky wind", 17, 0.45f, 9173);
            PortalLoop = IxdeZaAudioClips.Create("Portal resonance", 4, 96, 0.15f, true);
            _travel = IxdeZaAudioClips.Create("Portal crossing", 0.65f, 320, 0.4f, false);
            _failure = IxdeZaAudioClips.Create("Portal rejected", 0.12f, 100, 0.1f, false);
            for (int i = 0; i < 2; i++) _ambience[i] = CreateSource("Dimension ambience " + i, true, IxdeZaAudioGroup.HeardWorld);
            _rainClip = IxdeZaAudioClips.CreateRain("Rain", 8, 5521);
            _rain = CreateSource("Rain", true, IxdeZaAudioGroup.HeardWorld);
            _rain.clip = _rainClip;
            _cue = CreateSource("Portal feedback", false, IxdeZaAudioGroup.Interface);
        }

        AudioSource CreateSource(string name, bool loop, IxdeZaAudioGroup group)
        {
            var owner = new GameObject(name);
            owner.transform.SetParent(transform, false);
            var source = owner.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = loop; source.spatialBlend = 0;
            // One-shot sources get a fixed gain of 0.75. Looping sources start silent until Update
            // binds their faded gain.
            IxdeZaAudioChannel.Bind(source, group, loop ? 0 : 0.75f);
            return source;
        }

        public void SynchronizeDimension(ContentKey dimension, bool highSky)
        {
            // A repeated call with the same dimension does nothing, so a crossfade already under
            // way is not restarted.
            Initialize(); if (_cue == null || _dimension == dimension) return;
            _dimension = dimension; _highSky = highSky;
            // Exposure restarts from zero, and the probe runs again on the next Update.
            _exposure = _exposureTarget = 0; _nextExposureProbe = 0;
            // This toggles _active between 0 and 1. The previous source keeps playing until Update
            // has faded it to zero.
            _active = 1 - _active;
            var source = _ambience[_active];
            source.clip = highSky ? _sky : _ground;
            source.Play();
        }

        void Update()
        {
            if (_cue == null) return;
            if (Time.unscaledTime >= _nextExposureProbe)
            {
                _nextExposureProbe = Time.unscaledTime + ExposureInterval;
                _exposureTarget = ExposureProbe == null
                    ? 0 : Mathf.Clamp01(ExposureProbe());
            }
            // Exposure rises at 0.5 per second and falls at 0.33 per second, so going from 0 to 1
            // takes 2 s and falling back takes about 3 s.
            _exposure = Mathf.MoveTowards(_exposure, _exposureTarget,
                Time.unscaledDeltaTime * (_exposureTarget > _exposure ? 0.5f : 0.33f));
            // Weather wind acts as a floor under exposure. For example, on the ground with
            // exposure 0.2 and WeatherWind 0.5, the target is 0.16 * 0.5 = 0.08.
            float target = (_highSky ? SkyWindGain : GroundWindGain) *
                Mathf.Max(_exposure, Mathf.Clamp01(WeatherWind));
            for (int i = 0; i < 2; i++)
            {
                _gains[i] = Mathf.MoveTowards(_gains[i], i == _active && _dimension.IsValid ? target : 0, Time.unscaledDeltaTime * 0.2f);
                IxdeZaAudioChannel.Bind(_ambience[i], IxdeZaAudioGroup.HeardWorld, _gains[i]);
                // Only the inactive source is stopped once it reaches zero. The active source
                // keeps playing even while silent.
                if (_gains[i] == 0 && i != _active) _ambience[i].Stop();
            }
            float rain = _dimension.IsValid
                ? RainGain * Mathf.Clamp01(RainLevel) : 0f;
            // Rain fades at 0.25 per second, so full rain at 0.3 is reached in 1.2 s.
            _rainGain = Mathf.MoveTowards(_rainGain, rain, Time.unscaledDeltaTime * 0.25f);
            IxdeZaAudioChannel.Bind(_rain, IxdeZaAudioGroup.HeardWorld, _rainGain);
            // A quiet still day does not hold the loop open at zero gain.
            if (_rainGain > 0f && !_rain.isPlaying) _rain.Play();
            else if (_rainGain == 0f && _rain.isPlaying) _rain.Stop();
        }

        public void PlayTravel(bool accepted)
        {
            Initialize(); if (_cue == null || !isActiveAndEnabled) return;
            // A rejection within 0.5 s of the last one is dropped. Accepted cues always play and
            // do not touch that window.
            if (!accepted && Time.unscaledTime - _lastFailure < 0.5f) return;
            if (!accepted) _lastFailure = Time.unscaledTime;
            // The single cue source means a new cue cuts off any cue still sounding.
            _cue.clip = accepted ? _travel : _failure;
            _cue.Play();
        }

        void OnDisable()
        {
            foreach (var source in _ambience) if (source != null) source.Stop();
            if (_cue != null) _cue.Stop();
            if (_rain != null) _rain.Stop();
            _rainGain = 0;
            // Clearing the dimension means the next SynchronizeDimension call, even with the
            // previous key, starts the ambience again.
            _dimension = default(ContentKey); _gains[0] = _gains[1] = 0;
            _exposure = _exposureTarget = 0;
        }

        void OnDestroy()
        {
            // These clips come from IxdeZaAudioClips in Initialize. Null checks cover the case
            // where Initialize never ran.
            foreach (var clip in new[] { _ground, _sky, PortalLoop, _travel, _failure, _rainClip })
                if (clip != null) Object.Destroy(clip);
        }
    }
}
