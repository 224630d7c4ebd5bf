/*
 * Defines byte-sized kinds for native stage counters, numbered 1 through 20 without gaps. No
 * member has the value zero, so an unset value names no counter.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeStageCounterKind : byte
    {
        Trees = 1,
        Vegetation = 2,
        DeferredVegetation = 3,
        DeferredWriteTargets = 4,
        DeferredCreateQueue = 5,
        DeferredReadyQueue = 6,
        DetailPending = 7,
        DetailProducerWork = 8,
        DetailPublicationPending = 9,
        PendingLightmaps = 10,
        RenderQueue = 11,
        MeshQueue = 12,
        SunRemoval = 13,
        SunSpread = 14,
        TorchRemoval = 15,
        TorchSpread = 16,
        WaterSources = 17,
        UpdatedChunks = 18,
        ActiveMeshJobs = 19,
        WaterPendingSuppressions = 20
    }
}
