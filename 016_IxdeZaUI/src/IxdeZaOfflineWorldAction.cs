namespace IxdeZa.UI
{
    /// <summary>What an offline world request does with its world.</summary>
    public enum IxdeZaOfflineWorldAction
    {
        New,
        Load,
        CreateNew = New
    }
}
