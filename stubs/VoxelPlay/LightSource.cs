// Stand-in for Voxel Play's LightSource: a light a chunk keeps for a voxel or a held item (its
// object, voxel, hit, item, intensity and colour).
using UnityEngine;

namespace VoxelPlay {

    public class LightSource {
        public GameObject gameObject;
        public int voxelIndex;
        public VoxelHitInfo hitInfo;
        public ItemDefinition itemDefinition;
        public byte lightIntensity;
        public Color lightColor;
    }
}
