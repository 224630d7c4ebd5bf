/*
 * Wraps an in-memory voxel world so that mutations can be prepared, applied and undone. Reads,
 * commits and chunk capture pass straight through. TryPrepare only copies the writes into a
 * Mutation. Apply records each address's prior value and then commits. Complete makes the change
 * permanent. Rollback, also run by Dispose, writes the saved values back unless the mutation was
 * completed.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Tests.Simulation;

/// <summary>An in-memory world whose edits are staged, applied and then completed or rolled back.</summary>
sealed class TransactionalTestBackend : ITransactionalVoxelBackend
{
    readonly InMemoryVoxelBackend _world = new();

    public bool IsReady => true;
    public bool TryRead(VoxelAddress address, out VoxelValue value) => _world.TryRead(address, out value);
    public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes) => _world.Commit(chunk, writes);
    public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload) => _world.CaptureChunk(chunk, out payload);
    public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload) => _world.ApplyVerifiedChunk(chunk, payload);

    public VoxelBackendResult TryPrepare(IReadOnlyList<VoxelWrite> writes, out IPreparedVoxelMutation mutation)
    {
        mutation = new Mutation(this, writes.ToArray());
        return VoxelBackendResult.Success();
    }

    sealed class Mutation : IPreparedVoxelMutation
    {
        readonly TransactionalTestBackend _owner;
        readonly VoxelWrite[] _writes;
        VoxelWrite[]? _undo;
        bool _completed;

        public Mutation(TransactionalTestBackend owner, VoxelWrite[] writes) { _owner = owner; _writes = writes; }

        public VoxelBackendResult Apply()
        {
            // All prior values are read before any write is committed. If an address appears
            // twice, its first undo entry therefore holds the original value, and replaying the
            // undo list in reverse writes that original last.
            _undo = _writes.Select(write => { _owner.TryRead(write.Address, out var before); return new VoxelWrite(write.Address, before); }).ToArray();
            foreach (var write in _writes) _owner.Commit(write.Address.Chunk, new[] { write });
            return VoxelBackendResult.Success();
        }

        public void Complete() => _completed = true;

        public void Rollback()
        {
            // Rollback before Apply, after Complete, or a second time does nothing.
            if (_undo is null || _completed) return;
            foreach (var write in _undo.Reverse()) _owner.Commit(write.Address.Chunk, new[] { write });
            _undo = null;
        }

        public void Dispose() => Rollback();
    }
}
