// Stand-in for Voxel Play's ItemDefinition: the tint its icon and dropped model are shown with.
using UnityEngine;

namespace VoxelPlay {

    public partial class ItemDefinition {
        public Color color = Color.white;
    }
}
