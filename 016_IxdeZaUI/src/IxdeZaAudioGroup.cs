/*
 * Four volume groups; the later names are aliases with the same value as a group, so they compare
 * equal to it.
 */
namespace IxdeZa.UI
{
    /// <summary>Volume group an audio source follows.</summary>
    public enum IxdeZaAudioGroup
    {
        Ui,
        Effects,
        Environment,
        Music,
        Interface = Ui,
        Effect = Effects,
        Sfx = Effects,
        Footsteps = Effects,
        HeardWorld = Environment,
        Ambience = Environment
    }
}
