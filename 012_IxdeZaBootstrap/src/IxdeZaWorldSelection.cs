/*
 * Selects, checks and prepares the runtime world definition for a built-in pack, and keeps the
 * voxel environment's runtime hooks in line with that world. A pack and an optional preset key
 * choose an authored WorldDefinition resource and a generation content key. Generation provenance
 * is then rebuilt from the frozen content set and a seed, so requested or saved worlds can be
 * compared against what this runtime can produce. Preparation clones the authored world, applies
 * content and pack bindings from a process-wide registry chosen by command-line arguments, and
 * installs the clone on the environment. It then attaches presentation, tree-protection,
 * water-seam and tree-admission policies. Per-environment and per-world state is kept in weak
 * tables, and release callbacks on world ownership detach the hooks when that world is freed.
 */
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaWorldSelection
    {
        /// <summary>
        /// Resource paths for Resources.Load, relative to a Resources folder and without extension.
        /// LoadWorld also uses the survival path as the fallback for every pack other than Isekai.
        /// </summary>
        public const string SurvivalWorldResourcePath = "Worlds/BuiltIn/BuiltIn";
        public const string FloatingIslandsWorldResourcePath =
            "Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/FloatingIslands";
        public const string IsekaiWorldResourcePath = "Worlds/Isekai/Isekai";
        /// <summary>
        /// Holds at most one tree protection per environment. ConditionalWeakTable does not keep
        /// the environment alive, and Add throws on a key that is already present, so the configure
        /// method checks for an entry before adding one.
        /// </summary>
        private static readonly ConditionalWeakTable<VoxelPlayEnvironment, IsekaiTreePlacementProtection>
            IsekaiTreeProtectionHooks =
            new ConditionalWeakTable<VoxelPlayEnvironment, IsekaiTreePlacementProtection>();
        /// <summary>
        /// Holds at most one water-seam policy per environment. Entries are removed by the world
        /// release callback registered when the policy is attached.
        /// </summary>
        private static readonly ConditionalWeakTable<VoxelPlayEnvironment, VoxelPlay4WaterSurfaceSeamPolicy>
            IsekaiWaterSurfaceSeamHooks =
            new ConditionalWeakTable<VoxelPlayEnvironment, VoxelPlay4WaterSurfaceSeamPolicy>();
        /// <summary>
        /// Maps each cloned runtime world to the authored asset it was instantiated from.
        /// IsPreparedFrom uses it as the exact match before it falls back to comparing names and
        /// resource locations.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldDefinition, WorldDefinition>
            RuntimeWorldTemplates =
            new ConditionalWeakTable<WorldDefinition, WorldDefinition>();
        /// <summary>
        /// Cached for the whole process once GetPackBindingRegistry first runs, and cleared by
        /// ResetRuntimeBindings at the start of each play session.
        /// </summary>
        private static IxdeZaPackBindingRegistry _packBindingRegistry;
        /// <summary>
        /// The corpus selection that was parsed when the cached registry was created. Later calls
        /// must present the same selection or they throw.
        /// </summary>
        private static IxdeZaK1CorpusFieldProfile _corpusFieldProfile;

        /// <summary>
        /// Unity runs SubsystemRegistration methods at the start of each play session. Static
        /// fields survive between sessions when domain reload is off, so this clears the cached
        /// registry and profile and the next access rebuilds them from the current arguments. The
        /// weak tables are not cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeBindings()
        {
            _packBindingRegistry = null;
            _corpusFieldProfile = null;
        }

        /// <summary>
        /// Returns the cache without creating it. The value is null until PackBindingRegistry or
        /// GetPackBindingRegistry has run once.
        /// </summary>
        internal static IxdeZaPackBindingRegistry LoadedPackBindingRegistry =>
            _packBindingRegistry;

        /// <summary>
        /// Each read goes through PackBindingRegistry, so it re-parses the command line and can
        /// throw the same profile-mismatch errors.
        /// </summary>
        public static VoxelPlay4WorldContentRegistry WorldContentRegistry
        {
            get { return PackBindingRegistry.WorldContentRegistry; }
        }

        /// <summary>
        /// Parses the process command line on every read. The first read creates and caches the
        /// registry; later reads throw InvalidDataException if the arguments now select a different
        /// corpus or native execution profile.
        /// </summary>
        public static IxdeZaPackBindingRegistry PackBindingRegistry
        {
            get
            {
                return GetPackBindingRegistry(Environment.GetCommandLineArgs());
            }
        }

        /// <summary>
        /// The floating-islands preset overrides the pack. Otherwise Isekai loads its own asset and
        /// every other pack value, Basic and Survival included, loads the survival asset. Other
        /// preset keys are not checked here; TryGetSelectedGenerationKey does that. The result is
        /// the loaded authored asset itself, so callers that change it clone it first, as
        /// CreatePreparedWorldCore does.
        /// </summary>
        public static WorldDefinition LoadWorld(
            IxdeZaBuiltInPack pack,
            ContentKey? presetKey = null)
        {
            if (presetKey == BuiltInWorldPackIds.FloatingIslandsWorldGeneration)
            {
                var floatingAsset =
                    Resources.Load<WorldDefinition>(FloatingIslandsWorldResourcePath);
                if (floatingAsset == null)
                {
                    throw new InvalidOperationException(
                        "WorldDefinition is missing at Resources/" +
                        "Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/FloatingIslands.");
                }

                return floatingAsset;
            }

            string resourcePath = pack == IxdeZaBuiltInPack.Basic
                ? SurvivalWorldResourcePath
                : pack == IxdeZaBuiltInPack.Isekai
                    ? IsekaiWorldResourcePath
                    : SurvivalWorldResourcePath;
            var asset = Resources.Load<WorldDefinition>(resourcePath);
            if (asset == null)
            {
                throw new InvalidOperationException(
                    "WorldDefinition is missing at Resources/" + resourcePath + ".");
            }

            return asset;
        }

        /// <summary>
        /// This overload and the next two fill in defaults and forward to the six-argument form.
        /// The seed defaults to DeriveWorldSeed(worldId), which throws for an invalid id, and the
        /// preset defaults to null.
        /// </summary>
        public static bool TryCreateGenerationProvenance(
            IxdeZaBuiltInPack pack,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            out WorldGenerationProvenance provenance)
        {
            return TryCreateGenerationProvenance(
                pack, worldId, content, DeriveWorldSeed(worldId), out provenance);
        }

        public static bool TryCreateGenerationProvenance(
            IxdeZaBuiltInPack pack,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            ulong seed,
            out WorldGenerationProvenance provenance)
        {
            return TryCreateGenerationProvenance(
                pack, worldId, content, seed, null, out provenance);
        }

        public static bool TryCreateGenerationProvenance(
            IxdeZaBuiltInPack pack,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            ContentKey? presetKey,
            out WorldGenerationProvenance provenance)
        {
            return TryCreateGenerationProvenance(
                pack, worldId, content, DeriveWorldSeed(worldId), presetKey, out provenance);
        }

        /// <summary>
        /// Returns false only when the pack and preset select no generation key. After that point
        /// every problem throws: null content, a key that resolves to non-WorldGeneration content,
        /// or no preset registered in the current WorldContentRegistry. The result is stamped with
        /// schema 1, the declaration's source hash, and the preset's generator version and config
        /// hash, and its template is then resolved against the content.
        /// </summary>
        public static bool TryCreateGenerationProvenance(
            IxdeZaBuiltInPack pack,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            ulong seed,
            ContentKey? presetKey,
            out WorldGenerationProvenance provenance)
        {
            provenance = default;
            // Key selection runs before the null check on content, so an unselectable pack and
            // preset pair returns false even when content is null.
            if (!TryGetSelectedGenerationKey(pack, presetKey, out var generationKey))
            { return false; }
            if (content == null) { throw new ArgumentNullException(nameof(content)); }
            var handle = content.Resolve(generationKey);
            var declaration = content.GetDeclaration(handle);
            if (declaration.Kind != ContentKind.WorldGeneration)
            {
                throw new InvalidOperationException(
                    generationKey.ToString() +
                    " must resolve to WorldGeneration content.");
            }
            if (!WorldContentRegistry.TryGetPreset(
                    generationKey, out var preset))
            {
                throw new InvalidOperationException(
                    "No VP4 generation preset is registered for " + generationKey + ".");
            }
            provenance = new WorldGenerationProvenance(
                1,
                worldId,
                generationKey,
                declaration.SourceHash,
                seed,
                preset.GeneratorVersion,
                preset.ConfigHash);
            provenance.ResolveTemplate(content);
            return true;
        }

        /// <summary>
        /// Non-throwing counterpart used by preparation and archive creation. An invalid key, null
        /// content, an unresolvable key, a wrong content kind or a missing preset each return false
        /// with a default provenance. This path stamps AoiAuthoredVoxelsSchema rather than schema
        /// 1.
        /// </summary>
        public static bool TryCreateGenerationProvenanceFor(
            ContentKey generationKey,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            ulong seed,
            out WorldGenerationProvenance provenance)
        {
            return TryCreateGenerationProvenanceFor(
                generationKey, worldId, content, seed, out provenance, null);
        }

        internal static bool TryCreateGenerationProvenanceFor(
            ContentKey generationKey,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            ulong seed,
            out WorldGenerationProvenance provenance,
            IxdeZaPackBindingRegistry bindings)
        {
            provenance = default;
            if (!generationKey.IsValid || content == null) { return false; }
            if (!content.TryResolve(generationKey, out var handle)) { return false; }
            var declaration = content.GetDeclaration(handle);
            if (declaration.Kind != ContentKind.WorldGeneration) { return false; }
            // When a bindings registry is passed, its world content registry is used, so callers
            // working with an explicit registry neither read nor create the cached process-wide
            // one.
            if (!(bindings?.WorldContentRegistry ?? WorldContentRegistry)
                    .TryGetPreset(generationKey, out var preset))
            { return false; }
            provenance = new WorldGenerationProvenance(
                WorldGenerationProvenance.AoiAuthoredVoxelsSchema,
                worldId,
                generationKey,
                declaration.SourceHash,
                seed,
                preset.GeneratorVersion,
                preset.ConfigHash);
            provenance.ResolveTemplate(content);
            return true;
        }

        /// <summary>
        /// Builds a fresh archive holding the ground and floating-islands dimensions for one world
        /// and actor. It returns false, leaving dimensions null, when the id or actor is invalid,
        /// the pack set is null, either dimension is missing, or either provenance cannot be built.
        /// Both dimensions share one header and one seed and start with no chunk snapshots, crops
        /// or gathering nodes.
        /// </summary>
        public static bool TryCreateMultiDimensionArchive(
            WorldId worldId,
            EntityId actor,
            ActiveWorldPackSet activePackSet,
            out WorldDimensionSaveImage dimensions,
            AbilityVector? activePosition = null,
            ulong? seed = null,
            WorldGenerationProvenance? groundProvenanceOverride = null)
        {
            dimensions = null;
            if (!worldId.IsValid || !actor.IsValid || activePackSet == null) { return false; }
            if (!activePackSet.TryGetDimension(
                    BuiltInWorldPackIds.GroundDimension, out var ground) ||
                !activePackSet.TryGetDimension(
                    BuiltInWorldPackIds.FloatingIslandsDimension, out var floating))
            { return false; }
            // A derived seed is a uint, so it always passes the 32-bit seed check in
            // ValidateSavedGeneration and CreatePreparedWorld. An explicit seed can be larger than
            // that.
            ulong worldSeed = seed ?? DeriveWorldSeed(worldId);
            WorldGenerationProvenance groundProvenance;
            // An override is used as given for the ground dimension and is not checked against the
            // ground generation key. The floating-islands provenance is always rebuilt from the
            // content.
            if (groundProvenanceOverride.HasValue)
            { groundProvenance = groundProvenanceOverride.Value; }
            else if (!TryCreateGenerationProvenanceFor(
                         ground.WorldGenerationKey, worldId,
                         activePackSet.Content, worldSeed, out groundProvenance))
            { return false; }
            if (!TryCreateGenerationProvenanceFor(
                    floating.WorldGenerationKey, worldId,
                    activePackSet.Content, worldSeed, out var floatingProvenance))
            { return false; }
            // One header records the root manifest id and version, the pack-set hash and the
            // content mapping and content hashes, at GenerationAwareSchemaVersion. Both dimension
            // images share it.
            var header = new WorldSaveHeader(
                WorldSaveHeader.GenerationAwareSchemaVersion,
                activePackSet.RootManifest.Id,
                activePackSet.RootManifest.Version,
                activePackSet.PackSetHash,
                activePackSet.Content.MappingHash,
                activePackSet.Content.ContentHash);
            var groundSave = new WorldSaveImage(
                header, groundProvenance,
                Array.Empty<WorldChunkSnapshot>(),
                crops: null,
                gatheringNodes: null);
            var floatingSave = new WorldSaveImage(
                header, floatingProvenance,
                Array.Empty<WorldChunkSnapshot>(),
                crops: null,
                gatheringNodes: null);
            var groundSnapshot = new WorldDimensionSnapshot(ground.Key, groundSave);
            var floatingSnapshot = new WorldDimensionSnapshot(floating.Key, floatingSave);
            // The active spawn is always in the ground dimension. activePosition replaces only the
            // position and keeps the default yaw. The floating-islands spawn point always uses
            // that dimension's defaults.
            var activeSpawn = new WorldDimensionPoint(
                ground.Key,
                activePosition ?? ground.DefaultSpawnPosition,
                ground.DefaultSpawnYaw);
            var floatingSpawn = new WorldDimensionPoint(
                floating.Key,
                floating.DefaultSpawnPosition,
                floating.DefaultSpawnYaw);
            dimensions = new WorldDimensionSaveImage(
                worldId,
                actor,
                activeSpawn,
                floatingSpawn,
                new[] { groundSnapshot, floatingSnapshot });
            return true;
        }

        /// <summary>
        /// Hashes a fixed prefix joined to the id value formatted with "N" and reads the first four
        /// hash bytes as a big-endian uint. For example, bytes 0x12 0x34 0x56 0x78 give 0x12345678.
        /// The same id therefore always yields the same seed. An invalid id throws
        /// ArgumentException.
        /// </summary>
        public static uint DeriveWorldSeed(WorldId worldId)
        {
            if (!worldId.IsValid)
            { throw new ArgumentException(
                    "A valid world ID is required.", nameof(worldId)); }
            byte[] hash = Core.Kernel.Hash256.Compute(
                System.Text.Encoding.UTF8.GetBytes(
                    "ixdeza:generation-seed:v1|" +
                    worldId.Value.ToString("N"))).ToByteArray();
            return ((uint)hash[0] << 24) | ((uint)hash[1] << 16) |
                   ((uint)hash[2] << 8) | hash[3];
        }

        public static bool TryGetSelectedGenerationKey(
            IxdeZaBuiltInPack pack,
            ContentKey? presetKey,
            out ContentKey generationKey)
        {
            // An explicit preset must fit the pack: floating islands is accepted for any pack,
            // basic only for Basic or Survival, and Isekai only for Isekai. For example, the
            // Isekai pack with the basic key returns false and a default key. A rejected preset
            // never falls back to the pack's own default.
            if (presetKey is { } requested)
            {
                if (requested == BuiltInWorldPackIds.FloatingIslandsWorldGeneration)
                {
                    generationKey = BuiltInWorldPackIds.FloatingIslandsWorldGeneration;
                    return true;
                }
                if (requested == BuiltInWorldPackIds.BasicWorldGeneration &&
                    (pack == IxdeZaBuiltInPack.Basic ||
                     pack == IxdeZaBuiltInPack.Survival))
                {
                    generationKey = BuiltInWorldPackIds.BasicWorldGeneration;
                    return true;
                }
                if (requested == BuiltInWorldPackIds.IsekaiWorldGeneration &&
                    pack == IxdeZaBuiltInPack.Isekai)
                {
                    generationKey = BuiltInWorldPackIds.IsekaiWorldGeneration;
                    return true;
                }
                generationKey = default;
                return false;
            }
            // With no preset, Isekai selects the Isekai key, Basic and Survival select the basic
            // key, and any other pack value returns false.
            if (pack == IxdeZaBuiltInPack.Isekai)
            {
                generationKey = BuiltInWorldPackIds.IsekaiWorldGeneration;
                return true;
            }
            if (pack == IxdeZaBuiltInPack.Basic ||
                pack == IxdeZaBuiltInPack.Survival)
            {
                generationKey = BuiltInWorldPackIds.BasicWorldGeneration;
                return true;
            }
            generationKey = default;
            return false;
        }

        public static bool TryGetSelectedGenerationKey(
            IxdeZaBuiltInPack pack,
            out ContentKey generationKey) =>
            TryGetSelectedGenerationKey(pack, null, out generationKey);

        /// <summary>
        /// Returns normally when the save is accepted and throws InvalidOperationException when it
        /// is not. A save without provenance is accepted for every pack except Survival, which
        /// requires provenance.
        /// </summary>
        public static void ValidateSavedGeneration(
            IxdeZaBuiltInPack pack,
            WorldId worldId,
            Core.Content.FrozenContentRegistry content,
            WorldSaveImage world)
        {
            if (world == null) { throw new ArgumentNullException(nameof(world)); }
            if (!world.HasGenerationProvenance)
            {
                if (pack == IxdeZaBuiltInPack.Survival)
                {
                    throw new InvalidOperationException(
                        "Survival world has no terrain provenance. Create a new " +
                        "Survival world or open it with its original version; " +
                        "no migration was performed.");
                }
                return;
            }

            var saved = world.GenerationProvenance;
            // The prepared world stores its seed as a 32-bit int (see CreatePreparedWorldCore), so
            // saved seeds wider than uint are rejected before any comparison.
            if (saved.Seed > uint.MaxValue)
            {
                throw new InvalidOperationException(
                    "The saved world generation seed is not supported by VP4.");
            }
            // Rebuilds the expected provenance from this runtime's content, using the save's own
            // seed and template key. A template the pack does not accept, or a result that does
            // not match the save, throws the generic message. Resolution or preset errors inside
            // the rebuild throw their own messages.
            if (!TryCreateGenerationProvenance(
                    pack,
                    worldId,
                    content,
                    world.GenerationProvenance.Seed,
                    world.GenerationProvenance.TemplateKey,
                    out var supported) ||
                !IsSupportedSavedProvenance(saved, supported, content))
            {
                throw new InvalidOperationException(
                    "World generation configuration is not supported by this " +
                    "runtime. Open this world with its original compatible version; " +
                    "no migration was performed.");
            }
        }

        /// <summary>
        /// An exact match is accepted first. Otherwise the fallback applies only when content is
        /// non-null and reports adopted content identity, and then it compares just the world id,
        /// template key, template source hash and seed. Any other fields of the two provenance
        /// values are ignored on that path.
        /// </summary>
        internal static bool IsSupportedSavedProvenance(
            in WorldGenerationProvenance saved,
            in WorldGenerationProvenance supported,
            Core.Content.FrozenContentRegistry content)
        {
            if (saved == supported) { return true; }

            return content != null &&
                   content.IsContentIdentityAdopted &&
                   saved.WorldId == supported.WorldId &&
                   saved.TemplateKey == supported.TemplateKey &&
                   saved.TemplateSourceHash == supported.TemplateSourceHash &&
                   saved.Seed == supported.Seed;
        }

        /// <summary>
        /// Public entry for preparation without a preflighted activation. Both the resulting
        /// activation and the bindings are discarded.
        /// </summary>
        public static void Prepare(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            uint? worldSeed = null,
            WorldId worldId = default,
            bool? infinite = null,
            ContentKey? presetKey = null)
        {
            PrepareCore(
                environment,
                pack,
                worldSeed,
                worldId,
                infinite,
                presetKey,
                activation: null,
                out _);
        }

        /// <summary>
        /// Entry for preparation with an activation built earlier. It discards the returned
        /// activation and bindings after the checks in PrepareFromActivationCore.
        /// </summary>
        internal static void PrepareFromActivation(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            ActiveWorldPackSet active,
            uint? worldSeed,
            WorldId worldId,
            bool? infinite,
            ContentKey? presetKey)
        {
            PrepareFromActivationCore(
                environment,
                pack,
                active,
                worldSeed,
                worldId,
                infinite,
                presetKey,
                out _);
        }

        /// <summary>
        /// Maps Basic, Isekai and Survival to their root manifest ids. Any other pack maps to a
        /// default id and throws. The activation's root manifest must equal the mapped id.
        /// </summary>
        private static ActiveWorldPackSet PrepareFromActivationCore(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            ActiveWorldPackSet active,
            uint? worldSeed,
            WorldId worldId,
            bool? infinite,
            ContentKey? presetKey,
            out IxdeZaPackRuntimeBindings preparedBindings)
        {
            preparedBindings = null;
            if (active == null) { throw new ArgumentNullException(nameof(active)); }
            var sampleVoxels = pack == IxdeZaBuiltInPack.Basic
                ? BuiltInWorldPackIds.Basic
                : pack == IxdeZaBuiltInPack.Isekai
                    ? BuiltInWorldPackIds.Isekai
                    : pack == IxdeZaBuiltInPack.Survival
                        ? BuiltInWorldPackIds.Survival : default;
            if (!sampleVoxels.IsValid || active.RootManifest.Id != sampleVoxels)
            {
                throw new InvalidOperationException(
                    "Prepared world activation does not match the selected pack.");
            }
            // PrepareCore's initialized branch never uses an activation, so an already-initialized
            // environment is rejected here rather than dropping the preflighted activation without
            // notice. A null environment passes this check and is rejected by PrepareCore.
            if (environment != null && environment.initialized)
            {
                throw new InvalidOperationException(
                    "A preflighted load requires a fresh native environment.");
            }
            return PrepareCore(
                environment,
                pack,
                worldSeed,
                worldId,
                infinite,
                presetKey,
                active,
                out preparedBindings);
        }

        /// <summary>
        /// Sends a null activation to PrepareCore, which activates the pack itself, and any other
        /// activation through the preflight checks. Returns the activation used, or null when the
        /// environment was already initialized and only its policies were applied.
        /// </summary>
        internal static ActiveWorldPackSet PrepareForRuntime(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            uint? worldSeed,
            WorldId worldId,
            bool? infinite,
            ContentKey? presetKey,
            ActiveWorldPackSet activation,
            out IxdeZaPackRuntimeBindings preparedBindings)
        {
            return activation == null
                ? PrepareCore(
                    environment,
                    pack,
                    worldSeed,
                    worldId,
                    infinite,
                    presetKey,
                    activation: null,
                    out preparedBindings)
                : PrepareFromActivationCore(
                    environment,
                    pack,
                    activation,
                    worldSeed,
                    worldId,
                    infinite,
                    presetKey,
                    out preparedBindings);
        }

        /// <summary>
        /// Prepares the environment's world for the pack and preset. The authored asset is loaded
        /// first on both branches, so a missing resource throws before anything is changed.
        /// </summary>
        private static ActiveWorldPackSet PrepareCore(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            uint? worldSeed,
            WorldId worldId,
            bool? infinite,
            ContentKey? presetKey,
            ActiveWorldPackSet activation,
            out IxdeZaPackRuntimeBindings preparedBindings)
        {
            preparedBindings = null;
            if (environment == null) { throw new ArgumentNullException(nameof(environment)); }
            var authored = LoadWorld(pack, presetKey);
            // An already-initialized environment can only be checked. Its world must derive from
            // this pack and preset's authored asset and, when a seed is given, carry that seed
            // after the unchecked int cast: 4000000000 becomes -294967296. This branch creates no
            // clone and no bindings, applies only the runtime policies, and returns null.
            if (environment.initialized)
            {
                if (!IsPreparedFrom(environment.world, authored) ||
                    (worldSeed.HasValue &&
                     environment.world.seed != unchecked((int)worldSeed.Value)))
                {
                    throw new InvalidOperationException(
                        "Voxel Play was initialized before the selected " +
                        "WorldPack world could be applied.");
                }
            }
            else
            {
                // The sample voxel's hash is the Hash256 of its resource path, a separator and the
                // asset name. The hash is passed to Activate and then compared with the
                // activation's own sample declaration, so an activation preflighted against a
                // different sample asset is rejected.
                var sampleVoxelDefinition =
                    Resources.Load<VoxelDefinition>("Worlds/DefaultWorld/Voxels/SampleVoxel");
                if (sampleVoxelDefinition == null)
                {
                    throw new InvalidOperationException("Sample voxel is missing.");
                }
                var sampleVoxelsHash = Core.Kernel.Hash256.Compute(
                    System.Text.Encoding.UTF8.GetBytes(
                        "Worlds/DefaultWorld/Voxels/SampleVoxel|" +
                        sampleVoxelDefinition.name));
                var active = activation ??
                    BuiltInWorldPackFactory.Activate(pack, sampleVoxelsHash);
                var sampleDeclaration = active.Content.GetDeclaration(
                    active.Content.Resolve(BuiltInWorldPackIds.SampleVoxel));
                if (sampleDeclaration.SourceHash != sampleVoxelsHash)
                {
                    throw new InvalidOperationException(
                        "The prepared activation's sample source changed after load preflight.");
                }
                // The preset was already used to pick the authored asset. An unsupported pack and
                // preset pair still fails here with an exception before any clone is made.
                if (!TryGetSelectedGenerationKey(pack, presetKey, out var generationKey))
                {
                    throw new InvalidOperationException(
                        "No generation preset is selected for " + pack + ".");
                }
                // Provenance is built only when both a seed and a valid world id are given.
                // Otherwise the world is prepared without provenance, and Isekai landmark
                // generators are left without a provenance configuration.
                WorldGenerationProvenance? provenance = null;
                if (worldSeed.HasValue && worldId.IsValid)
                {
                    if (!TryCreateGenerationProvenanceFor(
                            generationKey,
                            worldId,
                            active.Content,
                            worldSeed.Value,
                            out var destinationProvenance))
                    {
                        throw new InvalidOperationException(
                            "Generation provenance is required before preparing the world.");
                    }
                    provenance = destinationProvenance;
                }
                var runtimeWorld = CreatePreparedWorldCore(
                    pack,
                    active,
                    authored,
                    generationKey,
                    worldSeed,
                    infinite,
                    provenance,
                    out var bindings);
                // The clone is assigned before the policies run, because CompleteWorldPreparation
                // reads environment.world. On any failure the world is cleared only if it is still
                // this clone, and the clone is released, so no half-prepared world stays attached.
                // preparedBindings is set only after success.
                try
                {
                    environment.world = runtimeWorld;
                    CompleteWorldPreparation(environment, pack);
                    preparedBindings = bindings;
                    return active;
                }
                catch
                {
                    if (ReferenceEquals(environment.world, runtimeWorld))
                    { environment.world = null; }
                    VoxelPlay4RuntimeWorldOwnership.Release(runtimeWorld);
                    throw;
                }
            }
            // Reached only from the initialized branch, so no new activation exists to return.
            CompleteWorldPreparation(environment, pack);
            return null;
        }

        /// <summary>
        /// Builds a prepared world for a known destination provenance without touching an
        /// environment. The bindings come from the cached process-wide registry.
        /// </summary>
        public static WorldDefinition CreatePreparedWorld(
            IxdeZaBuiltInPack pack,
            ActiveWorldPackSet active,
            WorldGenerationProvenance provenance,
            bool infinite)
        {
            return CreatePreparedWorld(pack, active, provenance, infinite, null);
        }

        internal static WorldDefinition CreatePreparedWorld(
            IxdeZaBuiltInPack pack,
            ActiveWorldPackSet active,
            WorldGenerationProvenance provenance,
            bool infinite,
            IxdeZaPackBindingRegistry bindings)
        {
            if (active == null) { throw new ArgumentNullException(nameof(active)); }
            // An invalid provenance throws ArgumentException before any content is read.
            if (!provenance.IsValid)
            {
                throw new ArgumentException(
                    "Valid destination provenance is required.", nameof(provenance));
            }
            // The provenance template must be a preset this pack accepts. For example, the Isekai
            // pack with a basic template throws, while a floating-islands template is accepted for
            // every pack.
            if (!TryGetSelectedGenerationKey(
                    pack, provenance.TemplateKey, out var selectedKey) ||
                selectedKey != provenance.TemplateKey)
            {
                throw new InvalidOperationException(
                    "Destination generation template does not match the selected pack binding.");
            }
            // The short-circuit order checks the seed range first, so a seed too wide for the uint
            // cast below never reaches the rebuild. The rebuild uses the given bindings, and its
            // result must match the destination under the same rule used for saved worlds.
            if (provenance.Seed > uint.MaxValue ||
                !TryCreateGenerationProvenanceFor(
                    provenance.TemplateKey,
                    provenance.WorldId,
                    active.Content,
                    provenance.Seed,
                    out var supported,
                    bindings) ||
                !IsSupportedSavedProvenance(provenance, supported, active.Content))
            {
                throw new InvalidOperationException(
                    "Destination generation provenance is not supported by the active content set.");
            }
            // The authored asset is loaded from the template key, so a floating-islands template
            // loads that world asset whatever the pack.
            return CreatePreparedWorldCore(
                pack,
                active,
                LoadWorld(pack, provenance.TemplateKey),
                provenance.TemplateKey,
                unchecked((uint)provenance.Seed),
                infinite,
                provenance,
                out _,
                bindings);
        }

        /// <summary>
        /// Clones the authored world and configures the clone in place: seed, bounds, template
        /// record, pack content, Isekai landmark provenance, palette, optional write overlay and
        /// native items. The clone is registered for ownership before any step that can throw, and
        /// it is released if any of them fails.
        /// </summary>
        private static WorldDefinition CreatePreparedWorldCore(
            IxdeZaBuiltInPack pack,
            ActiveWorldPackSet active,
            WorldDefinition authored,
            ContentKey generationKey,
            uint? seed,
            bool? infinite,
            WorldGenerationProvenance? provenance,
            out IxdeZaPackRuntimeBindings preparedBindings,
            IxdeZaPackBindingRegistry bindings = null)
        {
            preparedBindings = null;
            // Instantiate gives a runtime copy, so the steps below change the copy and not the
            // authored asset. Ownership is registered at once so the catch block can release it.
            var runtimeWorld = UnityEngine.Object.Instantiate(authored);
            VoxelPlay4RuntimeWorldOwnership.Own(runtimeWorld, runtimeWorld);
            try
            {
                // Unity adds a clone suffix to instantiated object names. Restoring the authored
                // name keeps the name rule in IsPreparedFrom exact, and DontSave keeps the clone
                // out of saved scenes and assets.
                runtimeWorld.name = authored.name;
                runtimeWorld.hideFlags = HideFlags.DontSave;
                // The unchecked cast wraps values above int.MaxValue to negative ints. PrepareCore
                // uses the same cast when it compares seeds, so the two stay consistent.
                if (seed.HasValue) { runtimeWorld.seed = unchecked((int)seed.Value); }
                // A null flag keeps the authored infinite setting and extents. An explicit true
                // also zeroes the extents. An explicit false keeps the authored extents.
                if (infinite.HasValue)
                {
                    runtimeWorld.infinite = infinite.Value;
                    if (infinite.Value) { runtimeWorld.extents = Vector3.zero; }
                }
                // The clone is new, so Add cannot hit an existing key. The entry lets
                // IsPreparedFrom recognise this clone exactly.
                RuntimeWorldTemplates.Add(runtimeWorld, authored);
                // Content is applied before landmark configuration, palette preparation and
                // overlay installation, so those steps see the pack's content. The item list is
                // replaced last with the native items built from the same bindings.
                var selectedBindings = bindings ?? PackBindingRegistry;
                selectedBindings.WorldContentRegistry.Apply(
                    active, generationKey, runtimeWorld);
                // Landmark generators are reconfigured only for Isekai and only when a provenance
                // exists.
                if (pack == IxdeZaBuiltInPack.Isekai && provenance.HasValue)
                {
                    ConfigureIsekaiLandmarkProvenance(runtimeWorld, provenance.Value);
                }
                IxdeZaBuiltInPalette.PrepareWorld(runtimeWorld);
                if (VoxelGeneratedWriteOverlay.Enabled)
                { VoxelGeneratedWriteOverlay.Install(runtimeWorld); }
                var bindingsSet = selectedBindings.Build(active);
                runtimeWorld.items = ToItemArray(bindingsSet.NativeItems);
                preparedBindings = bindingsSet;
                return runtimeWorld;
            }
            catch
            {
                VoxelPlay4RuntimeWorldOwnership.Release(runtimeWorld);
                throw;
            }
        }

        /// <summary>
        /// Copies the list into a new array. An empty list returns the shared empty array.
        /// </summary>
        private static ItemDefinition[] ToItemArray(
            IReadOnlyList<ItemDefinition> items)
        {
            if (items.Count == 0) { return Array.Empty<ItemDefinition>(); }
            var array = new ItemDefinition[items.Count];
            for (int i = 0; i < items.Count; i++) { array[i] = items[i]; }
            return array;
        }

        /// <summary>
        /// Runs on both the fresh and the already-initialized branch. The second argument is true
        /// in server mode or when the device supports instancing, and only a positive count of
        /// disabled definitions is logged.
        /// </summary>
        internal static void CompleteWorldPreparation(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack)
        {
            int disabledInstancedDefinitionCount =
                VoxelPlay4HeadlessBootstrap.DisableUnsupportedGpuInstancing(
                    environment.world,
                    environment.serverMode || SystemInfo.supportsInstancing);
            if (disabledInstancedDefinitionCount > 0)
            {
                Debug.Log(
                    $"IxdeZa disabled GPU instancing for " +
                    $"{disabledInstancedDefinitionCount} voxel definition(s) " +
                    "because the active graphics device does not support it.");
            }
            // Policies are applied before delayedInitialization is set, because tree admission may
            // register the authored tree runtime that the TryGet call below looks for.
            EnsureRuntimePolicies(environment, pack);
            // Covers worlds that did not pass through CreatePreparedWorldCore, such as the
            // already-initialized branch, and skips a null world.
            if (VoxelGeneratedWriteOverlay.Enabled &&
                environment.world != null)
            { VoxelGeneratedWriteOverlay.Install(environment.world); }
            // Becomes true exactly when an authored tree runtime is registered for this
            // environment, and false otherwise.
            environment.delayedInitialization =
                VoxelAuthoredTreeRuntime.TryGet(environment, out _);
        }

        /// <summary>
        /// Works on a cloned generator array. Each IsekaiLandmarkGenerator in it is replaced with a
        /// per-world instance tied to the world's ownership and configured with the provenance.
        /// Other generators keep their entries, and the new array is assigned back to the world.
        /// </summary>
        private static void ConfigureIsekaiLandmarkProvenance(
            WorldDefinition world,
            WorldGenerationProvenance provenance)
        {
            var generators = (VoxelPlayDetailGenerator[])world.detailGenerators.Clone();
            for (int i = 0; i < generators.Length; i++)
            {
                if (generators[i] is IsekaiLandmarkGenerator generator)
                {
                    var runtimeGenerator =
                        UnityEngine.Object.Instantiate(generator);
                    VoxelPlay4RuntimeWorldOwnership.OwnClone(
                        world, runtimeGenerator, generator);
                    runtimeGenerator.name = generator.name;
                    runtimeGenerator.hideFlags = HideFlags.DontSave;
                    runtimeGenerator.ConfigureGenerationProvenance(provenance);
                    generators[i] = runtimeGenerator;
                }
            }

            world.detailGenerators = generators;
        }

        /// <summary>
        /// Builds a registry as if the process had been started with no arguments.
        /// </summary>
        internal static IxdeZaPackBindingRegistry CreatePackBindingRegistry()
        {
            return CreatePackBindingRegistry(Array.Empty<string>());
        }

        /// <summary>
        /// Uses the default authored design loader for the native preparation registry.
        /// </summary>
        internal static IxdeZaPackBindingRegistry CreateNativePreparationBindingRegistry(
            string diagnosticFieldProfile)
        {
            return CreateNativePreparationBindingRegistry(
                diagnosticFieldProfile,
                (owner, generation) => IxdeZaAuthoredDesignProfiles.Load(owner, generation));
        }

        /// <summary>
        /// Validates the diagnostic field profile first and always wraps with
        /// NativeExecutionContractV1.Instance. A null loader throws ArgumentNullException once the
        /// profile check has passed.
        /// </summary>
        internal static IxdeZaPackBindingRegistry CreateNativePreparationBindingRegistry(
            string diagnosticFieldProfile,
            Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> loadAuthoredDesigns)
        {
            return CreatePackBindingRegistry(
                IxdeZaK1CorpusFieldProfile.ValidateNativePreparationSelection(
                    diagnosticFieldProfile, IsCorpusDiagnosticBuild),
                NativeExecutionContractV1.Instance,
                loadAuthoredDesigns
                    ?? throw new ArgumentNullException(nameof(loadAuthoredDesigns)));
        }

        /// <summary>
        /// Both selections are parsed on every call, even the first, so malformed arguments fail
        /// before any cache is created. Later calls compare the native execution contract by
        /// reference, so they must produce the very same contract object as the cached one, or null
        /// in both cases.
        /// </summary>
        internal static IxdeZaPackBindingRegistry GetPackBindingRegistry(string[] args)
        {
            var selected = IxdeZaK1CorpusFieldProfile.Parse(
                args, IsCorpusDiagnosticBuild);
            var nativeExecution =
                IxdeZaNativeExecutionBindingProvider.ParseSelection(args);
            if (_packBindingRegistry == null)
            {
                _packBindingRegistry = CreatePackBindingRegistry(args);
                _corpusFieldProfile = selected;
            }
            else
            {
                if (!selected.HasSameSelection(_corpusFieldProfile))
                {
                    throw new InvalidDataException(
                        "Pack bindings were selected with a different corpus profile; restart the runtime.");
                }
                if (!ReferenceEquals(
                        _packBindingRegistry.NativeExecution, nativeExecution))
                {
                    throw new InvalidDataException(
                        "Pack bindings were selected with a different native execution profile; restart the runtime.");
                }
            }
            return _packBindingRegistry;
        }

        /// <summary>
        /// The flag is always false. Every requested corpus selection therefore makes
        /// CreatePackBindingRegistry throw, and the same false value is passed to the parse and
        /// validation calls.
        /// </summary>
        private static bool IsCorpusDiagnosticBuild => false;

        /// <summary>
        /// Parses the corpus and native execution selections from the given arguments and builds a
        /// new registry. The result is not cached.
        /// </summary>
        internal static IxdeZaPackBindingRegistry CreatePackBindingRegistry(
            string[] args)
        {
            var corpusFields = IxdeZaK1CorpusFieldProfile.Parse(
                args, IsCorpusDiagnosticBuild);
            var nativeExecution =
                IxdeZaNativeExecutionBindingProvider.ParseSelection(args);
            return CreatePackBindingRegistry(
                corpusFields.Requested, nativeExecution);
        }

        /// <summary>
        /// Registers the foundation, basic, Isekai and survival providers in that order. When a
        /// native execution contract is given, only the basic and Isekai providers are wrapped with
        /// it. The optional loader is passed only to those two.
        /// </summary>
        private static IxdeZaPackBindingRegistry CreatePackBindingRegistry(
            bool corpusFields,
            NativeExecutionContractV1 nativeExecution,
            Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile>
                loadAuthoredDesigns = null)
        {
            if (corpusFields && !IsCorpusDiagnosticBuild)
            {
                throw new InvalidDataException(
                    "Corpus fields require an Editor or Development build.");
            }
            var registry = new IxdeZaPackBindingRegistry();
            registry.Register(new IxdeZaFoundationPackBindingProvider());
            IxdeZaPackBindingProvider basic = loadAuthoredDesigns == null
                ? new IxdeZaBasicPackBindingProvider()
                : new IxdeZaBasicPackBindingProvider(loadAuthoredDesigns);
            if (nativeExecution != null)
            {
                basic = new IxdeZaNativeExecutionBindingProvider(
                    basic, nativeExecution);
            }
            registry.Register(basic);
            IxdeZaPackBindingProvider isekai = loadAuthoredDesigns == null
                ? new IxdeZaIsekaiPackBindingProvider()
                : new IxdeZaIsekaiPackBindingProvider(loadAuthoredDesigns);
            if (nativeExecution != null)
            {
                isekai = new IxdeZaNativeExecutionBindingProvider(
                    isekai, nativeExecution);
            }
            registry.Register(isekai);
            registry.Register(new IxdeZaSurvivalPackBindingProvider());
            return registry;
        }

        /// <summary>
        /// Loads the authored asset for the pack and preset, so a missing resource throws here
        /// rather than returning false.
        /// </summary>
        internal static bool IsPreparedWorldForPack(
            WorldDefinition world,
            IxdeZaBuiltInPack pack,
            ContentKey? presetKey = null)
        {
            return IsPreparedFrom(world, LoadWorld(pack, presetKey));
        }

        /// <summary>
        /// Accepts the authored asset itself, or a clone recorded in RuntimeWorldTemplates against
        /// it. Any other world must pass the checks below.
        /// </summary>
        private static bool IsPreparedFrom(
            WorldDefinition world,
            WorldDefinition authored)
        {
            if (world == null || authored == null) { return false; }
            if (world == authored) { return true; }
            if (RuntimeWorldTemplates.TryGetValue(world, out var recordedAuthored) &&
                recordedAuthored == authored)
            {
                return true;
            }
            // An unrecorded world counts only if it is marked DontSave, has the same resources
            // location under ordinal comparison, and has a terrain generator whose authoring
            // source is the authored world's generator.
            if ((world.hideFlags & HideFlags.DontSave) == 0 ||
                !string.Equals(
                    world.resourcesLocation,
                    authored.resourcesLocation,
                    StringComparison.Ordinal) ||
                VoxelPlay4LayeredTerrainGenerator.AuthoringSource(
                    world.terrainGenerator) != authored.terrainGenerator)
            {
                return false;
            }
            // The name must equal the authored name or start with it plus a space and an opening
            // parenthesis. For example, "Isekai (Clone)" matches an authored "Isekai", but
            // "IsekaiB" does not.
            return string.Equals(
                    world.name,
                    authored.name,
                    StringComparison.Ordinal) ||
                world.name.StartsWith(
                    authored.name + " (",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the shared presentation policies with Isekai as the deciding flag. Tree
        /// protection is attached before tree admission because ConfigureAuthoredTreeAdmission
        /// reads the protection's callbacks and chains them.
        /// </summary>
        internal static void EnsureRuntimePolicies(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack)
        {
            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            environment.smartBiomeSurface = false;
            VoxelPlay4PlayerPresentationPolicy.Apply(environment);
            VoxelPlay4TerrainPresentationPolicy.Apply(
                environment, pack == IxdeZaBuiltInPack.Isekai);
            VoxelPlay4BiomePresentationPolicy.Apply(
                environment,
                pack == IxdeZaBuiltInPack.Isekai,
                0.05f);
            if (pack == IxdeZaBuiltInPack.Isekai)
            {
                ConfigureIsekaiTreePlacementProtection(environment);
                ConfigureIsekaiWaterSurfaceSeams(environment);
            }
            ConfigureAuthoredTreeAdmission(environment);
        }

        /// <summary>
        /// Confirms the environment's OnChunkRender delegate belongs to the water-seam policy
        /// registered for it and returns that delegate. Any other state throws
        /// InvalidOperationException.
        /// </summary>
        internal static Delegate RequireOwnedNativeWaterCallback(
            VoxelPlayEnvironment environment)
        {
            if (environment == null ||
                !IsekaiWaterSurfaceSeamHooks.TryGetValue(
                    environment, out var policy))
            {
                throw new InvalidOperationException(
                    "The native environment has no own Isekai water-seam policy.");
            }
            // Reflection reads the OnChunkRender field, public or not, to get the delegate
            // currently stored for the event.
            var field = typeof(VoxelPlayEnvironment).GetField(
                nameof(VoxelPlayEnvironment.OnChunkRender),
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
            if (!(field?.GetValue(environment) is Delegate callback))
            { throw new InvalidOperationException(
                    "The own Isekai water-seam callback is absent."); }
            var invocations = callback.GetInvocationList();
            // Exactly one subscriber is allowed. It must be an instance method named
            // OnChunkRender, declared on the policy type and bound to this environment's own
            // policy object.
            if (invocations.Length != 1 ||
                !ReferenceEquals(invocations[0].Target, policy) ||
                invocations[0].Method.DeclaringType
                    != typeof(VoxelPlay4WaterSurfaceSeamPolicy) ||
                invocations[0].Method.Name != "OnChunkRender" ||
                invocations[0].Method.IsStatic)
            { throw new InvalidOperationException(
                    "The native water-seam callback differs from its exact own policy."); }
            return callback;
        }

        /// <summary>
        /// For Isekai, the runtime's LegacyBefore and LegacyAfter must equal the registered
        /// protection's callbacks. Before and After build new delegates on each read, so Equals
        /// compares target and method rather than reference. For every other pack, no protection
        /// may be attached and both callbacks must be null.
        /// </summary>
        internal static void RequireOwnedNativeTreeCallbacks(
            VoxelPlayEnvironment environment,
            IxdeZaBuiltInPack pack,
            VoxelAuthoredTreeRuntime runtime)
        {
            if (environment == null || runtime == null)
            { throw new InvalidOperationException(
                    "Native tree callback admission requires its live owner."); }
            bool attached = IsekaiTreeProtectionHooks.TryGetValue(
                environment, out var policy);
            if (pack == IxdeZaBuiltInPack.Isekai)
            {
                if (!attached || !Equals(runtime.LegacyBefore, policy.Before) ||
                    !Equals(runtime.LegacyAfter, policy.After))
                { throw new InvalidOperationException(
                        "Native tree callbacks do not belong to the owning Isekai protection."); }
                return;
            }
            if (attached || runtime.LegacyBefore != null ||
                runtime.LegacyAfter != null)
            { throw new InvalidOperationException(
                    "This native profile declares no legacy tree callbacks."); }
        }

        /// <summary>
        /// If an authored tree runtime already exists, it only has to report healthy, which makes
        /// repeated calls harmless. Otherwise at most one authored design generator with tree
        /// inputs may be present: two throw, and none leaves admission unattached.
        /// </summary>
        private static void ConfigureAuthoredTreeAdmission(
            VoxelPlayEnvironment environment)
        {
            if (VoxelAuthoredTreeRuntime.TryGet(environment, out var existing))
            {
                existing.RequireHealthy();
                return;
            }
            VoxelAuthoredDesignGenerator generator = null;
            foreach (var candidate in environment.world.detailGenerators ??
                                      Array.Empty<VoxelPlayDetailGenerator>())
            {
                if (candidate is VoxelAuthoredDesignGenerator authored &&
                    authored.TreeInputs != null)
                {
                    if (generator != null)
                    {
                        throw new InvalidOperationException(
                            "Multiple protected authored generators are unsupported.");
                    }
                    generator = authored;
                }
            }
            if (generator == null) { return; }
            TreeBeforeCreateEvent before = null;
            TreeAfterCreateEvent after = null;
            // When the Isekai protection is registered, its capture and restore callbacks are
            // handed to the admission so they run around tree creation. Otherwise both stay null.
            if (IsekaiTreeProtectionHooks.TryGetValue(
                    environment, out var legacyProtection))
            {
                before = legacyProtection.Before;
                after = legacyProtection.After;
            }
            // A fault reported by the admission disables the environment component.
            generator.AttachTreeAdmission(
                environment,
                before,
                onFault: _ => environment.enabled = false,
                after);
        }

        /// <summary>
        /// Attaches one water-seam policy per environment. The release callback is tied to the
        /// world present at this moment; it detaches the policy and removes the entry, so a later
        /// world on the same environment attaches a new one.
        /// </summary>
        private static void ConfigureIsekaiWaterSurfaceSeams(
            VoxelPlayEnvironment environment)
        {
            if (IsekaiWaterSurfaceSeamHooks.TryGetValue(environment, out _))
            { return; }
            var policy = new VoxelPlay4WaterSurfaceSeamPolicy(environment);
            policy.Attach();
            IsekaiWaterSurfaceSeamHooks.Add(environment, policy);
            VoxelPlay4RuntimeWorldOwnership.OnRelease(environment.world, () =>
            {
                policy.Detach();
                IsekaiWaterSurfaceSeamHooks.Remove(environment);
            });
        }

        /// <summary>
        /// Protects bamboo culm, culm tip and shoot voxels from being overwritten by tree
        /// placement, and refuses trees in landmark-reserved columns. The same release pattern as
        /// the water seams removes it with the world.
        /// </summary>
        private static void ConfigureIsekaiTreePlacementProtection(
            VoxelPlayEnvironment environment)
        {
            if (IsekaiTreeProtectionHooks.TryGetValue(environment, out _))
            {
                return;
            }
            // The result is not checked. Without a landmark the protection receives null and only
            // captures and restores voxels.
            TryGetIsekaiLandmark(environment, out var landmark);
            var protectedStructure = new IsekaiTreePlacementProtection(
                environment,
                landmark,
                LoadRequiredIsekaiVoxel("BambooCulm"),
                LoadRequiredIsekaiVoxel("BambooCulmTip"),
                LoadRequiredIsekaiVoxel("BambooShoot"));
            protectedStructure.Attach();
            IsekaiTreeProtectionHooks.Add(environment, protectedStructure);
            VoxelPlay4RuntimeWorldOwnership.OnRelease(environment.world, () =>
            {
                protectedStructure.Detach();
                IsekaiTreeProtectionHooks.Remove(environment);
            });
        }

        /// <summary>
        /// Loads a required voxel from the Isekai voxel resource folder and throws
        /// InvalidOperationException naming the asset when it is missing.
        /// </summary>
        private static VoxelDefinition LoadRequiredIsekaiVoxel(string assetName)
        {
            var voxel = Resources.Load<VoxelDefinition>(
                "Worlds/Isekai/Voxels/" + assetName);
            if (voxel == null)
            {
                throw new InvalidOperationException(
                    "Isekai structural voxel is missing: " + assetName + ".");
            }

            return voxel;
        }

        /// <summary>
        /// Needs only a landmark generator in the world. LayoutResolved is not checked here.
        /// </summary>
        public static bool TryGetIsekaiGuildEntrance(
            VoxelPlayEnvironment environment,
            out Vector3 guildEntrance)
        {
            guildEntrance = default;
            if (!TryGetIsekaiLandmark(environment, out var landmark))
            {
                return false;
            }

            guildEntrance = landmark.GuildEntrancePosition;
            return true;
        }

        /// <summary>
        /// Like the guild entrance lookup, this checks only that a landmark exists.
        /// </summary>
        public static bool TryGetIsekaiGuildCommissionBoard(
            VoxelPlayEnvironment environment,
            out Vector3 commissionBoard)
        {
            commissionBoard = default;
            if (!TryGetIsekaiLandmark(environment, out var landmark))
            {
                return false;
            }

            commissionBoard = landmark.GuildCommissionBoardPosition;
            return true;
        }

        /// <summary>
        /// The outputs start as empty arrays and are replaced with the landmark's lists only when
        /// it reports gathering node positions.
        /// </summary>
        public static bool TryGetIsekaiGatheringNodePositions(
            VoxelPlayEnvironment environment,
            out IReadOnlyList<Vector3> spiritHerbs,
            out IReadOnlyList<Vector3> spiritOres)
        {
            spiritHerbs = Array.Empty<Vector3>();
            spiritOres = Array.Empty<Vector3>();
            if (!TryGetIsekaiLandmark(environment, out var landmark) ||
                !landmark.HasGatheringNodePositions)
            {
                return false;
            }

            spiritHerbs = landmark.SpiritHerbNodePositions;
            spiritOres = landmark.SpiritOreNodePositions;
            // Returns false when either list is empty, even though both outputs already hold the
            // landmark's lists.
            return spiritHerbs.Count > 0 && spiritOres.Count > 0;
        }

        /// <summary>
        /// Unlike the guild lookups, this also requires the landmark layout to be resolved.
        /// </summary>
        public static bool TryGetIsekaiVillageApproach(
            VoxelPlayEnvironment environment,
            out Vector3 villageApproach)
        {
            villageApproach = default;
            if (!TryGetIsekaiLandmark(environment, out var landmark))
            {
                return false;
            }

            if (!landmark.LayoutResolved)
            {
                return false;
            }

            villageApproach = landmark.VillageApproachPosition;
            return true;
        }

        /// <summary>
        /// Returns the first IsekaiLandmarkGenerator in the world's detail generators. Each loop
        /// step overwrites landmark, so it ends null when there is none, and a null environment,
        /// world or array returns false.
        /// </summary>
        private static bool TryGetIsekaiLandmark(
            VoxelPlayEnvironment environment,
            out IsekaiLandmarkGenerator landmark)
        {
            landmark = null;
            if (environment == null ||
                environment.world == null ||
                environment.world.detailGenerators == null)
            {
                return false;
            }

            for (int i = 0; i < environment.world.detailGenerators.Length; i++)
            {
                landmark = environment.world.detailGenerators[i]
                    as IsekaiLandmarkGenerator;
                if (landmark != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Snapshots protected voxels in a tree's footprint before the tree is created and writes
        /// them back afterwards. _pending carries the snapshot between the two calls, so the pair
        /// must run in that order for one tree at a time.
        /// </summary>
        private sealed class IsekaiTreePlacementProtection
        {
            private readonly VoxelPlayEnvironment _environment;
            private readonly IsekaiLandmarkGenerator _landmark;
            private readonly HashSet<VoxelDefinition> _protectedDefinitions;
            /// <summary>
            /// The cells captured for the tree currently being placed, keyed by voxel index. It is
            /// cleared at the start of every capture, after every restore and on detach.
            /// </summary>
            private readonly Dictionary<VoxelIndex, ProtectedCell> _pending =
                new Dictionary<VoxelIndex, ProtectedCell>();

            public IsekaiTreePlacementProtection(
                VoxelPlayEnvironment environment,
                IsekaiLandmarkGenerator landmark,
                params VoxelDefinition[] protectedDefinitions)
            {
                _environment = environment;
                _landmark = landmark;
                _protectedDefinitions = new HashSet<VoxelDefinition>(protectedDefinitions);
            }

            /// <summary>
            /// Each read builds a new delegate over the same methods.
            /// RequireOwnedNativeTreeCallbacks therefore compares these by value.
            /// </summary>
            internal TreeBeforeCreateEvent Before =>
                new TreeBeforeCreateEvent(CaptureProtectedCells);

            internal TreeAfterCreateEvent After =>
                new TreeAfterCreateEvent(RestoreProtectedCells);

            /// <summary>
            /// Subscribes directly to the environment's tree events, in addition to any callbacks
            /// chained through tree admission.
            /// </summary>
            public void Attach()
            {
                _environment.OnTreeBeforeCreate += CaptureProtectedCells;
                _environment.OnTreeAfterCreate += RestoreProtectedCells;
            }

            public void Detach()
            {
                if (_environment != null)
                {
                    _environment.OnTreeBeforeCreate -= CaptureProtectedCells;
                    _environment.OnTreeAfterCreate -= RestoreProtectedCells;
                }

                _pending.Clear();
            }

            /// <summary>
            /// Returns false when the origin column or any footprint column is reserved by a
            /// resolved landmark layout. Otherwise it returns true after recording each loaded
            /// protected cell the footprint covers, once per cell.
            /// </summary>
            private bool CaptureProtectedCells(Vector3d position, ModelDefinition tree)
            {
                _pending.Clear();
                if (_landmark != null && _landmark.LayoutResolved &&
                    _landmark.IsTreePlacementReserved(
                        FastMath.FloorToInt(position.x), FastMath.FloorToInt(position.z)))
                {
                    return false;
                }

                // A model with no voxels has no footprint to protect.
                if (tree == null || tree.bits == null || tree.bits.Length == 0)
                {
                    return true;
                }

                // The quarter-turn rotation is recomputed from the position alone, so the
                // footprint checked here follows the turn that value picks. Values 1 to 3 select
                // the rotated cases below, and anything else is treated as no turn.
                int rotation = tree.treeRandomRotation
                    ? WorldRand.RangeNoState(0, 4, position, 1)
                    : 0;
                // Decodes a flat model index as y-major, then z, then x. For example, with sizeX 5
                // and sizeZ 3 the plane size is 15, and index 19 gives y 1, plane index 4, z 0, x
                // 4. The integer centres are then centreX 2 and centreZ 1.
                int planeSize = tree.sizeZ * tree.sizeX;
                int centerX = tree.sizeX / 2;
                int centerZ = tree.sizeZ / 2;
                for (int i = 0; i < tree.bits.Length; i++)
                {
                    int index = tree.bits[i].voxelIndex;
                    int y = index / planeSize;
                    int planeIndex = index - y * planeSize;
                    int z = planeIndex / tree.sizeX;
                    int x = planeIndex - z * tree.sizeX;
                    int relativeX, relativeZ;
                    // Offsets are taken from the model centre and turned by quarter steps. With
                    // the example above, x 4 and z 0 give (2,-1) for no turn, (-1,-2) for case 1,
                    // (-2,1) for case 2 and (1,2) for case 3.
                    switch (rotation)
                    {
                        case 1:
                            relativeX = z - centerZ;
                            relativeZ = centerX - x;
                            break;
                        case 2:
                            relativeX = centerX - x;
                            relativeZ = centerZ - z;
                            break;
                        case 3:
                            relativeX = centerZ - z;
                            relativeZ = x - centerX;
                            break;
                        default:
                            relativeX = x - centerX;
                            relativeZ = z - centerZ;
                            break;
                    }

                    // The world cell adds the model offsets and the height index to the placement
                    // position.
                    var position3 = new Vector3d(
                        position.x + tree.offsetX + relativeX,
                        position.y + tree.offsetY + y,
                        position.z + tree.offsetZ + relativeZ);
                    // Any reserved footprint column refuses the whole tree, and the cells captured
                    // so far are dropped.
                    if (_landmark != null && _landmark.LayoutResolved &&
                        _landmark.IsTreePlacementReserved(
                            FastMath.FloorToInt(position3.x),
                            FastMath.FloorToInt(position3.z)))
                    {
                        _pending.Clear();
                        return false;
                    }
                    // Skips cells that are not loaded, are not a protected voxel type, or were
                    // already captured.
                    if (!_environment.GetVoxelIndex(position3, out var voxelIndex, false) ||
                        !_protectedDefinitions.Contains(voxelIndex.type) ||
                        _pending.ContainsKey(voxelIndex))
                    {
                        continue;
                    }

                    // Micro voxels are captured only when the chunk has an entry for this cell. A
                    // null value later makes restore clear them.
                    MicroVoxels microVoxels = null;
                    voxelIndex.chunk.microVoxels?.TryGetValue(
                        voxelIndex.voxelIndex, out microVoxels);
                    _pending.Add(
                        voxelIndex,
                        new ProtectedCell(
                            voxelIndex.chunk.voxels[voxelIndex.voxelIndex],
                            microVoxels));
                }

                return true;
            }

            /// <summary>
            /// Writes every captured voxel back, restores or clears its micro voxels, and redraws
            /// each affected chunk once. With nothing pending it does nothing.
            /// </summary>
            private void RestoreProtectedCells(
                Vector3d position,
                ModelDefinition tree,
                List<VoxelIndex> indices)
            {
                if (_pending.Count == 0) { return; }

                var chunksToRedraw = new HashSet<VoxelChunk>();
                foreach (var entry in _pending)
                {
                    var index = entry.Key;
                    var protectedCell = entry.Value;
                    index.chunk.voxels[index.voxelIndex] = protectedCell.Voxel;
                    if (protectedCell.MicroVoxels != null &&
                        !protectedCell.MicroVoxels.isEmpty)
                    {
                        index.chunk.SetMicroVoxels(
                            index.voxelIndex, protectedCell.MicroVoxels);
                    }
                    else
                    {
                        index.chunk.ClearMicroVoxels(index.voxelIndex);
                    }

                    chunksToRedraw.Add(index.chunk);
                }

                // The snapshot is cleared before redrawing, so work started by a redraw cannot
                // restore the same cells again.
                _pending.Clear();
                foreach (var chunk in chunksToRedraw)
                {
                    // Each chunk's solid and transparent meshes are rebuilt while grass is left
                    // unchanged.
                    _environment.ChunkRedraw(
                        chunk,
                        true,
                        updateSolidMesh: true,
                        updateTransparentMesh: true,
                        updateGrass: false);
                }
            }

            /// <summary>
            /// Holds a captured voxel value together with the cell's micro-voxel reference, which
            /// may be null.
            /// </summary>
            private readonly struct ProtectedCell
            {
                public ProtectedCell(Voxel voxel, MicroVoxels microVoxels)
                {
                    Voxel = voxel;
                    MicroVoxels = microVoxels;
                }

                public Voxel Voxel { get; }
                public MicroVoxels MicroVoxels { get; }
            }
        }
    }
}
