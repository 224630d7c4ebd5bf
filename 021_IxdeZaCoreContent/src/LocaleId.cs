/*
 * Holds a locale identifier in a strict form: two or three lowercase ASCII letters, optionally
 * followed by one hyphen and exactly two uppercase ASCII letters, such as "en" or "pt-BR".
 * Anything else fails TryParse, and Parse throws FormatException. The default value wraps null, so
 * it is invalid, reads as an empty string and hashes to 0. Equality, ordering and hashing use
 * ordinal comparison, so "en-US" and "en-us" never match.
 */
using System;

namespace IxdeZa.Core.Content;

public readonly struct LocaleId : IEquatable<LocaleId>, IComparable<LocaleId>
{
    /// <summary>
    /// Null only for the default value, because every constructed instance comes from a string that
    /// passed TryParse.
    /// </summary>
    private readonly string? _value;

    private LocaleId(string value)
    {
        _value = value;
    }

    public string Value => _value ?? string.Empty;

    public bool IsValid => _value != null;

    /// <summary>
    /// Drops the region part: "pt-BR" becomes "pt", "en" returns the same value, and the default
    /// stays default.
    /// </summary>
    public LocaleId Neutral
    {
        get
        {
            if (!IsValid)
                return default;

            int separator = _value!.IndexOf('-');
            return separator < 0 ? this : new LocaleId(_value[..separator]);
        }
    }

    public static LocaleId Parse(string value)
    {
        if (!TryParse(value, out LocaleId locale))
            throw new FormatException("A locale identifier must use canonical language or language-REGION syntax.");

        return locale;
    }

    public static bool TryParse(string? value, out LocaleId locale)
    {
        locale = default;
        if (string.IsNullOrEmpty(value))
            return false;

        // A value with no hyphen must be just a language, such as "fr". A value with a hyphen must
        // have exactly one, so "zh-Hant-TW" fails at the LastIndexOf comparison.
        int separator = value!.IndexOf('-');
        if (separator < 0)
        {
            if (!IsLanguage(value, 0, value.Length))
                return false;
        }
        else
        {
            if (separator != value.LastIndexOf('-'))
                return false;
            if (!IsLanguage(value, 0, separator))
                return false;

            // The region must be exactly two uppercase letters: "en-" has length 0, "en-USA" has
            // length 3, and "en-us" fails the letter check.
            int regionLength = value.Length - separator - 1;
            if (regionLength != 2)
                return false;

            for (int i = separator + 1; i < value.Length; i++)
            {
                if (value[i] is < 'A' or > 'Z')
                    return false;
            }
        }

        locale = new LocaleId(value);
        return true;
    }

    public int CompareTo(LocaleId other)
    {
        // Ordinal ordering places the default, whose value is null, before every parsed locale.
        return StringComparer.Ordinal.Compare(_value, other._value);
    }

    public bool Equals(LocaleId other)
    {
        return string.Equals(_value, other._value, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is LocaleId other && Equals(other);
    }

    public override int GetHashCode()
    {
        return _value == null ? 0 : StringComparer.Ordinal.GetHashCode(_value);
    }

    public override string ToString() => Value;

    public static bool operator ==(LocaleId left, LocaleId right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(LocaleId left, LocaleId right)
    {
        return !left.Equals(right);
    }

    private static bool IsLanguage(string value, int start, int length)
    {
        // Language parts of length 2 or 3 pass, so "en" and "haw" are accepted while "e" and
        // "engl" are not.
        if (length is < 2 or > 3)
            return false;

        for (int i = start; i < start + length; i++)
        {
            if (value[i] is < 'a' or > 'z')
                return false;
        }

        return true;
    }
}
