using IxdeZa.Core.Content;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>Session that places and reads items at the station in use.</summary>
    public interface IIxdeZaStationPlaceUiSession
    {
        string StationNotice { get; }

        float StationSecondsPerPiece(ContentKey recipe);

        bool TryGetStationScreenRect(out Rect screen);
    }
}
