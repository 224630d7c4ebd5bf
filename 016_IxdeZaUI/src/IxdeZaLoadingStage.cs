namespace IxdeZa.UI
{
    /// <summary>Stage of a world load, in the order the loading bar fills.</summary>
    public enum IxdeZaLoadingStage
    {
        OpeningSave,
        Terrain,
        Player,
        People,
        Structures,
        Scenery,
        Preparing = OpeningSave,
        Environment = Terrain,
        Controller = Player,
        RuntimeSystems = People,
        SaveRestore = Structures,
        PerformanceSettle = Scenery
    }
}
