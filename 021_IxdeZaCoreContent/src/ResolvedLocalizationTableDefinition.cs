/*
 * Runtime form of a localization table, paired with its content handle and indexed for lookup by
 * message key. The internal constructor takes a LocalizationTableDefinition and keeps its entries
 * in their sorted order for Entries. It also loads the same entries into a dictionary keyed by
 * message key. TryGetEntry reports a missing key by returning false, while GetEntry throws
 * KeyNotFoundException naming the key and the locale.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Validated localization table resolved to a content handle.</summary>
    public sealed class ResolvedLocalizationTableDefinition
    {
        private readonly ReadOnlyCollection<LocalizationEntryDefinition> _entries;
        private readonly Dictionary<ContentKey, LocalizationEntryDefinition> _entriesByKey;

        internal ResolvedLocalizationTableDefinition(
            ContentHandle handle,
            LocalizationTableDefinition definition)
        {
            if (!handle.IsValid)
                throw new ArgumentException("Localization table handle must be valid.", nameof(handle));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            Handle = handle;
            Locale = definition.Locale;
            LocalizationEntryDefinition[] entries =
                ContentRegistryBuilder.CopyToArray(definition.Entries);
            _entries = Array.AsReadOnly(entries);
            // The dictionary is presized to the entry count because every entry is added exactly
            // once below.
            _entriesByKey = new Dictionary<ContentKey, LocalizationEntryDefinition>(
                entries.Length);
            // Dictionary.Add throws on a repeated key. The source table already rejected duplicate
            // keys, so each entry goes in once.
            for (int index = 0; index < entries.Length; index++)
                _entriesByKey.Add(entries[index].Key, entries[index]);
        }

        /// <summary>Resolved localization table handle.</summary>
        public ContentHandle Handle { get; }

        /// <summary>Locale this table supplies.</summary>
        public LocaleId Locale { get; }

        /// <summary>Immutable entries sorted by ordinal message key.</summary>
        public IReadOnlyList<LocalizationEntryDefinition> Entries => _entries;

        /// <summary>Attempts to resolve a message by key.</summary>
        public bool TryGetEntry(
            ContentKey key, out LocalizationEntryDefinition entry)
        {
            return _entriesByKey.TryGetValue(key, out entry);
        }

        /// <summary>Gets a message by key.</summary>
        public LocalizationEntryDefinition GetEntry(ContentKey key)
        {
            LocalizationEntryDefinition entry;
            if (!_entriesByKey.TryGetValue(key, out entry))
            {
                // Unlike TryGetEntry, a missing key here is an error, and the message carries both
                // the key and the locale to help trace which table lacks it.
                throw new KeyNotFoundException(
                    String.Format(
                        "Localization message '{0}' is not present in locale '{1}'.",
                        key, Locale));
            }
            return entry;
        }
    }
}
