/*
 * Looks up localized message text from the active world packs' tables and fills in named
 * placeholders. The constructor indexes every table entry by locale and key and fixes a fallback
 * chain. Resolve and Format both walk that chain through ResolveEntry and fall back to the raw key
 * text when no locale has the key. Formatting problems are written inline as bracketed markers
 * instead of throwing. Fallbacks, missing translations and bad arguments go to an optional sink,
 * each distinct diagnostic at most once per service instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Presentation;

/// <summary>
/// This is what the diagnostic sink receives; a null placeholder is stored as empty, so consumers
/// never see null.
/// </summary>
public readonly struct LocalizationDiagnostic
{
    internal LocalizationDiagnostic(
        LocalizationDiagnosticKind kind,
        ContentKey key,
        LocaleId requestedLocale,
        LocaleId resolvedLocale,
        string placeholder)
    {
        Kind = kind;
        Key = key;
        RequestedLocale = requestedLocale;
        ResolvedLocale = resolvedLocale;
        Placeholder = placeholder ?? string.Empty;
    }

    public LocalizationDiagnosticKind Kind { get; }
    public ContentKey Key { get; }
    public LocaleId RequestedLocale { get; }
    public LocaleId ResolvedLocale { get; }
    public string Placeholder { get; }
}

public enum LocalizationDiagnosticKind
{
    Unknown = 0,
    MissingTranslation = 1,
    FallbackUsed = 2,
    MissingFormatArgument = 3,
    InvalidFormatArgument = 4
}

public sealed class LocalizationService
{
    /// <summary>
    /// Marker uses these suffixes to tell a missing argument apart from one that could not be
    /// turned into text.
    /// </summary>
    private const string MissingArgumentSuffix = "?";
    private const string InvalidArgumentSuffix = "!";

    private static readonly LocaleId DefaultLocale = LocaleId.Parse("vi-VN");
    private static readonly LocaleId DiagnosticFallbackLocale = LocaleId.Parse("en-US");

    private readonly Dictionary<LocaleId, Dictionary<ContentKey, LocalizationEntryDefinition>> _entriesByLocale;
    private readonly LocaleId[] _fallbackChain;
    private readonly Action<LocalizationDiagnostic>? _diagnosticSink;
    /// <summary>
    /// Remembers which diagnostics were already sent, so repeated lookups of the same key do not
    /// flood the sink.
    /// </summary>
    private readonly HashSet<DiagnosticIdentity> _reportedDiagnostics = new();

    public LocalizationService(
        ActiveWorldPackSet activeWorldPacks,
        LocaleId requestedLocale,
        Action<LocalizationDiagnostic>? diagnosticSink = null)
    {
        if (activeWorldPacks is null)
        {
            throw new ArgumentNullException(nameof(activeWorldPacks));
        }

        if (!requestedLocale.IsValid)
        {
            throw new ArgumentException("Requested locale must be valid.", nameof(requestedLocale));
        }

        RequestedLocale = requestedLocale;
        _diagnosticSink = diagnosticSink;
        _entriesByLocale = BuildEntries(activeWorldPacks.LocalizationTables);
        _fallbackChain = BuildFallbackChain(requestedLocale);
    }

    public LocaleId RequestedLocale { get; }
    public static LocaleId ProjectDefaultLocale => DefaultLocale;
    public static LocaleId ProjectDiagnosticFallbackLocale => DiagnosticFallbackLocale;

    public string Resolve(ContentKey key)
    {
        var entry = ResolveEntry(key, out _);
        // When no locale in the chain has the key, the key's own text is returned, so a missing
        // entry still shows something that identifies it.
        return entry is not null ? entry.Value : key.Value;
    }

    public string Format(
        ContentKey key,
        IReadOnlyDictionary<string, object?>? arguments)
    {
        var entry = ResolveEntry(key, out var resolvedLocale);
        if (entry is null)
        {
            return key.Value;
        }

        // A null dictionary is swapped for an empty one, so every placeholder is then reported as
        // missing instead of failing.
        var actualArguments = arguments ?? EmptyArguments.Instance;
        var output = new StringBuilder(entry.Value.Length + 16);
        var index = 0;
        // Scans the template one character at a time. "{{" and "}}" emit a literal brace, "{name}"
        // is replaced by its argument, and any other character, including a lone "}", is copied.
        // For "{{x}} has {n}" with n = 3, the output is "{x} has 3".
        while (index < entry.Value.Length)
        {
            var character = entry.Value[index];
            if (character is '{')
            {
                if (index + 1 < entry.Value.Length &&
                    entry.Value[index + 1] is '{')
                {
                    output.Append('{');
                    index += 2;
                    continue;
                }

                // The placeholder name is the text between this brace and the next "}", taken
                // without trimming and looked up with the dictionary's own comparer.
                var close = entry.Value.IndexOf('}', index + 1);
                var placeholder = entry.Value.Substring(index + 1, close - index - 1);
                if (!actualArguments.TryGetValue(placeholder, out var argument))
                {
                    // A missing argument named count renders as "⟦count?⟧"; an argument that
                    // cannot be formatted renders as "⟦count!⟧".
                    output.Append(Marker(placeholder, MissingArgumentSuffix));
                    Report(LocalizationDiagnosticKind.MissingFormatArgument, key, resolvedLocale, placeholder);
                }
                else if (!TryFormatArgument(argument, out var formatted))
                {
                    output.Append(Marker(placeholder, InvalidArgumentSuffix));
                    Report(LocalizationDiagnosticKind.InvalidFormatArgument, key, resolvedLocale, placeholder);
                }
                else
                {
                    output.Append(formatted);
                }

                index = close + 1;
                continue;
            }

            if (character is '}' &&
                index + 1 < entry.Value.Length &&
                entry.Value[index + 1] is '}')
            {
                output.Append('}');
                index += 2;
                continue;
            }

            output.Append(character);
            index++;
        }

        return output.ToString();
    }

    private LocalizationEntryDefinition? ResolveEntry(ContentKey key, out LocaleId resolvedLocale)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Localization message key must be valid.", nameof(key));
        }

        // Tries locales in chain order and stops at the first one that has the key. A hit in any
        // locale other than the requested one is reported as FallbackUsed.
        for (var index = 0; index < _fallbackChain.Length; index++)
        {
            var locale = _fallbackChain[index];
            if (_entriesByLocale.TryGetValue(locale, out var entries) &&
                entries.TryGetValue(key, out var entry))
            {
                resolvedLocale = locale;
                if (locale != RequestedLocale)
                {
                    Report(LocalizationDiagnosticKind.FallbackUsed, key, locale, string.Empty);
                }

                return entry;
            }
        }

        // No locale had the key, so the resolved locale is left at its default value and
        // MissingTranslation is reported.
        resolvedLocale = default;
        Report(LocalizationDiagnosticKind.MissingTranslation, key, default, string.Empty);
        return null;
    }

    private void Report(
        LocalizationDiagnosticKind kind,
        ContentKey key,
        LocaleId resolvedLocale,
        string placeholder)
    {
        // With no sink nothing is recorded, so deduplication only happens while a sink is present.
        if (_diagnosticSink is null)
        {
            return;
        }

        var identity = new DiagnosticIdentity(kind, key, RequestedLocale, resolvedLocale, placeholder);
        // Only the set update is under the lock; the sink is invoked after the lock is released,
        // so sink code does not run while holding it.
        lock (_reportedDiagnostics)
        {
            if (!_reportedDiagnostics.Add(identity))
            {
                return;
            }
        }

        _diagnosticSink(new LocalizationDiagnostic(kind, key, RequestedLocale, resolvedLocale, placeholder));
    }

    private static Dictionary<LocaleId, Dictionary<ContentKey, LocalizationEntryDefinition>> BuildEntries(
        IReadOnlyList<ResolvedLocalizationTableDefinition> tables)
    {
        var entriesByLocale = new Dictionary<LocaleId, Dictionary<ContentKey, LocalizationEntryDefinition>>();
        for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            var table = tables[tableIndex];
            // Tables that share a locale are merged into one dictionary.
            if (!entriesByLocale.TryGetValue(table.Locale, out var entries))
            {
                entries = new Dictionary<ContentKey, LocalizationEntryDefinition>();
                entriesByLocale.Add(table.Locale, entries);
            }

            for (var entryIndex = 0; entryIndex < table.Entries.Count; entryIndex++)
            {
                var entry = table.Entries[entryIndex];
                // Dictionary.Add throws ArgumentException when the same key appears twice for one
                // locale, even across different tables, so construction fails on such content.
                entries.Add(entry.Key, entry);
            }
        }

        return entriesByLocale;
    }

    /// <summary>
    /// The order is the requested locale, its Neutral form, the project default, then the
    /// diagnostic fallback. AddUnique drops invalid or repeated ids, so with vi-VN requested the
    /// third step adds nothing, and the chain never exceeds four entries.
    /// </summary>
    private static LocaleId[] BuildFallbackChain(LocaleId requestedLocale)
    {
        var locales = new List<LocaleId>(capacity: 4);
        AddUnique(locales, requestedLocale);
        AddUnique(locales, requestedLocale.Neutral);
        AddUnique(locales, DefaultLocale);
        AddUnique(locales, DiagnosticFallbackLocale);
        return locales.ToArray();
    }

    private static void AddUnique(List<LocaleId> locales, LocaleId locale)
    {
        if (!locale.IsValid || locales.Contains(locale))
        {
            return;
        }

        locales.Add(locale);
    }

    /// <summary>
    /// A null argument counts as invalid rather than missing. IFormattable values use the invariant
    /// culture, so 1.5 becomes "1.5" whatever the current culture is. Any exception from ToString,
    /// or a null result, yields false.
    /// </summary>
    private static bool TryFormatArgument(object? argument, out string formatted)
    {
        formatted = null!;
        if (argument is null)
        {
            return false;
        }

        try
        {
            formatted = argument is IFormattable formattable
                ? formattable.ToString(format: null, CultureInfo.InvariantCulture)
                : argument.ToString()!;
            return formatted is not null;
        }
        catch (Exception)
        {
            formatted = null!;
            return false;
        }
    }

    /// <summary>
    /// Wraps the placeholder name and suffix in ⟦ ⟧ brackets, so unresolved placeholders stand out
    /// in the rendered text.
    /// </summary>
    private static string Marker(string placeholder, string suffix)
    {
        return "⟦" + placeholder + suffix + "⟧";
    }

    /// <summary>
    /// This is the deduplication key for diagnostics; equality compares all five fields, using
    /// ordinal comparison for the placeholder.
    /// </summary>
    private readonly struct DiagnosticIdentity : IEquatable<DiagnosticIdentity>
    {
        public DiagnosticIdentity(
            LocalizationDiagnosticKind kind,
            ContentKey key,
            LocaleId requestedLocale,
            LocaleId resolvedLocale,
            string placeholder)
        {
            Kind = kind;
            Key = key;
            RequestedLocale = requestedLocale;
            ResolvedLocale = resolvedLocale;
            Placeholder = placeholder ?? string.Empty;
        }

        private LocalizationDiagnosticKind Kind { get; }
        private ContentKey Key { get; }
        private LocaleId RequestedLocale { get; }
        private LocaleId ResolvedLocale { get; }
        private string Placeholder { get; }

        public bool Equals(DiagnosticIdentity other)
        {
            return Kind == other.Kind &&
                   Key == other.Key &&
                   RequestedLocale == other.RequestedLocale &&
                   ResolvedLocale == other.ResolvedLocale &&
                   string.Equals(Placeholder, other.Placeholder, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is DiagnosticIdentity identity && Equals(identity);
        }

        public override int GetHashCode()
        {
            // Combines the fields by multiplying by 397 and xoring; unchecked lets the
            // multiplication wrap on overflow instead of throwing in checked builds.
            unchecked
            {
                var hash = (int)Kind;
                hash = (hash * 397) ^ Key.GetHashCode();
                hash = (hash * 397) ^ RequestedLocale.GetHashCode();
                hash = (hash * 397) ^ ResolvedLocale.GetHashCode();
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Placeholder);
                return hash;
            }
        }
    }

    /// <summary>
    /// A shared empty argument dictionary: TryGetValue always fails and the indexer always throws
    /// KeyNotFoundException.
    /// </summary>
    private sealed class EmptyArguments : IReadOnlyDictionary<string, object?>
    {
        public static readonly EmptyArguments Instance = new();

        private EmptyArguments()
        {
        }

        public int Count => 0;
        public IEnumerable<string> Keys => Array.Empty<string>();
        public IEnumerable<object?> Values => Array.Empty<object?>();
        public object? this[string key] => throw new KeyNotFoundException();

        public bool ContainsKey(string key) => false;

        public bool TryGetValue(string key, out object? value)
        {
            value = null;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, object?>>)Array.Empty<KeyValuePair<string, object?>>()).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
