/*
 * Builds the immutable message table for one locale and fingerprints its content. The constructor
 * validates the key, locale and entries, copies the entries, sorts them by message key and rejects
 * any duplicate key. It then hashes a binary serialization of the format tag, key, locale, entry
 * count and each entry's key and text into SourceHash. The hash is taken after sorting, so the
 * same entries supplied in a different order give the same hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Immutable localization table for one locale.</summary>
    public sealed class LocalizationTableDefinition
    {
        /// <summary>
        /// This tag is the first thing written into the hashed stream, which ties every hash to
        /// this serialization layout.
        /// </summary>
        private const string SourceHashFormat =
            "ixdeza.localization-table.v1";

        private readonly ReadOnlyCollection<LocalizationEntryDefinition> _entries;

        /// <summary>Constructs a localization table.</summary>
        public LocalizationTableDefinition(
            ContentKey key,
            LocaleId locale,
            IEnumerable<LocalizationEntryDefinition> entries)
        {
            if (!key.IsValid)
                throw new ArgumentException("Localization table key must be valid.", nameof(key));
            if (!locale.IsValid)
                throw new ArgumentException("Localization table locale must be valid.", nameof(locale));
            if (entries == null) throw new ArgumentNullException(nameof(entries));

            LocalizationEntryDefinition[] copy =
                ContentRegistryBuilder.CopyToArray(entries);
            for (int index = 0; index < copy.Length; index++)
            {
                if (copy[index] == null)
                    throw new ArgumentException(
                        "Localization tables cannot contain null entries.",
                        nameof(entries));
            }

            // Sorting places equal keys next to each other, so the loop below can find duplicates
            // by comparing neighbours only. It also fixes the order that both Entries and the hash
            // see.
            Array.Sort(copy, delegate (LocalizationEntryDefinition left,
                                     LocalizationEntryDefinition right)
            {
                return left.Key.CompareTo(right.Key);
            });
            for (int index = 1; index < copy.Length; index++)
            {
                // Any two neighbouring entries with equal keys fail the whole table, and the
                // message names the table and the repeated key.
                if (copy[index - 1].Key == copy[index].Key)
                {
                    throw new ArgumentException(
                        String.Format(
                            "Localization table '{0}' contains duplicate message key '{1}'.",
                            key, copy[index].Key),
                        nameof(entries));
                }
            }

            Key = key;
            Locale = locale;
            _entries = Array.AsReadOnly(copy);
            SourceHash = ComputeSourceHash(key, locale, copy);
        }

        /// <summary>Stable table key.</summary>
        public ContentKey Key { get; }

        /// <summary>Locale this table supplies.</summary>
        public LocaleId Locale { get; }

        /// <summary>Entries sorted by ordinal message key.</summary>
        public IReadOnlyList<LocalizationEntryDefinition> Entries => _entries;

        /// <summary>Hash of the table's source content.</summary>
        public Hash256 SourceHash { get; }

        private static Hash256 ComputeSourceHash(
            ContentKey key,
            LocaleId locale,
            LocalizationEntryDefinition[] entries)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(
                buffer, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(SourceHashFormat);
                writer.Write(key.Value);
                writer.Write(locale.Value);
                // The count is written ahead of the entries, and BinaryWriter length-prefixes
                // every string. As a result, moving characters between a key and its value changes
                // the serialized bytes.
                writer.Write(entries.Length);
                for (int index = 0; index < entries.Length; index++)
                {
                    writer.Write(entries[index].Key.Value);
                    writer.Write(entries[index].Value);
                }
                // Flushing pushes any bytes the writer still buffers into the MemoryStream before
                // ToArray reads it.
                writer.Flush();
                return Hash256.Compute(buffer.ToArray());
            }
        }
    }
}
