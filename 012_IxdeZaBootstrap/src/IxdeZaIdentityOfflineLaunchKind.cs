namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The identity-aware offline launch: a new world or the saved one ("--ixdeza-identity-offline=new|load").
    /// </summary>
    public enum IxdeZaIdentityOfflineLaunchKind
    {
        New,
        Load
    }
}
