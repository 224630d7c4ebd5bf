/*
 * Provides two immutable value types and a hashing helper. SemanticVersion parses, checks, orders
 * and prints major.minor.patch versions that may carry pre-release and build parts. Hash256 keeps
 * a 32-byte SHA-256 digest as four big-endian 64-bit words and converts it to and from bytes and
 * hex text. Hash256.Compute passes its input to Sha256Provider.Default, which tries bcrypt.dll on
 * Windows when the slice starts at offset zero and otherwise uses the managed SHA256 class. The
 * provider holds one flag that is set after a native load failure, so later calls go straight to
 * the managed path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxdeZa.Core.Kernel;

#pragma warning disable CS8618, CS8632
/// <summary>
/// Value type for a version number whose ordering and equality ignore build metadata, so two
/// versions that differ only after '+' are equal and share a hash code.
/// </summary>
public readonly struct SemanticVersion : IEquatable<SemanticVersion>, IComparable<SemanticVersion>
{
    /// <summary>
    /// Every check runs before any field is set, so an invalid argument throws and no partly built
    /// value exists. An empty pre-release or build string fails the identifier check and throws;
    /// only null means the part is absent.
    /// </summary>
    public SemanticVersion(int major, int minor, int patch,
        string? preRelease = null, string? buildMetadata = null)
    {
        if (major < 0) throw new ArgumentOutOfRangeException(nameof(major));
        if (minor < 0) throw new ArgumentOutOfRangeException(nameof(minor));
        if (patch < 0) throw new ArgumentOutOfRangeException(nameof(patch));
        if (!IsValidIdentifiers(preRelease, rejectNumericLeadingZero: true))
            throw new ArgumentException("Pre-release identifiers must follow Semantic Versioning 2.0.",
                nameof(preRelease));
        if (!IsValidIdentifiers(buildMetadata, rejectNumericLeadingZero: false))
            throw new ArgumentException("Build metadata identifiers must follow Semantic Versioning 2.0.",
                nameof(buildMetadata));
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = string.IsNullOrEmpty(preRelease) ? null : preRelease;
        BuildMetadata = string.IsNullOrEmpty(buildMetadata) ? null : buildMetadata;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }
    public string? BuildMetadata { get; }

    /// <summary>
    /// Throwing wrapper over TryParse for callers that treat malformed text as an error.
    /// </summary>
    public static SemanticVersion Parse(string value)
    {
        if (!TryParse(value, out SemanticVersion version))
            throw new FormatException("Expected semantic version in major.minor.patch form.");
        return version;
    }

    /// <summary>
    /// Splits the text in three steps, first on '+', then on the first '-', then on '.'. For
    /// example "1.2.3-rc.1+b5" gives build "b5", pre-release "rc.1" and core fields 1, 2 and 3. Any
    /// failure leaves version at default (0.0.0) and returns false.
    /// </summary>
    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(value)) return false;
        // Only one '+' is allowed, and it must not be the last character, so "1.0.0+" and
        // "1.0.0+a+b" both fail.
        int metadataStart = value!.IndexOf('+');
        if (metadataStart >= 0 && (metadataStart == value.Length - 1 ||
            metadataStart != value.LastIndexOf('+'))) return false;
        string prefix = metadataStart < 0 ? value! : value.Substring(0, metadataStart);
        string? buildMetadata = metadataStart < 0 ? null : value.Substring(metadataStart + 1);
        // Metadata is cut off first, so a '-' inside the build part never splits. Only the first
        // '-' starts the pre-release, so "1.0.0-a-b" has the pre-release "a-b".
        int preReleaseStart = prefix.IndexOf('-');
        string core = preReleaseStart < 0 ? prefix : prefix.Substring(0, preReleaseStart);
        string? preRelease = preReleaseStart < 0 ? null : prefix.Substring(preReleaseStart + 1);
        string[] fields = core.Split('.');
        if (fields.Length != 3 || !TryParseCoreNumber(fields[0], out int major) ||
            !TryParseCoreNumber(fields[1], out int minor) ||
            !TryParseCoreNumber(fields[2], out int patch) ||
            !IsValidIdentifiers(preRelease, rejectNumericLeadingZero: true) ||
            !IsValidIdentifiers(buildMetadata, rejectNumericLeadingZero: false)) return false;
        // The constructor repeats the checks, but they all passed above, so it cannot throw here.
        version = new SemanticVersion(major, minor, patch, preRelease, buildMetadata);
        return true;
    }

    /// <summary>
    /// Compares major, minor and patch numerically, then the pre-release, and never looks at build
    /// metadata. A version without a pre-release ranks above one that has it, so 1.0.0-rc.1 &lt;
    /// 1.0.0.
    /// </summary>
    public int CompareTo(SemanticVersion other)
    {
        int result = Major.CompareTo(other.Major);
        if (result != 0) return result;
        result = Minor.CompareTo(other.Minor);
        if (result != 0) return result;
        result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        bool left = string.IsNullOrEmpty(PreRelease);
        bool right = string.IsNullOrEmpty(other.PreRelease);
        if (left != right) return left ? 1 : -1;
        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    /// <summary>
    /// Equality is defined through CompareTo, so 1.0.0+a equals 1.0.0+b.
    /// </summary>
    public bool Equals(SemanticVersion other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemanticVersion version && Equals(version);
    /// <summary>
    /// BuildMetadata is left out of the hash so that values which Equals treats as equal also hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => unchecked(((Major * 397 ^ Minor) * 397 ^ Patch) * 397
        ^ (PreRelease == null ? 0 : StringComparer.Ordinal.GetHashCode(PreRelease)));
    public override string ToString()
    {
        string text = string.IsNullOrEmpty(PreRelease)
            ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
        return string.IsNullOrEmpty(BuildMetadata) ? text : text + "+" + BuildMetadata;
    }
    public static bool operator ==(SemanticVersion left, SemanticVersion right) => left.Equals(right);
    public static bool operator !=(SemanticVersion left, SemanticVersion right) => !left.Equals(right);

    public static bool operator <(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Accepts only ASCII digits, with no sign and no leading zero except "0" itself. A value above
    /// int.MaxValue, such as "2147483648", fails through the checked overflow instead of wrapping.
    /// </summary>
    private static bool TryParseCoreNumber(string? value, out int number)
    {
        number = 0;
        if (string.IsNullOrEmpty(value) || (value!.Length > 1 && value[0] == '0')) return false;
        for (int i = 0; i < value.Length; ++i)
        {
            char ch = value[i];
            if (ch < '0' || ch > '9') return false;
            try { number = checked(number * 10 + (ch - '0')); }
            catch (OverflowException) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Checks a dot-separated identifier list. null is accepted as absent. An empty string, a
    /// leading or trailing dot, two dots in a row, or any character outside [0-9A-Za-z-] fails.
    /// </summary>
    private static bool IsValidIdentifiers(string? value, bool rejectNumericLeadingZero)
    {
        if (value == null) return true;
        if (value!.Length == 0 || value[0] == '.' || value[value.Length - 1] == '.') return false;
        bool lastWasSeparator = false;
        int fieldStart = 0;
        for (int i = 0; i < value.Length; ++i)
        {
            char ch = value[i];
            bool valid = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                (ch >= '0' && ch <= '9') || ch == '-' || ch == '.';
            bool separator = ch == '.';
            if (!valid || (separator && lastWasSeparator)) return false;
            if (separator)
            {
                // The leading-zero rule applies only to all-digit fields, so with the flag set
                // "rc.01" fails while "rc.0a" and "rc.0" pass.
                if (rejectNumericLeadingZero && HasNumericLeadingZero(value, fieldStart, i - fieldStart))
                    return false;
                fieldStart = i + 1;
            }
            lastWasSeparator = separator;
        }
        // The last field has no dot after it, so the loop never checks it; it is checked here
        // instead.
        return !rejectNumericLeadingZero || !HasNumericLeadingZero(value, fieldStart, value.Length - fieldStart);
    }

    /// <summary>
    /// True only for a field of two or more characters that starts with '0' and has nothing but
    /// digits, such as "00" or "012".
    /// </summary>
    private static bool HasNumericLeadingZero(string value, int start, int length)
    {
        if (length <= 1 || value[start] != '0') return false;
        for (int i = start + 1; i < start + length; ++i)
        {
            char ch = value[i];
            if (ch < '0' || ch > '9') return false;
        }
        return true;
    }

    /// <summary>
    /// Orders pre-release strings field by field. All-digit fields compare as numbers and rank
    /// below any alphanumeric field; other field pairs compare ordinally. When all shared fields
    /// are equal, the list with more fields is greater. Example: alpha &lt; alpha.1 &lt; alpha.beta
    /// &lt; beta &lt; beta.2 &lt; beta.11 &lt; rc.1.
    /// </summary>
    private static int ComparePreRelease(string? left, string? right)
    {
        // Catches the case where both are null and the case where both are the same string
        // instance.
        if (ReferenceEquals(left, right)) return 0;
        if (left == null) return right == null ? 0 : 1;
        if (right == null) return -1;
        string[] leftFields = left.Split('.');
        string[] rightFields = right.Split('.');
        for (int i = 0; i < Math.Min(leftFields.Length, rightFields.Length); ++i)
        {
            bool leftNumeric = TryParseCoreNumber(leftFields[i], out int leftNumber);
            bool rightNumeric = TryParseCoreNumber(rightFields[i], out int rightNumber);
            // With this rule "2" < "11" numerically, although ordinal comparison would put "11"
            // first, and "9" < "a" because a numeric field ranks below text.
            int comparison = leftNumeric && rightNumeric
                ? leftNumber.CompareTo(rightNumber)
                : (leftNumeric != rightNumeric
                    ? (leftNumeric ? -1 : 1)
                    : string.CompareOrdinal(leftFields[i], rightFields[i]));
            if (comparison != 0) return comparison;
        }
        // Runs only when every shared field matched, so "alpha" (1 field) < "alpha.1" (2 fields).
        return leftFields.Length.CompareTo(rightFields.Length);
    }
}

/// <summary>Immutable Core-only SHA-256.</summary>
public readonly struct Hash256 : IEquatable<Hash256>, IComparable<Hash256>
{
    /// <summary>
    /// True for default(Hash256), because all four words are zero.
    /// </summary>
    public bool IsZero => (_a | _b | _c | _d) == 0UL;
    private const int ByteLength = 32;
    /// <summary>
    /// _a holds bytes 0–7 read big-endian, _b bytes 8–15, and so on. Comparing the words in order
    /// therefore gives the same result as comparing the 32 bytes one by one.
    /// </summary>
    private readonly ulong _a;
    private readonly ulong _b;
    private readonly ulong _c;
    private readonly ulong _d;

    private Hash256(ulong a, ulong b, ulong c, ulong d) { _a = a; _b = b; _c = c; _d = d; }

    public static Hash256 Compute(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        return FromBytes(Sha256Provider.Default.Compute(data));
    }

    /// <summary>
    /// Hashes data[offset..offset+count). offset may equal data.Length when count is zero, which
    /// hashes an empty input. The check offset &gt; data.Length - count is used in place of offset
    /// + count so that the sum cannot overflow.
    /// </summary>
    public static Hash256 Compute(byte[] data, int offset, int count)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (offset < 0 || offset > data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count < 0 || offset > data.Length - count)
            throw new ArgumentOutOfRangeException(nameof(count));
        return FromBytes(Sha256Provider.Default.Compute(data, offset, count));
    }

    public static Hash256 FromBytes(byte[] bytes)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        if (bytes.Length != ByteLength)
            throw new ArgumentException("A SHA-256 value must contain exactly 32 bytes.", nameof(bytes));
        return FromBytes(bytes, 0);
    }

    public static Hash256 FromBytes(byte[] bytes, int offset)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        // For example, an offset of -1 casts to 4294967295, which is larger than any array length,
        // so the first comparison rejects it. The subtraction only runs once offset <= length is
        // known, so it cannot wrap.
        uint unsignedLength = unchecked((uint)bytes.Length);
        uint unsignedOffset = unchecked((uint)offset);
        // Unsigned arithmetic keeps validation independent of array-length range guarantees.
        if (unsignedOffset > unsignedLength || unsignedLength - unsignedOffset < ByteLength)
            throw new ArgumentOutOfRangeException(nameof(offset),
                "A SHA-256 slice requires 32 readable bytes.");
        return new Hash256(
            ReadUInt64BigEndian(bytes, offset),
            ReadUInt64BigEndian(bytes, offset + 8),
            ReadUInt64BigEndian(bytes, offset + 16),
            ReadUInt64BigEndian(bytes, offset + 24));
    }

    public static Hash256 Parse(string value)
    {
        if (!TryParse(value, out Hash256 hash))
            throw new FormatException("A Hash256 value must contain exactly 64 hexadecimal characters.");
        return hash;
    }

    /// <summary>
    /// Needs exactly 64 hex digits, upper or lower case, with no prefix, separators or whitespace.
    /// Each pair of digits becomes one byte, with the first digit as the high nibble, so "a5" gives
    /// 0xA5.
    /// </summary>
    public static bool TryParse(string value, out Hash256 hash)
    {
        hash = default;
        if (value == null || value.Length != 64) return false;
        byte[] bytes = new byte[ByteLength];
        for (int i = 0; i < bytes.Length; ++i)
        {
            int high = HexValue(value[i * 2]);
            int low = HexValue(value[i * 2 + 1]);
            if (high < 0 || low < 0) return false;
            bytes[i] = unchecked((byte)((high << 4) | low));
        }
        hash = FromBytes(bytes);
        return true;
    }

    /// <summary>
    /// Writes the four words back out big-endian, so FromBytes(h.ToByteArray()) == h.
    /// </summary>
    public byte[] ToByteArray() { byte[] bytes = new byte[32]; CopyTo(bytes, 0); return bytes; }
    public void CopyTo(byte[] destination, int offset)
    {
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        uint unsignedLength = unchecked((uint)destination.Length);
        uint unsignedOffset = unchecked((uint)offset);
        if (unsignedOffset > unsignedLength || unsignedLength - unsignedOffset < ByteLength)
            throw new ArgumentOutOfRangeException(nameof(offset),
                "Destination requires 32 writable bytes.");
        WriteUInt64BigEndian(_a, destination, offset);
        WriteUInt64BigEndian(_b, destination, offset + 8);
        WriteUInt64BigEndian(_c, destination, offset + 16);
        WriteUInt64BigEndian(_d, destination, offset + 24);
    }

    public int CompareTo(Hash256 other)
    {
        int r = _a.CompareTo(other._a); if (r != 0) return r;
        r = _b.CompareTo(other._b); if (r != 0) return r;
        r = _c.CompareTo(other._c); return r != 0 ? r : _d.CompareTo(other._d);
    }

    public bool Equals(Hash256 other) => _a == other._a && _b == other._b && _c == other._c && _d == other._d;
    public override bool Equals(object? obj) => obj is Hash256 other && Equals(other);
    public override int GetHashCode() => unchecked(((_a.GetHashCode() * 397 ^ _b.GetHashCode()) * 397 ^ _c.GetHashCode()) * 397 ^ _d.GetHashCode());

    /// <summary>
    /// Always prints lowercase, two digits per byte, so Parse(h.ToString()) returns the same value.
    /// </summary>
    public override string ToString()
    {
        byte[] bytes = ToByteArray();
        StringBuilder builder = new StringBuilder(64);
        for (int i = 0; i < bytes.Length; ++i) builder.Append(bytes[i].ToString("x2"));
        return builder.ToString();
    }

    public static bool operator ==(Hash256 left, Hash256 right) => left.Equals(right);
    public static bool operator !=(Hash256 left, Hash256 right) => !left.Equals(right);

    private static ulong ReadUInt64BigEndian(byte[] bytes, int offset)
    {
        ulong value = 0UL;
        // Each step shifts the earlier bytes up by 8 bits, so bytes[offset] ends up in the top
        // byte of the result.
        for (int i = 0; i < 8; ++i) value = (value << 8) | bytes[offset + i];
        return value;
    }

    private static void WriteUInt64BigEndian(ulong value, byte[] destination, int offset)
    {
        // Fills the slot from its last index backward, so the lowest byte of the value goes to
        // offset + 7 and the highest to offset.
        for (int i = 7; i >= 0; --i)
        {
            destination[offset + i] = unchecked((byte)value);
            value >>= 8;
        }
    }

    /// <summary>
    /// Returns -1 for any character that is not a hex digit; TryParse treats that as a failure.
    /// </summary>
    private static int HexValue(char value)
    {
        if (value >= '0' && value <= '9') return value - '0';
        if (value >= 'a' && value <= 'f') return value - 'a' + 10;
        if (value >= 'A' && value <= 'F') return value - 'A' + 10;
        return -1;
    }
}

/// <summary>Deterministic SHA-256 provider with Windows static backend and managed fallback.</summary>
internal sealed class Sha256Provider
{
    /// <summary>Internal test seam. The default instance remains the production boundary.</summary>
    internal Sha256Provider(bool isWindows, Func<byte[], byte[]> windowsHash)
    {
        // The delegate is required only when isWindows is true. On any other platform it is
        // ignored and _windowsHash stays null, so Compute always uses the managed path.
        _windowsHash = isWindows
            ? (windowsHash ?? throw new ArgumentNullException(nameof(windowsHash))) : null;
    }

    /// <summary>
    /// Kept in one static field so that Compute can tell the built-in native function from an
    /// injected delegate by reference.
    /// </summary>
    private static readonly Func<byte[], byte[]> DefaultWindowsHash = ComputeWindows;
    /// <summary>
    /// The platform is checked once, when the type is initialised.
    /// </summary>
    internal static readonly Sha256Provider Default = new Sha256Provider(
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows), DefaultWindowsHash);

    internal byte[] Compute(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        return Compute(data, 0, data.Length);
    }

    internal byte[] Compute(byte[] data, int offset, int count)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (offset < 0 || offset > data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (count < 0 || offset > data.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
        // The native path needs a zero offset and no earlier load failure. An injected delegate
        // can only hash a whole array, while the built-in function can hash a prefix of count
        // bytes. Any other case, such as a nonzero offset, goes to the managed hash.
        if (_windowsHash != null && offset == 0 && Volatile.Read(ref _nativeUnavailable) == 0 &&
            (count == data.Length || ReferenceEquals(_windowsHash, DefaultWindowsHash)))
        {
            try
            {
                // The injected delegate is called only for a whole array. Otherwise
                // ComputeWindowsRange hashes the first count bytes directly.
                return count == data.Length && !ReferenceEquals(_windowsHash, DefaultWindowsHash)
                    ? _windowsHash(data) : ComputeWindowsRange(data, count);
            }
            catch (DllNotFoundException) { Interlocked.Exchange(ref _nativeUnavailable, 1); }
            catch (EntryPointNotFoundException) { Interlocked.Exchange(ref _nativeUnavailable, 1); }
            catch (PlatformNotSupportedException) { Interlocked.Exchange(ref _nativeUnavailable, 1); }
        }

        // A new managed hasher is created and disposed for each call, so no hasher state is shared
        // between threads.
        using (var managed = System.Security.Cryptography.SHA256.Create())
            return managed.ComputeHash(data, offset, count);
    }

    internal static byte[] ComputeWindows(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        return ComputeWindowsRange(data, data.Length);
    }

    /// <summary>
    /// Hashes data[0..count) into a new 32-byte array and turns any nonzero NTSTATUS into an
    /// exception that shows the code in hex.
    /// </summary>
    private static byte[] ComputeWindowsRange(byte[] data, int count)
    {
        byte[] output = new byte[32];
        // A null secret of length zero asks BCryptHash for a plain digest, not a keyed one.
        int status = BCryptHash(new IntPtr(BCRYPT_SHA256_ALGORITHM), IntPtr.Zero, 0U,
            data, (uint)count, output, unchecked((uint)output.Length));
        if (status != 0)
            throw new System.Security.Cryptography.CryptographicException(
                $"Windows SHA-256 failed with NTSTATUS 0x{unchecked((uint)status):X8}.");
        return output;
    }

    private const long BCRYPT_SHA256_ALGORITHM = 0x41;

    /// <summary>
    /// Limits the search for bcrypt.dll to the system directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptHash(IntPtr algorithm, IntPtr secret, uint secretLength,
        [In] byte[] input, uint inputLength, [Out] byte[] output, uint outputLength);

    private readonly Func<byte[], byte[]> _windowsHash;
    /// <summary>
    /// Set to 1 with Interlocked and read with Volatile, so every thread sees the flag; nothing
    /// resets it to 0.
    /// </summary>
    private int _nativeUnavailable;
}
