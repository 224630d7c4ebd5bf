// Stand-in for Voxel Play's BiomeDefinition: the voxels of a terrain column (top and dirt) and
// the zones where the biome applies.
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Biome Definition", fileName = "BiomeDefinition", order = 102)]
    public partial class BiomeDefinition : ScriptableObject {

        public BiomeZone[] zones;
        public VoxelDefinition voxelTop;
        public VoxelDefinition voxelDirt;

        /// <summary>True when the altitude and moisture fall into one of the zones.</summary>
        public bool Contains(float altitude, float moisture) {
            if (zones == null) return false;
            for (int k = 0; k < zones.Length; k++) {
                BiomeZone zone = zones[k];
                if (altitude >= zone.altitudeMin && altitude <= zone.altitudeMax && moisture >= zone.moistureMin && moisture <= zone.moistureMax) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when the altitude, moisture and temperature fall into one of the zones; a zone without a temperature range takes any temperature.</summary>
        public bool Contains(float altitude, float moisture, float temperature) {
            if (zones == null) return false;
            for (int k = 0; k < zones.Length; k++) {
                BiomeZone zone = zones[k];
                if (altitude >= zone.altitudeMin && altitude <= zone.altitudeMax && moisture >= zone.moistureMin && moisture <= zone.moistureMax
                    && (!zone.HasTemperatureRange || (temperature >= zone.temperatureMin && temperature <= zone.temperatureMax))) {
                    return true;
                }
            }
            return false;
        }
    }
}
