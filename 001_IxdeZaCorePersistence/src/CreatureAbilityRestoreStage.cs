/*
 * Holds one restore step's outputs, an ability restore result and a creature interaction
 * authority, set only by same-assembly code and read-only afterward.
 */
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    public sealed class CreatureAbilityRestoreStage
    {
        internal CreatureAbilityRestoreStage(
            AbilityRestoreStageResult abilities,
            CreatureInteractionAuthority creatures)
        {
            Abilities = abilities;
            Creatures = creatures;
        }

        public AbilityRestoreStageResult Abilities { get; }

        public CreatureInteractionAuthority Creatures { get; }
    }
}
