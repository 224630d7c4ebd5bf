/*
 * Freezes the inputs of a VoxelPlay terrain generator into private arrays: sorted public scalar
 * fields, copies of the step graph with noise samples, moisture samples and biome zones. It also
 * gives that snapshot a ConfigHash. Capture reads an editor-style template, loads its textures
 * into float samples and checks the graph and the biome zones, then hashes a canonical text form
 * of everything it kept. CaptureInitialized2D instead copies an already-initialized 2D generator,
 * and its hash comes only from a supplied digest. CreateQuery later rebuilds a hidden, self-owned
 * generator, world and environment from the snapshot, using the Field and Invoke reflection
 * helpers to restore private state. BorrowParentHeightPaint is a separate static gate over the
 * shared PaintInstallations table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using global::VoxelPlay;
using UnityEngine;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelFrozenColumnInputs
    {
        /// <summary>
        /// Returns a default lease when the target has no installation or the installation does not
        /// expect parent height. Otherwise it checks the caller, then the chunk, and marks the
        /// installation as painting before it wraps it in the lease.
        /// </summary>
        internal static
            ParentHeightPaintLease BorrowParentHeightPaint(TerrainDefaultGenerator target,
                                                           VoxelPlayEnvironment caller, VoxelChunk chunk)
        {
            if (!PaintInstallations.TryGetValue(target, out PaintNumericInstallation installation)
                || !installation._parentHeightExpected)
            {
                return default(ParentHeightPaintLease);
            }
            installation.RequireParentHeightPaint(caller);
            installation.RequireBeforeChunkPaint(chunk);
            installation._parentHeightPainting = true;
            return new ParentHeightPaintLease(installation);
        }
        /// <summary>
        /// Factory for the post-initialization 2D capture. All checks, including the 64-character
        /// digest rule, run in the private constructor.
        /// </summary>
        internal static
            VoxelFrozenColumnInputs CaptureInitialized2D(TerrainDefaultGenerator source,
                                                         string numericDataDigest)
        {
            return new VoxelFrozenColumnInputs(source, numericDataDigest);
        }
        /// <summary>
        /// Field initializers run for both constructors, so this holds the managed thread id of
        /// whichever thread built the instance.
        /// </summary>
        private readonly int _capturedCavesThread = Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Captures an already-initialized 2D generator. RequireCurrent and Derive run before the
        /// digest is checked, so a source that is not current fails first even when the digest is
        /// also bad.
        /// </summary>
        private VoxelFrozenColumnInputs(TerrainDefaultGenerator source,
                                        string numericDataDigest)
        {
            VoxelPostInit2DQueryCaches.RequireCurrent(source);
            _paintNumericCaches = VoxelPostInit2DQueryCaches.Derive(source, true);
            // Only null, empty and the length are checked: any 64-character string passes,
            // whatever its content.
            if (String.IsNullOrEmpty(numericDataDigest)
                || numericDataDigest.Length != 64)
            {
                throw new ArgumentException("Guarded numeric-data digest required.",
                                            nameof(numericDataDigest));
            }
            // This path keeps no tint, no biome list and no default biome, so CreateQuery builds a
            // world with zero biomes and a null default biome for it.
            _kind = "post-init-height-moisture-2d";
            _tint = false;
            _biomes = Array.Empty<BiomeInput>();
            var scalars = new List<KeyValuePair<FieldInfo, object>>();
            // Fields are read through TerrainDefaultGenerator itself, not the source's runtime
            // type. Non-serialized fields, fields whose names start with "editor" and types
            // rejected by Scalar are skipped.
            foreach (FieldInfo field in typeof(TerrainDefaultGenerator).GetFields(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.IsNotSerialized
                    || field.Name.StartsWith("editor", StringComparison.Ordinal)
                    || !Scalar(field.FieldType))
                {
                    continue;
                }
                scalars.Add(new KeyValuePair<FieldInfo, object>(
                    field, field.GetValue(source)));
            }
            // Ordinal name order makes the capture independent of the order reflection returns
            // fields in; CreateQuery replays the values in this order.
            scalars.Sort(delegate(KeyValuePair<FieldInfo, object> a,
                                  KeyValuePair<FieldInfo, object> b)
            {
                return StringComparer.Ordinal.Compare(a.Key.Name, b.Key.Name);
            });
            _scalars = scalars.ToArray();
            // Cloning the struct array copies each StepData by value, but reference fields stay
            // shared. The loop therefore copies each noise array and drops references to Unity
            // assets and editor-only data.
            _steps2D = (StepData[])source.Steps.Clone();
            for (int i = 0; i < _steps2D.Length; i++)
            {
                ref StepData step = ref _steps2D[i];
                step.noiseValues = step.noiseValues == null
                    ? null
                    : (float[])step.noiseValues.Clone();
                // Descriptions, textures, terrain data, last-loaded caches, the runtime value and
                // the editor masks are cleared so the snapshot holds only numeric graph inputs.
                step.description = null;
                step.noiseTexture = null;
                step.terrainData = null;
                step.lastTextureLoaded = null;
                step.lastTerrainDataLoaded = null;
                step.value = 0f;
                step.editorHeightUnitMask = 0U;
                step.editorHeightPercentMask = 0U;
            }
            // Moisture samples and their texture size come from private fields of the source. The
            // array is copied, so later changes to the source do not reach the snapshot.
            _moisture = (float[])Field(typeof(TerrainDefaultGenerator), "moistureValues")
                .GetValue(source);
            _moisture = _moisture == null ? null : (float[])_moisture.Clone();
            _moistureSize = (int)Field(typeof(TerrainDefaultGenerator), "noiseMoistureTextureSize")
                .GetValue(source);
            // The hash here covers only a fixed prefix plus the digest, not the captured values,
            // so two captures given the same digest get the same ConfigHash.
            ConfigHash = VoxelNativeTreeGeometryManifest.Hash(
                "IxdeZa.POST-native-Init.HeightMoistureQuery.v1\n" +
                numericDataDigest);
        }
        /// <summary>
        /// Estimates retained bytes as 262144 + 4096 per step + 8 per float sample, counting every
        /// step's noise and the moisture. Example: 3 steps of 4096 samples and 1024 moisture
        /// samples give 13312 samples, so 262144 + 12288 + 106496 = 380928. The checked blocks
        /// throw OverflowException instead of wrapping.
        /// </summary>
        internal static long Initialized2DQueryRetainedBytes(TerrainDefaultGenerator source)
        {
            long samples = 0;
            foreach (StepData step in source.Steps)
            {
                samples = checked(samples + (step.noiseValues?.Length ?? 0));
            }
            float[] moisture = (float[])Field(typeof(TerrainDefaultGenerator), "moistureValues")
                .GetValue(source);
            samples = checked(samples + (moisture?.Length ?? 0));
            return checked(262144L + 4096L * source.Steps.Length + 8L * samples);
        }

        /// <summary>
        /// Builds a fresh query on each call. Every Unity object it creates is appended to owned,
        /// so the caller must destroy them. keys maps each cloned BiomeDefinition back to its
        /// stable ContentKey. Private env and world are injected before the graph-specific state is
        /// restored, and isInitialized is set only at the end.
        /// </summary>
        internal
        VoxelPlayTerrainGenerator CreateQuery(List<UnityEngine.Object> owned,
                                              out VoxelPlayEnvironment environment,
                                              out Dictionary<BiomeDefinition, ContentKey> keys)
        {
            // A null _steps2D means the snapshot came from the 3D template path, which never
            // assigns it.
            VoxelPlayTerrainGenerator generator = _steps2D == null
                ? (VoxelPlayTerrainGenerator)ScriptableObject.CreateInstance<VoxelPlay4WaterAwareTerrain3DGenerator>()
                : (VoxelPlayTerrainGenerator)ScriptableObject.CreateInstance<VoxelFrozenColumn2DQuery>();
            owned.Add(generator);
            generator.hideFlags = HideFlags.DontSave;
            // Replays the captured scalars in sorted order through the FieldInfo objects taken at
            // capture time.
            foreach (KeyValuePair<FieldInfo, object> entry in _scalars)
            {
                entry.Key.SetValue(generator, entry.Value);
            }
            WorldDefinition world = ScriptableObject.CreateInstance<WorldDefinition>();
            owned.Add(world);
            world.hideFlags = HideFlags.DontSave;
            var clones = new Dictionary<BiomeInput, BiomeDefinition>();
            var stableKeys = new Dictionary<BiomeDefinition, ContentKey>();
            // Memoized per BiomeInput, so an input repeated in _biomes, or a default biome that is
            // also selected, maps to one cloned BiomeDefinition and one stableKeys entry. A null
            // input yields a null biome.
            Func<BiomeInput, BiomeDefinition> clone = delegate(BiomeInput input)
            {
                if (input == null) return null;
                if (clones.TryGetValue(input, out BiomeDefinition existing)) return existing;
                BiomeDefinition biome = ScriptableObject.CreateInstance<BiomeDefinition>();
                owned.Add(biome);
                biome.hideFlags = HideFlags.DontSave;
                biome.zones = (BiomeZone[])input.Zones.Clone();
                biome.terrainTintColor = input.Tint;
                clones.Add(input, biome);
                stableKeys.Add(biome, input.Key);
                return biome;
            };
            world.biomes = new BiomeDefinition[_biomes.Length];
            for (int i = 0; i < _biomes.Length; i++)
            {
                world.biomes[i] = clone(_biomes[i]);
            }
            world.defaultBiome = clone(_defaultBiome);
            world.terrainGenerator = generator;
            // The host is deactivated before the component is added, so Unity does not run the
            // environment's Awake or OnEnable. HideAndDontSave keeps it out of the hierarchy and
            // out of saved scenes.
            GameObject host = new GameObject("Owned native column query");
            host.SetActive(false);
            host.hideFlags = HideFlags.HideAndDontSave;
            owned.Add(host);
            environment = host.AddComponent<VoxelPlayEnvironment>();
            environment.world = world;
            // Generation is forced single-threaded. Water level starts as the generator's level
            // plus the ground offset's y; the 3D path may replace it below.
            environment.multiThreadGeneration = false;
            environment.enableBiomeTinting = _tint;
            environment.hasWater = generator.addWater;
            environment.waterLevel = generator.waterLevel + generator.groundOffset.y;
            // These private fields are set directly because this generator never goes through
            // VoxelPlay's normal initialization.
            Field(typeof(VoxelPlayTerrainGenerator), "env").SetValue(generator, environment);
            Field(typeof(VoxelPlayTerrainGenerator), "world").SetValue(generator, world);
            if (_steps2D != null)
            {
                TerrainDefaultGenerator terrain = (TerrainDefaultGenerator)generator;
                // Makes a second copy with fresh noise arrays, so each query owns its samples and
                // sanitizing or running it cannot change the frozen snapshot or another query.
                StepData[] steps = (StepData[])_steps2D.Clone();
                for (int i = 0; i < steps.Length; i++)
                {
                    if (steps[i].noiseValues != null)
                    {
                        steps[i].noiseValues = (float[])steps[i].noiseValues.Clone();
                    }
                }
                TerrainGraphStepRuntime.SanitizeInputReferences(steps);
                terrain.Steps = steps;
                // Caches are derived from the new query's own steps (flag false) and applied to
                // it, instead of reusing _paintNumericCaches.
                VoxelPostInit2DQueryCaches.Apply(
                    terrain, VoxelPostInit2DQueryCaches.Derive(terrain, false));
                // Moisture is cloned again per query for the same ownership reason as the step
                // samples.
                Field(typeof(TerrainDefaultGenerator), "moistureValues").SetValue(
                    generator, _moisture == null ? null : _moisture.Clone());
                Field(typeof(TerrainDefaultGenerator), "noiseMoistureTextureSize")
                    .SetValue(generator, _moistureSize);
            }
            else
            {
                VoxelPlay4WaterAwareTerrain3DGenerator terrain = (VoxelPlay4WaterAwareTerrain3DGenerator)generator;
                // Same per-query copy and sanitizing as the 2D branch, applied to the 3D step
                // type.
                Terrain3DStepData[] steps = (Terrain3DStepData[])_steps3D.Clone();
                for (int i = 0; i < steps.Length; i++)
                {
                    if (steps[i].noiseValues != null)
                    {
                        steps[i].noiseValues = (float[])steps[i].noiseValues.Clone();
                    }
                }
                Terrain3DGraphStepRuntime.SanitizeInputReferences(steps);
                terrain.Steps = steps;
                // The names and indices are paired by position. The water terminal becomes -1 when
                // addWater is off, and each index passes through the private ResolveTerminalIndex
                // before it is stored in its cached field.
                string[] terminalName = { "cachedDensityTerminal", "cachedVoxelTerminal",
                    "cachedVegetationTerminal", "cachedTreeTerminal", "cachedWaterTerminal" };
                int[] terminalIndex = { terrain.densityTerminalStepIndex,
                    terrain.voxelTerminalStepIndex, terrain.vegetationTerminalStepIndex,
                    terrain.treeTerminalStepIndex, terrain.addWater
                        ? terrain.waterTerminalStepIndex : -1 };
                for (int i = 0; i < terminalName.Length; i++)
                {
                    Field(typeof(Terrain3DGenerator), terminalName[i]).SetValue(
                        generator, Invoke(typeof(Terrain3DGenerator),
                            "ResolveTerminalIndex", generator,
                            new object[] { terminalIndex[i] }));
                }
                // A maxHeight of 0 stores 0 instead of dividing by zero; maxHeight 256 stores
                // 0.00390625.
                Field(typeof(Terrain3DGenerator), "cachedInvMaxHeight").SetValue(
                    generator, generator.maxHeight == 0f ? 0f : 1f / generator.maxHeight);
                // Both climate inputs default to -1. They are replaced only when the voxel
                // terminal index is in range, that step is enabled and it is a BiomeBlend; then
                // its two inputs are used.
                Field(typeof(Terrain3DGenerator), "cachedClimateAltInput").SetValue(generator, -1);
                Field(typeof(Terrain3DGenerator), "cachedClimateMoistInput").SetValue(generator, -1);
                if (terrain.voxelTerminalStepIndex >= 0
                    && terrain.voxelTerminalStepIndex < steps.Length
                    && steps[terrain.voxelTerminalStepIndex].enabled
                    && steps[terrain.voxelTerminalStepIndex].operation
                        == Terrain3DStepType.BiomeBlend)
                {
                    Field(typeof(Terrain3DGenerator), "cachedClimateAltInput").SetValue(
                        generator, steps[terrain.voxelTerminalStepIndex].inputIndex0);
                    Field(typeof(Terrain3DGenerator), "cachedClimateMoistInput").SetValue(
                        generator, steps[terrain.voxelTerminalStepIndex].inputIndex1);
                }
                // ClassifySteps runs after the steps and terminal caches are in place.
                Invoke(typeof(Terrain3DGenerator), "ClassifySteps", generator);
                Field(typeof(Terrain3DGenerator), "defaultContext").SetValue(
                    generator, new PaintChunkContext(steps.Length, 18));
                // Steps are classified in order, and the same array is passed to each call, so
                // step i can read the results already stored for earlier steps; later entries are
                // still false.
                bool[] invariants = new bool[steps.Length];
                MethodInfo classify = typeof(VoxelPlay4WaterAwareTerrain3DGenerator).GetMethod(
                    "IsColumnInvariant", BindingFlags.Static | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException(
                        "Pinned water-aware query classifier is unavailable.");
                for (int i = 0; i < steps.Length; i++)
                {
                    invariants[i] = (bool)classify.Invoke(
                        null, new object[] { steps[i], i, invariants });
                }
                Field(typeof(VoxelPlay4WaterAwareTerrain3DGenerator), "_columnInvariantSteps")
                    .SetValue(generator, invariants);
                // With water enabled, the effective water level computed from the restored graph
                // replaces the plain waterLevel used earlier.
                if (generator.addWater)
                {
                    environment.waterLevel = terrain.GetEffectiveWaterLevel()
                        + generator.groundOffset.y;
                }
            }
            keys = stableKeys;
            generator.isInitialized = true;
            return generator;
        }
        /// <summary>
        /// Looks up private instance fields only. A missing field throws with the type and field
        /// name, so a mismatch in the VoxelPlay library fails while the query is built.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException(
                    "Pinned native query field unavailable: " + type.Name + "." + name);
        }
        /// <summary>
        /// Looks up a private instance method by name alone. Exceptions thrown inside the target
        /// reach the caller wrapped in TargetInvocationException by reflection.
        /// </summary>
        private static object Invoke(Type type, string name, object target,
                                     params object[] args)
        {
            MethodInfo method = type.GetMethod(name,
                BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException(
                    "Pinned native query method unavailable: " + name);
            return method.Invoke(target, args);
        }
        /// <summary>
        /// Rejects a reference to the step itself or to any later step inside the array. For index
        /// 3 and length 5, input 2 passes, inputs 3 and 4 throw, and -1 or 5 pass because they are
        /// outside [index, length).
        /// </summary>
        private static void Backward(int input, int index, int length)
        {
            if (input >= index && input < length)
            {
                throw new ArgumentException(
                    "Frozen native graph contains a stateful same/forward reference.");
            }
        }


        /// <summary>
        /// Two-input 2D operations check both inputs; single-input ones check only inputIndex0.
        /// Operations not listed get no reference check at all.
        /// </summary>
        internal static void ValidateReferences(StepData step, int index, int length)
        {
            switch (step.operation)
            {
                case TerrainStepType.Clamp:
                case TerrainStepType.Remap:
                case TerrainStepType.Floor:
                case TerrainStepType.Ceil:
                case TerrainStepType.Max:
                case TerrainStepType.Min:
                    Backward(step.inputIndex1, index, length);
                    Backward(step.inputIndex0, index, length);
                    break;
                case TerrainStepType.Noise:
                case TerrainStepType.Constant:
                case TerrainStepType.ClampValue:
                case TerrainStepType.Abs:
                case TerrainStepType.Round:
                case TerrainStepType.Exponent:
                    Backward(step.inputIndex0, index, length);
                    break;
            }
        }

        /// <summary>
        /// The 3D version of the same rule. BiomeBlend also checks both inputs and, when param3 is
        /// positive, treats param as a further step index.
        /// </summary>
        internal static void ValidateReferences(Terrain3DStepData step, int index, int length)
        {
            switch (step.operation)
            {
                case Terrain3DStepType.Noise:
                case Terrain3DStepType.Constant:
                case Terrain3DStepType.ClampValue:
                case Terrain3DStepType.HeightFalloff:
                case Terrain3DStepType.Copy:
                case Terrain3DStepType.Invert:
                case Terrain3DStepType.Shift:
                case Terrain3DStepType.Scale:
                case Terrain3DStepType.Abs:
                case Terrain3DStepType.Square:
                case Terrain3DStepType.SquareRoot:
                case Terrain3DStepType.Floor:
                case Terrain3DStepType.Ceil:
                case Terrain3DStepType.Round:
                case Terrain3DStepType.Terrace:
                case Terrain3DStepType.Select:
                case Terrain3DStepType.Fill:
                    Backward(step.inputIndex0, index, length);
                    break;
                case Terrain3DStepType.Sum:
                case Terrain3DStepType.Average:
                case Terrain3DStepType.Last:
                case Terrain3DStepType.Subtract:
                case Terrain3DStepType.Multiply:
                case Terrain3DStepType.Divide:
                    Backward(step.inputIndex1, index, length);
                    Backward(step.inputIndex0, index, length);
                    break;
                case Terrain3DStepType.BiomeBlend:
                    if (step.param3 > 0f)
                    {
                        // The float must be finite and within int range before the truncating
                        // cast, because converting an out-of-range float to int is not a defined
                        // value. A param of 2.7 becomes step 2.
                        if (Single.IsNaN(step.param) || Single.IsInfinity(step.param)
                            || step.param < -2147483648f || step.param >= 2147483648f)
                        {
                            throw new ArgumentException(
                                "Native climate temperature reference is outside the supported integer range.");
                        }
                        int temperature = (int)step.param;
                        Backward(temperature, index, length);
                    }
                    Backward(step.inputIndex1, index, length);
                    Backward(step.inputIndex0, index, length);
                    break;
            }
        }
        /// <summary>
        /// Always false for post-initialization captures, which fix _tint to false.
        /// </summary>
        internal bool EnableBiomeTinting
        {
            get { return _tint; }
        }

        /// <summary>
        /// Template capture. The runtime type must match one of four exact types; subclasses of
        /// those types are rejected. The payload that feeds ConfigHash starts with QueryVersion.
        /// </summary>
        private VoxelFrozenColumnInputs(VoxelPlayTerrainGenerator template,
                                        WorldDefinition world,
                                        bool tint,
                                        IReadOnlyDictionary<BiomeDefinition, ContentKey> keys)
        {
            _tint = tint;
            var payload = new StringBuilder(QueryVersion).Append('\n');
            Type type;
            if (template.GetType() == typeof(TerrainDefaultGenerator)
                || template.GetType() == typeof(VoxelPlay4LayeredTerrainGenerator))
            {
                type = typeof(TerrainDefaultGenerator);
                _kind = "default2d";
                TerrainDefaultGenerator source = (TerrainDefaultGenerator)template;
                // A null step array becomes empty. Every step's operation must be a defined enum
                // value, but references are validated only for enabled steps.
                _steps2D = source.Steps == null ? Array.Empty<StepData>()
                    : (StepData[])source.Steps.Clone();
                for (int i = 0; i < _steps2D.Length; i++)
                {
                    ref StepData step = ref _steps2D[i];
                    ValidateOperation(step.operation);
                    if (step.enabled)
                    {
                        ValidateReferences(step, i, _steps2D.Length);
                    }
                    // A noise texture takes precedence over terrain data when both are set. The
                    // loaded samples and size replace the asset references, which are then
                    // cleared.
                    step.noiseValues = step.noiseTexture != null
                        ? LoadTexture(step.noiseTexture, out step.noiseTextureSize)
                        : LoadTerrain(step.terrainData, out step.noiseTextureSize);
                    step.noiseTexture = null;
                    step.terrainData = null;
                    step.lastTextureLoaded = null;
                    step.lastTerrainDataLoaded = null;
                    step.value = 0f;
                }
                // With no resolved moisture texture, the moisture samples stay null and the size
                // is 0.
                _moisture = LoadTexture(source.GetResolvedLegacyMoistureTexture(),
                    out _moistureSize);
            }
            else if (template.GetType() == typeof(Terrain3DGenerator)
                || template.GetType() == typeof(VoxelPlay4WaterAwareTerrain3DGenerator))
            {
                type = typeof(Terrain3DGenerator);
                _kind = "terrain3d";
                Terrain3DGenerator source = (Terrain3DGenerator)template;
                _steps3D = source.Steps == null ? Array.Empty<Terrain3DStepData>()
                    : (Terrain3DStepData[])source.Steps.Clone();
                for (int i = 0; i < _steps3D.Length; i++)
                {
                    ref Terrain3DStepData step = ref _steps3D[i];
                    ValidateOperation(step.operation);
                    if (step.enabled)
                    {
                        ValidateReferences(step, i, _steps3D.Length);
                    }
                    // 3D steps sample only textures; a null texture leaves the samples null and
                    // the size 0.
                    step.noiseValues = LoadTexture(step.noiseTexture, out step.noiseTextureSize);
                    step.noiseTexture = null;
                    step.lastTextureLoaded = null;
                }
            }
            else
            {
                throw new ArgumentException(
                    "Unsupported native column generator.", nameof(template));
            }
            // The payload order is version, kind, scalars, 2D steps, 3D steps, moisture, tint,
            // biome count, biomes, then the default biome. Reordering any part changes every hash.
            payload.Append(_kind).Append('\n');
            var scalars = new List<KeyValuePair<FieldInfo, object>>();
            // Fields come from the base type chosen above, so public fields declared only on a
            // subclass are not captured. Unlike the post-initialization path, "editor"-prefixed
            // fields are kept here.
            foreach (FieldInfo field in type.GetFields(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.IsDefined(typeof(NonSerializedAttribute), false)
                    || !Scalar(field.FieldType))
                {
                    continue;
                }
                scalars.Add(new KeyValuePair<FieldInfo, object>(
                    field, field.GetValue(template)));
            }
            scalars.Sort(delegate(KeyValuePair<FieldInfo, object> a,
                                  KeyValuePair<FieldInfo, object> b)
            {
                return StringComparer.Ordinal.Compare(a.Key.Name, b.Key.Name);
            });
            _scalars = scalars.ToArray();
            foreach (KeyValuePair<FieldInfo, object> scalar in _scalars)
            {
                payload.Append(scalar.Key.Name).Append('=');
                WriteValue(payload, scalar.Value);
            }
            WriteSteps(payload, _steps2D);
            WriteSteps(payload, _steps3D);
            WriteSamples(payload, _moisture, _moistureSize);

            // Null entries are rejected. A BiomeDefinition listed more than once reuses one
            // BiomeInput, while two different definitions that produce the same key throw.
            BiomeDefinition[] selected = world.biomes
                ?? throw new ArgumentException(
                    "Native biome inventory cannot be null.");
            _biomes = new BiomeInput[selected.Length];
            var materialized = new Dictionary<BiomeDefinition, BiomeInput>();
            var selectedKeys = new Dictionary<ContentKey, BiomeDefinition>();
            for (int i = 0; i < selected.Length; i++)
            {
                BiomeDefinition biome = selected[i];
                if (biome == null)
                {
                    throw new ArgumentException(
                        "Selected native biome inventory contains null.");
                }
                if (!materialized.TryGetValue(biome, out BiomeInput input))
                {
                    input = new BiomeInput(biome, keys);
                    if (selectedKeys.TryGetValue(input.Key, out BiomeDefinition other)
                        && other != biome)
                    {
                        throw new ArgumentException(
                            "Two different native biomes share a stable key.");
                    }
                    selectedKeys[input.Key] = biome;
                    materialized.Add(biome, input);
                }
                _biomes[i] = input;
            }
            // Compares each pair of distinct BiomeInputs. Any two non-underground zones whose
            // altitude and moisture ranges overlap, bounds included, throw. Example: altitudes
            // 0–0.5 and 0.5–1 with overlapping moisture touch at 0.5 and fail. Repeated references
            // are skipped, and zones within a single biome are not compared.
            for (int i = 0; i < _biomes.Length; i++)
            {
                for (int j = i + 1; j < _biomes.Length; j++)
                {
                    if (ReferenceEquals(_biomes[i], _biomes[j]))
                    {
                        continue;
                    }
                    foreach (BiomeZone left in _biomes[i].Zones)
                    {
                        foreach (BiomeZone right in _biomes[j].Zones)
                        {
                            if (!left.underground && !right.underground
                                && left.altitudeMin <= right.altitudeMax
                                && right.altitudeMin <= left.altitudeMax
                                && left.moistureMin <= right.moistureMax
                                && right.moistureMin <= left.moistureMax)
                            {
                                throw new ArgumentException(
                                    "Frozen native biome inputs require disjoint surface zones across different biomes.");
                            }
                        }
                    }
                }
            }
            // A default biome that is also selected reuses its BiomeInput through the out
            // parameter. Otherwise it gets its own input, whose key must not match any selected
            // biome's key.
            if (world.defaultBiome != null
                && !materialized.TryGetValue(world.defaultBiome, out _defaultBiome))
            {
                _defaultBiome = new BiomeInput(world.defaultBiome, keys);
                if (selectedKeys.ContainsKey(_defaultBiome.Key))
                {
                    throw new ArgumentException(
                        "Default biome stable key aliases another native biome.");
                }
            }
            // Tint and the biome count are hashed, so toggling tinting alone yields a different
            // ConfigHash.
            payload.Append(tint ? "tint:1\n" : "tint:0\n");
            payload.Append(_biomes.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (BiomeInput biome in _biomes)
            {
                WriteBiome(payload, biome);
            }
            payload.Append("default\n");
            WriteBiome(payload, _defaultBiome);
            ConfigHash = VoxelNativeTreeGeometryManifest.Hash(payload.ToString());
        }

        /// <summary>
        /// Public entry point. It rejects null arguments before the constructor does any capture
        /// work.
        /// </summary>
        public
        static
        VoxelFrozenColumnInputs Capture(VoxelPlayTerrainGenerator template,
                                        WorldDefinition selectedWorld,
                                        bool enableBiomeTinting,
                                        IReadOnlyDictionary<BiomeDefinition, ContentKey> stableBiomeKeys)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (selectedWorld == null) throw new ArgumentNullException(nameof(selectedWorld));
            if (stableBiomeKeys == null) throw new ArgumentNullException(nameof(stableBiomeKeys));
            return new VoxelFrozenColumnInputs(template, selectedWorld, enableBiomeTinting, stableBiomeKeys);
        }

        public string ConfigHash { get; }
        /// <summary>
        /// Only enums, bool, int, uint, float, Vector2 and Vector3Int count as scalar. Fields of
        /// any other type are neither copied nor hashed.
        /// </summary>
        internal static bool Scalar(Type type)
        {
            return type.IsEnum || type == typeof(bool) || type == typeof(int)
                || type == typeof(uint) || type == typeof(float)
                || type == typeof(Vector2) || type == typeof(Vector3Int);
        }
        /// <summary>
        /// Enum.IsDefined rejects numeric values that match no named member, such as a cast integer
        /// beyond the last operation.
        /// </summary>
        internal static void ValidateOperation<T>(T operation) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), operation))
            {
                throw new ArgumentException("Unsupported native graph operation.");
            }
        }
        /// <summary>
        /// A null texture gives null samples and size 0. A non-square texture, or one with zero
        /// width, throws before NoiseTools reads it.
        /// </summary>
        private static float[] LoadTexture(Texture2D texture, out int size)
        {
            if (texture == null) { size = 0; return null; }
            if (texture.width != texture.height || texture.width <= 0) throw new ArgumentException(
                "Native column noise texture must be square.");
            return NoiseTools.LoadNoiseTexture(texture, out size);
        }
        /// <summary>
        /// Passes terrain through unchecked, so a null TerrainData is handled entirely by
        /// NoiseTools.
        /// </summary>
        private static float[] LoadTerrain(TerrainData terrain, out int size)
        {
            return NoiseTools.LoadHeightmapFromTerrainData(terrain, out size);
        }
        /// <summary>
        /// Writes the step count, or -1 for a null array. For each step it writes the scalar fields
        /// in ordinal name order, skipping non-serialized and "editor" fields, followed by that
        /// step's noise samples.
        /// </summary>
        private static void WriteSteps<T>(StringBuilder text, T[] steps) where T : struct
        {
            text.Append((steps == null ? -1 : steps.Length).ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (steps == null) return;
            var fields = new List<FieldInfo>(typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public));
            fields.Sort(delegate(FieldInfo a, FieldInfo b)
            {
                return StringComparer.Ordinal.Compare(a.Name, b.Name);
            });
            foreach (T step in steps)
            {
                foreach (FieldInfo field in fields)
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || !Scalar(field.FieldType) || field.Name.StartsWith("editor", StringComparison.Ordinal)) continue;
                    text.Append(field.Name).Append('=');
                    WriteValue(text, field.GetValue(step));
                }
                WriteSamples(text,
                    (float[])typeof(T).GetField("noiseValues").GetValue(step),
                    (int)typeof(T).GetField("noiseTextureSize").GetValue(step));
            }
        }
        /// <summary>
        /// Writes "size:count", with count -1 for null samples, then one line per sample. Size 2
        /// with 4 samples gives "2:4" followed by four hex lines.
        /// </summary>
        private static void WriteSamples(StringBuilder text, float[] samples, int size)
        {
            text.Append(size.ToString(CultureInfo.InvariantCulture)).Append(':');
            text.Append((samples == null ? -1 : samples.Length).ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (samples == null) return;
            foreach (float sample in samples) WriteValue(text, sample);
        }
        /// <summary>
        /// Floats are written as the 8 hex digits of their bit pattern, so the text does not depend
        /// on culture or float formatting. 1.0f gives 3f800000, and -0.0f hashes differently from
        /// 0.0f. Non-finite floats throw.
        /// </summary>
        private static void WriteValue(StringBuilder text, object value)
        {
            if (value is float)
            {
                float single = (float)value;
                if (Single.IsNaN(single) || Single.IsInfinity(single))
                {
                    throw new ArgumentException("Non-finite native column input.");
                }
                text.Append(new FloatBits { Value = single }.Bits.ToString("x8", CultureInfo.InvariantCulture));
            }
            else if (value is Vector2)
            {
                Vector2 v = (Vector2)value;
                // Each vector component is written by a recursive call that ends its own line, so
                // the early return avoids an extra blank line.
                WriteValue(text, v.x); WriteValue(text, v.y); return;
            }
            else if (value is Vector3Int)
            {
                Vector3Int v = (Vector3Int)value;
                WriteValue(text, v.x); WriteValue(text, v.y); WriteValue(text, v.z); return;
            }
            else if (value is bool)
            {
                bool b = (bool)value; text.Append(b ? '1' : '0');
            }
            else
            {
                // Enums, int and uint end up here and are written as invariant-culture Int64 text.
                text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            text.Append('\n');
        }
    }
}
