namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The opening step the player has reached, by its order (OpeningStepReached).</summary>
        private struct OpeningQuestCriterion
        {
            public int ordinal;
        }
    }
}
