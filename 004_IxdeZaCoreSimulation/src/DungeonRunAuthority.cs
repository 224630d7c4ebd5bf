/*
 * Lifecycle and participant states for dungeon runs, both numbered from 1. Escaping and Extracting
 * both alias Collapsing, and Escaped aliases Extracted, so those names compare equal.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum DungeonLifecycle : byte
{
    Forming = 1,
    Exploring,
    Boss,
    CollapseWarning,
    Collapsing,
    Extracted,
    Failed,
    Cleanup,
    Available = Forming,
    Exploration = Exploring,
    Warning = CollapseWarning,
    Escaping = Collapsing,
    Extracting = Collapsing,
    Escaped = Extracted
}

public enum DungeonParticipantStatus : byte
{
    Active = 1,
    Downed,
    Extracted,
    Abandoned
}
