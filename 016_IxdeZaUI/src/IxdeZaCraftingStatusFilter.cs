namespace IxdeZa.UI
{
    /// <summary>Which recipes the crafting panel lists.</summary>
    public enum IxdeZaCraftingStatusFilter
    {
        All,
        Ready,
        Missing
    }
}
