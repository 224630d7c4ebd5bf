/*
 * Classifies render types as full cubes and tests whether micro-voxel data is empty, either by
 * header fields alone or, in the canonical check, also by grid contents.
 */
using System.Runtime.CompilerServices;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class VoxelDesignGeometry
    {
        public static bool IsCube(RenderType type) { return type==RenderType.Opaque||type==RenderType.Empty||type==RenderType.OpaqueNoAO||type==RenderType.Opaque6tex||type==RenderType.Cutout||type==RenderType.Cloud; }
        /// <summary>
        /// Null counts as empty; gridData may be null, zero-length or exactly 64 words, and its
        /// contents are not checked here.
        /// </summary>
        public static bool HasEmptyMicroHeader(MicroVoxels micro)
        { if(micro==null)return true;return micro.count==0&&micro.secondaryType==null&&micro.layout==MicroVoxelLayout.Default&&micro.secondaryTypeHeight==8&&!micro.placedInCell&&(micro.palette==null||micro.palette.Length==0)&&(micro.colorIndices==null||micro.colorIndices.Length==0)&&(micro.gridData==null||micro.gridData.Length==0||micro.gridData.Length==64); }
        /// <summary>
        /// Adds to the header test that every grid word is zero.
        /// </summary>
        public static bool HasCanonicalEmptyMicro(MicroVoxels micro)
        { if(!HasEmptyMicroHeader(micro))return false;if(micro!=null&&micro.gridData!=null)for(int i=0;i<micro.gridData.Length;i++)if(micro.gridData[i]!=0UL)return false;return true; }
    }
}
