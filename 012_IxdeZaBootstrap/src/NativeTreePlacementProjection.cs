/*
 * Turns a tree model bit into a world cell and chunk address, and decides for one tree bit whether
 * the write into a chunk cell, plus optionally the cell below, may proceed. Address unpacks a
 * y-major bit index, applies one of four quarter turns around the model centre, adds the floored
 * root and the header offsets, and splits the result into a chunk coordinate and a 16x16x16 local
 * index. ProjectBit runs ordered checks. Each failing check returns a declined or retire stop that
 * keeps the prior alias, and success yields one or two patches with metadata updates. NextStamp
 * advances a cache stamp with wraparound.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap {
    internal static class NativeTreePlacementProjection {
        internal static NativeTreePlacementAddress Address(Vector3d root, NativeEffectiveModelInputs.Header header, NativeEffectiveModelInputs.TreeBit bit, int rotation) {
            int sx, sy, sz, dx, dy, dz, trunk;
            header.TreePlacementDimensions(out sx, out sy, out sz, out dx, out dy, out dz, out trunk);
            // Each model dimension must be 1 to 256 and the rotation 0 to 3.
            if (sx <= 0 || sx > 256 || sy <= 0 || sy > 256 || sz <= 0 || sz > 256 || rotation < 0 || rotation > 3) {
                throw new ArgumentOutOfRangeException("header", "Unsupported TREE pose.");
            }
            long areaLong = (long)sx * sz;
            if (areaLong > int.MaxValue || bit.Index < 0 || bit.Index >= areaLong * sy) {
                throw new ArgumentOutOfRangeException("bit", "Unsupported TREE bit address.");
            }
            // With sx=5, sz=4 and index 47, the area is 20, so y=2 with remainder 7, giving z=1
            // and x=2.
            int index = bit.Index, y = index / (int)areaLong;
            index -= y * (int)areaLong;
            int z = index / sx, x = index - z * sx;
            int cx = sx / 2, cz = sz / 2, px, pz;
            // For that cell with cx=cz=2, rotations 0, 1, 2 and 3 give (px,pz) of (0,-1), (-1,0),
            // (0,1) and (1,0), quarter turns around the centre.
            switch (rotation) {
                case 1: px = z - cz; pz = cx - x; break;
                case 2: px = cx - x; pz = cz - z; break;
                case 3: px = cz - z; pz = x - cx; break;
                default: px = x - cx; pz = z - cz; break;
            }
            // Horizontal axes are limited to plus or minus 2^27 cells and the vertical axis to
            // plus or minus 2^19. The root is checked after flooring and the sum is checked again,
            // which keeps chunk coordinates within int.
            long floor = Floor(root.x, false);
            long vertical = Floor(root.y, true);
            long floorZ = Floor(root.z, false);
            long wx = floor + dx + px, wy = vertical + dy + y, wz = floorZ + dz + pz;
            RequireCell(wx, false);
            RequireCell(wy, true);
            RequireCell(wz, false);
            // Masking with 15 also works for negatives: wx=-1 gives localX 15 and chunk x
            // (-1-15)/16 = -1. The local index localY*256+localZ*16+localX spans 0 to 4095.
            int localX = (int)(wx & 15), localY = (int)(wy & 15), localZ = (int)(wz & 15);
            ChunkCoord coord = new ChunkCoord((int)((wx - localX) / 16), (int)((wy - localY) / 16), (int)((wz - localZ) / 16));
            // The returned position keeps the root's fractional part, unlike the cell address, and
            // the trunk flag marks the model layer equal to the header's trunk layer.
            return new NativeTreePlacementAddress(coord, localY * 256 + localZ * 16 + localX, new Vector3d(root.x + dx + px, root.y + dy + y, root.z + dz + pz), y, y == trunk);
        }
        static long Floor(double value, bool vertical) {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException("value", "Nonfinite TREE root.");
            double floored = Math.Floor(value);
            if (floored < (vertical ? -524288d : -134217728d) || floored > (vertical ? 524287d : 134217727d)) throw new ArgumentOutOfRangeException("value", "TREE root exceeds signed native chunk domain.");
            return (long)floored;
        }
        static void RequireCell(long value, bool vertical) {
            if (value < (vertical ? -524288L : -134217728L) || value > (vertical ? 524287L : 134217727L)) throw new ArgumentOutOfRangeException("value", "TREE address exceeds signed native chunk domain.");
        }
        internal static NativeTreeBitResult ProjectBit(in NativeTreeBitRow row, in NativeReadyWriteCell rootCell, in NativeReadyWriteCell bottomCell, in NativeReadyWriteMetadata rootMeta, in NativeReadyWriteMetadata bottomMeta, in NativeReadyWriteDefinitionFacts oldFacts, in NativeReadyWriteDefinitionFacts newFacts, in NativeReadyWriteProof proof, int lastSuccessfulAlias, VoxelDefinition transientDefinition) {
            // Declined stops only skip the bit, while UnsupportedRetire stops mark a case this
            // projection refuses to model.
            if (row.Index < 0 || row.Index >= 4096) return BitStop(false, NativeReadyWriteReason.Invalid, lastSuccessfulAlias);
            if (rootMeta.Modified) return BitStop(false, NativeReadyWriteReason.Modified, lastSuccessfulAlias);
            if (rootCell.Alias < 0 || rootCell.Index != row.Index || rootCell.Alias != rootMeta.Alias) return BitStop(true, NativeReadyWriteReason.Alias, lastSuccessfulAlias);
            Voxel oldValue = rootCell.Value;
            // An old voxel with opacity 15 or more must match the old facts and have render value
            // 3, otherwise the bit is declined.
            if (oldValue.opaque >= 15) {
                if (!BitOldMatches(oldValue, oldFacts)) return BitStop(true, NativeReadyWriteReason.Definition, lastSuccessfulAlias);
                if ((byte)oldFacts.Render != 3) return BitStop(false, NativeReadyWriteReason.NonSolidOrCutout, lastSuccessfulAlias);
            }
            // The new definition needs a native index from 3 to 65535.
            if (row.DefinitionKey < 0 || !newFacts.Valid || newFacts.Index <= 2 || newFacts.Index > ushort.MaxValue) return BitStop(true, NativeReadyWriteReason.Definition, lastSuccessfulAlias);
            // An existing typed voxel is replaced only when its facts match and every emitter
            // check shows zero light.
            if (oldValue.typeIndex > 2 && (!BitOldMatches(oldValue, oldFacts) || oldFacts.Light != 0 || !proof.PreviousEmitterZero || !proof.CachedEmitterZero)) return BitStop(true, NativeReadyWriteReason.Emitter, lastSuccessfulAlias);
            if (newFacts.Light != 0) return BitStop(true, NativeReadyWriteReason.Emitter, lastSuccessfulAlias);
            if (row.MicroKind != 0 || newFacts.UsesMicro || !proof.RootMicroAbsent) return BitStop(true, NativeReadyWriteReason.Micro, lastSuccessfulAlias);
            if (newFacts.Smooth || !proof.SupportedDefinition) return BitStop(true, NativeReadyWriteReason.Smooth, lastSuccessfulAlias);
            if (!BitDefinitionMatches(transientDefinition, newFacts)) return BitStop(true, NativeReadyWriteReason.Definition, lastSuccessfulAlias);
            oldValue.Set(transientDefinition, row.Color);
            // Root metadata changes only when the root alias differs from the last successful one,
            // so consecutive bits in one chunk update the metadata and refresh bit 1 only once.
            NativeReadyWriteMetadata root = rootMeta; bool incrementalRoot = rootCell.Alias != lastSuccessfulAlias;
            if (incrementalRoot) { if (row.Exclusive) root.AllowTrees = false; if (row.Above) root.Above = true; root.Rebuild = true; }
            NativeTreeBitResult result = new NativeTreeBitResult { LastSuccessfulAlias = rootCell.Alias, RefreshMask = incrementalRoot ? 1 : 0, Values = new NativeReadyWriteResult {
                Decision = NativeReadyWriteDecision.Projected, Count = 1, First = BitPatch(rootCell, oldValue), RootMetadata = root,
                BottomMetadata = bottomMeta, MetadataMask = incrementalRoot ? 1 : 0 } };
            if (!row.Bottom) return result;
            // An index of 256 or more puts the cell below in the same chunk, 256 lower. A
            // bottom-layer index instead targets the top layer of the chunk below, for example 5
            // maps to 3845, and is skipped, keeping the root write, if that chunk is absent or
            // modified.
            bool mixBottom = row.Index >= 256; if (!mixBottom && (!proof.BottomPresent || bottomMeta.Modified)) return result;
            int bottomIndex = mixBottom ? row.Index - 256 : row.Index + 3840;
            if (bottomCell.Index != bottomIndex || bottomCell.Alias < 0 || bottomCell.Alias != bottomMeta.Alias || (mixBottom && bottomCell.Alias != rootCell.Alias)) return BitStop(true, NativeReadyWriteReason.Alias, lastSuccessfulAlias);
            if (!proof.BottomMicroAbsent) return BitStop(true, NativeReadyWriteReason.Micro, lastSuccessfulAlias);
            // A bottom cell already holding a typed voxel is left alone and the root-only result
            // stands.
            if (bottomCell.Value.typeIndex > 2) return result;
            Voxel bottomValue = bottomCell.Value; bottomValue.Set(transientDefinition, row.Color);
            result.Values.Second = BitPatch(bottomCell, bottomValue); result.Values.Count = 2;
            // Only a bottom cell in the chunk below gets its own metadata update, flagged by bit 2
            // in both masks.
            if (!mixBottom) {
                NativeReadyWriteMetadata metadata = bottomMeta; if (row.Above) metadata.Above = true; metadata.Rebuild = true;
                result.Values.BottomMetadata = metadata; result.Values.MetadataMask |= 2; result.RefreshMask |= 2;
            }
            return result;
        }
        static bool BitOldMatches(Voxel value, NativeReadyWriteDefinitionFacts facts) { return facts.Valid && facts.Index == value.typeIndex; }
        static bool BitDefinitionMatches(VoxelDefinition value, NativeReadyWriteDefinitionFacts facts) {
            // The smooth test parses as (smoothGeometry != SmoothLighting) == facts.Smooth.
            return !ReferenceEquals(value, null) && value.index == facts.Index && (int)value.renderType == facts.Render && value.opaque == facts.Opaque && value.height == facts.Height && value.lightIntensity == facts.Light && value.allowsTextureRotation == facts.AllowsRotation && value.usesMicroVoxels == facts.UsesMicro && value.smoothGeometry != SmoothGeometryMode.SmoothLighting == facts.Smooth;
        }
        static NativeReadyWritePatch BitPatch(NativeReadyWriteCell cell, Voxel value) { return new NativeReadyWritePatch { Alias = cell.Alias, Index = cell.Index, Voxel = value, Changed = true }; }
        /// <summary>
        /// Stops return the caller's last alias unchanged, so a skipped bit does not disturb
        /// metadata tracking.
        /// </summary>
        static NativeTreeBitResult BitStop(bool unsupported, NativeReadyWriteReason reason, int last) { return new NativeTreeBitResult { LastSuccessfulAlias = last, Values = new NativeReadyWriteResult { Decision = unsupported ? NativeReadyWriteDecision.UnsupportedRetire : NativeReadyWriteDecision.Declined, Reason = reason } }; }
        /// <summary>
        /// Prior 5 gives 6 without wrap, and prior 2147483646 wraps to 1 with the flag set, so
        /// stamps stay between 1 and 2147483646.
        /// </summary>
        internal static NativeTreeResolveStamp NextStamp(int prior) {
            if (prior < 0 || prior == int.MaxValue) throw new ArgumentOutOfRangeException("prior", "Unsupported corrupt TREE cache stamp.");
            if (prior != 2147483646) return new NativeTreeResolveStamp(prior + 1, false);
            return new NativeTreeResolveStamp(1, true);
        }
    }
}
