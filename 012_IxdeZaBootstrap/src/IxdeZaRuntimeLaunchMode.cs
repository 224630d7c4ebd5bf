namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// How an editor launch starts the runtime: offline play, or as the server or a client of a network session.
    /// </summary>
    public enum IxdeZaRuntimeLaunchMode
    {
        Play,
        Server,
        Client
    }
}
