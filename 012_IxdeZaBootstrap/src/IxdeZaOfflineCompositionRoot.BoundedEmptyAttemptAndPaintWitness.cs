/*
 * Prepares, records and retires one guarded attempt at an empty native chunk birth, and defines
 * the witnesses that capture one canonical chunk paint. Prepare reserves budget tickets, inspects
 * the engine's chunk dictionary by reflection, resolves the seven-argument CreateChunk, borrows a
 * paint scope from the water-aware generator and installs the attempt on its parent pool,
 * unwinding every ticket if any step throws. SealRoot then records the empty result, and
 * ClaimSuccessfulEmptyWithinCurrentAdmission validates and consumes it. Retirement runs
 * JoinBeforeNativeDispose, ObserveNativeDisposed and Release, in that order.
 * CanonicalChunkPaintWitness freezes inputs, before bytes and results in sequence, and forwards
 * child hydration to CanonicalPaintHydrationState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine.UI;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private sealed partial class BoundedEmptyAttempt : INativeRootEmptyAttemptCustody
        {
            /// <summary>
            /// Builds and installs an attempt, or leaves nothing behind: every ticket reserved here
            /// is either moved into the attempt or released in the finally block. The parent must
            /// already hold a prepared create candidate for this environment and budget. Each
            /// structural check goes through Profile with a label that names what was inspected.
            /// </summary>
            internal static BoundedEmptyAttempt Prepare(
                VoxelPlayEnvironment environment, IxdeZa.Core.Kernel.ChunkCoord coordinate,
                NativeStorageBudget budget, NativeRootPoolPreload parent)
            {
                // Both the budget and the parent pool are needed for reservations and
                // installation; the environment is not checked here.
                if (budget == null || parent == null)
                {
                    throw new ArgumentNullException();
                }
                // This runs before any reservation, so a parent without a prepared candidate costs
                // no budget.
                parent.RequirePreparedCreateCandidate(environment, budget);
                // This 4096-unit ticket is for the attempt itself. While the local still holds it,
                // the finally block disposes it directly.
                IDisposable storage = budget.ReserveAuthorityProof(4096L);
                BoundedEmptyAttempt attempt = null;
                // This is set only after InstallEmptyAttempt returns. Until then, any exception
                // makes the finally block unwind what was built.
                bool installed = false;
                try
                {
                    budget.RequireExactReservation(storage);
                    CanonicalPaintWitnessRequest.QualifySingleCreateWeakReference();
                    attempt = new BoundedEmptyAttempt(environment, coordinate, parent, storage) { _budget = budget };
                    // Ownership has moved into the attempt. Clearing the local stops the finally
                    // block from disposing the ticket twice, because DropUninstalled now disposes
                    // it through _storage.
                    storage = null;
                    // Estimates the attempt's instance size as a 16-unit header plus each field
                    // rounded up to 8. For example, a reference (8), a bool (1, rounded to 8) and
                    // a 12-byte struct (rounded to 16) give 16+8+8+16 = 48.
                    long width = 16L;
                    FieldInfo[] fields = typeof(BoundedEmptyAttempt).GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (FieldInfo field in fields)
                    {
                        // Bool is counted as 1 because Marshal.SizeOf reports the 4-byte
                        // marshalled size for bool. References count as 8, and other value types
                        // use their marshalled size.
                        long size = !field.FieldType.IsValueType ? 8
                            : field.FieldType == typeof(bool) ? 1
                            : Marshal.SizeOf(field.FieldType);
                        Profile(size <= 32L, "owner inline width");
                        // (size + 7) & ~7 rounds up to a multiple of 8: 1 becomes 8, 8 stays 8,
                        // and 9 becomes 16.
                        width += (size + 7L) & ~7L;
                    }
                    // The whole object must stay within 48 fields and 512 units of estimated
                    // width.
                    Profile(fields.Length <= 48 && width <= 512L, "owner control width");
                    attempt._candidate = parent.RequirePreparedCreateCandidate(environment, budget);
                    // Reads the engine's cachedChunks dictionary by reflection. The as-cast yields
                    // null for any other type, and the next Profile check rejects that.
                    attempt._cache = Read(environment, "cachedChunks") as Dictionary<long, CachedChunk>;
                    // Requires the exact Dictionary type with the default long comparer, so the
                    // private fields read below have the standard layout and key lookup uses plain
                    // long equality.
                    Profile(attempt._cache != null &&
                        attempt._cache.GetType() == typeof(Dictionary<long, CachedChunk>) &&
                        ReferenceEquals(attempt._cache.Comparer, EqualityComparer<long>.Default), "chunk dictionary");
                    Type cacheType = attempt._cache.GetType();
                    // These are the standard Dictionary bookkeeping fields: _version changes on
                    // each mutation, _entries is the slot array, _count counts slots ever used,
                    // and _freeCount counts slots freed by removals.
                    attempt._versionField = Field(cacheType, "_version");
                    attempt._entriesField = Field(cacheType, "_entries");
                    attempt._countField = Field(cacheType, "_count");
                    attempt._freeField = Field(cacheType, "_freeCount");
                    // The entries array, version and used-slot count are snapshotted at Prepare
                    // time.
                    attempt._entries = attempt._entriesField.GetValue(attempt._cache) as Array;
                    attempt._version = (int)attempt._versionField.GetValue(attempt._cache);
                    attempt._used = (int)attempt._countField.GetValue(attempt._cache);
                    // Public Count is _count minus _freeCount, so comparing it with _used below
                    // detects freed slots.
                    attempt._count = attempt._cache.Count;
                    bool appendOnly = false;
                    // A version at int.MaxValue is refused because the next mutation would wrap
                    // it. Without an entries array there is nothing to inspect, and the profile
                    // check fails.
                    if (attempt._version < int.MaxValue && attempt._entries != null)
                    {
                        int[] buckets = Read(attempt._cache, "_buckets") as int[];
                        // Append-only means no removal has left a free slot: one bucket per entry
                        // slot, a zero free count, an empty free list (-1), every used slot live,
                        // and the used slots within the array. Under these conditions the next
                        // insert lands in slot _used.
                        appendOnly = buckets != null && buckets.Length == attempt._entries.Length &&
                            (int)attempt._freeField.GetValue(attempt._cache) == 0 &&
                            (int)Read(attempt._cache, "_freeList") == -1 &&
                            attempt._count == attempt._used &&
                            attempt._used <= attempt._entries.Length;
                    }
                    Profile(appendOnly, "append dictionary profile");
                    // Looks up the key held in _hash; _prior receives the existing row, if there
                    // is one.
                    bool present = attempt._cache.TryGetValue(attempt._hash, out attempt._prior);
                    // An existing row is accepted only when its chunk field is exactly null.
                    // ReferenceEquals bypasses any overloaded == on the chunk type.
                    Profile(!present || (attempt._prior != null && ReferenceEquals(attempt._prior.chunk, null)),
                        "absent or exact CLR-null row");
                    if (!present)
                    {
                        // Creating a new row must not resize the dictionary, so at least one
                        // unused slot is required, and CachedChunk must have exactly two instance
                        // fields. The 32-unit row ticket is reserved only in this case and is
                        // disposed by DropUninstalled or Release.
                        Profile(attempt._used < attempt._entries.Length &&
                            typeof(CachedChunk).GetFields(
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 2,
                            "new row capacity/layout");
                        attempt._rowStorage = budget.ReserveAuthorityProof(32L);
                    }
                    // This 1024-unit ticket funds the receipt; RequireExactReservation checks it
                    // before SuccessfulEmptyState takes it.
                    IDisposable receiptTicket = budget.ReserveAuthorityProof(1024L);
                    budget.RequireExactReservation(receiptTicket);
                    attempt._receipt = SuccessfulEmptyState.Create(receiptTicket);
                    // Binds the receipt to this cache and to the reflected cachedChunks and chunk
                    // fields, so recording can later re-read the same row.
                    attempt._receipt.QualifySingleCache(attempt._cache,
                        Field(typeof(VoxelPlayEnvironment), "cachedChunks"), Field(typeof(CachedChunk), "chunk"));
                    if (present)
                    {
                        // A pre-existing null-chunk row is registered with the receipt as the
                        // birth row to match later.
                        attempt._receipt.ObserveSingleBirthRow(attempt._prior);
                    }
                    // Resolves CreateChunk with exactly these parameter types: long, three ints
                    // and three bools. GetMethod returns null when no overload matches, and the
                    // following check rejects that.
                    attempt._create = typeof(VoxelPlayEnvironment).GetMethod("CreateChunk",
                        (BindingFlags)InventorySlotCount, null,
                        new Type[] { typeof(long), typeof(int), typeof(int), typeof(int), typeof(bool), typeof(bool), typeof(bool) },
                        null);
                    Profile(attempt._create != null && attempt._create.ReturnType == typeof(VoxelChunk),
                        "native seven-argument method");
                    // RequirePreentry runs only after every reflected handle above is in place.
                    attempt.RequirePreentry();
                    // The world's terrain generator must be the enabled water-aware generator. The
                    // borrowed scope is later disposed by RetireExecutionBorrow,
                    // JoinBeforeNativeDispose or DropUninstalled.
                    VoxelPlay4WaterAwareTerrain3DGenerator generator =
                        environment.world.terrainGenerator as VoxelPlay4WaterAwareTerrain3DGenerator;
                    Profile(generator != null && generator.enabled, "enabled WaterAware generator");
                    attempt._scope = generator.BorrowExpectedAllAirPaintAfterClockAdmission(
                        attempt._candidate, coordinate, budget, parent);
                    // Installation is the last step. If it throws, installed stays false and the
                    // attempt is dropped.
                    parent.InstallEmptyAttempt(environment, budget, attempt);
                    installed = true;
                    return attempt;
                }
                finally
                {
                    // Cleanup runs only when Prepare fails. DropUninstalled disposes the scope,
                    // receipt, row ticket and storage ticket held by the attempt. Without an
                    // attempt, only the original storage ticket exists.
                    if (!installed)
                    {
                        if (attempt != null)
                        {
                            attempt.DropUninstalled();
                        }
                        else if (storage != null)
                        {
                            storage.Dispose();
                        }
                    }
                }
            }
            /// <summary>
            /// Returns the budget recorded at Prepare. It becomes null once DropObservations or
            /// DropUninstalled runs, so any later ledger check throws.
            /// </summary>
            private NativeStorageBudget ExactBudget()
            {
                return _budget ?? throw new InvalidOperationException("Original attempt ledger is unavailable.");
            }
            /// <summary>
            /// Packs the environment's feature switches into bits: ores 1, vegetation 2, trees 4.
            /// With ores and trees on and vegetation off, the result is 1|4 = 5.
            /// </summary>
            private int MutableFlags()
            {
                return (_environment.enableOres ? 1 : 0) | (_environment.enableVegetation ? 2 : 0) |
                    (_environment.enableTrees ? 4 : 0);
            }
            /// <summary>
            /// Records the successful empty outcome into the receipt. It needs a verified,
            /// not-yet-joined attempt and the same budget instance as Prepare. It must therefore
            /// run before RetireExecutionBorrow or JoinBeforeNativeDispose, which clear _budget and
            /// _environment.
            /// </summary>
            internal void SealRoot(IxdeZaOfflineCompositionRoot root, NativeStorageBudget budget,
                int epoch, int lifetime, IxdeZa.Core.Network.WorldId worldId,
                IxdeZa.Core.Kernel.Hash256 packHash, uint seed)
            {
                Need(_verified && !_joined && ReferenceEquals(budget, ExactBudget()), "receipt seal lifetime/ledger");
                // The cache and its row at _hash are re-read now rather than taken from the
                // Prepare snapshot. The non-generic IDictionary indexer yields null for a missing
                // key.
                object cache = Read(_environment, "cachedChunks");
                object row = ((IDictionary)cache)[_hash];
                try
                {
                    _receipt.RecordSuccessfulEmpty(root, _environment, _world, cache, row, budget, epoch, lifetime, null);
                }
                finally
                {
                    // The local references are cleared even when recording throws.
                    cache = null;
                    row = null;
                }
                // These values are stored only after RecordSuccessfulEmpty returns, so a failed
                // recording leaves them unchanged for the later claim.
                _receiptWorld = worldId;
                _receiptPack = packHash;
                _receiptSeed = seed;
            }
            /// <summary>
            /// Validates the sealed receipt and consumes it once. The caller must be on the
            /// attempt's thread and pass the same request object that originated the attempt.
            /// root.RequireBoundedEmptyRequestCurrentForSeal runs before validation.
            /// </summary>
            internal void ClaimSuccessfulEmptyWithinCurrentAdmission(IxdeZaOfflineCompositionRoot root,
                TemplateSourceCaptureRequest request, NativeStorageBudget budget)
            {
                Need(_verified && !_joined && Thread.CurrentThread.ManagedThreadId == _thread &&
                    request != null && ReferenceEquals(_originatingRequest?.Target, request),
                    "receipt claim lifetime/origin");
                root.RequireBoundedEmptyRequestCurrentForSeal(request);
                // Environment and world come from the identity references, which DropObservations
                // does not clear.
                VoxelPlayEnvironment environment = _identityEnvironment.Target as VoxelPlayEnvironment;
                WorldDefinition world = _identityWorld.Target as WorldDefinition;
                try
                {
                    // Validation uses the world id, pack hash and seed stored by SealRoot. Consume
                    // runs only if validation did not throw.
                    _receipt.ValidateSuccessfulEmpty(root, environment, world, _coordinate, budget,
                        _receiptWorld, _receiptPack, _receiptSeed);
                    _receipt.Consume();
                }
                finally
                {
                    environment = null;
                    world = null;
                }
            }
            /// <summary>
            /// Ends the execution borrow but keeps the receipt and the storage tickets; Release
            /// frees those later.
            /// </summary>
            internal void RetireExecutionBorrow()
            {
                DropObservations();
                if (_scope != null)
                {
                    _scope.Dispose();
                    _scope = null;
                }
            }
            /// <summary>
            /// Full teardown for an attempt that Prepare never installed: observations first, then
            /// the scope, then every ticket the attempt owns.
            /// </summary>
            private void DropUninstalled()
            {
                DropObservations();
                if (_scope != null)
                {
                    _scope.Dispose();
                    _scope = null;
                }
                _receipt?.Dispose();
                _receipt = null;
                _rowStorage?.Dispose();
                _rowStorage = null;
                _storage?.Dispose();
                _storage = null;
                _environment = null;
                _world = null;
                _budget = null;
            }
            /// <summary>
            /// Clears the observed references and the budget. The identity references, thread id
            /// and receipt values are kept, so SameRetirement and the claim checks still work
            /// afterwards.
            /// </summary>
            private void DropObservations()
            {
                _cache = null;
                _prior = null;
                _entries = null;
                _candidate = null;
                _create = null;
                _versionField = null;
                _entriesField = null;
                _countField = null;
                _freeField = null;
                _environment = null;
                _world = null;
                _parent = null;
                _budget = null;
            }
            /// <summary>
            /// True only on the capture thread, with the same environment and world instances that
            /// the identity references hold.
            /// </summary>
            private bool SameRetirement(VoxelPlayEnvironment environment, WorldDefinition world)
            {
                return _thread == Thread.CurrentThread.ManagedThreadId &&
                    ReferenceEquals(_identityEnvironment.Target, environment) &&
                    ReferenceEquals(_identityWorld.Target, world);
            }
            /// <summary>
            /// First retirement step: drops the observations and disposes the paint scope before
            /// the native environment is disposed.
            /// </summary>
            public void JoinBeforeNativeDispose(VoxelPlayEnvironment environment, WorldDefinition world)
            {
                Need(SameRetirement(environment, world), "pre-dispose identity");
                DropObservations();
                if (_scope != null)
                {
                    _scope.Dispose();
                    _scope = null;
                }
            }
            /// <summary>
            /// Second retirement step: marks the attempt joined after native disposal. This blocks
            /// SealRoot and the claim, and unlocks Release.
            /// </summary>
            public void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world)
            {
                Need(SameRetirement(environment, world), "native join identity");
                _joined = true;
            }
            /// <summary>
            /// Final retirement step. It needs the join, the capture thread and an already disposed
            /// scope, then releases the receipt, the row ticket and the storage ticket.
            /// </summary>
            public void Release()
            {
                Need(_joined && _thread == Thread.CurrentThread.ManagedThreadId && _scope == null,
                    "native join pending");
                DropObservations();
                if (_originatingRequest != null)
                {
                    // Clearing the shared target means the originating request can no longer match
                    // a claim.
                    _originatingRequest.Target = null;
                }
                _originatingRequest = null;
                _receipt?.Dispose();
                _receipt = null;
                _rowStorage?.Dispose();
                _rowStorage = null;
                _storage?.Dispose();
                _storage = null;
                _environment = null;
                _world = null;
                _parent = null;
                _budget = null;
            }
        }
        /// <summary>
        /// Records one canonical paint of a chunk. Callers fill it in order: BeginInput freezes the
        /// flags and frame, OwnBefore takes the before bytes with their ticket, EndInput records
        /// the result, and AdoptMetadata publishes it. Most reads go through RequireAlive, so they
        /// work only on the construction thread after a completed capture that has not been
        /// disposed.
        /// </summary>
        internal sealed class CanonicalChunkPaintWitness : IDisposable
        {
            private byte[] _before;
            private IDisposable _beforeTicket, _metadata;
            private bool _completed, _closed, _inputSet, _published;
            private bool _smooth, _above, _painted, _afterSmooth, _afterAbove;
            private int _frame;
            private CanonicalPaintHydrationState _hydration;
            private SuccessfulEmptyState _single;
            /// <summary>
            /// False when the witness was built without hydration.
            /// </summary>
            internal bool CapturesVegetation { get { return _hydration != null && _hydration.CapturesVegetation; } }
            /// <summary>
            /// Does nothing when hydration was not requested. The capture, source-check, freeze and
            /// retire forwards below behave the same way.
            /// </summary>
            internal void RequireHydrationPassiveExpiry()
            {
                if (_hydration != null)
                {
                    _hydration.RequirePassiveExpiry();
                }
            }
            internal void CaptureHydration(
                IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment environment, WorldDefinition world,
                VoxelPlay4LayeredTerrainGenerator terrain)
            {
                if (_hydration != null)
                {
                    _hydration.Capture(root, environment, world, terrain);
                }
            }
            internal void RequireHydrationSourceCurrent(
                IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment environment,
                VoxelPlay4LayeredTerrainGenerator terrain)
            {
                if (_hydration != null)
                {
                    _hydration.RequireSourceCurrent(root, environment, terrain);
                }
            }
            internal void FreezeHydrationAllowance(long end)
            {
                if (_hydration != null)
                {
                    _hydration.FreezeAllowance(end);
                }
            }
            internal void RetireHydrationSources()
            {
                if (_hydration != null)
                {
                    _hydration.RetireSources();
                }
            }
            /// <summary>
            /// Unlike the forwards above, this needs a live completed witness and a hydration
            /// owner, and throws otherwise.
            /// </summary>
            internal NativeOwnedPaintBindingsPreparation PrepareOwnedChildBindings(
                VoxelPlayEnvironment child, IxdeZaPackRuntimeBindings factoryBindings,
                NativeStorageBudget budget)
            {
                RequireAlive();
                if (_hydration == null)
                {
                    throw new InvalidOperationException(
                        "This witness has no historical initialization inputs.");
                }
                return _hydration.PrepareChildBindings(child, factoryBindings, budget);
            }
            /// <summary>
            /// Fixes the identity operands. The hydration state is created only when requested, and
            /// the vegetation flags are passed through to it.
            /// </summary>
            internal CanonicalChunkPaintWitness(
                IxdeZa.Core.Kernel.ChunkCoord coordinate, IxdeZa.Core.Network.WorldId world,
                IxdeZa.Core.Kernel.Hash256 packHash, int attempt, uint seed, bool hydration,
                NativeStorageBudget budget, NativeDeadline deadline, bool vegetation = false,
                bool requirePendingVegetation = false)
            {
                _coordinate = coordinate;
                _worldId = world;
                _packSetHash = packHash;
                _attempt = attempt;
                _seed = seed;
                if (hydration)
                {
                    _hydration = new CanonicalPaintHydrationState(
                        budget, deadline, vegetation, requirePendingVegetation);
                }
            }
            /// <summary>
            /// Hydrates the child from the frozen before bytes and the before smooth/above flags,
            /// so it can run only after a completed capture.
            /// </summary>
            internal CanonicalChildHydration HydrateOwnedChild(
                VoxelPlayEnvironment child, VoxelPlay4WorldContentRegistry registry,
                VoxelPlay4ChunkCodec codec, VoxelChunk chunk, NativeStorageBudget budget)
            {
                RequireAlive();
                if (_hydration == null)
                {
                    throw new InvalidOperationException(
                        "This witness did not capture historical policy inputs.");
                }
                return _hydration.Hydrate(child, registry, codec, chunk, budget,
                    _coordinate, _before, _smooth, _above);
            }
            /// <summary>
            /// Requires a live witness with a hydration owner, like the two child-hydration methods
            /// above it.
            /// </summary>
            internal void InstallVegetationRequestsIntoOwnedChild(
                CanonicalChildHydration child, NativeStorageBudget budget)
            {
                RequireAlive();
                if (_hydration == null)
                {
                    throw new InvalidOperationException(
                        "This witness has no historical hydration owner.");
                }
                _hydration.InstallVegetation(child, budget);
            }
            // Immutable, latch-owned operands.  No idempotent second write exists.
            private readonly IxdeZa.Core.Kernel.ChunkCoord _coordinate;
            private readonly IxdeZa.Core.Network.WorldId _worldId;
            private readonly IxdeZa.Core.Kernel.Hash256 _packSetHash;
            private readonly int _attempt;
            private readonly uint _seed;
            internal bool Completed { get { return _completed && !_closed; } }
            /// <summary>
            /// Captured at construction; every later owner check compares the current managed
            /// thread id with this value.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// Live means: on the owner thread, not disposed, completed, and still holding the
            /// before bytes and their ticket.
            /// </summary>
            private void RequireAlive()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId || _closed || !_completed ||
                    _before == null || _beforeTicket == null)
                {
                    throw new InvalidOperationException("Canonical paint witness is unavailable on this thread/lifetime.");
                }
            }
            /// <summary>
            /// Accepted once, before any completion or publish; a second call throws.
            /// </summary>
            internal void BeginInput(bool smooth, bool above, int frame)
            {
                if (_closed || _completed || _published || _inputSet)
                {
                    throw new InvalidOperationException("Canonical witness operands are already frozen.");
                }
                _smooth = smooth; _above = above; _frame = frame; _inputSet = true;
            }
            /// <summary>
            /// Takes ownership of the before bytes and their ticket. BeginInput must have run
            /// first, and both arguments must be non-null. Dispose releases the ticket.
            /// </summary>
            internal void OwnBefore(byte[] bytes, IDisposable ticket)
            {
                if (_closed || _completed || _published || !_inputSet || _before != null ||
                    bytes == null || ticket == null)
                {
                    throw new InvalidOperationException("Canonical witness before storage is already owned or unavailable.");
                }
                _before = bytes; _beforeTicket = ticket;
            }
            /// <summary>
            /// Works before completion, unlike the RequireAlive getters.
            /// </summary>
            internal bool InputFlagsMatch(bool smooth, bool above)
            {
                return _inputSet && !_closed && _smooth == smooth && _above == above;
            }
            /// <summary>
            /// Compares byte by byte without RequireAlive. A missing array, a disposed witness or a
            /// length difference returns false.
            /// </summary>
            internal bool CompareCapturedBefore(byte[] expected)
            {
                if (_closed || _before == null || _beforeTicket == null || expected == null ||
                    _before.Length != expected.Length) return false;
                for (int i = 0; i < expected.Length; i++)
                {
                    if (_before[i] != expected[i]) return false;
                }
                return true;
            }
            /// <summary>
            /// Ignored after close or publish. A failed completion clears _completed even if an
            /// earlier call had set it. A successful completion is taken only once, and only after
            /// BeginInput and OwnBefore; otherwise the call returns silently.
            /// </summary>
            internal void EndInput(bool completed, bool painted, bool smooth, bool above)
            {
                if (_closed || _published) return;
                if (!completed)
                {
                    _completed = false;
                    return;
                }
                if (_completed || !_inputSet || _before == null || _beforeTicket == null) return;
                _painted = painted; _afterSmooth = smooth; _afterAbove = above;
                _completed = true;
            }
            /// <summary>
            /// Publishes once by taking the metadata handle. After this, EndInput is ignored and
            /// ValidateSuccessfulEmpty can pass.
            /// </summary>
            internal void AdoptMetadata(IDisposable metadata)
            {
                RequireAlive();
                if (_published || _metadata != null || metadata == null)
                {
                    throw new InvalidOperationException("Canonical result metadata has already moved.");
                }
                _metadata = metadata; _published = true;
            }
            internal IxdeZa.Core.Kernel.ChunkCoord Coordinate { get { RequireAlive(); return _coordinate; } }
            internal IxdeZa.Core.Network.WorldId WorldId { get { RequireAlive(); return _worldId; } }
            internal IxdeZa.Core.Kernel.Hash256 PackSetHash { get { RequireAlive(); return _packSetHash; } }
            internal int RootAttempt { get { RequireAlive(); return _attempt; } }
            internal uint GenerationSeed { get { RequireAlive(); return _seed; } }
            internal int CaptureThread { get { RequireAlive(); return _thread; } }
            internal int CaptureFrame { get { RequireAlive(); return _frame; } }
            /// <summary>
            /// Fixed at 1: a completed witness stands for exactly one paint call.
            /// </summary>
            internal int PaintInvocations { get { RequireAlive(); return 1; } }
            internal int EncodedBeforeLength { get { RequireAlive(); return _before.Length; } }
            internal bool BeforeSmooth { get { RequireAlive(); return _smooth; } }
            internal bool BeforeAbove { get { RequireAlive(); return _above; } }
            internal bool Painted { get { RequireAlive(); return _painted; } }
            internal bool AfterSmooth { get { RequireAlive(); return _afterSmooth; } }
            internal bool AfterAbove { get { RequireAlive(); return _afterAbove; } }
            internal bool MatchesBefore(byte[] expected)
            { RequireAlive(); return CompareCapturedBefore(expected); }
            /// <summary>
            /// Owner thread only. Hydration and the single-create receipt are released first, then
            /// the witness is marked closed and the before ticket and metadata are disposed.
            /// Nulling each field means a second call disposes nothing again.
            /// </summary>
            public void Dispose()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException(
                        "Canonical witness cleanup requires its owner thread.");
                }
                _hydration?.Dispose();
                _hydration = null;
                DisposeSingleCreate();
                _closed = true; _before = null;
                if (_beforeTicket != null) { _beforeTicket.Dispose(); _beforeTicket = null; }
                if (_metadata != null) { _metadata.Dispose(); _metadata = null; }
            }
            /// <summary>
            /// One receipt per witness; a second ticket throws.
            /// </summary>
            internal void OwnSingleCreateTicket(IDisposable ticket)
            {
                if (_single != null) throw new InvalidOperationException("Single-create receipt funding differs.");
                _single = SuccessfulEmptyState.Create(ticket);
            }
            /// <summary>
            /// These receipt forwards do nothing when no single-create ticket was owned.
            /// </summary>
            internal void QualifySingleCache(object cache, FieldInfo cacheField, FieldInfo chunkField)
            {
                if (_single != null) _single.QualifySingleCache(cache, cacheField, chunkField);
            }
            internal void ObserveSingleBirthRow(object row)
            {
                if (_single != null) _single.ObserveSingleBirthRow(row);
            }
            internal void RequireSingleBirthRow(object row)
            {
                if (_single != null) _single.RequireSingleBirthRow(row);
            }
            /// <summary>
            /// Only a completed capture that did not paint, and that holds a receipt, can record an
            /// empty birth.
            /// </summary>
            internal void RecordSuccessfulEmpty(IxdeZaOfflineCompositionRoot root,
                VoxelPlayEnvironment environment, WorldDefinition world, object cache, object row,
                NativeStorageBudget budget, int epoch, int lifetime, FieldInfo chunkField)
            {
                if (!_completed || _painted || _single == null) throw new InvalidOperationException("Single-create receipt is not a completed empty native birth.");
                _single.RecordSuccessfulEmpty(root, environment, world, cache, row, budget, epoch, lifetime, chunkField);
            }
            internal bool HasSuccessfulEmptyReceipt { get { RequireAlive(); return _published && _single != null && _single.Available; } }
            /// <summary>
            /// Returns true whenever it returns; any failed check throws from
            /// ValidateSuccessfulEmpty before Consume runs.
            /// </summary>
            internal bool ClaimSuccessfulEmpty(
                IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment environment,
                WorldDefinition world, IxdeZa.Core.Kernel.ChunkCoord coordinate,
                NativeStorageBudget budget)
            {
                ValidateSuccessfulEmpty(root, environment, world, coordinate, budget);
                _single.Consume();
                return true;
            }
            /// <summary>
            /// Requires a live, published witness for the same coordinate. The receipt then checks
            /// the root, environment, world and budget against the stored world id, pack hash and
            /// seed.
            /// </summary>
            internal void ValidateSuccessfulEmpty(
                IxdeZaOfflineCompositionRoot root, VoxelPlayEnvironment environment,
                WorldDefinition world, IxdeZa.Core.Kernel.ChunkCoord coordinate,
                NativeStorageBudget budget)
            {
                RequireAlive();
                if (!_published || coordinate != _coordinate || _single == null)
                {
                    throw new InvalidOperationException("Successful empty receipt context changed or was consumed.");
                }
                _single.ValidateSuccessfulEmpty(
                    root, environment, world, coordinate, budget, _worldId, _packSetHash, _seed);
            }
            private void DisposeSingleCreate()
            {
                if (_single != null) { _single.Dispose(); _single = null; }
            }
            /// <summary>
            /// A plain data bag of receipt references and counters; it has no behaviour of its own.
            /// </summary>
            internal struct SingleCreatePayload
            {
                internal object Ticket, Root, Environment, World, Cache, Row, Budget,
                    Session, VersionField, ChunkField, CacheField, ComparerProperty;
                internal int Version, Epoch, Lifetime;
                internal bool Empty, Consumed;
            }
        }
        /// <summary>
        /// Carries the child hydration whose cleanup is still pending, so whoever catches the
        /// exception can release it when the child retires.
        /// </summary>
        internal sealed class CanonicalHydrationFailure : InvalidOperationException
        {
            internal readonly CanonicalChildHydration CleanupOwner;
            internal CanonicalHydrationFailure(
                Exception error, CanonicalChildHydration owner)
                : base("Canonical child hydration retains cleanup ownership until child retirement.", error)
            { CleanupOwner = owner; }
        }
        /// <summary>
        /// Holds what one hydrated child borrows from its parent state. Release must run on the
        /// creating thread.
        /// </summary>
        internal sealed class CanonicalChildHydration
        {
            private CanonicalPaintHydrationState _parent;
            internal VoxelFrozenColumnInputs.PaintNumericInstallation Installation;
            internal IDisposable CodecBorrow;
            internal VoxelPlayEnvironment Environment;
            internal VoxelPlay4ChunkCodec Codec;
            internal NativeVegetationRingInstallation VegetationInstallation;
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            internal CanonicalChildHydration(CanonicalPaintHydrationState parent)
            {
                _parent = parent;
            }
            /// <summary>
            /// Releases the vegetation installation, then the numeric installation, then the codec
            /// borrow, and finally detaches from the parent. Once _parent is null, a repeated call
            /// returns immediately.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException(
                        "Child hydration release belongs to its owner thread.");
                }
                if (_parent == null)
                {
                    return;
                }
                if (VegetationInstallation != null)
                {
                    VegetationInstallation.Release(proof);
                    VegetationInstallation = null;
                }
                if (Installation != null)
                {
                    Installation.Release(proof);
                    Installation = null;
                }
                if (CodecBorrow != null)
                {
                    CodecBorrow.Dispose();
                    CodecBorrow = null;
                }
                _parent.ReleaseChild(this);
                _parent = null;
                Environment = null;
                Codec = null;
            }
        }
        internal sealed partial class CanonicalPaintHydrationState : IDisposable
        {
            /// <summary>
            /// Budget and deadline are fixed at construction; the remaining fields hold captured
            /// inputs, tickets and lifecycle flags.
            /// </summary>
            private readonly NativeStorageBudget _budget;
            private readonly NativeDeadline _deadline;
            private IDisposable _metadata, _selectionTicket, _snapshotTicket, _copyScratch;
            private NativeRootColumnInputs _columns;
            private NativeRootBiomeMaterialInputs _materials;
            private NativeRootBiomeContextInputs _context;
            private NativeRootSeedInputs _seed;
            private readonly bool _captureVegetation, _requirePendingVegetation;
            private NativeVegetationRingInputs _vegetation;
            private VoxelFrozenColumnInputs _snapshot;
            private VoxelFrozenBiomeMaterialSelection[] _selections;
            private BiomeDefinition[] _roles;
            private int[] _stamps;
            private Dictionary<BiomeDefinition, ContentKey> _keys;
            private long[] _bytes, _cells, _rows, _bands;
            private bool _tint, _captured, _sourcesRetired, _retiring, _closed, _busy, _claimed;
            private float _width;
            private int _generation, _cursor;
            private long _sharedEnd;
            private WorldGenerationProvenance _provenance;
            private FrozenContentRegistry _frozenContent;
            private CanonicalChildHydration _child;
            internal bool CapturesVegetation { get { return _captureVegetation; } }
            /// <summary>
            /// Captured at construction; RequireThread rejects every other thread.
            /// </summary>
            private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            internal CanonicalPaintHydrationState(
                NativeStorageBudget budget, NativeDeadline deadline,
                bool captureVegetation = false, bool requirePendingVegetation = false)
            {
                _budget = budget;
                _deadline = deadline;
                _captureVegetation = captureVegetation;
                _requirePendingVegetation = requirePendingVegetation;
            }
            /// <summary>
            /// Without vegetation capture this does nothing. With it, the vegetation inputs must
            /// exist, and their expiry is checked against long.MaxValue.
            /// </summary>
            internal void RequirePassiveExpiry()
            {
                RequireThread();
                if (!_captureVegetation) return;
                if (_vegetation == null) throw new InvalidOperationException(
                    "Canonical vegetation history is unavailable.");
                _vegetation.RequirePassiveExpiry(long.MaxValue);
            }
            private void RequireThread()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException(
                        "Canonical historical inputs belong to their capture thread.");
                }
            }
            /// <summary>
            /// _sharedEnd is compared with Stopwatch timestamps. Zero means no allowance has been
            /// set, and that counts as expired just like a passed end. The vegetation expiry check
            /// runs only after the allowance check passes.
            /// </summary>
            private void CheckAllowance()
            {
                if (_sharedEnd == 0 || Stopwatch.GetTimestamp() >= _sharedEnd)
                {
                    throw new TimeoutException("Original canonical history allowance expired.");
                }
                RequirePassiveExpiry();
            }
        }
    }
}
