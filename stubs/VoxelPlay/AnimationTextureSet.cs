// Stand-in for Voxel Play's AnimationTextureSet: the top, side and bottom textures of one animation frame of a voxel.
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial class AnimationTextureSet {
        public Texture2D textureTop, textureSide, textureBottom;
    }
}
