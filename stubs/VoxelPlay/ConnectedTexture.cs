// Stand-in for Voxel Play's ConnectedTexture: the asset that gives a voxel definition textures that join with
// its neighbours (the stand-in draws nothing, so only the link to the voxel is kept).
using UnityEngine;

namespace VoxelPlay {

    public partial class ConnectedTexture : ScriptableObject {
        public VoxelDefinition voxelDefinition;
    }
}
