namespace IxdeZa.UI
{
    /// <summary>Icon and colour of an affliction on the HUD.</summary>
    public enum IxdeZaAfflictionLook
    {
        Plain,
        Poison,
        Bleeding,
        Stun,
        Nausea,
        Drowning,
        Growth = Poison,
        Blood = Bleeding,
        Body = Nausea,
        Tangle = Stun,
        Mind = Stun
    }
}
