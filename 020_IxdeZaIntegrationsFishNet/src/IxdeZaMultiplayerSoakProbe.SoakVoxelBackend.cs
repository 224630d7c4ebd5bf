using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    public sealed partial class IxdeZaMultiplayerSoakProbe
    {
        /// <summary>
        /// The writes, captures and repairs of the one soak voxel. A chunk payload is the chunk's
        /// 16×16×16 content values, 4 bytes each, little-endian, 0 for empty; only the soak voxel's
        /// cell is ever nonzero.
        /// </summary>
        private sealed partial class SoakVoxelBackend
        {
            private const int CellCount = 16 * 16 * 16;

            /// <summary>
            /// Only the soak voxel can change, so any other address refuses the whole batch; the
            /// last write to it wins.
            /// </summary>
            public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes)
            {
                if (writes == null) return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure, "Missing voxel writes.");
                for (int i = 0; i < writes.Count; i++)
                    if (writes[i].Address.Chunk != chunk || !writes[i].Address.Equals(_address))
                        return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidAddress, "The soak backend holds one voxel.");
                for (int i = 0; i < writes.Count; i++) _value = writes[i].Value;
                return VoxelBackendResult.Success();
            }

            public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
            {
                payload = new byte[CellCount * sizeof(uint)];
                if (chunk == _address.Chunk)
                    BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(_address.LocalIndex * sizeof(uint)), CurrentContentHandle);
                return VoxelBackendResult.Success();
            }

            public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
            {
                if (payload == null || payload.Length != CellCount * sizeof(uint))
                    return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidPayload, "Chunk payload has the wrong length.");
                if (chunk != _address.Chunk) return VoxelBackendResult.Success();
                uint content = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(_address.LocalIndex * sizeof(uint)));
                _value = content == 0u ? VoxelValue.Empty : new VoxelValue(new ContentHandle(content));
                return VoxelBackendResult.Success();
            }
        }
    }
}
