namespace IxdeZa.UI
{
    /// <summary>Which items the item catalog lists.</summary>
    public enum IxdeZaItemCatalogFilter
    {
        All,
        Placeable,
        NonPlaceable,
        PlaceableBlocks = Placeable,
        NonBlocks = NonPlaceable
    }
}
