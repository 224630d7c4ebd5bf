/*
 * Byte gathering quality from 1 to 3. Common aliases Normal.
 */
namespace IxdeZa.Core.Content;

public enum GatheringQuality : byte
{
    Normal = 1,
    Common = Normal,
    High = 2,
    Masterwork = 3,
}
