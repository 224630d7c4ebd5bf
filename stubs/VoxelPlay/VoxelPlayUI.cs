// Stand-in for Voxel Play's VoxelPlayUI: the engine's own in-game interface (console, inventory,
// status bar). The stand-in shows none of it; the project puts its own interface in its place.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayUI : MonoBehaviour {
    }
}
