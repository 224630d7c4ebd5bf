using IxdeZa.Core.Content;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// Session seam for the player's canonical progression state: level,
    /// S.P.E.C.I.A.L., classes, level-up points, reincarnation multipliers,
    /// and the content-defined ability tree. Projected by the game session
    /// from the canonical Simulation state; the panel never owns a value.
    /// </summary>
    public interface IIxdeZaCharacterProgressionUiSession : IIxdeZaPlayerUiSession
    {
        IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot();
        /// <summary>
        /// Read the result from the status, then capture a new snapshot. The panel never applies an
        /// action to its own values.
        /// </summary>
        IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action);
    }
}
