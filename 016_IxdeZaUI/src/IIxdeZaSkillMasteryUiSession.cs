namespace IxdeZa.UI
{
    /// <summary>Session that reports the mastery of a crafted skill.</summary>
    public interface IIxdeZaSkillMasteryUiSession
    {
        bool TryDescribeSkillMastery(IxdeZaAbilityUiSnapshot skill, out IxdeZaSkillMasteryUiSnapshot mastery);
    }
}
