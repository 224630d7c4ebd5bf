/*
 * Owns a frozen full-column copy of the initialized VoxelPlay terrain generator together with
 * biome context inputs, read through deadline- and budget-bounded queries on the capturing thread.
 * CaptureCore picks a plain, caves or height-cache variant and captures numeric, seed and biome
 * context inputs. It records the caller context (biome tinting, transition width, history cursor),
 * freezes a snapshot and wraps it in a column provider. Each query marks the owner busy, reserves
 * 1 MiB and brackets one provider read with deadline checks and a RequireLive that compares every
 * captured input with its live source. Failed construction and failed cleanup keep their cleanup
 * owners in fields so Dispose can release or retry them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Borrowed, bounded content operands; caller still returns owned water data explicitly.
    internal sealed class NativeRootPostInitFullColumnQuery : IDisposable
    {
        /// <summary>
        /// Raised when construction failed and the cleanup Dispose also threw. The inner
        /// AggregateException holds both exceptions, and CleanupOwner is the partly disposed
        /// instance, whose Dispose can be called again.
        /// </summary>
        internal sealed class ConstructionFailure : Exception
        {
            internal readonly IDisposable CleanupOwner;

            internal ConstructionFailure(
                Exception original, Exception cleanup, IDisposable owner)
                : base("Full-column construction cleanup requires retry through CleanupOwner.",
                    new AggregateException(original, cleanup))
            {
                CleanupOwner = owner;
            }
        }

        internal readonly struct BiomeContext
        {
            public readonly VoxelFrozenColumnProvider.FullColumn Column;
            public readonly ContentKey SurfaceBiome;
            public readonly ContentKey UndergroundBiome;
            public readonly int UndergroundBiomeIndex;
            public readonly bool ApplySurfaceTint;
            public readonly Color32 SurfaceTint;
            internal BiomeContext(
                VoxelFrozenColumnProvider.FullColumn column,
                ContentKey surface,
                ContentKey underground,
                int ordinal,
                bool tint,
                Color32 color)
            {
                Column = column;
                SurfaceBiome = surface;
                UndergroundBiome = underground;
                UndergroundBiomeIndex = ordinal;
                ApplySurfaceTint = tint;
                SurfaceTint = color;
            }
        }

        /// <summary>
        /// Immutable row for one column's water outcome. The projection supplies generator chunk,
        /// voxel and bedrock positions, the operands supply shore and bedrock keys, and omitted
        /// optionals stay null or default.
        /// </summary>
        internal readonly struct WaterDecision
        {
            public readonly WaterColumnState State;
            public readonly VoxelFrozenColumnProvider.FullColumn? Column;
            public readonly BiomeContext? Biomes;
            public readonly double GeneratorChunkMinY;
            public readonly int GeneratorVoxelY;
            public readonly int? GeneratorWaterLevel;
            public readonly int? GeneratorGroundLevel;
            public readonly int? NativeBedrockTerminationIndex;
            public readonly int? InitialPaintLocalY;
            public readonly int? LayeredProjectedBedrockLocalY;
            public readonly ContentKey EffectiveWaterKey;
            public readonly ContentKey ShoreKey;
            public readonly ContentKey BedrockKey;
            public readonly HoleOutcome HoleOutcome;
            public readonly HoleReason HoleReason;
            public readonly int? AquiferLevel;
            internal WaterDecision(
                WaterColumnState state,
                VoxelFrozenWaterDecisions.Projection projection,
                NativeRootBiomeMaterialInputs.WaterOperands operands,
                VoxelFrozenColumnProvider.FullColumn? column = null,
                BiomeContext? biomes = null,
                int? water = null,
                int? ground = null,
                int? initial = null,
                ContentKey effective = default(ContentKey),
                VoxelFrozenWaterDecisions.HoleResult? hole = null)
            {
                State = state;
                Column = column;
                Biomes = biomes;
                GeneratorChunkMinY = projection.GeneratorChunkMinY;
                GeneratorVoxelY = projection.GeneratorVoxelY;
                GeneratorWaterLevel = water;
                GeneratorGroundLevel = ground;
                NativeBedrockTerminationIndex =
                    projection.NativeBedrockTerminationIndex;
                InitialPaintLocalY = initial;
                LayeredProjectedBedrockLocalY =
                    projection.LayeredProjectedBedrockLocalY;
                EffectiveWaterKey = effective;
                ShoreKey = operands.Shore;
                BedrockKey = operands.Bedrock;
                // The water decision's hole values carry the same names as the row's, which adds
                // the not-evaluated members, so they convert by name.
                HoleOutcome = hole.HasValue
                    ? (HoleOutcome)Enum.Parse(typeof(HoleOutcome), hole.Value.Outcome.ToString())
                    : HoleOutcome.DisabledByLayout;
                // Without a hole result the row reads DisabledByLayout and NotEvaluated with no
                // aquifer level; a name missing from the target enum makes Enum.Parse throw
                // ArgumentException.
                HoleReason = hole.HasValue
                    ? (HoleReason)Enum.Parse(typeof(HoleReason), hole.Value.Reason.ToString())
                    : HoleReason.NotEvaluated;
                AquiferLevel = hole.HasValue ? hole.Value.AquiferLevel : null;
            }
        }

        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// May hold a construction failure's cleanup owner rather than complete inputs; RequireLive
        /// checks it only when it is non-null.
        /// </summary>
        private NativeRootBiomeContextInputs _biomeContextInputs;
        /// <summary>
        /// Checked by RequireLive when present. If its Dispose throws, the reference is kept and
        /// _waterCleanupPending blocks new queries until a retry succeeds.
        /// </summary>
        private NativeRootBiomeMaterialInputs _waterFence;
        private bool _waterCleanupPending;

        private IxdeZaOfflineCompositionRoot _root;
        /// <summary>
        /// Context callback from the root, run on every liveness check; any exception it throws
        /// propagates out of the query.
        /// </summary>
        private Action _context;
        private NativeRootColumnInputs _numeric;
        private NativeRootSeedInputs _seed;
        private VoxelFrozenColumnInputs _snapshot;
        private VoxelFrozenColumnProvider.InitializedFullColumn _provider;
        private IDisposable _providerCleanup;
        private NativeStorageBudget _budget;
        private NativeDeadline _deadline;
        private IDisposable _retained;
        private IDisposable _scratch;
        /// <summary>
        /// Registry reference seen at height-cache capture; RequireLive throws if the world
        /// selection now returns a different object.
        /// </summary>
        private VoxelPlay4WorldContentRegistry _heightRegistry;
        /// <summary>
        /// Set at the start of Dispose for height-cache owners, so every later liveness check fails
        /// even if teardown throws midway.
        /// </summary>
        private bool _heightRetiring;
        private bool _tint;
        private float _width;
        /// <summary>
        /// History cursor value, captured only when tinting is off; null means the cursor is not
        /// compared.
        /// </summary>
        private int? _cursor;
        private bool _closed;
        private bool _busy;
        /// <summary>
        /// Set just before CaptureCore returns the owner; Dispose then requires the root's detached
        /// window instead of the worker check.
        /// </summary>
        private bool _returned;

        /// <summary>
        /// If construction fails, the partial inputs come back as the failure's cleanup owner and
        /// are stored so Dispose releases them before the exception continues.
        /// </summary>
        private void CaptureBiomeContext(
            VoxelPlay4WorldGenerationPreset preset,
            Dictionary<BiomeDefinition, ContentKey> keys)
        {
            try
            {
                _biomeContextInputs = NativeRootBiomeContextInputs.Capture(
                    _root.Environment, preset, keys, _budget);
            }
            catch (NativeRootBiomeContextInputs.ConstructionFailure failure)
            {
                _biomeContextInputs = failure.CleanupOwner;
                throw;
            }
        }

        private void RequireBiomeContextCurrent()
        {
            if (_biomeContextInputs != null) _biomeContextInputs.RequireCurrent();
        }

        private static bool BiomeContextFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Resolves the surface and underground biomes for one column at generatorY, using the same
        /// busy flag, 1 MiB reservation and deadline brackets as Sample.
        /// </summary>
        internal BiomeContext SampleBiomeContext(
            int x,
            int z,
            float generatorY)
        {
            BeginQuery();
            try
            {
                using (_budget.ReserveAuthorityProof(1048576L))
                {
                    CheckDeadline();
                    // This check comes after the deadline check, so an expired deadline is
                    // reported ahead of a NaN or infinite height.
                    if (!BiomeContextFinite(generatorY))
                        throw new ArgumentOutOfRangeException("generatorY");
                    BiomeContext result;
                    try
                    {
                        result = _biomeContextInputs.ResolveBiomeContext(
                            _provider.Read(x, z), generatorY, _tint);
                    }
                    finally { RequireLive(); }
                    CheckDeadline();
                    return result;
                }
            }
            finally { _busy = false; }
        }

        private void DisposeBiomeContext()
        {
            if (_biomeContextInputs != null)
            {
                _biomeContextInputs.Dispose();
                _biomeContextInputs = null;
            }
        }

        /// <summary>
        /// Entry guard for queries; the caller must reset _busy in a finally, as both samplers do.
        /// Pending water cleanup keeps the owner unusable.
        /// </summary>
        private void BeginQuery()
        {
            CheckThread();
            if (_closed)
                throw new ObjectDisposedException(
                    "NativeRootPostInitFullColumnQuery");
            if (_busy || _waterCleanupPending)
                throw new InvalidOperationException(
                    "Full-column owner is busy or retains failed water cleanup.");
            _busy = true;
        }

        /// <summary>
        /// Clears the fence only after its Dispose succeeds. A throw leaves it in place and flags
        /// pending cleanup, so a later Dispose retries it.
        /// </summary>
        private void DisposeWaterFence()
        {
            if (_waterFence == null) return;
            try { _waterFence.Dispose(); }
            catch
            {
                _waterCleanupPending = true;
                throw;
            }
            _waterFence = null;
            _waterCleanupPending = false;
        }

        /// <summary>
        /// Same bracket as Sample around one provider read, but without taking the busy flag or a
        /// reservation.
        /// </summary>
        private VoxelFrozenColumnProvider.FullColumn ReadWaterColumn(int x, int z)
        {
            CheckDeadline();
            VoxelFrozenColumnProvider.FullColumn result;
            try { result = _provider.Read(x, z); }
            finally { RequireLive(); }
            CheckDeadline();
            return result;
        }

        internal static NativeRootPostInitFullColumnQuery Capture(
            IxdeZaOfflineCompositionRoot root,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        { return CaptureCore(root, budget, deadline, false, false); }

        internal static NativeRootPostInitFullColumnQuery CaptureWithCaves(
            IxdeZaOfflineCompositionRoot root,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        { return CaptureCore(root, budget, deadline, true, false); }

        internal static NativeRootPostInitFullColumnQuery CaptureWithHeightCache(
            IxdeZaOfflineCompositionRoot root,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        { return CaptureCore(root, budget, deadline, false, true); }

        /// <summary>
        /// If both flags were set, the height-cache path would win because captureHeight is tested
        /// first; the three Capture entry points never set both.
        /// </summary>
        private static NativeRootPostInitFullColumnQuery CaptureCore(
            IxdeZaOfflineCompositionRoot root,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            bool captureCaves,
            bool captureHeight)
        {
            if (root == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            // The root must be in its detached full-column window before anything is captured;
            // RequireLive repeats this check on every query.
            root.RequireDetachedFullColumnWindow();
            NativeRootPostInitFullColumnQuery result =
                new NativeRootPostInitFullColumnQuery
                {
                    _root = root,
                    _budget = budget,
                    _deadline = deadline,
                };
            try
            {
                Action context;
                VoxelPlay4WorldGenerationPreset preset;
                FrozenContentRegistry registry;
                root.GetFullColumnContext(out context, out preset, out registry);
                result._context = context;
                VoxelPlayEnvironment environment = root.Environment;
                try
                {
                    // The registry reference is fixed here, so the numeric inputs and later
                    // liveness checks use the same object.
                    if (captureHeight)
                        result._heightRegistry = IxdeZaWorldSelection
                            .WorldContentRegistry;
                    result._numeric = captureHeight
                        ? NativeRootColumnInputs.CaptureWithHeightCache(
                        environment, preset,
                        result._heightRegistry, registry, budget, deadline)
                        : captureCaves
                        ? NativeRootColumnInputs.CaptureWithCaves(
                        environment, preset,
                        IxdeZaWorldSelection.WorldContentRegistry,
                        registry, budget)
                        : NativeRootColumnInputs.Capture(
                        environment, preset,
                        IxdeZaWorldSelection.WorldContentRegistry,
                        registry, budget);
                }
                catch (NativeRootColumnInputs.ConstructionFailure failure)
                {
                    // Keeps the partial inputs so the outer catch's Dispose releases them.
                    result._numeric = failure.CleanupOwner;
                    throw;
                }
                result._seed = NativeRootSeedInputs.Capture(
                    environment, (uint)environment.world.seed, budget);
                result._tint = environment.enableBiomeTinting;
                result._width = environment.biomeTransitionWidth;
                // With tinting on, the cursor stays null and RequireLive skips it; with tinting
                // off, its current static value is recorded for comparison.
                result._cursor = result._tint
                    ? null
                    : (int?)VoxelFrozenColumnInputs.BiomeHistoryCursor.GetValue(null);
                TerrainDefaultGenerator generator =
                    (TerrainDefaultGenerator)environment.world.terrainGenerator;
                // The retained size comes from the numeric inputs in the caves variant and from
                // the generator and world otherwise; the caves copy below receives the same
                // estimate.
                long estimate = captureCaves
                    ? result._numeric.InitializedFullColumnWithCavesRetainedBytes()
                    : VoxelFrozenColumnInputs.InitializedFullColumnRetainedBytes(
                    generator, environment.world);
                result._retained = budget.ReserveAuthorityProof(estimate);
                // Unlike NativeRootPostInitColumnQuery's creation scratch, this 1 MiB scratch is
                // held until Dispose.
                result._scratch = budget.ReserveAuthorityProof(1048576L);
                result.CheckDeadline();
                Dictionary<BiomeDefinition, ContentKey> biomeKeys =
                    new Dictionary<BiomeDefinition, ContentKey>();
                // Every biome slot and the default biome get one key each. Bind throws on a null
                // slot and skips a biome already bound, so a default biome also listed in the
                // array is keyed once.
                for (int index = 0;
                     index < environment.world.biomes.Length;
                     index++)
                    result.Bind(
                        environment.world.biomes[index], preset, biomeKeys);
                if (environment.world.defaultBiome != null)
                    result.Bind(
                        environment.world.defaultBiome, preset, biomeKeys);
                result.CaptureBiomeContext(preset, biomeKeys);
                result.CheckDeadline();
                result.RequireBiomeContextCurrent();
                // Built from the biome context inputs and the seed's context hash. Dispose closes
                // the snapshot's native biome context before disposing those inputs.
                VoxelFrozenNativeBiomeContext nativeBiomeContext =
                    result._biomeContextInputs.CreateBorrowedNativeContext(
                        result._seed.ContextHash);
                if (captureCaves)
                    result._numeric.CopyInitializedFullColumnWithCaves(
                        result._tint, result._width, result._cursor, biomeKeys,
                        nativeBiomeContext,
                        estimate, out result._snapshot);
                else result._snapshot =
                    VoxelFrozenColumnInputs.CaptureInitializedFullColumn(
                        generator, environment.world, result._tint,
                        result._width, result._cursor, biomeKeys,
                        result._numeric.Digest, nativeBiomeContext);
                result.RequireBiomeContextCurrent();
                result.CheckDeadline();
                try
                {
                    result._provider =
                        new VoxelFrozenColumnProvider.InitializedFullColumn(
                            result._snapshot);
                }
                catch (VoxelFrozenColumnProvider.FullColumnConstructionFailure failure)
                {
                    // Keeps the provider's cleanup owner so Dispose disposes it before anything
                    // else.
                    result._providerCleanup = failure.CleanupOwner;
                    throw;
                }
                result.CheckDeadline();
                // Marked as published only after the last deadline check; before this, Dispose
                // treats the owner as unpublished.
                result._returned = true;
                return result;
            }
            catch (Exception original)
            {
                // If cleanup succeeds, the original exception is rethrown. If cleanup throws, both
                // exceptions are wrapped and the instance is handed back for another Dispose,
                // which resumes because _closed is still false.
                try { result.Dispose(); }
                catch (Exception cleanup)
                {
                    throw new ConstructionFailure(original, cleanup, result);
                }
                throw;
            }
        }

        private void Bind(
            BiomeDefinition biome,
            VoxelPlay4WorldGenerationPreset preset,
            Dictionary<BiomeDefinition, ContentKey> keys)
        {
            if (biome == null)
                throw new InvalidOperationException(
                    "Null full-column biome slot.");
            // Duplicates are skipped rather than rekeyed, so Dictionary.Add never sees an existing
            // key.
            if (keys.ContainsKey(biome)) return;
            ContentKey key = NativeRootBiomeBinding.KeyFor(biome, preset);
            keys.Add(biome, key);
        }

        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException(
                    "Full-column owner belongs to its capture thread.");
        }

        /// <summary>
        /// Validates the whole captured context: thread, open state, detached window, root
        /// callback, height registry identity, numeric and seed inputs, tint settings, biome
        /// context and water fence. Any mismatch throws.
        /// </summary>
        private void RequireLive()
        {
            CheckThread();
            if (_closed || _heightRetiring)
                throw new ObjectDisposedException(
                    "NativeRootPostInitFullColumnQuery");
            _root.RequireDetachedFullColumnWindow();
            _context();
            if (_heightRegistry != null &&
                !ReferenceEquals(
                    _heightRegistry, IxdeZaWorldSelection.WorldContentRegistry))
                throw new InvalidOperationException(
                    "Full-column height-cache registry changed.");
            _numeric.RequireCurrent();
            _seed.RequireCurrent();
            VoxelPlayEnvironment environment = _root.Environment;
            // Width is compared by bit pattern, so 0.0 against -0.0 counts as changed while a NaN
            // with identical bits does not; the cursor is compared only if it was captured.
            if (environment.enableBiomeTinting != _tint ||
                BitConverter.SingleToInt32Bits(
                environment.biomeTransitionWidth) !=
                    BitConverter.SingleToInt32Bits(_width) ||
                (_cursor.HasValue && (int)VoxelFrozenColumnInputs.BiomeHistoryCursor
                .GetValue(null) != _cursor.Value))
                throw new InvalidOperationException(
                    "Full-column caller context changed.");
            RequireBiomeContextCurrent();
            if (_waterFence != null) _waterFence.RequireCurrent();
        }

        /// <summary>
        /// The second liveness check runs in a finally, so a changed context is reported even if
        /// reading the deadline throws, and always ahead of a timeout.
        /// </summary>
        private void CheckDeadline()
        {
            RequireLive();
            bool expired;
            try { expired = _deadline.IsExpired; }
            finally { RequireLive(); }
            if (expired)
                throw new TimeoutException(
                    "Original full-column deadline expired.");
        }

        /// <summary>
        /// Returns one full column after the busy guard, a 1 MiB reservation for the call, a
        /// deadline check, the provider read, a liveness recheck in a finally and a closing
        /// deadline check.
        /// </summary>
        internal VoxelFrozenColumnProvider.FullColumn Sample(int x, int z)
        {
            BeginQuery();
            try
            {
                using (_budget.ReserveAuthorityProof(1048576L))
                {
                    CheckDeadline();
                    VoxelFrozenColumnProvider.FullColumn result;
                    try { result = _provider.Read(x, z); }
                    finally { RequireLive(); }
                    CheckDeadline();
                    return result;
                }
            }
            finally { _busy = false; }
        }

        public void Dispose()
        {
            CheckThread();
            // Returns at once when already closed. _closed is set only after every step succeeds,
            // so a Dispose that threw can be repeated and resumes with the fields not yet cleared.
            if (_closed) return;
            if (_busy) throw new InvalidOperationException("Full-column owner is busy.");
            // A published owner needs the root's detached window; an unpublished one from failed
            // construction must not have a provider worker running.
            if (_returned) _root.RequireDetachedFullColumnWindow();
            else if (_provider != null && _provider.WorkerStarted)
                throw new InvalidOperationException(
                    "Unpublished full-column owner unexpectedly started a worker.");
            if (_heightRegistry != null)
            {
                _heightRetiring = true;
                _heightRegistry = null;
            }
            if (_providerCleanup != null) _providerCleanup.Dispose();
            _providerCleanup = null;
            if (_provider != null) _provider.Dispose();
            _provider = null;
            // The snapshot's native biome context and captured caves are closed before the biome
            // context inputs are disposed.
            if (_snapshot != null) _snapshot.CloseNativeBiomeContext();
            if (_snapshot != null) _snapshot.CloseCapturedCaves();
            _snapshot = null;
            // A failing water fence stops Dispose here with _closed still false, leaving the later
            // fields for the retry.
            DisposeWaterFence();
            DisposeBiomeContext();
            if (_scratch != null) _scratch.Dispose();
            _scratch = null;
            if (_seed != null) _seed.Dispose();
            _seed = null;
            if (_numeric != null) _numeric.Dispose();
            _numeric = null;
            _heightRegistry = null;
            // The retained reservation is returned last, after every structure it was sized for.
            if (_retained != null) _retained.Dispose();
            _retained = null;
            _closed = true;
        }
    }
}
