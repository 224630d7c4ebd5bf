/*
 * Private constructor for the objective update result; a null message is stored as an empty
 * string, while the objectives list is kept as given, even if null.
 */
using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation;

public readonly partial record struct ObjectiveUpdateResult
{
    private ObjectiveUpdateResult(ObjectiveUpdateStatus status, string message, IReadOnlyList<QuestObjectiveProgress> updatedObjectives)
    {
        Status = status;
        Message = message ?? string.Empty;
        UpdatedObjectives = updatedObjectives;
    }
}
