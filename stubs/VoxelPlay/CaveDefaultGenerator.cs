// Stand-in for Voxel Play's CaveDefaultGenerator: the detail generator that carves caves. The
// stand-in world carves none; the type lets a world list it (and the game tell it apart).
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Detail Generators/Cave Generator", fileName = "CaveGenerator", order = 101)]
    public partial class CaveDefaultGenerator : VoxelPlayDetailGenerator {
    }
}
