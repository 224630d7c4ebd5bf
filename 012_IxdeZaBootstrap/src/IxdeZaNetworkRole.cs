namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The side a network launch takes ("--ixdeza-network-role=server|client").
    /// </summary>
    public enum IxdeZaNetworkRole
    {
        Server,
        Client
    }
}
