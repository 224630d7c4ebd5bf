namespace IxdeZa.Core.Content;

/// <summary>One thing a person carries in their hand. An empty <see cref="Key"/> is an empty hand, not a mistake.</summary>
public readonly struct CharacterHandItem : IEquatable<CharacterHandItem>
{
    /// <summary>
    /// The constructor refuses an empty key, so the empty hand the summary names is only the
    /// struct's default value.
    /// </summary>
    public CharacterHandItem(ContentKey key, CharacterGrip grip, CharacterStowPlace stow = CharacterStowPlace.None, CharacterItemRole role = CharacterItemRole.WorkTool)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("A hand item needs its key.", nameof(key));
        }
        Key = key;
        Grip = grip;
        Stow = stow;
        Role = role;
    }

    public ContentKey Key { get; }
    public CharacterGrip Grip { get; }
    public CharacterStowPlace Stow { get; }
    public CharacterItemRole Role { get; }

    public bool IsValid => Key.IsValid;

    public bool Equals(CharacterHandItem other)
        => Key.Equals(other.Key) && Grip == other.Grip && Stow == other.Stow && Role == other.Role;

    public override bool Equals(object? obj) => obj is CharacterHandItem other && Equals(other);

    /// <summary>
    /// Hashes the same four fields Equals compares, so equal items hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, (int)Grip, (int)Stow, (int)Role);
}

/// <summary>
/// What a person wears and carries. This is what makes a population readable from across a yard (MIGRATION §5.3.4):
/// the outfit's pack key feeds the clothing hue, and what is in the hands decides the silhouette and how the arms hang.
/// </summary>
public sealed class CharacterLoadout : IEquatable<CharacterLoadout>
{
    /// <summary>
    /// Every slot holds the default, empty key.
    /// </summary>
    public static readonly CharacterLoadout Empty = new();

    /// <summary>
    /// Nothing is validated here; a default key means that slot is empty.
    /// </summary>
    public CharacterLoadout(ContentKey outfit = default, ContentKey headWear = default, ContentKey mainHand = default, ContentKey offHand = default)
    {
        Outfit = outfit;
        HeadWear = headWear;
        MainHand = mainHand;
        OffHand = offHand;
    }

    public ContentKey Outfit { get; }
    public ContentKey HeadWear { get; }
    public ContentKey MainHand { get; }
    public ContentKey OffHand { get; }

    public bool IsEmpty => !Outfit.IsValid && !HeadWear.IsValid && !MainHand.IsValid && !OffHand.IsValid;

    /// <summary>
    /// Each With method returns a new loadout and leaves this one as it was.
    /// </summary>
    public CharacterLoadout WithOutfit(ContentKey outfit) => new(outfit, HeadWear, MainHand, OffHand);

    public CharacterLoadout WithHeadWear(ContentKey headWear) => new(Outfit, headWear, MainHand, OffHand);

    public CharacterLoadout WithMainHand(ContentKey mainHand) => new(Outfit, HeadWear, mainHand, OffHand);

    public CharacterLoadout WithOffHand(ContentKey offHand) => new(Outfit, HeadWear, MainHand, offHand);

    /// <summary>
    /// Value equality, so a freshly built all-empty loadout equals Empty.
    /// </summary>
    public bool Equals(CharacterLoadout? other)
        => other is not null && Outfit.Equals(other.Outfit) && HeadWear.Equals(other.HeadWear)
            && MainHand.Equals(other.MainHand) && OffHand.Equals(other.OffHand);

    public override bool Equals(object? obj) => Equals(obj as CharacterLoadout);

    public override int GetHashCode() => HashCode.Combine(Outfit, HeadWear, MainHand, OffHand);
}
