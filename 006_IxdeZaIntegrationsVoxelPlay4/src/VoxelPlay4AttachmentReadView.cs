/*
 * Answers per-cell attachment queries against a VoxelPlay environment. TryRead and TryReadSupport
 * both go through TryReadVoxel, which turns a chunk-and-local-index address into the voxel's
 * world-space center, looks it up in the environment and passes the voxel facts to the static
 * TryClassify. TryRead also asks the caller-supplied occupancy function and fails when that has no
 * answer, while TryReadSupport ignores it. A false return means the cell could not be judged, and
 * the outputs then keep their defaults of no faces and occupied.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Reads supporting faces and occupancy of known cells. Fluids and non-collidable render data count as
    /// occupied but never provide supporting faces.
    /// </summary>
    public sealed class VoxelPlay4AttachmentReadView : ISurfaceAttachmentReadView, ISurfaceAttachmentSupportReadView
    {
        private readonly VoxelPlayEnvironment _environment;
        /// <summary>
        /// A null result means this source cannot answer for the cell, which makes TryRead fail;
        /// true marks the cell occupied even when the voxel itself is empty.
        /// </summary>
        private readonly Func<VoxelAddress, bool?> _additionalOccupancy;
        /// <summary>
        /// Chunk edge of 16 cells; its Contains check gates addresses, and its sizes split local
        /// indices into coordinates.
        /// </summary>
        private readonly VoxelGridLayout _layout = new VoxelGridLayout(16);

        public VoxelPlay4AttachmentReadView(VoxelPlayEnvironment environment, Func<VoxelAddress, bool?> additionalOccupancy)
        {
            if ((UnityEngine.Object)environment == (UnityEngine.Object)null) throw new ArgumentNullException(nameof(environment));
            _environment = environment;
            _additionalOccupancy = additionalOccupancy ?? throw new ArgumentNullException(nameof(additionalOccupancy));
        }

        public bool TryRead(VoxelAddress cell, out AttachmentFaces supportingFaces, out bool occupied)
        {
            supportingFaces = AttachmentFaces.None;
            occupied = true;
            AttachmentFaces voxelFaces;
            bool voxelOccupied;
            if (!TryReadVoxel(cell, out voxelFaces, out voxelOccupied)) return false;
            // Called only after the voxel read succeeds, so it is not asked about cells that
            // already failed.
            bool? additional = _additionalOccupancy(cell);
            if (!additional.HasValue) return false;
            supportingFaces = voxelFaces;
            // Faces come only from the voxel; this source can add occupancy but never support.
            occupied = voxelOccupied || additional.Value;
            return true;
        }

        public bool TryReadSupport(VoxelAddress cell, out AttachmentFaces supportingFaces)
        {
            bool occupied;
            // Skips the additional occupancy function, so this can succeed for a cell where
            // TryRead fails.
            return TryReadVoxel(cell, out supportingFaces, out occupied);
        }

        private bool TryReadVoxel(VoxelAddress cell, out AttachmentFaces supportingFaces, out bool occupied)
        {
            supportingFaces = AttachmentFaces.None;
            occupied = true;
            if ((UnityEngine.Object)_environment == (UnityEngine.Object)null || !_environment.initialized || !_layout.Contains(cell)) return false;
            int edge = _layout.ChunkEdge;
            // The local index is split with x varying fastest, then z, then y per plane, and 0.5
            // aims at the voxel center; LocalIndex 300 gives an x offset of 12, a z offset of 2
            // and, with a 256-cell plane, a y offset of 1.
            double x = cell.Chunk.X * (double)edge + cell.LocalIndex % edge + 0.5d;
            double y = cell.Chunk.Y * (double)edge + cell.LocalIndex / _layout.PlaneSize + 0.5d;
            double z = cell.Chunk.Z * (double)edge + cell.LocalIndex / edge % edge + 0.5d;
            if (Math.Abs(x) >= 32768d || Math.Abs(y) >= 32768d || Math.Abs(z) >= 32768d) return false;
            VoxelChunk chunk;
            int index;
            if (!_environment.GetVoxelIndex(new Vector3d(x, y, z), out chunk, out index, false) || (UnityEngine.Object)chunk == (UnityEngine.Object)null || !chunk.isPopulated) return false;
            // The environment must resolve to the same local index the address named; the unsigned
            // cast also rejects negative indices.
            if (chunk.voxels == null || index != cell.LocalIndex || (uint)index >= (uint)chunk.voxels.Length) return false;
            Voxel voxel = chunk.voxels[index];
            MicroVoxels micro = null;
            bool hasMicro = chunk.microVoxels != null && chunk.microVoxels.TryGetValue(index, out micro);
            return TryClassify(voxel.type, voxel.hasContent, hasMicro, micro, voxel.GetTextureRotation(), out supportingFaces, out occupied);
        }

        /// <summary>Pure classifier for VoxelPlay voxel facts.</summary>
        public static bool TryClassify(VoxelDefinition definition, bool hasContent, bool hasMicro, MicroVoxels micro, int rotation, out AttachmentFaces faces, out bool occupied)
        {
            faces = AttachmentFaces.None; occupied = true;
            if (!hasContent) { occupied = false; return true; }
            // Rotations outside 0 to 3 lie beyond the quarter turns handled in the face test
            // below.
            if ((UnityEngine.Object)definition == (UnityEngine.Object)null || definition.customVoxelDefinitionForRendering != null || rotation < 0 || rotation > 3) return false;
            if (definition.renderType == RenderType.Custom || definition.renderType == RenderType.CutoutCross || definition.renderType == RenderType.OpaqueAnimated) return false;
            if (!KnownRenderTypes.Contains(definition.renderType)) return false;
            // Liquid and intentionally non-collidable render data remain conservative probe
            // occupancy. Their faces never become accepted support.
            if (definition.isLiquid || (!definition.isSolid && !definition.generateColliders)) return true;
            // A voxel without micro data counts as a full cube that supports on every face.
            if (!hasMicro) { faces = AttachmentFaces.All; return true; }
            if (micro == null || micro.gridData == null || micro.gridData.Length != 64) return false;
            // Face f is full only if all 256 cells of its 16 by 16 boundary layer are occupied:
            // faces 0 and 1 fix u at 0 or 15, faces 2 and 3 fix v, and faces 4 and 5 fix k; a full
            // face sets bit f.
            for (int f = 0; f < 6; f++)
            {
                bool full = true;
                for (int a = 0; a < 16 && full; a++) for (int b = 0; b < 16; b++)
                {
                    int u = f < 2 ? (f == 0 ? 0 : 15) : a;
                    int v = f >= 2 && f < 4 ? (f == 2 ? 0 : 15) : b;
                    int k = f >= 4 ? (f == 4 ? 0 : 15) : (f < 2 ? a : b);
                    // Quarter turns move u and k while v, the 256-stride axis, stays fixed; under
                    // rotation 1, face 0 samples u 0 and k a, which become u 15 minus a and k 0,
                    // so it reads the k 0 layer.
                    if (rotation == 1) { int old = 15 - k; k = u; u = old; }
                    else if (rotation == 2) { u = 15 - u; k = 15 - k; }
                    else if (rotation == 3) { int old = k; k = 15 - u; u = old; }
                    // Micro cells are indexed as u plus 16 times k plus 256 times v.
                    if (!micro.IsOccupied(u + k * 16 + v * 16 * 16)) { full = false; break; }
                }
                if (full) faces |= (AttachmentFaces)(1 << f);
            }
            return true;
        }

        // Every defined render type; an undefined value stays conservative.
        private static readonly HashSet<RenderType> KnownRenderTypes = new HashSet<RenderType>((RenderType[])Enum.GetValues(typeof(RenderType)));
    }
}
