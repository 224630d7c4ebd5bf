namespace IxdeZa.UI
{
    /// <summary>Visual state of a themed control.</summary>
    public enum IxdeZaUiVisualState
    {
        Normal,
        Focused,
        Selected,
        Pressed,
        Pending,
        Disabled
    }
}
