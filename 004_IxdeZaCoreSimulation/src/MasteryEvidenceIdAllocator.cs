using System;

namespace IxdeZa.Core.Simulation;

/// <summary>Monotonic mastery evidence identity allocator.</summary>
public sealed class MasteryEvidenceIdAllocator
{
    private ulong _highWaterMark;
    public MasteryEvidenceIdAllocator(ulong highWaterMark = 0)
    {
        _highWaterMark = highWaterMark;
    }
    public ulong HighWaterMark => _highWaterMark;
    public MasteryEvidenceId Allocate()
    {
        if (_highWaterMark == ulong.MaxValue) throw new OverflowException("Mastery evidence ID space is exhausted.");
        // The increment happens first, so zero is never handed out and a default allocator starts
        // at 1.
        var id = new MasteryEvidenceId(++_highWaterMark);
        return id;
    }
    /// <summary>Raises the high-water mark after restore. Zero is rejected as the invalid identity.</summary>
    public void Reserve(MasteryEvidenceId id)
    {
        if (id.Value == 0) throw new ArgumentException("Mastery evidence ID must be valid.", nameof(id));
        // The mark only rises, so reserving restored IDs in any order leaves it at their maximum.
        if (id.Value > _highWaterMark) _highWaterMark = id.Value;
    }
}
