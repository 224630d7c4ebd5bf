namespace IxdeZa.UI
{
    /// <summary>Whether an ability bar entry can be cast now.</summary>
    public enum IxdeZaAbilityAvailability
    {
        Ready,
        Cooldown,
        Locked,
        Unavailable,
        Available = Ready,
        Missing = Unavailable
    }
}
