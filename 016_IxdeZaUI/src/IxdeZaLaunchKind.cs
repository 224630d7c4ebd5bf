namespace IxdeZa.UI
{
    /// <summary>How the launch shell asks the game to start.</summary>
    public enum IxdeZaLaunchKind
    {
        Offline,
        Client,
        LocalPlaytest = Offline
    }
}
