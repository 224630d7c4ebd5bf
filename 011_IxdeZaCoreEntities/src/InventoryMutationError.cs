/*
 * Inventory mutation failure codes with distinct values 0 to 10 and None at 0; every member from
 * NotFound onward is an alias of one of those codes.
 */
namespace IxdeZa.Core.Entities
{
    public enum InventoryMutationError
    {
        None = 0,
        EntityNotFound = 1,
        InvalidSlot = 2,
        InvalidItem = 3,
        InvalidQuantity = 4,
        RevisionMismatch = 5,
        CapacityExceeded = 6,
        InsufficientItems = 7,
        SlotMismatch = 8,
        NoChange = 9,
        MutationReserved = 10,
        NotFound = EntityNotFound,
        OwnerNotFound = EntityNotFound,
        TemplateNotAvailable = InvalidItem,
        InventoryFull = CapacityExceeded,
        NoFreeSlot = CapacityExceeded,
        MissingItem = InsufficientItems,
        NotEnoughItems = InsufficientItems,
        Stale = RevisionMismatch,
        /// <summary>
        /// Exhausted shares RevisionMismatch's value 5, so once stored or compared it cannot be
        /// told apart from Stale or RevisionMismatch.
        /// </summary>
        Exhausted = RevisionMismatch,
    }
}
