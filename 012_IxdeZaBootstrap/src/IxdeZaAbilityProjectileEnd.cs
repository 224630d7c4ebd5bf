namespace IxdeZa.Bootstrap
{
    /// <summary>How an ability projectile's flight stands: still flying, or how it ended.</summary>
    public enum IxdeZaAbilityProjectileEnd
    {
        Flying,
        HitTarget,
        HitWorld,
        Expired
    }
}
