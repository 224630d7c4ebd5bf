using System;

namespace IxdeZa.Core.Content
{
    /// <summary>Minimum progression level required for a mastery track.</summary>
    public readonly struct MasteryLevelRequirement
    {
        /// <summary>Constructs mastery level requirement.</summary>
        public MasteryLevelRequirement(ContentKey masteryKey, ushort minimumLevel)
        {
            if (!masteryKey.IsValid)
                throw new ArgumentException("Mastery key must be valid.", nameof(masteryKey));
            // Levels are one-based, so 0 is rejected. default(MasteryLevelRequirement) skips this
            // constructor and still carries level 0 and an invalid key.
            if (minimumLevel == 0)
                throw new ArgumentOutOfRangeException(nameof(minimumLevel));

            MasteryKey = masteryKey;
            MinimumLevel = minimumLevel;
        }

        /// <summary>Stable content key of mastery track.</summary>
        public ContentKey MasteryKey { get; }

        /// <summary>One-based required current level.</summary>
        public ushort MinimumLevel { get; }
    }
}
