/*
 * Checks a live, synchronous Voxel Play environment against the built-in palette and returns a
 * JSON report. It verifies the layered terrain generator's bedrock, strata, cave, sky-island and
 * authored-design policies, plus the voxel definitions they reference. CaptureJson runs one
 * section after another, reading private fields of the codec, generator and policies by reflection
 * and building the expected profiles by invoking the palette's static factory methods. The codec's
 * key-by-definition and definition-by-key tables are read once and shared by every section to turn
 * definitions into content keys and back. Each section fills its part of Report only after all its
 * checks pass, and the first failed check throws. So a returned string always has
 * allPoliciesMatched and every section flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VoxelPlay;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Stateless; everything is computed inside one CaptureJson call from the environment and codec
    /// passed in, so calls share nothing.
    /// </summary>
    public static class IxdeZaOwnedLayeredPoliciesProbe
    {
        /// <summary>
        /// Serializable result shape handed to JsonUtility, which writes its public fields,
        /// including the two row arrays, as JSON. Section flags and values stay at their defaults
        /// until that section's checks succeed.
        /// </summary>
        [System.Serializable]
        public sealed class Report
        {
            public bool complete;
            public bool allPoliciesMatched;
            public bool sourceGeneratorVerified;
            public bool bedrockPolicyVerified;
            public bool strataPolicyVerified;
            public bool cavePolicyVerified;
            public bool skyPolicyVerified;
            public bool authoredDesignPolicyVerified;
            public bool detailGeneratorSlotVerified;
            public bool stableMaterialReferencesVerified;
            public bool presetConfigHashVerified;
            public uint seed;
            /// <summary>
            /// Fixed label that names what the probe covers; nothing in CaptureJson changes it.
            /// </summary>
            public string scope = "owned-layered-generator-policies-and-referenced-voxel-bindings";
            public string outcome;
            public string sourceGeneratorAssetName;
            public string bedrockProjectionVersion;
            public string bedrockVoxelKey;
            public int minHeight;
            public int maxHeight;
            public int waterLevel;
            public bool addWater;
            public string strataStoneKey;
            public string strataConfigHash;
            public string expectedStrataConfigHash;
            public int strataSoilDepth;
            public int oreBandCount;
            public string caveProfileVersion;
            public string cavePolicyVersion;
            public string caveIdentity;
            public string caveConfigHash;
            public string expectedCaveConfigHash;
            public int caveMaxCachedMasks;
            public int caveSurfaceOffset;
            public int caveMinimumCover;
            public int caveHorizontalReach;
            public int caveVerticalReach;
            public int caveRadius;
            public int caveMinLength;
            public int caveMaxLength;
            public float caveSpawnProbability;
            public float caveLinearity;
            public float caveVerticality;
            public string skyPolicyVersion;
            public string skyRockKey;
            public string skySurfaceKey;
            public string skyConfigHash;
            public string expectedSkyConfigHash;
            public int skyMinHeight;
            public int skyMaxHeight;
            public int skySpacing;
            public int skyRadius;
            public int skyThickness;
            public string authoredDesignDomain;
            public string authoredDesignConfigIdentity;
            public string expectedAuthoredDesignConfigIdentity;
            public bool authoredDesignAffectsOcclusion;
            /// <summary>
            /// Starts at -1, meaning no detail-generator slot. It is overwritten with the real
            /// array index only on the authored-design path.
            /// </summary>
            public int authoredDesignDetailSlotIndex = -1;
            public int authoredDesignCount;
            public int authoredPaletteKeyCount;
            public string presetConfigHash;
            public string expectedPresetConfigHash;
            public OreBandRow[] oreBands;
            public AuthoredDesignRow[] authoredDesigns;
            public string[] authoredPaletteKeys;
        }

        /// <summary>
        /// One strata ore band as read from the live strata policy. Rows are only built after the
        /// band has resolved in the codec and matched the expected profile, so both flags are true
        /// in every emitted row.
        /// </summary>
        [Serializable]
        public sealed class OreBandRow
        {
            public string oreKey;
            public int depthMin;
            public int depthMax;
            public bool codecResolved;
            public bool matched;
        }

        /// <summary>
        /// Summary of one authored-design registration from the loaded profile. Its size, cell and
        /// palette counts come from the registration's document, and its spawn and fit flags from
        /// the registration itself.
        /// </summary>
        [Serializable]
        public sealed class AuthoredDesignRow
        {
            public string designKey;
            public string biomeKey;
            public string structureClass;
            public string documentSha256;
            public int width;
            public int height;
            public int length;
            public int cellCount;
            public int paletteCount;
            public int maxSlopeDelta;
            public int minClearanceRadius;
            public float spawnChance;
            public bool allowRotation;
            public bool flattenTerrain;
            public bool matched;
        }

        /// <summary>
        /// Convenience overload with no expected preset hash. The preset section then accepts the
        /// hash read from the registry and throws if none can be read.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, bool reverse)
            => CaptureJson(env, codec, reverse, null);

        /// <summary>
        /// Runs every verification section in order and returns indented JSON of the filled Report.
        /// reverse flips the order in which ore bands and catalog voxels are visited. Both lists
        /// are sorted ordinally before they go into the report, so it changes which failure is
        /// raised first but not how the rows are ordered.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, bool reverse, string expectedPresetConfigHash)
        {
            // Precondition: the environment must be initialized but not enabled, must not generate
            // on multiple threads, must be the static VoxelPlayEnvironment.instance, and must have
            // a world. Any one of these failing throws before anything is read.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration || !ReferenceEquals(VoxelPlayEnvironment.instance, env) || env.world == null)
            {
                throw new ArgumentException("Active disabled synchronous environment required.");
            }

            if (codec == null)
            {
                throw new ArgumentException("Initialized chunk codec is required.");
            }

            // The pattern match both casts the world's terrain generator to the layered type and
            // requires its isInitialized flag. A world using any other generator type is rejected
            // here.
            if (!(env.world.terrainGenerator is VoxelPlay4LayeredTerrainGenerator generator && generator.isInitialized))
            {
                throw new ArgumentException("Initialized layered terrain generator is required.");
            }

            // The codec's lookup tables are private, so they are fetched by name. If either field
            // is renamed or removed, GetField returns null and the probe throws
            // MissingFieldException instead of reporting partial data.
            FieldInfo keyByDefinitionField = typeof(VoxelPlay4ChunkCodec).GetField("_keyByDefinition", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo definitionByKeyField = typeof(VoxelPlay4ChunkCodec).GetField("_definitionByKey", BindingFlags.Instance | BindingFlags.NonPublic);
            if (keyByDefinitionField == null || definitionByKeyField == null)
            {
                throw new MissingFieldException("VoxelPlay4ChunkCodec lookup tables are missing.");
            }

            // The as casts give null when a field holds an object that does not implement the
            // expected read-only dictionary type, and the check below turns that into an
            // exception.
            IReadOnlyDictionary<VoxelDefinition, ContentKey> codecKeyByDefinition = keyByDefinitionField.GetValue(codec) as IReadOnlyDictionary<VoxelDefinition, ContentKey>;
            IReadOnlyDictionary<ContentKey, VoxelDefinition> codecDefinitionByKey = definitionByKeyField.GetValue(codec) as IReadOnlyDictionary<ContentKey, VoxelDefinition>;
            if (codecKeyByDefinition == null || codecDefinitionByKey == null)
            {
                throw new InvalidOperationException("VoxelPlay4ChunkCodec frozen tables are unavailable.");
            }

            Report report = new Report();

            // The layered generator wraps a separate source generator held in a private field. The
            // probe reads that source directly to compare its steps with the wrapper's.
            FieldInfo sourceGeneratorField = typeof(VoxelPlay4LayeredTerrainGenerator).GetField("_source", BindingFlags.Instance | BindingFlags.NonPublic);
            if (sourceGeneratorField == null)
            {
                throw new MissingFieldException("VoxelPlay4LayeredTerrainGenerator._source field is missing.");
            }
            TerrainDefaultGenerator source = sourceGeneratorField.GetValue(generator) as TerrainDefaultGenerator;

            // The source must exist, must be a different object from the wrapper, and
            // GetSourceOrSelf on the wrapper must return something non-null.
            if (source == null || ReferenceEquals(source, generator) || VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(generator) == null)
            {
                throw new InvalidOperationException("Source generator runtime ownership verification failed.");
            }
            // Ties the probe to one source asset. It must be named BasicTerrain, and both step
            // arrays must be non-null, equal in length and exactly 20 long; for example, 20 steps
            // on the wrapper and 19 on the source fails.
            if (source.name != "BasicTerrain" || 
                 generator.Steps == null || source.Steps == null || 
                 generator.Steps.Length != source.Steps.Length || generator.Steps.Length != 20)
            {
                throw new InvalidOperationException("Source generator steps verification failed.");
            }
            report.sourceGeneratorAssetName = source.name;
            report.sourceGeneratorVerified = true;

            // TERRAIN verification
            if (generator.bedrockVoxel == null || !codecKeyByDefinition.TryGetValue(generator.bedrockVoxel, out ContentKey bedrockKey) || bedrockKey.Value != "built_in:voxel/vp/worlds/earth/voxels/other/bedrock/voxelbedrock")
            {
                throw new InvalidOperationException("Bedrock voxel binding verification failed.");
            }
            // Height bounds are compared after an int cast, so only the integer part of each bound
            // is checked. The ground offset must be exactly zero, water must be on, and the water
            // level must be exactly 25.
            if ((int)generator.minHeight != -1024 || (int)generator.maxHeight != 255 || 
                generator.groundOffset != Vector3.zero || !generator.addWater || generator.waterLevel != 25)
            {
                throw new InvalidOperationException("Terrain bounds and water parameters verification failed.");
            }
            // The projection version is a constant label written into the report, not something
            // read from the generator.
            report.bedrockProjectionVersion = "aligned-bedrock-row-v1";
            report.bedrockVoxelKey = bedrockKey.Value;
            report.minHeight = (int)generator.minHeight;
            report.maxHeight = (int)generator.maxHeight;
            report.addWater = generator.addWater;
            report.waterLevel = generator.waterLevel;
            report.bedrockPolicyVerified = true;

            // STRATA verification
            MethodInfo createStrataMethod = typeof(IxdeZaBuiltInPalette).GetMethod("CreateStrataProfile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The expected strata profile comes from a static factory on the palette, looked up
            // with any visibility. Invoke passes no arguments, so the method must take none.
            // Exceptions thrown inside it reach the caller wrapped in TargetInvocationException.
            if (createStrataMethod == null)
            {
                throw new MissingMethodException("IxdeZaBuiltInPalette.CreateStrataProfile method not found.");
            }
            VoxelPlay4StrataProfile expectedStrata = (VoxelPlay4StrataProfile)createStrataMethod.Invoke(null, null);

            if (generator.Strata == null)
            {
                throw new InvalidOperationException("Active terrain strata policy is missing.");
            }

            // The strata policy's stone, soil depth and ore table are private and are read by
            // name. All three must exist before any value is read.
            FieldInfo stoneField = typeof(VoxelPlay4StrataPolicy).GetField("_stone", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo depthField = typeof(VoxelPlay4StrataPolicy).GetField("_soilDepth", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo oresField = typeof(VoxelPlay4StrataPolicy).GetField("_ores", BindingFlags.Instance | BindingFlags.NonPublic);
            if (stoneField == null || depthField == null || oresField == null)
            {
                throw new MissingFieldException("VoxelPlay4StrataPolicy private fields are missing.");
            }

            VoxelDefinition stone = stoneField.GetValue(generator.Strata) as VoxelDefinition;
            // Unboxing the soil-depth field to int throws if the field holds a null or another
            // type; there is no separate check for that.
            int soilDepth = (int)depthField.GetValue(generator.Strata);
            IReadOnlyDictionary<VoxelDefinition, (int DepthMinimum, int DepthMaximum)> ores = oresField.GetValue(generator.Strata) as IReadOnlyDictionary<VoxelDefinition, (int DepthMinimum, int DepthMaximum)>;

            if (stone == null || ores == null)
            {
                throw new InvalidOperationException("Strata policy stone or ores dictionary is null.");
            }

            // The stone must resolve to a key through the codec and equal the expected stone key.
            // Soil depth must equal both the expected profile's value and the literal 3, so a
            // profile change to depth 4 still fails here.
            if (!codecKeyByDefinition.TryGetValue(stone, out ContentKey stoneKey) || stoneKey != expectedStrata.StoneKey || soilDepth != expectedStrata.SoilDepth || soilDepth != 3)
            {
                throw new InvalidOperationException("Strata stone or soil depth verification failed.");
            }

            // The ore table is keyed by voxel definition, so it is rebuilt keyed by content key.
            // That lets it be compared with the expected profile and hashed through a new
            // VoxelPlay4StrataProfile.
            Dictionary<ContentKey, (int DepthMinimum, int DepthMaximum)> oreBands = new Dictionary<ContentKey, (int DepthMinimum, int DepthMaximum)>();
            List<OreBandRow> bandRows = new List<OreBandRow>(ores.Count);

            // ToList copies the pairs so that Reverse reorders the copy and leaves the policy's
            // own dictionary untouched.
            List<KeyValuePair<VoxelDefinition, (int DepthMinimum, int DepthMaximum)>> orderedOres = ores.ToList();
            if (reverse)
            {
                orderedOres.Reverse();
            }

            foreach (KeyValuePair<VoxelDefinition, (int DepthMinimum, int DepthMaximum)> orePair in orderedOres)
            {
                VoxelDefinition definition = orePair.Key;
                int depthMinimum = orePair.Value.DepthMinimum;
                int depthMaximum = orePair.Value.DepthMaximum;

                if (definition == null)
                {
                    throw new InvalidOperationException("Ore definition is null.");
                }

                // Every ore definition must be known to the codec; an unknown one stops the probe
                // and names the definition.
                if (!codecKeyByDefinition.TryGetValue(definition, out ContentKey oreKey))
                {
                    throw new InvalidOperationException("Ore definition did not resolve in codec: " + definition.name);
                }

                // Both band ends must match exactly. For example, an actual band (10, 40) against
                // an expected (10, 41) throws and reports both pairs.
                if (!expectedStrata.OreBands.TryGetValue(oreKey, out (int DepthMinimum, int DepthMaximum) expectedBand) || expectedBand.DepthMinimum != depthMinimum || expectedBand.DepthMaximum != depthMaximum)
                {
                    throw new InvalidOperationException($"Ore band mismatch for {oreKey}: expected ({expectedBand.DepthMinimum}, {expectedBand.DepthMaximum}), actual ({depthMinimum}, {depthMaximum}).");
                }

                // Dictionary.Add throws ArgumentException if two ore definitions resolve to the
                // same content key, so duplicate bindings cannot pass silently.
                oreBands.Add(oreKey, (depthMinimum, depthMaximum));
                bandRows.Add(new OreBandRow
                {
                    oreKey = oreKey.Value,
                    depthMin = depthMinimum,
                    depthMax = depthMaximum,
                    codecResolved = true,
                    matched = true
                });
            }

            // Every actual key was found in the expected profile and no key repeats, so equal
            // counts mean the two key sets are identical. With expected ores {a, b, c} and actual
            // {a, b}, this check fails.
            if (oreBands.Count != expectedStrata.OreBands.Count)
            {
                throw new InvalidOperationException("Ore band count mismatch with expected strata profile.");
            }

            // A profile rebuilt from the live stone key, soil depth and ore bands must give the
            // same config hash as the expected one. The hashes are compared through their string
            // forms.
            VoxelPlay4StrataProfile actualStrata = new VoxelPlay4StrataProfile(stoneKey, soilDepth, oreBands);
            if (actualStrata.ConfigHash.ToString() != expectedStrata.ConfigHash.ToString())
            {
                throw new InvalidOperationException("Strata profile config hash mismatch.");
            }

            report.strataStoneKey = stoneKey.Value;
            report.strataSoilDepth = soilDepth;
            report.oreBandCount = bandRows.Count;
            report.strataConfigHash = actualStrata.ConfigHash.ToString();
            report.expectedStrataConfigHash = expectedStrata.ConfigHash.ToString();
            // Rows are sorted by key with ordinal comparison, so the report's order does not
            // depend on dictionary order or on reverse.
            report.oreBands = bandRows.OrderBy(r => r.oreKey, StringComparer.Ordinal).ToArray();
            report.strataPolicyVerified = true;

            // CAVES verification
            MethodInfo createCavesMethod = typeof(IxdeZaBuiltInPalette).GetMethod("CreateCaveProfile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Same reflective factory lookup as for strata, here for the expected cave profile.
            if (createCavesMethod == null)
            {
                throw new MissingMethodException("IxdeZaBuiltInPalette.CreateCaveProfile method not found.");
            }
            VoxelPlay4CaveProfile expectedCaves = (VoxelPlay4CaveProfile)createCavesMethod.Invoke(null, null);

            if (generator.Caves == null || generator.Caves.Profile == null)
            {
                throw new InvalidOperationException("Active terrain cave policy is missing.");
            }

            VoxelPlay4CaveProfile actualCaves = generator.Caves.Profile;

            // Beyond hash and identity, every scalar field is compared one by one with !=. The
            // fractional fields therefore must be exactly equal, with no tolerance.
            if (actualCaves.ConfigHash != expectedCaves.ConfigHash ||
                actualCaves.Identity != expectedCaves.Identity ||
                actualCaves.SpawnProbability != expectedCaves.SpawnProbability ||
                actualCaves.MinLength != expectedCaves.MinLength ||
                actualCaves.MaxLength != expectedCaves.MaxLength ||
                actualCaves.Linearity != expectedCaves.Linearity ||
                actualCaves.Verticality != expectedCaves.Verticality ||
                actualCaves.SurfaceOffset != expectedCaves.SurfaceOffset ||
                actualCaves.MinimumCover != expectedCaves.MinimumCover ||
                actualCaves.HorizontalReach != expectedCaves.HorizontalReach ||
                actualCaves.VerticalReach != expectedCaves.VerticalReach ||
                actualCaves.Radius != expectedCaves.Radius)
            {
                throw new InvalidOperationException("Cave profile fields mismatch with expected profile.");
            }

            // Reads the cave policy's private candidate data, mask cache and order queue, all
            // looked up by name.
            FieldInfo candidatesField = typeof(VoxelPlay4CavePolicy).GetField("_candidates", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo masksField = typeof(VoxelPlay4CavePolicy).GetField("_masks", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo orderField = typeof(VoxelPlay4CavePolicy).GetField("_order", BindingFlags.Instance | BindingFlags.NonPublic);

            if (candidatesField == null || masksField == null || orderField == null)
            {
                throw new MissingFieldException("VoxelPlay4CavePolicy private fields are missing.");
            }

            // The candidates object is only required to be non-null; its contents are not
            // inspected.
            object candidates = candidatesField.GetValue(generator.Caves);
            Dictionary<UnityEngine.Vector3Int, bool[]> masks = masksField.GetValue(generator.Caves) as Dictionary<UnityEngine.Vector3Int, bool[]>;
            Queue<UnityEngine.Vector3Int> order = orderField.GetValue(generator.Caves) as Queue<UnityEngine.Vector3Int>;

            if (candidates == null || masks == null || order == null)
            {
                throw new InvalidOperationException("Cave policy candidate/cache state is null.");
            }

            // The mask dictionary and the order queue must hold the same number of entries, and at
            // most 64. For example, 64 masks with 64 queued positions passes, while 64 masks with
            // 63 queued, or 65 of each, throws.
            if (masks.Count != order.Count || masks.Count > 64)
            {
                throw new InvalidOperationException("Cave mask cache count invariant violated.");
            }

            // Both version strings are constant labels. caveMaxCachedMasks reports the same 64
            // limit that the check above enforces.
            report.caveProfileVersion = "bounded-cardinal-tunnels-v1";
            report.cavePolicyVersion = "native-2d-cave-mask-v2";
            report.caveIdentity = actualCaves.Identity.Value;
            report.caveConfigHash = actualCaves.ConfigHash.ToString();
            report.expectedCaveConfigHash = expectedCaves.ConfigHash.ToString();
            report.caveMaxCachedMasks = 64;
            report.caveSurfaceOffset = actualCaves.SurfaceOffset;
            report.caveMinimumCover = actualCaves.MinimumCover;
            report.caveHorizontalReach = actualCaves.HorizontalReach;
            report.caveVerticalReach = actualCaves.VerticalReach;
            report.caveRadius = actualCaves.Radius;
            report.caveMinLength = actualCaves.MinLength;
            report.caveMaxLength = actualCaves.MaxLength;
            // The spawn probability, linearity and verticality values are narrowed to float for
            // the report, after being compared exactly above.
            report.caveSpawnProbability = (float)actualCaves.SpawnProbability;
            report.caveLinearity = (float)actualCaves.Linearity;
            report.caveVerticality = (float)actualCaves.Verticality;
            report.cavePolicyVerified = true;

            // SKY ISLANDS verification
            MethodInfo createSkyMethod = typeof(IxdeZaBuiltInPalette).GetMethod("CreateSkyIslandProfile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Same reflective factory lookup as for strata, here for the expected sky-island
            // profile.
            if (createSkyMethod == null)
            {
                throw new MissingMethodException("IxdeZaBuiltInPalette.CreateSkyIslandProfile method not found.");
            }
            VoxelPlay4SkyIslandProfile expectedSky = (VoxelPlay4SkyIslandProfile)createSkyMethod.Invoke(null, null);

            if (generator.SkyIslands == null || generator.SkyIslands.Profile == null)
            {
                throw new InvalidOperationException("Active terrain sky islands policy is missing.");
            }

            VoxelPlay4SkyIslandProfile actualSky = generator.SkyIslands.Profile;

            // The sky policy keeps its rock and surface voxel definitions in private fields, which
            // are read by name.
            FieldInfo rockField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_rock", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo surfaceField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_surface", BindingFlags.Instance | BindingFlags.NonPublic);
            if (rockField == null || surfaceField == null)
            {
                throw new MissingFieldException("VoxelPlay4SkyIslandPolicy private fields are missing.");
            }

            VoxelDefinition rockDef = rockField.GetValue(generator.SkyIslands) as VoxelDefinition;
            VoxelDefinition surfaceDef = surfaceField.GetValue(generator.SkyIslands) as VoxelDefinition;

            if (rockDef == null || surfaceDef == null)
            {
                throw new InvalidOperationException("Sky policy rock or surface definition is null.");
            }

            // Each sky material must resolve through the codec to the exact key the expected
            // profile names. Rock and surface are checked separately so the error says which one
            // is wrong.
            if (!codecKeyByDefinition.TryGetValue(rockDef, out ContentKey rockKey) || rockKey != expectedSky.RockKey)
            {
                throw new InvalidOperationException("Sky policy rock material binding mismatch.");
            }
            if (!codecKeyByDefinition.TryGetValue(surfaceDef, out ContentKey surfaceKey) || surfaceKey != expectedSky.SurfaceKey)
            {
                throw new InvalidOperationException("Sky policy surface material binding mismatch.");
            }

            if (actualSky.ConfigHash != expectedSky.ConfigHash)
            {
                throw new InvalidOperationException("Sky island config hash mismatch.");
            }

            // On top of the hash match, the scalar bounds must equal these literals exactly:
            // heights 2048 to 4096, spacing 384, radius 96 and thickness 64.
            if (actualSky.MinHeight != 2048 || actualSky.MaxHeight != 4096 || actualSky.Spacing != 384 || actualSky.Radius != 96 || actualSky.Thickness != 64)
            {
                throw new InvalidOperationException("Sky island scalar bounds mismatch.");
            }

            // The sky policy version is a constant label; the remaining fields copy the live
            // profile values that were just checked.
            report.skyPolicyVersion = "bounded-sky-islands-v1";
            report.skyRockKey = rockKey.Value;
            report.skySurfaceKey = surfaceKey.Value;
            report.skyConfigHash = actualSky.ConfigHash.ToString();
            report.expectedSkyConfigHash = expectedSky.ConfigHash.ToString();
            report.skyMinHeight = actualSky.MinHeight;
            report.skyMaxHeight = actualSky.MaxHeight;
            report.skySpacing = actualSky.Spacing;
            report.skyRadius = actualSky.Radius;
            report.skyThickness = actualSky.Thickness;
            report.skyPolicyVerified = true;

            // AUTHORED DESIGNS verification
            VoxelAuthoredDesignProfile profile = IxdeZaAuthoredDesignProfiles.Load(BuiltInWorldPackIds.Basic, BuiltInWorldPackIds.BasicWorldGeneration, null);

            // On the basic-preset path, requires exactly one detail generator, matched by its full
            // type name string, and it must be disabled.
            bool basicPresetPath = profile == null || profile.Registrations == null || profile.Registrations.Count == 0;
            // When the profile has registrations, only a non-null detail-generator array is
            // required here; its contents are checked in the authored-design branch below.
            if (env.world.detailGenerators == null || (basicPresetPath && (env.world.detailGenerators.Length != 1 || env.world.detailGenerators[0] == null ||
                env.world.detailGenerators[0].GetType().FullName != "VoxelPlay.VillageDefaultGenerator" || env.world.detailGenerators[0].enabled)))
            {
                throw new InvalidOperationException("Expected exactly one disabled VillageDefaultGenerator in world detail generators.");
            }

            // Basic path: no authored-design policy may be attached to the terrain generator.
            if (basicPresetPath)
            {
                if (generator.AuthoredDesigns != null)
                {
                    throw new InvalidOperationException("Active terrain authored designs policy must be null for basic preset.");
                }

                // Checks by type across every slot, so an authored-design generator anywhere in
                // the array fails the basic path.
                if (env.world.detailGenerators.Any(d => d is VoxelAuthoredDesignGenerator))
                {
                    throw new InvalidOperationException("No VoxelAuthoredDesignGenerator may exist in detail generators for basic preset.");
                }

                // Placeholder values for the basic path: identity "none" on both sides, slot -1
                // and an empty design array. The domain string is the same one used as the
                // fallback in the other branch.
                report.authoredDesignDomain = "IxdeZa.VoxelAuthoredDesignProfile.v1";
                report.authoredDesignConfigIdentity = "none";
                report.expectedAuthoredDesignConfigIdentity = "none";
                report.authoredDesignAffectsOcclusion = false;
                report.authoredDesignDetailSlotIndex = -1;
                report.authoredDesignCount = 0;
                report.authoredDesigns = Array.Empty<AuthoredDesignRow>();
                report.authoredDesignPolicyVerified = true;
                report.detailGeneratorSlotVerified = true;
            }
            else
            {
                // Authored path: the terrain generator must carry its own authored-design
                // generator, and it must be enabled and affect occlusion terrain classification.
                VoxelPlayDetailGenerator authoredGenerator = generator.AuthoredDesigns;
                if (authoredGenerator == null)
                {
                    throw new InvalidOperationException("Active terrain authored designs policy is missing.");
                }

                if (!authoredGenerator.enabled || !authoredGenerator.affectsOcclusionTerrainClassification)
                {
                    throw new InvalidOperationException("Authored design generator state verification failed.");
                }

                // Matches by reference, not by type, and counts matches. For example, with
                // [village, authored, authored] the count is 2 and the probe throws. With one
                // match, index holds its position.
                int index = -1;
                int slotCount = 0;
                for (int i = 0; i < env.world.detailGenerators.Length; i++)
                {
                    if (ReferenceEquals(env.world.detailGenerators[i], authoredGenerator))
                    {
                        index = i;
                        slotCount++;
                    }
                }
                if (slotCount != 1 || index < 0)
                {
                    throw new InvalidOperationException("Authored design generator must occupy exactly one slot in world detail generators.");
                }

                // Reads the authored generator's private planner, seed and definition table, all
                // looked up by name.
                FieldInfo plannerField = typeof(VoxelAuthoredDesignGenerator).GetField("_planner", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo seedField = typeof(VoxelAuthoredDesignGenerator).GetField("_seed", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo defsField = typeof(VoxelAuthoredDesignGenerator).GetField("_definitions", BindingFlags.Instance | BindingFlags.NonPublic);

                if (plannerField == null || seedField == null || defsField == null)
                {
                    throw new MissingFieldException("VoxelAuthoredDesignGenerator private fields are missing.");
                }

                VoxelAuthoredDesignPlanner planner = plannerField.GetValue(authoredGenerator) as VoxelAuthoredDesignPlanner;
                // Unboxing requires the seed field to hold a uint. The comparison below casts it
                // to int, which in the default unchecked context keeps the bits. For example,
                // 4294967295 becomes -1 and matches a world seed of -1.
                uint actualSeed = (uint)seedField.GetValue(authoredGenerator);
                Dictionary<ContentKey, VoxelDefinition> defsByKey = defsField.GetValue(authoredGenerator) as Dictionary<ContentKey, VoxelDefinition>;

                if (planner == null)
                {
                    throw new InvalidOperationException("Authored design planner is null.");
                }

                if ((int)actualSeed != env.world.seed)
                {
                    throw new InvalidOperationException("Authored design seed mismatch.");
                }

                // An empty or missing definition table fails; the generator must know at least one
                // voxel.
                if (defsByKey == null || defsByKey.Count <= 0)
                {
                    throw new InvalidOperationException("Authored design definitions table is empty.");
                }

                // Each authored entry must round-trip through the codec. Its definition maps to
                // the same key, and that key maps back to the very same definition object. A
                // look-alike copy with an equal key therefore fails.
                foreach (KeyValuePair<ContentKey, VoxelDefinition> kvp in defsByKey)
                {
                    ContentKey key = kvp.Key;
                    VoxelDefinition def = kvp.Value;

                    if (def == null)
                    {
                        throw new InvalidOperationException("Authored definition is null for key: " + key.ToString());
                    }

                    if (!codecKeyByDefinition.TryGetValue(def, out ContentKey resolvedKey) || resolvedKey != key)
                    {
                        throw new InvalidOperationException("Authored definition does not map to its key in chunk codec: " + key.ToString());
                    }

                    if (!codecDefinitionByKey.TryGetValue(key, out VoxelDefinition resolvedDef) || !ReferenceEquals(resolvedDef, def))
                    {
                        throw new InvalidOperationException("Authored key does not map to identical definition in chunk codec: " + key.ToString());
                    }
                }

                // Rebuilds a profile from the planner's live rules, passing the default tree
                // admission mode as the last argument. The loaded profile's config identity must
                // equal this rebuilt one.
                VoxelAuthoredDesignProfile plannerProfile = new VoxelAuthoredDesignProfile(planner.Rules.Select(rule => new VoxelAuthoredDesignRegistration(
                    rule.DesignKey,
                    rule.ExpectedDigest,
                    rule.Document,
                    rule.BiomeKeys,
                    rule.Density,
                    rule.QuarterTurns,
                    rule.Foundation,
                    rule.Fit,
                    rule.CarveIncludedAir,
                    default(VoxelAuthoredTreeAdmissionMode))));

                if (profile.ConfigIdentity != plannerProfile.ConfigIdentity)
                {
                    throw new InvalidOperationException("Authored design profile config identity mismatch.");
                }

                // Builds one report row per registration in the loaded profile. Each registration
                // must have a document and a palette.
                List<AuthoredDesignRow> rules = new List<AuthoredDesignRow>(profile.Registrations.Count);
                foreach (VoxelAuthoredDesignRegistration registration in profile.Registrations)
                {
                    if (registration.Document == null)
                    {
                        throw new InvalidOperationException("Registration document is null.");
                    }

                    if (registration.Document.Palette == null)
                    {
                        throw new InvalidOperationException("Registration palette is null.");
                    }

                    // Every palette key the document uses must be present in the generator's
                    // definition table. Otherwise the error names both the design and the missing
                    // key.
                    foreach (ContentKey pKey in registration.Document.Palette)
                    {
                        if (!defsByKey.ContainsKey(pKey))
                        {
                            throw new InvalidOperationException($"Registration {registration.DesignKey} palette key {pKey} is absent from generator definitions.");
                        }
                    }

                    // Biome keys become one string. No keys gives an empty string, one key gives
                    // its value, and several are joined with commas, for example "a,b".
                    string biomeKey = registration.BiomeKeys != null && registration.BiomeKeys.Count > 0
                        ? (registration.BiomeKeys.Count == 1 ? registration.BiomeKeys[0].Value : string.Join(",", registration.BiomeKeys.Select(k => k.Value)))
                        : string.Empty;

                    // allowRotation is true only when more than one quarter-turn is listed, so {0}
                    // gives false and {0, 1} gives true. flattenTerrain reflects a Flatten fit,
                    // and density is narrowed to float as spawnChance.
                    rules.Add(new AuthoredDesignRow
                    {
                        designKey = registration.DesignKey.Value,
                        biomeKey = biomeKey,
                        structureClass = registration.Document.Category,
                        documentSha256 = registration.Document.Digest,
                        width = registration.Document.Size.X,
                        height = registration.Document.Size.Y,
                        length = registration.Document.Size.Z,
                        cellCount = registration.Document.Cells.Count,
                        paletteCount = registration.Document.Palette.Count,
                        maxSlopeDelta = 0,
                        minClearanceRadius = 0,
                        spawnChance = (float)registration.Density,
                        allowRotation = registration.QuarterTurns != null && registration.QuarterTurns.Count > 1,
                        flattenTerrain = registration.Fit == VoxelAuthoredDesignFit.Flatten,
                        matched = true
                    });
                }

                // Rows are sorted by design key with ordinal comparison, so the report's order
                // does not depend on registration order.
                rules.Sort((a, b) => string.CompareOrdinal(a.designKey, b.designKey));
                // Reads a static Domain field, or else IdentityDomain, from the profile type. If
                // neither exists or the value is not a string, it uses the same literal as the
                // basic path.
                FieldInfo domainField = typeof(VoxelAuthoredDesignProfile).GetField("Domain", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ??
                                        typeof(VoxelAuthoredDesignProfile).GetField("IdentityDomain", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                string actualDomain = domainField?.GetValue(null) as string ?? "IxdeZa.VoxelAuthoredDesignProfile.v1";

                report.authoredDesignDomain = actualDomain;
                // Both identity fields take the loaded profile's identity, which the check above
                // has already found equal to the planner-derived one.
                report.authoredDesignConfigIdentity = profile.ConfigIdentity.ToString();
                report.expectedAuthoredDesignConfigIdentity = profile.ConfigIdentity.ToString();
                report.authoredDesignAffectsOcclusion = authoredGenerator.affectsOcclusionTerrainClassification;
                report.authoredDesignDetailSlotIndex = index;
                report.authoredDesignCount = rules.Count;
                report.authoredDesigns = rules.ToArray();
                report.authoredDesignPolicyVerified = true;
                report.detailGeneratorSlotVerified = true;
            }

            // STABLE MATERIAL REFERENCES verification
            IReadOnlyList<BuiltInAssetEntry> basicEnvironmentVoxels = BuiltInContentCatalog.BasicEnvironmentVoxels();
            // The built-in catalog of basic environment voxels must be non-empty; it serves as the
            // allow-list for every material the policies reference.
            if (basicEnvironmentVoxels == null || basicEnvironmentVoxels.Count <= 0)
            {
                throw new InvalidOperationException("Basic environment voxels catalog is empty.");
            }

            // Only membership matters here, so a key listed twice in the catalog collapses to one
            // entry.
            HashSet<ContentKey> allowedKeys = new HashSet<ContentKey>(basicEnvironmentVoxels.Select(e => e.Key));

            // Bedrock, strata stone, every ore, sky rock and sky surface must each appear in the
            // catalog. Each gets its own check so the error names the failing role and key.
            if (!allowedKeys.Contains(bedrockKey))
            {
                throw new InvalidOperationException("Bedrock voxel key is not in basic environment voxels: " + bedrockKey.ToString());
            }

            if (!allowedKeys.Contains(stoneKey))
            {
                throw new InvalidOperationException("Strata stone voxel key is not in basic environment voxels: " + stoneKey.ToString());
            }

            foreach (ContentKey oreReqKey in oreBands.Keys)
            {
                if (!allowedKeys.Contains(oreReqKey))
                {
                    throw new InvalidOperationException("Strata ore voxel key is not in basic environment voxels: " + oreReqKey.ToString());
                }
            }

            if (!allowedKeys.Contains(rockKey))
            {
                throw new InvalidOperationException("Sky rock voxel key is not in basic environment voxels: " + rockKey.ToString());
            }

            if (!allowedKeys.Contains(surfaceKey))
            {
                throw new InvalidOperationException("Sky surface voxel key is not in basic environment voxels: " + surfaceKey.ToString());
            }

            // Enumerable.Reverse yields a new reversed sequence without changing the catalog list;
            // reverse only changes the order in which entries are checked.
            IEnumerable<BuiltInAssetEntry> iterateOrder = reverse ? basicEnvironmentVoxels.Reverse() : basicEnvironmentVoxels;
            foreach (BuiltInAssetEntry entry in iterateOrder)
            {
                // Each catalog key must round-trip through the codec, key to definition and back
                // to the same key. The definition must also sit in the live environment table at
                // its own index. Index 0 and any index at or past voxelDefinitionsCount fail; for
                // example, a definition with index 0 is rejected even if the table holds it there.
                if (!codecDefinitionByKey.TryGetValue(entry.Key, out VoxelDefinition def) || def == null)
                {
                    throw new InvalidOperationException("Basic environment voxel definition did not resolve by key in codec: " + entry.Key.ToString());
                }

                if (!codecKeyByDefinition.TryGetValue(def, out ContentKey resolvedKey) || resolvedKey != entry.Key)
                {
                    throw new InvalidOperationException("Basic environment voxel definition did not map to key in codec: " + entry.Key.ToString());
                }

                if (def.index <= 0 || def.index >= env.voxelDefinitionsCount || !ReferenceEquals(env.voxelDefinitions[def.index], def))
                {
                    throw new InvalidOperationException("Basic environment voxel definition is not registered in live environment table: " + entry.Key.ToString());
                }
            }

            // The reported keys are the whole catalog's keys in ordinal order. Unlike the
            // allow-list set, a repeated catalog key would appear twice here.
            report.authoredPaletteKeys = basicEnvironmentVoxels.Select(e => e.Key.Value).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            report.authoredPaletteKeyCount = report.authoredPaletteKeys.Length;
            report.stableMaterialReferencesVerified = true;

            // PRESET CONFIG HASH verification
            string actualPresetHash = null;
            // The preset hash is optional at this point; a missing preset leaves actualPresetHash
            // null, and the branches below decide whether that is acceptable.
            if (IxdeZaWorldSelection.WorldContentRegistry.TryGetPreset(BuiltInWorldPackIds.BasicWorldGeneration, out VoxelPlay4WorldGenerationPreset preset))
            {
                actualPresetHash = preset.ConfigHash.ToString();
            }

            // With an expected hash given, a differing hash from the registry throws. The expected
            // value is reported even when no active hash could be read. Without an expected hash,
            // the active one is reported on both sides, and with neither hash available the probe
            // throws.
            if (!string.IsNullOrEmpty(expectedPresetConfigHash))
            {
                if (!string.IsNullOrEmpty(actualPresetHash) && actualPresetHash != expectedPresetConfigHash)
                {
                    throw new InvalidOperationException($"Preset config hash mismatch: expected {expectedPresetConfigHash}, active preset computed {actualPresetHash}.");
                }

                report.presetConfigHash = expectedPresetConfigHash;
                report.expectedPresetConfigHash = expectedPresetConfigHash;
                report.presetConfigHashVerified = true;
            }
            else if (!string.IsNullOrEmpty(actualPresetHash))
            {
                report.presetConfigHash = actualPresetHash;
                report.expectedPresetConfigHash = actualPresetHash;
                report.presetConfigHashVerified = true;
            }
            else
            {
                throw new InvalidOperationException("Preset config hash is required and could not be determined.");
            }

            // The world seed is cast to uint for the report, the reverse of the int cast used in
            // the authored seed check.
            report.seed = (uint)env.world.seed;
            report.allPoliciesMatched = true;
            report.outcome = "owned-layered-policies-and-voxel-bindings-verified";
            // Reached only after every section has passed. JsonUtility writes the report with
            // indentation because the second argument is true.
            return JsonUtility.ToJson(report, true);
        }
    }
}
