// Stand-in for Voxel Play's MicroVoxelsPrototype: the mesh data shared by micro-voxel cells of one shape
// (face vertices a side, face hashes, colour and slab flags, bounds).
using UnityEngine;

namespace VoxelPlay {

    public partial class MicroVoxelsPrototype {
        public SideVertexData[] sidesVertexData;
        public ulong[] faceHashes;
        public bool hasColors;
        public bool isSlab;
        public byte slabMinY, slabMaxY;
        public Bounds bounds;
    }
}
