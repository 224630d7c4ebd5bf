using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-owned namespace for the crafting COMMAND surface. The UI owns only table
    /// selection and quantity input, then hands the game session a safe RECIPE CONTENT
    /// KEY; every step stays validated by Simulation.
    /// </summary>
    public interface IIxdeZaCraftingUiSession : IIxdeZaPlayerUiSession
    {
        /// <summary>
        /// The status a craft of the recipe would meet at the player's current
        /// position, or <see langword="null"/> when there is none to report, so the
        /// page can disable the control and say why without spending a craft attempt.
        /// </summary>
        CraftingTransactionStatus? CaptureCraftingRequirements(ContentKey recipeKey);
    }
}
