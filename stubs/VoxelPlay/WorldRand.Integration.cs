// Stand-in for Voxel Play's WorldRand cursor: the position of the moving cursor in the random
// table, and the switch to per-thread cursors (the stand-in paints on one thread, so one cursor
// serves both modes).
namespace VoxelPlay {

    public static partial class WorldRand {

        public static bool useThreadCursor;

        public static uint cursor {
            get => (uint)rndIndex;
            set => rndIndex = (int)(value % TABLE_SIZE);
        }
    }
}
