// Stand-in for Voxel Play's Quad: one merged face rectangle (x, y, width, height) of a greedy slice.
using System.Runtime.InteropServices;

namespace VoxelPlay {

    [StructLayout(LayoutKind.Sequential)]
    public partial struct Quad {
        public byte x, y, w, h;
    }
}
