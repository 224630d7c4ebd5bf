/*
 * Byte grip codes None (0) through AtSide (6). Each later name is an alias equal to one of these
 * seven values.
 */
namespace IxdeZa.Core.Content;

public enum CharacterGrip : byte
{
    None = 0,
    UprightPole = 1,
    Tool = 2,
    Raised = 3,
    LowCarry = 4,
    Small = 5,
    AtSide = 6,
    Pole = UprightPole,
    Diagonal = UprightPole,
    Upright = Tool,
    WieldedTwoHanded = Tool,
    Skyward = Raised,
    Carry = LowCarry,
    Carried = LowCarry,
    OneHanded = Small,
    Bundled = Small,
    Braced = AtSide,
}
