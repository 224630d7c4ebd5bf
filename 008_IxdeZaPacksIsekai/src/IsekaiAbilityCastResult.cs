/*
 * Carries the outcome of an ability cast as an immutable value: a status, progression and actor
 * runtime snapshots, the authority step, and a mana figure, each set once by the constructor and
 * exposed read-only.
 */
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    public readonly struct IsekaiAbilityCastResult
    {
        public IsekaiAbilityCastResult(
            IsekaiAbilityCastStatus status,
            ProgressionSnapshot progression,
            AbilityAuthorityStep authorityStep,
            AbilityActorRuntimeSnapshot actorState,
            int mana)
        {
            Status = status;
            Progression = progression;
            AuthorityStep = authorityStep;
            ActorState = actorState;
            Mana = mana;
        }

        public IsekaiAbilityCastStatus Status { get; }
        public ProgressionSnapshot Progression { get; }
        public AbilityAuthorityStep AuthorityStep { get; }
        public AbilityActorRuntimeSnapshot ActorState { get; }
        public int Mana { get; }
    }
}
