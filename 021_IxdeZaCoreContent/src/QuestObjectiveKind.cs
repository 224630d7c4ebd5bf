/*
 * Ten byte quest objective kinds numbered 1 to 10. There is no name for 0 and there are no
 * aliases.
 */
namespace IxdeZa.Core.Content;

public enum QuestObjectiveKind : byte
{
    DefeatCreatureGroup = 1,
    FindAndReturnEntity = 2,
    GatherOrDeliverItems = 3,
    ModifyVoxelArea = 4,
    EscortEntity = 5,
    ExploreArea = 6,
    DefendArea = 7,
    InteractWithEntity = 8,
    HarvestCrop = 9,
    CraftItem = 10,
}
