// Stand-in for Voxel Play's VoxelHighlight: the component of the outline drawn around the voxel the player points at.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelHighlight : MonoBehaviour {
    }
}
