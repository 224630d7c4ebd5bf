// Stand-in for Unity's simulation of rigid bodies, run after each fixed step's FixedUpdate: a body that
// is not kinematic falls under Physics.gravity (if it uses gravity) and stops where its collider's bounds
// would meet the scene's static geometry; its first contact sends OnCollisionEnter to its scripts. The
// static geometry is what Physics.staticGeometryOverlap answers (not a Unity member: Voxel Play's chunk
// colliders set it); bodies do not meet each other here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody
    {
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        bool m_InContact;

        public Rigidbody()
        {
            s_Bodies.Add(this);
        }

        internal static void Simulate(float step)
        {
            s_Bodies.RemoveAll(b => b == null);
            Func<Bounds, bool> solid = Physics.staticGeometryOverlap;
            if (solid == null) return;
            foreach (Rigidbody body in s_Bodies.ToArray())
            {
                if (body == null || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                if (body.useGravity) body.velocity += Physics.gravity * step;
                Collider shape = body.GetComponent<Collider>();
                Bounds at = shape != null ? shape.bounds : new Bounds(body.transform.position, Vector3.zero);
                Vector3 move = body.velocity * step;
                at.center += move;
                if (!solid(at))
                {
                    body.transform.position += move;
                    body.m_InContact = false;
                    continue;
                }
                body.velocity = Vector3.zero;
                if (body.m_InContact) continue;
                body.m_InContact = true;
                body.gameObject.SendMessage("OnCollisionEnter", new Collision(), SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    public static partial class Physics
    {
        /// <summary>True where a box meets the scene's static geometry (not a Unity member).</summary>
        public static Func<Bounds, bool> staticGeometryOverlap;
    }
}
