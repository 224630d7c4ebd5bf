using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Partial-block material each actor has recovered from microvoxel breaks. Units carry over per
/// actor and material until they add up to whole blocks.
/// </summary>
public sealed class MaterialRemainderStore
{
    private readonly Dictionary<(EntityId Actor, ContentKey Material), int> _remainders = new();

    public int GetRemainder(EntityId actor, ContentKey material)
        => _remainders.TryGetValue((actor, material), out int units) ? units : 0;

    /// <summary>Puts a remainder back exactly; zero erases the row.</summary>
    public void SetRemainder(EntityId actor, ContentKey material, int units)
    {
        if (units < 0) throw new ArgumentOutOfRangeException(nameof(units));
        if (units == 0) _remainders.Remove((actor, material));
        else _remainders[(actor, material)] = units;
    }

    /// <summary>
    /// Adds recovered units to the stored remainder and splits the sum into whole blocks and what
    /// is left. With 8 units a block, a remainder of 5 plus 6 units gives 1 block and keeps 3.
    /// </summary>
    public void AddMaterialUnits(EntityId actor, ContentKey material, int units, int unitsPerFullBlock,
        out int wholeBlocks, out int remainder)
    {
        if (units < 0) throw new ArgumentOutOfRangeException(nameof(units));
        if (unitsPerFullBlock <= 0) throw new ArgumentOutOfRangeException(nameof(unitsPerFullBlock));
        long total = (long)GetRemainder(actor, material) + units;
        wholeBlocks = checked((int)(total / unitsPerFullBlock));
        remainder = (int)(total % unitsPerFullBlock);
        SetRemainder(actor, material, remainder);
    }
}
