// Stand-in for Voxel Play's Boundsd: an axis-aligned box in double precision (centre and size).
using System;

namespace VoxelPlay {

    [Serializable]
    public partial struct Boundsd {
        public Vector3d center;
        public Vector3d size;

        public Boundsd(Vector3d center, Vector3d size) {
            this.center = center;
            this.size = size;
        }

        public Vector3d extents => size * 0.5;
        public Vector3d min => center - extents;
        public Vector3d max => center + extents;

        public bool Contains(Vector3d point) {
            Vector3d lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public bool Intersects(Boundsd other) {
            Vector3d a0 = min, a1 = max, b0 = other.min, b1 = other.max;
            return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
        }
    }
}
