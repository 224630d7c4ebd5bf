namespace IxdeZa.UI
{
    /// <summary>The HUD panel that is open; None when the world has the pointer.</summary>
    public enum IxdeZaGameplayPanel
    {
        None,
        Inventory,
        Crafting,
        Container,
        Character,
        Spells,
        Quests,
        Market,
        CommissionBoard,
        RegionalMap,
        ItemCatalog,
        Settings,
        Controls,
        Help,
        Pause,
        Status = Character,
        Guidebook = Character,
        ItemPicker = ItemCatalog
    }
}
