namespace IxdeZa.Core.Generation
{
    /// <summary>
    /// Portable representation policy. Actor/component materialization is intentionally outside.
    ///
    /// Full actor: active result, mission instance, or a valid interest source nearby.
    /// Simplified: dormant family population or ordinary overworld spawn pressure.
    /// Dormant record: no active/interest contact and cannot currently be observed.
    /// </summary>
    public enum CreatureRepresentationTier : byte
    {
        /// <summary>
        /// Values start at 1, so a default value of 0 names no tier.
        /// </summary>
        FullActor = 1,
        SimplifiedSimulation = 2,
        DormantRecord = 3
    }
}
