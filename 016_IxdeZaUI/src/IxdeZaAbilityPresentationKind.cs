namespace IxdeZa.UI
{
    /// <summary>How an ability bar entry is named: by content key, or by a player formula's own text.</summary>
    public enum IxdeZaAbilityPresentationKind
    {
        Authored,
        Formula,
        MeditationFormula,
        Craft = Formula
    }
}
