// Stand-in for UnityEngine.Pose: a position with a rotation.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Pose : IEquatable<Pose>
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static Pose identity => new Pose(Vector3.zero, Quaternion.identity);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public bool Equals(Pose other) => position == other.position && rotation == other.rotation;
        public override bool Equals(object obj) => obj is Pose other && Equals(other);
        public override int GetHashCode() => position.GetHashCode() ^ (rotation.GetHashCode() << 1);
        public static bool operator ==(Pose a, Pose b) => a.Equals(b);
        public static bool operator !=(Pose a, Pose b) => !a.Equals(b);
    }
}
