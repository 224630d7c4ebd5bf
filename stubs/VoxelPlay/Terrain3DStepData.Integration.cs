// Stand-in for Voxel Play's Terrain3DStepData: the texture last loaded into noiseValues.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial struct Terrain3DStepData {
        [NonSerialized]
        public Texture2D lastTextureLoaded;
    }
}
