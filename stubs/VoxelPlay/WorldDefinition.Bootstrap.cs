// Stand-in for Voxel Play's WorldDefinition: sky settings, light attenuation, the world's items, its resources
// folder and its underground strata (voxels by depth row and column).
using UnityEngine;

namespace VoxelPlay {

    public partial class WorldDefinition {
        public bool showSun = true, showMoon = true, showStars = true;
        public Color skyTint = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float exposure = 1f;
        public float starColorVariation;
        /// <summary>Cloud cover, 0 (none) to 255 (full).</summary>
        public int cloudCoverage = 128;
        /// <summary>Light levels sunlight loses a voxel it crosses downward, and whether it keeps losing them underground.</summary>
        public int lightSunAttenuation = 1;
        public bool lightSunAttenUnderground = true;
        /// <summary>Light levels torch light loses a voxel it spreads.</summary>
        public int lightTorchAttenuation = 1;
        public ItemDefinition[] items;
        /// <summary>Resources folder (relative) that holds the world's own assets.</summary>
        public string resourcesLocation;
        public VoxelDefinition[][] geologicalStrata;
    }
}
