using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

/// <summary>
/// The lookups that several parts call with a <c>ref</c> argument where the lookup writes an
/// <c>out</c> one. Each hands on to the lookup itself.
/// </summary>
public static class EntitiesRefArgumentExtensions
{
    public static bool TryGet(this FrozenItemCatalog catalog, ContentHandle item, ref ItemCatalogEntry entry)
        => catalog.TryGet(item, out entry);

    public static bool TryGetByItem(this FrozenItemBlockCatalog catalog, ContentHandle item, ref ItemBlockBinding binding)
        => catalog.TryGetByItem(item, out binding);

    public static bool TryGetEquipped(this EquipmentSnapshot equipment, EquipmentSlot slot, ref EquippedItem item)
        => equipment.TryGetEquipped(slot, out item);

    public static bool TryAllocateBuffered(this IBufferedEntityIdAllocator allocator, ref EntityId entity)
        => allocator.TryAllocateBuffered(out entity);

    public static bool TryReserveMutations(this DroppedItemStore drops, ref IDisposable? reservation)
        => drops.TryReserveMutations(out reservation);

    public static bool TryRemove(
        this DroppedItemStore drops, EntityId entity, uint expectedRevision,
        ref DroppedItemSnapshot snapshot, ref DroppedItemError error)
        => drops.TryRemove(entity, expectedRevision, out snapshot, out error);
}
