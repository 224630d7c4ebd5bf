/*
 * Lists stages from Begin to Completed, numbered 0 to 5 in declared order.
 */
namespace IxdeZa.Packs.Isekai
{
    public enum IsekaiCommissionAgentStage
    {
        Begin,
        AcquireWardIngredients,
        CraftWard,
        ResolveObjectives,
        TurnIn,
        Completed,
    }
}
