// Stand-in for Voxel Play's TextureArrayPacker: the textures packed into one texture array for voxel
// materials, with each slice's pixels kept.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class TextureArrayPacker {
        public Texture2DArray textureArray;
        public List<TextureArraySlice> textures = new List<TextureArraySlice>();
    }
}
