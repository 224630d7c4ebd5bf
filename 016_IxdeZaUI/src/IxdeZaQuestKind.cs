namespace IxdeZa.UI
{
    /// <summary>Kind of a quest notebook entry; story quests are tracked first.</summary>
    public enum IxdeZaQuestKind
    {
        Story,
        Commission,
        Task,
        MainStory = Story,
        Main = Story,
        Chapter = Story,
        Knight = Story,
        Bounty = Commission
    }
}
