// Stand-in for Voxel Play's VoxelPlayLight: a point light Voxel Play draws itself (a virtual light)
// or with the Unity Light on the same GameObject (pointLight). Nothing is drawn here.
using UnityEngine;

namespace VoxelPlay {

    public class VoxelPlayLight : MonoBehaviour {
        public bool virtualLight;
        public bool overrideWorldLighting;
        public Color lightColor = Color.white;
        public float lightIntensity = 1f;
        public float lightRange = 10f;
        public float lightScattering = 1f;
        public Light pointLight;

        void Awake() {
            if (pointLight == null) pointLight = GetComponent<Light>();
        }
    }
}
