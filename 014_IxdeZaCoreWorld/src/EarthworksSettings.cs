using System;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// Tuning for EarthworksPlanner. Heights and distances are in whole voxels or columns.
    /// </summary>
    public sealed class EarthworksSettings
    {
        public EarthworksSettings() { }

        /// <summary>A margin, a grade as rise per column (0.25 is one voxel every four columns) and a deepest cut.</summary>
        public EarthworksSettings(int margin, double grade, int maxCut)
        {
            if (double.IsNaN(grade) || grade <= 0.0) throw new ArgumentOutOfRangeException(nameof(grade));
            Margin = margin;
            SlopeRun = Math.Max(1, (int)Math.Round(1.0 / grade));
            MaxCut = maxCut;
        }

        /// <summary>Columns graded around the worked area.</summary>
        public int Margin { get; set; } = 4;
        /// <summary>Columns per one-voxel step of the graded slope.</summary>
        public int SlopeRun { get; set; } = 1;
        /// <summary>Ground further than this below the target is sky: it is not filled up to.</summary>
        public int SkyDepth { get; set; } = 8;
        /// <summary>Soil layers under the surface of a graded column.</summary>
        public int SoilDepth { get; set; } = 2;
        /// <summary>Highest cut above the floor.</summary>
        public int MaxCut { get; set; } = 16;
        /// <summary>Rock hung under a footprint over sky: the edge depth, growing a voxel a column inward to the deepest.</summary>
        public int UndersideMinDepth { get; set; }
        public int UndersideMaxDepth { get; set; }
        /// <summary>Largest mean cut-and-fill per sampled column a chosen floor may need; 0 for no bound.</summary>
        public int AbsurdMeanVolume { get; set; }
    }
}
