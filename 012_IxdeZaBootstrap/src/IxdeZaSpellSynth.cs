using System;
using Element = IxdeZa.Bootstrap.IxdeZaSpellSound.Element;
using Phase = IxdeZa.Bootstrap.IxdeZaSpellSound.Phase;

namespace IxdeZa.Bootstrap
{
    /// <summary>The generative sounds of magic: every Effect that Unweaving names has a
    /// synthesised voice, rendered from maths in a few milliseconds.
    ///
    /// Every sound is short, in-tune, and shaped like its meaning: a cast rises, a launch
    /// sweeps, an impact cracks and rings, a ward reverberates. Roughness for fire and thunder,
    /// bell partials for light and ice — because a timbre is what lets a player predict what a
    /// spell *does* from its sound alone, before the result seals.
    /// </summary>
    public static class IxdeZaSpellSynth
    {
        /// <summary>
        /// Every duration becomes a sample count at this rate. A 0.1 s tick is 2205 samples.
        /// </summary>
        public const int SampleRate = 22050;
        private const double TwoPi = 6283185307179586e-15;

        /// <summary>
        /// Each call returns a fresh buffer, scaled so its loudest sample is peak, then faded at
        /// both ends.
        /// </summary>
        public static float[] Render(Element element, Phase phase, float peak = 0.7f)
        {
            float[] s = phase switch
            {
                Phase.Cast => Cast(element),
                Phase.Launch => Launch(element),
                Phase.Impact => Impact(element),
                Phase.Pulse => Pulse(element),
                Phase.Tick => Tick(element),
                _ => Fizzle()
            };
            // Normalizing first means the edge fade can only lower samples, never push one past
            // peak.
            Normalize(s, peak);
            FadeEdges(s);
            return s;
        }

        private static float BaseTone(Element element) => element switch
        {
            Element.Fire => 220f,
            Element.Frost => 520f,
            Element.Light => 440f,
            Element.Wind => 300f,
            Element.Stone => 110f,
            Element.Ward => 262f, // C4 — the shield's own note
            Element.Lightning => 400f,
            Element.Physical => 180f,
            _ => 330f
        };

        /// <summary>Casting is building: a low note waking and rising in pitch over the cast,
        /// with a breath of the element's colour on top.</summary>
        private static float[] Cast(Element element)
        {
            const float seconds = 0.55f;
            float[] s = New(seconds);
            float f0 = BaseTone(element);
            double p = 0, p2 = 0, p3 = 0;
            // Offsetting the seed by the element gives each element its own breath noise, yet
            // every render is identical.
            var noise = new Noise(11u + (byte)element);
            var filter = new Bandpass();
            float breath = element is Element.Stone ? 0.35f : (element is Element.Fire or Element.Wind ? 0.55f : 0.22f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)SampleRate;
                float u = t / seconds;
                // By the end of the cast the note has risen to 1.9× its base, so Fire's 220 Hz
                // reaches 418 Hz.
                float rise = 1f + 0.9f * u * u; // the note climbs as the spell charges
                // The phase is accumulated rather than computed as sin(2πft), so the changing
                // pitch glides without phase jumps.
                p += TwoPi * f0 * rise / SampleRate;
                // The small detunes on the upper partials make them beat slowly against the
                // fundamental.
                p2 += TwoPi * f0 * 1.5 * rise * 1.003f / SampleRate;
                p3 += TwoPi * f0 * 2.0 * rise * 0.997f / SampleRate;
                float wake = Swell(u, 0.75f);
                float tone = (float)(Math.Sin(p) * 0.5 + Math.Sin(p2) * 0.3 + Math.Sin(p3) * 0.22);
                float tremolo = 0.75f + 0.25f * (float)Math.Sin(TwoPi * (7f + 9f * u) * t);
                // The breath's band centre sweeps from 500 Hz to 3100 Hz over the cast.
                float air = filter.Process(noise.Next(), 500f + 2600f * u, 2.2f, SampleRate);
                s[i] = wake * (tone * tremolo * 0.6f + air * breath);
                if (element == Element.Stone)
                {
                    s[i] += wake * 0.5f * (float)Math.Sin(TwoPi * 55f * t) * (0.6f + 0.4f * noise.Next());
                }
            }
            // Cold and light both *sparkle* as they form: sixteenth-note glints of the colour.
            if (element == Element.Frost || element == Element.Light)
            {
                // Seven pings land at random between 0.1 s and about 0.5 s.
                AddPings(s, 0.1f, seconds * 0.9f, 7, element == Element.Frost ? 2400f : 1300f, 2.2f, 0.25f, 97, 0.12f);
            }
            return s;
        }

        /// <summary>Launch is a sweep: noise riding a falling filter for the kinetic, the colour's
        /// own sweep for the others — fire roars, frost glitters away, lightning snaps.</summary>
        private static float[] Launch(Element element)
        {
            switch (element)
            {
                case Element.Fire:
                {
                    float[] s = Whoosh(0.5f, 1900f, 450f, 1.6f, 23, 0.9f);
                    AddThump(s, 0f, 85f, 50f, 0.12f, 0.8f);
                    AddCrackle(s, 0.02f, 0.5f, 60f, 31, 0.35f);
                    return s;
                }
                case Element.Frost:
                {
                    float[] s = Whoosh(0.35f, 5200f, 2600f, 1.2f, 41, 0.45f);
                    AddBell(s, 0f, new[] { 2093f, 2890f, 5420f }, 0.35f, 0.7f);
                    return s;
                }
                case Element.Lightning:
                {
                    float[] s = New(0.3f);
                    AddCrackle(s, 0f, 0.3f, 400f, 53, 1f);
                    AddThump(s, 0f, 140f, 70f, 0.08f, 0.5f);
                    return s;
                }
                case Element.Wind:
                case Element.Physical:
                    return Whoosh(0.32f, 2600f, 700f, 1.4f, 61, 0.9f);
                // Light, Ward, Stone and Arcane all launch with this warbling sweep.
                default:
                {
                    // A homing spell arrives with a warble above its base — a comet, not an arrow.
                    float[] s = Whoosh(0.4f, 3000f, 900f, 1.8f, 71, 0.3f);
                    double p = 0, vib = 0;
                    for (int i = 0; i < s.Length; i++)
                    {
                        float u = (float)i / s.Length;
                        float f = Lerp(1400f, 420f, (float)Math.Sqrt(u));
                        vib += TwoPi * f * 2.01 / SampleRate;
                        // The vibrato depth scales with (1 − u), so the warble dies away as the
                        // sweep ends.
                        p += TwoPi * f / SampleRate + 0.0006 * (1f - u) * Math.Sin(vib) * 6f;
                        s[i] += Decay(u, 3.2f) * 0.8f * (float)Math.Sin(p + (1f - u) * 2.5 * Math.Sin(vib));
                    }
                    return s;
                }
            }
        }

        /// <summary>The impact is the spell's chord resolving: a thump (the felt weight), a crack or
        /// shatter of noise, and the element's own overtone — a bell for light, glass for ice, a
        /// crump for fire.</summary>
        private static float[] Impact(Element element)
        {
            switch (element)
            {
                case Element.Fire:
                {
                    float[] s = New(1f);
                    AddThump(s, 0f, 75f, 38f, 0.5f, 1f);
                    AddNoiseBurst(s, 0f, 0.35f, 1400f, 83, 0.8f, lowPass: true);
                    AddCrackle(s, 0.05f, 0.95f, 45f, 89, 0.4f);
                    return s;
                }
                case Element.Frost:
                {
                    float[] s = New(0.8f);
                    AddNoiseBurst(s, 0f, 0.04f, 4500f, 101, 1f, false); // the glass going
                    AddThump(s, 0f, 160f, 90f, 0.1f, 0.4f);
                    AddPings(s, 0.01f, 0.6f, 14, 2600f, 2.4f, 0.18f, 103, 0.35f);
                    return s;
                }
                case Element.Lightning:
                {
                    float[] s = New(0.9f);
                    AddNoiseBurst(s, 0f, 0.06f, 6000f, 109, 1f, false); // the crack itself
                    AddThump(s, 0.02f, 60f, 35f, 0.7f, 0.9f);
                    AddNoiseBurst(s, 0.02f, 0.8f, 380f, 113, 0.5f, lowPass: true); // the rolling echo
                    return s;
                }
                case Element.Stone:
                case Element.Physical:
                {
                    float[] s = New(0.45f);
                    AddThump(s, 0f, 110f, 60f, 0.2f, 1f);
                    AddNoiseBurst(s, 0f, 0.15f, 900f, 127, 0.5f, lowPass: true);
                    return s;
                }
                // Ward, Wind and Arcane impacts also land here, not only Light.
                default: // light — a note above the register's middle C, so it reads as good
                {
                    float[] s = New(1f);
                    AddNoiseBurst(s, 0f, 0.12f, 2200f, 131, 0.5f, lowPass: true);
                    AddBell(s, 0f, new[] { 523f, 787f, 1046f, 1571f }, 0.9f, 0.9f);
                    AddThump(s, 0f, 120f, 70f, 0.12f, 0.4f);
                    return s;
                }
            }
        }

        /// <summary>The pulse is the spell holding: a chord swelling and releasing — warmth for
        /// light, a singing ring for a shield, a deep hum for stone.</summary>
        private static float[] Pulse(Element element)
        {
            switch (element)
            {
                case Element.Light:
                {
                    float[] s = New(1.6f);
                    // A major arpeggio, each note arriving as the healing reaches its body.
                    float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };
                    for (int n = 0; n < notes.Length; n++)
                    {
                        // Each note of the arpeggio starts 0.09 s after the one before.
                        AddBell(s, 0.09f * n, new[] { notes[n], notes[n] * 2.001f }, 1.3f, 0.55f, 0.012f);
                    }
                    // The shimmer of light gathering under the notes.
                    AddNoiseBurst(s, 0f, 1.2f, 7000f, 137, 0.06f, lowPass: true);
                    return s;
                }
                case Element.Ward:
                {
                    // A shield singing at A2 with a slow beat — the hum of a wall holding.
                    const float seconds = 1.3f;
                    float[] s = New(seconds);
                    for (int i = 0; i < s.Length; i++)
                    {
                        float t = i / (float)SampleRate;
                        float u = Swell(t / seconds, 0.3f);
                        float beat = 0.75f + 0.25f * (float)Math.Sin(TwoPi * 6f * t);
                        s[i] = u * beat * (float)(Math.Sin(TwoPi * 110.0 * t) * 0.5
                            + Math.Sin(TwoPi * 165.4 * t) * 0.3
                            + Math.Sin(TwoPi * 220.3 * t) * 0.25);
                    }
                    AddBell(s, 0.18f, new[] { 1760f, 2640f }, 0.8f, 0.35f);
                    return s;
                }
                case Element.Stone:
                {
                    float[] s = New(0.8f);
                    AddThump(s, 0f, 60f, 40f, 0.35f, 1f);
                    var noise = new Noise(149);
                    float smooth = 0f;
                    for (int i = 0; i < s.Length; i++)
                    {
                        float t = i / (float)SampleRate;
                        float u = t / 0.8f;
                        // This one-pole smoothing, with coefficient 0.08, darkens the noise into a
                        // low rumble.
                        smooth += (noise.Next() - smooth) * 0.08f;
                        // Clamping at zero half-wave rectifies the wobbling sine, so the rumble
                        // arrives in separate pulses.
                        float rumble = (float)Math.Max(0d, Math.Sin(TwoPi * 23f * t + 3.0 * Math.Sin(TwoPi * 3.1 * t)));
                        s[i] += Swell(u, 0.15f) * smooth * rumble * 1.6f;
                    }
                    return s;
                }
                case Element.Wind:
                {
                    // The pressure equalising: noise sweeping down and away.
                    float[] s = New(0.6f);
                    var noise = new Noise(151);
                    var filter = new Bandpass();
                    for (int i = 0; i < s.Length; i++)
                    {
                        float u = (float)i / s.Length;
                        // The centre rises from 400 Hz to 2600 Hz over the first 40% of the sound,
                        // then falls to 700 Hz.
                        float f = u < 0.4f ? Lerp(400f, 2600f, u / 0.4f) : Lerp(2600f, 700f, (u - 0.4f) / 0.6f);
                        s[i] = Swell(u, 0.35f) * filter.Process(noise.Next(), f, 1.3f, SampleRate) * 1.4f;
                    }
                    return s;
                }
                case Element.Frost:
                {
                    // A lattice forming: a run of glass notes climbing a scale.
                    float[] s = New(1.1f);
                    for (int n = 0; n < 8; n++)
                    {
                        // Bell n sits at 1800 + 260n Hz, so the eighth bell, starting at 0.42 s,
                        // is at 3620 Hz.
                        AddBell(s, 0.06f * n, new[] { 1800f + 260f * n, (1800f + 260f * n) * 1.52f }, 0.4f, 0.3f);
                    }
                    AddNoiseBurst(s, 0.52f, 0.05f, 4000f, 157, 0.9f, false);
                    AddThump(s, 0.52f, 140f, 80f, 0.15f, 0.4f);
                    return s;
                }
                case Element.Fire:
                {
                    // A sustained singe: a low crackling hearth.
                    float[] s = New(0.7f);
                    AddNoiseBurst(s, 0f, 0.6f, 900f, 163, 0.7f, true);
                    AddCrackle(s, 0f, 0.65f, 70f, 167, 0.5f);
                    return s;
                }
                // Arcane, Lightning and Physical pulses share this chord.
                default:
                {
                    float[] s = New(1f);
                    AddBell(s, 0f, new[] { 659f, 988f, 1318f }, 0.9f, 0.7f, 0.01f);
                    AddNoiseBurst(s, 0f, 0.5f, 3000f, 173, 0.15f, true);
                    return s;
                }
            }
        }

        /// <summary>Tick: one short note, so a lit DoT or a regenerating shield is felt without
        /// being a nuisance.</summary>
        private static float[] Tick(Element element)
        {
            // Frost's tick is longer so that the second bell, at 0.07 s lasting 0.06 s, fits
            // inside it.
            float[] s = New(element == Element.Frost ? 0.22f : 0.1f);
            if (element == Element.Frost)
            {
                // An icicle forming: two glass notes dropping a small interval.
                AddBell(s, 0f, new[] { 1180f }, 0.06f, 0.6f);
                AddBell(s, 0.07f, new[] { 1113f }, 0.06f, 0.6f);
                AddCrackle(s, 0f, 0.2f, 300f, 181, 0.4f);
                return s;
            }
            AddBell(s, 0f, new[] { 1320f, 2640f }, 0.08f, 0.7f, 0.002f);
            return s;
        }

        /// <summary>Fizzle: the cast died — a quick downward blow, no tail, no melody.</summary>
        private static float[] Fizzle()
        {
            float[] s = New(0.3f);
            AddNoiseBurst(s, 0f, 0.28f, 1200f, 191, 0.6f, lowPass: true);
            return s;
        }

        // ---- shared machinery --------------------------------------------------------------

        private static float[] New(float seconds) => new float[Math.Max(1, (int)(seconds * SampleRate))];

        /// <summary>
        /// t is clamped to 0–1, so callers may pass progress outside that range.
        /// </summary>
        private static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));

        /// <summary>A hump peaking at <paramref name="attackShare"/> of its life and falling to
        /// nothing by the end — a smoothstep up, a squared fall down, so a stack of them sums without clicking.</summary>
        private static float Swell(float u, float attackShare)
        {
            // Outside 0–1 the swell is silent, so it never leaks past its window.
            if (u < 0f || u > 1f) return 0f;
            if (u < attackShare)
            {
                float a = u / attackShare;
                // A smoothstep rise starts and ends with zero slope.
                return a * a * (3f - 2f * a);
            }
            // The floor avoids dividing by zero when attackShare is 1.
            float r = (u - attackShare) / Math.Max(1e-4f, 1f - attackShare);
            return (1f - r) * (1f - r);
        }

        /// <summary>
        /// The (1 − u) factor forces exactly zero at u = 1 however slow the rate. At u = 0.5 and
        /// rate 4, the value is e⁻² × 0.5 ≈ 0.068.
        /// </summary>
        private static float Decay(float u, float rate) => (float)Math.Exp(-rate * u) * (1f - u);

        /// <summary>Filtered noise with its own swell, sweeping <paramref name="fromHz"/> to
        /// <paramref name="toHz"/> — air moving past.</summary>
        private static float[] Whoosh(float seconds, float fromHz, float toHz, float q, uint seed, float amount)
        {
            float[] s = New(seconds);
            var noise = new Noise(seed);
            var filter = new Bandpass();
            for (int i = 0; i < s.Length; i++)
            {
                float u = (float)i / s.Length;
                // The sweep is exponential, so pitch moves evenly per unit time. 1900 Hz to 450 Hz
                // passes about 925 Hz at the midpoint.
                float f = (float)(fromHz * Math.Pow(toHz / fromHz, u));
                s[i] = Swell(u, 0.18f) * filter.Process(noise.Next(), f, q, SampleRate) * amount * 1.6f;
            }
            return s;
        }

        /// <summary>A sine glide with a fast decay — "bump".</summary>
        private static void AddThump(float[] s, float at, float fromHz, float toHz, float seconds, float gain)
        {
            // Start and length truncate to whole samples. Anything past the buffer's end is
            // dropped by the loop bound.
            int start = (int)(at * SampleRate), length = (int)(seconds * SampleRate);
            double p = 0;
            for (int i = 0; i < length && start + i < s.Length; i++)
            {
                float u = (float)i / length;
                p += TwoPi * Lerp(fromHz, toHz, u) / SampleRate;
                // The attack is 88 samples at 22050 Hz.
                float a = Math.Min(1f, i / (SampleRate * 0.004f)); // 4ms attack so it doesn't click
                s[start + i] += gain * a * Decay(u, 4f) * (float)Math.Sin(p);
            }
        }

        private static void AddNoiseBurst(float[] s, float at, float seconds, float cutoffHz, uint seed, float gain, bool lowPass)
        {
            int start = (int)(at * SampleRate), length = Math.Max(1, (int)(seconds * SampleRate));
            var noise = new Noise(seed);
            // This is a one-pole coefficient set by the cutoff. "low" tracks the low-passed noise,
            // and n − low is what lies above it.
            double a = 1 - Math.Exp(-TwoPi * cutoffHz / SampleRate);
            float low = 0;
            for (int i = 0; i < length && start + i < s.Length; i++)
            {
                float u = (float)i / length;
                float n = noise.Next();
                low += (float)(n - low) * (float)a;
                float voice = lowPass ? low : n - low; // low-passed or the highs above it
                float attack = Math.Min(1f, i / (SampleRate * 0.002f));
                s[start + i] += gain * attack * Decay(u, 3f) * voice;
            }
        }

        /// <summary>Sparse ticks of noise rattling through a window — crackles and twinkles.</summary>
        private static void AddCrackle(float[] s, float from, float to, float perSecond, uint seed, float gain)
        {
            var noise = new Noise(seed);
            // Only the end is clamped, so a window starting past the buffer adds nothing.
            int start = (int)(from * SampleRate), end = Math.Min(s.Length, (int)(to * SampleRate));
            // This is the chance per sample of a spark. 60 per second comes to about 0.0027.
            float admit = perSecond / SampleRate;
            for (int i = start; i < end; i++)
            {
                if (noise.Unit() >= admit) continue;
                // A few samples of a burst — a spark has length, just not much.
                int length = 20 + (int)(noise.Unit() * 60);
                // Spark loudness falls linearly from 1 to 0.4 across the window.
                float amp = gain * (0.4f + 0.6f * noise.Unit()), decay = 1f - (i - start) / (float)Math.Max(1, end - start) * 0.6f;
                // A spark starting near the window's end can run past it, up to the buffer's end.
                for (int k = 0; k < length && i + k < s.Length; k++)
                {
                    s[i + k] += amp * decay * (1f - k / (float)length) * noise.Next();
                }
            }
        }

        /// <summary>A clean sine with an exponential decay — the bell/glass/voice family.
        /// Partials above the first ring shorter, the way a struck bell does.</summary>
        private static void AddBell(float[] s, float at, float[] partials, float seconds, float gain, float attack = 0.001f)
        {
            int start = (int)(at * SampleRate), length = (int)(seconds * SampleRate);
            for (int p = 0; p < partials.Length; p++)
            {
                double ph = 0, dph = TwoPi * partials[p] / SampleRate;
                // Partial p has gain / (1 + 0.8p) and decay rate 3 + 1.5p, so the second partial
                // is at 0.56× gain and dies faster.
                float g = gain / (1f + p * 0.8f), rate = 3f + p * 1.5f;
                for (int i = 0; i < length && start + i < s.Length; i++)
                {
                    ph += dph;
                    float u = (float)i / length;
                    // The floor of one sample keeps a zero attack from dividing by zero.
                    float a = Math.Min(1f, i / Math.Max(1f, attack * SampleRate));
                    s[start + i] += g * a * Decay(u, rate) * (float)Math.Sin(ph);
                }
            }
        }

        /// <summary>A handful of quick bells at random times in a window — twinkling.</summary>
        private static void AddPings(float[] s, float from, float to, int count, float pitchHz, float spread, float seconds, uint seed, float gain)
        {
            var noise = new Noise(seed);
            for (int n = 0; n < count; n++)
            {
                float at = from + (to - from) * noise.Unit();
                // Pitches fall between pitchHz and pitchHz × spread, for example 2400–5280 Hz for
                // frost.
                float hz = pitchHz * (float)Math.Pow(spread, noise.Unit());
                AddBell(s, at, new[] { hz, hz * 2.76f }, seconds * (0.6f + 0.6f * noise.Unit()), gain * (0.5f + 0.5f * noise.Unit()));
            }
        }

        private static void Normalize(float[] s, float peak)
        {
            float m = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                m = Math.Max(m, Math.Abs(s[i]));
            }
            // Near-silent buffers are left alone rather than scaled by a huge gain.
            if (m <= 1e-6f) return;
            float k = peak / m;
            for (int i = 0; i < s.Length; i++)
            {
                s[i] *= k;
            }
        }

        /// <summary>Few samples of fade at both ends, so no clip ever begins or ends mid-wave —
        /// it is what keeps a synthesised sound from clicking.</summary>
        private static void FadeEdges(float[] s)
        {
            // The fade is 5 ms (110 samples), or a quarter of a short clip, so the two fades never
            // overlap.
            int fade = Math.Min(s.Length / 4, (int)(SampleRate * 0.005f));
            for (int i = 0; i < fade; i++)
            {
                float k = i / (float)fade;
                s[i] *= k;
                s[s.Length - 1 - i] *= k;
            }
        }

        /// <summary>
        /// A mutable struct kept in locals. A copy would fork the sequence and repeat the same
        /// values.
        /// </summary>
        private struct Noise
        {
            private uint _state;

            /// <summary>
            /// A zero seed is replaced by a fixed nonzero start.
            /// </summary>
            public Noise(uint seed) => _state = seed == 0 ? 7919u : seed * 2654435761u;

            public float Next()
            {
                // uint arithmetic wraps modulo 2³². Next and Unit share this state, so the order
                // of calls shapes every later value.
                _state = _state * 1664525u + 1013904223u;
                // The top 24 bits are scaled by 2⁻²³ and shifted down by 1.
                return (_state >> 8) / 8388608f - 1f; // [-1, 1)
            }

            public float Unit()
            {
                _state = _state * 1664525u + 1013904223u;
                return (_state >> 8) / 16777216f; // [0, 1)
            }
        }

        /// <summary>A Chamberlin state-variable band-pass: two values carried sample to sample, so a
        /// sweep stays clean. The coefficients are supplied per sample, that is what makes the
        /// sweep possible.</summary>
        private struct Bandpass
        {
            /// <summary>
            /// Both values persist between calls, so each sweep needs its own instance.
            /// </summary>
            private float _low, _band;

            public float Process(float input, float centreHz, float q, int rate)
            {
                // The centre is capped at a fifth of the rate, 4410 Hz at 22050. Higher requests,
                // such as the 5200 Hz frost whoosh, sound at the cap.
                float f = 2f * (float)Math.Sin(Math.PI * Math.Min(centreHz, rate * 0.2f) / rate);
                // Q is floored at 0.5, so damping never exceeds 2.
                float damp = 1f / Math.Max(0.5f, q);
                _low += f * _band;
                float high = input - _low - damp * _band;
                _band += f * high;
                return _band;
            }
        }
    }
}
