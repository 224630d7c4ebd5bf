/*
 * Contracts for voxel changes that are prepared before they are applied. A prepared mutation
 * exposes Apply, Complete and Rollback and is disposable. Backends build one from a list of voxel
 * writes or from chunk snapshot restores, and return a result along with the mutation as an out
 * parameter.
 */
using System.Collections.Generic;

namespace IxdeZa.Core.World
{
    public interface IPreparedVoxelMutation : System.IDisposable
    {
        VoxelBackendResult Apply();
        void Complete();
        void Rollback();
    }

    public interface ITransactionalVoxelBackend : IVoxelBackend
    {
        VoxelBackendResult TryPrepare(IReadOnlyList<VoxelWrite> writes, out IPreparedVoxelMutation mutation);
    }

    public interface IChunkSnapshotRestoreBackend : IVoxelBackend
    {
        Kernel.Hash256 ContentMappingHash { get; }
        Kernel.Hash256 ContentHash { get; }
        VoxelBackendResult TryPrepareSnapshotRestore(
            IReadOnlyList<ChunkSnapshotRestoreData> snapshots, out IPreparedVoxelMutation mutation);
    }

    public interface IChunkSnapshotTargetLoader
    {
        VoxelBackendResult EnsureSnapshotTargets(IReadOnlyList<ChunkSnapshotRestoreData> snapshots);
    }

    public interface IChunkCapturedPayloadOwner
    {
        void ReleaseCapturedChunk(byte[] payload);
    }
}
