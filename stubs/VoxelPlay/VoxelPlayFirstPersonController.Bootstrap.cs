// Stand-in for Voxel Play's VoxelPlayFirstPersonController: climbing, crosshair, footstep, gravity, water and
// start-on-flat-ground settings the game sets and reads, and a forced crosshair refresh. The stand-in does not swim.
namespace VoxelPlay {

    public partial class VoxelPlayFirstPersonController {
        /// <summary>Steps up a one-voxel ledge while walking into it.</summary>
        public bool canClimb = true;
        public bool enableCrosshair = true;
        /// <summary>Random pitch change (plus or minus) of each footstep sound.</summary>
        public float footstepPitchVariation;
        /// <summary>Scale applied to gravity while falling.</summary>
        public float gravityMultiplier = 1f;
        /// <summary>Whether the crosshair passes through water voxels.</summary>
        public IgnoreWaterOption ignoreWater = IgnoreWaterOption.Ignore;
        /// <summary>At start the player is moved to flat ground, trying up to startOnFlatIterations places.</summary>
        public bool startOnFlat = true;
        public int startOnFlatIterations = 50;

        public bool isSwimming => false;

        /// <summary>Recomputes what the crosshair points at now (the stand-in needs one pass whatever the count).</summary>
        public void ForceUpdateCrosshair(int iterations) {
            UpdateCrosshair();
        }
    }
}
