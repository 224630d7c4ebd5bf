/*
 * Byte crafting quality from 1 to 3. Standard aliases Normal, and 0 has no name.
 */
namespace IxdeZa.Core.Content;

public enum CraftingQuality : byte
{
    Normal = 1,
    Standard = Normal,
    High = 2,
    Masterwork = 3,
}
