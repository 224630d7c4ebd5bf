namespace IxdeZa.UI
{
    /// <summary>Colour family of a toast.</summary>
    public enum IxdeZaUiTone
    {
        Info,
        Success,
        Warning,
        Error
    }
}
