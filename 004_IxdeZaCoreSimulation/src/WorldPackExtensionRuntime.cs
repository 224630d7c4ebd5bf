/*
 * Holds the current integer value of every stat declared by the active world packs and runs pack
 * actions against them. The constructor seeds each stat with its initial value. Execute looks up
 * the action, checks the stat meets the required minimum, adds the delta, clamps the result to the
 * stat's range and stores it only when it changed.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation;

public sealed class WorldPackExtensionRuntime
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly Dictionary<ContentKey, int> _statValues = new Dictionary<ContentKey, int>();

    public WorldPackExtensionRuntime(ActiveWorldPackSet packSet)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        for (int packIndex = 0; packIndex < packSet.Definitions.Count; packIndex++)
        {
            IReadOnlyList<WorldStatDefinition> stats = packSet.Definitions[packIndex].Stats;
            for (int statIndex = 0; statIndex < stats.Count; statIndex++)
            {
                // Dictionary.Add throws if two packs declare the same stat key.
                _statValues.Add(stats[statIndex].Key, stats[statIndex].InitialValue);
            }
        }
    }

    public int GetStat(ContentKey key)
    {
        int value;
        // Unknown keys throw instead of returning a default, so a missing stat is never read as
        // zero.
        if (!_statValues.TryGetValue(key, out value))
        {
            throw new KeyNotFoundException(string.Format(
                "Stat extension '{0}' is not active.", key));
        }
        return value;
    }

    public void SetStat(ContentKey key, int value)
    {
        WorldStatDefinition stat = _packSet.GetStat(key);
        if (value < stat.Minimum || value > stat.Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        _statValues[key] = value;
    }

    public WorldActionExecutionResult Execute(ContentKey actionKey)
    {
        WorldActionDefinition action;
        if (!_packSet.TryGetAction(actionKey, out action))
        {
            return new WorldActionExecutionResult(
                WorldActionExecutionStatus.UnknownAction, actionKey, default(ContentKey), 0, 0);
        }
        WorldStatDefinition stat = _packSet.GetStat(action.StatKey);
        int current = _statValues[stat.Key];
        if (current < action.RequiredMinimum)
        {
            return new WorldActionExecutionResult(
                WorldActionExecutionStatus.InsufficientStat, actionKey, stat.Key, current, current);
        }
        // The sum is done in long so current plus delta cannot overflow int. For example, current
        // 95, delta 10 and maximum 100 give 105, which is clamped to 100.
        long adjusted = (long)current + action.StatDelta;
        int value = adjusted < stat.Minimum ? stat.Minimum
            : adjusted > stat.Maximum ? stat.Maximum : (int)adjusted;
        // A clamp that lands back on the current value, such as 100 plus 10 against a maximum of
        // 100, reports NoChange and writes nothing.
        if (value == current)
        {
            return new WorldActionExecutionResult(
                WorldActionExecutionStatus.NoChange, actionKey, stat.Key, current, value);
        }
        _statValues[stat.Key] = value;
        return new WorldActionExecutionResult(
            WorldActionExecutionStatus.Accepted, actionKey, stat.Key, current, value);
    }
}
