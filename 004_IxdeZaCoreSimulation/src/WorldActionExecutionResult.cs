/*
 * Result of running one world action: its status, the action and stat keys, and the stat value
 * before and after.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation;

public enum WorldActionExecutionStatus : int
{
    Accepted = 0,
    UnknownAction = 1,
    InsufficientStat = 2,
    NoChange = 3,
    /// <summary>
    /// Invalid and InsufficientResources are aliases, equal to NoChange and InsufficientStat.
    /// </summary>
    Invalid = NoChange,
    InsufficientResources = InsufficientStat
}

public readonly struct WorldActionExecutionResult
{
    public WorldActionExecutionResult(
        WorldActionExecutionStatus status,
        ContentKey actionKey,
        ContentKey statKey,
        int previousValue,
        int currentValue)
    {
        Status = status;
        ActionKey = actionKey;
        StatKey = statKey;
        PreviousValue = previousValue;
        CurrentValue = currentValue;
    }

    public WorldActionExecutionStatus Status { get; }

    public ContentKey ActionKey { get; }

    public ContentKey StatKey { get; }

    public int PreviousValue { get; }

    public int CurrentValue { get; }
}
