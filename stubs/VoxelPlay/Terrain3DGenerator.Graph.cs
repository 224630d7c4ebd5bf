// Stand-in for Voxel Play's Terrain3DGenerator: graph options (island filter, editor solo step),
// whether the graph has a water output, the effective water level and the paint counter.
namespace VoxelPlay {

    public partial class Terrain3DGenerator {

        /// <summary>Solid runs narrower than this are removed; 0 or 1 leaves the terrain as painted.</summary>
        public int minIslandWidth;
        /// <summary>The step previewed alone in the editor's graph, or -1.</summary>
        public int syncSoloStepIndex = -1;

        /// <summary>Counts the chunks this generator has painted.</summary>
        protected int paintGeneration;

        /// <summary>True when the graph's water terminal step exists and is enabled.</summary>
        protected bool HasGraphWaterOutput => Steps != null && waterTerminalStepIndex >= 0 && waterTerminalStepIndex < Steps.Length && Steps[waterTerminalStepIndex].enabled;

        /// <summary>The water level (above the ground offset) that painting fills to.</summary>
        public int GetEffectiveWaterLevel() {
            return waterLevel;
        }
    }
}
