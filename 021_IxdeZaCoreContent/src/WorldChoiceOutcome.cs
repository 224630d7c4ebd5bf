using System;

namespace IxdeZa.Core.Content
{
    /// <summary>Weighted bounded result for a generated world choice.</summary>
    public readonly struct WorldChoiceOutcome
    {
        /// <summary>Constructs a valid outcome.</summary>
        public WorldChoiceOutcome(ContentKey outcome, uint weight)
        {
            if (!outcome.IsValid)
                throw new ArgumentException("Choice outcome key must be valid.", nameof(outcome));
            // Weight is unsigned, so only 0 needs rejecting. default(WorldChoiceOutcome) skips
            // this constructor and has weight 0.
            if (weight == 0)
                throw new ArgumentOutOfRangeException(nameof(weight), "Choice outcome weight must be positive.");

            Outcome = outcome;
            Weight = weight;
        }

        /// <summary>Stable outcome key.</summary>
        public ContentKey Outcome { get; }

        /// <summary>Positive selection weight.</summary>
        public uint Weight { get; }
    }
}
