using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-owned managed-holding seam over one Holding Station. The page
    /// renders the bounded snapshot the game session projects from the
    /// station's hosted runtime state, and may dispatch a station-bound Collect
    /// command — still a validated transaction, never the page writing
    /// state itself.
    /// </summary>
    public interface IIxdeZaHoldingStationUiSession : IIxdeZaPlayerUiSession
    {
        bool IsHoldingStation(ContentKey station);
        bool TryDescribeHoldingStation(ContentKey station, out IxdeZaHoldingStationUiSnapshot snapshot);
        /// <summary>
        /// Takes no station. It acts on the station the session is currently bound to, and
        /// Simulation validates it as a transaction.
        /// </summary>
        void CollectFromHoldingStation();
        string HoldingStationsSummary { get; }
    }
}
