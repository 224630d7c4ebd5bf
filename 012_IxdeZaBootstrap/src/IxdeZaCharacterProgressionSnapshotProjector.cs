/*
 * Turns a private progression record into a UI snapshot after checking every entry against the
 * active pack and its frozen content registry. Attribute allocations are first indexed by handle.
 * Inactive, duplicate or mismatched entries are rejected. Then every authored attribute in all
 * pack definitions is listed in ordinal key order, each with its stored rank or zero. Masteries,
 * knowledge flags and titles keep progression order, and each is checked so its declared key
 * equals its authored key. Every check that fails throws InvalidOperationException, so the caller
 * never gets a partial snapshot.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>Pure authority projection from private progression and active immutable content.</summary>
    public static class IxdeZaCharacterProgressionSnapshotProjector
    {
        public static IxdeZaCharacterProgressionSnapshot Project(
            ActiveWorldPackSet pack,
            ProgressionSnapshot progression,
            bool canRetrainAtGuild)
        {
            if (pack == null) { throw new ArgumentNullException(nameof(pack)); }
            if (progression == null) { throw new ArgumentNullException(nameof(progression)); }
            var content = pack.Content;
            // Maps each allocated attribute handle to its stored rank, so the authored-attribute
            // pass below can look up ranks and this pass can detect duplicates.
            var ranksByHandle = new Dictionary<ContentHandle, int>();
            for (var index = 0; index < progression.Attributes.Count; index++)
            {
                var entry = progression.Attributes[index];
                // A second allocation for the same handle throws instead of overwriting the first
                // rank.
                if (!pack.TryGetAttribute(entry.Attribute, out var definition) || ranksByHandle.ContainsKey(entry.Attribute))
                {
                    throw new InvalidOperationException("Progression contains an inactive or duplicate attribute allocation.");
                }
                // The handle must resolve to the same key in the content registry as in the pack
                // definition, so a stale or remapped handle cannot show a rank under the wrong
                // attribute.
                if (content.GetDeclaration(entry.Attribute).Key != definition.Key)
                {
                    throw new InvalidOperationException("Progression attribute declaration does not match its authored definition.");
                }
                ranksByHandle.Add(entry.Attribute, entry.Rank);
            }
            var attributes = new List<IxdeZaAttributeUiSnapshot>();
            var definitions = new List<WorldAttributeDefinition>();
            // Collects authored attributes from every pack definition, so attributes the character
            // never allocated still appear in the snapshot.
            for (var packIndex = 0; packIndex < pack.Definitions.Count; packIndex++)
            {
                var authoredAttributes = pack.Definitions[packIndex].Attributes;
                for (var attributeIndex = 0; attributeIndex < authoredAttributes.Count; attributeIndex++)
                {
                    definitions.Add(authoredAttributes[attributeIndex]);
                }
            }
            // Ordinal comparison gives a culture-independent order: "Zeal" sorts before "agility"
            // because 'Z' (90) is below 'a' (97).
            definitions.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value));
            // Reused across iterations; TryResolveAttribute writes the resolved handle into it
            // through ref.
            var handle = default(ContentHandle);
            for (var index = 0; index < definitions.Count; index++)
            {
                var definition = definitions[index];
                if (!pack.TryResolveAttribute(definition.Key, ref handle)
                    || content.GetDeclaration(handle).Key != definition.Key)
                {
                    throw new InvalidOperationException("An authored attribute cannot be resolved through the active content registry.");
                }
                // An authored attribute with no allocation reports rank 0 next to its MaximumRank,
                // for example 0 of 5.
                var rank = ranksByHandle.TryGetValue(handle, out var storedRank) ? storedRank : 0;
                attributes.Add(new IxdeZaAttributeUiSnapshot(
                    definition.Key,
                    rank,
                    definition.MaximumRank));
            }
            var masteries = new List<IxdeZaMasteryUiSnapshot>();
            // Masteries are not sorted; they appear in the order the progression lists them.
            for (var index = 0; index < progression.Masteries.Count; index++)
            {
                var entry = progression.Masteries[index];
                var definition = pack.GetMastery(entry.Mastery);
                var key = content.GetDeclaration(entry.Mastery).Key;
                if (key != definition.Key)
                {
                    throw new InvalidOperationException("Progression mastery declaration does not match its authored definition.");
                }
                masteries.Add(new IxdeZaMasteryUiSnapshot(key, entry.Experience, entry.Level));
            }
            // Passing the expected kind makes a title handle in the knowledge list, or the
            // reverse, throw rather than be shown in the wrong section.
            var knowledge = ResolveUnlockKeys(pack, content, progression.Knowledge, PermanentUnlockKind.KnowledgeFlag);
            var titles = ResolveUnlockKeys(pack, content, progression.Titles, PermanentUnlockKind.Title);
            return new IxdeZaCharacterProgressionSnapshot(
                progression.Revision,
                progression.UnspentAttributePoints,
                canRetrainAtGuild,
                masteries,
                knowledge,
                titles,
                attributes);
        }

        /// <summary>
        /// Returns declared keys in the same order as the input handles. An empty handle list gives
        /// an empty list.
        /// </summary>
        private static List<ContentKey> ResolveUnlockKeys(
            ActiveWorldPackSet pack,
            FrozenContentRegistry content,
            IReadOnlyList<ContentHandle> handles,
            PermanentUnlockKind expectedKind)
        {
            var keys = new List<ContentKey>(handles.Count);
            for (var index = 0; index < handles.Count; index++)
            {
                var handle = handles[index];
                var definition = pack.GetUnlock(handle);
                // The kind check comes before the key check, so a wrong-kind entry reports the
                // kind error.
                if (definition.Kind != expectedKind)
                {
                    throw new InvalidOperationException("Progression unlock kind does not match its projection.");
                }
                var key = content.GetDeclaration(handle).Key;
                if (key != definition.Key)
                {
                    throw new InvalidOperationException("Progression unlock declaration does not match its authored definition.");
                }
                keys.Add(key);
            }
            return keys;
        }
    }
}
