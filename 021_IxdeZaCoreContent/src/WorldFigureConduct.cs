/*
 * Two conduct values. Still aliases Stand (0), and Patrol and Passing alias Walk.
 */
namespace IxdeZa.Core.Content;

public enum WorldFigureConduct
{
    Stand = 0,
    Walk = 1,
    Still = Stand,
    Patrol = Walk,
    Passing = Walk,
}
