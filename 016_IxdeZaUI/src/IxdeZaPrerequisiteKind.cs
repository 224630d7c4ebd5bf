namespace IxdeZa.UI
{
    /// <summary>What a progression prerequisite asks for.</summary>
    public enum IxdeZaPrerequisiteKind
    {
        Knowledge,
        Title,
        Mastery
    }
}
