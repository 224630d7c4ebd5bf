using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// A plain in-memory voxel world. Every chunk starts empty; a chunk's payload is its 16×16×16
/// content values, little-endian, 4 bytes a cell, 0 for an empty cell. While a stable capture is
/// borrowed, commits and applies are refused, so every capture under it reads one state.
/// </summary>
public sealed class InMemoryVoxelBackend : IVoxelBackend, IChunkCapturedPayloadOwner, IVoxelAuthorityProofBudgetBinding
{
    public const int CellCount = 16 * 16 * 16;
    public const int PayloadBytes = CellCount * sizeof(uint);

    readonly IVoxelAuthorityProofBudget? _budget;
    readonly Dictionary<ChunkCoord, uint[]> _chunks = new();
    byte[]? _spare;
    bool _stableHeld;
    long _stableSequence;

    /// <summary>A backend made with a budget is bound to that issuer for funded revision stores and saves.</summary>
    public InMemoryVoxelBackend(IVoxelAuthorityProofBudget? budget = null) => _budget = budget;

    public bool IsReady => true;

    public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) =>
        _budget is not null && ReferenceEquals(_budget, budget);

    public bool TryRead(VoxelAddress address, out VoxelValue value)
    {
        value = VoxelValue.Empty;
        if (address.LocalIndex is < 0 or >= CellCount) return false;
        if (_chunks.TryGetValue(address.Chunk, out var cells) && cells[address.LocalIndex] != 0)
            value = new VoxelValue(new ContentHandle(cells[address.LocalIndex]));
        return true;
    }

    /// <summary>
    /// Every write is checked before any cell changes, so a refused request leaves the chunk as it
    /// was. A later write to the same cell wins.
    /// </summary>
    public VoxelBackendResult Commit(ChunkCoord chunk, IReadOnlyList<VoxelWrite> writes)
    {
        if (_stableHeld) return VoxelBackendResult.Reject(VoxelBackendResultCode.NotReady, "A stable capture is borrowed.");
        if (writes is null) return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure, "Missing voxel writes.");
        for (var i = 0; i < writes.Count; i++)
        {
            var address = writes[i].Address;
            if (address.Chunk != chunk || address.LocalIndex is < 0 or >= CellCount)
                return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidAddress, "Voxel write lies outside the committed chunk.");
        }
        if (writes.Count == 0) return VoxelBackendResult.Success();
        if (!_chunks.TryGetValue(chunk, out var cells)) _chunks.Add(chunk, cells = new uint[CellCount]);
        for (var i = 0; i < writes.Count; i++)
            cells[writes[i].Address.LocalIndex] = writes[i].Value.Content.Value;
        return VoxelBackendResult.Success();
    }

    /// <summary>The payload may be a recycled array; hand it back through ReleaseCapturedChunk.</summary>
    public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
    {
        payload = _spare ?? new byte[PayloadBytes];
        _spare = null;
        _chunks.TryGetValue(chunk, out var cells);
        for (var i = 0; i < CellCount; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(i * sizeof(uint)), cells?[i] ?? 0U);
        return VoxelBackendResult.Success();
    }

    /// <summary>The payload is read, not kept, so the caller may pass its own buffer.</summary>
    public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
    {
        if (_stableHeld) return VoxelBackendResult.Reject(VoxelBackendResultCode.NotReady, "A stable capture is borrowed.");
        if (payload is null || payload.Length != PayloadBytes)
            return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidPayload, "Chunk payload has the wrong length.");
        var cells = new uint[CellCount];
        for (var i = 0; i < CellCount; i++)
            cells[i] = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(i * sizeof(uint)));
        _chunks[chunk] = cells;
        return VoxelBackendResult.Success();
    }

    /// <summary>Keeps one released array to reuse for the next capture.</summary>
    public void ReleaseCapturedChunk(byte[] payload)
    {
        if (payload is { Length: PayloadBytes }) _spare = payload;
    }

    /// <summary>Freezes the world until the scope is disposed. Only one capture is borrowed at a time.</summary>
    public VoxelBackendResult TryBorrowStableCapture(ref StableCaptureScope scope)
    {
        if (_stableHeld) return VoxelBackendResult.Reject(VoxelBackendResultCode.Failure, "A stable capture is already borrowed.");
        _stableHeld = true;
        scope = new StableCaptureScope(this, ++_stableSequence);
        return VoxelBackendResult.Success();
    }

    public readonly struct StableCaptureScope : IDisposable
    {
        readonly InMemoryVoxelBackend? _owner;
        readonly long _sequence;
        internal StableCaptureScope(InMemoryVoxelBackend owner, long sequence)
        { _owner = owner; _sequence = sequence; }

        bool IsCurrent => _owner is not null && _owner._stableHeld && _owner._stableSequence == _sequence;

        /// <summary>Every chunk captures to the same fixed length.</summary>
        public int MeasurePayloadLength(ChunkCoord chunk)
        {
            if (!IsCurrent) throw new InvalidOperationException("Stable capture is not held.");
            return PayloadBytes;
        }

        /// <summary>A stale or repeated dispose ends nothing.</summary>
        public void Dispose()
        {
            if (IsCurrent) _owner!._stableHeld = false;
        }
    }
}
