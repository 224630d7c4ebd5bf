/*
 * Dropped-item failure codes; Stale is an alias equal to RevisionMismatch, value 2.
 */
namespace IxdeZa.Core.Entities
{
    public enum DroppedItemError
    {
        None,
        NotFound,
        RevisionMismatch,
        MutationReserved,
        Stale = RevisionMismatch,
    }
}
