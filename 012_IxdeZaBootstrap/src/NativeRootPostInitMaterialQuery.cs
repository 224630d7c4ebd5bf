/*
 * Builds a frozen copy of one biome's material selection on the root's thread and frame, then
 * serves position samples from it. The Capture variants differ only in three flags that choose the
 * sky, strata or ore-band paths through CaptureCore. CaptureCore resolves the key, captures
 * material and seed inputs, reserves budget and copies the snapshot. Every construction step and
 * every sample rechecks thread, frame, root window, context, biome identity and input currency
 * before and after touching the snapshot, and checks the deadline around it. The query owns its
 * budget reservations and captured inputs, and Dispose releases them; Dispose refuses a busy
 * query.
 */
using System;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds one root-owned material replay. Every sample reproves the original
    /// state before reading its one defensive snapshot.
    /// </summary>
    internal sealed class NativeRootPostInitMaterialQuery : IDisposable
    {
        /// <summary>
        /// Field initializers record the thread and Unity frame at construction. RequireLive
        /// rejects any other thread or any later frame, so a query is usable at most within the
        /// frame it was captured in.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        private IxdeZaOfflineCompositionRoot _root;
        private Action _context;
        private VoxelPlay4WorldGenerationPreset _preset;
        private ContentKey _key;
        private VoxelPlay.BiomeDefinition _biome;
        private NativeRootBiomeMaterialInputs _material;
        private NativeRootSeedInputs _seed;
        private VoxelFrozenBiomeMaterialSelection _snapshot;
        private NativeStorageBudget _budget;
        private NativeDeadline _deadline;
        private IDisposable _retained;
        private IDisposable _creation;
        /// <summary>
        /// Counts accepted BeginSample calls. The 257th call throws, so a query serves at most 256
        /// samples, and failed samples still count.
        /// </summary>
        private int _attempts;
        private bool _closed;
        /// <summary>
        /// Stays set throughout construction and each sample, so a nested Sample or Dispose throws
        /// instead of running against half-built or in-use state.
        /// </summary>
        private bool _busy;
        private bool _disposing;

        internal static NativeRootPostInitMaterialQuery Capture(
            IxdeZaOfflineCompositionRoot root,
            ContentKey selected,
            NativeStorageBudget budget,
            NativeDeadline deadline) =>
            CaptureCore(root, selected, budget, deadline, false, false, false);

        internal static NativeRootPostInitMaterialQuery CaptureWithStrata(
            IxdeZaOfflineCompositionRoot root,
            ContentKey selected,
            NativeStorageBudget budget,
            NativeDeadline deadline) =>
            CaptureCore(root, selected, budget, deadline, true, false, false);

        /// <summary>
        /// Passes captureStrata as well as captureOreBands. The fence is therefore captured with
        /// strata, while byte sizing and copying take the ore-band path.
        /// </summary>
        internal static NativeRootPostInitMaterialQuery CaptureWithStrataOreBands(
            IxdeZaOfflineCompositionRoot root,
            ContentKey selected,
            NativeStorageBudget budget,
            NativeDeadline deadline) =>
            CaptureCore(root, selected, budget, deadline, true, true, false);

        internal static NativeRootPostInitMaterialQuery CaptureWithSky(
            IxdeZaOfflineCompositionRoot root,
            ContentKey selected,
            NativeStorageBudget budget,
            NativeDeadline deadline) =>
            CaptureCore(root, selected, budget, deadline, false, false, true);

        private static NativeRootPostInitMaterialQuery CaptureCore(
            IxdeZaOfflineCompositionRoot root,
            ContentKey selected,
            NativeStorageBudget budget,
            NativeDeadline deadline,
            bool captureStrata,
            bool captureOreBands,
            bool captureSky)
        {
            // These checks run before the query object exists, so nothing needs releasing when
            // they fail. The window check also runs before any reservation is taken.
            if (root == null || budget == null || deadline == null) throw new ArgumentNullException();
            root.RequireDetachedFullColumnWindow();
            NativeRootPostInitMaterialQuery query = new NativeRootPostInitMaterialQuery
            {
                _root = root,
                _key = selected,
                _budget = budget,
                _deadline = deadline,
                _busy = true
            };
            try
            {
                root.GetFullColumnContext(out query._context, out query._preset,
                    out FrozenContentRegistry registry);
                // The key must resolve in the frozen registry and name a Biome declaration. Any
                // other kind is rejected before material capture begins.
                if (!registry.TryResolve(query._key, out ContentHandle handle) ||
                    registry.GetDeclaration(handle).Kind != ContentKind.Biome)
                {
                    throw new InvalidOperationException(
                        "Selected material query key must be a frozen Biome declaration.");
                }
                query._biome = NativeRootBiomeBinding.Selected(
                    root.Environment.world, selected, query._preset);
                try
                {
                    // Sky wins over strata: captureSky picks the sky fence even when strata was
                    // also requested. Only with both flags false is the plain fence captured.
                    query._material = captureSky
                        ? root.CaptureSelectedMaterialFenceWithSky(
                            budget, registry, query._preset.SkyIslands)
                        : captureStrata
                        ? root.CaptureSelectedMaterialFenceWithStrata(
                            budget, registry, query._preset.Strata)
                        : root.CaptureSelectedMaterialFence(budget, registry);
                }
                catch (NativeRootBiomeMaterialInputs.ConstructionFailure failure)
                {
                    // Keep the cleanup-capable source even when typed selected construction
                    // rejects.
                    query._material = failure.CleanupOwner;
                    throw;
                }
                // The int world seed is cast to uint, so in the default unchecked context a
                // negative seed such as -1 is passed as 4294967295.
                query._seed = NativeRootSeedInputs.Capture(
                    root.Environment,
                    (uint)root.Environment.world.seed,
                    budget);
                query.CheckDeadline();
                // Only the ore-band branch writes spanBytes; the other branches leave it 0. Only
                // the ore-band copy reads it.
                long spanBytes = 0L;
                long retainedBytes = captureSky
                    ? query._material.SelectedRetainedBytesWithSky(
                        query._biome, out long cacheCap, out long spanCap)
                    : captureOreBands
                    ? query._material.SelectedRetainedBytesWithStrataOreBands(
                        query._biome, out cacheCap, out spanCap, out spanBytes)
                    : query._material.SelectedRetainedBytes(query._biome, out cacheCap, out spanCap);
                // The retained reservation is held until Dispose. The fixed 1 MiB creation
                // reservation covers only the snapshot copy and is released right after it.
                query._retained = budget.ReserveAuthorityProof(retainedBytes);
                query._creation = budget.ReserveAuthorityProof(1048576L);
                query.CheckDeadline();
                // The finally re-proves all live state even when the copy throws. If RequireLive
                // then throws, its exception replaces the copy's.
                try
                {
                    query._snapshot = captureSky
                        ? query._material.CopySelectedWithSky(
                            query._biome, retainedBytes, cacheCap, spanCap, query._key)
                        : captureOreBands
                        ? query._material.CopySelectedWithStrataOreBands(
                            query._biome, retainedBytes, cacheCap, spanCap, spanBytes, query._key)
                        : query._material.CopySelected(
                            query._biome, retainedBytes, cacheCap, spanCap, query._key);
                }
                finally { query.RequireLive(); }
                query.CheckDeadline();
                query._creation.Dispose();
                query._creation = null;
                // Busy is cleared only after the final deadline check, so a query is returned only
                // once every check has passed.
                query._busy = false;
                return query;
            }
            catch (Exception original)
            {
                // Busy must be cleared first because Dispose refuses a busy query.
                query._busy = false;
                try
                {
                    // Construction cleanup is itself material-owning. Never return its
                    // dormant query after a cleanup exception.
                    query.Dispose();
                }
                catch (Exception cleanup)
                {
                    // Dispose does not check _closed. Disposing the CleanupOwner again therefore
                    // reruns the release steps for any fields not yet nulled.
                    throw new ConstructionFailure(original, cleanup, query);
                }
                // When cleanup succeeds, the original exception is rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Raised only when construction failed and its cleanup failed too. The inner
        /// AggregateException holds the original exception first and the cleanup exception second.
        /// </summary>
        internal sealed class ConstructionFailure : Exception
        {
            internal readonly IDisposable CleanupOwner;

            internal ConstructionFailure(Exception original, Exception cleanup, IDisposable owner)
                : base("Material replay construction cleanup requires retry through CleanupOwner.",
                    new AggregateException(original, cleanup))
            {
                CleanupOwner = owner;
            }
        }

        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Material replay belongs to its original thread.");
        }

        /// <summary>
        /// Throws unless all of these hold: the query is open, on its capture thread and frame, and
        /// the root window is still detached. The captured context delegate must also run without
        /// throwing, and the runtime biome for the key must be the same object. Finally, the
        /// material and seed inputs must both report current.
        /// </summary>
        private void RequireLive()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(nameof(NativeRootPostInitMaterialQuery));
            if (_frame != Time.frameCount)
                throw new InvalidOperationException("Material replay belongs to its original frame.");
            _root.RequireDetachedFullColumnWindow();
            _context();
            if (!ReferenceEquals(NativeRootBiomeBinding.Selected(
                    _root.Environment.world, _key, _preset), _biome))
                throw new InvalidOperationException("Selected runtime biome changed.");
            _material.RequireCurrent();
            _seed.RequireCurrent();
        }

        /// <summary>
        /// Reads IsExpired between two full RequireLive checks, so an expired deadline is reported
        /// only after the state has been proven on both sides.
        /// </summary>
        private void CheckDeadline()
        {
            RequireLive();
            bool expired;
            try { expired = _deadline.IsExpired; }
            finally { RequireLive(); }
            if (expired) throw new TimeoutException("Original material replay deadline expired.");
        }

        /// <summary>
        /// Checks neither frame nor root state; those run next in CheckDeadline, after the attempt
        /// has been counted and busy set.
        /// </summary>
        private void BeginSample()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(nameof(NativeRootPostInitMaterialQuery));
            if (_busy) throw new InvalidOperationException("Material replay is busy.");
            if (_attempts >= 256)
                throw new InvalidOperationException("Material replay sample bound exceeded.");
            _attempts++;
            _busy = true;
        }

        /// <summary>
        /// Each call holds a 64 KiB reservation for its duration and proves state and deadline
        /// before and after the snapshot read. The finally clears busy whether the sample succeeds
        /// or throws.
        /// </summary>
        internal VoxelFrozenBiomeMaterialSelection.Selection Sample(Vector3 position)
        {
            BeginSample();
            try
            {
                using (_budget.ReserveAuthorityProof(65536L))
                {
                    CheckDeadline();
                    VoxelFrozenBiomeMaterialSelection.Selection selected;
                    try { selected = _snapshot.Select(position); }
                    finally { RequireLive(); }
                    CheckDeadline();
                    return selected;
                }
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Follows the same protocol as Sample, but asks the snapshot for a full cell record. The
        /// record is built from the role, the write route, the prior record and an optional
        /// explicit tint.
        /// </summary>
        internal VoxelPlay4ChunkCodec.CellRecord SamplePrimitive(
            Vector3 position,
            VoxelFrozenBiomeMaterialSelection.MaterialRole role,
            VoxelPrimitiveWriteRoute route,
            VoxelPlay4ChunkCodec.CellRecord before,
            Color32? explicitTint)
        {
            BeginSample();
            try
            {
                using (_budget.ReserveAuthorityProof(65536L))
                {
                    CheckDeadline();
                    VoxelPlay4ChunkCodec.CellRecord record;
                    try
                    {
                        record = _snapshot.SelectPrimitive(position, role, route, before, explicitTint);
                    }
                    finally { RequireLive(); }
                    CheckDeadline();
                    return record;
                }
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Closing happens before any release, so a throwing step still leaves the query closed.
        /// The snapshot is released before the material inputs that produced it, and the retained
        /// reservation is released last.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (_busy || _disposing)
                throw new InvalidOperationException("Material replay is busy.");
            _disposing = true;
            _closed = true;
            try
            {
                _snapshot?.Dispose(); _snapshot = null;
                _root = null; _context = null; _preset = null; _biome = null;
                _budget = null; _deadline = null; _key = default;
                _material?.Dispose(); _material = null;
                _seed?.Dispose(); _seed = null;
                _creation?.Dispose(); _creation = null;
                _retained?.Dispose(); _retained = null;
            }
            finally { _disposing = false; }
        }
    }
}
