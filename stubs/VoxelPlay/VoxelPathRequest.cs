// Stand-in for Voxel Play's VoxelPathRequest: a path search and its result (feet positions of
// the cells to walk through, start excluded).
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPathRequest {
        public Vector3d start, end;
        public VoxelPathOptions options;
        public VoxelPathStatus status;
        public readonly List<Vector3> path = new List<Vector3>();

        public bool isDone => status != VoxelPathStatus.Pending;
        public bool isPartial => status == VoxelPathStatus.CompletePartial;

        public void Cancel() {
            if (status == VoxelPathStatus.Pending) status = VoxelPathStatus.Cancelled;
        }
    }
}
