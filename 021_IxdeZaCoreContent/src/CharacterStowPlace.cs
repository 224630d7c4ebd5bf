/*
 * Three byte stow places, 0 to 2. Hand equals None, Shoulder equals Back, and Belt equals Hip.
 */
namespace IxdeZa.Core.Content;

public enum CharacterStowPlace : byte
{
    None = 0,
    Back = 1,
    Hip = 2,
    Hand = None,
    Shoulder = Back,
    Belt = Hip,
}
