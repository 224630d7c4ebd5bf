// Stand-in for Voxel Play's VoxelPlayLightManager (GPU lighting): the camera component that feeds
// the point lights to the shaders. Nothing is drawn here, so it only carries its enabled state.
using UnityEngine;

namespace VoxelPlay.GPULighting {

    public class VoxelPlayLightManager : MonoBehaviour {
    }
}
