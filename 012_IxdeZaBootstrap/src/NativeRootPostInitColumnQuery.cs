/*
 * Samples altitude and moisture for single world columns from a frozen copy of the initialized
 * VoxelPlay default terrain generator. Capture reserves budget bytes, captures numeric and seed
 * inputs, freezes the generator and builds a private query generator whose Unity objects go into
 * an owned list. Each Sample then rechecks thread, open state, inputs and deadline around one
 * generator call. Every instance member checks that it runs on the thread that called Capture, and
 * Dispose destroys the owned objects before returning the reservations.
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
    // Runtime-lifetime Original column sampler Core may opt into, not final simulation proof.
    internal sealed class NativeRootPostInitColumnQuery : IDisposable
    {
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Unity objects passed to CreateQuery; Dispose destroys them newest first and removes each
        /// entry only once its destruction is confirmed.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        private NativeRootColumnInputs _numeric;
        private NativeRootSeedInputs _seed;
        private VoxelFrozenColumnInputs _snapshot;
        private VoxelPlayTerrainGenerator _query;
        private NativeStorageBudget _budget;
        private NativeDeadline _deadline;
        private IDisposable _retained;
        private IDisposable _creationScratch;
        /// <summary>
        /// Counts every started sample, including ones that later throw; Sample refuses further
        /// calls once the count reaches 256.
        /// </summary>
        private int _samples;
        private bool _closed;
        /// <summary>
        /// Set for the span of one Sample, so a nested Sample or a Dispose during the call is
        /// rejected.
        /// </summary>
        private bool _busy;
        private bool _disposing;

        internal static NativeRootPostInitColumnQuery Capture(
            VoxelPlayEnvironment environment,
            VoxelPlay4WorldGenerationPreset preset,
            VoxelPlay4WorldContentRegistry registry,
            FrozenContentRegistry content,
            NativeStorageBudget budget,
            NativeDeadline deadline)
        {
            if (budget == null || deadline == null) throw new ArgumentNullException();
            NativeRootPostInitColumnQuery result = new NativeRootPostInitColumnQuery
            {
                _budget = budget,
                _deadline = deadline,
            };
            // Any failure from here on disposes the partial instance and then rethrows the
            // original exception; Dispose skips fields that are still null.
            try
            {
                result._numeric = NativeRootColumnInputs.Capture(
                    environment, preset, registry, content, budget);
                result._seed = NativeRootSeedInputs.Capture(
                    environment, (uint)environment.world.seed, budget);
                result.CheckDeadline();
                TerrainDefaultGenerator generator =
                    (TerrainDefaultGenerator)environment.world.terrainGenerator;
                // The retained reservation, sized from the generator, lasts until Dispose; the
                // creation scratch below is 2048 * 256 * 2 = 1,048,576 bytes and is released
                // before Capture returns.
                result._retained = budget.ReserveAuthorityProof(
                    VoxelFrozenColumnInputs.Initialized2DQueryRetainedBytes(generator));
                // Creation-only Original scratch; released immediately after bounded capture.
                result._creationScratch = budget.ReserveAuthorityProof(2048L * 256L * 2L);
                result.RequireLive();
                result._snapshot = VoxelFrozenColumnInputs.CaptureInitialized2D(
                    generator, result._numeric.Digest);
                VoxelPlayEnvironment unusedEnvironment;
                Dictionary<BiomeDefinition, ContentKey> unusedKeys;
                result._query = result._snapshot.CreateQuery(
                    result._owned, out unusedEnvironment, out unusedKeys);
                result.CheckDeadline();
                result._creationScratch.Dispose();
                result._creationScratch = null;
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException(
                    "POST-Init query belongs to its original thread.");
        }

        private void CheckAlive()
        {
            CheckThread();
            if (_closed)
                throw new ObjectDisposedException("NativeRootPostInitColumnQuery");
        }

        private void RequireLive()
        {
            CheckAlive();
            _numeric.RequireCurrent();
            _seed.RequireCurrent();
        }

        /// <summary>
        /// Reads the deadline between two liveness checks. The second check runs in a finally, so
        /// stale inputs surface even if reading IsExpired throws, and a timeout is raised only
        /// after the inputs are confirmed current.
        /// </summary>
        private void CheckDeadline()
        {
            RequireLive();
            bool expired;
            try
            {
                expired = _deadline.IsExpired;
            }
            finally
            {
                RequireLive();
            }
            if (expired)
                throw new TimeoutException("Original POST-Init query deadline expired.");
        }

        /// <summary>
        /// Guards run in order: thread and open state, reentrancy, coordinate range, then the
        /// sample cap. A per-call reservation is then held while the deadline is checked, the
        /// generator is queried, liveness is rechecked and the deadline is checked again.
        /// </summary>
        internal void Sample(int x, int z, out float altitude, out float moisture)
        {
            CheckAlive();
            if (_busy)
                throw new InvalidOperationException(
                    "POST-Init query is already executing.");
            // Both coordinates must lie within ±1,048,576 inclusive; x = 1,048,577 throws before
            // the sample is counted.
            if (x < -1048576 || x > 1048576 || z < -1048576 || z > 1048576)
                throw new ArgumentOutOfRangeException();
            if (_samples >= 256)
                throw new InvalidOperationException(
                    "POST-Init query sample cap exceeded.");
            _busy = true;
            _samples++;
            try
            {
                using (_budget.ReserveAuthorityProof(65536L))
                {
                    CheckDeadline();
                    float captured;
                    float filled;
                    try
                    {
                        _query.GetHeightAndMoisture(x, z, out captured, out filled);
                    }
                    finally
                    {
                        // Revalidate before yielding; query work cannot become ambient live.
                        RequireLive();
                    }
                    CheckDeadline();
                    // Outputs are assigned only after the closing deadline check, so a result
                    // obtained past the deadline is never returned.
                    altitude = captured;
                    moisture = filled;
                }
            }
            finally { _busy = false; }
        }

        public void Dispose()
        {
            // A second Dispose is allowed because there is no early exit on _closed; it retries
            // any owned object left behind by an earlier failed destruction.
            CheckThread();
            if (_busy || _disposing)
                throw new InvalidOperationException(
                    "POST-Init query is executing or disposing.");
            _closed = true;
            _disposing = true;
            try
            {
                for (int index = _owned.Count - 1; index >= 0; index--)
                {
                    UnityEngine.Object value = _owned[index];
                    if (value != null) UnityEngine.Object.DestroyImmediate(value);
                    // Unity's overloaded equality makes a destroyed object compare equal to null.
                    // If the value is still non-null, the object survived, so the entry stays in
                    // the list for a later Dispose.
                    if (value != null)
                        throw new InvalidOperationException(
                            "Owned query object destruction failed.");
                    _owned.RemoveAt(index);
                }
                // Reservations are returned only after the owned objects are destroyed, with the
                // retained reservation last.
                _query = null;
                _snapshot = null;
                _creationScratch?.Dispose();
                _creationScratch = null;
                _seed?.Dispose();
                _seed = null;
                _numeric?.Dispose();
                _numeric = null;
                _retained?.Dispose();
                _retained = null;
                _deadline = null;
                _budget = null;
            }
            finally { _disposing = false; }
        }
    }
}
