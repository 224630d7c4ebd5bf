/*
 * Byte collapse event kinds numbered from 1, so the default value 0 matches no name. The later
 * names alias BlockRoute or OpenRoute.
 */
namespace IxdeZa.Core.Content;

public enum CollapseEventKind : byte
{
    BlockRoute = 1,
    OpenRoute = 2,
    DebrisWarning = 3,
    DebrisImpact = 4,
    CutEdge = BlockRoute,
    OpenEdge = OpenRoute,
    Bridge = BlockRoute,
    Corridor = BlockRoute,
}
