// Stand-in for Voxel Play's VoxelDefinition: a kind of voxel (its look as plain values, its
// solidity, colour and path cost). The environment gives it its index when it is added.
using System;
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Voxel Definition", fileName = "VoxelDefinition", order = 103)]
    public partial class VoxelDefinition : ScriptableObject {

        public string title;
        public RenderType renderType = RenderType.Opaque;
        public Color32 tintColor = new Color32(255, 255, 255, 255);
        public Texture2D textureTop, textureSide, textureBottom, textureSample;
        public GameObject model;
        public MicroVoxels microVoxels;
        public bool generateColliders = true;
        [Range(0, 15)]
        public byte opaque = 15;
        [Tooltip("Damage needed to destroy the voxel")]
        public byte resistancePoints = 1;
        [Tooltip("Walk cost multiplier used by the path finder")]
        public float pathfindCost = 1f;
        public bool navigatable = true;
        public AudioClip buildSound, destructionSound, impactSound, pickupSound;
        public AudioClip[] footfalls;

        /// <summary>Position of the definition in the environment's table; 0 is the empty voxel.</summary>
        [NonSerialized]
        public ushort index;

        public bool isSolid {
            get {
                switch (renderType) {
                    case RenderType.Water:
                    case RenderType.Lava:
                    case RenderType.CutoutCross:
                    case RenderType.Cloud:
                    case RenderType.Empty:
                        return false;
                    default:
                        return true;
                }
            }
        }

        public bool isVegetation => renderType == RenderType.CutoutCross;

        public bool usesMicroVoxels => microVoxels != null;
    }
}
