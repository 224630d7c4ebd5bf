/*
 * Represents a content key as a checked lowercase namespace:path string with ordinal equality,
 * ordering and hashing. A key can only be built through TryParse, Parse or BuiltIn, so any key
 * holding a string has passed the syntax check. A null backing string marks the default, invalid
 * key.
 */
namespace IxdeZa.Core.Content;

/// <summary>A stable content key in lowercase <c>namespace:path</c> form. The default value is the invalid, empty key.</summary>
public readonly struct ContentKey : IEquatable<ContentKey>, IComparable<ContentKey>
{
    private readonly string? _value;

    private ContentKey(string value) => _value = value;

    /// <summary>The invalid, empty key (the default value).</summary>
    public static readonly ContentKey None = default;

    /// <summary>
    /// The default key reports an empty string here, but IsValid still tells it apart from a real
    /// key.
    /// </summary>
    public string Value => _value ?? string.Empty;

    public bool IsValid => _value is not null;

    public static ContentKey Parse(string value)
        => TryParse(value, out var key) ? key : throw new FormatException("A content key must use lowercase namespace:path syntax.");

    /// <summary>A key of the built-in pack: <c>built_in:</c> followed by the path.</summary>
    public static ContentKey BuiltIn(string path) => Parse("built_in:" + path);

    public static bool TryParse(string? value, out ContentKey key)
    {
        key = default;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        var separator = value.IndexOf(':');
        // Requires exactly one colon that is neither first nor last: "a:b" passes, while ":b",
        // "a:" and "a:b:c" fail.
        if (separator <= 0 || separator != value.LastIndexOf(':') || separator == value.Length - 1)
        {
            return false;
        }
        if (!IsValidSegment(value, 0, separator, allowSlash: false))
        {
            return false;
        }
        // The path may hold slashes, but not one at the start or end, and never two in a row:
        // "pack:tools/axe" passes, while "pack:tools//axe" and "pack:/axe" fail.
        if (!IsValidSegment(value, separator + 1, value.Length - separator - 1, allowSlash: true))
        {
            return false;
        }
        key = new ContentKey(value);
        return true;
    }

    /// <summary>
    /// Compares the raw strings ordinally, so the default key, whose string is null, sorts before
    /// every valid key.
    /// </summary>
    public int CompareTo(ContentKey other) => string.CompareOrdinal(_value, other._value);

    public bool Equals(ContentKey other) => string.Equals(_value, other._value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ContentKey other && Equals(other);

    /// <summary>
    /// The default key hashes to zero, which agrees with Equals, since Equals treats two null
    /// strings as equal.
    /// </summary>
    public override int GetHashCode() => _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);

    public override string ToString() => Value;

    public static bool operator ==(ContentKey left, ContentKey right) => left.Equals(right);

    public static bool operator !=(ContentKey left, ContentKey right) => !left.Equals(right);

    private static bool IsValidSegment(string value, int start, int length, bool allowSlash)
    {
        var previousSlash = false;
        var end = start + length;
        for (var index = start; index < end; index++)
        {
            var character = value[index];
            var slash = character == '/';
            var allowed = (character >= 'a' && character <= 'z')
                || (character >= '0' && character <= '9')
                || character == '_' || character == '-' || character == '.'
                || (allowSlash && slash);
            if (!allowed)
            {
                return false;
            }
            if (slash && (index == start || index == end - 1 || previousSlash))
            {
                return false;
            }
            previousSlash = slash;
        }
        return true;
    }
}
