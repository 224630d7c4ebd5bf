namespace IxdeZa.UI
{
    /// <summary>Tab of the settings page.</summary>
    public enum IxdeZaSettingsTab
    {
        Video,
        Audio,
        Controls,
        Interface
    }
}
