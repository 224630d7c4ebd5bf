using System.Collections.Generic;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// The runs of one earthworks job with its totals. Volumes count cells: air runs are cut, the
    /// others fill. Sky columns are footprint columns with no ground near enough below the floor.
    /// </summary>
    public sealed class EarthworksPlan
    {
        internal EarthworksPlan(IReadOnlyList<EarthworksRun> runs, int floor, long cutVolume, long fillVolume,
            int skyColumns, int footprintColumns)
        {
            Runs = runs;
            Floor = floor;
            CutVolume = cutVolume;
            FillVolume = fillVolume;
            SkyColumns = skyColumns;
            FootprintColumns = footprintColumns;
        }

        public IReadOnlyList<EarthworksRun> Runs { get; }
        public int Floor { get; }
        public long CutVolume { get; }
        public long FillVolume { get; }
        public int SkyColumns { get; }
        public int FootprintColumns { get; }
    }
}
