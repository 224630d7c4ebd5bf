/*
 * Outcome codes for applying a dropped-item update, numbered implicitly from zero.
 */
namespace IxdeZa.Core.Entities
{
    public enum DroppedItemApplyStatus
    {
        Applied,
        Stale,
        SnapshotRequired,
        Conflict,
        MutationReserved,
        /// <summary>
        /// Alias holding SnapshotRequired's value 2, so the two names compare equal.
        /// </summary>
        NeedsSnapshot = SnapshotRequired,
    }
}
