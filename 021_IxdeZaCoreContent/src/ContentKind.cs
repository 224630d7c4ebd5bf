namespace IxdeZa.Core.Content;

/// <summary>
/// The backing type is ushort. Values run from 1 to 37 with no gaps, and Unknown is zero, so an
/// unset kind never matches a real category.
/// </summary>
public enum ContentKind : ushort
{
    Unknown = 0,
    Voxel = 1,
    Item = 2,
    Entity = 3,
    Action = 4,
    Stat = 5,
    Character = 6,
    Creature = 7,
    Localization = 8,
    Quest = 9,
    QuestOutcome = 10,
    Technique = 11,
    Faction = 12,
    Ability = 13,
    AbilityEffect = 14,
    StatusEffect = 15,
    Attribute = 16,
    Mastery = 17,
    Knowledge = 18,
    Title = 19,
    Crop = 20,
    AbilityFormulaPiece = 21,
    GatheringNode = 22,
    QuestObjective = 23,
    CraftingRecipe = 24,
    Market = 25,
    Settlement = 26,
    Dungeon = 27,
    DungeonModule = 28,
    CollapseProfile = 29,
    Biome = 30,
    WorldGeneration = 31,
    VoxelAppearance = 32,
    CombatProfile = 33,
    VoxelToolProfile = 34,
    VoxelTemplate = 35,
    Dimension = 36,
    Portal = 37,
}
