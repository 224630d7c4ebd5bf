/*
 * Only two distinct dropped-item delta values exist, Spawned at 0 and Removed at 1, and every
 * other member is an alias of one of them.
 */
namespace IxdeZa.Core.Entities
{
    public enum DroppedItemDeltaKind
    {
        Spawned,
        Removed,
        Upserted = Spawned,
        Spawn = Spawned,
        Added = Spawned,
        Created = Spawned,
        Remove = Removed,
        PickedUp = Removed,
        Pickup = Removed
    }
}
