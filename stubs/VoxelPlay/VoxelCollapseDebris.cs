// Stand-in for Voxel Play's VoxelCollapseDebris: the component of a piece of debris left by collapsing voxels.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelCollapseDebris : MonoBehaviour {
    }
}
