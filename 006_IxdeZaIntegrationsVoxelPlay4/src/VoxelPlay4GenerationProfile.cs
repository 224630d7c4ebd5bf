/*
 * Builds the immutable VoxelPlay 16 generation preset. The constructor checks that the terrain,
 * cave, authored-tree and biome arguments agree with each other, then copies every sequence into
 * read-only arrays. It then derives ConfigHash from a canonical pipe-delimited text of every
 * identity-bearing input. WithNativeExecution creates a new preset through the same constructor,
 * so all validation and the hash run again. The file also declares a plain result struct that
 * carries three counts from a content binding pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VoxelPlay;
using AuthoredTreeAdmission = IxdeZa.Integrations.VoxelPlay4.VoxelAuthoredTreeAdmissionMode;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Immutable identity for the selected VoxelPlay 16 generation path. A path
    /// is a concrete environment/terrain/content choice, not a display toggle.
    /// It is included in world-contract binding before any source is trusted.
    /// </summary>
    public sealed class VoxelPlay4WorldGenerationPreset
    {
        /// <summary>
        /// These read-only wrappers sit over arrays copied in the constructor. Later changes to the
        /// caller's sequences therefore never reach the preset or its hash.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContentKey> _biomeKeys;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContentKey> _surfaceBiomePriorityKeys;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelPlayDetailGenerator> _detailGenerators;
        /// <summary>
        /// This list is parallel to _detailGenerators: entry i names generator i. Only these
        /// strings, not the generator objects, enter ConfigHash.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _detailGeneratorIdentities;

        public VoxelPlay4WorldGenerationPreset(
            ContentKey generationKey,
            IEnumerable<ContentKey> biomeKeys,
            ContentKey defaultBiomeKey,
            uint generatorVersion,
            string configDomain,
            string terrainIdentity,
            VoxelPlayTerrainGenerator terrainGenerator = null,
            IEnumerable<VoxelPlayDetailGenerator> detailGenerators = null,
            IEnumerable<string> detailGeneratorIdentities = null,
            IEnumerable<ContentKey> surfaceBiomePriorityKeys = null,
            VoxelPlay4StrataProfile strata = null,
            VoxelPlay4CaveProfile caves = null,
            int minimumUndergroundDepth = 0,
            VoxelPlay4SkyIslandProfile skyIslands = null,
            VoxelAuthoredDesignProfile authoredDesigns = null,
            VoxelAuthoredTreeInputs treeInputs = null,
            NativeExecutionContractV1 nativeExecution = null)
        {
            if (!generationKey.IsValid)
                throw new ArgumentException("Generation preset key must be valid.", nameof(generationKey));
            // Version 0 is refused, and the version is written into the hashed text.
            if (generatorVersion == 0)
                throw new ArgumentOutOfRangeException(nameof(generatorVersion));
            if (minimumUndergroundDepth < 0)
                throw new ArgumentOutOfRangeException(nameof(minimumUndergroundDepth));
            // A positive underground depth is allowed only when the terrain generator is a
            // Terrain3DGenerator or is null. A null generator counts as inherited terrain in the
            // hash.
            if (minimumUndergroundDepth > 0 &&
                terrainGenerator != null && terrainGenerator is not Terrain3DGenerator)
            {
                throw new ArgumentException(
                    "Underground depth protection requires Terrain3D.",
                    nameof(terrainGenerator));
            }
            if (string.IsNullOrWhiteSpace(configDomain))
                throw new ArgumentException("Generation preset config domain is required.", nameof(configDomain));
            if (string.IsNullOrWhiteSpace(terrainIdentity))
                throw new ArgumentException("Generation preset terrain identity is required.", nameof(terrainIdentity));
            // A cave profile must carry this preset's own generation key as its Identity. A
            // profile built for another preset throws here.
            if (caves != null && caves.Identity != generationKey)
                throw new ArgumentException(
                    "Cave profile must be owned by the selected generation identity.",
                    nameof(caves));
            // Protected authoring means at least one registration has a TreeAdmission other than
            // None. Tree inputs are required exactly in that case: with no registrations, or with
            // all of them None, treeInputs must be null.
            var protectedAuthoringSelected = authoredDesigns != null &&
                authoredDesigns.Registrations.Any(row => row.TreeAdmission != AuthoredTreeAdmission.None);
            if (protectedAuthoringSelected && treeInputs == null)
                throw new InvalidOperationException(
                    "Protected authored generation requires frozen tree inputs before preset construction.");
            if (!protectedAuthoringSelected && treeInputs != null)
                throw new ArgumentException("NativeOrder presets do not accept protected tree inputs.",
                    nameof(treeInputs));

            // A null biome list becomes empty. An invalid default key is allowed and is hashed as
            // "<authored>", but a valid default must appear in the list, so a valid default with
            // no biomes throws.
            var selectedBiomes = CopyUniqueKeys(biomeKeys, nameof(biomeKeys));
            if (defaultBiomeKey.IsValid && !selectedBiomes.Contains(defaultBiomeKey))
                throw new ArgumentException(
                    "Default biome must be part of the selected generation preset.",
                    nameof(defaultBiomeKey));
            // The priority list is either empty or a reordering of the selected biomes: it must
            // have the same length and contain only selected keys, and CopyUniqueKeys has already
            // removed duplicates. For biomes {A,B,C}, {C,A,B} passes, while {A,B} fails on length.
            var surfacePriority = CopyUniqueKeys(surfaceBiomePriorityKeys, nameof(surfaceBiomePriorityKeys));
            if (surfacePriority.Length > 0 &&
                (surfacePriority.Length != selectedBiomes.Length || surfacePriority.Any(key => !selectedBiomes.Contains(key))))
                throw new ArgumentException(
                    "Surface biome priority must contain every selected biome exactly once.",
                    nameof(surfaceBiomePriorityKeys));
            // Both sequences are materialised once, so generators and identities are paired by
            // index. A null sequence becomes empty, so the pair of nulls is valid.
            var generators = detailGenerators == null ? Array.Empty<VoxelPlayDetailGenerator>()
                : detailGenerators.ToArray();
            var identities = detailGeneratorIdentities == null ? Array.Empty<string>()
                : detailGeneratorIdentities.ToArray();
            if (generators.Length != identities.Length)
                throw new ArgumentException(
                    "Every detail generator requires one stable preset identity.",
                    nameof(detailGeneratorIdentities));
            var generatorSet = new HashSet<VoxelPlayDetailGenerator>();
            var identitySet = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < generators.Length; i++)
            {
                // An `is` test on a null entry is false, so a null slips past this cave check and
                // is caught by the next test.
                if (caves != null && generators[i] is CaveDefaultGenerator)
                    throw new ArgumentException(
                        "Owned cave masks cannot also select native cave worms.",
                        nameof(detailGenerators));
                if (generators[i] == null)
                    throw new ArgumentException(
                        "Generation preset detail generators must not contain null.",
                        nameof(detailGenerators));
                if (!generatorSet.Add(generators[i]))
                    throw new ArgumentException(
                        "Generation preset detail generators must be unique.",
                        nameof(detailGenerators));
                if (string.IsNullOrWhiteSpace(identities[i]))
                    throw new ArgumentException(
                        "Generation preset detail identities must not be empty.",
                        nameof(detailGeneratorIdentities));
                // Identities are compared with ordinal, case-sensitive rules, so "Ore" and "ore"
                // count as different names.
                if (!identitySet.Add(identities[i]))
                    throw new ArgumentException(
                        "Generation preset detail identities must be unique.",
                        nameof(detailGeneratorIdentities));
            }

            // Assignment begins only after every check has passed.
            GenerationKey = generationKey;
            _biomeKeys = Array.AsReadOnly(selectedBiomes);
            _surfaceBiomePriorityKeys = Array.AsReadOnly(surfacePriority);
            DefaultBiomeKey = defaultBiomeKey;
            GeneratorVersion = generatorVersion;
            ConfigDomain = configDomain;
            TerrainIdentity = terrainIdentity;
            Strata = strata;
            Caves = caves;
            MinimumUndergroundDepth = minimumUndergroundDepth;
            SkyIslands = skyIslands;
            AuthoredDesigns = authoredDesigns;
            TreeInputs = treeInputs;
            NativeExecution = nativeExecution;
            TerrainGenerator = terrainGenerator;
            _detailGenerators = Array.AsReadOnly(generators);
            _detailGeneratorIdentities = Array.AsReadOnly(identities);
            // The hash receives the detail identities rather than the generator objects, and it
            // reduces the terrain generator to two flags: Terrain3D, and null (inherited).
            ConfigHash = ComputeConfigHash(
                generationKey, selectedBiomes, defaultBiomeKey, generatorVersion,
                configDomain, terrainIdentity, identities, surfacePriority, strata,
                terrainGenerator is Terrain3DGenerator, terrainGenerator == null, caves,
                minimumUndergroundDepth, skyIslands, authoredDesigns, treeInputs, nativeExecution);
        }

        public ContentKey GenerationKey { get; }
        public IReadOnlyList<ContentKey> BiomeKeys => _biomeKeys;
        public IReadOnlyList<ContentKey> SurfaceBiomePriorityKeys => _surfaceBiomePriorityKeys;
        public ContentKey DefaultBiomeKey { get; }
        public uint GeneratorVersion { get; }
        public string ConfigDomain { get; }
        public Hash256 ConfigHash { get; }
        public string TerrainIdentity { get; }
        public VoxelPlay4StrataProfile Strata { get; }
        public VoxelPlay4CaveProfile Caves { get; }
        public int MinimumUndergroundDepth { get; }
        public VoxelPlay4SkyIslandProfile SkyIslands { get; }
        public VoxelAuthoredDesignProfile AuthoredDesigns { get; }
        public VoxelAuthoredTreeInputs TreeInputs { get; }
        public NativeExecutionContractV1 NativeExecution { get; }

        /// <summary>
        /// Builds a new preset instead of changing this one, so this instance and its ConfigHash
        /// stay as they are. Null is refused here even though the constructor accepts it.
        /// </summary>
        public VoxelPlay4WorldGenerationPreset WithNativeExecution(NativeExecutionContractV1 contract)
        {
            if (contract == null) throw new ArgumentNullException(nameof(contract));
            return new VoxelPlay4WorldGenerationPreset(
                GenerationKey, BiomeKeys, DefaultBiomeKey, GeneratorVersion, ConfigDomain,
                TerrainIdentity, TerrainGenerator, DetailGenerators,
                DetailGeneratorIdentities, SurfaceBiomePriorityKeys, Strata, Caves,
                MinimumUndergroundDepth, SkyIslands, AuthoredDesigns, TreeInputs, contract);
        }
        public VoxelPlayTerrainGenerator TerrainGenerator { get; }
        public IReadOnlyList<VoxelPlayDetailGenerator> DetailGenerators => _detailGenerators;
        public IReadOnlyList<string> DetailGeneratorIdentities => _detailGeneratorIdentities;

        /// <summary>
        /// Keeps the input order and throws on the first invalid or repeated key. This method also
        /// checks surface priority keys, so its messages mention biome keys in that case too.
        /// </summary>
        private static ContentKey[] CopyUniqueKeys(IEnumerable<ContentKey> values, string parameterName)
        {
            if (values == null) return Array.Empty<ContentKey>();
            var copy = values.ToArray();
            var unique = new HashSet<ContentKey>();
            for (var i = 0; i < copy.Length; i++)
            {
                if (!copy[i].IsValid)
                    throw new ArgumentException("Generation preset biome keys must be valid.",
                        parameterName);
                if (!unique.Add(copy[i]))
                    throw new ArgumentException(
                        "Generation preset biome keys must be unique: " + copy[i],
                        parameterName);
            }
            return copy;
        }

        /// <summary>
        /// Assembles the text that ConfigHash is computed from. Any change to a fragment, its order
        /// or its spelling changes the hash of every preset.
        /// </summary>
        private static Hash256 ComputeConfigHash(
            ContentKey generationKey,
            IReadOnlyList<ContentKey> biomeKeys,
            ContentKey defaultBiomeKey,
            uint generatorVersion,
            string configDomain,
            string terrainIdentity,
            IReadOnlyList<string> detailGeneratorIdentities,
            IReadOnlyList<ContentKey> surfaceBiomePriorityKeys,
            VoxelPlay4StrataProfile strata,
            bool terrain3D,
            bool inheritedTerrain,
            VoxelPlay4CaveProfile caves,
            int minimumUndergroundDepth,
            VoxelPlay4SkyIslandProfile skyIslands,
            VoxelAuthoredDesignProfile authoredDesigns,
            VoxelAuthoredTreeInputs treeInputs,
            NativeExecutionContractV1 nativeExecution)
        {
            // The text opens with the config domain and then fixed tag strings, so presets in
            // different domains never share text.
            var builder = new StringBuilder(configDomain)
                .Append("|native-population=reserved-empty-v1")
                .Append("|bedrock=").Append("aligned-bedrock-row-v1")
                .Append("|generation=").Append(generationKey.Value)
                .Append("|version=").Append(generatorVersion)
                .Append("|biomes=").Append(biomeKeys.Count);
            for (var i = 0; i < biomeKeys.Count; i++)
                builder.Append("|biome[").Append(i).Append("]=").Append(biomeKeys[i].Value);
            builder.Append("|default=")
                .Append(defaultBiomeKey.IsValid ? defaultBiomeKey.Value : "<authored>")
                .Append("|terrain=").Append(terrainIdentity)
                .Append("|details=").Append(detailGeneratorIdentities.Count);
            for (var i = 0; i < detailGeneratorIdentities.Count; i++)
                builder.Append("|detail[").Append(i).Append("]=")
                    .Append(detailGeneratorIdentities[i]);
            builder.Append("|surface-priority=").Append(surfaceBiomePriorityKeys.Count);
            for (var i = 0; i < surfaceBiomePriorityKeys.Count; i++)
                builder.Append("|surface-priority[").Append(i).Append("]=")
                    .Append(surfaceBiomePriorityKeys[i].Value);
            // Optional profiles add a section only when they are present, so a missing profile and
            // a present one produce different text.
            if (strata != null)
                builder.Append("|strata=").Append(strata.ConfigHash);
            if (caves != null)
                builder.Append("|caves=").Append(caves.ConfigHash)
                    .Append("|cave-projection=")
                    .Append("native-2d-cave-mask-v2");
            if (skyIslands != null)
                builder.Append("|sky=").Append(skyIslands.ConfigHash);
            // An authored design profile with no registrations adds nothing, so it hashes the same
            // as a null profile.
            if (authoredDesigns != null && authoredDesigns.Registrations.Count > 0)
                builder.Append("|authored-designs-v1=").Append(authoredDesigns.ConfigIdentity);
            if (terrain3D)
                builder.Append("|column-surface=")
                    .Append("integer-recovery-v1");
            if (minimumUndergroundDepth > 0)
                builder.Append("|underground-depth-v1=").Append(minimumUndergroundDepth)
                    .Append("|vegetation-depth=native-halo-depth-v1");
            // The ore tag is added for Terrain3D terrain and for inherited (null) terrain. Any
            // other generator type adds neither this tag nor the column-surface tag.
            if (terrain3D || inheritedTerrain)
                builder.Append("|ore=")
                    .Append("world-coordinate-ore-v1");
            if (treeInputs != null)
                builder.Append("|authored-tree-inputs-v1=")
                    .Append(treeInputs.ConfigHash);
            if (nativeExecution != null)
                builder.Append("|native-execution-v1=").Append(nativeExecution.Digest);
            // The finished text is encoded as UTF-8, and those bytes are what Hash256.Compute
            // receives.
            return Hash256.Compute(Encoding.UTF8.GetBytes(builder.ToString()));
        }
    }

    /// <summary>
    /// Summary of an explicit content/profile binding pass. The pass is not a
    /// synchronization operation and never removes user content.
    /// </summary>
    public readonly struct VoxelPlay4WorldContentApplyResult
    {
        /// <summary>
        /// The struct performs no validation and simply stores the three counts it is given.
        /// </summary>
        public VoxelPlay4WorldContentApplyResult(int contributions, int voxelsAdded, int biomesAdded)
        {
            Contributions = contributions;
            VoxelsAdded = voxelsAdded;
            BiomesAdded = biomesAdded;
        }

        public int Contributions { get; }
        public int VoxelsAdded { get; }
        public int BiomesAdded { get; }
    }
}
