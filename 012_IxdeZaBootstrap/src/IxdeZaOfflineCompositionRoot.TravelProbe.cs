using System.Diagnostics;
using System.Text;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>Timing of one travel: the watch, the laps written so far and the time of the last mark (MarkTravelLap).</summary>
        private struct TravelProbe
        {
            public Stopwatch travelWatch;
            public StringBuilder travelLaps;
            public double travelLap;
        }
    }
}
