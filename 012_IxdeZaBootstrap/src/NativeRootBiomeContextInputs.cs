/*
 * Captures a checked snapshot of a VoxelPlay environment's underground zone table, world biome
 * list, default biome and per-biome stable content keys, then answers biome questions for full
 * columns from that snapshot. Capture reads the environment's private zone array through
 * reflection, checks each zone against the world's biome list and the supplied key map, and builds
 * a portable copy of the zones. Each later query first re-reads the live source and throws if the
 * seed, arrays, key bindings, tints or any zone value changed since capture. Storage-budget
 * reservations bracket capture, retention and each validation pass, and the owner may be used or
 * disposed only on the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay4 = IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Shared, stable-key exact biome request semantics for first construction and
    // post-init queries.
    internal static class NativeRootBiomeBinding
    {
        /// <summary>
        /// Resolves the stable key for a biome against the registry in
        /// IxdeZaWorldSelection.WorldContentRegistry; throws unless exactly one preset key is bound
        /// to that loaded biome.
        /// </summary>
        internal static ContentKey KeyFor(BiomeDefinition biome, VoxelPlay4WorldGenerationPreset preset)
        {
            return KeyForCore(biome, preset, null, true);
        }

        /// <summary>
        /// Same resolution as the other overload, but looks keys up in the supplied registry
        /// instead.
        /// </summary>
        internal static ContentKey KeyFor(
            BiomeDefinition biome,
            VoxelPlay4WorldGenerationPreset preset,
            VoxelPlay4WorldContentRegistry registry)
        {
            return KeyForCore(biome, preset, registry, false);
        }

        /// <summary>
        /// Scans the preset's biome keys and then its default key as one extra slot, skipping
        /// invalid keys and any key already seen earlier in the list. A key matches only when the
        /// registry's loaded biome is the very same object as the biome's source-or-self owner.
        /// Example: keys [A, B, A] with default B, where A and B both load the expected owner, give
        /// two matches (the second A and the default B are skipped as repeats) and throw.
        /// </summary>
        private static ContentKey KeyForCore(
            BiomeDefinition biome,
            VoxelPlay4WorldGenerationPreset preset,
            VoxelPlay4WorldContentRegistry registry,
            bool useGlobal)
        {
            if (biome == null)
            {
                throw new InvalidOperationException("Missing runtime biome.");
            }

            UnityEngine.Object expectedOwner = VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(biome);
            int matches = 0;
            ContentKey result = default(ContentKey);
            // The loop runs one step past the list so the default key is tested last, with the
            // same duplicate check.
            for (int index = 0; index <= preset.BiomeKeys.Count; index++)
            {
                ContentKey key = index < preset.BiomeKeys.Count
                    ? preset.BiomeKeys[index]
                    : preset.DefaultBiomeKey;
                if (!key.IsValid)
                {
                    continue;
                }

                bool duplicate = false;
                // For the default slot this compares against the whole list, so a default key that
                // already appears in the list is counted once.
                for (int previous = 0; previous < index; previous++)
                {
                    if (preset.BiomeKeys[previous] == key)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate)
                {
                    continue;
                }

                // Identity is the loaded biome object, not the asset name.
                BiomeDefinition loaded;
                bool exactObject = (useGlobal
                        ? IxdeZaWorldSelection.WorldContentRegistry
                        : registry)
                    .TryGetLoadedBiome(key, out loaded) &&
                    object.ReferenceEquals(expectedOwner, loaded);
                if (exactObject)
                {
                    matches++;
                    result = key;
                }
            }

            // Zero matches means the biome is not bound by this preset; two or more means distinct
            // keys load the same object, which is ambiguous, so both cases throw.
            if (matches != 1)
            {
                throw new InvalidOperationException(
                    "Full-column biome requires one genuine loaded stable binding.");
            }
            return result;
        }

        /// <summary>
        /// Finds the world biome, or the default biome, whose stable key equals the requested key,
        /// using the global-registry overload of KeyFor for each candidate. Because KeyFor throws
        /// for a null or unbound biome, every entry in world.biomes and a non-null default must
        /// resolve to exactly one key or this method throws.
        /// </summary>
        internal static BiomeDefinition Selected(
            WorldDefinition world,
            ContentKey key,
            VoxelPlay4WorldGenerationPreset preset)
        {
            if (!key.IsValid || world == null || world.biomes == null)
            {
                throw new InvalidOperationException("Invalid selected biome.");
            }
            BiomeDefinition selected = null;
            for (int index = 0; index <= world.biomes.Length; index++)
            {
                BiomeDefinition candidate = index < world.biomes.Length
                    ? world.biomes[index]
                    : world.defaultBiome;
                // Only the default slot may be null; a null in the biomes array reaches KeyFor and
                // throws there. The object cast tests the reference itself rather than any
                // overloaded equality.
                if (index == world.biomes.Length && (object)candidate == null)
                {
                    continue;
                }
                if (KeyFor(candidate, preset) != key)
                {
                    continue;
                }
                // The same instance appearing twice, for example listed and also the default, is
                // allowed; two different instances sharing a key are rejected.
                if ((object)selected != null && !object.ReferenceEquals(selected, candidate))
                {
                    throw new InvalidOperationException(
                        "Selected stable key has different runtime instances.");
                }
                selected = candidate;
            }
            if ((object)selected == null)
            {
                throw new InvalidOperationException("Selected loaded biome is unavailable.");
            }
            return selected;
        }
    }

    internal sealed class NativeRootBiomeContextInputs : IDisposable
    {
        /// <summary>
        /// Thrown by Capture when disposing a half-built owner also fails; the inner
        /// AggregateException holds the capture failure first and the cleanup failure second.
        /// </summary>
        internal sealed class ConstructionFailure : Exception
        {
            internal readonly NativeRootBiomeContextInputs CleanupOwner;

            internal ConstructionFailure(
                Exception original,
                Exception cleanup,
                NativeRootBiomeContextInputs owner)
                : base("Biome context construction cleanup requires retry through CleanupOwner.",
                    new AggregateException(original, cleanup))
            {
                // The caller can call Dispose on CleanupOwner again; reservations released before
                // the failure are not released twice.
                CleanupOwner = owner;
            }
        }

        /// <summary>
        /// Recorded when the instance is constructed, which is the capture thread; CheckThread
        /// compares against it.
        /// </summary>
        private readonly int _thread = 
            System.Threading.Thread.CurrentThread.ManagedThreadId;
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        private int _worldSeed;
        private VoxelPlay4.NativeStorageBudget _budget;
        /// <summary>
        /// Fixed 4096-byte reservation taken before construction and held until Dispose.
        /// </summary>
        private IDisposable _metadata;
        /// <summary>
        /// 64 KiB reservation held only while CaptureBiomeContext runs; Capture releases it on
        /// success, Dispose on failure.
        /// </summary>
        private IDisposable _scratch;
        /// <summary>
        /// Set at the start of Dispose so the instance rejects use even if Dispose stops partway;
        /// _closed is set only once Dispose completes.
        /// </summary>
        private bool _retiring;
        private bool _closed;
        /// <summary>
        /// The live zone array taken by reference; later checks require the environment to still
        /// hold this same array.
        /// </summary>
        private Array _biomeContextSource;
        private BiomeDefinition[] _biomeContextRoles;
        private BiomeDefinition _biomeContextDefault;
        private VoxelPlay4WorldGenerationPreset _biomeContextPreset;
        /// <summary>
        /// Values read from the zone array at capture, compared bitwise against fresh reads on
        /// every check.
        /// </summary>
        private BiomeContextEntry[] _biomeContextEntries;
        /// <summary>
        /// Zone copies without biome references, handed to native contexts.
        /// </summary>
        private VoxelFrozenUndergroundZone[] _biomeContextPortable;
        /// <summary>
        /// One fact per supplied biome-to-key mapping, in dictionary enumeration order.
        /// </summary>
        private BiomeContextFact[] _biomeContextFacts;
        private FieldInfo _biomeContextCache, _biomeContextYMin, _biomeContextYMax, _biomeContextWetMin;
        private FieldInfo _biomeContextWetMax, _biomeContextBiome, _biomeContextIndex;
        /// <summary>
        /// Reservation sized from the zone and biome counts during capture.
        /// </summary>
        private IDisposable _biomeContextRetained;
        private bool _biomeContextReady;
        private bool _biomeContextEnabled;

        /// <summary>
        /// Builds and validates an owner, transferring the metadata reservation into it. On any
        /// failure the partly built owner is disposed and the original exception is rethrown; if
        /// that disposal also fails, ConstructionFailure is thrown instead.
        /// </summary>
        internal static NativeRootBiomeContextInputs Capture(
            VoxelPlayEnvironment environment,
            VoxelPlay4WorldGenerationPreset preset,
            System.Collections.Generic.IReadOnlyDictionary<BiomeDefinition, ContentKey> keys,
            VoxelPlay4.NativeStorageBudget budget)
        {
            if (budget == null)
            {
                throw new ArgumentNullException("budget");
            }
            IDisposable metadata = budget.ReserveAuthorityProof(4096L);
            NativeRootBiomeContextInputs self = null;
            try
            {
                self = new NativeRootBiomeContextInputs
                {
                    _environment = environment,
                    _world = environment == null ? null : environment.world,
                    _budget = budget,
                    _metadata = metadata
                };
                // Ownership has moved to the instance, so the finally block must no longer release
                // it; before this point a failed construction leaves it to the finally block.
                metadata = null;
                self.RequireSource();
                // The seed is recorded once the source is confirmed; preset and keys are checked
                // only after that.
                self._worldSeed = self._world.seed;
                if (preset == null || keys == null)
                {
                    throw new ArgumentNullException();
                }
                self.CaptureBiomeContext(preset, keys);
                // Capture succeeded, so the capture-only scratch reservation is returned to the
                // budget.
                self._scratch.Dispose();
                self._scratch = null;
                return self;
            }
            catch (Exception original)
            {
                if (self != null)
                {
                    // Preserve the original failure. Cleanup failures are attached;
                    // the owner stays exposed so disposal can be retried.
                    try
                    {
                        self.Dispose();
                    }
                    catch (Exception cleanup)
                    {
                        throw new ConstructionFailure(original, cleanup, self);
                    }
                }
                // Rethrowing with a bare throw keeps the original stack trace after a successful
                // cleanup.
                throw;
            }
            finally
            {
                // Non-null only when construction failed before the reservation was handed to the
                // instance.
                if (metadata != null)
                {
                    metadata.Dispose();
                }
            }
        }

        private void CheckThread()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                throw new InvalidOperationException(
                    "Biome context owner belongs to its capture thread.");
            }
        }

        /// <summary>
        /// Used by every query; checks the thread before the lifecycle flags, so a wrong-thread
        /// call fails with InvalidOperationException even after disposal.
        /// </summary>
        private void RequireAlive()
        {
            CheckThread();
            if (_retiring || _closed)
            {
                throw new ObjectDisposedException("NativeRootBiomeContextInputs");
            }
        }

        /// <summary>
        /// Requires the environment to be initialized and still point to the captured world object,
        /// whose biome array must be non-null.
        /// </summary>
        private void RequireSource()
        {
            RequireAlive();
            if (_environment == null || !_environment.initialized || _world == null ||
                !object.ReferenceEquals(_environment.world, _world) ||
                _world.biomes == null)
            {
                RejectBiomeContext();
            }
        }

        /// <summary>
        /// Always throws; callers that need a return value follow it with an unreachable default.
        /// </summary>
        private static void RejectBiomeContext()
        {
            throw new InvalidOperationException(
                "Effective biome context is unavailable or changed.");
        }

        /// <summary>
        /// Resolves an instance field of any visibility and insists on the exact declared type, so
        /// a renamed or retyped field rejects the context rather than misreading it.
        /// </summary>
        private static FieldInfo BiomeContextField(Type owner, string name, Type expected)
        {
            FieldInfo field = owner.GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.FieldType != expected)
            {
                RejectBiomeContext();
            }
            return field;
        }

        private void CaptureBiomeContext(
            VoxelPlay4WorldGenerationPreset preset,
            System.Collections.Generic.IReadOnlyDictionary<BiomeDefinition, ContentKey> keys)
        {
            // Held until Capture releases it; if capture throws, Dispose releases it.
            _scratch = _budget.ReserveAuthorityProof(64L * 1024L);
            VoxelPlayEnvironment environment = _environment;
            // The private zone array is reached by reflection and accepted only as a
            // one-dimensional array of the expected struct with exactly six instance fields.
            _biomeContextCache = typeof(VoxelPlayEnvironment).GetField(
                "undergroundZones", BindingFlags.NonPublic |
                BindingFlags.Instance);
            if (_biomeContextCache == null ||
                !_biomeContextCache.FieldType.IsArray ||
                _biomeContextCache.FieldType.GetArrayRank() != 1)
            {
                RejectBiomeContext();
            }
            Type elementType = _biomeContextCache.FieldType.GetElementType();
            if (!elementType.IsValueType ||
                elementType.FullName != "VoxelPlay.VoxelPlayEnvironment+UndergroundZoneEntry" ||
                elementType.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance).Length != 6)
            {
                RejectBiomeContext();
            }
            _biomeContextYMin = BiomeContextField(elementType, "yMin", typeof(float));
            _biomeContextYMax = BiomeContextField(elementType, "yMax", typeof(float));
            _biomeContextWetMin = BiomeContextField(elementType, "moistureMin", typeof(float));
            _biomeContextWetMax = BiomeContextField(elementType, "moistureMax", typeof(float));
            _biomeContextBiome = BiomeContextField(elementType, "biome", typeof(BiomeDefinition));
            _biomeContextIndex = BiomeContextField(elementType, "biomeIndex", typeof(int));
            // Reading an array-typed field returns the array reference itself, which later
            // identity checks rely on.
            Array source = (Array)_biomeContextCache.GetValue(environment);
            if (source == null)
            {
                RejectBiomeContext();
            }
            // Caps are checked before retaining roles or materializing entries.
            if (source.Length > 4096 || keys.Count > 256)
            {
                RejectBiomeContext();
            }
            VoxelFrozenColumnInputs.RequireNativeBiomeEntryStorage<BiomeContextEntry>();
            // Example: 10 zones and 5 world biomes plus a default give 32768 + 1280 + 768 = 34816
            // bytes.
            long retainedBytes = 32L * 1024L + 128L * source.Length +
                128L * (environment.world.biomes.Length +
                    (environment.world.defaultBiome == null ? 0L : 1L));
            _biomeContextRetained = _budget.ReserveAuthorityProof(retainedBytes);
            _biomeContextSource = source;
            _biomeContextRoles = environment.world.biomes;
            _biomeContextDefault = environment.world.defaultBiome;
            _biomeContextPreset = preset;
            // Captures whether zones are active; ResolveBiomeContext ignores the zone table when
            // this is false.
            _biomeContextEnabled = environment.hasUndergroundZones;
            _biomeContextEntries = new BiomeContextEntry[source.Length];
            _biomeContextFacts = new BiomeContextFact[keys.Count];
            int factCount = 0;
            foreach (KeyValuePair<BiomeDefinition, ContentKey> mapping in keys)
            {
                // Each mapping needs a biome and a valid key, and no two biomes may share a key;
                // the scan of earlier facts is quadratic in the mapping count, bounded by the 256
                // cap.
                if (mapping.Key == null || !mapping.Value.IsValid)
                {
                    RejectBiomeContext();
                }
                for (int prior = 0; prior < factCount; prior++)
                {
                    if (_biomeContextFacts[prior].Key == mapping.Value &&
                        !object.ReferenceEquals(
                            _biomeContextFacts[prior].Biome,
                            mapping.Key))
                    {
                        RejectBiomeContext();
                    }
                }
                _biomeContextFacts[factCount++] = new BiomeContextFact
                {
                    Biome = mapping.Key,
                    Key = mapping.Value,
                    Tint = mapping.Key.terrainTintColor
                };
            }
            // Each read validates the entry and requires a fact for its biome, so a zone whose
            // biome lacks a supplied key fails capture.
            for (int index = 0; index < source.Length; index++)
            {
                _biomeContextEntries[index] = ReadBiomeContextEntry(source, index);
            }
            // Marks capture complete; if a later check throws, Capture disposes the instance,
            // which clears this flag.
            _biomeContextReady = true;
            // The first full check also confirms every fact still resolves through KeyFor with the
            // preset to its own key.
            CheckBiomeContextCore();
            // Construct the portable calibration before any later failure can be
            // observed. A second generation/source recheck proves both copies
            // describe the same live source.
            _biomeContextPortable = new VoxelFrozenUndergroundZone[_biomeContextEntries.Length];
            for (int index = 0; index < _biomeContextEntries.Length; index++)
            {
                BiomeContextEntry entry = _biomeContextEntries[index];
                // Each portable zone keeps the Y and moisture bounds and the biome index, but not
                // the biome object.
                _biomeContextPortable[index] = new VoxelFrozenUndergroundZone(
                    entry.YMin, entry.YMax,
                    entry.MoistureMin, entry.MoistureMax,
                    entry.Index);
            }
            CheckBiomeContextCore();
        }

        /// <summary>
        /// Reads one struct element, which Array.GetValue returns boxed, through the cached field
        /// handles, then checks it: all four bounds finite, the index inside the world biome array,
        /// and the biome the same object stored at that index.
        /// </summary>
        private BiomeContextEntry ReadBiomeContextEntry(Array source, int index)
        {
            object raw = source.GetValue(index);
            BiomeContextEntry entry = new BiomeContextEntry
            {
                YMin = (float)_biomeContextYMin.GetValue(raw),
                YMax = (float)_biomeContextYMax.GetValue(raw),
                MoistureMin = (float)_biomeContextWetMin.GetValue(raw),
                MoistureMax = (float)_biomeContextWetMax.GetValue(raw),
                Biome = (BiomeDefinition)_biomeContextBiome.GetValue(raw),
                Index = (int)_biomeContextIndex.GetValue(raw)
            };
            if (!BiomeContextFinite(entry.YMin) || !BiomeContextFinite(entry.YMax) ||
                !BiomeContextFinite(entry.MoistureMin) ||
                !BiomeContextFinite(entry.MoistureMax) || entry.Index < 0 ||
                entry.Index >= _biomeContextRoles.Length || entry.Biome == null ||
                !object.ReferenceEquals(_biomeContextRoles[entry.Index], entry.Biome))
            {
                RejectBiomeContext();
            }
            // Every entry's biome must have a captured key binding.
            BiomeContextFactFor(entry.Biome);
            return entry;
        }

        private static bool BiomeContextFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Compares bit patterns, so 0f and -0f count as different and a NaN equals only an
        /// identical NaN pattern.
        /// </summary>
        private static bool BiomeContextSameFloat(float a, float b)
        {
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }

        /// <summary>
        /// Linear search by reference identity; throws when the biome has no fact.
        /// </summary>
        private BiomeContextFact BiomeContextFactFor(BiomeDefinition biome)
        {
            for (int index = 0; index < _biomeContextFacts.Length; index++)
            {
                if (object.ReferenceEquals(_biomeContextFacts[index].Biome, biome))
                {
                    return _biomeContextFacts[index];
                }
            }
            RejectBiomeContext();
            return default(BiomeContextFact);
        }

        /// <summary>
        /// Returns the first fact with an equal key; capture rejects two biomes sharing a key, so
        /// the match is unique.
        /// </summary>
        private BiomeContextFact BiomeContextFactFor(ContentKey key)
        {
            for (int index = 0; index < _biomeContextFacts.Length; index++)
            {
                if (_biomeContextFacts[index].Key == key)
                {
                    return _biomeContextFacts[index];
                }
            }
            RejectBiomeContext();
            return default(BiomeContextFact);
        }

        /// <summary>
        /// The cheap source and completion checks come first; the full re-read runs only once they
        /// pass.
        /// </summary>
        internal void RequireCurrent()
        {
            RequireSource();
            if (!_biomeContextReady)
            {
                throw new InvalidOperationException(
                    "Biome context capture is not complete.");
            }
            // Transient reservation for the validation pass.
            using (_budget.ReserveAuthorityProof(64L * 1024L))
            {
                CheckBiomeContextCore();
            }
        }

        /// <summary>
        /// Returns a context built from the captured enable flag, seed and portable zones after
        /// proving the live source still matches; the hash must be non-empty.
        /// </summary>
        internal VoxelFrozenNativeBiomeContext CreateBorrowedNativeContext(
            string seedContextHash)
        {
            RequireCurrent();
            if (string.IsNullOrEmpty(seedContextHash))
            {
                throw new ArgumentException("Seed context hash is required.",
                    "seedContextHash");
            }
            return new VoxelFrozenNativeBiomeContext(
                _biomeContextEnabled,
                _worldSeed,
                seedContextHash,
                _biomeContextPortable);
        }

        /// <summary>
        /// Compares the live zone array, biome array and default biome by identity with the
        /// captured references, plus the seed, zone flag and length. Then re-resolves each fact's
        /// key through KeyFor with the captured preset against the global registry and compares its
        /// tint, and finally re-reads and re-validates every zone entry. Any difference throws, so
        /// in-place edits to zone elements or biome tints are detected, not only replaced arrays.
        /// </summary>
        private void CheckBiomeContextCore()
        {
            RequireSource();
            VoxelPlayEnvironment environment = _environment;
            if (_world.seed != _worldSeed ||
                !object.ReferenceEquals(_biomeContextCache.GetValue(environment), _biomeContextSource) ||
                environment.hasUndergroundZones != _biomeContextEnabled ||
                !object.ReferenceEquals(environment.world.biomes, _biomeContextRoles) ||
                !object.ReferenceEquals(environment.world.defaultBiome, _biomeContextDefault) ||
                _biomeContextSource.Length != _biomeContextEntries.Length)
            {
                RejectBiomeContext();
            }
            for (int factIndex = 0; factIndex < _biomeContextFacts.Length; factIndex++)
            {
                BiomeContextFact fact = _biomeContextFacts[factIndex];
                if (fact.Biome == null ||
                    NativeRootBiomeBinding.KeyFor(fact.Biome, _biomeContextPreset) != fact.Key ||
                    !fact.Biome.terrainTintColor.Equals(fact.Tint))
                {
                    RejectBiomeContext();
                }
            }
            for (int index = 0; index < _biomeContextEntries.Length; index++)
            {
                BiomeContextEntry captured = _biomeContextEntries[index];
                BiomeContextEntry current = ReadBiomeContextEntry(_biomeContextSource, index);
                if (!BiomeContextSameFloat(current.YMin, captured.YMin) ||
                    !BiomeContextSameFloat(current.YMax, captured.YMax) ||
                    !BiomeContextSameFloat(current.MoistureMin, captured.MoistureMin) ||
                    !BiomeContextSameFloat(current.MoistureMax, captured.MoistureMax) ||
                    !object.ReferenceEquals(current.Biome, captured.Biome) ||
                    current.Index != captured.Index)
                {
                    RejectBiomeContext();
                }
            }
        }

        /// <summary>
        /// Returns the captured biome object for a key after revalidation; throws if no fact has
        /// that key.
        /// </summary>
        internal BiomeDefinition BorrowBiomeForKey(ContentKey key)
        {
            RequireCurrent();
            return BiomeContextFactFor(key).Biome;
        }

        /// <summary>
        /// Produces the primary key, transition key, zone index and tint for a column at a
        /// generator height.
        /// </summary>
        internal NativeRootPostInitFullColumnQuery.BiomeContext ResolveBiomeContext(
            VoxelFrozenColumnProvider.FullColumn column,
            float generatorY,
            bool tintEnabled)
        {
            RequireCurrent();
            if (!BiomeContextFinite(generatorY))
            {
                throw new ArgumentOutOfRangeException("generatorY");
            }
            ContentKey primary = column.PrimaryBiome;
            // A column with no valid primary key falls back to the default biome's captured key,
            // which must have a fact.
            if (!primary.IsValid && (object)_biomeContextDefault != null)
            {
                primary = BiomeContextFactFor(_biomeContextDefault).Key;
            }
            // With neither a primary key nor a default biome, the result has empty keys, zone
            // index -1, tint disabled regardless of tintEnabled, and opaque white.
            if (!primary.IsValid)
            {
                return new NativeRootPostInitFullColumnQuery.BiomeContext(
                    column,
                    default(ContentKey),
                    default(ContentKey),
                    -1,
                    false,
                    new UnityEngine.Color32(255, 255, 255, 255));
            }
            UnityEngine.Color32 tint = BiomeContextFactFor(primary).Tint;
            // Linear blend of red, green and blue toward the secondary tint; alpha stays the
            // primary's. Example: primary red 200, secondary red 101, weight 0.25 gives 200 + (-99
            // * 0.25) = 175.25, truncated to 175.
            if (column.BiomeMixingWeight > 0f && column.SecondaryBiome.IsValid)
            {
                UnityEngine.Color32 secondary = BiomeContextFactFor(column.SecondaryBiome).Tint;
                tint.r = (byte)(tint.r +
                    (secondary.r - tint.r) * column.BiomeMixingWeight);
                tint.g = (byte)(tint.g +
                    (secondary.g - tint.g) * column.BiomeMixingWeight);
                tint.b = (byte)(tint.b +
                    (secondary.b - tint.b) * column.BiomeMixingWeight);
            }
            ContentKey transition = primary;
            int zoneIndex = -1;
            // The first zone in captured order whose inclusive Y and moisture ranges contain the
            // point wins; its biome's key becomes the transition key and its biome index the zone
            // index. Example: generatorY 12 and moisture 0.4 match a zone with Y -50..20 and
            // moisture 0.3..0.6; with no match the transition stays the primary key and the index
            // stays -1.
            if (_biomeContextEnabled)
            {
                foreach (BiomeContextEntry entry in _biomeContextEntries)
                {
                    if (generatorY >= entry.YMin && generatorY <= entry.YMax &&
                        column.Moisture >= entry.MoistureMin &&
                        column.Moisture <= entry.MoistureMax)
                    {
                        transition = BiomeContextFactFor(entry.Biome).Key;
                        zoneIndex = entry.Index;
                        break;
                    }
                }
            }
            return new NativeRootPostInitFullColumnQuery.BiomeContext(
                column,
                primary,
                transition,
                zoneIndex,
                tintEnabled,
                tint);
        }

        /// <summary>
        /// Must run on the capture thread and may be called repeatedly; after a completed call it
        /// returns at once.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (_closed)
            {
                return;
            }
            // Set before anything else so a failure below still leaves the instance unusable while
            // allowing a retry.
            _retiring = true;
            if (_biomeContextPortable != null)
            {
                Array.Clear(_biomeContextPortable, 0,
                    _biomeContextPortable.Length);
                _biomeContextPortable = null;
            }
            if (_biomeContextEntries != null)
            {
                Array.Clear(_biomeContextEntries, 0,
                    _biomeContextEntries.Length);
            }
            if (_biomeContextFacts != null)
            {
                Array.Clear(_biomeContextFacts, 0,
                    _biomeContextFacts.Length);
            }
            _biomeContextEntries = null;
            _biomeContextFacts = null;
            _biomeContextSource = null;
            _biomeContextRoles = null;
            _biomeContextDefault = null;
            _biomeContextPreset = null;
            _biomeContextReady = false;
            _biomeContextCache = _biomeContextYMin = _biomeContextYMax = _biomeContextWetMin =
                _biomeContextWetMax = _biomeContextBiome = _biomeContextIndex = null;
            _environment = null;
            _world = null;
            // Each reservation is cleared only after its own Dispose returns, so a retry after a
            // throw resumes at the reservation that failed and skips the ones already released.
            if (_biomeContextRetained != null)
            {
                _biomeContextRetained.Dispose();
                _biomeContextRetained = null;
            }
            if (_scratch != null)
            {
                _scratch.Dispose();
                _scratch = null;
            }
            if (_metadata != null)
            {
                _metadata.Dispose();
                _metadata = null;
            }
            _budget = null;
            // Reached only when every reservation has been released.
            _closed = true;
        }

        /// <summary>
        /// Mirrors the six reflected fields of one zone element; Index is the biome's position in
        /// the world biome array.
        /// </summary>
        private struct BiomeContextEntry
        {
            internal float YMin;
            internal float YMax;
            internal float MoistureMin;
            internal float MoistureMax;
            internal BiomeDefinition Biome;
            internal int Index;
        }

        /// <summary>
        /// Snapshot of one key mapping, including the tint at capture, later compared to detect
        /// change.
        /// </summary>
        private struct BiomeContextFact
        {
            internal BiomeDefinition Biome;
            internal ContentKey Key;
            internal UnityEngine.Color32 Tint;
        }
    }
}
