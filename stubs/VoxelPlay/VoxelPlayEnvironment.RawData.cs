// Stand-in for Voxel Play's VoxelPlayEnvironment raw chunk data: a chunk's voxels (type, colour,
// light, opacity, flags) and optionally its micro voxels packed into bytes and read back.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        const int RAW_VOXEL_BYTES = 9;
        const int RAW_MICRO_BYTES = 4 + MicroVoxels.SIZE * MicroVoxels.SIZE * MicroVoxels.SIZE / 8;

        /// <summary>A buffer large enough for GetChunkRawData of this chunk.</summary>
        public byte[] GetChunkRawBuffer(VoxelChunk chunk, bool includeLight = true, bool includeMicroVoxels = true) {
            int micro = includeMicroVoxels && chunk != null && chunk.microVoxels != null ? chunk.microVoxels.Count : 0;
            return new byte[8 + VoxelChunk.VOXEL_COUNT * RAW_VOXEL_BYTES + 4 + micro * RAW_MICRO_BYTES];
        }

        /// <summary>Writes the chunk into buffer and returns the number of bytes written.</summary>
        public int GetChunkRawData(VoxelChunk chunk, byte[] buffer, bool includeLight = true, bool includeMicroVoxels = true) {
            if (chunk == null || buffer == null) return 0;
            using (MemoryStream ms = new MemoryStream(buffer))
            using (BinaryWriter w = new BinaryWriter(ms)) {
                w.Write(1);
                w.Write(VoxelChunk.VOXEL_COUNT);
                Voxel[] voxels = chunk.voxels;
                for (int k = 0; k < VoxelChunk.VOXEL_COUNT; k++) {
                    w.Write(voxels[k].typeIndex);
                    w.Write(voxels[k].red);
                    w.Write(voxels[k].green);
                    w.Write(voxels[k].blue);
                    w.Write(includeLight ? voxels[k].light : (byte)0);
                    w.Write(includeLight ? voxels[k].torchLight : (byte)0);
                    w.Write(voxels[k].opaque);
                    w.Write(voxels[k].GetFlags());
                }
                List<KeyValuePair<int, MicroVoxels>> micro = new List<KeyValuePair<int, MicroVoxels>>();
                if (includeMicroVoxels && chunk.microVoxels != null) {
                    foreach (KeyValuePair<int, MicroVoxels> kv in chunk.microVoxels) {
                        if (kv.Value != null) micro.Add(kv);
                    }
                    micro.Sort((a, b) => a.Key.CompareTo(b.Key));
                }
                w.Write(micro.Count);
                foreach (KeyValuePair<int, MicroVoxels> kv in micro) {
                    w.Write(kv.Key);
                    foreach (ulong word in kv.Value.gridData) w.Write(word);
                }
                return (int)ms.Position;
            }
        }

        /// <summary>Replaces the chunk's voxels (and micro voxels) with data written by GetChunkRawData.</summary>
        public void SetChunkRawData(VoxelChunk chunk, byte[] buffer, int length, bool validate = true, bool includeLight = true, bool includeMicroVoxels = true) {
            if (chunk == null || buffer == null) return;
            using (MemoryStream ms = new MemoryStream(buffer, 0, length))
            using (BinaryReader r = new BinaryReader(ms)) {
                int version = r.ReadInt32();
                int count = r.ReadInt32();
                if (validate && (version != 1 || count != VoxelChunk.VOXEL_COUNT)) throw new InvalidDataException("Raw chunk data has an unknown layout.");
                Voxel[] voxels = chunk.voxels;
                for (int k = 0; k < count; k++) {
                    Voxel v = default(Voxel);
                    v.typeIndex = r.ReadUInt16();
                    v.red = r.ReadByte();
                    v.green = r.ReadByte();
                    v.blue = r.ReadByte();
                    byte light = r.ReadByte();
                    byte torch = r.ReadByte();
                    v.light = includeLight ? light : voxels[k].light;
                    v.torchLight = includeLight ? torch : voxels[k].torchLight;
                    v.opaque = r.ReadByte();
                    v.SetFlags(r.ReadByte());
                    if (validate && v.typeIndex >= voxelDefinitionsCount) throw new InvalidDataException("Raw chunk data names an unknown voxel definition.");
                    voxels[k] = v;
                }
                int microCount = r.ReadInt32();
                if (includeMicroVoxels) chunk.ClearMicroVoxels();
                for (int m = 0; m < microCount; m++) {
                    int index = r.ReadInt32();
                    MicroVoxels mv = new MicroVoxels();
                    for (int k = 0; k < mv.gridData.Length; k++) mv.gridData[k] = r.ReadUInt64();
                    if (!includeMicroVoxels) continue;
                    if (chunk.microVoxels == null) chunk.microVoxels = new Dictionary<int, MicroVoxels>();
                    mv.placedInCell = true;
                    chunk.microVoxels[index] = mv;
                }
            }
            chunk.isPopulated = true;
            chunk.modified = true;
        }
    }
}
