/*
 * Status codes for crafting transactions, numbered from 1, so a default of zero matches no member.
 * The names after Duplicate add no new values: each maps to an earlier code. For example, Stale
 * and FrozenAuthorityChanged both equal RevisionMismatch and cannot be told apart at runtime.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum CraftingTransactionStatus : byte
{
    Accepted = 1,
    Rejected,
    RecipeNotFound,
    MissingStation,
    InsufficientStationTier,
    OutOfRange,
    MissingTool,
    InsufficientToolTier,
    MissingKnowledge,
    InsufficientIngredients,
    InventoryFull,
    RevisionMismatch,
    Duplicate,
    Success = Accepted,
    Succeeded = Accepted,
    StationRequired = MissingStation,
    StationTierInsufficient = InsufficientStationTier,
    StationOutOfRange = OutOfRange,
    ToolRequired = MissingTool,
    ToolTierInsufficient = InsufficientToolTier,
    KnowledgeRequired = MissingKnowledge,
    Stale = RevisionMismatch,
    FrozenAuthorityChanged = RevisionMismatch,
    InvalidContent = RecipeNotFound,
    InvalidStation = MissingStation,
    RecipeRejected = Rejected
}
