/*
 * Each LateUpdate first eases the audio gains, then keeps up to MaxFlakes particle positions in a
 * cylinder around the camera and hands them to a VfxCubeRenderer as one instance group. The live
 * count follows the larger of Weight and Vision times Density, so either share alone can fill the
 * air. Growing appends at the end of the arrays, and shrinking just lowers the count. On first
 * enable, outside batch mode, four mono clips are synthesized at Rate and played through child
 * AudioSources whose gains move toward targets set by Weight and Vision. One shared xorshift state
 * drives spawning, flake phases and groan timing, while each noise synthesizer seeds its own local
 * generator, so the clips are identical every run.
 */
using System;
using System.Collections.Generic;
using IxdeZa.UI;
using IxdeZa.Vfx;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The Abyss's ambience below ground: drifting flakes and glowing spores around the camera, plus a
    /// synthesized hum, heartbeat, whispers and occasional groans.
    ///
    /// Weight is the depth share (0 to 1). Vision is a separate 0 to 1 share for having glimpsed the
    /// Abyss; it drives the heartbeat and its pitch.
    /// </summary>
    public sealed class IxdeZaAbyssAmbience : MonoBehaviour
    {
        /// <summary>
        /// Sizes _flakes and _phase; the target can never exceed it because glow and Density are
        /// both clamped to 0..1. For example, Weight 0.5 with Density 1 gives RoundToInt(520 * 0.5)
        /// = 260 flakes.
        /// </summary>
        public const int MaxFlakes = 520;
        /// <summary>
        /// Radius is the horizontal reach and Above/Below the vertical band around the camera; a
        /// flake leaving this volume is respawned.
        /// </summary>
        public const float Radius = 16f;
        public const float Above = 9f;
        public const float Below = 4f;
        /// <summary>
        /// Sample rate for every synthesized clip; sample counts below are seconds times this.
        /// </summary>
        private const int Rate = 22050;

        public float Weight { get; set; }
        public float Density { get; set; } = 1f;
        public float Light { get; set; } = 1f;
        public float Vision { get; set; }
        public Func<Camera> CameraSource { get; set; }
        public int LiveFlakes => _count;

        private VfxCubeRenderer _renderer;
        private readonly List<VfxCubeRenderer.Instance> _instances = new List<VfxCubeRenderer.Instance>();
        /// <summary>
        /// A single draw group with a null texture array starting at instance 0; its count is
        /// refreshed each frame before Draw.
        /// </summary>
        private readonly List<Texture2DArray> _groups = new List<Texture2DArray> { null };
        private readonly List<int> _starts = new List<int> { 0 };
        private readonly List<int> _counts = new List<int> { 0 };
        /// <summary>
        /// Only the first _count entries are live; entries past it are stale and are overwritten
        /// when the count grows.
        /// </summary>
        private readonly Vector3[] _flakes = new Vector3[MaxFlakes];
        private readonly float[] _phase = new float[MaxFlakes];
        private int _count;
        /// <summary>
        /// Must be nonzero, since xorshift keeps a zero state at zero forever.
        /// </summary>
        private uint _random = 0x9E3779B9u;

        AudioSource _hum, _heart, _whisper, _groan;
        AudioClip _humClip, _heartClip, _whisperClip, _groanClip;
        /// <summary>
        /// The first groan check comes 8 seconds after audio begins updating.
        /// </summary>
        float _humGain, _heartGain, _whisperGain, _nextGroan = 8f;

        private void OnEnable()
        {
            // Recreated on every enable because OnDisable disposes it.
            if (_renderer == null) _renderer = new VfxCubeRenderer();
            // _hum survives disable, so sources and clips are built once; in batch mode it stays
            // null and Audio returns early.
            if (_hum == null && !Application.isBatchMode) StartAudio();
        }

        private void OnDisable()
        {
            // Zeroing the count makes the next enable respawn every flake around the current
            // camera.
            _renderer?.Dispose(); _renderer = null; _count = 0;
        }

        private float Next01()
        {
            _random ^= _random << 13;
            _random ^= _random >> 17;
            _random ^= _random << 5;
            // The low 24 bits over 2^24 give a value in [0, 1) that never reaches 1.
            return (_random & 0xFFFFFF) / 16777216f;
        }

        private void LateUpdate()
        {
            // Capping the step at 0.1 s keeps a frame hitch from teleporting flakes or jumping
            // gains.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Runs before the early return, so the sound keeps going with no camera or no flakes.
            Audio(dt);
            Camera camera = CameraSource != null ? CameraSource() : Camera.main;
            float glow = Mathf.Clamp01(Mathf.Max(Weight, Vision));
            int target = IxdeZaAbyssDiagnostics.Off("flakes") ? 0
                : Mathf.RoundToInt(MaxFlakes * glow * Mathf.Clamp01(Density));
            // Resetting to zero here means the next drawable frame spawns a fresh cloud instead of
            // reusing positions left behind.
            if (camera == null || _renderer == null || !_renderer.IsSupported || target <= 0)
            {
                _count = 0; return;
            }

            Vector3 eye = camera.transform.position;
            // Top up new flakes around the camera as the target count grows.
            while (_count < target)
            {
                _flakes[_count] = Spawn(eye, Next01());
                _phase[_count] = Next01() * 6.283f;
                _count++;
            }
            // Shrinking keeps the lowest indices, so the every-fifth spore pattern is preserved.
            if (_count > target) _count = target;

            _instances.Clear();
            float time = Time.time;
            float light = Mathf.Clamp01(Light);
            for (int i = 0; i < _count; i++)
            {
                // Every fifth flake is a spore: rendered glowing and pulsing, and rising instead of falling.
                bool spore = (i % 5) == 0;
                Vector3 p = _flakes[i];
                // Flakes fall at 0.55 units/s and spores rise at 0.9, each swaying sideways on its
                // own phase.
                Vector3 drift = new Vector3(
                    0.35f * Mathf.Sin(time * 0.8f + _phase[i]),
                    spore ? 0.9f : -0.55f,
                    0.25f * Mathf.Cos(time * 0.6f + _phase[i])) * dt;
                p += drift;
                float dx = p.x - eye.x, dz = p.z - eye.z;
                // Squared horizontal distance avoids a square root. Respawned spores enter near
                // the bottom of the band and flakes near the top, the sides they move away from.
                if (p.y < eye.y - Below || p.y > eye.y + Above || dx * dx + dz * dz > Radius * Radius)
                    p = Spawn(eye, spore ? 0f : 1f);
                _flakes[i] = p;
                // Spores pulse between 0.2 and 1.0, so Scale.w spans 0.44 to 2.2; plain flakes
                // carry 0.
                float pulse = spore ? 0.6f + 0.4f * Mathf.Sin(time * 7f + _phase[i] * 3f) : 0f;
                _instances.Add(new VfxCubeRenderer.Instance
                {
                    PositionLight = new Vector4(p.x, p.y, p.z, spore ? 1f : light),
                    Rotation = Quaternion.Euler(_phase[i] * 57f, time * 40f + _phase[i] * 30f, 0f),
                    Scale = spore ? new Vector4(0.05f, 0.05f, 0.05f, 2.2f * pulse) : new Vector4(0.07f, 0.012f, 0.07f, 0f),
                    UvRect = new Vector4(0f, 0f, 1f, 1f),
                    Tint = spore ? new Vector4(1f, 0.42f, 0.12f, 1f) : new Vector4(0.32f, 0.29f, 0.3f, 1f),
                    Slices = new Vector4(-1f, -1f, -1f, 0f),
                });
            }
            _counts[0] = _instances.Count;
            // A 36 x 17 x 36 box: the cylinder's 32 x 13 extent plus 4 on each axis.
            Bounds bounds = new Bounds(eye, new Vector3(Radius * 2f, Above + Below, Radius * 2f) + Vector3.one * 4f);
            _renderer.Draw(_instances, _groups, _starts, _counts, bounds, null, 0, false);
        }

        private Vector3 Spawn(Vector3 eye, float heightShare)
        {
            float angle = Next01() * Mathf.PI * 2f;
            // The square root spreads points evenly over the disc's area. The 0.02 floor keeps
            // spawns at least about 2.26 units (sqrt(0.02) * 16) from the camera.
            float distance = Mathf.Sqrt(Mathf.Lerp(0.02f, 1f, Next01())) * Radius;
            // Shares of 1 or more land in the top tenth of the band and 0 or less in the bottom
            // tenth. Other values, such as the random share from the initial top-up, place the
            // flake at that exact fraction.
            float y = Mathf.Lerp(eye.y - Below, eye.y + Above,
                heightShare >= 1f ? 1f - Next01() * 0.1f : heightShare <= 0f ? Next01() * 0.1f : heightShare);
            return new Vector3(eye.x + Mathf.Cos(angle) * distance, y, eye.z + Mathf.Sin(angle) * distance);
        }

        private void StartAudio()
        {
            _humClip = SynthesizeHum();
            _heartClip = SynthesizeHeartbeat();
            _whisperClip = SynthesizeWhispers();
            _groanClip = SynthesizeGroan();
            // The three looping sources start playing at once, at gain 0; the groan is one-shot
            // and started by Audio.
            _hum = MakeSource("Abyss hum", _humClip, true);
            _heart = MakeSource("Abyss heartbeat", _heartClip, true);
            _whisper = MakeSource("Abyss whispers", _whisperClip, true);
            _groan = MakeSource("Abyss groan", _groanClip, false);
        }

        private AudioSource MakeSource(string name, AudioClip clip, bool loop)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            // A spatialBlend of 0 plays the sound fully 2D, independent of where the holder sits.
            source.clip = clip; source.loop = loop; source.playOnAwake = false; source.spatialBlend = 0f;
            IxdeZaAudioChannel.Bind(source, IxdeZaAudioGroup.Sfx, 0f);
            if (loop) source.Play();
            return source;
        }

        private void Audio(float dt)
        {
            if (_hum == null) return;
            float weight = Mathf.Clamp01(Weight), vision = Mathf.Clamp01(Vision);
            // Gains are rate-limited. The hum climbs at most 0.25 per second, so reaching its full
            // 0.57 target takes about 2.3 s.
            _humGain = Mathf.MoveTowards(_humGain, 0.32f * weight + 0.25f * vision, dt * 0.25f);
            _heartGain = Mathf.MoveTowards(_heartGain, 0.75f * vision, dt * 0.8f);
            _whisperGain = Mathf.MoveTowards(_whisperGain, 0.06f * weight + 0.40f * vision, dt * 0.4f);
            IxdeZaAudioChannel.Bind(_hum, IxdeZaAudioGroup.Sfx, _humGain);
            IxdeZaAudioChannel.Bind(_heart, IxdeZaAudioGroup.Sfx, _heartGain);
            IxdeZaAudioChannel.Bind(_whisper, IxdeZaAudioGroup.Sfx, _whisperGain);
            // At full Vision the pitch is 1.35, shortening the 2 s heartbeat loop to about 1.48 s.
            _heart.pitch = 1f + 0.35f * vision;
            _nextGroan -= dt;
            if (_nextGroan <= 0f)
            {
                // The timer is rescheduled 14 to 30 s ahead even when no groan plays, so a skipped
                // slot is not retried early.
                _nextGroan = 14f + 16f * Next01();
                if (weight > 0.4f && !_groan.isPlaying)
                {
                    _groan.pitch = 0.8f + 0.35f * Next01();
                    IxdeZaAudioChannel.Bind(_groan, IxdeZaAudioGroup.Sfx, 0.35f * weight);
                    _groan.Play();
                }
            }
        }

        private static AudioClip SynthesizeHum()
        {
            // 8 s is 176,400 samples. 55, 55.25, 82.5 and 0.25 Hz all finish whole cycles in 8 s,
            // so the drone joins cleanly when looped.
            int length = Rate * 8; float[] samples = new float[length];
            float low = 0f, groan = 0f; uint random = 12345u;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / Rate;
                // A low 55 Hz drone beating against 55.25 Hz, with a slowly modulated fifth above.
                float drone = 0.32f * Mathf.Sin(2 * Mathf.PI * 55f * t) + 0.26f * Mathf.Sin(2 * Mathf.PI * 55.25f * t)
                            + 0.12f * Mathf.Sin(2 * Mathf.PI * 82.5f * t + 0.5f * Mathf.Sin(2 * Mathf.PI * 0.25f * t));
                random ^= random << 13; random ^= random >> 17; random ^= random << 5;
                // The low 16 bits are mapped to [-1, 1).
                float noise = (random & 0xFFFF) / 32768f - 1f;
                // Two cascaded one-pole low-pass filters turn white noise into a rumble, which the
                // mix scales by 2.4.
                low += (noise - low) * 0.012f; groan += (low - groan) * 0.05f;
                float tremolo = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * t / 8f);
                samples[i] = (drone * 0.5f + groan * 2.4f) * tremolo * 0.6f;
            }
            // 1102 samples is about 50 ms faded in and out at each end to soften the loop seam of
            // the filtered noise.
            Fade(samples, 1102);
            return Clip("Abyss hum", samples);
        }

        private static AudioClip SynthesizeHeartbeat()
        {
            int length = Rate * 2; float[] samples = new float[length];
            void Thump(float at, float gain)
            {
                int start = (int)(at * Rate);
                // Each thump lasts 3675 samples (about 0.167 s) and is cut short at the clip end.
                for (int k = 0; k < 3675 && start + k < length; k++)
                {
                    float t = k / (float)Rate;
                    // The attack ramps to full within 2.5 ms (1/400 s), then decays exponentially.
                    float envelope = Mathf.Exp(-t * 26f) * Mathf.Clamp01(t * 400f);
                    // The thump's pitch glides from 48 Hz down to about 38 Hz over its length.
                    float pitch = 48f - 60f * t;
                    samples[start + k] += gain * envelope * Mathf.Sin(2 * Mathf.PI * pitch * t);
                }
            }
            // Two double beats in the 2 s loop: a loud beat, then a softer one 0.28 s later,
            // repeated after 1 s.
            Thump(0.05f, 0.9f); Thump(0.33f, 0.6f);
            Thump(1.05f, 0.9f); Thump(1.33f, 0.6f);
            return Clip("Abyss heartbeat", samples);
        }

        private static AudioClip SynthesizeWhispers()
        {
            int length = Rate * 9; float[] samples = new float[length];
            uint random = 98765u;
            float band1 = 0f, band2 = 0f, modulateState = 0f;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / Rate;
                random ^= random << 13; random ^= random >> 17; random ^= random << 5;
                float noise = (random & 0xFFFF) / 32768f - 1f;
                // Noise through a two-stage filter with a wobbling cutoff, differentiated, then shaped
                // into swells with a fast amplitude wobble.
                float cut = 0.1f + 0.07f * Mathf.Sin(2 * Mathf.PI * 1.7f * t) + 0.04f * Mathf.Sin(2 * Mathf.PI * 4.3f * t + 1f);
                band1 += (noise - band1) * cut;
                band2 += (band1 - band2) * cut;
                // Differencing successive filter outputs boosts the higher parts of the filtered
                // noise.
                float differentiated = band2 - modulateState;
                modulateState = band2;
                // Each 3 s cycle is a 1.9 s sine swell followed by 1.1 s of silence; 9 s holds
                // exactly three cycles.
                float swell = Mathf.Repeat(t, 3f);
                float envelope = swell < 1.9f ? Mathf.Sin(Mathf.PI * swell / 1.9f) : 0f;
                float wobble = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 5.5f * t + Mathf.Sin(2 * Mathf.PI * 0.9f * t) * 2f);
                samples[i] = differentiated * 9f * envelope * wobble * 0.35f;
            }
            Fade(samples, 1102);
            return Clip("Abyss whispers", samples);
        }

        private static AudioClip SynthesizeGroan()
        {
            // Integer math: 22050 * 32 / 10 = 70,560 samples, exactly 3.2 s.
            int length = Rate * 32 / 10; float[] samples = new float[length];
            float phase = 0f, low = 0f; uint random = 4242u;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / Rate;
                // The pitch falls from 70 to 38 Hz. Accumulating phase keeps the glide free of
                // clicks, which computing sin(2π·hz·t) directly would not.
                float hz = Mathf.Lerp(70f, 38f, t / 3.2f);
                phase += 2f * Mathf.PI * hz / Rate;
                random ^= random << 13; random ^= random >> 17; random ^= random << 5;
                float noise = (random & 0xFFFF) / 32768f - 1f;
                low += (noise - low) * 0.03f;
                // The squared sine envelope is zero at both ends, so this one-shot clip needs no
                // Fade.
                float env = Mathf.Sin(Mathf.PI * t / 3.2f);
                float tone = Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 2.01f) + 0.2f * Mathf.Sign(Mathf.Sin(phase * 0.5f));
                samples[i] = (tone * 0.35f + low * 1.5f) * env * env * 0.6f;
            }
            return Clip("Abyss groan", samples);
        }

        private static void Fade(float[] samples, int length)
        {
            // Linear ramps at both ends; on a clip shorter than twice the length, the two ramps
            // overlap and multiply.
            for (int i = 0; i < length && i < samples.Length; i++)
            { float gain = i / (float)length; samples[i] *= gain; samples[samples.Length - 1 - i] *= gain; }
        }

        private static AudioClip Clip(string name, float[] samples)
        {
            // One channel, not streamed; all samples are written immediately afterwards.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private void OnDestroy()
        {
            _renderer?.Dispose(); _renderer = null;
            // Clips are destroyed explicitly; the sources go with their child holders.
            foreach (AudioClip clip in new[] { _humClip, _heartClip, _whisperClip, _groanClip })
                if (clip != null) Destroy(clip);
        }
    }
}
