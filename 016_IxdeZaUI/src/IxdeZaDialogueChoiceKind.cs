/*
 * Six distinct choice marks; the later names alias them, so Goodbye and Decline equal Leave and
 * compare equal to it.
 */
namespace IxdeZa.UI
{
    /// <summary>Mark shown beside a dialogue choice.</summary>
    public enum IxdeZaDialogueChoiceKind
    {
        Ordinary,
        Quest,
        Trade,
        Service,
        Story,
        Leave,
        Goodbye = Leave,
        Decline = Leave,
        Commit = Quest,
        Primary = Quest,
        Gold = Trade,
        Caution = Service,
        Critical = Story
    }
}
