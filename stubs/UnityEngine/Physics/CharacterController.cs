// Stand-in for UnityEngine.CharacterController: a capsule moved by Move, stopped per axis by the
// bounds of other non-trigger colliders; grounded when a downward move is stopped.
namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        Bounds BoundsAt(Vector3 position)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float h = Mathf.Max(height * Mathf.Abs(s.y), 2f * r);
            return new Bounds(position + transform.rotation * Vector3.Scale(center, s), new Vector3(2f * r, h, 2f * r));
        }

        public override Bounds bounds => BoundsAt(transform.position);

        bool Blocked(Vector3 position)
        {
            Bounds b = BoundsAt(position);
            // Other CharacterControllers never block here, whereas Unity's controllers collide
            // with each other.
            foreach (Collider c in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (!ReferenceEquals(c, this) && !(c is CharacterController)) return true;
            return false;
        }

        /// <summary>
        /// slopeLimit, stepOffset, skinWidth and minMoveDistance are ignored, so the controller
        /// neither climbs steps nor slides along slopes as in Unity; each axis is tried whole and
        /// dropped when blocked.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            Vector3 pos = start;
            CollisionFlags flags = CollisionFlags.None;
            if (!enabled)
            {
                transform.position = start + motion;
                return flags;
            }
            for (int axis = 0; axis < 3; axis++)
            {
                if (motion[axis] == 0f) continue;
                Vector3 next = pos;
                next[axis] += motion[axis];
                if (Blocked(next))
                {
                    if (axis == 1) flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
                    else flags |= CollisionFlags.Sides;
                    continue;
                }
                pos = next;
            }
            transform.position = pos;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }

        public bool SimpleMove(Vector3 speed)
        {
            Move((speed + Physics.gravity) * Time.deltaTime);
            return isGrounded;
        }
    }
}
