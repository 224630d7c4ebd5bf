// Stand-in for Voxel Play's VillageDefaultGenerator: the detail generator that places village buildings
// (model definitions). The stand-in world places none; the type lets a world list it with its buildings.
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Detail Generators/Village Generator", fileName = "VillageGenerator", order = 102)]
    public partial class VillageDefaultGenerator : VoxelPlayDetailGenerator {
        public ModelDefinition[] buildings;
    }
}
