namespace IxdeZa.UI
{
    /// <summary>How strongly a HUD message is shown.</summary>
    public enum IxdeZaUiMessageSeverity
    {
        Info,
        Success,
        Warning,
        Error,
        Information = Info,
        Notice = Info,
        Logic = Info,
        Blocked = Warning
    }
}
