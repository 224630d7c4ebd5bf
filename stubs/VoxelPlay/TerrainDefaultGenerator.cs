// Stand-in for Voxel Play's TerrainDefaultGenerator: a heightmap terrain. The altitude of each
// column comes from the generator's steps (TerrainGraphStepRuntime; plain noise when it has none);
// cells below the surface get the biome's voxels and empty cells below the water level get water.
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Terrain Generators/Default Terrain Generator", fileName = "TerrainDefaultGenerator", order = 101)]
    public partial class TerrainDefaultGenerator : VoxelPlayTerrainGenerator {

        [Tooltip("Height steps; the last enabled step gives the altitude")]
        public StepData[] Steps;

        public override void GetHeightAndMoisture(double x, double z, out float altitude, out float moisture) {
            StepData[] steps = Steps;
            if (steps == null || steps.Length == 0) {
                base.GetHeightAndMoisture(x, z, out altitude, out moisture);
                return;
            }
            altitude = TerrainGraphStepRuntime.Evaluate(steps, new float[steps.Length], x - groundOffset.x, z - groundOffset.z);
            moisture = GetMoisture(x, z);
        }
    }
}
