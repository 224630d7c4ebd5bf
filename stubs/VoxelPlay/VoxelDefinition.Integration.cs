// Stand-in for Voxel Play's VoxelDefinition: the look, placement and behaviour settings the game's
// Voxel Play integration reads (nothing is drawn; they only hold values).
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelDefinition {

        public Texture2D icon;
        public Texture2D textureRight, textureLeft, textureForward;
        public GameObject prefab;
        public bool prefabUsesCollider;
        public bool createGameObject = true;
        public Mesh mesh;
        public bool gpuInstancing;
        public Vector3 offset;
        public bool offsetRandom;
        public Vector3 offsetRandomRange;
        public Vector3 rotation;
        public bool rotationRandomY;
        public Vector3 scale = Vector3.one;
        public bool isDynamic;
        public bool allowsTextureRotation;
        public bool supportsMicroVoxels = true;
        [Range(0, 15)]
        public byte lightIntensity;
        public SmoothGeometryMode smoothGeometry = SmoothGeometryMode.Disabled;
        /// <summary>Height of the voxel in sixteenths (16 is a full voxel).</summary>
        public byte height = 16;
        /// <summary>The voxel may be attached to a wall.</summary>
        public bool placeOnWall;
        public CustomVoxelDefinitionForRendering customVoxelDefinitionForRendering;

        public bool isLiquid => renderType == RenderType.Water || renderType == RenderType.Lava;

        public bool hasCustomRenderingProvider => customVoxelDefinitionForRendering != null;

        /// <summary>The rotation of a custom voxel at a position (a random quarter turn about Y when asked for).</summary>
        public Quaternion GetRotation(Vector3d position) {
            Vector3 angles = rotation;
            if (rotationRandomY) angles.y += WorldRand.RangeNoState(0, 4, position) * 90f;
            return Quaternion.Euler(angles);
        }

        /// <summary>The offset of a custom voxel at a position (plus a random part within offsetRandomRange when asked for).</summary>
        public Vector3 GetOffset(Vector3d position) {
            if (!offsetRandom) return offset;
            Vector3 r = new Vector3(WorldRand.GetValueNoState(position, 1) - 0.5f, WorldRand.GetValueNoState(position, 2) - 0.5f, WorldRand.GetValueNoState(position, 3) - 0.5f);
            return offset + Vector3.Scale(r, offsetRandomRange);
        }
    }
}
