/*
 * Counts the exposed faces of every counted voxel in a 16×16×16 chunk. Interior neighbours are
 * read from the chunk itself. Boundary faces are read from six neighbour chunks, or always counted
 * when no neighbours are given.
 */
using System;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal static class NativeWorkerCubeFaces
    {
        internal static int CountConservative(Voxel[] center)
        { RequireCenter(center); return Count(center, null); }
        internal static int CountVisible(Voxel[] center, Voxel[][] faces)
        {
            RequireCenter(center);
            if (faces==null || faces.Length!=6) throw new NotSupportedException("Cube face arithmetic needs six4096-cell neighbors.");
            for(int i=0;i<6;i++)RequireCenter(faces[i]);
            return Count(center,faces);
        }
        private static void RequireCenter(Voxel[]cells){if(cells==null||cells.Length!=4096)throw new NotSupportedException("Cube face arithmetic requires4096-cell input.");}
        private static bool Exposed(Voxel[][] faces,int side,int index){return faces==null || faces[side][index].opaque<15;}
        /// <summary>
        /// Cells are indexed x*256+y*16+z, and a face counts when its neighbour's opaque value is
        /// below 15. Faces 0 and 1 read the facing x-slices (3840 is x=15), faces 2 and 3 the
        /// z-slices, and faces 4 and 5 the y-slices (240 is y=15). A lone counted voxel among clear
        /// cells adds 6.
        /// </summary>
        private static int Count(Voxel[] center,Voxel[][] faces)
        {
            int sum = 0;
            for (int x=0; x<16; x++) for (int y=0; y<16; y++) for (int z=0; z<16; z++)
            {
                int i = x * 256 + y * 16 + z;
                // Cells whose typeIndex is 2 or lower add no faces.
                if (center[i].typeIndex <= 2) continue;
                if (x < 15 ? center[i + 256].opaque < 15 : Exposed(faces,0,y*16+z)) sum++;
                if (x > 0 ? center[i - 256].opaque < 15 : Exposed(faces,1,3840+y*16+z)) sum++;
                if (z > 0 ? center[i - 1].opaque < 15 : Exposed(faces,2,x*256+y*16+15)) sum++;
                if (z < 15 ? center[i + 1].opaque < 15 : Exposed(faces,3,x*256+y*16)) sum++;
                if (y < 15 ? center[i + 16].opaque < 15 : Exposed(faces,4,x*256+z)) sum++;
                if (y > 0 ? center[i - 16].opaque < 15 : Exposed(faces,5,x*256+240+z)) sum++;
            }
            return sum;
        }
    }
}
