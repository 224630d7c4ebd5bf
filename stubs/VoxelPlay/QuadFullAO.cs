// Stand-in for Voxel Play's QuadFullAO: a greedy quad with its colour, texture index and one light value a corner (ambient occlusion).
using System.Runtime.InteropServices;
using UnityEngine;

namespace VoxelPlay {

    [StructLayout(LayoutKind.Sequential)]
    public partial struct QuadFullAO {
        public byte x, y, w, h;
        public Color32 color;
        public int textureIndex;
        public float l0, l1, l2, l3;
    }
}
