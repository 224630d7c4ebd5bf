namespace IxdeZa.UI
{
    /// <summary>Which authority the HUD snapshot came from.</summary>
    public enum IxdeZaPlayerUiMode
    {
        Offline,
        NetworkServerAuthoritative,
        OfflineTrial = Offline,
        Simple = Offline,
        // The player's own session, whose root carries out crafting recipes (the crafting screen).
        Client = Offline
    }
}
