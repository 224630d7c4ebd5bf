/*
 * Turns a character progression snapshot and a list of prerequisite requests into one immutable,
 * sorted view model for the progression screen. Create validates the snapshot against the active
 * world pack set through the Build helpers. These produce mastery, attribute, knowledge and title
 * rows, and the same helpers throw on any snapshot entry that is not active or does not match its
 * authored definition. It then calls EvaluateUnmetPrerequisites once per request, which checks the
 * snapshot again and returns only the requirements the character does not yet meet. The results
 * from all requests are merged and sorted, and every list is copied into read-only collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.UI
{
    /// <summary>
    /// One unmet requirement. The constructor rejects any row that is not actually unmet, so each
    /// instance is a real gap between the required value and the current value.
    /// </summary>
    public readonly struct IxdeZaUnmetPrerequisitePresentationRow : IEquatable<IxdeZaUnmetPrerequisitePresentationRow>
    {
        public IxdeZaUnmetPrerequisitePresentationRow(
            ContentKey sourceKey,
            IxdeZaPrerequisiteKind kind,
            ContentKey requiredKey,
            ushort requiredMasteryLevel,
            ushort currentMasteryLevel)
        {
            // Both keys must be valid before anything else is checked, so an invalid key is
            // reported even when the kind is also wrong.
            if (!sourceKey.IsValid)
                throw new ArgumentException("Prerequisite source key must be valid.", nameof(sourceKey));
            if (!requiredKey.IsValid)
                throw new ArgumentException("Prerequisite key must be valid.", nameof(requiredKey));
            // Kinds are whitelisted one by one, so an out-of-range enum value cast from a number
            // is rejected here and never reaches the UI.
            if (kind != IxdeZaPrerequisiteKind.Knowledge &&
                kind != IxdeZaPrerequisiteKind.Title &&
                kind != IxdeZaPrerequisiteKind.Mastery)
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            // Mastery rows need a required level of at least 1 and a current level strictly below
            // it. For example, required 3 and current 1 is accepted, while current 3 throws.
            // Knowledge and title rows must carry 0 for both levels.
            if (kind == IxdeZaPrerequisiteKind.Mastery)
            {
                if (requiredMasteryLevel == 0)
                    throw new ArgumentOutOfRangeException(nameof(requiredMasteryLevel));
                if (currentMasteryLevel >= requiredMasteryLevel)
                    throw new ArgumentException("A mastery prerequisite row must be unmet.", nameof(currentMasteryLevel));
            }
            else if (requiredMasteryLevel != 0 || currentMasteryLevel != 0)
            {
                throw new ArgumentException("Only mastery rows carry mastery levels.");
            }

            SourceKey = sourceKey;
            Kind = kind;
            RequiredKey = requiredKey;
            RequiredMasteryLevel = requiredMasteryLevel;
            CurrentMasteryLevel = currentMasteryLevel;
        }

        public ContentKey SourceKey { get; }
        public IxdeZaPrerequisiteKind Kind { get; }
        public ContentKey RequiredKey { get; }
        public ushort RequiredMasteryLevel { get; }
        public ushort CurrentMasteryLevel { get; }

        /// <summary>
        /// Compares all five fields, so two rows from different source keys that name the same
        /// required key stay distinct.
        /// </summary>
        public bool Equals(IxdeZaUnmetPrerequisitePresentationRow other)
        {
            return SourceKey == other.SourceKey &&
                   Kind == other.Kind &&
                   RequiredKey == other.RequiredKey &&
                   RequiredMasteryLevel == other.RequiredMasteryLevel &&
                   CurrentMasteryLevel == other.CurrentMasteryLevel;
        }

        public override bool Equals(object obj) =>
            obj is IxdeZaUnmetPrerequisitePresentationRow row && Equals(row);

        /// <summary>
        /// Kind is hashed through a byte cast, the same cast ComparePrerequisites uses for
        /// ordering.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(SourceKey, (byte)Kind, RequiredKey, RequiredMasteryLevel, CurrentMasteryLevel);

        public static bool operator ==(
            IxdeZaUnmetPrerequisitePresentationRow left,
            IxdeZaUnmetPrerequisitePresentationRow right) => left.Equals(right);
        public static bool operator !=(
            IxdeZaUnmetPrerequisitePresentationRow left,
            IxdeZaUnmetPrerequisitePresentationRow right) => !left.Equals(right);
    }

    /// <summary>
    /// Immutable snapshot of the progression screen. Instances come only from Create, because the
    /// constructor is private.
    /// </summary>
    public sealed class IxdeZaCharacterProgressionPresentation
    {
        /// <summary>
        /// Each list is copied by ReadOnly, so changes the caller makes to the lists afterward do
        /// not show through these properties.
        /// </summary>
        IxdeZaCharacterProgressionPresentation(
            uint progressionRevision,
            int unspentAttributePoints,
            bool canRetrainAtGuild,
            IReadOnlyList<IxdeZaAttributeUiSnapshot> attributes,
            IReadOnlyList<IxdeZaMasteryPresentationRow> masteries,
            IReadOnlyList<IxdeZaPermanentUnlockPresentationRow> knowledge,
            IReadOnlyList<IxdeZaPermanentUnlockPresentationRow> titles,
            IReadOnlyList<IxdeZaUnmetPrerequisitePresentationRow> unmetPrerequisites)
        {
            ProgressionRevision = progressionRevision;
            UnspentAttributePoints = unspentAttributePoints;
            CanRetrainAtGuild = canRetrainAtGuild;
            Attributes = ReadOnly(attributes);
            Masteries = ReadOnly(masteries);
            Knowledge = ReadOnly(knowledge);
            Titles = ReadOnly(titles);
            UnmetPrerequisites = ReadOnly(unmetPrerequisites);
        }

        public uint ProgressionRevision { get; }
        public int UnspentAttributePoints { get; }
        public bool CanRetrainAtGuild { get; }
        public ReadOnlyCollection<IxdeZaAttributeUiSnapshot> Attributes { get; }
        public ReadOnlyCollection<IxdeZaMasteryPresentationRow> Masteries { get; }
        public ReadOnlyCollection<IxdeZaPermanentUnlockPresentationRow> Knowledge { get; }
        public ReadOnlyCollection<IxdeZaPermanentUnlockPresentationRow> Titles { get; }
        public ReadOnlyCollection<IxdeZaUnmetPrerequisitePresentationRow> UnmetPrerequisites { get; }

        /// <summary>
        /// Throws ArgumentNullException for null arguments and ArgumentException or
        /// InvalidOperationException when the snapshot, the requests or the active definitions are
        /// inconsistent. In any of those cases no partial presentation is returned.
        /// </summary>
        public static IxdeZaCharacterProgressionPresentation Create(
            ActiveWorldPackSet activePack,
            IxdeZaCharacterProgressionSnapshot snapshot,
            IReadOnlyList<IxdeZaFormulaPrerequisiteRequest> prerequisiteRequests)
        {
            if (activePack == null) throw new ArgumentNullException(nameof(activePack));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (prerequisiteRequests == null) throw new ArgumentNullException(nameof(prerequisiteRequests));

            // The Build calls both validate and produce rows. Any inactive or mismatched snapshot
            // entry stops the call here, before the requests are evaluated.
            var masteries = BuildMasteries(activePack, snapshot);
            var attributes = BuildAttributes(activePack, snapshot);
            var knowledge = BuildUnlockRows(
                activePack,
                snapshot.Knowledge,
                PermanentUnlockKind.Knowledge);
            var titles = BuildUnlockRows(
                activePack,
                snapshot.Titles,
                PermanentUnlockKind.Title);
            // Each request is evaluated separately, and its rows are appended. Every call checks
            // the whole snapshot again.
            var unmet = new List<IxdeZaUnmetPrerequisitePresentationRow>();
            for (int i = 0; i < prerequisiteRequests.Count; i++)
            {
                unmet.AddRange(EvaluateUnmetPrerequisites(
                    activePack,
                    snapshot,
                    prerequisiteRequests[i]));
            }

            // Duplicate request source keys are detected only after all requests have been
            // evaluated. An evaluation error in any request is therefore thrown before the
            // duplicate error.
            var seenRequestSources = new HashSet<ContentKey>();
            for (int i = 0; i < prerequisiteRequests.Count; i++)
            {
                if (!seenRequestSources.Add(prerequisiteRequests[i].SourceKey))
                    throw new ArgumentException("Prerequisite source keys must be unique.", nameof(prerequisiteRequests));
            }
            // The merged rows are sorted again, so rows from different requests are ordered by
            // source key first, regardless of the order of the requests.
            unmet.Sort(ComparePrerequisites);

            return new IxdeZaCharacterProgressionPresentation(
                snapshot.ProgressionRevision,
                snapshot.UnspentAttributePoints,
                snapshot.CanRetrainAtGuild,
                attributes,
                masteries,
                knowledge,
                titles,
                unmet);
        }

        /// <summary>
        /// Lists the unmet knowledge, title and mastery requirements of one request. It returns an
        /// empty list when every requirement is met.
        /// </summary>
        public static IReadOnlyList<IxdeZaUnmetPrerequisitePresentationRow>
            EvaluateUnmetPrerequisites(
                ActiveWorldPackSet activePack,
                IxdeZaCharacterProgressionSnapshot snapshot,
                IxdeZaFormulaPrerequisiteRequest request)
        {
            if (activePack == null) throw new ArgumentNullException(nameof(activePack));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            ContentKey sourceKey = request.SourceKey;
            if (!sourceKey.IsValid)
                throw new ArgumentException("Prerequisite source key must be valid.", nameof(request));

            // The return values are discarded. These calls run only for their checks, so a
            // standalone call rejects the same invalid snapshots that Create does.
            BuildMasteries(activePack, snapshot);
            BuildAttributes(activePack, snapshot);
            BuildUnlockRows(activePack, snapshot.Knowledge, PermanentUnlockKind.Knowledge);
            BuildUnlockRows(activePack, snapshot.Titles, PermanentUnlockKind.Title);
            ValidatePrerequisiteRequirements(request.Definition);

            // Sets give constant-time lookups for what the character owns while the requirement
            // lists are scanned.
            var knowledge = new HashSet<ContentKey>(snapshot.Knowledge);
            var titles = new HashSet<ContentKey>(snapshot.Titles);
            var masteryLevels = new Dictionary<ContentKey, ushort>(snapshot.Masteries.Count);
            // Dictionary.Add throws on a repeated mastery handle, so a snapshot with duplicate
            // masteries is rejected here as well as in BuildMasteries.
            for (int i = 0; i < snapshot.Masteries.Count; i++)
            {
                var mastery = snapshot.Masteries[i];
                masteryLevels.Add(mastery.Handle, mastery.Level);
            }

            var rows = new List<IxdeZaUnmetPrerequisitePresentationRow>();
            // Each required key must be an active unlock of the matching kind even when the
            // character already owns it, so misauthored requirements fail regardless of progress.
            foreach (var required in request.Definition.RequiredKnowledgeKeys)
            {
                EnsureUnlockKind(activePack, required, PermanentUnlockKind.Knowledge);
                if (!knowledge.Contains(required))
                {
                    rows.Add(new IxdeZaUnmetPrerequisitePresentationRow(
                        request.SourceKey,
                        IxdeZaPrerequisiteKind.Knowledge,
                        required,
                        0,
                        0));
                }
            }
            foreach (var required in request.Definition.RequiredTitleKeys)
            {
                EnsureUnlockKind(activePack, required, PermanentUnlockKind.Title);
                if (!titles.Contains(required))
                {
                    rows.Add(new IxdeZaUnmetPrerequisitePresentationRow(
                        request.SourceKey,
                        IxdeZaPrerequisiteKind.Title,
                        required,
                        0,
                        0));
                }
            }
            // A mastery the snapshot does not list counts as level 0. For example, MinimumLevel 2
            // with no entry gives a row with required 2 and current 0, and MinimumLevel 2 with
            // level 2 gives no row.
            foreach (var requirement in request.Definition.RequiredMastery)
            {
                EnsureMastery(activePack, requirement.MasteryKey);
                ushort current = masteryLevels.TryGetValue(requirement.MasteryKey, out ushort level)
                    ? level
                    : (ushort)0;
                if (current < requirement.MinimumLevel)
                {
                    rows.Add(new IxdeZaUnmetPrerequisitePresentationRow(
                        request.SourceKey,
                        IxdeZaPrerequisiteKind.Mastery,
                        requirement.MasteryKey,
                        requirement.MinimumLevel,
                        current));
                }
            }

            // The result is sorted and then copied into an array, so the returned list cannot be
            // cast back to the List and modified.
            rows.Sort(ComparePrerequisites);
            return Array.AsReadOnly(rows.ToArray());
        }

        /// <summary>
        /// Builds one row for every active mastery definition, sorted by key, including masteries
        /// the snapshot omits. Along the way it checks that the supplied levels agree with the
        /// authored thresholds.
        /// </summary>
        static List<IxdeZaMasteryPresentationRow>
            BuildMasteries(
                ActiveWorldPackSet activePack,
                IxdeZaCharacterProgressionSnapshot snapshot)
        {
            var active = new Dictionary<ContentKey, MasteryDefinition>();
            IReadOnlyList<WorldPackDefinition> packs = activePack.Definitions;
            for (int packIndex = 0; packIndex < packs.Count; packIndex++)
            {
                IReadOnlyList<MasteryDefinition> definitions = packs[packIndex].Masteries;
                for (int i = 0; i < definitions.Count; i++)
                {
                    MasteryDefinition mastery = definitions[i];
                    // A definition that is null, has an invalid key or has no thresholds is a
                    // content error, reported as InvalidOperationException rather than as a bad
                    // argument.
                    if (mastery == null || !mastery.Key.IsValid ||
                        mastery.LevelThresholds.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "Active mastery definition is impossible.");
                    }

                    // TryAdd fails on a key that was already added, so the same mastery key in two
                    // active packs is rejected.
                    if (!active.TryAdd(mastery.Key, mastery))
                        throw new InvalidOperationException(
                            "Active mastery definitions contain a duplicate key.");
                }
            }

            // Snapshot rows are indexed by handle. Add throws on a duplicate, and any handle
            // without an active definition fails the check that follows.
            var byKey = new Dictionary<ContentKey, IxdeZaMasteryUiSnapshot>(snapshot.Masteries.Count);
            for (int i = 0; i < snapshot.Masteries.Count; i++)
            {
                var row = snapshot.Masteries[i];
                byKey.Add(row.Handle, row);
            }

            foreach (ContentKey key in byKey.Keys)
            {
                if (!active.ContainsKey(key))
                    throw new ArgumentException("Snapshot contains an inactive mastery.", nameof(snapshot));
            }

            var orderedDefinitions = new List<KeyValuePair<ContentKey, MasteryDefinition>>(active.Count);
            foreach (var definition in active)
                orderedDefinitions.Add(definition);
            // Ordinal string ordering keeps the row order independent of dictionary enumeration
            // and of culture.
            orderedDefinitions.Sort(CompareMasteryDefinitionsOrdinal);

            var rows = new List<IxdeZaMasteryPresentationRow>(orderedDefinitions.Count);
            for (int rowIndex = 0; rowIndex < orderedDefinitions.Count; rowIndex++)
            {
                var active0 = orderedDefinitions[rowIndex];
                // Omitted masteries are shown as experience 0 and level 0. That passes the level
                // check only when the first threshold is above 0.
                var row = byKey.TryGetValue(active0.Key, out var supplied)
                    ? supplied
                    : new IxdeZaMasteryUiSnapshot(active0.Key, 0L, 0);
                MasteryDefinition definition = active0.Value;
                int count = definition.LevelThresholds.Count;
                // Levels are stored as ushort, so more than 65535 thresholds could not be
                // represented.
                if (count > ushort.MaxValue)
                    throw new InvalidOperationException("Active mastery has too many levels.");

                int expectedLevel = 0;
                // Thresholds are scanned from the highest down, and the first one reached gives
                // the level. For example, thresholds [100, 250, 500] with 300 experience stop at
                // index 1, so the level is 2. Below 100 the level stays 0.
                for (int i = count - 1; i >= 0; i--)
                {
                    if (row.Experience >= definition.LevelThresholds[i])
                    {
                        expectedLevel = i + 1;
                        break;
                    }
                }
                if (row.Level != expectedLevel)
                    throw new ArgumentException("Snapshot mastery level does not match authored thresholds.", nameof(snapshot));

                // At the top level there is no next threshold and next is 0. Otherwise the
                // threshold at index expectedLevel is the next goal, for example 500 at level 2 in
                // the example above.
                bool maximum = expectedLevel >= count;
                bool hasNext = !maximum;
                long next = hasNext ? definition.LevelThresholds[expectedLevel] : 0L;
                rows.Add(new IxdeZaMasteryPresentationRow(
                    active0.Key,
                    row.Experience,
                    row.Level,
                    hasNext,
                    next,
                    maximum));
            }
            return rows;
        }

        /// <summary>
        /// Returns the snapshot attribute rows unchanged and in snapshot order, after checking that
        /// each one resolves to an active definition with the same maximum rank.
        /// </summary>
        static List<IxdeZaAttributeUiSnapshot>
            BuildAttributes(
                ActiveWorldPackSet activePack,
                IxdeZaCharacterProgressionSnapshot snapshot)
        {
            var rows = new List<IxdeZaAttributeUiSnapshot>();
            foreach (var supplied in snapshot.Attributes)
            {
                ContentHandle handle = default;
                WorldAttributeDefinition definition = default;
                // The key is resolved to a handle first, and only that handle is used to fetch the
                // definition. Failure at either step counts as an inactive attribute.
                if (!activePack.TryResolveAttribute(supplied.AttributeKey, ref handle) ||
                    !activePack.TryGetAttribute(handle, out definition))
                {
                    throw new ArgumentException("Snapshot contains an inactive attribute.", nameof(snapshot));
                }
                if (supplied.MaximumRank != definition.MaximumRank)
                    throw new ArgumentException("Snapshot attribute maximum rank does not match authored definition.", nameof(snapshot));

                rows.Add(supplied);
            }
            return rows;
        }

        /// <summary>
        /// Copies the keys into an array and sorts that array ordinally, leaving the caller's list
        /// untouched. Each key must be an active unlock of the expected kind.
        /// </summary>
        static List<IxdeZaPermanentUnlockPresentationRow>
            BuildUnlockRows(
                ActiveWorldPackSet activePack,
                IReadOnlyList<ContentKey> keys,
                PermanentUnlockKind expectedKind)
        {
            var sorted = new ContentKey[keys.Count];
            for (int i = 0; i < keys.Count; i++) sorted[i] = keys[i];
            Array.Sort(sorted, CompareContentKeysOrdinal);

            var rows = new List<IxdeZaPermanentUnlockPresentationRow>(sorted.Length);
            for (int i = 0; i < sorted.Length; i++)
            {
                ContentKey key = sorted[i];
                EnsureUnlockKind(activePack, key, expectedKind);
                rows.Add(new IxdeZaPermanentUnlockPresentationRow(key));
            }
            return rows;
        }

        /// <summary>
        /// Checks only that the key resolves. The handle is not needed.
        /// </summary>
        static void EnsureMastery(ActiveWorldPackSet activePack, ContentKey key)
        {
            ContentHandle ignored = default;
            if (!activePack.TryResolveMastery(key, ref ignored))
                throw new ArgumentException("Mastery prerequisite is not active.", nameof(key));
        }

        /// <summary>
        /// A key that resolves to an unlock of the other kind, for example a title listed under
        /// knowledge, fails in the same way as a key that does not resolve at all.
        /// </summary>
        static void EnsureUnlockKind(
            ActiveWorldPackSet activePack,
            ContentKey key,
            PermanentUnlockKind expectedKind)
        {
            ContentHandle handle = default;
            if (!activePack.TryResolveUnlock(key, ref handle) ||
                !activePack.TryGetUnlock(handle, out PermanentUnlockDefinition definition) ||
                definition.Kind != expectedKind)
            {
                throw new ArgumentException(
                    "Unlock key is not an active definition of the expected kind.",
                    nameof(key));
            }
        }

        /// <summary>
        /// Duplicates are checked within each category only, so the same key may appear once as
        /// knowledge and once as a title.
        /// </summary>
        static void ValidatePrerequisiteRequirements(FormulaPrerequisiteDefinition definition)
        {
            var seenKnowledge = new HashSet<ContentKey>();
            foreach (var key in definition.RequiredKnowledgeKeys)
                EnsureUniquePrerequisiteKey(seenKnowledge, key, "knowledge");

            var seenTitles = new HashSet<ContentKey>();
            foreach (var key in definition.RequiredTitleKeys)
                EnsureUniquePrerequisiteKey(seenTitles, key, "title");

            var seenMastery = new HashSet<ContentKey>();
            foreach (var requirement in definition.RequiredMastery)
                EnsureUniquePrerequisiteKey(seenMastery, requirement.MasteryKey, "mastery");
        }

        static void EnsureUniquePrerequisiteKey(
            HashSet<ContentKey> keys,
            ContentKey key,
            string kind)
        {
            if (!keys.Add(key))
                throw new ArgumentException("Duplicate " + kind + " prerequisite key.");
        }

        /// <summary>
        /// Orders rows by source key, then by the numeric kind, then by required key. Create and
        /// EvaluateUnmetPrerequisites both use this order.
        /// </summary>
        static int ComparePrerequisites(
            IxdeZaUnmetPrerequisitePresentationRow left,
            IxdeZaUnmetPrerequisitePresentationRow right)
        {
            int comparison = left.SourceKey.CompareTo(right.SourceKey);
            if (comparison != 0) return comparison;
            comparison = ((byte)left.Kind).CompareTo((byte)right.Kind);
            if (comparison != 0) return comparison;
            return left.RequiredKey.CompareTo(right.RequiredKey);
        }

        /// <summary>
        /// Compares the raw key strings ordinally, the same rule CompareContentKeysOrdinal applies
        /// to unlock keys.
        /// </summary>
        static int CompareMasteryDefinitionsOrdinal(
            KeyValuePair<ContentKey, MasteryDefinition> left,
            KeyValuePair<ContentKey, MasteryDefinition> right) =>
            StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value);

        static int CompareContentKeysOrdinal(ContentKey left, ContentKey right) =>
            StringComparer.Ordinal.Compare(left.Value, right.Value);

        /// <summary>
        /// Copies into a new array so the result does not depend on the caller's list. An empty
        /// input gets a wrapper over the shared empty array.
        /// </summary>
        static ReadOnlyCollection<T> ReadOnly<T>(IReadOnlyList<T> values)
        {
            if (values.Count == 0) return Array.AsReadOnly(Array.Empty<T>());
            var copy = new T[values.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = values[i];
            return Array.AsReadOnly(copy);
        }
    }
}
