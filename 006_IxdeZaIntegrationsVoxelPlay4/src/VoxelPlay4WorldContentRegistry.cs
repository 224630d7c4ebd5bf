/*
 * Collects VoxelPlay 4 world content under stable content keys and projects the active subset into
 * a WorldDefinition. Voxels, biomes, catalog contributions and generation presets are registered
 * as lazily evaluated loaders until either Apply overload runs, which freezes the registry so
 * later registrations fail. The single-argument Apply merges every active contribution into the
 * world. The keyed Apply takes one selected preset, resolves catalog content from active
 * contributions, clones biomes that need ore, vegetation or surface-priority changes, and wraps
 * the terrain generator for strata, caves, sky layers, ore population or authored designs.
 * CaptureTreeInputs records a column-input hash that the keyed Apply later recomputes to confirm
 * the prepared world still matches, and native execution must be chosen before the first
 * TryGetPreset call because preset loaders attach it when they first run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The dictionaries and flags here are plain unsynchronized fields; only each Lazy entry
    /// serializes the run of its own loader.
    /// </summary>
    public sealed class VoxelPlay4WorldContentRegistry
    {
        /// <summary>
        /// Each entry wraps its loader in Lazy, so a loader runs at most once, on first resolution;
        /// with the default Lazy mode a loader exception is cached and rethrown on every later
        /// access of that key.
        /// </summary>
        private readonly Dictionary<ContentKey, Lazy<VoxelDefinition>> _voxels = new();
        private readonly Dictionary<ContentKey, Lazy<BiomeDefinition>> _biomes = new();
        /// <summary>
        /// Contributions are keyed by their own GenerationKey, so at most one contribution exists
        /// per generation key.
        /// </summary>
        private readonly Dictionary<ContentKey, Lazy<VoxelPlay4WorldContentContribution>> _contributions = new();
        /// <summary>
        /// Preset values attach the native execution contract when they first load, not when they
        /// are registered.
        /// </summary>
        private readonly Dictionary<ContentKey, Lazy<VoxelPlay4WorldGenerationPreset>> _presets = new();
        /// <summary>
        /// Set by either Apply overload before any of its validation, so even an Apply that throws
        /// leaves the registry closed to registration.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// Set by the first TryGetPreset call that finds a key, even if that load then fails; after
        /// that UseNativeExecution rejects every call.
        /// </summary>
        private bool _presetResolutionStarted;
        /// <summary>
        /// Null until UseNativeExecution runs; preset loader wrappers read it at the moment each
        /// preset first loads.
        /// </summary>
        private NativeExecutionContractV1 _nativeExecution;

        /// <summary>
        /// Recomputes the frozen column inputs from the biomes the keyed Apply is about to install
        /// and throws if they no longer match what CaptureTreeInputs recorded. It mirrors
        /// CaptureTreeInputs in its default-biome and terrain choice, so an identical selection
        /// yields the same ConfigHash.
        /// </summary>
        private static void ValidateTreeProjection(VoxelPlay4WorldGenerationPreset preset, WorldDefinition world,
            BiomeDefinition[] projected, Dictionary<ContentKey, BiomeDefinition> selected)
        {
            // Presets without captured tree inputs skip every check here.
            if (preset.TreeInputs == null) return;
            preset.TreeInputs.Geometry.RequireAllUnchanged();
            // Tree models referenced by the projected biomes, including clones made earlier in
            // Apply, must still match the captured geometry manifest.
            foreach (var biome in projected)
            {
                // A biome with a null trees array contributes no models; entries with no model are
                // ignored.
                foreach (var tree in biome.trees ?? Array.Empty<BiomeTree>())
                    if (tree.tree != null) preset.TreeInputs.Geometry.RequireUnchanged(tree.tree);
            }

            // Revalidate the exact world boundary after parent defaults/clones.
            // Any divergence means that boundary changed and must be recaptured.
            var validationWorld = ScriptableObject.CreateInstance<WorldDefinition>();
            // The scratch world only feeds the capture and is never installed anywhere.
            try
            {
                validationWorld.biomes = projected;
                // Explicit default key wins; otherwise the world's default survives only if it is
                // among the projected biomes, else there is no default.
                validationWorld.defaultBiome = preset.DefaultBiomeKey.IsValid
                    ? selected[preset.DefaultBiomeKey]
                    : projected.Contains(world.defaultBiome) ? world.defaultBiome : null;
                // Inverts key-to-biome into biome-to-key for the capture; ToDictionary throws if
                // two selected keys map to the same biome object.
                var byKey = selected.ToDictionary(static pair => pair.Value, static pair => pair.Key);
                // Uses the preset's terrain if set, otherwise the world's current one; Apply calls
                // this before it wraps the terrain, so this is the same unwrapped generator
                // CaptureTreeInputs was given.
                var actual = VoxelFrozenColumnInputs.Capture(preset.TerrainGenerator != null
                    ? preset.TerrainGenerator : world.terrainGenerator, validationWorld,
                    preset.TreeInputs.Columns.EnableBiomeTinting, byKey);
                // Exact ordinal comparison: a single differing character in the hash rejects the
                // prepared world.
                if (!StringComparer.Ordinal.Equals(actual.ConfigHash, preset.TreeInputs.Columns.ConfigHash))
                    throw new InvalidOperationException("Prepared world differs from frozen column inputs captured before preset identity.");
            }
            finally
            {
                // The scratch world is destroyed whether or not the check throws; Destroy is only
                // usable in play mode, so edit-mode runs use DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(validationWorld);
                else UnityEngine.Object.DestroyImmediate(validationWorld);
            }
        }

        /// <summary>Captures the one canonical native preparation boundary after the world template is current.</summary>
        public VoxelAuthoredTreeInputs CaptureTreeInputs(WorldDefinition templateWorld, VoxelPlayTerrainGenerator terrain,
            IEnumerable<ContentKey> biomeKeys, ContentKey defaultBiomeKey, IEnumerable<ContentKey> surfacePriorityKeys,
            bool enableBiomeTinting, IEnumerable<ModelDefinition> additionalTreeModels)
        {
            if (templateWorld == null) throw new ArgumentNullException(nameof(templateWorld));
            if (terrain == null) throw new ArgumentNullException(nameof(terrain));
            if (biomeKeys == null) throw new ArgumentNullException(nameof(biomeKeys));
            if (additionalTreeModels == null) throw new ArgumentNullException(nameof(additionalTreeModels));
            // Materialized once so the checks below and the later loops do not re-enumerate the
            // caller's sequences.
            var selectedKeys = biomeKeys.ToArray();
            var priorityKeys = surfacePriorityKeys?.ToArray() ?? Array.Empty<ContentKey>();
            // Example: keys [a, b, a] fail because Distinct yields 2 against a length of 3.
            if (selectedKeys.Any(key => !key.IsValid) || selectedKeys.Distinct().Count() != selectedKeys.Length)
                throw new ArgumentException("Frozen native columns require unique valid selected biome keys.");
            if (defaultBiomeKey.IsValid && !selectedKeys.Contains(defaultBiomeKey))
                throw new ArgumentException("Frozen default biome must be selected.");
            // An empty priority list means no priority projection; otherwise it must be a
            // permutation of the selected keys, so selected [a, b] accepts [b, a] but rejects [a],
            // [a, a] or [a, c].
            if (priorityKeys.Length != 0 && (priorityKeys.Length != selectedKeys.Length
                || priorityKeys.Distinct().Count() != priorityKeys.Length || priorityKeys.Any(key => !selectedKeys.Contains(key))))
                throw new ArgumentException("Frozen biome priority must contain each selected key exactly once.");
            var selected = new Dictionary<ContentKey, BiomeDefinition>();
            // TryGetBiome runs any pending biome loaders; an unregistered key aborts before a
            // scratch world is created.
            foreach (var key in selectedKeys)
                if (!TryGetBiome(key, out var biome)) throw new InvalidOperationException($"Missing declared native biome binding: {key}");
                else selected.Add(key, biome);

            // Hidden scratch world that receives any priority clones made below; it is registered
            // as owner of itself, and Release in finally runs even when capture throws.
            var world = ScriptableObject.CreateInstance<WorldDefinition>();
            world.hideFlags = HideFlags.HideAndDontSave;
            VoxelPlay4RuntimeWorldOwnership.Own(world, world);
            try
            {
                // Collects the zone-projected clones; after the priority step, selected maps those
                // keys to their clones instead of the registered assets.
                var clones = new Dictionary<ContentKey, BiomeDefinition>();
                // Priority runs before world.biomes is assigned because it replaces entries in
                // selected with clones, and the biome array must hold those clones.
                if (priorityKeys.Length != 0)
                    ApplyDeterministicSurfaceBiomePriority(world, priorityKeys, selected, clones);
                // Biome array order follows the caller's biomeKeys, not the priority order.
                world.biomes = selectedKeys.Select(key => selected[key]).ToArray();
                // Must stay in step with the default rule in ValidateTreeProjection, or the hash
                // recomputed during Apply will differ.
                world.defaultBiome = defaultBiomeKey.IsValid ? selected[defaultBiomeKey]
                    : world.biomes.Contains(templateWorld.defaultBiome) ? templateWorld.defaultBiome : null;
                world.terrainGenerator = terrain;
                // Biome-to-key map for the capture; two keys bound to the same BiomeDefinition
                // would make it ambiguous, so they are rejected below.
                var byKey = new Dictionary<BiomeDefinition, ContentKey>();
                foreach (var key in selectedKeys)
                {
                    if (byKey.ContainsKey(selected[key]))
                        throw new ArgumentException("Selected native biomes must have unique stable bindings.");
                    byKey.Add(selected[key], key);
                }

                // Manifest input is every non-null tree model of the selected biomes followed by
                // the caller's extra models; repeated models are not removed here.
                var models = new List<ModelDefinition>();
                foreach (var biome in world.biomes)
                    foreach (var tree in biome.trees ?? Array.Empty<BiomeTree>())
                        if (tree.tree != null) models.Add(tree.tree);
                models.AddRange(additionalTreeModels);
                return new VoxelAuthoredTreeInputs(VoxelNativeTreeGeometryManifest.Capture(models),
                    VoxelFrozenColumnInputs.Capture(terrain, world, enableBiomeTinting, byKey));
            }
            finally { VoxelPlay4RuntimeWorldOwnership.Release(world); }
        }
        public int VoxelCount => _voxels.Count;
        public int BiomeCount => _biomes.Count;
        public int ContributionCount => _contributions.Count;
        public int PresetCount => _presets.Count;
        /// <summary>
        /// Becomes true as soon as either Apply overload starts and never resets.
        /// </summary>
        public bool IsFrozen => _frozen;
        public NativeExecutionContractV1 NativeExecution => _nativeExecution;

        /// <summary>
        /// Selecting the same contract instance again is accepted; a different instance, any call
        /// after Apply, or any call after the first TryGetPreset throws, because presets already
        /// loaded keep the contract they saw.
        /// </summary>
        public void UseNativeExecution(NativeExecutionContractV1 contract)
        {
            EnsureMutable();
            if (contract == null) throw new ArgumentNullException(nameof(contract));
            if (_presetResolutionStarted)
                throw new InvalidOperationException("Native execution must be selected before preset resolution.");
            if (_nativeExecution != null && !ReferenceEquals(_nativeExecution, contract))
                throw new InvalidOperationException("Native execution is already selected for this registry.");
            _nativeExecution = contract;
        }

        /// <summary>
        /// Wraps the asset in a constant loader, so TryGetVoxel treats it like a deferred loader; a
        /// duplicate key throws in RegisterLoader.
        /// </summary>
        public void RegisterVoxel(ContentKey key, VoxelDefinition definition)
        {
            EnsureMutable();
            if (!key.IsValid) throw new ArgumentException("Voxel key must be valid.", nameof(key));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            RegisterVoxelLoader(key, () => definition);
        }

        /// <summary>
        /// Same pattern as RegisterVoxel for biomes.
        /// </summary>
        public void RegisterBiome(ContentKey key, BiomeDefinition definition)
        {
            EnsureMutable();
            if (!key.IsValid) throw new ArgumentException("Biome key must be valid.", nameof(key));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            RegisterBiomeLoader(key, () => definition);
        }

        /// <summary>
        /// The key comes from the contribution itself, so an invalid GenerationKey is rejected by
        /// RegisterLoader.
        /// </summary>
        public void RegisterContribution(VoxelPlay4WorldContentContribution contribution)
        {
            EnsureMutable();
            if (contribution == null) throw new ArgumentNullException(nameof(contribution));
            RegisterContributionLoader(contribution.GenerationKey, () => contribution);
        }

        /// <summary>
        /// Keyed by the preset's own GenerationKey; the wrapping in RegisterPresetLoader still
        /// applies.
        /// </summary>
        public void RegisterPreset(VoxelPlay4WorldGenerationPreset preset)
        {
            EnsureMutable();
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            RegisterPresetLoader(preset.GenerationKey, () => preset);
        }

        /// <summary>
        /// The loader is not called here; it first runs when the key is resolved.
        /// </summary>
        public void RegisterVoxelLoader(ContentKey key, Func<VoxelDefinition> loader)
            => RegisterLoader(_voxels, key, loader);

        public void RegisterBiomeLoader(ContentKey key, Func<BiomeDefinition> loader)
            => RegisterLoader(_biomes, key, loader);

        public void RegisterContributionLoader(ContentKey generationKey, Func<VoxelPlay4WorldContentContribution> loader)
            => RegisterLoader(_contributions, generationKey, loader);

        /// <summary>
        /// The loader is null-checked here because the wrapping lambda passed on is never null, so
        /// RegisterLoader's own check could not catch it.
        /// </summary>
        public void RegisterPresetLoader(ContentKey generationKey, Func<VoxelPlay4WorldGenerationPreset> loader)
        {
            if (loader == null) throw new ArgumentNullException(nameof(loader));
            RegisterLoader(_presets, generationKey, () =>
            {
                var preset = loader();
                // A null result passes through so TryGetPreset can report the missing preset; with
                // no contract selected the loaded preset is returned as is, otherwise it is
                // rebound to the contract current at load time.
                return preset == null || _nativeExecution == null ? preset : preset.WithNativeExecution(_nativeExecution);
            });
        }

        /// <summary>
        /// Shared by all four tables: the first registration for a key wins, and a second one
        /// throws instead of replacing it.
        /// </summary>
        private void RegisterLoader<T>(Dictionary<ContentKey, Lazy<T>> entries, ContentKey key, Func<T> loader)
        {
            EnsureMutable();
            if (!key.IsValid) throw new ArgumentException("Content key must be valid.", nameof(key));
            if (loader == null) throw new ArgumentNullException(nameof(loader));
            if (!entries.TryAdd(key, new Lazy<T>(() =>
            {
                // Wraps loader failures with the key so the error names the content; later lookups
                // of the same key get this cached exception without rerunning the loader.
                try { return loader(); }
                catch (Exception exception) { throw new InvalidOperationException($"Failed to load VP4 content {key}.", exception); }
            })))
                throw new InvalidOperationException("World content binding is already registered: " + key);
        }

        // Resolution is intentionally pure. Registered content is runtime-owned
        // and preparation receives placement-sharing clones, never authored
        // source assets. Nothing here mutates or claims a loaded asset.
        public bool TryGetVoxel(ContentKey key, out VoxelDefinition definition)
            => TryGetAsset(_voxels, key, out definition);
        /// <summary>
        /// Reads a biome only if its loader has already run; it never triggers loading, and a
        /// loaded null yields false rather than an exception.
        /// </summary>
        internal bool TryGetLoadedBiome(ContentKey key, out BiomeDefinition definition)
        {
            definition = null;
            return _biomes.TryGetValue(key, out var entry) && entry.IsValueCreated
                && (definition = entry.Value) != null;
        }
        /// <summary>
        /// Forces the loader on first call; a null or destroyed result throws in TryGetAsset.
        /// </summary>
        public bool TryGetBiome(ContentKey key, out BiomeDefinition definition)
            => TryGetAsset(_biomes, key, out definition);
        /// <summary>
        /// Like TryGetPreset but never loads and does not mark preset resolution as started; an
        /// unloaded preset yields false.
        /// </summary>
        internal bool TryGetLoadedPreset(ContentKey key, out VoxelPlay4WorldGenerationPreset preset)
        {
            preset = null;
            if (!_presets.TryGetValue(key, out var entry) || !entry.IsValueCreated)
                return false;
            preset = entry.Value;
            if (preset == null) throw new InvalidOperationException($"VP4 preset loader returned a missing preset for {key}.");
            if (preset.GenerationKey != key) throw new InvalidOperationException($"VP4 preset loader must return the registered generation identity {key}.");
            return true;
        }
        /// <summary>
        /// Marks resolution as started before loading, so UseNativeExecution stays closed even when
        /// this load throws. A loaded preset whose GenerationKey differs from the registration key
        /// is rejected.
        /// </summary>
        public bool TryGetPreset(ContentKey key, out VoxelPlay4WorldGenerationPreset preset)
        {
            preset = null;
            if (!_presets.TryGetValue(key, out var entry)) return false;
            _presetResolutionStarted = true;
            preset = entry.Value;
            if (preset == null) throw new InvalidOperationException($"VP4 preset loader returned a missing preset for {key}.");
            if (preset.GenerationKey != key) throw new InvalidOperationException($"VP4 preset loader must return the registered generation identity {key}.");
            return true;
        }

        /// <summary>
        /// A missing key returns false; a present key whose loader yields null or a destroyed Unity
        /// object throws, because UnityEngine.Object equality treats destroyed objects as null.
        /// </summary>
        private static bool TryGetAsset<T>(Dictionary<ContentKey, Lazy<T>> entries, ContentKey key, out T definition) where T : UnityEngine.Object
        {
            definition = null;
            if (!entries.TryGetValue(key, out var entry)) return false;
            definition = entry.Value;
            if (definition == null) throw new InvalidOperationException($"VP4 content loader returned a missing or destroyed asset for {key}.");
            return true;
        }

        /// <summary>
        /// Merges every active contribution into the world. The world's existing voxels, biomes and
        /// detail generators stay first in their order with nulls dropped, and each list is paired
        /// with a set so contributed assets are appended only once.
        /// </summary>
        public VoxelPlay4WorldContentApplyResult Apply(ActiveWorldPackSet active, WorldDefinition world)
        {
            if (active == null) throw new ArgumentNullException(nameof(active));
            if (world == null) throw new ArgumentNullException(nameof(world));
            // Freezing happens before any check, so a failed Apply still closes the registry.
            _frozen = true;

            var voxels = new List<VoxelDefinition>(
                (world.moreVoxels ?? Array.Empty<VoxelDefinition>()).Where(static value => value != null));
            var voxelSet = new HashSet<VoxelDefinition>(voxels);
            var biomes = new List<BiomeDefinition>(
                (world.biomes ?? Array.Empty<BiomeDefinition>()).Where(static value => value != null));
            var biomeSet = new HashSet<BiomeDefinition>(biomes);
            var detailGenerators = new List<VoxelPlayDetailGenerator>(
                (world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>()).Where(static value => value != null));
            var detailSet = new HashSet<VoxelPlayDetailGenerator>(detailGenerators);
            // Per biome key, the runtime clone made for ore or vegetation overrides; once present
            // it stands in for the registered asset everywhere below.
            var runtimeBiomeClones = new Dictionary<ContentKey, BiomeDefinition>();
            var oreOverrideKeys = new HashSet<string>(StringComparer.Ordinal);
            var vegetationOverrideKeys = new HashSet<string>(StringComparer.Ordinal);
            var contributionCount = 0;
            var voxelsAdded = 0;
            var biomesAdded = 0;
            // Defaults and terrain stay null unless some contribution requests one, in which case
            // the world's values are left alone.
            BiomeDefinition requestedDefaultBiome = null;
            VoxelPlayTerrainGenerator requestedTerrainGenerator = null;

            // Ordinal order of key text makes the merge deterministic regardless of registration
            // order: keys "b:x" and "a:y" are processed "a:y" first.
            foreach (var generationKey in _contributions.Keys.OrderBy(static key => key.Value, StringComparer.Ordinal))
            {
                // Registered contributions whose generation key is not active are skipped
                // entirely.
                if (!active.Content.TryResolve(generationKey, out var generationHandle))
                    continue;
                var generation = active.Content.GetDeclaration(generationHandle);
                if (generation.Kind != ContentKind.WorldGeneration)
                    throw new InvalidOperationException($"{generationKey} must resolve to WorldGeneration content.");

                // Loads the contribution on first use; it must report the same key it was
                // registered under.
                var contribution = _contributions[generationKey].Value;
                if (contribution == null || contribution.GenerationKey != generationKey)
                    throw new InvalidOperationException($"VP4 contribution loader must return the registered generation identity {generationKey}.");

                contributionCount++;

                for (var index = 0; index < contribution.VoxelKeys.Count; index++)
                {
                    var key = contribution.VoxelKeys[index];
                    // Every key the contribution uses must be listed among the generation
                    // declaration's references, be active, and have the expected kind.
                    RequireReferencedKind(active.Content, generation, key, ContentKind.Voxel);
                    if (!TryGetVoxel(key, out var definition))
                        throw new InvalidOperationException($"No VP4 voxel asset is registered for active content {key}.");
                    // voxelsAdded counts assets new to the world, not keys: two keys bound to one
                    // asset add it once.
                    if (voxelSet.Add(definition))
                    {
                        voxels.Add(definition);
                        voxelsAdded++;
                    }
                }

                for (var index = 0; index < contribution.BiomeKeys.Count; index++)
                {
                    var key = contribution.BiomeKeys[index];
                    RequireReferencedKind(active.Content, generation, key, ContentKind.Biome);
                    if (!TryGetBiome(key, out var definition))
                        throw new InvalidOperationException($"No VP4 biome asset is registered for active content {key}.");
                    // If an earlier contribution already cloned this biome for overrides, the
                    // clone is used so the world does not hold both base and clone.
                    var runtimeBiome = runtimeBiomeClones.TryGetValue(key, out var runtimeClone) ? runtimeClone : definition;
                    if (biomeSet.Add(runtimeBiome))
                    {
                        biomes.Add(runtimeBiome);
                        biomesAdded++;
                    }
                }

                // Two contributions naming different default biomes conflict; naming the same one
                // again is allowed.
                if (contribution.DefaultBiomeKey.IsValid)
                {
                    RequireReferencedKind(active.Content, generation, contribution.DefaultBiomeKey, ContentKind.Biome);
                    if (!TryGetBiome(contribution.DefaultBiomeKey, out var definition))
                        throw new InvalidOperationException($"No VP4 default biome asset is registered for active content {contribution.DefaultBiomeKey}.");
                    var requestedDefault = runtimeBiomeClones.TryGetValue(contribution.DefaultBiomeKey, out var clone)
                        ? clone : definition;
                    if (requestedDefaultBiome != null && requestedDefaultBiome != requestedDefault)
                        throw new InvalidOperationException("Active world contributions request conflicting default biomes.");
                    // The default biome is added to the biome list too when no contribution listed
                    // it.
                    if (biomeSet.Add(requestedDefault)) { biomes.Add(requestedDefault); biomesAdded++; }
                    requestedDefaultBiome = requestedDefault;
                }

                // Ore overrides may target any referenced active biome, listed in BiomeKeys or
                // not.
                for (var index = 0; index < contribution.BiomeOreOverrides.Count; index++)
                {
                    var oreOverride = contribution.BiomeOreOverrides[index];
                    RequireReferencedKind(active.Content, generation, oreOverride.BiomeKey, ContentKind.Biome);
                    RequireReferencedKind(active.Content, generation, oreOverride.OreVoxelKey, ContentKind.Voxel);
                    if (!TryGetBiome(oreOverride.BiomeKey, out var baseBiome))
                        throw new InvalidOperationException($"No VP4 biome asset is registered for active content {oreOverride.BiomeKey}.");
                    if (!TryGetVoxel(oreOverride.OreVoxelKey, out var oreVoxel))
                        throw new InvalidOperationException($"No VP4 voxel asset is registered for active content {oreOverride.OreVoxelKey}.");

                    // Each override is identified by its biome and ore key text joined with "|";
                    // the same pair in two active contributions throws rather than letting one win
                    // by order.
                    var edgeKey = oreOverride.BiomeKey.Value + "|" + oreOverride.OreVoxelKey.Value;
                    if (!oreOverrideKeys.Add(edgeKey))
                        throw new InvalidOperationException($"Active world contributions contain conflicting biome ore overrides for {edgeKey}.");

                    // The first override for a biome clones it once; later ore or vegetation
                    // overrides for that key reuse the same clone.
                    if (!runtimeBiomeClones.TryGetValue(oreOverride.BiomeKey, out var biome))
                    {
                        biome = UnityEngine.Object.Instantiate(baseBiome);
                        VoxelPlay4RuntimeWorldOwnership.OwnClone(world, biome, baseBiome);
                        // Instantiate gives the copy a different name, so the base name is
                        // restored.
                        biome.name = baseBiome.name;
                        biome.hideFlags = HideFlags.HideAndDontSave;
                        // Copies the ores into a new array, so the in-place replacement in
                        // ApplyBiomeOreOverride writes only to the clone's array.
                        biome.ores = (baseBiome.ores ?? Array.Empty<BiomeOre>()).ToArray();
                        runtimeBiomeClones.Add(oreOverride.BiomeKey, biome);
                        // When the base biome is already listed, the clone takes its place at the
                        // same position; otherwise the clone enters the list only if a later
                        // contribution lists that biome or names it as default.
                        if (biomeSet.Remove(baseBiome))
                        {
                            for (var biomeIndex = 0; biomeIndex < biomes.Count; biomeIndex++)
                                if (biomes[biomeIndex] == baseBiome) biomes[biomeIndex] = biome;
                            biomeSet.Add(biome);
                        }
                        // A default already pointing at the base is redirected to the clone.
                        if (requestedDefaultBiome == baseBiome) requestedDefaultBiome = biome;
                    }
                    ApplyBiomeOreOverride(biome, oreVoxel, oreOverride);
                }

                // Vegetation overrides are grouped per biome and processed in ordinal key order,
                // so each biome is cloned once and its plants are applied together.
                foreach (var pending in contribution.BiomeVegetationOverrides
                    .GroupBy(static plant => plant.BiomeKey).OrderBy(static group => group.Key.Value, StringComparer.Ordinal))
                {
                    RequireReferencedKind(active.Content, generation, pending.Key, ContentKind.Biome);
                    foreach (var vegetation in pending)
                    {
                        RequireReferencedKind(active.Content, generation, vegetation.VegetationVoxelKey, ContentKind.Voxel);
                        // The same biome and vegetation-voxel pair in two active contributions
                        // throws.
                        if (!vegetationOverrideKeys.Add(vegetation.BiomeKey.Value + "|" + vegetation.VegetationVoxelKey.Value))
                            throw new InvalidOperationException(
                                $"Active world contributions contain conflicting biome vegetation overrides for {vegetation.BiomeKey}.");
                    }
                    if (!TryGetBiome(pending.Key, out var baseBiome))
                        throw new InvalidOperationException($"No VP4 biome asset is registered for active content {pending.Key}.");
                    // Reuses a clone made by an ore override in this or an earlier contribution;
                    // cloning mirrors the ore path above.
                    if (!runtimeBiomeClones.TryGetValue(pending.Key, out var biome))
                    {
                        biome = UnityEngine.Object.Instantiate(baseBiome);
                        VoxelPlay4RuntimeWorldOwnership.OwnClone(world, biome, baseBiome);
                        biome.name = baseBiome.name;
                        biome.hideFlags = HideFlags.HideAndDontSave;
                        biome.ores = (baseBiome.ores ?? Array.Empty<BiomeOre>()).ToArray();
                        runtimeBiomeClones.Add(pending.Key, biome);
                        if (biomeSet.Remove(baseBiome))
                        {
                            for (var index = 0; index < biomes.Count; index++)
                                if (biomes[index] == baseBiome) biomes[index] = biome;
                            biomeSet.Add(biome);
                        }
                        if (requestedDefaultBiome == baseBiome) requestedDefaultBiome = biome;
                    }
                    // Plants are passed sorted by voxel key so the resulting vegetation array does
                    // not depend on declaration order.
                    ApplyBiomeVegetationOverrides(biome, pending.OrderBy(static plant => plant.VegetationVoxelKey.Value, StringComparer.Ordinal).ToArray());
                }

                if (contribution.TerrainGenerator != null)
                {
                    // Same conflict rule as the default biome: one terrain generator instance may
                    // be requested any number of times.
                    if (requestedTerrainGenerator != null && requestedTerrainGenerator != contribution.TerrainGenerator)
                        throw new InvalidOperationException("Active world contributions request conflicting terrain generators.");
                    requestedTerrainGenerator = contribution.TerrainGenerator;
                }

                for (var index = 0; index < contribution.DetailGenerators.Count; index++)
                {
                    var detail = contribution.DetailGenerators[index];
                    // Detail generators are deduplicated by reference and kept in first-seen
                    // order.
                    if (detailSet.Add(detail)) detailGenerators.Add(detail);
                }
            }

            // The merged arrays always replace the world's, while default biome and terrain are
            // only overwritten when a contribution asked for them.
            world.moreVoxels = voxels.ToArray();
            world.biomes = biomes.ToArray();
            if (requestedDefaultBiome != null) world.defaultBiome = requestedDefaultBiome;
            if (requestedTerrainGenerator != null) world.terrainGenerator = requestedTerrainGenerator;
            world.detailGenerators = detailGenerators.ToArray();
            return new VoxelPlay4WorldContentApplyResult(contributionCount, voxelsAdded, biomesAdded);
        }

        /// <summary>
        /// Prepares the world for one selected generation preset. Active contributions supply only
        /// catalog content such as voxels, available biomes and ore and vegetation overrides;
        /// default biome, terrain and detail generators come from the preset.
        /// </summary>
        public VoxelPlay4WorldContentApplyResult Apply(
            ActiveWorldPackSet active,
            ContentKey selectedGenerationKey,
            WorldDefinition world)
        {
            if (active == null) throw new ArgumentNullException(nameof(active));
            if (!selectedGenerationKey.IsValid)
                throw new ArgumentException("Selected generation key must be valid.", nameof(selectedGenerationKey));
            if (world == null) throw new ArgumentNullException(nameof(world));
            _frozen = true;

            // The selected key must be active and declared as WorldGeneration before its preset is
            // loaded.
            if (!active.Content.TryResolve(selectedGenerationKey, out var generationHandle))
                throw new InvalidOperationException($"Selected generation preset is not active: {selectedGenerationKey}.");
            var selectedGeneration = active.Content.GetDeclaration(generationHandle);
            if (selectedGeneration.Kind != ContentKind.WorldGeneration)
                throw new InvalidOperationException($"{selectedGenerationKey} must resolve to WorldGeneration content.");
            // This is where preset resolution starts, so UseNativeExecution is closed from here
            // on, as it already is by the freeze above.
            if (!TryGetPreset(selectedGenerationKey, out var preset))
                throw new InvalidOperationException($"No VP4 generation preset is registered for active content {selectedGenerationKey}.");

            // Each authored design needs all its required packs active, its biomes inside the
            // preset's selection, and every palette voxel active with a supported cube binding.
            if (preset.AuthoredDesigns != null)
                foreach (var design in preset.AuthoredDesigns.Registrations)
                {
                    // Dependencies are matched against the Ids of active pack manifests.
                    foreach (var dependency in design.Document.RequiredPacks)
                        if (!active.Definitions.Any(pack => pack.Manifest.Id == dependency))
                            throw new InvalidOperationException($"Authored design requires an inactive pack: {dependency}");
                    foreach (var id in design.BiomeKeys)
                    {
                        RequireAuthoredKind(active.Content, id, ContentKind.Biome);
                        if (!preset.BiomeKeys.Contains(id))
                            throw new InvalidOperationException($"Authored biome is outside the selected preset: {id}");
                    }
                    // This native route supports the solid cube palette family;
                    // other buildable geometry types require native geometry
                    // bindings instead of this ordinary voxel adapter.
                    foreach (var key in design.Document.Palette)
                    {
                        RequireAuthoredKind(active.Content, key, ContentKind.Voxel);
                        // A palette entry qualifies only if it uses a cube render type, is static,
                        // emits no light, is unsmoothed and has the canonical empty micro-voxel
                        // layout.
                        if (!TryGetVoxel(key, out var palette) || palette == null
                            || !VoxelDesignGeometry.IsCube(palette.renderType) || palette.isDynamic
                            || palette.lightIntensity > 0
                            || palette.smoothGeometry != SmoothGeometryMode.NoSmoothing
                            || !VoxelDesignGeometry.HasCanonicalEmptyMicro(palette.microVoxels))
                            throw new InvalidOperationException($"Authored design has no supported active native binding: {key}");
                    }
                }

            // Depth protection is only set on the Terrain3D wrapper created below, so other
            // terrains are rejected before any cloning happens.
            if (preset.MinimumUndergroundDepth > 0 && !((preset.TerrainGenerator ?? world.terrainGenerator) is Terrain3DGenerator))
                throw new InvalidOperationException("Selected underground depth protection requires Terrain3D.");
            var voxels = new List<VoxelDefinition>((world.moreVoxels ?? Array.Empty<VoxelDefinition>()).Where(static value => value != null));
            var voxelSet = new HashSet<VoxelDefinition>(voxels);
            // Only used to count selected biomes new to the world; the biome array itself is
            // rebuilt from the preset.
            var biomesByBase = new HashSet<BiomeDefinition>((world.biomes ?? Array.Empty<BiomeDefinition>()).Where(static value => value != null));
            // Biome keys contributed by active contributions; a preset may select only from these.
            var availableBiomes = new HashSet<ContentKey>();
            var availableVoxelKeys = new HashSet<ContentKey>();
            // Used to filter overrides down to the biomes the preset selects.
            var selectedBiomeKeys = new HashSet<ContentKey>(preset.BiomeKeys);
            var selectedBiomes = new Dictionary<ContentKey, BiomeDefinition>();
            var runtimeBiomeClones = new Dictionary<ContentKey, BiomeDefinition>();
            var oreOverrideKeys = new HashSet<string>(StringComparer.Ordinal);
            var selectedOreOverrides = new List<VoxelPlay4BiomeOreOverride>();
            var vegetationOverrideKeys = new HashSet<string>(StringComparer.Ordinal);
            var selectedVegetationOverrides = new List<VoxelPlay4BiomeVegetationOverride>();
            var contributionCount = 0;
            var voxelsAdded = 0;
            var biomesAdded = 0;

            foreach (var generationKey in _contributions.Keys.OrderBy(static key => key.Value, StringComparer.Ordinal))
            {
                // Inactive contributions are skipped, as in the other overload.
                if (!active.Content.TryResolve(generationKey, out var contributionHandle)) continue;
                var generation = active.Content.GetDeclaration(contributionHandle);
                if (generation.Kind != ContentKind.WorldGeneration)
                    throw new InvalidOperationException($"{generationKey} must resolve to WorldGeneration content.");
                var contribution = _contributions[generationKey].Value;
                if (contribution == null || contribution.GenerationKey != generationKey)
                    throw new InvalidOperationException($"VP4 contribution loader must return the registered generation identity {generationKey}.");
                // Contributions in this mode must be catalog-only; any default biome, terrain or
                // detail generator makes the whole Apply fail.
                if (contribution.DefaultBiomeKey.IsValid || contribution.TerrainGenerator != null || contribution.DetailGenerators.Count != 0)
                    throw new InvalidOperationException(
                        $"{generationKey} mixes catalog contribution data with selected generation behavior; register that behavior as a generation preset.");
                contributionCount++;

                for (var index = 0; index < contribution.VoxelKeys.Count; index++)
                {
                    var key = contribution.VoxelKeys[index];
                    RequireReferencedKind(active.Content, generation, key, ContentKind.Voxel);
                    // Availability is recorded per key, even when the same asset is already in the
                    // world.
                    availableVoxelKeys.Add(key);
                    if (!TryGetVoxel(key, out var definition))
                        throw new InvalidOperationException($"No VP4 voxel asset is registered for active content {key}.");
                    if (voxelSet.Add(definition))
                    {
                        voxels.Add(definition);
                        voxelsAdded++;
                    }
                }

                for (var index = 0; index < contribution.BiomeKeys.Count; index++)
                {
                    var key = contribution.BiomeKeys[index];
                    RequireReferencedKind(active.Content, generation, key, ContentKind.Biome);
                    // Biomes are only marked available here; they load later only if the preset
                    // selects them.
                    availableBiomes.Add(key);
                }

                for (var index = 0; index < contribution.BiomeOreOverrides.Count; index++)
                {
                    var oreOverride = contribution.BiomeOreOverrides[index];
                    RequireReferencedKind(active.Content, generation, oreOverride.BiomeKey, ContentKind.Biome);
                    RequireReferencedKind(active.Content, generation, oreOverride.OreVoxelKey, ContentKind.Voxel);
                    var edgeKey = oreOverride.BiomeKey.Value + "|" + oreOverride.OreVoxelKey.Value;
                    // Uniqueness is checked across all active contributions, but only overrides
                    // for selected biomes are kept for application.
                    if (!oreOverrideKeys.Add(edgeKey))
                        throw new InvalidOperationException($"Active world contributions contain conflicting biome ore overrides for {edgeKey}.");
                    if (selectedBiomeKeys.Contains(oreOverride.BiomeKey)) selectedOreOverrides.Add(oreOverride);
                }

                // Vegetation overrides follow the same identity and filtering rules as ore
                // overrides.
                foreach (var vegetation in contribution.BiomeVegetationOverrides)
                {
                    RequireReferencedKind(active.Content, generation, vegetation.BiomeKey, ContentKind.Biome);
                    RequireReferencedKind(active.Content, generation, vegetation.VegetationVoxelKey, ContentKind.Voxel);
                    var edgeKey = vegetation.BiomeKey.Value + "|" + vegetation.VegetationVoxelKey.Value;
                    if (!vegetationOverrideKeys.Add(edgeKey))
                        throw new InvalidOperationException($"Active world contributions contain conflicting biome vegetation overrides for {edgeKey}.");
                    if (selectedBiomeKeys.Contains(vegetation.BiomeKey)) selectedVegetationOverrides.Add(vegetation);
                }
            }

            // Resolves a key only if an active contribution listed it in VoxelKeys; a voxel that
            // is registered but not contributed is rejected.
            VoxelDefinition RequiredVoxel(ContentKey key)
            {
                if (!availableVoxelKeys.Contains(key) || !TryGetVoxel(key, out var resolved))
                    throw new InvalidOperationException($"Strata requires a voxel from the active contributed catalog: {key}.");
                return resolved;
            }

            // Stays null unless the preset defines strata; the terrain wrappers take a null policy
            // as no strata.
            VoxelPlay4StrataPolicy strata = null;
            // Caves need TerrainDefaultGenerator, taken from the preset if set or else from the
            // world.
            if (preset.Caves != null
                && !((preset.TerrainGenerator != null ? preset.TerrainGenerator : world.terrainGenerator) is TerrainDefaultGenerator))
                throw new InvalidOperationException("Selected terrain does not support owned 2D cave masks.");
            if (preset.Strata != null)
            {
                // Each ore band maps a distinct native voxel to its band; a band key resolving to
                // the stone asset, or to an asset another band already uses, throws even if the
                // keys differ.
                var protectedStone = RequiredVoxel(preset.Strata.StoneKey);
                var managedOres = new Dictionary<VoxelDefinition, (int Min, int Max)>();
                foreach (var ore in preset.Strata.OreBands)
                {
                    var definition = RequiredVoxel(ore.Key);
                    if (definition == protectedStone || managedOres.ContainsKey(definition))
                        throw new InvalidOperationException($"Strata keys alias the same native voxel: {ore.Key}.");
                    managedOres.Add(definition, ore.Value);
                }
                strata = new VoxelPlay4StrataPolicy(protectedStone, preset.Strata.SoilDepth, managedOres);
                var strataTerrain = preset.TerrainGenerator != null ? preset.TerrainGenerator : world.terrainGenerator;
                // Only the two terrain families with wrappers below can carry strata.
                if (!(strataTerrain is TerrainDefaultGenerator) && !(strataTerrain is Terrain3DGenerator))
                    throw new InvalidOperationException("Selected terrain does not support the strata projection.");
            }

            VoxelPlay4SkyIslandPolicy skyIslands = null;
            if (preset.SkyIslands != null)
            {
                var terrain = preset.TerrainGenerator != null ? preset.TerrainGenerator : world.terrainGenerator;
                if (!(terrain is TerrainDefaultGenerator) && !(terrain is Terrain3DGenerator))
                    throw new InvalidOperationException("Selected terrain does not support sky layers.");
                // Example: terrain maxHeight 100 with groundOffset.y 20 requires MinHeight above
                // 120; exactly 120 is rejected.
                if (preset.SkyIslands.MinHeight <= terrain.maxHeight + terrain.groundOffset.y)
                    throw new InvalidOperationException("The sky layer must lie above the ordinary terrain bounds.");
                // Rock and surface must both be contributed keys and resolve to registered voxels.
                if (!availableVoxelKeys.Contains(preset.SkyIslands.RockKey)
                    || !availableVoxelKeys.Contains(preset.SkyIslands.SurfaceKey)
                    || !TryGetVoxel(preset.SkyIslands.RockKey, out var rock)
                    || !TryGetVoxel(preset.SkyIslands.SurfaceKey, out var surface))
                    throw new InvalidOperationException("Sky materials must resolve from active contributed voxel keys.");
                skyIslands = new VoxelPlay4SkyIslandPolicy(preset.SkyIslands, rock, surface);
            }

            // Each selected biome must be contributed by an active contribution, be active itself,
            // be Biome content and be registered; a key listed twice in BiomeKeys makes
            // Dictionary.Add throw.
            foreach (var key in preset.BiomeKeys)
            {
                if (!availableBiomes.Contains(key))
                    throw new InvalidOperationException($"Selected generation preset {selectedGenerationKey} requires unavailable biome {key}.");
                if (!active.Content.TryResolve(key, out var biomeHandle))
                    throw new InvalidOperationException($"Selected generation preset references inactive biome {key}.");
                var kind = active.Content.GetDeclaration(biomeHandle).Kind;
                if (kind != ContentKind.Biome)
                    throw new InvalidOperationException($"{key} must resolve to Biome content, not {kind}.");
                if (!TryGetBiome(key, out var definition))
                    throw new InvalidOperationException($"No VP4 biome asset is registered for selected content {key}.");
                selectedBiomes.Add(key, definition);
                // biomesAdded counts base assets missing from the world's biomes, before any
                // cloning.
                if (!biomesByBase.Contains(definition)) biomesAdded++;
            }

            foreach (var oreOverride in selectedOreOverrides)
            {
                // The lookup always succeeds, because the override list was filtered by
                // selectedBiomeKeys, which hold the same keys as selectedBiomes.
                var baseBiome = selectedBiomes[oreOverride.BiomeKey];
                if (!TryGetVoxel(oreOverride.OreVoxelKey, out var oreVoxel))
                    throw new InvalidOperationException($"No VP4 voxel asset is registered for active content {oreOverride.OreVoxelKey}.");
                if (!runtimeBiomeClones.TryGetValue(oreOverride.BiomeKey, out var biome))
                {
                    biome = UnityEngine.Object.Instantiate(baseBiome);
                    VoxelPlay4RuntimeWorldOwnership.OwnClone(world, biome, baseBiome);
                    biome.name = baseBiome.name;
                    biome.hideFlags = HideFlags.HideAndDontSave;
                    biome.ores = (baseBiome.ores ?? Array.Empty<BiomeOre>()).ToArray();
                    runtimeBiomeClones.Add(oreOverride.BiomeKey, biome);
                    // Replacing the entry makes the later vegetation and priority steps and the
                    // final biome array use the clone.
                    selectedBiomes[oreOverride.BiomeKey] = biome;
                }
                ApplyBiomeOreOverride(biome, oreVoxel, oreOverride);
            }

            foreach (var pending in selectedVegetationOverrides
                .GroupBy(static plant => plant.BiomeKey)
                .OrderBy(static group => group.Key.Value, StringComparer.Ordinal))
            {
                // Unlike ore voxels, vegetation voxels must come from the contributed catalog, not
                // merely be registered.
                foreach (var vegetation in pending)
                    if (!availableVoxelKeys.Contains(vegetation.VegetationVoxelKey))
                        throw new InvalidOperationException($"Biome vegetation requires a voxel from the active contributed catalog: {vegetation.VegetationVoxelKey}.");

                // Already holds the ore clone when an ore override touched this biome, so both
                // kinds of change land on one clone.
                var baseBiome = selectedBiomes[pending.Key];
                if (!runtimeBiomeClones.TryGetValue(pending.Key, out var biome))
                {
                    biome = UnityEngine.Object.Instantiate(baseBiome);
                    VoxelPlay4RuntimeWorldOwnership.OwnClone(world, biome, baseBiome);
                    biome.name = baseBiome.name;
                    biome.hideFlags = HideFlags.HideAndDontSave;
                    biome.ores = (baseBiome.ores ?? Array.Empty<BiomeOre>()).ToArray();
                    runtimeBiomeClones.Add(pending.Key, biome);
                    selectedBiomes[pending.Key] = biome;
                }
                ApplyBiomeVegetationOverrides(biome, pending.OrderBy(static plant => plant.VegetationVoxelKey.Value, StringComparer.Ordinal).ToArray());
            }

            // Priority runs after the override steps, so it projects zones on clones that already
            // carry ore and vegetation changes.
            if (preset.SurfaceBiomePriorityKeys.Count != 0)
                ApplyDeterministicSurfaceBiomePriority(world, preset.SurfaceBiomePriorityKeys, selectedBiomes, runtimeBiomeClones);

            // The world's biome array follows the preset's BiomeKeys order, using clones where
            // they exist.
            var biomes = preset.BiomeKeys.Select(key => selectedBiomes[key]).ToArray();
            // Checked before terrain wrapping, so the recomputed hash sees the same terrain that
            // CaptureTreeInputs was given.
            ValidateTreeProjection(preset, world, biomes, selectedBiomes);
            VoxelPlay4OrePopulation orePopulation = null;
            // Only Terrain3D gets an explicit ore population: every non-null ore in each selected
            // biome must map back to exactly one contributed voxel key.
            if ((preset.TerrainGenerator != null ? preset.TerrainGenerator : world.terrainGenerator) is Terrain3DGenerator)
            {
                var rules = new List<VoxelPlay4OrePopulation.Rule>();
                foreach (var biome in selectedBiomes)
                    foreach (var ore in biome.Value.ores ?? Array.Empty<BiomeOre>())
                    {
                        if (ore.ore == null) continue;
                        // Runs TryGetVoxel over every contributed key for each ore, loading any
                        // not loaded yet. If no key resolves to the ore asset, or two keys share
                        // it, the count is 0 or 2 and Apply throws.
                        var keys = availableVoxelKeys.Where(key => TryGetVoxel(key, out var voxel) && voxel == ore.ore).ToArray();
                        if (keys.Length != 1)
                            throw new InvalidOperationException($"Ore requires exactly one active stable voxel identity in biome {biome.Key}.");
                        rules.Add(new VoxelPlay4OrePopulation.Rule(new VoxelPlay4BiomeOreOverride(
                            biome.Key, keys[0], ore.probabilityMin, ore.probabilityMax, ore.depthMin, ore.depthMax,
                            ore.veinMinSize, ore.veinMaxSize, ore.veinsCountMin, ore.veinsCountMax), biome.Value, ore.ore));
                    }
                orePopulation = new VoxelPlay4OrePopulation(rules);
            }
            VoxelAuthoredDesignGenerator authoredDesigns = null;
            // Palette keys across all designs are deduplicated, and each must be in the
            // contributed catalog.
            if (preset.AuthoredDesigns != null && preset.AuthoredDesigns.Registrations.Count > 0)
            {
                var registryAssets = new Dictionary<ContentKey, VoxelDefinition>();
                foreach (var key in preset.AuthoredDesigns.Registrations.SelectMany(row => row.Document.Palette).Distinct())
                {
                    if (!availableVoxelKeys.Contains(key) || !TryGetVoxel(key, out var asset))
                        throw new InvalidOperationException($"Authored voxel is not in the active contributed catalog: {key}");
                    registryAssets.Add(key, asset);
                }
                // With captured tree inputs, the prepared variant is created and receives them;
                // otherwise the plain runtime variant is used.
                authoredDesigns = preset.TreeInputs == null
                    ? VoxelAuthoredDesignGenerator.CreateRuntime(preset.AuthoredDesigns, world, registryAssets, selectedBiomes)
                    : VoxelAuthoredDesignGenerator.CreatePreparedRuntime(preset.AuthoredDesigns, world,
                        registryAssets, selectedBiomes, preset.TreeInputs);
                // Ownership ties the generator to this world, alongside the biome clones and
                // terrain wrappers.
                VoxelPlay4RuntimeWorldOwnership.Own(world, authoredDesigns);
            }

            world.moreVoxels = voxels.ToArray();
            world.biomes = biomes;
            // Explicit default wins; otherwise a world default that is not among the new biomes is
            // cleared rather than left pointing outside the array.
            if (preset.DefaultBiomeKey.IsValid)
                world.defaultBiome = selectedBiomes[preset.DefaultBiomeKey];
            else if (world.defaultBiome != null && !biomes.Contains(world.defaultBiome))
                world.defaultBiome = null;
            // Terrain is replaced only now, after validation and the ore rules have already read
            // the preset's terrain.
            if (preset.TerrainGenerator != null) world.terrainGenerator = preset.TerrainGenerator;
            // Default terrain is wrapped only when a layered feature is requested; that wrapper
            // takes strata and caves at creation, and ore population and underground depth are not
            // passed to it.
            if ((strata != null || preset.Caves != null || skyIslands != null || authoredDesigns != null)
                && world.terrainGenerator is TerrainDefaultGenerator defaultTerrain)
            {
                var wrapper = VoxelPlay4LayeredTerrainGenerator.Create(defaultTerrain, strata, preset.Caves);
                wrapper.SkyIslands = skyIslands;
                wrapper.AuthoredDesigns = authoredDesigns;
                VoxelPlay4RuntimeWorldOwnership.Own(world, wrapper);
                world.terrainGenerator = wrapper;
            }
            else if (world.terrainGenerator is Terrain3DGenerator terrainGenerator)
            {
                // VoxelPlay's Terrain3D path applies its Voxel Painter as
                // one sample per column. The wrapper preserves its normal
                // rounded surface contract but replicates the bounded
                // segment swept through the displaced float surface, so a
                // diagonal drop between adjacent columns cannot bury a
                // stone cube under grass without a connecting material.
                var wrapper = VoxelPlay4WaterAwareTerrain3DGenerator.Create(terrainGenerator);
                // Only this wrapper receives ore population and minimum underground depth;
                // Terrain3D is wrapped even when the preset requests no feature.
                wrapper.Strata = strata;
                wrapper.OrePopulation = orePopulation;
                wrapper.MinimumUndergroundDepth = preset.MinimumUndergroundDepth;
                wrapper.SkyIslands = skyIslands;
                wrapper.AuthoredDesigns = authoredDesigns;
                VoxelPlay4RuntimeWorldOwnership.Own(world, wrapper);
                world.terrainGenerator = wrapper;
            }
            // Existing detail generators are kept, except CaveDefaultGenerator when the preset
            // supplies caves, so preset caves replace it.
            var detailGeneratorsForWorld = new List<VoxelPlayDetailGenerator>((world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>())
                .Where(value => value != null && (preset.Caves == null || !(value is CaveDefaultGenerator))));
            // The authored design generator also runs as a detail generator, placed before the
            // preset's detail generators; duplicates are dropped by reference.
            if (authoredDesigns != null) detailGeneratorsForWorld.Add(authoredDesigns);
            var detailSetForWorld = new HashSet<VoxelPlayDetailGenerator>(detailGeneratorsForWorld);
            for (var index = 0; index < preset.DetailGenerators.Count; index++)
                if (detailSetForWorld.Add(preset.DetailGenerators[index])) detailGeneratorsForWorld.Add(preset.DetailGenerators[index]);
            world.detailGenerators = detailGeneratorsForWorld.ToArray();
            return new VoxelPlay4WorldContentApplyResult(contributionCount, voxelsAdded, biomesAdded);
        }

        /// <summary>
        /// Gives earlier keys precedence on the surface: each biome keeps its underground zones,
        /// and its surface zones lose every part that overlaps a surface zone kept by a
        /// higher-priority biome. The first key's surface zones stay whole, and clones replace the
        /// selectedBiomes entries.
        /// </summary>
        private static void ApplyDeterministicSurfaceBiomePriority(
            WorldDefinition world,
            IReadOnlyList<ContentKey> surfacePriorityKeys,
            IDictionary<ContentKey, BiomeDefinition> selectedBiomes,
            IDictionary<ContentKey, BiomeDefinition> runtimeBiomeClones)
        {
            // Surface fragments published by all higher-priority biomes so far; a biome's own
            // zones never subtract from each other because they are added only after the whole
            // biome is processed.
            var coveredAbove = new List<BiomeZone>();
            for (var biomeIndex = 0; biomeIndex < surfacePriorityKeys.Count; biomeIndex++)
            {
                var key = surfacePriorityKeys[biomeIndex];
                // Every priority key must already be among the selected biomes.
                if (!selectedBiomes.TryGetValue(key, out var baseBiome) || baseBiome == null)
                    throw new InvalidOperationException($"Surface biome priority references an unavailable selected biome {key}.");
                // Reuses a clone from the override steps, so zone projection stacks on top of ore
                // and vegetation changes.
                if (!runtimeBiomeClones.TryGetValue(key, out var biome))
                {
                    biome = UnityEngine.Object.Instantiate(baseBiome);
                    VoxelPlay4RuntimeWorldOwnership.OwnClone(world, biome, baseBiome);
                    biome.name = baseBiome.name;
                    biome.hideFlags = HideFlags.HideAndDontSave;
                    runtimeBiomeClones.Add(key, biome);
                    selectedBiomes[key] = biome;
                }

                var original = biome.zones ?? Array.Empty<BiomeZone>();
                var projected = new List<BiomeZone>(original.Length);
                var publishedSurfaceZones = new List<BiomeZone>();
                for (var zoneIndex = 0; zoneIndex < original.Length; zoneIndex++)
                {
                    var source = original[zoneIndex];
                    // Underground zones are kept as they are and never block other biomes.
                    if (source.underground)
                    {
                        projected.Add(source);
                        continue;
                    }
                    ValidateSurfaceZone(key, source);
                    var remaining = new List<BiomeZone> { source };
                    // Each blocker splits every remaining fragment in turn; the loop stops early
                    // once nothing of the source is left.
                    for (var higherPriority = 0; higherPriority < coveredAbove.Count && remaining.Count > 0; higherPriority++)
                    {
                        var blocker = coveredAbove[higherPriority];
                        // Room for a few more entries, since one subtraction can turn one fragment
                        // into as many as four.
                        var next = new List<BiomeZone>(remaining.Count + 3);
                        for (var fragment = 0; fragment < remaining.Count; fragment++)
                            SubtractSurfaceZone(key, remaining[fragment], blocker, next);
                        remaining = next;
                    }
                    projected.AddRange(remaining);
                    // Only surviving surface fragments are published, so a lower biome is blocked
                    // exactly where this one ended up.
                    publishedSurfaceZones.AddRange(remaining);
                }
                biome.zones = projected.ToArray();
                coveredAbove.AddRange(publishedSurfaceZones);
            }
        }

        /// <summary>
        /// An inverted altitude or moisture range would break the overlap test, so it is rejected
        /// before subtraction.
        /// </summary>
        private static void ValidateSurfaceZone(ContentKey key, BiomeZone zone)
        {
            if (zone.altitudeMin > zone.altitudeMax || zone.moistureMin > zone.moistureMax)
                throw new InvalidOperationException($"Biome {key} contains an invalid surface zone range.");
        }

        // BiomeMap applies each zone as a rectangular three-dimensional
        // range that also inflates by one grid cell. Support any zone
        // border here so a lower-priority assemblage can retain the
        // range outside a selected biome without ever competing inside
        // it. Partial temperature ranges cannot cover a complete plane
        // in temperature, so they remain a current authoring limit.
        private static void SubtractSurfaceZone(ContentKey key, BiomeZone source, BiomeZone blocker, ICollection<BiomeZone> output)
        {
            // Intersection of the two zones in altitude and moisture. Example: source altitude 0
            // to 1 and moisture 0 to 1 against blocker altitude 0.4 to 0.6 and moisture 0 to 1
            // overlaps in altitude 0.4 to 0.6 and moisture 0 to 1.
            var minimumAltitude = Math.Max(source.altitudeMin, blocker.altitudeMin);
            var maximumAltitude = Math.Min(source.altitudeMax, blocker.altitudeMax);
            var minimumMoisture = Math.Max(source.moistureMin, blocker.moistureMin);
            var maximumMoisture = Math.Min(source.moistureMax, blocker.moistureMax);
            // Without overlap in both axes the source is kept whole.
            if (minimumAltitude > maximumAltitude || minimumMoisture > maximumMoisture)
            {
                output.Add(source);
                return;
            }

            // Temperature is never split, so an overlap can only be removed when both zones span
            // every temperature.
            if (!HasFullTemperatureCoverage(source) || !HasFullTemperatureCoverage(blocker))
                throw new InvalidOperationException(
                    $"Biome {key} overlaps a priority biome with a partial temperature range. " +
                    "Deterministic surface priority currently requires overlapping zones to cover the full temperature domain.");

            // Up to four fragments: below and above the overlap across the full moisture range,
            // then the overlap's altitude band below and above it in moisture. In the example,
            // altitude 0 to PreviousFloat(0.4) and NextFloat(0.6) to 1 remain, while the moisture
            // strips 0 to -float.Epsilon and NextFloat(1) to 1 are empty and dropped.
            AddSurfaceFragment(output, source, source.altitudeMin, PreviousFloat(minimumAltitude),
                source.moistureMin, source.moistureMax);
            AddSurfaceFragment(output, source, NextFloat(maximumAltitude), source.altitudeMax,
                source.moistureMin, source.moistureMax);
            AddSurfaceFragment(output, source, minimumAltitude, maximumAltitude,
                source.moistureMin, PreviousFloat(minimumMoisture));
            AddSurfaceFragment(output, source, minimumAltitude, maximumAltitude,
                NextFloat(maximumMoisture), source.moistureMax);
        }

        // BiomeZone temperature defaults to the complete interval.
        // hasTemperatureRange distinguishes that omitted value from an
        // intentionally explicit finite range.
        private static bool HasFullTemperatureCoverage(BiomeZone zone)
        {
            // Example: a zone without an explicit range, or with 0 to 1, is full; 0.2 to 1 is
            // partial.
            return !zone.HasTemperatureRange ||
                zone.temperatureMin <= 0f && zone.temperatureMax >= 1f;
        }

        private static void AddSurfaceFragment(ICollection<BiomeZone> output, BiomeZone source,
            float altitudeMin, float altitudeMax, float moistureMin, float moistureMax)
        {
            // Empty ranges, such as those made by stepping past the blocker's edge, add nothing.
            if (altitudeMin > altitudeMax || moistureMin > moistureMax) return;
            // Only the four bounds are replaced, so temperature and every other field of the
            // source carry over into the fragment.
            source.altitudeMin = altitudeMin;
            source.altitudeMax = altitudeMax;
            source.moistureMin = moistureMin;
            source.moistureMax = moistureMax;
            output.Add(source);
        }

        // VoxelPlay surface bounds are ordered by IEEE-754 bit pattern;
        // adjacent float bit patterns are therefore the finest exhaustive
        // partition when no fragment of the source range should belong
        // to the blocker.
        private static float PreviousFloat(float value)
        {
            // NaN and negative infinity have no lower neighbour and are returned unchanged.
            if (float.IsNaN(value) || float.IsNegativeInfinity(value)) return value;
            // Both +0 and -0 compare equal to 0, and the float just below either is the smallest
            // negative subnormal.
            if (value == 0f) return -float.Epsilon;
            // Stepping the int bit pattern moves to the adjacent float, down one for positives and
            // up one for negatives, which lowers the value in both cases. Example: 1f steps to
            // 0.99999994f, and positive infinity steps to float.MaxValue.
            return BitConverter.ToSingle(BitConverter.GetBytes(BitConverter.ToInt32(BitConverter.GetBytes(value), 0)
                + (value > 0f ? -1 : 1)), 0);
        }

        private static float NextFloat(float value)
        {
            // NaN and positive infinity have no upper neighbour and are returned unchanged.
            if (float.IsNaN(value) || float.IsPositiveInfinity(value)) return value;
            if (value == 0f) return float.Epsilon;
            // Mirror of PreviousFloat. Example: 1f steps to 1.0000001f, and -float.Epsilon steps
            // to negative zero.
            return BitConverter.ToSingle(BitConverter.GetBytes(BitConverter.ToInt32(BitConverter.GetBytes(value), 0)
                + (value > 0f ? 1 : -1)), 0);
        }

        /// <summary>
        /// Rescales the biome's own plant probabilities into the share left after the overrides and
        /// adds each override with its share; density becomes the largest of the biome's density
        /// and every override's minimum.
        /// </summary>
        private void ApplyBiomeVegetationOverrides(BiomeDefinition biome, VoxelPlay4BiomeVegetationOverride[] plants)
        {
            var share = 0f;
            var density = biome.vegetationDensity;
            for (var index = 0; index < plants.Length; index++)
            {
                share += plants[index].Share;
                density = Math.Max(density, plants[index].MinimumDensity);
            }
            // A total share of 1 or more would leave no room for the biome's own plants.
            if (share >= 1f)
                throw new InvalidOperationException($"Vegetation overrides leave {biome.name} none of its own plants.");
            var baseVegetation = biome.vegetation ?? Array.Empty<BiomeVegetation>();
            var baseTotal = 0f;
            // Negative base probabilities count as 0 in the total.
            for (var index = 0; index < baseVegetation.Length; index++) baseTotal += Math.Max(0f, baseVegetation[index].probability);
            var vegetation = new List<BiomeVegetation>(baseVegetation.Length + plants.Length);
            for (var index = 0; index < baseVegetation.Length; index++)
            {
                var value = baseVegetation[index];
                // Example: base probabilities 2 and 6, total 8, with one override of share 0.25
                // become 0.1875 and 0.5625, and the override gets 0.25, summing to 1. A zero base
                // total sets every base entry to 0.
                value.probability = baseTotal > 0f ? Math.Max(0f, value.probability) / baseTotal * (1f - share) : 0f;
                vegetation.Add(value);
            }
            // Without usable base plants the overrides are scaled to fill the whole distribution:
            // one override of share 0.25 gets 1, and two of 0.2 and 0.3 get 0.4 and 0.6.
            var scale = baseVegetation.Length == 0 || baseTotal <= 0f ? 1f / share : 1f;
            for (var index = 0; index < plants.Length; index++)
            {
                // The vegetation voxel must be registered under its key; loading happens here if
                // it has not yet.
                if (!TryGetVoxel(plants[index].VegetationVoxelKey, out var definition))
                    throw new InvalidOperationException($"No VP4 voxel asset is registered for active content {plants[index].VegetationVoxelKey}.");
                vegetation.Add(new BiomeVegetation { vegetation = definition, probability = plants[index].Share * scale });
            }
            // The biome receives a newly built array, not an edited copy of its old one.
            biome.vegetation = vegetation.ToArray();
            biome.vegetationDensity = density;
        }

        // BiomeOre equality participates in VoxelPlay's biome-to-material
        // mapping. Reusing one stable ContentKey therefore retains that
        // identity while replacing every ore field atomically.
        private static void ApplyBiomeOreOverride(
            BiomeDefinition biome,
            VoxelDefinition oreVoxel,
            VoxelPlay4BiomeOreOverride oreOverride)
        {
            var replacement = new BiomeOre
            {
                ore = oreVoxel,
                probabilityMin = oreOverride.ProbabilityMin,
                probabilityMax = oreOverride.ProbabilityMax,
                depthMin = oreOverride.DepthMin,
                depthMax = oreOverride.DepthMax,
                veinMinSize = oreOverride.VeinMinSize,
                veinMaxSize = oreOverride.VeinMaxSize,
                veinsCountMin = oreOverride.VeinsCountMin,
                veinsCountMax = oreOverride.VeinsCountMax
            };
            // Searches by ore voxel, so overrides for different ores on one biome add separate
            // entries.
            var ores = biome.ores ?? Array.Empty<BiomeOre>();
            for (var index = 0; index < ores.Length; index++)
            {
                if (ores[index].ore != oreVoxel) continue;
                // Only the first matching entry is replaced, in place and at the same index.
                ores[index] = replacement;
                biome.ores = ores;
                return;
            }

            // No match: Array.Resize allocates a new array, so a shared empty array is never
            // written.
            Array.Resize(ref ores, ores.Length + 1);
            ores[^1] = replacement;
            biome.ores = ores;
        }

        /// <summary>
        /// Three checks in order: the generation declares the key among its references, the key is
        /// active, and it has the expected kind.
        /// </summary>
        private static void RequireReferencedKind(FrozenContentRegistry content, ContentDeclaration generation,
            ContentKey key, ContentKind expectedKind)
        {
            if (!generation.References.Contains(key))
                throw new InvalidOperationException($"{generation.Key} must declare world-content reference {key}.");
            if (!content.TryResolve(key, out var handle))
                throw new InvalidOperationException($"{generation.Key} references inactive world content {key}.");
            var actualKind = content.GetDeclaration(handle).Kind;
            if (actualKind != expectedKind)
                throw new InvalidOperationException($"{key} must resolve to {expectedKind} content, not {actualKind}.");
        }

        /// <summary>
        /// Authored designs are not tied to a generation declaration, so only activity and kind are
        /// checked.
        /// </summary>
        private static void RequireAuthoredKind(FrozenContentRegistry content, ContentKey key, ContentKind kind)
        {
            if (!content.TryResolve(key, out var handle) || content.GetDeclaration(handle).Kind != kind)
                throw new InvalidOperationException($"Authored design references inactive or incorrect content: {key}");
        }

        /// <summary>
        /// Called first by every registration method and by UseNativeExecution, so nothing can
        /// change after either Apply has started.
        /// </summary>
        private void EnsureMutable()
        {
            if (_frozen)
                throw new InvalidOperationException("VP4 world content registry is frozen after world preparation begins.");
        }
    }
}
