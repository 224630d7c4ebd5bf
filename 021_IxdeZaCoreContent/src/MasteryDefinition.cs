/*
 * Defines a mastery track by key, with a strictly increasing list of level thresholds, a positive
 * base value and a positive maximum award. The constructor validates these values and stores a
 * cloned threshold array wrapped read-only.
 */
using System;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Content
{
    /// <summary>Data for mastery track: level thresholds and valuation.</summary>
    public sealed class MasteryDefinition
    {
        private readonly ReadOnlyCollection<long> _levelThresholds;

        /// <summary>Constructs mastery definition with copy of level thresholds.</summary>
        public MasteryDefinition(
            ContentKey key,
            long[] levelThresholds,
            int baseValue,
            int maximumAward)
        {
            if (!key.IsValid)
                throw new ArgumentException("Mastery key must be valid.", nameof(key));
            if (levelThresholds == null || levelThresholds.Length == 0)
                throw new ArgumentException("Level thresholds must not be empty.", nameof(levelThresholds));
            if (baseValue <= 0) throw new ArgumentOutOfRangeException(nameof(baseValue));
            if (maximumAward <= 0) throw new ArgumentOutOfRangeException(nameof(maximumAward));

            // Starting from -1 lets the first threshold be zero but not negative. For example, {0,
            // 100, 250} passes, while {0, 100, 100} and {-5} throw.
            long previous = -1L;
            for (int index = 0; index < levelThresholds.Length; index++)
            {
                if (levelThresholds[index] <= previous)
                    throw new ArgumentException("Level thresholds must be strictly increasing.", nameof(levelThresholds));
                previous = levelThresholds[index];
            }

            Key = key;
            // Cloning detaches the stored thresholds from the caller's array, so later edits to
            // that array cannot undo the increasing order checked above.
            _levelThresholds = Array.AsReadOnly((long[])levelThresholds.Clone());
            BaseValue = baseValue;
            MaximumAward = maximumAward;
        }

        /// <summary>Content registry identity.</summary>
        public ContentKey Key { get; }

        /// <summary>Progress thresholds per level.</summary>
        public ReadOnlyCollection<long> LevelThresholds => _levelThresholds;

        /// <summary>Base value merit scores are measured against.</summary>
        public int BaseValue { get; }

        /// <summary>Maximum progress awarded for single action.</summary>
        public int MaximumAward { get; }
    }
}
