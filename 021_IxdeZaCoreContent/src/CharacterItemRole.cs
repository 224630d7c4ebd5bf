/*
 * Two byte roles, WorkTool 0 and Companion 1. The other names are aliases of these.
 */
namespace IxdeZa.Core.Content;

public enum CharacterItemRole : byte
{
    WorkTool = 0,
    Companion = 1,
    Tool = WorkTool,
    Working = WorkTool,
    Role = Companion,
}
