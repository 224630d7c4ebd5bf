// Stand-in for Voxel Play's VoxelPlayCharacterControllerBase: the player component on the controller's object.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayCharacterControllerBase {
        VoxelPlayPlayer _player;

        /// <summary>The VoxelPlayPlayer on this object, added when first asked for.</summary>
        public VoxelPlayPlayer player {
            get {
                if (_player == null) {
                    _player = GetComponent<VoxelPlayPlayer>();
                    if (_player == null) _player = gameObject.AddComponent<VoxelPlayPlayer>();
                }
                return _player;
            }
        }
    }
}
