/*
 * Checks that VoxelPlay terrain painting does not depend on the generator's private aquifer cache
 * by painting a fixed set of chunks twice. The first pass resets the cache fields before each
 * chunk, and the second pass forces them to extreme values, hashing each stable-encoded payload
 * both times. The fields are reached by reflection. Trees, vegetation and ores are switched off
 * for the run and restored afterwards, and every temporary chunk object is destroyed. The JSON
 * report is returned, or is thrown inside an InvalidOperationException when a step fails or a
 * poisoned payload differs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Terrain-only probe for VoxelPlay's aquifer cache. Chunks are painted once with a reset cache and
    /// once with a poisoned cache, and the encoded payloads of both runs are compared.
    /// </summary>
    public static class IxdeZaNativeAquiferProbe
    {
        private const string Profile = "cave-hole-fixture-terrain-only";

        /// <summary>
        /// Private instance field names on TerrainDefaultGenerator; all must resolve, and Set, Get
        /// and Row use the same names.
        /// </summary>
        private static readonly string[] AquiferFields =
        {
            "aqEnabled", "aqNeighboursResolved", "aqWaterLevel", "aqGroundLevel", "aqColX", "aqColZ",
            "aqGroundNegX", "aqGroundPosX", "aqGroundNegZ", "aqGroundPosZ", "aqColWorldX", "aqColWorldZ"
        };

        /// <summary>
        /// Serialized with JsonUtility, so these public field names become the JSON keys.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public bool complete;
            public bool executed;
            public bool waterSeen;
            public bool belowGroundWaterSeen;
            public bool baselineFinalColumnNeighborResolutionSeen;
            public bool aquiferCovered;
            public bool reverseOrder;
            /// <summary>
            /// True only when at least one coordinate was painted and every poisoned row matched
            /// its baseline.
            /// </summary>
            public bool matchesAllPoisoned;
            public string issue;
            public string profile = Profile;
            public List<Row> baseline = new List<Row>();
            public List<Row> poisoned = new List<Row>();
        }

        /// <summary>
        /// One paint of one chunk, holding its hash, its water counts and the cache snapshot taken
        /// after painting.
        /// </summary>
        [Serializable]
        private sealed class Row
        {
            public int chunkX;
            public int chunkY;
            public int chunkZ;
            public bool painted;
            public string payloadSha256;
            public int waterVoxelCount;
            public int holeVoxelCount;
            public int surfaceWaterVoxelCount;
            /// <summary>
            /// Water voxels lying more than one voxel below the column's ground level.
            /// </summary>
            public int belowGroundWaterVoxelCount;
            public bool aqEnabled;
            public bool aqNeighboursResolved;
            public int aqWaterLevel;
            public int aqGroundLevel;
            public int aqColX;
            public int aqColZ;
            public int aqGroundNegX;
            public int aqGroundPosX;
            public int aqGroundNegZ;
            public int aqGroundPosZ;
            public double aqColWorldX;
            public double aqColWorldZ;
            /// <summary>
            /// Left false on baseline rows; on poisoned rows it needs an equal painted flag and an
            /// equal hash.
            /// </summary>
            public bool matchesBaseline;
        }

        public static string CaptureJson(VoxelPlayEnvironment env, TerrainDefaultGenerator terrain,
            VoxelPlay4ChunkCodec codec, bool reverse)
        {
            var report = new Report { reverseOrder = reverse };
            // Validation throws with the JSON report before any environment setting is changed.
            if (env == null || terrain == null || codec == null)
            {
                report.issue = "A caller-owned initialized environment, terrain generator, and codec are required.";
                throw Failure(report, null);
            }

            var fields = ResolveFields(terrain.GetType());
            if (fields == null)
            {
                report.issue = "Aquifer cache fields could not be resolved on this TerrainDefaultGenerator version.";
                throw Failure(report, null);
            }

            // The feature toggles are saved here so the finally block can restore them even when
            // painting throws.
            int originalTrees = env.enableTrees ? 1 : 0;
            bool originalVegetation = env.enableVegetation;
            bool originalOres = env.enableOres;
            var coordinates = BuildCoordinates(env, terrain);
            var baselineByCoordinate = new Dictionary<string, Row>();
            // Every GameObject Paint creates is added here, so cleanup covers chunks from a pass
            // that threw halfway.
            var owned = new List<GameObject>();
            Exception failure = null;
            bool allMatched = true;

            try
            {
                // Only terrain output is compared, so decoration features are disabled for both
                // passes.
                env.enableTrees = false;
                env.enableVegetation = false;
                env.enableOres = false;
                for (int i = 0; i < coordinates.Count; i++)
                {
                    // Resetting before every baseline chunk makes each baseline start from default
                    // cache values rather than from state left by the previous chunk.
                    ResetFields(fields, terrain);
                    var baseline = Paint(env, terrain, codec, fields, coordinates[i], false, owned);
                    report.baseline.Add(baseline);
                    baselineByCoordinate[CoordinateKey(baseline)] = baseline;
                    AccumulateBaselineCoverage(report, baseline);
                }

                // The poisoned pass does no reset; Paint writes the extreme values just before
                // each PaintChunk call.
                for (int offset = 0; offset < coordinates.Count; offset++)
                {
                    // With 12 coordinates and reverse set, offset 0 paints index 11 first, which
                    // changes which chunk follows which.
                    int source = reverse ? (coordinates.Count - 1 - offset) : offset;
                    var poisoned = Paint(env, terrain, codec, fields, coordinates[source], true, owned);
                    if (baselineByCoordinate.TryGetValue(CoordinateKey(poisoned), out var reference))
                    {
                        poisoned.matchesBaseline = poisoned.painted == reference.painted &&
                                                   string.Equals(poisoned.payloadSha256, reference.payloadSha256,
                                                       StringComparison.Ordinal);
                    }

                    allMatched &= poisoned.matchesBaseline;
                    report.poisoned.Add(poisoned);
                }

                // waterSeen is not part of coverage; surface water alone does not count.
                report.aquiferCovered = report.belowGroundWaterSeen &&
                                        report.baselineFinalColumnNeighborResolutionSeen;
                // An empty coordinate list counts as a mismatch, so the method throws at the end.
                report.matchesAllPoisoned = allMatched && coordinates.Count > 0;
                report.executed = coordinates.Count > 0 && report.baseline.Count == coordinates.Count &&
                                  report.poisoned.Count == coordinates.Count;
                // A coverage gap only fills in issue; by itself it does not make the method throw.
                if (!report.aquiferCovered)
                {
                    var gaps = new List<string>();
                    if (!report.belowGroundWaterSeen)
                        gaps.Add("no below-ground water voxel observed (surface water is recorded separately)");
                    if (!report.baselineFinalColumnNeighborResolutionSeen)
                        gaps.Add("no enabled neighbor resolution observed in the final column after a baseline paint");
                    report.issue = "Coverage gap: " + string.Join("; ", gaps.ToArray()) +
                                   ". This run does not establish aquifer coverage.";
                }
                // When coverage is complete, issue is still null here and the text ends after
                // "Coverage: ".
                if (!report.matchesAllPoisoned)
                    report.issue = "Poisoned-cache output differed from baseline. Coverage: " + report.issue;
            }
            catch (Exception exception)
            {
                // The exception is kept and rethrown only after the finally block has restored
                // settings and destroyed chunks.
                failure = exception;
                report.executed = false;
                report.aquiferCovered = false;
                report.issue = exception.GetType().Name + ": " + exception.Message;
            }
            finally
            {
                env.enableTrees = originalTrees != 0;
                env.enableVegetation = originalVegetation;
                env.enableOres = originalOres;
                for (int i = 0; i < owned.Count; i++)
                {
                    var item = owned[i];
                    // Unity's equality reports destroyed objects as null, so those are skipped.
                    if (item == null) continue;
                    // Destroy is deferred and meant for play mode, while edit mode needs
                    // DestroyImmediate.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(item);
                    else UnityEngine.Object.DestroyImmediate(item);
                }
            }

            string json = JsonUtility.ToJson(report, true);
            // The report JSON becomes the message and the original exception is kept as the inner
            // exception.
            if (failure != null) throw new InvalidOperationException(json, failure);
            if (!report.matchesAllPoisoned) throw new InvalidOperationException(json);
            return json;
        }

        private static List<Vector3Int> BuildCoordinates(VoxelPlayEnvironment env, TerrainDefaultGenerator terrain)
        {
            // Chunks are 16 voxels tall, so waterLevel 40 gives surface row 2.
            int surfaceY = Mathf.FloorToInt(env.waterLevel / 16f);
            // With minHeight -10, ceil(-18/16) is -1, so bottomY is max(0,-1)=0 and rows 0..2 give
            // 12 coordinates. At most three rows are used. A high minHeight such as 60 with
            // waterLevel 40 gives bottomY 4 and an empty list.
            int bottomY = Math.Max(surfaceY - 2, Mathf.CeilToInt((terrain.minHeight - 8f) / 16f));
            var result = new List<Vector3Int>(12);
            // Four chunk XZ offsets, with the vector's y used as z; each is repeated for every
            // row.
            var neighbours = new[] { new Vector2Int(-1, -1), new Vector2Int(0, 0), new Vector2Int(1, -1), new Vector2Int(2, 1) };
            for (int y = bottomY; y <= surfaceY; y++)
                for (int i = 0; i < neighbours.Length; i++)
                    result.Add(new Vector3Int(neighbours[i].x, y, neighbours[i].y));
            return result;
        }

        private static Row Paint(VoxelPlayEnvironment env, TerrainDefaultGenerator terrain,
            VoxelPlay4ChunkCodec codec, FieldInfo[] fields, Vector3Int coordinate, bool poison,
            List<GameObject> ownedObjects)
        {
            var gameObject = new GameObject("IxdeZa Aquifer Probe Chunk");
            // The object is registered before any later step can throw, so it is always cleaned
            // up.
            ownedObjects.Add(gameObject);
            var chunk = gameObject.AddComponent<VoxelChunk>();
            // The position is the chunk centre; coordinate (2,0,1) gives (40,8,24).
            chunk.position = new Vector3d(coordinate.x * 16 + 8, coordinate.y * 16 + 8, coordinate.z * 16 + 8);
            chunk.allowTrees = false;
            chunk.voxels = new Voxel[16 * 16 * 16];
            for (int i = 0; i < chunk.voxels.Length; i++) chunk.voxels[i] = Voxel.Hole;
            // Height info is looked up at the chunk's minimum X/Z corner and is indexed below by
            // column 0..255.
            env.GetHeightMapInfoFast(chunk.position.x - 8, chunk.position.z - 8, out var infos);

            // Poisoning happens after the height lookup, directly before PaintChunk, so PaintChunk
            // is the first code to see the extreme values.
            if (poison) Poison(fields, terrain);
            bool painted = terrain.PaintChunk(chunk);
            byte[] stable = codec.CaptureStable(chunk).Encode();

            var row = new Row
            {
                chunkX = coordinate.x, chunkY = coordinate.y, chunkZ = coordinate.z,
                painted = painted, payloadSha256 = Sha256(stable)
            };
            int worldBaseY = coordinate.y * 16;
            for (int i = 0; i < chunk.voxels.Length; i++)
            {
                Voxel voxel = chunk.voxels[i];
                if (voxel.hasWater) row.waterVoxelCount++;
                if (voxel.typeIndex == 2) row.holeVoxelCount++;
                if (!voxel.hasWater) continue;
                // Voxels are laid out as layer*256 + column; i=600 is column 88 in layer 2, which
                // is worldY base+2.
                int columnIndex = i % 256;
                int worldY = worldBaseY + (i / 256);
                // With groundLevel 30, worldY 28 counts as below ground and 29 counts as surface.
                if (worldY < infos[columnIndex].groundLevel - 1) row.belowGroundWaterVoxelCount++;
                else row.surfaceWaterVoxelCount++;
            }

            // The snapshot shows the cache as this paint left it, which the baseline coverage
            // check inspects.
            ReadState(fields, terrain, row);
            return row;
        }

        /// <summary>
        /// Both flags claim a valid cache while every number sits at an extreme, so any read of the
        /// cache would change the output.
        /// </summary>
        private static void Poison(FieldInfo[] fields, TerrainDefaultGenerator terrain)
        {
            Set(fields, terrain, "aqEnabled", true);
            Set(fields, terrain, "aqNeighboursResolved", true);
            Set(fields, terrain, "aqWaterLevel", int.MaxValue);
            Set(fields, terrain, "aqGroundLevel", int.MinValue);
            Set(fields, terrain, "aqColX", int.MaxValue);
            Set(fields, terrain, "aqColZ", int.MinValue);
            Set(fields, terrain, "aqGroundNegX", int.MaxValue);
            Set(fields, terrain, "aqGroundPosX", int.MinValue);
            Set(fields, terrain, "aqGroundNegZ", int.MaxValue);
            Set(fields, terrain, "aqGroundPosZ", int.MinValue);
            Set(fields, terrain, "aqColWorldX", double.MaxValue);
            Set(fields, terrain, "aqColWorldZ", double.MinValue);
        }

        /// <summary>
        /// Value-type fields get their default (false, 0, 0.0) through Activator and reference-type
        /// fields get null.
        /// </summary>
        private static void ResetFields(FieldInfo[] fields, TerrainDefaultGenerator terrain)
        {
            for (int i = 0; i < fields.Length; i++)
                fields[i].SetValue(terrain,
                    fields[i].FieldType.IsValueType ? Activator.CreateInstance(fields[i].FieldType) : null);
        }

        /// <summary>
        /// Returns null as soon as one name is missing, which CaptureJson reports as an unresolved
        /// cache.
        /// </summary>
        private static FieldInfo[] ResolveFields(Type type)
        {
            var result = new FieldInfo[AquiferFields.Length];
            for (int i = 0; i < AquiferFields.Length; i++)
            {
                result[i] = typeof(TerrainDefaultGenerator).GetField(AquiferFields[i],
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (result[i] == null) return null;
            }
            return result;
        }

        /// <summary>
        /// Linear search by name; a name that is not in the array is ignored without error.
        /// </summary>
        private static void Set(FieldInfo[] fields, TerrainDefaultGenerator terrain, string name, object value)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Name == name)
                {
                    fields[i].SetValue(terrain, value);
                    return;
                }
            }
        }

        /// <summary>
        /// The unboxing casts need the fields to be exactly bool, int or double; any other type
        /// throws, and CaptureJson's catch records it.
        /// </summary>
        private static void ReadState(FieldInfo[] fields, TerrainDefaultGenerator terrain, Row row)
        {
            row.aqEnabled = (bool)Get(fields, terrain, "aqEnabled");
            row.aqNeighboursResolved = (bool)Get(fields, terrain, "aqNeighboursResolved");
            row.aqWaterLevel = (int)Get(fields, terrain, "aqWaterLevel");
            row.aqGroundLevel = (int)Get(fields, terrain, "aqGroundLevel");
            row.aqColX = (int)Get(fields, terrain, "aqColX");
            row.aqColZ = (int)Get(fields, terrain, "aqColZ");
            row.aqGroundNegX = (int)Get(fields, terrain, "aqGroundNegX");
            row.aqGroundPosX = (int)Get(fields, terrain, "aqGroundPosX");
            row.aqGroundNegZ = (int)Get(fields, terrain, "aqGroundNegZ");
            row.aqGroundPosZ = (int)Get(fields, terrain, "aqGroundPosZ");
            row.aqColWorldX = (double)Get(fields, terrain, "aqColWorldX");
            row.aqColWorldZ = (double)Get(fields, terrain, "aqColWorldZ");
        }

        /// <summary>
        /// Unlike Set, an unknown name throws MissingFieldException.
        /// </summary>
        private static object Get(FieldInfo[] fields, TerrainDefaultGenerator terrain, string name)
        {
            for (int i = 0; i < fields.Length; i++)
                if (fields[i].Name == name) return fields[i].GetValue(terrain);
            throw new MissingFieldException(typeof(TerrainDefaultGenerator).FullName, name);
        }

        /// <summary>
        /// Called for baseline rows only; the flags are ORed, so one qualifying chunk is enough.
        /// </summary>
        private static void AccumulateBaselineCoverage(Report report, Row row)
        {
            report.waterSeen |= row.waterVoxelCount > 0;
            report.belowGroundWaterSeen |= row.belowGroundWaterVoxelCount > 0;
            // The cache must report column (15,15) as enabled with its neighbours resolved.
            report.baselineFinalColumnNeighborResolutionSeen |= row.aqEnabled && row.aqNeighboursResolved &&
                                                               row.aqColX == 15 && row.aqColZ == 15;
        }

        private static InvalidOperationException Failure(Report report, Exception inner)
        {
            return new InvalidOperationException(JsonUtility.ToJson(report, true), inner);
        }
        /// <summary>
        /// Key format is "x,y,z", for example "-1,2,-1", so the baseline and poisoned rows of one
        /// chunk share a key.
        /// </summary>
        private static string CoordinateKey(Row row)
        {
            return row.chunkX + "," + row.chunkY + "," + row.chunkZ;
        }

        /// <summary>
        /// Gives 64 lowercase hex characters with the dashes removed, compared ordinally against
        /// the baseline.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
