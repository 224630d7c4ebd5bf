/*
 * Byte-coded objective states starting at 1, so the default value 0 names no member.
 */
namespace IxdeZa.Core.Entities
{
    public enum QuestObjectiveStatus : byte
    {
        Active = 1,
        Completed = 2,
        Failed = 3,
        Expired = 4,
    }
}
