namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Names the network runtime gives its process roles on the command line.</summary>
    public static class NetworkRuntimeContract
    {
        public const string ServerRole = "server";
    }
}
