// Stand-in for Voxel Play's VoxelPlayPathAgent: walking to a position instead of a target
// transform (the destination is kept as a marker transform the agent follows), and whether the
// agent's feet have been found standing on the ground.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayPathAgent {

        Transform destinationMarker;
        bool feetResolvedFlag;

        /// <summary>True once the feet stand on solid ground (set false after a teleport or a new destination).</summary>
        protected bool feetResolved {
            get {
                if (feetResolvedFlag) return true;
                VoxelPlayEnvironment e = env != null ? env : VoxelPlayEnvironment.instance;
                if (e == null || !e.initialized) return false;
                Vector3 feet = feetPosition;
                feetResolvedFlag = e.GetVoxel(new Vector3d(feet.x, feet.y - 0.5f, feet.z), false).isSolid;
                // Feet found standing are the feet's height until the next grounding.
                if (feetResolvedFlag) currentFeet = feet.y;
                return feetResolvedFlag;
            }
            set { feetResolvedFlag = value; }
        }

        /// <summary>Walks to a feet position (searching a path to it as for a target).</summary>
        public void SetDestination(Vector3 feetDestination) {
            if (destinationMarker == null) destinationMarker = new GameObject(name + " destination").transform;
            destinationMarker.position = feetDestination;
            target = destinationMarker;
            hasFixedDestination = true;
            arrivalNotified = false;
            forceRepath = true;
        }

        /// <summary>Forgets the destination and the path to it.</summary>
        public void ClearDestination() {
            if (target == destinationMarker) target = null;
            hasFixedDestination = false;
            path.Clear();
            activeRequest = null;
        }
    }
}
