namespace IxdeZa.Bootstrap
{
    /// <summary>Which mouse button holds the pointer (PointerHoldArbitrator).</summary>
    public enum PointerHoldOwner
    {
        None,
        Primary,
        Secondary
    }
}
