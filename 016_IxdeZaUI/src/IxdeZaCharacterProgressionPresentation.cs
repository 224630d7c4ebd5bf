/*
 * Immutable row and request values that check their inputs in their constructors, so any instance
 * built through a constructor carries a valid content key and consistent fields.
 */
using System;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// One permanent unlock entry, identified only by its content key.
    /// </summary>
    public readonly struct IxdeZaPermanentUnlockPresentationRow
    {
        public IxdeZaPermanentUnlockPresentationRow(ContentKey key)
        {
            // Checked only here; default(IxdeZaPermanentUnlockPresentationRow) skips this
            // constructor.
            if (!key.IsValid) throw new ArgumentException("Unlock key must be valid.", "key");
            Key = key;
        }

        public ContentKey Key { get; }
    }

    /// <summary>
    /// The constructor requires that a row either has a positive next threshold or is at maximum
    /// level with a threshold of zero, and that experience is not negative. For example, a mastery
    /// at its cap must be built with hasNextThreshold false, isAtMaximumLevel true and
    /// nextThreshold 0.
    /// </summary>
    public readonly struct IxdeZaMasteryPresentationRow
    {
        public IxdeZaMasteryPresentationRow(
            ContentKey masteryKey,
            long totalExperience,
            ushort level,
            bool hasNextThreshold,
            long nextThreshold,
            bool isAtMaximumLevel)
        {
            if (!masteryKey.IsValid) throw new ArgumentException("Mastery key must be valid.", "masteryKey");
            // The two flags describe the same fact, so equal values mean the caller passed a
            // contradictory pair.
            if (hasNextThreshold == isAtMaximumLevel)
                throw new ArgumentException("HasNextThreshold and IsAtMaximumLevel must be exact inverses.");
            if (totalExperience < 0L) throw new ArgumentOutOfRangeException("totalExperience");
            if (!hasNextThreshold && nextThreshold != 0L)
                throw new ArgumentException("A row without a next threshold must use zero.", "nextThreshold");
            if (hasNextThreshold && nextThreshold <= 0L) throw new ArgumentOutOfRangeException("nextThreshold");

            MasteryKey = masteryKey;
            TotalExperience = totalExperience;
            Level = level;
            HasNextThreshold = hasNextThreshold;
            NextThreshold = nextThreshold;
            IsAtMaximumLevel = isAtMaximumLevel;
        }

        public ContentKey MasteryKey { get; }
        public long TotalExperience { get; }
        public ushort Level { get; }
        public bool HasNextThreshold { get; }
        public long NextThreshold { get; }
        public bool IsAtMaximumLevel { get; }
    }

    /// <summary>
    /// Pairs a formula prerequisite definition with the content key it belongs to; the constructor
    /// requires a valid key and a non-null definition.
    /// </summary>
    public readonly struct IxdeZaFormulaPrerequisiteRequest
    {
        public IxdeZaFormulaPrerequisiteRequest(
            ContentKey sourceKey,
            FormulaPrerequisiteDefinition definition)
        {
            if (!sourceKey.IsValid) throw new ArgumentException("Prerequisite source key must be valid.", "sourceKey");
            Definition = definition ?? throw new ArgumentNullException("definition");
            SourceKey = sourceKey;
        }

        public ContentKey SourceKey { get; }
        public FormulaPrerequisiteDefinition Definition { get; }
    }
}
