/*
 * Holds three immutable prerequisite lists for a formula: knowledge keys, title keys and mastery
 * level requirements. The constructor rejects a null sequence for any of the three. It removes
 * repeated values from each list while keeping first-seen order, then requires every knowledge and
 * title key to be valid. The resulting arrays are wrapped read-only and exposed through the three
 * properties, so the lists cannot change after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Content
{
    /// <summary>Reusable prerequisite set for formulas and crafting-like recipes.</summary>
    public sealed class FormulaPrerequisiteDefinition
    {
        private readonly ReadOnlyCollection<ContentKey> _requiredKnowledgeKeys;
        private readonly ReadOnlyCollection<ContentKey> _requiredTitleKeys;
        private readonly ReadOnlyCollection<MasteryLevelRequirement> _requiredMastery;

        /// <summary>Constructs prerequisite set from distinct copied requirements.</summary>
        public FormulaPrerequisiteDefinition(
            IEnumerable<ContentKey> requiredKnowledgeKeys,
            IEnumerable<ContentKey> requiredTitleKeys,
            IEnumerable<MasteryLevelRequirement> requiredMastery)
        {
            if (requiredKnowledgeKeys == null)
                throw new ArgumentNullException(nameof(requiredKnowledgeKeys));
            if (requiredTitleKeys == null)
                throw new ArgumentNullException(nameof(requiredTitleKeys));
            if (requiredMastery == null)
                throw new ArgumentNullException(nameof(requiredMastery));

            // Each input sequence is enumerated once, here, into a fresh array before any
            // validation runs. Mastery entries are only deduplicated; unlike the two key lists,
            // they get no validity loop in this constructor.
            ContentKey[] knowledge = CopyDistinct(requiredKnowledgeKeys);
            ContentKey[] titles = CopyDistinct(requiredTitleKeys);
            MasteryLevelRequirement[] mastery = CopyDistinct(requiredMastery);
            for (int index = 0; index < knowledge.Length; index++)
            {
                if (!knowledge[index].IsValid)
                    throw new ArgumentException("Knowledge keys must be valid.");
            }
            for (int index = 0; index < titles.Length; index++)
            {
                if (!titles[index].IsValid)
                    throw new ArgumentException("Title keys must be valid.");
            }

            // The arrays come from CopyDistinct and no other reference to them is kept, so the
            // read-only wrappers are the only way to reach their contents.
            _requiredKnowledgeKeys = Array.AsReadOnly(knowledge);
            _requiredTitleKeys = Array.AsReadOnly(titles);
            _requiredMastery = Array.AsReadOnly(mastery);
        }

        /// <summary>Required knowledge keys.</summary>
        public IReadOnlyList<ContentKey> RequiredKnowledgeKeys => _requiredKnowledgeKeys;

        /// <summary>Required title keys.</summary>
        public IReadOnlyList<ContentKey> RequiredTitleKeys => _requiredTitleKeys;

        /// <summary>Required mastery levels.</summary>
        public IReadOnlyList<MasteryLevelRequirement> RequiredMastery => _requiredMastery;

        /// <summary>
        /// Keeps the first occurrence of each value in input order, judged by the type's default
        /// equality. For example, A, B, A, C yields A, B, C, and an empty input yields an empty
        /// array.
        /// </summary>
        private static T[] CopyDistinct<T>(IEnumerable<T> values)
        {
            HashSet<T> seen = new HashSet<T>();
            List<T> result = new List<T>();
            foreach (T value in values)
            {
                // HashSet.Add returns false for a value already seen, which is what drops the
                // later duplicates.
                if (seen.Add(value)) result.Add(value);
            }
            return result.ToArray();
        }
    }
}
