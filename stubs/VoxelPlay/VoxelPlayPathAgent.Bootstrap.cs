// Stand-in for Voxel Play's VoxelPlayPathAgent: walking to a fixed destination (and noting arrival),
// forcing a new path search, the target gates (detection range, losing the target, line of sight,
// going home), turning to face the way it walks, searching again when stuck, where its feet stand
// and the last position it wrote. The collider step, crowd avoidance, separation strength and wading
// depth are held as values: the stand-in's agents have no collider and do not push one another.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayPathAgent {

        [Tooltip("Deepest drop the agent steps down rather than walking round, in voxels")]
        public int maxDrop = 3;
        [Tooltip("Turning speed in degrees per second (0 turns at once)")]
        public float turnSpeed = 360f;
        [Tooltip("Seconds without progress before the path is searched again")]
        public float stuckRepathTime = 2f;
        public float separationStrength = 1f;
        public float crowdAvoidance;
        public int maxWadeDepth = 1;
        public float colliderStepHeight = 0.3f;
        [Tooltip("The target is followed only within this distance (0: any distance)")]
        public float detectionRange;
        [Tooltip("The target is dropped beyond this distance (0: never)")]
        public float loseTargetDistance;
        [Tooltip("The target is followed only while nothing solid stands between the agent and it")]
        public bool requireLineOfSight;
        [Tooltip("When the target is dropped the agent walks back to where it started")]
        public bool returnHome;

        /// <summary>True while the agent walks to a destination set by SetDestination.</summary>
        protected bool hasFixedDestination;
        /// <summary>True once the agent reached its destination.</summary>
        protected bool arrivalNotified;
        /// <summary>Set to search the path again on the next update.</summary>
        protected bool forceRepath;
        /// <summary>Height of the ground under the agent's feet.</summary>
        protected float currentFeet;
        /// <summary>Content version of the chunk the feet were grounded on; -1 grounds them again.</summary>
        protected int groundedContentVersion = -1;
        protected Vector3 lastWrittenPosition;
        protected bool hasWrittenPosition;

        float stuckTime;
        bool hasHome;
        Vector3 home;

        /// <summary>Moves the agent and records the position written.</summary>
        void WritePosition(Vector3 position) {
            if (!hasHome) {
                home = feetPosition;
                hasHome = true;
            }
            transform.position = position;
            lastWrittenPosition = position;
            hasWrittenPosition = true;
            currentFeet = position.y - heightOffset;
        }

        /// <summary>Finds the ground under the feet again when the chunk there changed (or when asked to by -1).</summary>
        void GroundFeet() {
            Vector3 feet = feetPosition;
            VoxelChunk chunk = env.GetChunk(new Vector3d(feet.x, feet.y - 0.5f, feet.z), false);
            int version = chunk != null ? chunk.contentVersion : -1;
            if (groundedContentVersion >= 0 && version == groundedContentVersion) return;
            if (chunk == null || !chunk.isPopulated) return;
            groundedContentVersion = version;
            currentFeet = env.TryFindWalkSurfaceFeetY(feet.x, feet.z, feet.y + 0.5f, out float feetY) ? feetY : feet.y;
        }

        /// <summary>Drops a target out of range (going home when asked) and holds off one out of sight.</summary>
        void UpdateTargetGates() {
            if (target == null) return;
            Vector3 toTarget = target.position - transform.position;
            float distance = toTarget.magnitude;
            if (loseTargetDistance > 0f && distance > loseTargetDistance) {
                target = null;
                path.Clear();
                if (returnHome && hasHome) SetDestination(home);
                return;
            }
            bool seen = detectionRange <= 0f || distance <= detectionRange;
            if (seen && requireLineOfSight && distance > 0f) {
                seen = !env.RayCast(transform.position, toTarget / distance, out VoxelHitInfo hit, distance, 0, ColliderTypes.OnlyVoxels) || hit.distance >= distance;
            }
            if (!seen) path.Clear();
        }

        /// <summary>Turns about Y to face a horizontal direction, at most turnSpeed degrees a second.</summary>
        void TurnTowards(Vector3 flat, float dt) {
            if (flat.sqrMagnitude < 1e-6f) return;
            Quaternion facing = Quaternion.LookRotation(new Vector3(flat.x, 0f, flat.z));
            transform.rotation = turnSpeed > 0f ? Quaternion.RotateTowards(transform.rotation, facing, turnSpeed * dt) : facing;
        }
    }
}
