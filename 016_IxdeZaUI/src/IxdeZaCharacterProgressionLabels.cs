/*
 * Holds the fixed, locale-specific strings that the character progression panel places around its
 * data. The constructor checks every string once, so later readers can use each property without
 * testing for null or blank text.
 */
using System;

namespace IxdeZa.UI
{
    /// <summary>
    /// The labels that frame a projected character fact as provenance.
    ///
    /// These are structural glue, not data: every caller supplies the fixed
    /// string of its own locale, and none of them may be empty.
    /// </summary>
    public sealed class IxdeZaCharacterProgressionLabels
    {
        /// <summary>
        /// Arguments are checked in parameter order, and the first null, empty or whitespace-only
        /// one throws. The exception names that parameter, so a caller who passes the wrong locale
        /// table sees which label is missing.
        /// </summary>
        public IxdeZaCharacterProgressionLabels(string panelTitle, string revisionLabel, string unspentPointsLabel, string guildAvailabilityLabel, string guildAvailableLabel, string guildUnavailableLabel, string attributesHeading, string masteriesHeading, string knowledgeHeading, string titlesHeading, string unmetPrerequisitesHeading, string allocateLabel, string retrainLabel, string guildOnlyExplanation, string rankLabel, string experienceLabel, string levelLabel, string nextThresholdLabel, string maximumLevelLabel, string sourceLabel, string requiredKeyLabel, string requiredLabel, string currentLabel, string knowledgeKindLabel, string titleKindLabel, string masteryKindLabel, string emptyLabel)
        {
            PanelTitle = Require(panelTitle, nameof(panelTitle));
            RevisionLabel = Require(revisionLabel, nameof(revisionLabel));
            UnspentPointsLabel = Require(unspentPointsLabel, nameof(unspentPointsLabel));
            GuildAvailabilityLabel = Require(guildAvailabilityLabel, nameof(guildAvailabilityLabel));
            GuildAvailableLabel = Require(guildAvailableLabel, nameof(guildAvailableLabel));
            GuildUnavailableLabel = Require(guildUnavailableLabel, nameof(guildUnavailableLabel));
            AttributesHeading = Require(attributesHeading, nameof(attributesHeading));
            MasteriesHeading = Require(masteriesHeading, nameof(masteriesHeading));
            KnowledgeHeading = Require(knowledgeHeading, nameof(knowledgeHeading));
            TitlesHeading = Require(titlesHeading, nameof(titlesHeading));
            UnmetPrerequisitesHeading = Require(unmetPrerequisitesHeading, nameof(unmetPrerequisitesHeading));
            AllocateLabel = Require(allocateLabel, nameof(allocateLabel));
            RetrainLabel = Require(retrainLabel, nameof(retrainLabel));
            GuildOnlyExplanation = Require(guildOnlyExplanation, nameof(guildOnlyExplanation));
            RankLabel = Require(rankLabel, nameof(rankLabel));
            ExperienceLabel = Require(experienceLabel, nameof(experienceLabel));
            LevelLabel = Require(levelLabel, nameof(levelLabel));
            NextThresholdLabel = Require(nextThresholdLabel, nameof(nextThresholdLabel));
            MaximumLevelLabel = Require(maximumLevelLabel, nameof(maximumLevelLabel));
            SourceLabel = Require(sourceLabel, nameof(sourceLabel));
            RequiredKeyLabel = Require(requiredKeyLabel, nameof(requiredKeyLabel));
            RequiredLabel = Require(requiredLabel, nameof(requiredLabel));
            CurrentLabel = Require(currentLabel, nameof(currentLabel));
            KnowledgeKindLabel = Require(knowledgeKindLabel, nameof(knowledgeKindLabel));
            TitleKindLabel = Require(titleKindLabel, nameof(titleKindLabel));
            MasteryKindLabel = Require(masteryKindLabel, nameof(masteryKindLabel));
            EmptyLabel = Require(emptyLabel, nameof(emptyLabel));
        }
        /// <summary>
        /// Every property is read-only and set only by the constructor, so an instance cannot
        /// change after construction and can be shared between callers.
        /// </summary>
        public string PanelTitle { get; }

        public string RevisionLabel { get; }

        public string UnspentPointsLabel { get; }

        public string GuildAvailabilityLabel { get; }

        public string GuildAvailableLabel { get; }

        public string GuildUnavailableLabel { get; }

        public string AttributesHeading { get; }

        public string MasteriesHeading { get; }

        public string KnowledgeHeading { get; }

        public string TitlesHeading { get; }

        public string UnmetPrerequisitesHeading { get; }

        public string AllocateLabel { get; }

        public string RetrainLabel { get; }

        public string GuildOnlyExplanation { get; }

        public string RankLabel { get; }

        public string ExperienceLabel { get; }

        public string LevelLabel { get; }

        public string NextThresholdLabel { get; }

        public string MaximumLevelLabel { get; }

        public string SourceLabel { get; }

        public string RequiredKeyLabel { get; }

        public string RequiredLabel { get; }

        public string CurrentLabel { get; }

        public string KnowledgeKindLabel { get; }

        public string TitleKindLabel { get; }

        public string MasteryKindLabel { get; }

        public string EmptyLabel { get; }

        /// <summary>
        /// Returns the value unchanged rather than trimmed, so surrounding spaces in a valid label
        /// survive. Whitespace-only input counts as empty, so a label of a single space is
        /// rejected.
        /// </summary>
        private static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A structural label cannot be empty.", parameterName);
            }

            return value;
        }
    }
}
