namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// How the transport classed a formula reply before or beside the authority's own result.
    /// Rejected is 0, so a zeroed status reads as an ordinary reply whose Success and Error tell
    /// the outcome; 2 is what the replication sends when no owner session can take the request.
    /// </summary>
    public enum IxdeZaNonAuthoritativeResult : byte
    {
        Rejected = 0,
        Forged = 1,
        Unavailable = 2
    }
}
