using IxdeZa.Core.Content;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Explicit-owner client route seam for progression. The default implementation
    /// deliberately exposes no progression data or commands: failing closed is the
    /// authorization boundary until server/identity wiring can route the exact
    /// owner. Existing offline owners remain on the offline session backend.
    /// </summary>
    internal sealed class IxdeZaUnavailableNetworkCharacterProgressionSessionBackend
        : IIxdeZaNetworkCharacterProgressionSessionBackend
    {
        /// <summary>
        /// Stateless singleton; the private constructor keeps this the only instance.
        /// </summary>
        public static readonly IxdeZaUnavailableNetworkCharacterProgressionSessionBackend Instance =
            new IxdeZaUnavailableNetworkCharacterProgressionSessionBackend();

        private IxdeZaUnavailableNetworkCharacterProgressionSessionBackend()
        {
        }

        /// <summary>
        /// Always null: this backend exposes no progression data, and every action reports
        /// Unavailable.
        /// </summary>
        public IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot() => null;

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action)
        {
            // Explicit absence: do not accidentally resolve the process-local player.
            return IxdeZaPlayerUiSubmissionStatus.Unavailable;
        }
    }

}
