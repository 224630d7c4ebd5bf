/*
 * Turns a nearest-first list of fire positions into flame effects and positional crackle audio
 * each time Present is called. Fires are keyed by their floored world cell, so a flame lasts
 * across calls while its cell stays wanted, and flames no longer wanted are stopped. Present then
 * passes the same list to Hear. Hear assigns a fixed pool of looping 3D AudioSources, built once
 * in Create, to the closest cells and fades their gains in and out. The crackle clip is
 * synthesized once and shared by every instance through a static field.
 */
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Shows a flame at each of the nearest fires within FireRadius (at most
    /// MaxFires) and keeps a small pool of looping crackle voices on the
    /// nearest fires within CrackleRadius. Present(fires) expects a
    /// nearest-first list; everything past the caps stays dark.
    /// </summary>
    public sealed class IxdeZaFireDressing : MonoBehaviour
    {
        /// <summary>
        /// Caps and radii in world units. Create replaces the whole struct with Default when
        /// MaxFires is zero or negative, so a default-constructed Limits gets 12 fires within 40
        /// and 3 crackles within 14.
        /// </summary>
        public struct Limits
        {
            public int MaxFires;
            public float FireRadius;
            public int MaxCrackles;
            public float CrackleRadius;

            public static Limits Default => new Limits
            {
                MaxFires = 12,
                FireRadius = 40f,
                MaxCrackles = 3,
                CrackleRadius = 14f,
            };
        }

        /// <summary>
        /// Live flame handles keyed by floored cell. Entries survive between Present calls, so a
        /// fire still in range keeps its running effect instead of restarting it.
        /// </summary>
        private readonly Dictionary<Vector3Int, VfxHandle> _flames = new Dictionary<Vector3Int, VfxHandle>();
        /// <summary>
        /// Cells accepted during the current Present. It is rebuilt every call and used to find the
        /// flames that must be stopped.
        /// </summary>
        private readonly HashSet<Vector3Int> _wanted = new HashSet<Vector3Int>();
        /// <summary>
        /// Scratch list of keys to stop, needed because _flames cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Vector3Int> _drop = new List<Vector3Int>();
        private const float CrackleGain = 0.7f;
        /// <summary>
        /// Voice pool, kept index-aligned with _crackleCells (a voice's assigned cell, or null when
        /// free) and _crackleGains (its current faded gain). All three stay empty in batch mode or
        /// when MaxCrackles is zero, and Hear then returns at once.
        /// </summary>
        private AudioSource[] _crackles = new AudioSource[0];
        private Vector3Int?[] _crackleCells = new Vector3Int?[0];
        private float[] _crackleGains = new float[0];
        private Limits _limits;
        /// <summary>
        /// Built by the first Create that needs audio, then reused by every later instance.
        /// </summary>
        private static AudioClip _clip;
        private VfxSystem _vfx;
        private const int Rate = 22050;

        public int FlameCount => _flames.Count;
        /// <summary>
        /// Counts voices whose gain was above zero after the last Hear, including voices that are
        /// still fading out.
        /// </summary>
        public int CrackleCount { get; private set; }
        public IEnumerable<AudioSource> CrackleSources => _crackles;

        public static IxdeZaFireDressing Create(
            Transform parent,
            Limits limits)
        {
            if (limits.MaxFires <= 0)
            {
                limits = Limits.Default;
            }
            var root = new GameObject(nameof(IxdeZaFireDressing));
            root.transform.SetParent(parent, false);
            var dressing = root.AddComponent<IxdeZaFireDressing>();
            dressing._limits = limits;
            // Batch mode gets no voices, so no clip is synthesized there.
            if (!Application.isBatchMode && limits.MaxCrackles > 0)
            {
                if (_clip is null)
                {
                    _clip = SynthesizeCrackle();
                }
                dressing._crackles = new AudioSource[limits.MaxCrackles];
                dressing._crackleCells = new Vector3Int?[limits.MaxCrackles];
                dressing._crackleGains = new float[limits.MaxCrackles];
                for (var i = 0; i < limits.MaxCrackles; i++)
                {
                    var child = new GameObject("FireCrackle" + i);
                    child.transform.SetParent(root.transform, false);
                    var source = child.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = true;
                    source.clip = _clip;
                    source.spatialBlend = 1f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.minDistance = 1.5f;
                    // With linear rolloff the voice is silent at CrackleRadius, the same distance
                    // beyond which Hear stops assigning voices.
                    source.maxDistance = limits.CrackleRadius;
                    source.dopplerLevel = 0f;
                    // Spreads voice pitches so they don't sound identical: voice 0 plays at 0.94,
                    // voice 1 at 1.00 and voice 2 at 1.06.
                    source.pitch = 0.94f + 0.06f * i;
                    // Bound at zero gain here; Hear binds it again with the faded gain on every
                    // call.
                    IxdeZaAudioChannel.Bind(
                        source,
                        IxdeZaAudioGroup.Effects,
                        0f);
                    dressing._crackles[i] = source;
                }
            }
            return dressing;
        }

        /// <summary>
        /// The list must be sorted nearest-first by squared distance, because the loop breaks at
        /// the first entry beyond FireRadius and would skip any in-range fires after it.
        /// </summary>
        public void Present(List<(float distSq, Vector3 pos)> fires)
        {
            _wanted.Clear();
            if (_vfx == null)
            {
                _vfx = VfxSystem.Shared;
            }
            // With FireRadius 40, r2 is 1600: a fire at distSq 1600 is included, and one at
            // 1600.01 ends the loop.
            var r2 = _limits.FireRadius * _limits.FireRadius;
            for (var i = 0; i < fires.Count && _wanted.Count < _limits.MaxFires; i++)
            {
                if (fires[i].distSq > r2)
                {
                    break;
                }
                // Fires in the same floored cell collapse to one key. Fires at (3.2,0,5.9) and
                // (3.8,0,5.1) both map to (3,0,5), so only the first gets a flame and counts
                // toward MaxFires.
                var key = Vector3Int.FloorToInt(fires[i].pos);
                // A new effect starts only for a cell first seen in this call that has no handle,
                // or whose handle the system reports dead; live flames are left running.
                if (_wanted.Add(key)
                    && (!_flames.TryGetValue(key, out var handle)
                        || !_vfx.IsAlive(handle)))
                {
                    var h = _vfx.Play(
                        "hearth_fire",
                        fires[i].pos + FlameOffset, Quaternion.identity);
                    // An invalid handle is not stored, so the cell is tried again on the next
                    // Present.
                    if (h.IsValid)
                    {
                        _flames[key] = h;
                    }
                    else
                    {
                        _flames.Remove(key);
                    }
                }
            }
            _drop.Clear();
            foreach (var kv in _flames)
            {
                if (!_wanted.Contains(kv.Key))
                {
                    _drop.Add(kv.Key);
                }
            }
            for (var i = 0; i < _drop.Count; i++)
            {
                _vfx.Stop(_flames[_drop[i]]);
                _flames.Remove(_drop[i]);
            }
            // Crackle audio reads the same list but applies its own radius and voice cap.
            Hear(fires);
        }

        /// <summary>
        /// Cells of the nearest fires within CrackleRadius, at most one per
        /// crackle voice, in the same nearest-first order as the flames.
        /// </summary>
        private readonly HashSet<Vector3Int> _heard = new HashSet<Vector3Int>();

        /// <summary>
        /// Each call moves the fades forward by one frame's unscaled delta, so fades only progress
        /// while Present keeps being called.
        /// </summary>
        private void Hear(List<(float distSq, Vector3 pos)> fires)
        {
            if (_crackles.Length == 0)
            {
                return;
            }
            _heard.Clear();
            var r2 = _limits.CrackleRadius * _limits.CrackleRadius;
            for (var i = 0; i < fires.Count && _heard.Count < _crackles.Length; i++)
            {
                if (fires[i].distSq > r2)
                {
                    break;
                }
                _heard.Add(Vector3Int.FloorToInt(fires[i].pos));
            }
            // Releases voices whose cell is no longer heard; their gain then fades toward zero
            // below.
            for (var i = 0; i < _crackles.Length; i++)
            {
                if (_crackleCells[i] != null && !_heard.Contains(_crackleCells[i].Value))
                {
                    _crackleCells[i] = null;
                }
            }
            // A cell that already holds a voice keeps it, so a continuing fire is not reassigned.
            foreach (var cell in _heard)
            {
                var lit = false;
                for (var i = 0; i < _crackles.Length; i++)
                {
                    if (_crackleCells[i] == cell)
                    {
                        lit = true;
                        break;
                    }
                }
                if (lit)
                {
                    continue;
                }
                for (var i = 0; i < _crackles.Length; i++)
                {
                    // A voice is reused only once it is free and has faded to 0.05 or below, so it
                    // is never moved while still audible. If no voice qualifies, the cell stays
                    // silent until a later call.
                    if (_crackleCells[i] == null && _crackleGains[i] <= 0.05f)
                    {
                        _crackleCells[i] = cell;
                        // Places the voice at the horizontal centre of the cell, 0.8 above its
                        // floor.
                        _crackles[i].transform.position = cell + new Vector3(0.5f, 0.8f, 0.5f);
                        break;
                    }
                }
            }
            var heard = 0;
            var dt = Time.unscaledDeltaTime;
            for (var i = 0; i < _crackles.Length; i++)
            {
                var s = _crackles[i];
                var target = _crackleCells[i] != null ? CrackleGain : 0f;
                // Gain changes at 1.5 per second: rising from 0 to 0.7 takes about 0.47 s, and
                // falling back to the 0.05 reuse threshold takes about 0.43 s.
                _crackleGains[i] = Mathf.MoveTowards(_crackleGains[i], target, dt * 1.5f);
                IxdeZaAudioChannel.Bind(
                    s,
                    IxdeZaAudioGroup.Effects,
                    _crackleGains[i]);
                if (_crackleGains[i] > 0f)
                {
                    if (!s.isPlaying)
                    {
                        // Starts each voice at a random sample so voices sharing the one clip
                        // don't play in phase.
                        s.timeSamples = Random.Range(0, _clip.samples);
                        s.Play();
                    }
                    heard++;
                }
                else if (s.isPlaying)
                {
                    s.Stop();
                }
            }
            CrackleCount = heard;
        }

        /// <summary>
        /// Stops every tracked flame and silences every voice. _vfx can only be null if Present
        /// never ran, and in that case _flames is empty.
        /// </summary>
        public void Clear()
        {
            if (_vfx != null)
            {
                foreach (var kv in _flames)
                {
                    _vfx.Stop(kv.Value);
                }
            }
            _flames.Clear();
            foreach (var s in _crackles)
            {
                if (s != null)
                {
                    s.Stop();
                }
            }
        }

        /// <summary>
        /// Disabling the object stops all flames and crackles.
        /// </summary>
        private void OnDisable() => Clear();

        /// <summary>
        /// Raises each flame 0.27 above the fire position passed to Present.
        /// </summary>
        public static readonly Vector3 FlameOffset = new Vector3(0f, 0.27f, 0f);

        /// <summary>
        /// The fixed seed makes every call with the same arguments return identical samples, and
        /// the output is built to loop without a seam.
        /// </summary>
        public static float[] SynthesizeCrackleSamples(float seconds = 4f, int rate = 22050)
        {
            // At the defaults, 4 s at 22050 Hz gives 88200 samples; n is never below 1.
            var n = Mathf.Max(1, (int)(seconds * rate));
            var pcm = new float[n];
            var rng = new System.Random(20261126);
            // Steady body: low-passed noise with a slow tremolo.
            var lag = rate / 2;
            var body = new float[n + lag];
            var hold = 0f;
            var acc = 0f;
            for (var i = 0; i < body.Length; i++)
            {
                // hold is a leaky sum of noise, and acc follows it through a one-pole smoother,
                // which removes the harshest high frequencies.
                hold = hold * 0.995f + ((float)rng.NextDouble() * 2f - 1f) * 0.06f;
                acc += (hold - acc) * 0.08f;
                // Gives three tremolo cycles per clip length, swinging the level between 0.5 and
                // 1.0.
                var wobble = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * i / n * 3f);
                body[i] = acc * 0.55f * wobble;
            }
            for (var i = 0; i < n; i++)
            {
                var v = body[i];
                if (i < lag)
                {
                    // Wrap-crossfade FROM the body's own tail back into its head.
                    var w = (float)i / lag;
                    // At i=0 the sample is entirely body[n], the value that would follow the
                    // clip's last sample, so there is no jump at the loop point.
                    v = body[i] * w + body[n + i] * (1f - w);
                }
                pcm[i] = v;
            }
            // At 4 s this gives 56 bursts.
            var bursts = (int)(seconds * 14f);
            for (var i = 0; i < bursts; i++)
            {
                var start = rng.Next(n);
                // About 12% of bursts are heavier pulses; the rest are short clicks.
                var pulse = rng.NextDouble() < 0.12;
                var amp = pulse ? 0.35f + 0.25f * (float)rng.NextDouble() : 0.06f + 0.16f * (float)rng.NextDouble();
                // At 22050 Hz a pulse lasts about 771 samples, and a click lasts between about 132
                // and 352.
                var window = (int)(rate * (pulse ? 0.035f : 0.006f + 0.01f * (float)rng.NextDouble()));
                var decay = pulse ? 0.012f : 0.003f;
                var previous = 0f;
                for (var d = 0; d < window; d++)
                {
                    var noise = (float)rng.NextDouble() * 2f - 1f;
                    // Pulses mix noise with the previous noise value for a softer sound; clicks
                    // take the difference for a sharper one.
                    var shaped = pulse ? noise * 0.6f + previous * 0.4f : noise - previous;
                    previous = noise;
                    // The envelope is e^(-t/decay), with t in seconds from the start of the burst.
                    var envelope = Mathf.Exp(-d / (float)rate / decay);
                    // The index wraps modulo n, so a burst near the end spills into the start and
                    // the loop stays seamless.
                    pcm[(start + d) % n] += amp * envelope * shaped;
                }
            }
            for (var i = 0; i < n; i++)
            {
                pcm[i] = Mathf.Clamp(pcm[i], -0.95f, 0.95f);
            }
            return pcm;
        }

        private static AudioClip SynthesizeCrackle()
        {
            var pcm = SynthesizeCrackleSamples(4f, Rate);
            // Creates a mono, non-streamed clip at Rate and fills it with the samples.
            var clip = AudioClip.Create("Fire crackle", pcm.Length, 1, Rate, false);
            clip.SetData(pcm, 0);
            return clip;
        }
    }
}
