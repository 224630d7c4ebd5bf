namespace IxdeZa.Core.Simulation;

/// <summary>Detached swing result: the target after damage, the damage dealt and whether it fell.</summary>
public sealed class MeleeItemDecision
{
    internal MeleeItemDecision(MeleeItemStatus status, string message,
        AbilityActorRuntimeSnapshot? target, int actualDamage, bool isLethal)
    {
        Status = status; Message = message ?? string.Empty; Target = target;
        ActualDamage = actualDamage; IsLethal = isLethal;
    }

    public MeleeItemStatus Status { get; }
    public string Message { get; }
    public AbilityActorRuntimeSnapshot? Target { get; }
    public int ActualDamage { get; }
    public bool IsLethal { get; }
}
