using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Break rule for a world without block drops: a voxel is removed without yielding an item,
/// takes DurabilityScale times the usual mining work, and voxels the predicate names never break.
/// </summary>
public sealed class DroplessBreakPolicy
{
    private readonly Func<ContentHandle, bool> _neverBreaks;

    public DroplessBreakPolicy(int durabilityScale, Func<ContentHandle, bool>? neverBreaks = null)
    {
        if (durabilityScale <= 0) throw new ArgumentOutOfRangeException(nameof(durabilityScale));
        DurabilityScale = durabilityScale;
        _neverBreaks = neverBreaks ?? (_ => false);
    }

    public int DurabilityScale { get; }

    public bool NeverBreaks(ContentHandle voxel) => _neverBreaks(voxel);
}
