using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Remembers which operation each actor has practised on which target, so repeating the same
/// practice earns less than trying something new.
/// </summary>
public sealed class MasteryNoveltyLedger
{
    /// <summary>Repetition never drops novelty below this.</summary>
    public const ushort MinimumNoveltyPermille = 100;

    private readonly Dictionary<(EntityId Actor, ContentHandle Mastery, ulong Operation, ulong Target), int> _repetitions = new();

    /// <summary>
    /// Returns the novelty of this practice and records it. The first time gives 1000, the
    /// second 500, the third 333 and so on, never below MinimumNoveltyPermille.
    /// </summary>
    public ushort CalculateNoveltyAndRecord(EntityId actor, ContentHandle mastery, ulong operation, ulong target)
    {
        var key = (actor, mastery, operation, target);
        _repetitions.TryGetValue(key, out int previous);
        if (previous < int.MaxValue) _repetitions[key] = previous + 1;
        return (ushort)Math.Max(MinimumNoveltyPermille, 1000 / ((long)previous + 1));
    }
}
