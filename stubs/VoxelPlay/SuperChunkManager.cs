// Stand-in for Voxel Play's SuperChunkManager: the distant-terrain regions being built by its worker. The
// stand-in builds no distant terrain; a region it is asked to redraw is dropped from the queue.
using System;
using System.Collections.Generic;
using System.Threading;

namespace VoxelPlay {

    public partial class SuperChunkManager {
        readonly HashSet<SuperChunkKey> inFlight = new HashSet<SuperChunkKey>();
        CancellationTokenSource workerCts = new CancellationTokenSource();
        volatile bool workerStop;

        /// <summary>Drops the queued regions that overlap the box from min to max (world units).</summary>
        public void InvalidateRegion(Vector3d min, Vector3d max) {
            int x0 = (int)Math.Floor(min.x / SuperChunkKey.SIZE), x1 = (int)Math.Floor(max.x / SuperChunkKey.SIZE);
            int z0 = (int)Math.Floor(min.z / SuperChunkKey.SIZE), z1 = (int)Math.Floor(max.z / SuperChunkKey.SIZE);
            lock (inFlight) {
                inFlight.RemoveWhere(k => k.x >= x0 && k.x <= x1 && k.z >= z0 && k.z <= z1);
            }
        }
    }
}
