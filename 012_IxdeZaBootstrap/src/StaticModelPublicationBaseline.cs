/*
 * Holds a snapshot of what was gathered to publish a static model: the replay context and gather
 * plan, the model and render JSON, prepared model references, the lighting callback attestation,
 * the chunk scope with one row per resident chunk, and voxel pool details. The constructor sets
 * almost every field once as readonly. Only ProgressState and the per-stage cost table change
 * afterwards. Costs are summed per stage and reported as one string sorted by stage name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed class StaticModelPublicationBaseline
    {
        internal readonly StaticModelReplayContext Context; internal readonly StaticModelGatherPlan Plan;
        internal readonly string ReadSetDigest, ModelJson, RenderJson;
        internal readonly StaticModelPreparedModelReference[] Prepared;
        internal readonly IxdeZaEmissiveLightingCallbacks.Attestation Callbacks;
        internal readonly HashSet<VoxelChunk> Scope; internal readonly ResidentRow[] Residents;
        internal readonly object PoolReference; internal readonly int PoolCapacity, PoolLoadIndex;
        internal readonly VoxelChunk[] OrderedPoolChunks; internal readonly Vector3d WorldPivot;
        internal string ProgressState;
        /// <summary>
        /// Keyed with ordinal comparison, so stage names must match exactly. RecordCost adds to
        /// this table and DescribeCosts reads it.
        /// </summary>
        internal readonly Dictionary<string, long> DiagnosticCosts = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// TryGetValue leaves old at 0 for a new stage, so the first call stores the value and
        /// later calls add to it. For example, recording 12 and then 5 for one stage gives 17.
        /// </summary>
        internal void RecordCost(string stage, long milliseconds)
        { long old; DiagnosticCosts.TryGetValue(stage, out old); DiagnosticCosts[stage] = old + milliseconds; }
        internal string DescribeCosts()
        {
            // Ordinal sorting by stage name keeps the output the same whatever order stages were
            // recorded in. An empty table makes costs an empty string, so the result ends with a
            // trailing comma.
            string costs = String.Join(",", DiagnosticCosts.OrderBy(row => row.Key, StringComparer.Ordinal).Select(row => row.Key + "=" + row.Value + "ms"));
            return "poolLoaded=" + PoolLoadIndex + ",poolCapacity=" + PoolCapacity + "," + costs;
        }
        internal StaticModelPublicationBaseline(StaticModelReplayContext context, StaticModelGatherPlan plan,
            string modelJson, string renderJson, StaticModelPreparedModelReference[] prepared,
            IxdeZaEmissiveLightingCallbacks.Attestation callbacks, HashSet<VoxelChunk> scope,
            ResidentRow[] residents, object poolReference, int poolCapacity, int poolLoadIndex,
            VoxelChunk[] orderedPoolChunks, Vector3d worldPivot)
        {
            // ReadSetDigest is taken from the plan rather than passed in, so it always matches the
            // plan's digest at construction.
            Context = context; Plan = plan; ReadSetDigest = plan.ReadSetDigest;
            ModelJson = modelJson; RenderJson = renderJson; Prepared = prepared;
            Callbacks = callbacks; Scope = scope; Residents = residents;
            PoolReference = poolReference; PoolCapacity = poolCapacity; PoolLoadIndex = poolLoadIndex;
            OrderedPoolChunks = orderedPoolChunks; WorldPivot = worldPivot;
        }
        /// <summary>
        /// Per-chunk state for one resident chunk: its voxels, non-light bytes and their digest,
        /// its position, scale, rotation and parent, and its target and non-target entries keyed by
        /// int.
        /// </summary>
        internal sealed class ResidentRow
        {
            internal VoxelChunk Chunk; internal Voxel[] Voxels; internal string Coordinate;
            internal string NonLightDigest; internal byte[] NonLightBytes;
            internal Vector3d NativePosition; internal Vector3 InitialPosition, LocalScale;
            internal Quaternion LocalRotation; internal Transform Parent;
            internal Dictionary<int, VoxelPlaceholder> NonTargets; internal HashSet<int> Targets;
            internal bool IsPopulated;
        }
    }
}
