// Stand-in for Voxel Play's VoxelPlayEnvironment (ray casts): walks a ray through the voxel grid
// cell by cell and reports the first voxel it enters. Only generated chunks are looked at.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        const float DEFAULT_RAY_DISTANCE = 1000f;

        /// <summary>
        /// Casts a ray over the voxels. maxDistance 0 means 1000. traceDistance is the least
        /// opacity a voxel needs to stop the ray (0: any voxel with content). Water is passed
        /// through when ignoreWater says so, voxels that are not fully opaque when
        /// ignoreTransparentVoxels is set. blockMask and layerMask are accepted for the engine's
        /// colliders, which the stand-in does not have.
        /// </summary>
        public bool RayCast(Vector3d origin, Vector3 direction, out VoxelHitInfo hitInfo, float maxDistance = 0, int traceDistance = 0, ColliderTypes blockMask = ColliderTypes.AnyCollider, int layerMask = -1, bool ignoreInvisibleVoxels = false, bool ignoreTransparentVoxels = false, IgnoreWaterOption ignoreWater = IgnoreWaterOption.None) {
            hitInfo = default(VoxelHitInfo);
            Vector3d dir = ((Vector3d)direction).normalized;
            if (dir.sqrMagnitude == 0) return false;
            double range = maxDistance > 0 ? maxDistance : DEFAULT_RAY_DISTANCE;
            int x = FastMath.FloorToInt(origin.x), y = FastMath.FloorToInt(origin.y), z = FastMath.FloorToInt(origin.z);
            int stepX = dir.x > 0 ? 1 : -1, stepY = dir.y > 0 ? 1 : -1, stepZ = dir.z > 0 ? 1 : -1;
            double deltaX = dir.x != 0 ? System.Math.Abs(1.0 / dir.x) : double.PositiveInfinity;
            double deltaY = dir.y != 0 ? System.Math.Abs(1.0 / dir.y) : double.PositiveInfinity;
            double deltaZ = dir.z != 0 ? System.Math.Abs(1.0 / dir.z) : double.PositiveInfinity;
            double maxX = dir.x != 0 ? ((stepX > 0 ? x + 1 - origin.x : origin.x - x) * deltaX) : double.PositiveInfinity;
            double maxY = dir.y != 0 ? ((stepY > 0 ? y + 1 - origin.y : origin.y - y) * deltaY) : double.PositiveInfinity;
            double maxZ = dir.z != 0 ? ((stepZ > 0 ? z + 1 - origin.z : origin.z - z) * deltaZ) : double.PositiveInfinity;
            double t = 0;
            Vector3 normal = Vector3.zero;
            while (t <= range) {
                Vector3d cell = new Vector3d(x + 0.5, y + 0.5, z + 0.5);
                if (GetVoxelIndex(cell, out VoxelChunk chunk, out int voxelIndex, false) && chunk.isPopulated) {
                    Voxel voxel = chunk.voxels[voxelIndex];
                    if (StopsRay(voxel, traceDistance, ignoreTransparentVoxels, ignoreWater)) {
                        hitInfo.chunk = chunk;
                        hitInfo.voxelIndex = voxelIndex;
                        hitInfo.voxel = voxel;
                        hitInfo.distance = (float)t;
                        hitInfo.point = origin + dir * t;
                        hitInfo.normal = normal;
                        hitInfo.voxelCenter = cell;
                        return true;
                    }
                }
                if (maxX < maxY && maxX < maxZ) {
                    x += stepX; t = maxX; maxX += deltaX; normal = new Vector3(-stepX, 0, 0);
                } else if (maxY < maxZ) {
                    y += stepY; t = maxY; maxY += deltaY; normal = new Vector3(0, -stepY, 0);
                } else {
                    z += stepZ; t = maxZ; maxZ += deltaZ; normal = new Vector3(0, 0, -stepZ);
                }
            }
            return false;
        }

        /// <summary>The same ray cast writing into an existing hit info.</summary>
        public bool RayCast(Vector3 origin, Vector3 direction, ref VoxelHitInfo hitInfo, float maxDistance = 0, int traceDistance = 0, ColliderTypes blockMask = ColliderTypes.AnyCollider, int layerMask = -1, bool ignoreInvisibleVoxels = false, bool ignoreTransparentVoxels = false, IgnoreWaterOption ignoreWater = IgnoreWaterOption.None) {
            return RayCast(origin, direction, out hitInfo, maxDistance, traceDistance, blockMask, layerMask, ignoreInvisibleVoxels, ignoreTransparentVoxels, ignoreWater);
        }

        /// <summary>The same ray cast with only a distance and the layers to hit (the stand-in's world has no layers).</summary>
        public bool RayCast(Vector3d origin, Vector3 direction, out VoxelHitInfo hitInfo, float maxDistance, LayerMask layers) {
            return RayCast(origin, direction, out hitInfo, maxDistance, 0, ColliderTypes.AnyCollider, layers);
        }

        /// <summary>The same ray cast; trigger colliders, which the stand-in does not have, are hit or not as asked.</summary>
        public bool RayCast(Vector3d origin, Vector3 direction, out VoxelHitInfo hitInfo, float maxDistance, int traceDistance, ColliderTypes blockMask, int layerMask, bool queryTriggerInteraction, IgnoreWaterOption ignoreWater) {
            return RayCast(origin, direction, out hitInfo, maxDistance, traceDistance, blockMask, layerMask, false, false, ignoreWater);
        }

        /// <summary>The same ray cast by distance, with a material filter and a colliders-only switch the
        /// stand-in has nothing to apply to (every voxel is its own collider).</summary>
        public bool RayCast(Vector3d origin, Vector3 direction, out VoxelHitInfo hitInfo, ColliderTypes colliderTypes, float distance, int layerMask, int materialFilter, bool onlyColliders, IgnoreWaterOption ignoreWater) {
            return RayCast(origin, direction, out hitInfo, distance, 0, colliderTypes, layerMask, false, false, ignoreWater);
        }

        static bool StopsRay(Voxel voxel, int minOpaque, bool ignoreTransparentVoxels, IgnoreWaterOption ignoreWater) {
            VoxelDefinition type = voxel.type;
            if (type == null) return false;
            if (ignoreWater != IgnoreWaterOption.None && type.renderType == RenderType.Water) return false;
            if (ignoreTransparentVoxels && voxel.opaque < 15) return false;
            return voxel.opaque >= minOpaque;
        }
    }
}
