namespace IxdeZa.UI
{
    /// <summary>Kind of a character progression request.</summary>
    public enum IxdeZaProgressionActionKind
    {
        Allocate,
        Retrain,
        AllocateAttribute = Allocate,
        RetrainAttributes = Retrain
    }
}
