/*
 * Cross-checks a water-aware terrain generator's far-chunk height sample against a brute-force
 * search of its density function over a fixed 9×9 grid of columns, and returns the outcome as
 * JSON. After checking the generator's bounds, it saves three private static fields through
 * reflection and clears two of them. For each column it takes the native sample and the
 * generator's own sample, then scans downward for the first solid voxel above the native height.
 * It requires a bit-exact match and throws at the first disagreement or budget overrun. The saved
 * statics are restored in a finally block on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Bounded compiled differential for native compatibility-far recovery.</summary>
    public static class IxdeZaPositiveRecoveryProbe
    {
        /// <summary>
        /// One sampled column. Heights are in world units, meaning normalized values multiplied by
        /// maxHeight. Matched is true in every stored row because a mismatch throws first.
        /// </summary>
        [Serializable] public sealed class Row
        {
            public double x;
            public double z;
            public float nativeHeight;
            public float ownedHeight;
            public float expectedHeight;
            public bool positive;
            public bool matched;
        }

        /// <summary>
        /// JsonUtility serializes these public fields. The defaults for schemaVersion and scope are
        /// written as they stand.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public int schemaVersion = 1;
            public string scope = "bounded active-world far recovery search; native base call on initialized owned instance; full density evaluation; serialized calls";
            public bool complete;
            public int sampledColumns;
            public int positiveColumns;
            public int densityEvaluations;
            public int stepsLength;
            public float minHeight;
            public float maxHeight;
            public bool witnessed;
            public bool allOutputsMatched;
            public Row[] rows;
        }

        public static string CaptureJson(
            VoxelPlay4WaterAwareTerrain3DGenerator owned,
            bool reverse)
        {
            // The 8192 limits keep the downward scan short, and the Steps limit of 1 to 1024
            // bounds the scratch array allocated for each column.
            if (owned == null || !owned.isInitialized
                || !float.IsFinite(owned.maxHeight)
                || !float.IsFinite(owned.minHeight)
                || owned.maxHeight <= 0f || owned.minHeight > owned.maxHeight
                || Math.Abs(owned.maxHeight + owned.groundOffset.y) > 8192d
                || owned.Steps == null || owned.Steps.Length == 0
                || owned.Steps.Length > 1024
                || owned.maxHeight - (double)owned.minHeight > 8192d)
            {
                throw new ArgumentException("Initialized bounded terrain required.");
            }

            // The fields are static, so they are read and written with a null target. They are set
            // back in the finally block below.
            var field = typeof(Terrain3DGenerator).GetField(
                "farChunkSampleScratch",
                BindingFlags.Static | BindingFlags.NonPublic);
            var owner = typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetField(
                "_farSurfaceScratch",
                BindingFlags.Static | BindingFlags.NonPublic);
            var loop = typeof(VoxelPlayEnvironment).GetField(
                "biomeStartLoop",
                BindingFlags.Static | BindingFlags.NonPublic);
            // The values are captured before anything changes, so the finally block restores them
            // even if sampling throws.
            var savedField = field.GetValue(null);
            var savedOwner = owner.GetValue(null);
            var savedLoop = loop.GetValue(null);
            List<Row> rows;
            int positive = 0, evaluations = 0;
            float rawNative = 0f, nativeShadow = 0f;
            try
            {
                field.SetValue(null, null);
                owner.SetValue(null, null);
                rows = new List<Row>();
                // Ids map to a 9×9 grid spaced 64 units apart and offset by ±0.25. Id 0 gives x =
                // −255.75, z = −256.25. Id 80 gives x = 256.25, z = 255.75. The reverse flag
                // changes only the call order.
                for (int cell = 0; cell < 81; cell++)
                {
                    int id = reverse ? 80 - cell : cell;
                    double x = (id % 9 - 4) * 64d + 0.25d;
                    double z = (id / 9 - 4) * 64d - 0.25d;
                    owned.GetNativeFarSampleForDiagnostics(x, z, out rawNative, out nativeShadow);
                    owned.GetFarChunkSample(x, z, out float rawOwned,
                        out float shadow);
                    // Example: a raw native value of 0.5 with maxHeight 100 gives a native height
                    // of 50.
                    float nativeHeight = rawNative * owned.maxHeight;
                    if (!float.IsFinite(nativeHeight) || !float.IsFinite(rawOwned)
                        || Math.Abs(nativeHeight) > 1000000f)
                    {
                        throw new InvalidDataException("Nonfinite far recovery observation.");
                    }

                    float expected = nativeHeight;
                    var scratch = new float[owned.Steps.Length];
                    // Example: with maxHeight 100, a ground offset of 0 and a native height of 50,
                    // the scan tests y = 100 down to y = 51. The first positive density becomes
                    // the expected height. If none is positive, the expected height stays at the
                    // native height.
                    for (int y = Mathf.FloorToInt(owned.maxHeight
                        + owned.groundOffset.y); y > Mathf.FloorToInt(nativeHeight); y--)
                    {
                        // The budget is shared by all 81 columns, capping total density
                        // evaluations at 1,048,576.
                        if (++evaluations > 1048576)
                        {
                            throw new InvalidDataException(
                                "Unsupported recovery search: density evaluation budget exceeded; no closure claim.");
                        }
                        float density = owned.EvaluateDensity(x, y, z, scratch);
                        if (!float.IsFinite(density)) throw new InvalidDataException("Nonfinite density oracle.");
                        if (density > 0f) { expected = y; break; }
                    }

                    // Bits are compared rather than using a tolerance. The owned height must equal
                    // the expected height divided by maxHeight, and the shadow must be identical
                    // to the native shadow.
                    bool matched = BitConverter.SingleToInt32Bits(rawOwned)
                        == BitConverter.SingleToInt32Bits(expected / owned.maxHeight)
                        && BitConverter.SingleToInt32Bits(nativeShadow)
                        == BitConverter.SingleToInt32Bits(shadow);
                    if (!matched) throw new InvalidDataException("Far recovery disagrees with full graph oracle at " + x + "," + z);
                    // A column is positive when the search found solid ground above the native
                    // height.
                    bool isPositive = expected > nativeHeight;
                    if (isPositive) positive++;
                    rows.Add(new Row
                    {
                        x = x, z = z, nativeHeight = nativeHeight,
                        ownedHeight = rawOwned * owned.maxHeight,
                        expectedHeight = expected,
                        positive = isPositive, matched = matched
                    });
                }

                // Sorting by x and then z makes the JSON row order the same whichever direction
                // was sampled.
                rows.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
                return JsonUtility.ToJson(new Report
                {
                    sampledColumns = rows.Count,
                    positiveColumns = positive,
                    densityEvaluations = evaluations,
                    stepsLength = owned.Steps.Length,
                    minHeight = owned.minHeight,
                    maxHeight = owned.maxHeight,
                    witnessed = positive > 0,
                    allOutputsMatched = true,
                    rows = rows.ToArray()
                });
            }
            finally
            {
                // Restores all three statics, including biomeStartLoop. That field is never set
                // here, but it may have been changed by the sampling calls.
                field.SetValue(null, savedField);
                owner.SetValue(null, savedOwner);
                loop.SetValue(null, savedLoop);
            }
        }
    }
}
