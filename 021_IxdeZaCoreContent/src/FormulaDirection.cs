/*
 * Four compass directions as bytes 1 to 4. The value 0 has no name here.
 */
namespace IxdeZa.Core.Content;

public enum FormulaDirection : byte
{
    North = 1,
    East = 2,
    South = 3,
    West = 4,
}
