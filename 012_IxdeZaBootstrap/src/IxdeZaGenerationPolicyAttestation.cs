/*
 * Builds and checks a JSON attestation of the terrain generator's graph references and of the
 * environment flags that shape world generation, so a runtime environment can be compared with a
 * prepared expectation. Every public capture method funnels into Capture. Capture wraps the
 * caller's resolver so each identity must match the stable identity format. It fills a Snapshot
 * whose schemaVersion rises from 1 to 4 as world policies, imported assets, closure policies and
 * derived caches are added, and it refuses to serialize anything Valid rejects.
 * ValidateExpectedJson re-parses two such strings, validates both, then requires them to be
 * identical character for character.
 */
using System;
using System.Globalization;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaGenerationPolicyAttestation
    {
        /// <summary>
        /// The only flag set a prepared expectation may carry, in the fixed order Valid uses to
        /// match keys by position. CaptureJson builds its runtime list in the same nine-entry
        /// order, and ValidateExpectedJson requires an expected snapshot's policy to equal this
        /// array entry by entry.
        /// </summary>
        private static readonly string[] ExpectedPolicy = {
            "env.delayedInitialization=true",
            "env.enableDetailGenerators=true",
            "env.enableOres=true",
            "env.enableTrees=true",
            "env.enableVegetation=true",
            "env.loadSavedGame=false",
            "env.maxChunks=3000",
            "env.multiThreadGeneration=false",
            "env.serverMode=true"
        };

        /// <summary>
        /// Every snapshot must carry exactly this scope, both when Capture writes it and when Valid
        /// reads it back.
        /// </summary>
        private const string Scope = "native-diagnostic-policy-and-graph-assets";
        /// <summary>
        /// Each schema version has its own fixed unsupported list, chosen in Capture and compared
        /// exactly in Valid: this one for version 1, UnsupportedWorld for 2, UnsupportedClosure for
        /// 3 and UnsupportedCaches for 4.
        /// </summary>
        private static readonly string[] Unsupported = {"unsupported: imported asset bytes and model/material/collider lifecycle", "unsupported: generator-specific, biome, strata, detail and other environment policies"};
        private static readonly string[] UnsupportedWorld = {"unsupported: biome and detail stable identities, voxel/model references, distributions and strata", "unsupported: detail subclass policies, generator-specific and other environment policies", "unsupported: imported source bytes, mips, non-graph assets and model/material/collider lifecycle"};
        private static readonly string[] UnsupportedClosure = {"unsupported: derived distribution/strata caches, referenced voxel/model contents and lifecycle", "unsupported: nonserialized subclass state, other generator and environment policies", "unsupported: imported source bytes, mips, non-graph asset samples and model/material/collider lifecycle"};
        private static readonly string[] UnsupportedCaches = {"unsupported: referenced voxel/model contents, owned generator policies and lifecycle", "unsupported: other nonserialized subclass state, generator and environment caches", "unsupported: imported source bytes, mips, non-graph asset samples and model/material/collider lifecycle"};

        /// <summary>
        /// Serialized with JsonUtility, so the field order here fixes the order in the JSON text
        /// that ValidateExpectedJson compares ordinally. The nested *Json fields hold already
        /// serialized sub-snapshots as strings, and Valid decides which of them may be non-empty
        /// for each schemaVersion.
        /// </summary>
        [Serializable]
        public sealed class Snapshot
        {
            public int schemaVersion;
            /// <summary>
            /// Always written as false, and Valid rejects true, so no snapshot claims to cover the
            /// full generation input.
            /// </summary>
            public bool complete;
            public string scope;
            public string pack;
            public string presetKey;
            public string graphReferencesJson;
            public string worldPoliciesJson;
            public string importedGraphAssetsJson;
            public string closurePoliciesJson;
            public string derivedCachesJson;
            public string[] policy;
            public string[] unsupported;
        }

        /// <summary>
        /// Schema 1: graph references plus the expected flag list, with no world data.
        /// </summary>
        public static string CaptureExpectedJson(VoxelPlayTerrainGenerator generator, Func<UnityEngine.Object, string> resolver, string pack, string presetKey)
        {
            return Capture(generator, resolver, pack, presetKey, (String[])ExpectedPolicy.Clone());
        }

        /// <summary>
        /// Schema 2: adds world policies and imported graph assets, using the prepared world's own
        /// terrain generator.
        /// </summary>
        public static string CaptureExpectedWorldJson(WorldDefinition world, Func<UnityEngine.Object, string> resolver, string pack, string presetKey)
        {
            if (world == null)
            {
                throw new System.IO.InvalidDataException("Prepared world required.");
            }
            return Capture(world.terrainGenerator, resolver, pack, presetKey, (String[])ExpectedPolicy.Clone(), world);
        }
        /// <summary>
        /// Schema 3: adds closure policies, captured with expected set to true.
        /// </summary>
        public static string CaptureExpectedClosureJson(WorldDefinition world, Func<UnityEngine.Object, string> resolver, string pack, string presetKey)
        {
            if (world == null)
            {
                throw new System.IO.InvalidDataException("Prepared world required.");
            }
            return Capture(world.terrainGenerator, resolver, pack, presetKey, (String[])ExpectedPolicy.Clone(), world, true, true);
        }
        /// <summary>
        /// Schema 4, built from a cache snapshot the caller supplies instead of from observed live
        /// caches. That snapshot is validated here first, and Valid later also checks its biome
        /// count, geology presence and biome entries against the closure rows.
        /// </summary>
        public static string CaptureExpectedDerivedJson(WorldDefinition world, Func<UnityEngine.Object, string> resolver, string pack, string presetKey, string independentCaches)
        {
            if (world == null || !IxdeZaGenerationDerivedCaches.ValidateJson(independentCaches))
            {
                throw new System.IO.InvalidDataException("Independent prepared cache snapshot required.");
            }
            return Capture(world.terrainGenerator, resolver, pack, presetKey, (String[])ExpectedPolicy.Clone(), world, true, true, independentCaches);
        }

        /// <summary>
        /// Runtime side of the comparison. It reads the live flags in ExpectedPolicy's order,
        /// formats maxChunks with the invariant culture so the text does not depend on the
        /// machine's locale, and always requests closure and observed caches. A successful result
        /// therefore has schemaVersion 4 and can only equal an expectation that also has
        /// schemaVersion 4.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, Func<UnityEngine.Object, string> resolver, string pack, string presetKey)
        {
            Func<bool, string> Flag = value => value ? "true" : "false";
            // Every link from the environment down to an initialized terrain generator is checked
            // before any flag is read.
            if (env == null || !env.initialized || env.world == null || env.world.terrainGenerator == null || !env.world.terrainGenerator.isInitialized)
            {
                throw new System.IO.InvalidDataException("Initialized native environment required for policy attestation.");
            }
            return Capture(env.world.terrainGenerator, resolver, pack, presetKey, new[]
            {
                "env.delayedInitialization=" + Flag(env.delayedInitialization),
                "env.enableDetailGenerators=" + Flag(env.enableDetailGenerators),
                "env.enableOres=" + Flag(env.enableOres),
                "env.enableTrees=" + Flag(env.enableTrees),
                "env.enableVegetation=" + Flag(env.enableVegetation),
                "env.loadSavedGame=" + Flag(env.loadSavedGame),
                "env.maxChunks=" + env.maxChunks.ToString(CultureInfo.InvariantCulture),
                "env.multiThreadGeneration=" + Flag(env.multiThreadGeneration),
                "env.serverMode=" + Flag(env.serverMode)
            }, env.world, true, false, null, true);
        }

        /// <summary>
        /// The optional arguments decide the schema: world selects version 2, closure selects 3,
        /// and observeCaches or a non-null independentCaches selects 4. Observed caches win when
        /// both are given. Each later stage overwrites the schemaVersion and unsupported list set
        /// by the stage before it, so the pair always matches what Valid expects for that version.
        /// </summary>
        private static string Capture(VoxelPlayTerrainGenerator generator, Func<UnityEngine.Object, string> resolver, string pack, string presetKey, string[] policy, WorldDefinition world = null, bool closure = false, bool expected = false, string independentCaches = null, bool observeCaches = false)
        {
            if (resolver == null)
            {
                throw new System.IO.InvalidDataException("Stable asset resolver required.");
            }
            // Only this wrapper, not the raw resolver, is handed to the sub-captures. A resolver
            // answer that is not in the stable format therefore aborts the whole capture instead
            // of reaching the JSON.
            Func<UnityEngine.Object, string> stable = asset =>
            {
                string identity = resolver(asset);
                if (!StableIdentity(identity))
                {
                    throw new System.IO.InvalidDataException("Invalid stable graph asset identity.");
                }
                return identity;
            };
            var snapshot = new Snapshot
            {
                schemaVersion = 1,
                complete = false,
                scope = Scope,
                pack = pack,
                presetKey = presetKey,
                graphReferencesJson = IxdeZaGenerationGraphReferences.CaptureJson(generator, stable, pack, presetKey),
                policy = policy,
                unsupported = (String[])Unsupported.Clone()
            };
            if (world != null)
            {
                snapshot.schemaVersion = 2;
                snapshot.worldPoliciesJson = IxdeZaGenerationWorldPolicies.CaptureJson(world);
                snapshot.importedGraphAssetsJson = IxdeZaGenerationImportedAssets.CaptureJson(
                    generator,
                    stable);
                snapshot.unsupported = (String[])UnsupportedWorld.Clone();
                if (closure)
                {
                    snapshot.schemaVersion = 3;
                    snapshot.closurePoliciesJson = IxdeZaGenerationClosurePolicies.CaptureJson(world, stable, expected);
                    snapshot.unsupported = (String[])UnsupportedClosure.Clone();
                    if (observeCaches || independentCaches != null)
                    {
                        snapshot.schemaVersion = 4;
                        snapshot.derivedCachesJson = observeCaches ? IxdeZaGenerationDerivedCaches.CaptureJson(world, stable) : independentCaches; snapshot.unsupported = (String[])UnsupportedCaches.Clone();
                    }
                }
            }
            // Capture runs the same checks as the reader, so it never returns text that
            // ValidateExpectedJson would reject as malformed. At version 4, a duplicate or missing
            // closure row surfaces here as an exception from FindSingleClosureRow, not as a false
            // result.
            if (!Valid(snapshot))
            {
                throw new System.IO.InvalidDataException("Unsupported policy snapshot.");
            }
            return JsonUtility.ToJson(snapshot);
        }

        /// <summary>
        /// Both strings must be exactly what JsonUtility would write for their parsed objects, so
        /// extra whitespace or reordered or unknown fields fail before the ordinal comparison. Only
        /// the expected policy must equal ExpectedPolicy; the actual policy just needs valid
        /// values, and the final whole-string equality then forces it to match too. Any exception,
        /// including those thrown inside Valid, yields false with the malformed reason.
        /// </summary>
        public static bool ValidateExpectedJson(string expectedJson, string actualJson, out string reason)
        {
            reason = "Malformed or unsupported policy snapshot.";
            try
            {
                Snapshot expected = JsonUtility.FromJson<Snapshot>(expectedJson);
                Snapshot actual = JsonUtility.FromJson<Snapshot>(actualJson);
                if (!Valid(expected) || !Valid(actual) || !StringsEqual(expected.policy, ExpectedPolicy) || JsonUtility.ToJson(expected) != expectedJson || JsonUtility.ToJson(actual) != actualJson)
                {
                    return false;
                }
                // Once both texts are canonical, any difference in flags, references, world data
                // or caches makes them differ.
                if (!String.Equals(expectedJson, actualJson, StringComparison.Ordinal))
                {
                    reason = "Runtime policy or stable graph asset references differ from prepared expectation.";
                    return false;
                }
                reason = "Bounded policy and graph references match; full input closure remains unsupported.";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the shape and cross-references of a snapshot. The sub-snapshot validators judge
        /// the inner formats, while this method enforces which parts exist for each schemaVersion
        /// and how they agree with each other.
        /// </summary>
        private static bool Valid(Snapshot s)
        {
            if (s == null || s.schemaVersion < 1 || s.schemaVersion > 4 || s.complete || s.scope != Scope || String.IsNullOrEmpty(s.pack) || String.IsNullOrEmpty(s.presetKey) || s.policy == null || s.policy.Length != ExpectedPolicy.Length || s.unsupported == null || String.IsNullOrEmpty(s.graphReferencesJson))
            {
                return false;
            }
            // Version 1 must not carry world or imported-asset JSON, while every later version
            // must carry both in valid form.
            if (s.schemaVersion == 1)
            {
                if (!StringsEqual(s.unsupported, Unsupported) || !String.IsNullOrEmpty(s.worldPoliciesJson) || !String.IsNullOrEmpty(s.importedGraphAssetsJson))
                {
                    return false;
                }
            }
            else if (!StringsEqual(s.unsupported, s.schemaVersion == 4 ? UnsupportedCaches : s.schemaVersion == 3 ? UnsupportedClosure : UnsupportedWorld) || !IxdeZaGenerationWorldPolicies.ValidateJson(s.worldPoliciesJson) || !IxdeZaGenerationImportedAssets.ValidateJson(s.importedGraphAssetsJson))
            {
                return false;
            }
            // Closure policies must be present from version 3 on and absent before it.
            if (s.schemaVersion >= 3 ? !IxdeZaGenerationClosurePolicies.ValidateJson(s.closurePoliciesJson) : !String.IsNullOrEmpty(s.closurePoliciesJson))
            {
                return false;
            }
            // At version 4 the cache snapshot must agree with the closure rows. For example, a
            // world.biomes row with value 5 requires biomeSlotCount 5. A world.geologicalLayers
            // value of 0 requires geology.present to be false, and any positive count requires it
            // to be true. Every cached biome must also appear as a BiomeDefinition row with the
            // same path and identity.
            if (s.schemaVersion == 4)
            {
                if (!IxdeZaGenerationDerivedCaches.ValidateJson(s.derivedCachesJson))
                {
                    return false;
                }
                var cache = JsonUtility.FromJson<IxdeZaGenerationDerivedCaches.Snapshot>(s.derivedCachesJson);
                var rows = JsonUtility.FromJson<IxdeZaGenerationClosurePolicies.Snapshot>(s.closurePoliciesJson).rows;
                var biomeCount = FindSingleClosureRow(rows, "world.biomes");
                if (biomeCount.value != cache.biomeSlotCount.ToString(CultureInfo.InvariantCulture))
                {
                    return false;
                }
                // Int32.Parse throws on a non-numeric value; the exception reaches the caller, and
                // ValidateExpectedJson turns it into false.
                int layerCount = Int32.Parse(FindSingleClosureRow(rows, "world.geologicalLayers").value, CultureInfo.InvariantCulture);
                if (cache.geology.present != layerCount > 0)
                {
                    return false;
                }
                foreach (var entry in cache.biomes)
                {
                    if (!HasClosureBiomeRow(rows, entry.path, entry.identity))
                    {
                        return false;
                    }
                }
            }
            else if (!String.IsNullOrEmpty(s.derivedCachesJson))
            {
                return false;
            }
            // Keys are matched by position, so a reordered policy list fails even when every key
            // is present. Every flag other than maxChunks must be exactly the lowercase text true
            // or false.
            for (int i = 0; i < s.policy.Length; i++)
            {
                string key = ExpectedPolicy[i].Split('=')[0] + "=";
                if (s.policy[i] == null || !s.policy[i].StartsWith(key, StringComparison.Ordinal))
                {
                    return false;
                }
                string value = s.policy[i].Substring(key.Length);
                // maxChunks must be a positive canonical decimal. NumberStyles.None rejects signs
                // and spaces, and the round-trip test rejects leading zeros, so 3000 passes while
                // 03000 and +3000 fail.
                if (key == "env.maxChunks=")
                {
                    int chunks;
                    if (!Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out chunks) || chunks <= 0 || chunks.ToString(CultureInfo.InvariantCulture) != value)
                    {
                        return false;
                    }
                }
                else if (value != "true" && value != "false")
                {
                    return false;
                }
            }
            // The graph snapshot must belong to the same pack and preset as the outer snapshot and
            // stay within 1 to 4096 steps and 1 to 65536 edges.
            var graph = JsonUtility.FromJson<IxdeZaGenerationGraphReferences.Snapshot>(s.graphReferencesJson);
            if (graph == null || graph.schemaVersion != 1 || graph.scope != "graph-object-references-only" || graph.pack != s.pack || graph.presetKey != s.presetKey || String.IsNullOrEmpty(graph.generatorType) || graph.stepCount < 1 || graph.stepCount > 4096 || graph.edges == null || graph.edges.Count == 0 || graph.edges.Count > 65536)
            {
                return false;
            }
            // Edge paths must rise strictly in ordinal order, which also rules out duplicate
            // paths. Each identity is either the literal null or a stable identity.
            string previous = null;
            foreach (var edge in graph.edges)
            {
                if (edge == null || String.IsNullOrEmpty(edge.path) || String.IsNullOrEmpty(edge.type) || previous != null && StringComparer.Ordinal.Compare(previous, edge.path) >= 0 || edge.identity != "null" && !StableIdentity(edge.identity))
                {
                    return false;
                }
                previous = edge.path;
            }
            // Imported assets must mirror, in the same order, exactly the Texture2D and
            // TerrainData edges whose identity is not null. For example, edges a (texture), b
            // (another type) and c (terrain data) require imported entries [a, c] with matching
            // path, identity and type. A missing or extra entry fails.
            if (s.schemaVersion >= 2)
            {
                var imported = JsonUtility.FromJson<IxdeZaGenerationImportedAssets.Snapshot>(s.importedGraphAssetsJson);
                string textureType = typeof(Texture2D).FullName;
                string terrainType = typeof(TerrainData).FullName;
                int exact = 0;
                for (int i = 0; i < graph.edges.Count; i++)
                {
                    var edge = graph.edges[i];
                    if (edge.identity == "null" || edge.type != textureType && edge.type != terrainType)
                    {
                        continue;
                    }
                    if (exact >= imported.entries.Length)
                    {
                        return false;
                    }
                    var entry = imported.entries[exact++];
                    if (edge.path != entry.path || edge.identity != entry.identity || edge.type != entry.type)
                    {
                        return false;
                    }
                }
                if (exact != imported.entries.Length)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ordinal comparison, element by element. Two null arrays count as equal through the
        /// reference check.
        /// </summary>
        private static bool StringsEqual(string[] left, string[] right)
        {
            if (left == right)
            {
                return true;
            }
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (!String.Equals(left[i], right[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the single row with this path and throws when there is none or more than one. A
        /// version 4 snapshot therefore needs exactly one world.biomes row and one
        /// world.geologicalLayers row.
        /// </summary>
        private static IxdeZaGenerationClosurePolicies.Row FindSingleClosureRow(IxdeZaGenerationClosurePolicies.Row[] rows, string path)
        {
            IxdeZaGenerationClosurePolicies.Row result = null;
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].path != path)
                {
                    continue;
                }
                if (result != null)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching element");
                }
                result = rows[i];
            }
            if (result == null)
            {
                throw new InvalidOperationException("Sequence contains no matching element");
            }
            return result;
        }

        /// <summary>
        /// True if any row binds this path to this identity as a BiomeDefinition asset. Closure
        /// biome rows that have no cache entry are not rejected here.
        /// </summary>
        private static bool HasClosureBiomeRow(IxdeZaGenerationClosurePolicies.Row[] rows, string path, string identity)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                if (row.path == path && row.type == "asset:VoxelPlay.BiomeDefinition" && row.value == identity)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts three colon-separated parts: 32 lowercase hex digits, a decimal integer that may
        /// be negative, and 32 lowercase hex digits. This is the form the catalog's Resolve
        /// produces after lowercasing, and uppercase hex fails.
        /// </summary>
        private static bool StableIdentity(string value)
        {
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-f]{32}:-?[0-9]+:[0-9a-f]{32}$");
        }
    }
}
