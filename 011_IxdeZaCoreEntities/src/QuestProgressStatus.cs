/*
 * Quest progress states 1 to 3; Complete aliases ReadyToTurnIn at 2 while Completed aliases
 * Resolved at 3, and the default 0 names no member.
 */
namespace IxdeZa.Core.Entities
{
    public enum QuestProgressStatus : byte
    {
        Active = 1,
        ReadyToTurnIn = 2,
        Resolved = 3,
        ReadyToComplete = ReadyToTurnIn,
        Complete = ReadyToTurnIn,
        Completed = Resolved,
        CompletedResolved = Resolved,
    }
}
