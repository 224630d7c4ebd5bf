/*
 * Checks that Terrain3DGenerator.GetFarChunkSample gives the same altitude and moisture whether
 * its thread-static scratch buffer starts empty or holds a pre-filled buffer injected by
 * reflection, and returns the evidence as JSON. CaptureJson validates the terrain and samples,
 * then takes a baseline with the field cleared before each call. It then injects a buffer and
 * samples again, forward or reversed, and compares exact float bit patterns. The field's previous
 * value is restored even when a check throws.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using VoxelPlay;

namespace IxdeZa.Bootstrap {
    /// <summary>Diagnostic-only far-chunk sampling with an injected scratch buffer.</summary>
    public static class IxdeZaNativeScratchProbe {
        /// <summary>
        /// One sample: the coordinates as given, plus the baseline and injected-scratch results as
        /// hex bit patterns.
        /// </summary>
        [Serializable] sealed class SampleRow {
            public int sampleIndex;
            public double x;
            public double y;
            public double z;
            public string baselineAltitudeBits;
            public string baselineMoistureBits;
            public string altitudeBits;
            public string moistureBits;
            public bool altitudeMatches;
            public bool moistureMatches;
            public bool matches;
        }

        /// <summary>
        /// Serialised result; complete stays false in the returned JSON.
        /// </summary>
        [Serializable] sealed class Snapshot {
            public int schemaVersion = 1;
            public string scope = "diagnostic-native-far-scratch-only; synchronous calling-thread observation; sample y is ignored by GetFarChunkSample; no cross-thread claim";
            public bool complete;
            public int threadManagedThreadId;
            public bool reverse;
            public bool scratchReferenceRetained;
            public int scratchLength;
            public int stepsLength;
            public SampleRow[] rows;
        }

        const int MaximumSamples = 32;
        const double MaximumCoordinateMagnitude = 1000000.0;
        const string Scope = "diagnostic-native-far-scratch-only; synchronous calling-thread observation; sample y is ignored by GetFarChunkSample; no cross-thread claim";

        /// <summary>
        /// Throws on invalid arguments or on any mismatch, with the full JSON in the message. It
        /// returns the JSON only when every row matches and the injected buffer is still in the
        /// field.
        /// </summary>
        public static string CaptureJson(Terrain3DGenerator terrain, IxdeZaNativeGenerationBaselineProbe.Point[] samples, bool reverse) {
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (!terrain.isInitialized) throw new InvalidOperationException("Terrain3DGenerator must already be initialized.");
            // Accepts 1 to 32 samples. Each coordinate, including y, must be finite with a
            // magnitude of at most 1,000,000.
            if (samples == null || samples.Length < 1 || samples.Length > MaximumSamples) throw new ArgumentOutOfRangeException(nameof(samples), "Provide between 1 and 32 sample points.");
            for (int i = 0; i < samples.Length; i++) {
                var sample = samples[i];
                if (sample == null || !IsBounded(sample.x) || !IsBounded(sample.y) || !IsBounded(sample.z)) throw new ArgumentException("Every sample coordinate must be finite and within +/- 1,000,000.", nameof(samples));
            }
            var steps = terrain.Steps;
            if (steps == null || steps.Length < 1 || steps.Length > 4096) throw new ArgumentException("Terrain steps must contain between 1 and 4096 entries.", nameof(terrain));
            // Subtracted in double precision before the 65536 span limit is checked.
            double amplitude = (double)terrain.maxHeight - terrain.minHeight;
            if (!IsBounded(terrain.maxHeight) || !IsBounded(terrain.minHeight) || terrain.minHeight > terrain.maxHeight || amplitude > 65536.0)
                throw new ArgumentException("Terrain height bounds must be finite, bounded, ordered, and span at most 65536.", nameof(terrain));

            // Only a static non-public field declared on Terrain3DGenerator itself and marked
            // ThreadStatic is accepted, so the injection touches only the calling thread's copy.
            var field = typeof(Terrain3DGenerator).GetField("farChunkSampleScratch", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field == null || !field.IsDefined(typeof(ThreadStaticAttribute), false)) throw new MissingFieldException(typeof(Terrain3DGenerator).FullName, "farChunkSampleScratch");
            // The calling thread's current value is saved here and put back in the finally block
            // on every exit path.
            var original = field.GetValue(null);
            try {
                var rows = new SampleRow[samples.Length];
                int stepsLength = steps.Length;
                for (int i = 0; i < samples.Length; i++) {
                    // Cleared before every baseline call, so each baseline sample starts with no
                    // buffer.
                    field.SetValue(null, null);
                    terrain.GetFarChunkSample(samples[i].x, samples[i].z, out var altitude, out var moisture);
                    rows[i] = new SampleRow { sampleIndex = i, x = samples[i].x, y = samples[i].y, z = samples[i].z, baselineAltitudeBits = Bits(altitude), baselineMoistureBits = Bits(moisture) };
                }

                // Sized to the step count and filled with distinct non-zero values, 12345.25 at
                // index 0 and 12362.75 at index 1. A routine that read these contents instead of
                // overwriting them would change its output.
                var injected = new float[Math.Max(1, stepsLength)];
                for (int i = 0; i < injected.Length; i++) injected[i] = 12345.25f + i * 17.5f;
                field.SetValue(null, injected);
                int callingThreadId = Thread.CurrentThread.ManagedThreadId;
                // With reverse set, the order runs from n-1 down to 0, but each result still lands
                // in the row of its own sample index.
                for (int order = 0; order < samples.Length; order++) {
                    int i = reverse ? samples.Length - 1 - order : order;
                    terrain.GetFarChunkSample(samples[i].x, samples[i].z, out var altitude, out var moisture);
                    var row = rows[i];
                    row.altitudeBits = Bits(altitude); row.moistureBits = Bits(moisture);
                    row.altitudeMatches = row.altitudeBits == row.baselineAltitudeBits;
                    row.moistureMatches = row.moistureBits == row.baselineMoistureBits;
                    row.matches = row.altitudeMatches && row.moistureMatches;
                }
                var snapshot = new Snapshot { complete = false, threadManagedThreadId = callingThreadId, reverse = reverse,
                    scratchLength = injected.Length, stepsLength = stepsLength, scratchReferenceRetained = field.GetValue(null) == injected, rows = rows };
                // Serialised before the checks so that either exception carries the full evidence.
                string json = UnityEngine.JsonUtility.ToJson(snapshot, true);
                if (!snapshot.scratchReferenceRetained) throw new InvalidOperationException("Native far-sample routine replaced the injected scratch buffer. Diagnostic evidence: " + json);
                for (int i = 0; i < rows.Length; i++) if (!rows[i].matches) throw new InvalidOperationException("Native far-sample output differed from its fresh-scratch baseline. Diagnostic evidence: " + json);
                return json;
            } finally { field.SetValue(null, original); }
        }

        static bool IsBounded(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= MaximumCoordinateMagnitude; }
        /// <summary>
        /// The exact IEEE-754 bit pattern as eight lowercase hex digits, so 1.0f gives 3f800000.
        /// This means 0 and -0, or NaNs with different payloads, are not treated as equal.
        /// </summary>
        static string Bits(float value) { return ((uint)System.BitConverter.SingleToInt32Bits(value)).ToString("x8", CultureInfo.InvariantCulture); }
    }
}
