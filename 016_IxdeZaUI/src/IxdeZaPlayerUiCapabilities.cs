/*
 * Answers whether the active World Pack set holds the content a player UI action needs, so the UI
 * can decide which actions to offer. Each check queries the pack's content registry or its counts.
 * Any action kind not listed is treated as supported, and a null pack supports nothing.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public static class IxdeZaPlayerUiCapabilities
    {
        public static bool SupportsGuildWardCraft(ActiveWorldPackSet pack)
        {
            // One handle is reused for all four lookups because only success matters. The && chain
            // stops at the first item the pack cannot resolve, so all four items must be present.
            ContentHandle handle = default;

            return pack != null &&
                pack.Content.TryResolve(
                    BuiltInWorldPackIds.BambooPlankItem,
                    ref handle) &&
                pack.Content.TryResolve(
                    BuiltInWorldPackIds.PaperWallItem,
                    ref handle) &&
                pack.Content.TryResolve(
                    BuiltInWorldPackIds.SpiritStoneItem,
                    ref handle) &&
                pack.Content.TryResolve(
                    BuiltInWorldPackIds.GuildWardItem,
                    ref handle);
        }

        public static bool SupportsAction(
            ActiveWorldPackSet pack,
            IxdeZaPlayerUiAction action)
        {
            if (pack == null)
            {
                return false;
            }

            ContentHandle handle = default;

            switch (action.Kind)
            {
                case IxdeZaPlayerUiActionKind.CastAbility:
                    return pack.AbilityCount > 0;

                case IxdeZaPlayerUiActionKind.CraftGuildWard:
                    return SupportsGuildWardCraft(pack);

                case IxdeZaPlayerUiActionKind.CraftRecipe:
                    // The recipe key must be valid and resolve to a handle, and that handle must
                    // have a crafting recipe in the pack.
                    return action.RecipeKey.IsValid &&
                        pack.Content.TryResolve(
                            action.RecipeKey,
                            ref handle) &&
                        pack.TryGetCraftingRecipe(handle, out _);

                // Commission turn-in is offered only when the pack defines the guild's first
                // commission quest.
                case
                    IxdeZaPlayerUiActionKind.TurnInCommission:
                    return pack.TryGetQuest(
                        BuiltInWorldPackIds.GuildFirstCommissionQuest,
                        out _);

                // Meditate needs both the Mana stat and at least one ability.
                case IxdeZaPlayerUiActionKind.Meditate:
                    return pack.TryGetStat(
                            BuiltInWorldPackIds.Mana,
                            out _) &&
                        pack.AbilityCount > 0;

                case IxdeZaPlayerUiActionKind.EquipAuthoredAbility:
                    return pack.TryResolveAbility(
                        action.AbilityKey,
                        ref handle);

                case IxdeZaPlayerUiActionKind.BondTarget:
                case IxdeZaPlayerUiActionKind.WeakenTarget:
                case IxdeZaPlayerUiActionKind.DefeatTarget:
                    return pack.CreatureInteractionCount > 0;

                case
                    IxdeZaPlayerUiActionKind.OpenFormulaEditor:
                case
                    IxdeZaPlayerUiActionKind.CloseFormulaEditor:
                    return pack.FormulaPieceCount > 0;

                // Unlisted action kinds need no pack content and are always reported as supported.
                default:
                    return true;
            }
        }
    }
}
