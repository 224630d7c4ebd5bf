/*
 * A character's age bracket as a byte: Child 0, Adult 1, Elder 2.
 */
namespace IxdeZa.Core.Content;

public enum CharacterAge : byte
{
    Child = 0,
    Adult = 1,
    Elder = 2,
}
