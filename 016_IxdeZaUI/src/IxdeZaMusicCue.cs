/*
 * Eight cues with None at zero, so a default cue is None; Silence and the other trailing names
 * alias earlier cues and compare equal to them.
 */
namespace IxdeZa.UI
{
    /// <summary>Music that the game asks for.</summary>
    public enum IxdeZaMusicCue
    {
        None,
        Menu,
        Home,
        Summoning,
        Kingdom,
        Combat,
        Abyss,
        ThroneVision,
        Title = Menu,
        Silence = None,
        Ground = Home,
        Sky = Kingdom,
        Island = Abyss
    }
}
