/*
 * Validates one localization message and extracts the named placeholders from its template when it
 * is constructed. The constructor requires a valid key and non-blank text, then scans the text
 * once. A doubled brace is a literal escape, a single '{' must be closed by '}' around a lowercase
 * name, and a lone '}' is rejected. The names found are stored sorted in ordinal order with no
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IxdeZa.Core.Content
{
    /// <summary>Immutable raw localization message definition.</summary>
    public sealed class LocalizationEntryDefinition
    {
        private readonly ReadOnlyCollection<string> _placeholders;

        /// <summary>Constructs a localization message.</summary>
        public LocalizationEntryDefinition(ContentKey key, string value)
        {
            if (!key.IsValid)
                throw new ArgumentException("Localization message key must be valid.", nameof(key));
            if (String.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Localization value cannot be empty.", nameof(value));

            Key = key;
            Value = value;
            // Parsing inside the constructor means a malformed template throws ArgumentException
            // here, so every constructed entry carries a well-formed template.
            _placeholders = Array.AsReadOnly(ParsePlaceholders(value));
        }

        /// <summary>Stable content key.</summary>
        public ContentKey Key { get; }

        /// <summary>Raw message template.</summary>
        public string Value { get; }

        /// <summary>Sorted unique named placeholders used by this message.</summary>
        public IReadOnlyList<string> Placeholders => _placeholders;

        private static string[] ParsePlaceholders(string value)
        {
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (character == '{')
                {
                    // '{{' is an escaped brace: skip both characters so the second one is not read
                    // as the start of a placeholder.
                    if (index + 1 < value.Length && value[index + 1] == '{')
                    {
                        index++;
                        continue;
                    }

                    // The name runs up to the first '}' after the opening brace. For "Hi {name}!",
                    // '{' is at 3 and close is 8, so nameLength is 8 - 3 - 1 = 4.
                    int close = value.IndexOf('}', index + 1);
                    if (close < 0)
                        throw InvalidTemplate(value);
                    int nameLength = close - index - 1;
                    if (!IsPlaceholderName(value, index + 1, nameLength))
                        throw InvalidTemplate(value);
                    names.Add(value.Substring(index + 1, nameLength));
                    // Setting index to the closing brace lets the loop increment resume just after
                    // it, so that '}' is not seen as a stray closing brace.
                    index = close;
                    continue;
                }

                if (character == '}')
                {
                    // Outside a placeholder only '}}' is accepted, as an escaped brace; a single
                    // '}' makes the template invalid.
                    if (index + 1 < value.Length && value[index + 1] == '}')
                    {
                        index++;
                        continue;
                    }
                    throw InvalidTemplate(value);
                }
            }

            string[] result = new string[names.Count];
            if (result.Length != 0) names.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// A name must be non-empty, start with a lowercase ASCII letter and continue only with
        /// lowercase letters, digits or underscores. 'item_2' passes, while 'Item', '2x', an empty
        /// '{}' or a nested brace such as '{a{b}' fail.
        /// </summary>
        private static bool IsPlaceholderName(string value, int start, int length)
        {
            if (length == 0 || value[start] < 'a' || value[start] > 'z')
                return false;
            for (int offset = start + 1; offset < start + length; offset++)
            {
                char c = value[offset];
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
                    return false;
            }
            return true;
        }

        private static ArgumentException InvalidTemplate(string value)
        {
            return new ArgumentException(
                "Localization value '" + value +
                "' contains a malformed named placeholder.", nameof(value));
        }
    }
}
