namespace IxdeZa.UI
{
    /// <summary>Which authority the HUD snapshot came from.</summary>
    public enum IxdeZaPlayerUiMode
    {
        Offline,
        NetworkServerAuthoritative,
        OfflineTrial = Offline,
        Simple = Offline,
        Client = NetworkServerAuthoritative
    }
}
