/*
 * Byte dungeon module kinds numbered 1 to 7. MonsterEncounter and Treasure are both aliases of
 * Room.
 */
namespace IxdeZa.Core.Content;

public enum DungeonModuleKind : byte
{
    Entrance = 1,
    Corridor = 2,
    Room = 3,
    PuzzleGate = 4,
    BossArena = 5,
    ExtractionPoint = 6,
    Junction = 7,
    MonsterEncounter = Room,
    Treasure = Room,
}
