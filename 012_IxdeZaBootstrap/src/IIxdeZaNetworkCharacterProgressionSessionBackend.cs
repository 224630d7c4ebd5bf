/*
 * Reads a character progression snapshot and executes one progression action, returning its
 * submission status.
 */
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public interface IIxdeZaNetworkCharacterProgressionSessionBackend
    {
        IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot();
        IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action);
    }
}
