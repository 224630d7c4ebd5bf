/*
 * Immutable per-chunk record pairing a chunk image with its revision number, dirty flag,
 * transaction id and durable mutation evidence, all fixed by the constructor.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal readonly struct NativeResolvedChunkState
    {
        public NativeResolvedChunkState(NativeChunkImage image, uint revision,
            bool dirty, ulong transaction, VoxelMutationRecoveryEvidence evidence)
        {
            Image = image;
            Revision = revision;
            Dirty = dirty;
            TransactionId = transaction;
            DurableEvidence = evidence;
        }
        public NativeChunkImage Image { get; }
        public uint Revision { get; }
        public bool Dirty { get; }
        public ulong TransactionId { get; }
        public VoxelMutationRecoveryEvidence DurableEvidence { get; }
    }
}
