/*
 * Byte-coded equipment slots with values 0 to 10, plus aliases that reuse those values for
 * alternate slot names.
 */
namespace IxdeZa.Core.Entities
{
    public enum EquipmentSlot : byte
    {
        None = 0,
        Weapon = 1,
        Focus = 2,
        Outfit = 3,
        Neck = 4,
        Belt = 5,
        Ring1 = 6,
        Ring2 = 7,
        Charm1 = 8,
        Charm2 = 9,
        Charm3 = 10,
        MainHand = Weapon,
        /// <summary>
        /// Unspecified resolves through MainHand to Weapon, value 1, not to None, so a
        /// zero-initialized slot reads as None rather than Unspecified.
        /// </summary>
        Unspecified = MainHand,
        OffHand = Focus,
        Arcana = Focus,
        Body = Outfit,
        Chest = Outfit,
        Garment = Outfit,
        Accessory = Charm1,
    }
}
