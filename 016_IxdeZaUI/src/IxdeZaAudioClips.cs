/*
 * Builds short mono AudioClips in code instead of loading them from assets. Each method fills a
 * float buffer one sample at a time from seeded noise, one-pole filters, pitch glides and
 * exponential decays, and copies the buffer into a new clip. Every method except Create rescales
 * the buffer so its loudest sample hits a fixed peak. CreateWind and CreateRain render an extra
 * tail and crossfade it into the start so the clip can loop. The methods share no state, and with
 * a fixed or repeated seed each call returns identical audio.
 */
using UnityEngine;

namespace IxdeZa.UI
{
    public static class IxdeZaAudioClips
    {
        public enum HitKind { Dealt, Fatal, Taken }

        public static AudioClip CreateHit(string name, HitKind kind)
        {
            // Fatal lasts 0.34 s, Dealt 0.18 s and Taken 0.30 s; at 22050 Hz Dealt gives 0.18 ×
            // 22050 = 3969 samples.
            float duration = kind == HitKind.Fatal ? 0.34F : kind == HitKind.Dealt ? 0.18F : 0.30F;
            int count = Mathf.RoundToInt(duration * 22050.0F);
            float[] samples = new float[count];
            // A fixed seed per kind means the same kind always produces the same waveform.
            uint state = kind == HitKind.Fatal ? 2203U : kind == HitKind.Dealt ? 1201U : 3301U;
            float body = 0.0F, rough = 0.0F, phase = 0.0F, resonance = 0.0F, peak = 0.0F;
            float startFrequency = kind == HitKind.Fatal ? 180.0F : kind == HitKind.Dealt ? 230.0F : 120.0F;
            float endFrequency = kind == HitKind.Fatal ? 55.0F : kind == HitKind.Dealt ? 120.0F : 52.0F;
            float bodyDecay = kind == HitKind.Fatal ? 11.0F : kind == HitKind.Dealt ? 30.0F : 14.0F;
            float resonanceDecay = kind == HitKind.Fatal ? 22.0F : kind == HitKind.Dealt ? 48.0F : 34.0F;
            float cutoff = kind == HitKind.Taken ? 0.09F : 0.38F;
            float gain = kind == HitKind.Taken ? 0.35F : 0.70F;
            for (int index = 0; index < count; ++index) {
                float time = (float)index / 22050.0F;
                // Linear congruential step; uint arithmetic wraps modulo 2^32.
                state = state * 1664525U + 1013904223U;
                // The top 24 bits give 0 to 16777215, and dividing by 8388608 then subtracting 1
                // maps them to the range -1 up to just under 1.
                float noise = ((state >> 8) / 8388608.0F) - 1.0F;
                // The fast low-pass body minus the slow low-pass rough leaves a band of the noise,
                // which decays as the clack.
                body += (noise - body) * cutoff;
                rough += (noise - rough) * 0.03F;
                // Ramps from 0 to 1 over the first 2 ms, about 44 samples, to avoid a click at the
                // start.
                float attack = Mathf.Clamp01(time / 0.002F);
                float clack = (body - rough) * Mathf.Exp(-time * resonanceDecay) * gain;
                // Glides from startFrequency down toward endFrequency; for Dealt at 0.1 s,
                // exp(-1.8) ≈ 0.165 gives 120 + 0.165 × 110 ≈ 138 Hz.
                float frequency = Mathf.Lerp(endFrequency, startFrequency, Mathf.Exp(-time * 18.0F));
                // Phase is accumulated rather than computed from time × frequency, so the waveform
                // stays continuous while the pitch changes.
                phase += 2.0F * Mathf.PI * frequency / 22050.0F;
                float sine = Mathf.Sin(phase) * Mathf.Exp(-time * bodyDecay)
                    * (kind == HitKind.Dealt ? 0.55F : 0.85F);
                float bell = 0.0F;
                // Only Taken adds this second tone, gliding from 940 Hz toward 620 Hz.
                if (kind == HitKind.Taken)
                {
                    resonance += 2.0F * Mathf.PI * Mathf.Lerp(620.0F, 940.0F,
                        Mathf.Exp(-time * 25.0F)) / 22050.0F;
                    bell = Mathf.Sin(resonance) * Mathf.Exp(-time * 26.0F) * 0.16F;
                }
                samples[index] = attack * (clack + sine + bell);
                peak = Mathf.Max(peak, Mathf.Abs(samples[index]));
            }
            // A zero peak gives a factor of zero instead of dividing by zero; otherwise the
            // loudest sample becomes 0.70.
            float normalize = peak > 0.0F ? 0.70F / peak : 0.0F;
            for (int index = 0; index < count; ++index) samples[index] *= normalize;
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip Create(
            string name, float seconds, float frequency, float noise, bool loop)
        {
            const int sampleRate = 16000;
            // At least one sample, so zero or negative lengths still create a valid clip.
            int count = Mathf.Max(1, Mathf.RoundToInt(seconds * sampleRate));
            float[] samples = new float[count];
            uint random = 7919U;
            float filtered = 0.0F;
            for (int index = 0; index < count; ++index) {
                random = random * 1664525U + 1013904223U;
                filtered += (((random >> 8) / 8388608.0F - 1.0F) - filtered) * 0.06F;
                float phase = (float)index / count;
                // One-shots use sin(πp)(1−p), which rises from zero and returns to zero at the
                // end; loops stay at full level.
                float envelope = loop ? 1.0F : Mathf.Sin(Mathf.PI * phase) * (1.0F - phase);
                // Rounding to whole cycles makes the tone end at the phase it started with, so a
                // loop has no seam; 441.3 Hz over 0.5 s becomes 221 cycles, about 442 Hz.
                double exactCycles = System.Math.Round(frequency * seconds);
                // For loops only the noise is faded at both ends, because unlike the whole-cycle
                // tone it does not repeat.
                float edgeFade = loop ? Mathf.Sin(Mathf.PI * phase) : 1.0F;
                // Create is not normalized, so the tone sits at 0.08 and the noise parameter
                // scales the filtered noise directly.
                samples[index] = envelope * (0.08F
                    * (float)System.Math.Sin(2.0 * System.Math.PI * exactCycles * phase)
                    + edgeFade * noise * filtered);
            }
            AudioClip clip = AudioClip.Create(name, count, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip CreateWind(string name, float seconds, float brightness, uint seed)
        {
            // At least one second of audio; fade renders another full second past the end for the
            // crossfade.
            int count = Mathf.Max(16000, Mathf.RoundToInt(seconds * 16000.0F));
            const int fade = 16000;
            float[] source = new float[count + fade];
            // Brightness is clamped to 0..1 and mapped to a cutoff from 0.05 to 0.16; gust is 12%
            // of that, and body minus release keeps a band of the noise.
            float cutoff = Mathf.Lerp(0.05F, 0.16F, Mathf.Clamp01(brightness));
            float gust = cutoff * 0.12F;
            float body = 0.0F;
            float release = 0.0F;
            // A seed of 0 is replaced by 7919.
            uint random = seed == 0U ? 7919U : seed;
            for (int index = 0; index < source.Length; ++index)
            {
                random = random * 1664525U + 1013904223U;
                float noise = (random >> 8) / 8388608.0F - 1.0F;
                body += (noise - body) * cutoff;
                release += (noise - release) * gust;
                source[index] = body - release;
            }

            float[] samples = new float[count];
            float peak = 0.0F;
            for (int index = 0; index < count; ++index)
            {
                float sample = source[index];
                // Over the first second the start is blended with the tail rendered after count.
                // At index 0 it is entirely source[count], which follows on from source[count−1],
                // so the last sample flows into the first.
                if (index < fade)
                {
                    float weight = (float)index / fade;
                    sample = sample * weight + source[count + index] * (1.0F - weight);
                }
                float phase = (float)index / count;
                // The three sine terms complete 1, 3 and 7 whole cycles over the clip, so the
                // swell matches at both ends; its level stays between 0.44 and 1.0.
                float swell = 0.72F + 0.16F * Mathf.Sin(6.2831855F * phase + 0.4F)
                    + 0.08F * Mathf.Sin(18.849556F * phase + 1.7F)
                    + 0.04F * Mathf.Sin(43.9823F * phase + 2.9F);
                samples[index] = sample * swell;
                peak = Mathf.Max(peak, Mathf.Abs(samples[index]));
            }

            // Wind is normalized to a peak of 0.35.
            float normalize = peak > 0.0F ? 0.35F / peak : 0.0F;
            for (int index = 0; index < count; ++index) samples[index] *= normalize;
            AudioClip clip = AudioClip.Create(name, count, 1, 16000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip CreateBowTwang(string name)
        {
            int count = Mathf.RoundToInt(0.32F * 22050.0F);
            float[] samples = new float[count];
            uint state = 4409U;
            // A one-pole filter is kept in cutoff and a slower one in slow; their difference
            // drives the recoil burst.
            float phase = 0.0F, cutoff = 0.0F, slow = 0.0F, peak = 0.0F;
            for (int index = 0; index < count; ++index) {
                float time = (float)index / 22050.0F;
                state = state * 1664525U + 1013904223U;
                float noise = ((state >> 8) / 8388608.0F) - 1.0F;
                cutoff += (noise - cutoff) * 0.25F;
                slow += (cutoff - slow) * 0.04F;
                float attack = Mathf.Clamp01(time / 0.0015F);
                // Pitch glides from 150 Hz down toward 110 Hz within the first few tens of
                // milliseconds.
                phase += 2.0F * Mathf.PI * Mathf.Lerp(110.0F, 150.0F, Mathf.Exp(-time * 40.0F)) / 22050.0F;
                // The third partial at 3.02 times the fundamental is slightly off a whole
                // multiple.
                float twang = (Mathf.Sin(phase) + 0.45F * Mathf.Sin(phase * 2.0F)
                    + 0.2F * Mathf.Sin(phase * 3.02F)) * Mathf.Exp(-time * 22.0F);
                // A Gaussian bump centred at 60 ms with a 50 ms width shapes the filtered noise
                // burst.
                float recoil = (cutoff - slow) * Mathf.Exp(-Mathf.Pow((time - 0.06F) / 0.05F, 2.0F)) * 0.9F;
                samples[index] = attack * (twang * 0.8F + recoil);
                peak = Mathf.Max(peak, Mathf.Abs(samples[index]));
            }
            float normalize = peak > 0.0F ? 0.70F / peak : 0.0F;
            for (int index = 0; index < count; ++index) samples[index] *= normalize;
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip CreateRain(string name, float seconds, uint seed)
        {
            // At least one second; the extra half second (11025 samples) is rendered for the loop
            // crossfade.
            int count = Mathf.Max(22050, Mathf.RoundToInt(seconds * 22050.0F));
            const int fade = 11025;
            float[] source = new float[count + fade];
            // A seed of 0 is replaced by 104729.
            uint random = seed == 0U ? 104729U : seed;
            float air = 0.0F, dropEnvelope = 0.0F, dropDecay = 0.9F;
            for (int index = 0; index < source.Length; ++index)
            {
                random = random * 1664525U + 1013904223U;
                float noise = (random >> 8) / 8388608.0F - 1.0F;
                air += (noise - air) * 0.35F;
                // Noise minus its low-pass keeps the high part as a steady hiss.
                float tone = (noise - air) * 0.55F;
                // The shift binds tighter than the mask, so 10 bits are tested and a drop starts
                // on about 2 samples in 1024, roughly 43 times per second.
                if ((random >> 4 & 1023U) < 2U)
                {
                    // A new drop starts at 0.6 to about 1.0 and decays by a factor of 0.86 to
                    // about 0.96 per sample.
                    dropEnvelope = 0.6F + ((random >> 14 & 255U) / 640.0F);
                    dropDecay = 0.86F + ((random >> 22 & 63U) / 640.0F);
                }
                // The envelope shrinks geometrically, so with decay 0.9 it falls below a tenth of
                // its start after 22 samples.
                dropEnvelope *= dropDecay;
                source[index] = tone + dropEnvelope * noise;
            }

            float[] samples = new float[count];
            float peak = 0.0F;
            for (int index = 0; index < count; ++index)
            {
                float sample = source[index];
                // Same crossfade as the wind: the rendered tail blends into the first half second
                // so the clip loops.
                if (index < fade)
                {
                    float weight = (float)index / fade;
                    sample = sample * weight + source[count + index] * (1.0F - weight);
                }
                samples[index] = sample;
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            }
            float normalize = peak > 0.0F ? 0.30F / peak : 0.0F;
            for (int index = 0; index < count; ++index) samples[index] *= normalize;
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip CreateArrowThunk(string name)
        {
            int count = Mathf.RoundToInt(0.22F * 22050.0F);
            float[] samples = new float[count];
            uint state = 5507U;
            float phase = 0.0F, lag = 0.0F, whistleNoise = 0.0F, peak = 0.0F;
            for (int index = 0; index < count; ++index) {
                float time = (float)index / 22050.0F;
                state = state * 1664525U + 1013904223U;
                float noise = ((state >> 8) / 8388608.0F) - 1.0F;
                whistleNoise += (noise - whistleNoise) * 0.18F;
                float attack = Mathf.Clamp01(time / 0.001F);
                // Pitch glides quickly from 260 Hz down toward 90 Hz.
                phase += 2.0F * Mathf.PI * Mathf.Lerp(90.0F, 260.0F, Mathf.Exp(-time * 60.0F)) / 22050.0F;
                // A steady 34 Hz oscillator sets the loudness of the seam tone, which runs at 1.5
                // times the main pitch.
                lag += 2.0F * Mathf.PI * 34.0F / 22050.0F;
                float whistle = Mathf.Sin(phase) * Mathf.Exp(-time * 35.0F) + whistleNoise * Mathf.Exp(-time * 80.0F) * 0.8F;
                float seam = Mathf.Sin(phase * 1.5F) * (0.5F + 0.5F * Mathf.Sin(lag)) * Mathf.Exp(-time * 18.0F) * 0.25F;
                samples[index] = attack * (whistle + seam);
                peak = Mathf.Max(peak, Mathf.Abs(samples[index]));
            }
            // Normalized to a peak of 0.60.
            float normalize = peak > 0.0F ? 0.60F / peak : 0.0F;
            for (int index = 0; index < count; ++index) samples[index] *= normalize;
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
