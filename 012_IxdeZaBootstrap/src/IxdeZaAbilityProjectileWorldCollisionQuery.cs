/*
 * Reports how far along a path the first solid obstruction lies, as a fraction of its length. It
 * combines a Unity physics raycast with point samples against a voxel environment. The smaller
 * fraction from the two checks wins, and false means neither check found anything.
 */
using System;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaAbilityProjectileWorldCollisionQuery
        : IIxdeZaAbilityProjectileCollisionQuery
    {
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast layer, which the mask below excludes.
        /// </summary>
        private const int IgnoreRaycastLayer = 2;
        private const float VoxelSampleSpacing = 0.2f;

        private readonly VoxelPlayEnvironment _environment;
        private readonly Func<Collider, bool> _ignoreCollider;

        public IxdeZaAbilityProjectileWorldCollisionQuery(
            VoxelPlayEnvironment environment,
            Func<Collider, bool> ignoreCollider = null)
        {
            _environment = environment;
            _ignoreCollider = ignoreCollider;
        }

        public bool TryGetWorldHitFraction(
            Vector3 start,
            Vector3 end,
            out float fraction)
        {
            fraction = float.PositiveInfinity;
            var delta = end - start;
            float distance = delta.magnitude;
            // Zero-length or non-finite paths report no hit.
            if (!float.IsFinite(distance) || distance <= Mathf.Epsilon)
                return false;

            var direction = delta / distance;
            int layerMask = ~(1 << IgnoreRaycastLayer);
            var hits = Physics.RaycastAll(
                start,
                direction,
                distance,
                layerMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;
                if (collider == null || !collider.enabled
                    || !collider.gameObject.activeInHierarchy)
                    continue;
                if (_ignoreCollider != null && _ignoreCollider(collider))
                    continue;
                // RaycastAll results are not ordered by distance, so the minimum over all accepted
                // hits is kept; for example, a hit at 3 m on a 4 m path gives 0.75.
                fraction = Mathf.Min(
                    fraction,
                    hits[i].distance / distance);
            }

            if (_environment != null)
            {
                // Samples start one step in and end at the path's end, so the start point itself
                // is never tested. Example: a 1 m path gives 5 samples at 0.2, 0.4 … 1.0. The
                // first colliding sample is taken, so the voxel fraction is only as fine as the
                // spacing.
                int samples = Mathf.Max(
                    1,
                    Mathf.CeilToInt(distance / VoxelSampleSpacing));
                for (int step = 1; step <= samples; step++)
                {
                    float sampleFraction = step / (float)samples;
                    var sample = Vector3.Lerp(
                        start,
                        end,
                        sampleFraction);
                    if (_environment.CheckCollision(sample))
                    {
                        fraction = Mathf.Min(
                            fraction,
                            sampleFraction);
                        break;
                    }
                }
            }

            return !float.IsPositiveInfinity(fraction);
        }
    }
}
