// Stand-in for Voxel Play's QuadFull: a greedy quad with its colour, texture index and one light value.
using System.Runtime.InteropServices;
using UnityEngine;

namespace VoxelPlay {

    [StructLayout(LayoutKind.Sequential)]
    public partial struct QuadFull {
        public byte x, y, w, h;
        public Color32 color;
        public int textureIndex;
        public float light;
    }
}
