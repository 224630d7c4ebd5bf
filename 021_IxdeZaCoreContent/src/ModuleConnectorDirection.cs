/*
 * Six connector sides, one bit each, which combine with | into a single byte mask.
 */
using System;

namespace IxdeZa.Core.Content;

[Flags]
public enum ModuleConnectorDirection : byte
{
    None = 0,
    North = 1,
    South = 2,
    East = 4,
    West = 8,
    Up = 16,
    Down = 32,
}
