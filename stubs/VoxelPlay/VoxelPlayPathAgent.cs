// Stand-in for Voxel Play's VoxelPlayPathAgent: a walker that asks the environment for a voxel
// path to its target every repathInterval seconds and follows it, standing on the ground
// (its transform sits heightOffset above its feet). Knockback pushes it and slows down.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayPathAgent : MonoBehaviour {

        static readonly List<VoxelPlayPathAgent> activeAgents = new List<VoxelPlayPathAgent>();

        /// <summary>The enabled agents.</summary>
        public static IReadOnlyList<VoxelPlayPathAgent> ActiveAgents => activeAgents;

        public Transform target;
        [Tooltip("Seconds between path searches")]
        public float repathInterval = 0.5f;
        public float speed = 3f;
        [Tooltip("Distance to the target where the agent stops")]
        public float stoppingDistance = 1.5f;
        [Tooltip("Agent width and height in voxels")]
        public int agentWidth = 1;
        public int agentHeight = 2;
        [Tooltip("Height of the transform above the agent's feet")]
        public float heightOffset = 1f;
        [Tooltip("Distance kept from other agents")]
        public float separationRadius = 0.6f;
        public FluidTraversal fluidTraversal = FluidTraversal.Allowed;
        [Tooltip("How fast knockback speed is lost, in m/s²")]
        public float knockbackDeceleration = 20f;

        /// <summary>The path being followed (feet positions).</summary>
        public readonly List<Vector3> path = new List<Vector3>();
        /// <summary>The request of the last search, null once it has been handled.</summary>
        public VoxelPathRequest activeRequest;

        protected VoxelPlayEnvironment env;
        int pathIndex;
        float repathTime;
        Vector3 knockback;

        protected virtual void Start() {
            env = VoxelPlayEnvironment.instance;
            repathTime = 0f;
        }

        protected virtual void OnEnable() {
            if (!activeAgents.Contains(this)) activeAgents.Add(this);
        }

        protected virtual void OnDisable() {
            activeAgents.Remove(this);
        }

        /// <summary>Pushes the agent; the push slows by knockbackDeceleration.</summary>
        public void AddKnockback(Vector3 velocity) {
            knockback += velocity;
        }

        protected virtual float GetMoveSpeed() {
            return speed;
        }

        /// <summary>Feet position of the agent.</summary>
        public Vector3 feetPosition => transform.position - new Vector3(0, heightOffset, 0);

        protected virtual void Update() {
            if (env == null) env = VoxelPlayEnvironment.instance;
            if (env == null || !env.initialized) return;
            float dt = Time.deltaTime;
            GroundFeet();
            if (knockback.sqrMagnitude > 0.0001f) {
                MoveBy(knockback * dt);
                float slowed = Mathf.Max(0f, knockback.magnitude - knockbackDeceleration * dt);
                knockback = knockback.normalized * slowed;
                return;
            }
            if (!hasFixedDestination) UpdateTargetGates();
            if (target == null) return;
            if (forceRepath) {
                forceRepath = false;
                repathTime = 0f;
            }
            repathTime -= dt;
            if (repathTime <= 0f) {
                repathTime = repathInterval;
                VoxelPathOptions options = new VoxelPathOptions { agentHeight = agentHeight, agentWidth = agentWidth, fluidTraversal = fluidTraversal, maxDropHeight = maxDrop };
                Vector3 targetFeet = target.position;
                VoxelPlayPathAgent targetAgent = target.GetComponent<VoxelPlayPathAgent>();
                if (targetAgent != null) targetFeet = targetAgent.feetPosition;
                else if (env.TryFindWalkSurfaceFeetY(targetFeet.x, targetFeet.z, targetFeet.y + 0.5f, out float ty)) targetFeet.y = ty;
                activeRequest = env.FindPath(feetPosition, targetFeet, options, OnPathReady);
            }
            FollowPath(dt);
        }

        protected virtual void OnPathReady(VoxelPathRequest request) {
            if (request != activeRequest && activeRequest != null) return;
            activeRequest = null;
            path.Clear();
            pathIndex = 0;
            if (request.status == VoxelPathStatus.CompleteFull || request.status == VoxelPathStatus.CompletePartial) {
                path.AddRange(request.path);
            }
        }

        void FollowPath(float dt) {
            Vector3 toTarget = target.position - (hasFixedDestination ? feetPosition : transform.position);
            toTarget.y = 0;
            if (toTarget.magnitude <= stoppingDistance) {
                if (hasFixedDestination) arrivalNotified = true;
                stuckTime = 0f;
                return;
            }
            if (pathIndex >= path.Count) return;
            Vector3 feet = feetPosition;
            Vector3 waypoint = path[pathIndex];
            Vector3 flat = new Vector3(waypoint.x - feet.x, 0, waypoint.z - feet.z);
            float step = GetMoveSpeed() * dt;
            TurnTowards(flat, dt);
            if (flat.magnitude <= step) {
                WritePosition(waypoint + new Vector3(0, heightOffset, 0));
                pathIndex++;
                stuckTime = 0f;
                return;
            }
            Vector3 move = flat.normalized * step;
            move.y = (waypoint.y - feet.y) * Mathf.Clamp01(step / flat.magnitude);
            Vector3 before = transform.position;
            WritePosition(before + move);
            // No progress for stuckRepathTime seconds makes the agent search its path again.
            stuckTime = (transform.position - before).sqrMagnitude < 1e-8f ? stuckTime + dt : 0f;
            if (stuckRepathTime > 0f && stuckTime >= stuckRepathTime) {
                stuckTime = 0f;
                forceRepath = true;
            }
        }

        /// <summary>Moves horizontally and stands on the ground under the new position.</summary>
        void MoveBy(Vector3 delta) {
            Vector3 p = transform.position + new Vector3(delta.x, 0, delta.z);
            Vector3 feet = p - new Vector3(0, heightOffset, 0);
            if (env.GetVoxel(new Vector3d(feet.x, feet.y + 0.5f, feet.z), false, false).isSolid) return;
            if (env.TryFindWalkSurfaceFeetY(feet.x, feet.z, feet.y + 0.5f, out float feetY)) p.y = feetY + heightOffset;
            WritePosition(p);
        }
    }
}
