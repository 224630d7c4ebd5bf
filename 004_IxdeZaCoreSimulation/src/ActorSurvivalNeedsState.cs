/*
 * Holds one actor's fractional decay amounts and elapsed-time timers, which SurvivalNeedsAuthority
 * keeps between AdvanceSimulation calls; the hunger, thirst and health levels themselves live in
 * ability resources named by the profile.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Mutable runtime state of an actor's survival needs.
    /// </summary>
    public sealed class ActorSurvivalNeedsState
    {
        public ActorSurvivalNeedsState(EntityId actor, SurvivalNeedsProfile profile)
        {
            if (!actor.IsValid) throw new ArgumentException("Actor must be valid.", nameof(actor));
            Actor = actor;
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        public EntityId Actor { get; }
        public SurvivalNeedsProfile Profile { get; set; }

        /// <summary>
        /// Accumulators carry the part of a point not yet applied; each time one reaches 1 a single
        /// point is removed and 1 is subtracted.
        /// </summary>
        public float HungerAccumulator { get; set; }
        public float ThirstAccumulator { get; set; }
        public float StarvationTimer { get; set; }
        public float DehydrationTimer { get; set; }
        public float HealthRegenTimer { get; set; }
    }
}
