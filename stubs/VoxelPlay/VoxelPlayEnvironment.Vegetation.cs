// Stand-in for Voxel Play's VoxelPlayEnvironment trees and vegetation: a tree model is written into
// the world voxel by voxel (after OnTreeBeforeCreate allows it, then OnTreeAfterCreate with the
// cells written; bits in chunks not made yet wait for them); a plant is one voxel placed on the ground.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        /// <summary>Places a tree model with its base at position.</summary>
        public void RequestTreeCreation(VoxelChunk chunk, Vector3d position, ModelDefinition tree) {
            if (tree == null || tree.bits == null) return;
            if (!TriggerTreeBeforeCreate(position, tree)) return;
            List<VoxelIndex> indices = new List<VoxelIndex>();
            int sizeXZ = tree.sizeX * tree.sizeZ;
            foreach (ModelBit bit in tree.bits) {
                if (bit.isEmpty || bit.voxelDefinition == null) continue;
                int y = bit.voxelIndex / sizeXZ;
                int rest = bit.voxelIndex - y * sizeXZ;
                int z = rest / tree.sizeX;
                int x = rest - z * tree.sizeX;
                Vector3d p = new Vector3d(position.x + x + tree.offsetX - tree.sizeX / 2, position.y + y + tree.offsetY, position.z + z + tree.offsetZ - tree.sizeZ / 2);
                // No chunk is made for a tree: a cell of a chunk not generated yet (other than the
                // chunk being painted) takes the bit once that chunk is made, where it is empty.
                GetChunkCoordinates(p, out int cx, out int cy, out int cz);
                VoxelChunk c = GetChunk(cx, cy, cz, false);
                int index = GetVoxelIndex(FastMath.FloorToInt(p.x) - cx * CHUNK_SIZE, FastMath.FloorToInt(p.y) - cy * CHUNK_SIZE, FastMath.FloorToInt(p.z) - cz * CHUNK_SIZE);
                if (c == null || (!c.isPopulated && c != chunk)) {
                    QueueTreeBit(GetChunkHash(cx, cy, cz), index, bit);
                    continue;
                }
                if (c.voxels[index].hasContent && c.voxels[index].isSolid) continue;
                // A tree is generated content, as its deferred bits are: the chunk stays unmodified.
                c.voxels[index].Set(bit.voxelDefinition, bit.color.a == 0 ? bit.voxelDefinition.tintColor : bit.color);
                // A generated chunk other than the one being painted is refreshed at the end of the frame.
                if (c != chunk) deferredVoxelWriteRefreshChunks.Add(c);
                indices.Add(new VoxelIndex { chunk = c, voxelIndex = index, position = p, typeIndex = bit.voxelDefinition.index });
            }
            TriggerTreeAfterCreate(position, tree, indices);
        }

        void QueueTreeBit(long key, int index, ModelBit bit) {
            if (!pendingDeferredVoxelWrites.TryGetValue(key, out List<DeferredVoxelWrite> writes)) {
                writes = new List<DeferredVoxelWrite>();
                pendingDeferredVoxelWrites[key] = writes;
            }
            writes.Add(new DeferredVoxelWrite { voxelIndex = index, type = bit.voxelDefinition, color = bit.color.a == 0 ? bit.voxelDefinition.tintColor : bit.color, flags = DeferredVoxelWriteFlags.OnlyPlaceIfTargetIsEmpty });
        }

        /// <summary>Places a plant at a world position (in the cell there, when it is empty).</summary>
        public void RequestVegetationCreation(Vector3d position, VoxelDefinition vegetation) {
            if (vegetation == null || !GetVoxelIndex(position, out VoxelChunk chunk, out int index, true)) return;
            CreateVegetation(chunk, index, vegetation, false);
        }

        /// <summary>Places a plant in a chunk cell when the cell is empty.</summary>
        public void CreateVegetation(VoxelChunk chunk, int voxelIndex, VoxelDefinition vegetation, bool refresh = true) {
            if (chunk == null || vegetation == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length) return;
            if (chunk.voxels[voxelIndex].hasContent) return;
            chunk.voxels[voxelIndex].Set(vegetation);
            if (refresh) ChunkRedraw(chunk);
        }
    }
}
