namespace IxdeZa.UI
{
    /// <summary>Connection of the HUD to its session.</summary>
    public enum IxdeZaPlayerUiConnectionState
    {
        Offline,
        Connecting,
        Online,
        Ready = Online
    }
}
