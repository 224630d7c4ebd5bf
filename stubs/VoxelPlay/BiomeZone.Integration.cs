// Stand-in for Voxel Play's BiomeZone: the temperature range and whether the zone is underground.
namespace VoxelPlay {

    public partial struct BiomeZone {
        public float temperatureMin, temperatureMax;
        /// <summary>The zone applies below the surface (its altitude is a depth).</summary>
        public bool underground;

        /// <summary>True when the zone limits the temperature.</summary>
        public bool HasTemperatureRange => temperatureMin < temperatureMax;
    }
}
