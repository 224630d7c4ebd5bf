/*
 * Answers ability-side world questions for Unity: whether a direction-targeted move from one point
 * to another is unobstructed, and where a voxel address sits in world space. IsClear runs three
 * checks in order and fails on the first blocker: a capsule sweep along the path, an overlap test
 * at the destination, and point samples against the voxel environment. The capsule's radius,
 * height and centre offset are set once in the constructor, from the controller's
 * CharacterController or from fixed defaults when there is none.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Narrow Unity implementation of the deterministic ability-side world
    /// query. Line-of-sight ignores the local player's own CharacterController,
    /// while a second kinematic clearance capsule checks the arrival position.
    /// </summary>
    public sealed class IxdeZaAbilityWorldCollisionQuery
        : IAbilityWorldQuery
    {
        /// <summary>
        /// Fallback capsule dimensions used when no CharacterController is found.
        /// </summary>
        private const float DefaultRadius = 0.38f;
        private const float DefaultHeight = 1.80f;
        private const float DefaultSkinClearance = 0.02f;
        private const float VoxelSampleSpacing = 0.25f;
        private const int IgnoreRaycastLayer = 2;

        private readonly VoxelPlayEnvironment _environment;
        private readonly Collider _ignoredCollider;
        private readonly Vector3 _center;
        private readonly float _radius;
        private readonly float _height;

        public IxdeZaAbilityWorldCollisionQuery(
            VoxelPlayEnvironment environment,
            VoxelPlayFirstPersonController controller = null)
        {
            _environment = environment;
            // Uses the controller's characterController field, falling back to a component lookup
            // on the same GameObject.
            var characterController
                = controller == null
                    ? null
                    : controller.characterController
                        ?? controller.GetComponent<CharacterController>();
            _ignoredCollider = characterController;
            _center = characterController == null
                ? Vector3.zero
                : characterController.center;
            // Shrinks the radius inside the skin so resting contacts do not count as blocking.
            // Example: radius 0.5, skinWidth 0.08 and height 2 give _radius 0.41, a skin clearance
            // of 0.09 and _height 1.82. With no controller the values are 0.38 and 1.76.
            _radius = characterController == null
                ? DefaultRadius
                : Mathf.Max(
                    0.05f,
                    characterController.radius
                        - characterController.skinWidth - 0.01f);
            float skinClearance = characterController == null
                ? DefaultSkinClearance
                : Mathf.Max(
                    DefaultSkinClearance,
                    characterController.skinWidth + 0.01f);
            float height = characterController == null
                ? DefaultHeight
                : characterController.height;
            // Height never drops below the diameter, so the capsule stays a valid shape.
            _height = Mathf.Max(
                height - skinClearance * 2.0f,
                _radius * 2.0f);
        }

        /// <summary>
        /// Every entity target is accepted here.
        /// </summary>
        public bool IsLegalEntityTarget(
            EntityId sourceActor,
            EntityId targetActor,
            ContentHandle ability)
            => true;

        public bool HasLineOfSight(
            EntityId sourceActor,
            AbilityVector origin,
            AbilityTarget target,
            AbilityVector resolvedPosition)
        {
            // Only direction targets are checked against the movement path.
            return target.Mode != AbilityTargetMode.Direction
                || IsClear(origin, resolvedPosition);
        }

        public bool TryResolveVoxel(
            VoxelAddress voxel,
            out AbilityVector position,
            out uint revision)
        {
            position = default;
            revision = 0;
            // Chunks are 16 voxels per side; indices outside 0..4095 are rejected.
            if (voxel.LocalIndex < 0 || voxel.LocalIndex >= 16 * 16 * 16)
                return false;

            const int side = 16;
            // Index layout is x fastest, then z, then y. Example: index 273 gives x 1, z 1, y 1,
            // and chunk (2,0,−1) resolves to the voxel centre (33.5, 1.5, −14.5). revision is
            // always 0.
            int localX = voxel.LocalIndex % side;
            int localZ = (voxel.LocalIndex / side) % side;
            int localY = voxel.LocalIndex / (side * side);
            position = new AbilityVector(
                voxel.Chunk.X * (double)side + localX + 0.5,
                voxel.Chunk.Y * (double)side + localY + 0.5,
                voxel.Chunk.Z * (double)side + localZ + 0.5);
            return position.IsFinite;
        }

        public bool IsClear(
            AbilityVector origin,
            AbilityVector destination)
        {
            // Non-finite endpoints and a zero-length move are both reported as not clear.
            if (!origin.IsFinite || !destination.IsFinite)
                return false;
            var start = ToVector3(origin);
            var end = ToVector3(destination);
            var delta = end - start;
            float distance = delta.magnitude;
            if (!IsFinite(distance) || distance <= Mathf.Epsilon)
                return false;
            var direction = delta / distance;

            // First stage: sweep the capsule from the start pose along the whole path; any hit
            // that passes IsBlocking fails the check.
            GetCapsule(start, out var bottom, out var top);
            int layerMask = ~(1 << IgnoreRaycastLayer);
            var hits = Physics.CapsuleCastAll(
                bottom,
                top,
                _radius,
                direction,
                distance,
                layerMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                if (IsBlocking(hits[i].collider))
                    return false;
            }

            // Second stage: the capsule at the arrival position must not overlap any blocking
            // collider.
            GetCapsule(end, out bottom, out top);
            var overlaps = Physics.OverlapCapsule(
                bottom,
                top,
                _radius,
                layerMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps.Length; i++)
            {
                if (IsBlocking(overlaps[i]))
                    return false;
            }
            // The voxel stage runs only after both physics stages pass.
            return IsVoxelPathClear(start, end, distance);
        }

        private bool IsVoxelPathClear(
            Vector3 start,
            Vector3 end,
            float distance)
        {
            // With no voxel environment, only the physics checks apply.
            if (_environment == null)
                return true;

            // Samples start one spacing past the origin and include the destination; a 1 m move
            // gives 4 samples. Adding _center shifts each sample to the capsule centre, as
            // GetCapsule does.
            int samples = Mathf.Max(
                1,
                Mathf.CeilToInt(distance / VoxelSampleSpacing));
            float halfSegment = Mathf.Max(
                0.0f,
                _height * 0.5f - _radius);
            // The voxel probe ring is slightly narrower than the physics capsule radius.
            float voxelRadius = Mathf.Max(
                0.05f,
                _radius - DefaultSkinClearance);
            for (int step = 1; step <= samples; step++)
            {
                var sample = Vector3.Lerp(
                    start,
                    end,
                    step / (float)samples) + _center;
                if (IsVoxelBlocked(
                        sample,
                        halfSegment,
                        voxelRadius))
                    return false;
            }
            return true;
        }

        private bool IsVoxelBlocked(
            Vector3 center,
            float halfSegment,
            float radius)
        {
            // Probes rings at the capsule centre and at both end-sphere centres, plus one point at
            // the very top of the upper cap.
            var bottom = center + Vector3.down * halfSegment;
            var top = center + Vector3.up * halfSegment;
            return ProbeVoxel(center, radius)
                || ProbeVoxel(bottom, radius)
                || ProbeVoxel(top, radius)
                || _environment.CheckCollision(
                    top + Vector3.up * radius);
        }

        private bool ProbeVoxel(Vector3 center, float radius)
        {
            if (_environment.CheckCollision(center))
                return true;
            if (_environment.CheckCollision(
                    center + Vector3.right * radius))
                return true;
            if (_environment.CheckCollision(
                    center + Vector3.left * radius))
                return true;
            if (_environment.CheckCollision(
                    center + Vector3.forward * radius))
                return true;
            if (_environment.CheckCollision(
                    center + Vector3.back * radius))
                return true;
            // 0.70710677 is cos 45°, so the four diagonal probes lie on the same horizontal circle
            // as the four axis probes, giving eight points around it.
            float diagonal = radius * 0.70710677f;
            if (_environment.CheckCollision(
                    center + new Vector3(
                        diagonal,
                        0.0f,
                        diagonal)))
                return true;
            if (_environment.CheckCollision(
                    center + new Vector3(
                        diagonal,
                        0.0f,
                        -diagonal)))
                return true;
            if (_environment.CheckCollision(
                    center + new Vector3(
                        -diagonal,
                        0.0f,
                        diagonal)))
                return true;
            return _environment.CheckCollision(
                center + new Vector3(
                    -diagonal,
                    0.0f,
                    -diagonal));
        }

        private void GetCapsule(
            Vector3 position,
            out Vector3 bottom,
            out Vector3 top)
        {
            var center = position + _center;
            // Unity capsule queries take the centres of the two end spheres, so each lies half the
            // height minus the radius from the capsule centre.
            float half = Mathf.Max(0.0f, _height * 0.5f - _radius);
            bottom = center + Vector3.down * half;
            top = center + Vector3.up * half;
        }

        /// <summary>
        /// The ignored controller's collider never blocks, and disabled colliders and colliders on
        /// inactive objects are skipped too.
        /// </summary>
        private bool IsBlocking(Collider candidate)
            => candidate != null
                && candidate != _ignoredCollider
                && candidate.enabled
                && candidate.gameObject.activeInHierarchy;

        private static Vector3 ToVector3(AbilityVector value)
            => new((float)value.X, (float)value.Y, (float)value.Z);

        private static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
