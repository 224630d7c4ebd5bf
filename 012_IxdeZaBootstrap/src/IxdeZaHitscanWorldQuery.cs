/*
 * Answers hitscan queries for the simulation by tracing a ray against both voxel blocks and Unity
 * physics colliders. TryTrace rejects bad input and takes a voxel ray cast as the first world hit.
 * It then lets colliders that contain the origin or lie along the ray replace that hit, using
 * Consider's nearest-hit rules. A trace succeeds only when a line cast over the voxel cells up to
 * the chosen hit fits the reused cell buffer and every cell lies in a populated chunk.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Hitscan world query combining a voxel ray cast with Unity's
    /// ray/collider casts, then confirming that every voxel cell up to the
    /// selected hit lies in a populated chunk. Voxel chunk colliders are
    /// ignored here; voxel occupancy is queried instead.
    /// </summary>
    public sealed class IxdeZaHitscanWorldQuery : IHitscanWorldQuery
    {
        /// <summary>
        /// TryTrace rejects ranges above this. A trace that meets nothing reports a Range hit at
        /// the requested range.
        /// </summary>
        public const double MaximumTraceRange = 1024.0;
        private const double EyeHeight = 1.35;

        private readonly VoxelPlayEnvironment _environment;
        private readonly Func<EntityId, Collider> _sourceCollider;
        private readonly Func<Collider, EntityId> _resolveEntity;
        private readonly Func<EntityId, EntityId, bool> _legalTarget;
        /// <summary>
        /// Reused across traces and grown only when a trace needs more cells than it holds.
        /// </summary>
        private VoxelIndex[] _cells = Array.Empty<VoxelIndex>();

        public IxdeZaHitscanWorldQuery(VoxelPlayEnvironment environment,
            Func<EntityId, Collider> sourceCollider, Func<Collider, EntityId> resolveEntity,
            Func<EntityId, EntityId, bool> legalTarget)
        {
            _environment = environment;
            _sourceCollider = sourceCollider ?? throw new ArgumentNullException("sourceCollider");
            _resolveEntity = resolveEntity ?? throw new ArgumentNullException("resolveEntity");
            _legalTarget = legalTarget ?? throw new ArgumentNullException("legalTarget");
        }

        public bool TryGetAimOrigin(EntityId actor, AbilityVector bodyPosition,
            out AbilityVector origin)
        {
            // The origin is written even when false is returned for an invalid actor or an
            // out-of-bounds origin.
            origin = new AbilityVector(
                bodyPosition.X, bodyPosition.Y + EyeHeight, bodyPosition.Z);
            return actor.IsValid && IsRepresentable(origin);
        }

        public bool IsLegalTarget(EntityId actor, EntityId target)
        {
            return _legalTarget(actor, target);
        }

        public bool TryTrace(EntityId actor, AbilityVector origin,
            AbilityVector direction, double range, out HitscanHit hit)
        {
            hit = default(HitscanHit);
            if (_environment == null || !_environment.initialized || !actor.IsValid
                || !IsRepresentable(origin) || !direction.IsFinite
                || double.IsNaN(range) || range <= 0.0 || range > MaximumTraceRange)
            {
                return false;
            }
            var o = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
            var d = new Vector3((float)direction.X, (float)direction.Y, (float)direction.Z);
            // The direction must already be unit length, within 0.001 on its squared magnitude;
            // for example, (0.6, 0.8, 0) gives exactly 1. Normalize then removes the small
            // remaining error.
            if (float.IsNaN(d.sqrMagnitude) || Math.Abs(d.sqrMagnitude - 1) > 0.001f) return false;
            d.Normalize();

            float maxDistance = (float)range;
            // A tiny positive double range can round to 0f, so the cast value is checked again.
            if (maxDistance <= 0f) return false;
            var selected = new HitscanHit(HitscanHitKind.Range, range, default(EntityId));
            if (_environment.RayCast((Vector3d)o, d, out VoxelHitInfo voxelHit,
                maxDistance, 0,
                ColliderTypes.Cube, -1, false, true,
                IgnoreWaterOption.RespectIgnoreWaterFlagInItemDefinition))
            {
                // A voxel hit farther than the range is clamped to it.
                selected = new HitscanHit(HitscanHitKind.World,
                    Math.Min(range, voxelHit.distance), default(EntityId));
            }

            // Flush pending transform changes before querying physics. A
            // collider containing the origin counts as a hit at distance zero.
            Physics.SyncTransforms();
            const float Tunneling = 0.001f;
            Collider source = _sourceCollider(actor);
            foreach (var collider in Physics.OverlapSphere(o, Tunneling, ~0,
                QueryTriggerInteraction.Ignore))
            {
                if (Ignore(collider, source)) continue;
                // ClosestPoint returns the point itself when the point lies inside the collider,
                // so only colliders containing the origin pass.
                if (collider.ClosestPoint(o) != o) continue;
                Consider(collider, 0.0, ref selected);
            }
            foreach (var unityHit in Physics.RaycastAll(o, d, maxDistance, ~0,
                QueryTriggerInteraction.Ignore))
            {
                if (Ignore(unityHit.collider, source)) continue;
                Consider(unityHit.collider, unityHit.distance, ref selected);
            }

            // Walk the voxel cells up to the selected hit; every cell must
            // lie in a populated chunk and the buffer must not overflow.
            Vector3 e = o + d * (float)selected.Distance;
            // The cell budget is the Manhattan length of the segment plus 8: from origin (0,0,0)
            // to end (3,4,0) gives 7 + 8 = 15.
            int count = Mathf.CeilToInt(Mathf.Abs(e.x - o.x) + Mathf.Abs(e.y - o.y)
                + Mathf.Abs(e.z - o.z)) + 8;
            if (_cells.Length < count) _cells = new VoxelIndex[count];
            int added = _environment.LineCastAllCells((Vector3d)o, (Vector3d)e, _cells, 0);
            // A full buffer may mean the cells were cut off, so it fails the trace just like an
            // empty walk.
            if (added == 0 || added == _cells.Length) return false;
            for (int i = 0; i < added; i++)
                if (_cells[i].chunk == null || !_cells[i].chunk.isPopulated) return false;

            hit = selected;
            return true;
        }

        private void Consider(Collider collider, double distance, ref HitscanHit nearest)
        {
            // Farther hits never replace the current one. At equal distance, a new hit of any kind
            // replaces a Range hit, a world hit replaces an entity, and between two entities the
            // lower id wins: id 3 replaces id 7 at 5.0.
            if (distance > nearest.Distance) return;
            EntityId target = _resolveEntity(collider);
            var kind = target.IsValid ? HitscanHitKind.Entity : HitscanHitKind.World;
            // World geometry wins any same-distance tie; two entities order by
            // their ids.
            if (distance == nearest.Distance && nearest.Kind == HitscanHitKind.World)
                return;
            if (distance == nearest.Distance && kind == HitscanHitKind.Entity
                && nearest.Kind == HitscanHitKind.Entity
                && target.Value >= nearest.Target.Value) return;
            nearest = new HitscanHit(kind, distance, target);
        }

        private static bool Ignore(Collider collider, Collider source)
        {
            // Besides chunk colliders, the actor's own collider and any collider that is its
            // ancestor or descendant in the transform hierarchy are skipped. With no source
            // collider, only nulls and chunk colliders are skipped.
            return collider == null
                || collider.GetComponentInParent<VoxelChunk>() != null
                || (source != null && (collider == source
                    || collider.transform.IsChildOf(source.transform)
                    || source.transform.IsChildOf(collider.transform)));
        }

        private static bool IsRepresentable(AbilityVector point)
        {
            // Each coordinate must be finite and below one million in magnitude.
            return point.IsFinite && Math.Abs(point.X) < 1000000.0
                && Math.Abs(point.Y) < 1000000.0 && Math.Abs(point.Z) < 1000000.0;
        }
    }
}
