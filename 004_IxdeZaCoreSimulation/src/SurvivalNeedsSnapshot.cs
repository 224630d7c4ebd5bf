/*
 * Plain value copy of an actor's hunger, thirst and health levels with their maxima and three
 * derived flags, as built by TryGetNeedsSnapshot; it does not follow later changes to the
 * resources.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Immutable, read-only snapshot of an actor's realized hunger and thirst state.
    /// </summary>
    public readonly struct SurvivalNeedsSnapshot
    {
        public SurvivalNeedsSnapshot(
            EntityId actor,
            int currentHunger,
            int maxHunger,
            int currentThirst,
            int maxThirst,
            int currentHealth,
            int maxHealth,
            bool isStarving,
            bool isDehydrated,
            bool isWellFed)
        {
            Actor = actor;
            CurrentHunger = currentHunger;
            MaxHunger = maxHunger;
            CurrentThirst = currentThirst;
            MaxThirst = maxThirst;
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            IsStarving = isStarving;
            IsDehydrated = isDehydrated;
            IsWellFed = isWellFed;
        }

        public EntityId Actor { get; }
        /// <summary>
        /// For a need the profile lacks, the producer reports 0 of 100.
        /// </summary>
        public int CurrentHunger { get; }
        public int MaxHunger { get; }
        public int CurrentThirst { get; }
        public int MaxThirst { get; }
        public int CurrentHealth { get; }
        public int MaxHealth { get; }
        /// <summary>
        /// The flags are computed by the producer, not from the stored numbers: a missing hunger
        /// need reads CurrentHunger 0 yet IsStarving false.
        /// </summary>
        public bool IsStarving { get; }
        public bool IsDehydrated { get; }
        public bool IsWellFed { get; }
    }
}
