/*
 * A character's sex as a byte. Female is 0 and so the default value, and Male is 1.
 */
namespace IxdeZa.Core.Content;

public enum CharacterSex : byte
{
    Female = 0,
    Male = 1,
}
