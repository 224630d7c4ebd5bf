// Stand-in for Voxel Play's MicroVoxelsPrototype.SideVertexData: vertices, uvs and colours of one side of a micro-voxel prototype.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class MicroVoxelsPrototype {

        public partial struct SideVertexData {
            public List<Vector3> vertices;
            public List<Vector2> uvs;
            public List<Color32> colors;
        }
    }
}
