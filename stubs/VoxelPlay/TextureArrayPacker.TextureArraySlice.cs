// Stand-in for one slice of Voxel Play's TextureArrayPacker: the pixels of one packed texture.
using UnityEngine;

namespace VoxelPlay {

    public partial class TextureArrayPacker {

        public partial class TextureArraySlice {
            public Color32[] colors;
        }
    }
}
