/*
 * Fills a height column that the engine's cache lacks by calling the engine's own height query
 * through reflection, checks the result, and hands the column to the pool preload. Checks made
 * before the query raise NativeRootColdHeightProfileException, and a filled column that fails its
 * check raises InvalidOperationException. A budget reservation sized by the ready-hit quote is
 * held for the whole preparation. After installation, the column object must see
 * ObserveNativeDisposed before Release will drop its heights.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using IxdeZa.Core.Kernel;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Fills one column that the height map cache does not hold yet, through the engine's own
    /// height query, and installs the filled column in its pool preload. Profile mismatches
    /// (another engine layout, a column already present) are NativeRootColdHeightProfileException.
    /// </summary>
    internal sealed class NativeRootColdHeightColumn
    {
        private readonly ChunkCoord _coordinate;
        private HeightMapInfo[] _heights;
        /// <summary>
        /// Only ObserveNativeDisposed sets this, and Release refuses to run until it is set.
        /// </summary>
        private bool _joined;
        private bool _released;

        private NativeRootColdHeightColumn(ChunkCoord coordinate, HeightMapInfo[] heights)
        {
            _coordinate = coordinate; _heights = heights;
        }

        internal static void PrepareAfterClockAdmission(VoxelPlayEnvironment environment, ChunkCoord coordinate,
            NativeStorageBudget budget, NativeRootPoolPreload owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            owner.RequireColdHeightAvailable(environment, budget);
            // The reservation is disposed in the finally block, whether preparation installs the
            // column or throws.
            IDisposable payment = budget.ReserveAuthorityProof(NativeRootReadyHeightCacheHit.Quote());
            try
            {
                budget.RequireExactReservation(payment);
                // The environment's exact type is required, so a subclass of VoxelPlayEnvironment
                // is refused here.
                Profile(environment.GetType() == typeof(VoxelPlayEnvironment) && environment.world != null &&
                    environment.world.terrainGenerator != null && environment.world.terrainGenerator.usesHeightAndMoisture,
                    "true-height environment");
                NativeRootReadyHeightCacheHit.Metadata metadata;
                // A ready-hit profile failure is rethrown as the cold-height exception, so callers
                // handle only one profile type.
                try { metadata = NativeRootReadyHeightCacheHit.Describe(); }
                catch (NativeRootReadyHeightProfileException exception) { throw new NativeRootColdHeightProfileException(exception.Message); }
                object cache = metadata.Cache.GetValue(environment);
                Profile(cache != null && cache.GetType() == typeof(HeightMapCache), "cache type");
                var columns = metadata.Columns.GetValue(cache) as IDictionary;
                // Same key packing as the ready touch: X in the high 32 bits, Z zero-extended.
                long key = ((long)coordinate.X << 32) ^ (uint)coordinate.Z;
                // A null or non-dictionary map, 8192 or more cached columns, or an existing entry
                // for this key is refused before the engine is called. With X=1 and Z=-1 the key
                // is 0x1_FFFFFFFF.
                Profile(columns != null && columns.Count < 8192 && columns[key] == null, "cold column");
                // Chunk coordinates are scaled by 16 into the queried position, so chunk (3, -2)
                // queries (48, -32). The null third slot receives the engine's height array.
                var arguments = new object[] { coordinate.X * 16.0, coordinate.Z * 16.0, null };
                try { metadata.Native.Invoke(environment, arguments); }
                catch (TargetInvocationException exception) when (exception.InnerException != null)
                {
                    // This rethrows the engine's own exception with its original stack trace, not
                    // the reflection wrapper.
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                    throw;
                }
                object entry = columns[key];
                var heights = arguments[2] as HeightMapInfo[];
                // The engine must have filled exactly this column, ready, at the head of its LRU.
                Need(entry != null && entry.GetType() == metadata.Entry && (bool)metadata.Ready.GetValue(entry) &&
                    !(bool)metadata.Filling.GetValue(entry) && heights != null && heights.Length == 256 &&
                    ReferenceEquals(metadata.Heights.GetValue(entry), heights) &&
                    ReferenceEquals(metadata.Head.GetValue(cache), entry), "filled column");
                // If installation throws, the finally block still disposes the reservation.
                owner.InstallColdHeight(environment, budget, new NativeRootColdHeightColumn(coordinate, heights));
            }
            finally { payment.Dispose(); }
        }

        internal ChunkCoord Coordinate { get { return _coordinate; } }

        /// <summary>The column was filled synchronously, so no helper is left to join.</summary>
        internal void JoinBeforeNativeDispose(VoxelPlayEnvironment environment, WorldDefinition world)
        {
            if (_released) throw new InvalidOperationException("Cold height column already released.");
        }

        internal void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world)
        {
            if (_released) throw new InvalidOperationException("Cold height column already released.");
            _joined = true;
        }

        /// <summary>Only after the native join; drops the held heights.</summary>
        internal void Release()
        {
            if (!_joined) throw new InvalidOperationException("Cold height column released before the native join.");
            _released = true;
            _heights = null;
        }

        /// <summary>
        /// Profile failures mean the cache layout or environment is outside what preparation
        /// admits. Need failures mean the engine's result did not match after the query ran.
        /// </summary>
        private static void Profile(bool value, string reason)
        {
            if (!value) throw new NativeRootColdHeightProfileException(reason);
        }

        private static void Need(bool value, string reason)
        {
            if (!value) throw new InvalidOperationException("Cold height column changed: " + reason);
        }
    }
}
