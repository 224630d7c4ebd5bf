using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Faces are numbered 1 to 6; zero names no face.
    /// </summary>
    public enum NativeChunkFace : byte
    {
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Forward = 5,
        Back = 6
    }

    public enum NativeMutationIntentKind : byte
    {
        Snapshot = 1,
        StableWrites = 2
    }

    internal enum NativeRootReadyHeightOutcome
    {
        None,
        Unsupported,
        AlreadyHead,
        Promoted,
        ColdPrepared,
        // The material cache's names: a hit on the head needs no move, an LRU touch promotes.
        MaterialCacheHeadHit = AlreadyHead,
        MaterialCacheLruTouch = Promoted
    }
}
