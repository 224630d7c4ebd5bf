/*
 * An appearance record that can only be built through its checking constructor, so any set value
 * holds its ranges. ToString writes the versioned dash-separated line and TryParse reads it back,
 * checking every number before it calls the constructor. With builds a changed copy through the
 * same constructor and keeps the seed. Equality covers every number plus the set flag.
 */
using System;
using System.Globalization;

namespace IxdeZa.Core.Content;

/// <summary>The genetic line of one actor.</summary>
/// <remarks>
/// # Invariants
/// - The text form is the [Version] followed by eleven `-`-separated numbers: the seed as sixteen hex digits, then sex, age, archetype, height in millimetres, skin, face, iris, hair style, hair colour and beauty.
/// - Height stays within `500..2600` millimetres and beauty within `0..100`.
/// - Parsing refuses an unknown version or a value that does not fit its range rather than clamping it, and malformed text is an explicit error – never a silent default.
/// </remarks>
public readonly struct CharacterDna : IEquatable<CharacterDna>
{
    /// <summary>Height bounds in millimetres.</summary>
    public const int MinimumHeightMillimeters = 500, MaximumHeightMillimeters = 2600;
    /// <summary>
    /// The upper bound for Beauty, also used as the divisor in gene weighting.
    /// </summary>
    public const int MaximumBeauty = 100;
    /// <summary>The version prefix of the text form.</summary>
    private const string Version = "D1";

    /// <summary>
    /// True only when the constructor ran. A default(CharacterDna) has it false, so IsValid reports
    /// false and it never equals a constructed value.
    /// </summary>
    private readonly bool _set;

    /// <summary>`heightMillimeters` is the height in millimetres.</summary>
    public CharacterDna(ulong seed, CharacterSex sex, CharacterAge age, byte archetype, ushort heightMillimeters,
        byte skin, byte face, byte iris, byte hairStyle, byte hairColour, byte beauty)
    {
        // Sex and age are compared with their named members, so any other cast value throws here,
        // including one that passed TryParse's numeric range check.
        if (sex != CharacterSex.Female && sex != CharacterSex.Male)
        {
            throw new ArgumentOutOfRangeException(nameof(sex));
        }

        if (age != CharacterAge.Child && age != CharacterAge.Adult && age != CharacterAge.Elder)
        {
            throw new ArgumentOutOfRangeException(nameof(age));
        }

        // Height is checked inclusively, so 500 and 2600 both pass. Archetype and the appearance
        // bytes take any byte.
        if (heightMillimeters < MinimumHeightMillimeters || heightMillimeters > MaximumHeightMillimeters)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMillimeters));
        }

        if (beauty > MaximumBeauty)
        {
            throw new ArgumentOutOfRangeException(nameof(beauty));
        }

        Seed = seed;
        Sex = sex;
        Age = age;
        Archetype = archetype;
        HeightMillimeters = heightMillimeters;
        Skin = skin;
        Face = face;
        Iris = iris;
        HairStyle = hairStyle;
        HairColour = hairColour;
        Beauty = beauty;
        _set = true;
    }

    public ulong Seed { get; }
    public CharacterSex Sex { get; }
    public CharacterAge Age { get; }
    public byte Archetype { get; }
    public ushort HeightMillimeters { get; }
    public byte Skin { get; }
    public byte Face { get; }
    public byte Iris { get; }
    public byte HairStyle { get; }
    public byte HairColour { get; }
    public byte Beauty { get; }
    public bool IsValid => _set;
    /// <summary>
    /// For example, 1750 mm gives 1.75f.
    /// </summary>
    public float HeightMeters => HeightMillimeters / 1000.0f;

    /// <summary>
    /// This actor with the given numbers replaced; the seed and every number not given stay as they are.
    /// </summary>
    public CharacterDna With(CharacterSex? sex = null, CharacterAge? age = null,
        byte? archetype = null, ushort? heightMillimeters = null, byte? skin = null, byte? face = null,
        byte? iris = null, byte? hairStyle = null, byte? hairColour = null, byte? beauty = null)
    {
        // Every replacement goes through the constructor, so an out-of-range value such as
        // heightMillimeters 300 throws rather than producing an invalid copy.
        return new CharacterDna(
            Seed,
            sex ?? Sex,
            age ?? Age,
            archetype ?? Archetype,
            heightMillimeters ?? HeightMillimeters,
            skin ?? Skin,
            face ?? Face,
            iris ?? Iris,
            hairStyle ?? HairStyle,
            hairColour ?? HairColour,
            beauty ?? Beauty);
    }

    /// <summary>The canonical text form.</summary>
    public override string ToString()
    {
        var separator = "-";
        // X16 zero-pads the seed to sixteen uppercase hex digits, so 0x1F becomes 000000000000001F
        // and meets TryParse's exact-length check. All numbers use the invariant culture.
        var parts = new[]
        {
            Version,
            Seed.ToString("X16", CultureInfo.InvariantCulture),
            ((byte)Sex).ToString(CultureInfo.InvariantCulture),
            ((byte)Age).ToString(CultureInfo.InvariantCulture),
            Archetype.ToString(CultureInfo.InvariantCulture),
            HeightMillimeters.ToString(CultureInfo.InvariantCulture),
            Skin.ToString(CultureInfo.InvariantCulture),
            Face.ToString(CultureInfo.InvariantCulture),
            Iris.ToString(CultureInfo.InvariantCulture),
            HairStyle.ToString(CultureInfo.InvariantCulture),
            HairColour.ToString(CultureInfo.InvariantCulture),
            Beauty.ToString(CultureInfo.InvariantCulture),
        };
        return string.Join(separator, parts);
    }

    /// <summary>Throws `FormatException` on a visibly broken line – nothing guessed.</summary>
    public static CharacterDna Parse(string text)
    {
        if (!TryParse(text, out var parsed))
        {
            throw new FormatException("Not a DNA line: " + text);
        }

        return parsed;
    }

    public static bool TryParse(string? text, out CharacterDna dna)
    {
        dna = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Trimming allows surrounding whitespace. A minus sign inside a number would add a part
        // and fail the count of twelve, which is the version, the seed and ten numbers.
        var parts = text.Trim().Split('-');
        if (parts.Length != 12 || parts[0] != Version || parts[1].Length != 16
            || !ulong.TryParse(parts[1], System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                out var seed))
        {
            return false;
        }

        var values = new int[10];
        for (var index = 0; index < values.Length; index += 1)
        {
            var digits = parts[index + 2];
            // One to five digits keeps int.Parse within range, with 99999 as the largest. The loop
            // that follows accepts ASCII digits only, so a sign or inner space that int.Parse
            // would allow is refused.
            if (digits.Length == 0 || digits.Length > 5)
            {
                return false;
            }

            foreach (var character in digits)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }

            values[index] = int.Parse(digits, CultureInfo.InvariantCulture);
        }

        // Index 0 is sex, 1 is age, 2 is archetype, 3 is height, 4 to 8 are skin through hair
        // colour and 9 is beauty.
        if (values[0] > 1 || values[1] > 2)
        {
            return false;
        }

        // Height is checked against the same bounds as the constructor; every byte field must fit
        // in 0 to 255.
        if (values[2] > byte.MaxValue || values[3] < MinimumHeightMillimeters ||
            values[3] > MaximumHeightMillimeters)
        {
            return false;
        }

        for (var index = 4; index <= 8; index += 1)
        {
            if (values[index] > byte.MaxValue)
            {
                return false;
            }
        }

        if (values[9] > MaximumBeauty)
        {
            return false;
        }

        // Each range check above ensures the narrowing casts here keep the parsed value.
        dna = new CharacterDna(seed, (CharacterSex)(byte)values[0], (CharacterAge)(byte)values[1],
            (byte)values[2], (ushort)values[3], (byte)values[4], (byte)values[5], (byte)values[6],
            (byte)values[7], (byte)values[8], (byte)values[9]);
        return true;
    }

    public bool Equals(CharacterDna other)
    {
        // The set flag takes part, so two defaults compare equal with each other but with no
        // constructed value.
        return _set == other._set && Seed == other.Seed && Sex == other.Sex && Age == other.Age
            && Archetype == other.Archetype && HeightMillimeters == other.HeightMillimeters
            && Skin == other.Skin && Face == other.Face && Iris == other.Iris
            && HairStyle == other.HairStyle && HairColour == other.HairColour && Beauty == other.Beauty;
    }

    public override bool Equals(object? obj)
    {
        if (obj is CharacterDna other)
        {
            return Equals(other);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // HashCode.Combine takes at most eight values, so the twelve fields are grouped into
        // nested calls. Its results vary between processes, so the hash must not be stored.
        return HashCode.Combine(Seed, HashCode.Combine((int)Sex, (int)Age, Archetype, HeightMillimeters),
            HashCode.Combine(Skin, Face, Iris, HairStyle, HairColour, Beauty));
    }

    public static bool operator ==(CharacterDna left, CharacterDna right) => left.Equals(right);

    public static bool operator !=(CharacterDna left, CharacterDna right) => !left.Equals(right);
}
