/*
 * Estimates the byte size of each voxel wire message: a fixed count for fixed-layout messages plus
 * variable parts. A Delta with 3 writes, for example, counts 24 + 8×3 = 48.
 */
using System.Text;

namespace IxdeZa.Integrations.FishNet
{
    internal static class IxdeZaVoxelWireSize
    {
        public static ulong Command(IxdeZaVoxelCommandBroadcast wire) => 33;

        public static ulong StateInteraction(IxdeZaVoxelStateInteractionBroadcast wire) => 33;

        public static ulong CommandResult(IxdeZaVoxelCommandResultBroadcast wire) =>
            17 + String(wire.Message);

        public static ulong Delta(IxdeZaVoxelDeltaBroadcast wire) =>
            24 + 8UL * (ulong)(wire.Writes?.Length ?? 0);

        public static ulong SnapshotRequest(IxdeZaChunkSnapshotRequestBroadcast wire) => 16;

        public static ulong Snapshot(IxdeZaChunkSnapshotBroadcast wire) =>
            24 + String(wire.PackSetHash) + String(wire.MappingHash) + String(wire.ContentHash) + String(wire.DeclaredPayloadHash) +
            (ulong)(wire.Payload?.Length ?? 0);

        /// <summary>
        /// Counts a 4-byte length prefix plus the UTF-8 byte count, and a null string costs the
        /// same as an empty one, 4 bytes.
        /// </summary>
        private static ulong String(string value) => 4UL + (ulong)Encoding.UTF8.GetByteCount(value ?? string.Empty);
    }
}
