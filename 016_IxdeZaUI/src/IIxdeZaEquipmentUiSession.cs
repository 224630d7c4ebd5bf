using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.UI
{
    /// <summary>
    /// Worn equipment as the character page's slots expose it: a view of one body's worn pieces,
    /// and the seam worn pieces are moved through. A platform that does not host worn pieces
    /// projects none, so a slot is empty rather than a state the UI works around.
    /// </summary>
    public interface IIxdeZaEquipmentUiSession
    {
        /// <summary>Whether the body hosts worn equipment at all; when false a worn
        /// slot is the page's invalid state, never an empty one to move a piece into.</summary>
        bool SupportsWornEquipment { get; }

        /// <summary>Writes the worn item under each <see cref="EquipmentSlot"/> index into
        /// <paramref name="into"/> (the array's length is the slot count; an empty key is an empty slot).</summary>
        void DescribeWorn(ContentKey[] into);

        /// <summary>How an item wears, or <see cref="EquipmentWearKind.None"/> when it is not equipment.</summary>
        EquipmentWearKind WearKindOf(ContentKey item);

        /// <summary>Puts the bag slot's item into <paramref name="target"/>; false when the piece is
        /// not wearable into that slot.</summary>
        bool EquipFromBag(int bagSlot, EquipmentSlot target);

        /// <summary>
        /// The counterpart of EquipFromBag: it moves a worn piece into the given bag slot and
        /// reports with the result whether it moved. Callers size the DescribeWorn array to the
        /// slot count and own it.
        /// </summary>
        bool UnequipToBag(EquipmentSlot slot, int bagSlot);
    }
}
