/*
 * Decides whether a native tree may grow at a root by testing every cell of its projected
 * footprint against cells that authored designs reserve. Each footprint point maps to a 16-cube
 * chunk and a local index within it. Reserved index sets are built lazily per chunk from the
 * planner's placements for the stored seed, and only designs whose mode is
 * ExcludeIntersectingTreesV1 reserve cells. At most 256 chunks stay cached, and the oldest is
 * evicted first. VoxelAuthoredTreeInputs pairs the geometry manifest with frozen column inputs
 * under one combined config hash.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Exact, bounded admission. Exclusions are derived from the planned design
    /// placements of each enclosing chunk, cached for a bounded number of chunks.
    /// </summary>
    public sealed class VoxelAuthoredTreeAdmission
    {
        private readonly VoxelAuthoredDesignPlanner _planner;
        private readonly uint _seed;
        private readonly VoxelNativeTreeGeometryManifest _geometry;
        /// <summary>
        /// Built once from the planner's rules. Add throws if two rules share a DesignKey, and the
        /// lookup in Reservations throws if a placement carries a key that no rule declared.
        /// </summary>
        private readonly Dictionary<ContentKey, VoxelAuthoredTreeAdmissionMode> _modes = new Dictionary<ContentKey, VoxelAuthoredTreeAdmissionMode>();
        private readonly Dictionary<ChunkCoord, HashSet<int>> _reservations = new Dictionary<ChunkCoord, HashSet<int>>();
        /// <summary>
        /// Holds chunks in the order they were inserted. A cache hit does not re-enqueue its chunk,
        /// so eviction removes the oldest insertion, not the least recently used chunk.
        /// </summary>
        private readonly Queue<ChunkCoord> _order = new Queue<ChunkCoord>();

        public static int MaximumCachedChunks
        {
            get { return 256; }
        }

        internal int CachedChunks
        {
            get { return _reservations.Count; }
        }

        internal VoxelAuthoredDesignPlanner Planner
        {
            get { return _planner; }
        }

        internal uint Seed
        {
            get { return _seed; }
        }

        internal VoxelNativeTreeGeometryManifest Geometry
        {
            get { return _geometry; }
        }

        public VoxelDesignPoint? LastIntersection { get; private set; }

        public VoxelAuthoredTreeAdmission(
            VoxelAuthoredDesignPlanner planner,
            uint seed,
            VoxelNativeTreeGeometryManifest geometry)
        {
            _planner = planner ?? throw new ArgumentNullException("planner");
            _geometry = geometry ?? throw new ArgumentNullException("geometry");
            _seed = seed;
            foreach (VoxelAuthoredDesignRule rule in planner.Rules)
            {
                _modes.Add(rule.DesignKey, rule.TreeAdmission);
            }
        }

        public bool Allows(ModelDefinition model, Vector3d root)
        {
            // Cleared first so that a true result or a thrown exception leaves no stale point from
            // an earlier call.
            LastIntersection = null;
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            IReadOnlyList<VoxelDesignPoint> footprint = VoxelNativeTreeFootprint.Project(
                _geometry.RequireUnchanged(model), root);
            // Distinct chunks are counted before any planning, so a footprint spanning more than
            // 256 chunks fails without touching the cache.
            HashSet<ChunkCoord> chunks = new HashSet<ChunkCoord>();
            foreach (VoxelDesignPoint point in footprint)
            {
                chunks.Add(Chunk(point));
                if (chunks.Count > MaximumCachedChunks)
                {
                    throw new InvalidOperationException("Native tree exceeds the candidate-chunk budget.");
                }
            }
            // Points are checked in footprint order, and the first reserved cell decides the
            // result and is stored in LastIntersection.
            foreach (VoxelDesignPoint point in footprint)
            {
                HashSet<int> reserved = Reservations(Chunk(point));
                if (reserved.Contains(Index(point)))
                {
                    LastIntersection = point;
                    return false;
                }
            }
            return true;
        }

        private HashSet<int> Reservations(ChunkCoord chunk)
        {
            HashSet<int> existing;
            if (_reservations.TryGetValue(chunk, out existing))
            {
                return existing;
            }
            HashSet<int> next = new HashSet<int>();
            IReadOnlyList<VoxelAuthoredDesignPlacement> placements = _planner.PlanChunk(chunk, _seed);
            foreach (VoxelAuthoredDesignPlacement placement in placements)
            {
                // Placements in any other admission mode are skipped, so they reserve nothing and
                // trees may overlap them.
                if (_modes[placement.DesignKey] != VoxelAuthoredTreeAdmissionMode.ExcludeIntersectingTreesV1)
                {
                    continue;
                }
                foreach (VoxelAuthoredDesignPlannedCell cell in _planner.ExpandCellsInChunk(placement, chunk))
                {
                    next.Add(Index(cell.Position));
                }
            }
            // Every insert enqueues exactly one chunk and every eviction dequeues one, so _order
            // and _reservations keep the same set of keys.
            if (_reservations.Count == MaximumCachedChunks)
            {
                _reservations.Remove(_order.Dequeue());
            }
            _reservations.Add(chunk, next);
            _order.Enqueue(chunk);
            return next;
        }

        private static ChunkCoord Chunk(VoxelDesignPoint point)
        {
            // The arithmetic shift floors toward negative infinity. For example, X = -1 maps to
            // chunk -1 and X = 17 maps to chunk 1.
            return new ChunkCoord(point.X >> 4, point.Y >> 4, point.Z >> 4);
        }

        private static int Index(VoxelDesignPoint point)
        {
            const int mask = 15;
            const int size = 16;
            // The local index is x + 16·(z + 16·y), in the range 0 to 4095. For example, the point
            // (-1, 2, 3) gives 15 + 16·(3 + 32) = 575.
            return (point.X & mask) + size * ((point.Z & mask) + size * (point.Y & mask));
        }
    }

    public sealed class VoxelAuthoredTreeInputs
    {
        public VoxelAuthoredTreeInputs(
            VoxelNativeTreeGeometryManifest geometry,
            VoxelFrozenColumnInputs columns)
        {
            Geometry = geometry ?? throw new ArgumentNullException("geometry");
            Columns = columns ?? throw new ArgumentNullException("columns");
            // The hash covers a tagged string in which the two component hashes are separated by
            // newlines, so it changes whenever either component hash changes.
            ConfigHash = VoxelNativeTreeGeometryManifest.Hash(
                "authored-tree-inputs-v1\n" + geometry.ConfigHash + "\n" + columns.ConfigHash + "\n");
        }

        public VoxelNativeTreeGeometryManifest Geometry { get; private set; }
        public VoxelFrozenColumnInputs Columns { get; private set; }
        public string ConfigHash { get; private set; }
        public void RequireGeometryUnchanged() { Geometry.RequireAllUnchanged(); }
    }
}
