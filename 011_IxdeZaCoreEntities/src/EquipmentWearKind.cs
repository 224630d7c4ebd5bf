/*
 * Byte-coded wear kinds; Unspecified aliases None at 0 and Clothing aliases Outfit at 1.
 */
namespace IxdeZa.Core.Entities
{
    public enum EquipmentWearKind : byte
    {
        None = 0,
        Outfit = 1,
        Neck = 2,
        Belt = 3,
        Ring = 4,
        Charm = 5,
        Unspecified = None,
        Clothing = Outfit,
    }
}
