namespace IxdeZa.UI
{
    /// <summary>The game session behind the HUD: copied snapshots out, player actions in.</summary>
    public interface IIxdeZaPlayerUiSession
    {
        IxdeZaPlayerUiSnapshot CaptureSnapshot();

        IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action);
    }
}
