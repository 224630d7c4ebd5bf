// Stand-in for Voxel Play's Voxel: setting the packed flags byte (water level and rotation) at once,
// and the quick writes terrain generators use (an opaque solid, or full water) that skip colour.
namespace VoxelPlay {

    public partial struct Voxel {

        public void SetFlags(byte value) {
            _flags = value;
        }

        /// <summary>Makes the cell a full opaque voxel of the definition, keeping its light.</summary>
        public void SetFastOpaque(VoxelDefinition type) {
            typeIndex = type.index;
            red = type.tintColor.r;
            green = type.tintColor.g;
            blue = type.tintColor.b;
            opaque = 15;
            _flags = 0;
        }

        /// <summary>Makes the cell full water of the definition, keeping its light.</summary>
        public void SetFastWater(VoxelDefinition water) {
            typeIndex = water.index;
            red = water.tintColor.r;
            green = water.tintColor.g;
            blue = water.tintColor.b;
            opaque = water.opaque;
            _flags = WATER_MASK;
        }
    }
}
