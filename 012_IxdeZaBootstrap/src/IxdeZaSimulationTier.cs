namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// How much simulation a chunk gets, by its distance from the player and whether it is seen
    /// (IxdeZaSimulationChunks.Classify).
    /// </summary>
    public enum IxdeZaSimulationTier
    {
        Active,
        Visible,
        Shadow,
        Far,
        Dormant
    }
}
