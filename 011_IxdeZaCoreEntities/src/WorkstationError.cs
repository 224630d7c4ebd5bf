/*
 * Workstation failure codes with explicit values 0 to 12 and no aliases; MutationReserved is 1
 * here, which differs from the same-named member in the other error enums.
 */
namespace IxdeZa.Core.Entities
{
    public enum WorkstationError
    {
        None = 0,
        MutationReserved = 1,
        NotFound = 2,
        StaleRevision = 3,
        PlaceTaken = 4,
        CapacityExceeded = 5,
        AlreadyWorking = 6,
        NotWorking = 7,
        InvalidWork = 8,
        InvalidSlot = 9,
        InvalidItem = 10,
        SlotOccupied = 11,
        InsufficientQuantity = 12
    }
}
