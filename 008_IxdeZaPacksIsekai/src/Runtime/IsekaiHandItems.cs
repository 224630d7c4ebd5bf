/*
 * Maps carried-item keys to the way a character grips and stows them, to the resource folder
 * holding their model, and to the item each figure carries by default. Table is the list of hand
 * items. GameItems lets six item keys from other content reuse the grip, stow place, role and
 * folder of a matching Table entry. TryGet and ResourceFolder both resolve such items through
 * ModelFor, which matches exact strings. UsualFor is independent and chooses an item for a figure.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime;

public static class IsekaiHandItems
{
    public const string PrefabName = "Part";

    public static readonly ContentKey Spear = ContentKey.Parse("isekai:hand_item/spear");

    public static readonly ContentKey Staff = ContentKey.Parse("isekai:hand_item/staff");

    public static readonly ContentKey Hoe = ContentKey.Parse("isekai:hand_item/hoe");

    public static readonly ContentKey Hammer = ContentKey.Parse("isekai:hand_item/hammer");

    public static readonly ContentKey Scepter = ContentKey.Parse("isekai:hand_item/scepter");

    public static readonly ContentKey Scroll = ContentKey.Parse("isekai:hand_item/scroll");

    public static readonly ContentKey Basket = ContentKey.Parse("isekai:hand_item/basket");

    public static readonly ContentKey Bucket = ContentKey.Parse("isekai:hand_item/bucket");

    public static readonly ContentKey Pickaxe = ContentKey.Parse("isekai:hand_item/pickaxe");

    public static readonly ContentKey Axe = ContentKey.Parse("isekai:hand_item/axe");

    public static readonly ContentKey Sword = ContentKey.Parse("isekai:hand_item/sword");

    /// <summary>
    /// Bow and Arrow use item keys rather than hand_item keys, so TryGet finds them directly under
    /// those keys.
    /// </summary>
    public static readonly ContentKey Bow = ContentKey.Parse("isekai:item/wooden_bow");

    public static readonly ContentKey Arrow = ContentKey.Parse("isekai:item/iron_arrow");

    public static readonly ContentKey Shovel = ContentKey.Parse("isekai:hand_item/shovel");

    public static readonly ContentKey Mace = ContentKey.Parse("isekai:hand_item/mace");

    /// <summary>
    /// Entries are read in order: All yields them in this order, and lookups return the first
    /// match. Each folder name is appended to "IsekaiHandItems/" by ResourceFolder.
    /// </summary>
    private static readonly (CharacterHandItem Item, string Folder)[] Table =
    {
        (new CharacterHandItem(Spear, CharacterGrip.Diagonal, CharacterStowPlace.Shoulder, CharacterItemRole.Role), "Spear"),
        (new CharacterHandItem(Staff, CharacterGrip.Diagonal, CharacterStowPlace.Hand, CharacterItemRole.Role), "Staff"),
        (new CharacterHandItem(Hoe, CharacterGrip.Diagonal, CharacterStowPlace.Shoulder, CharacterItemRole.Working), "Hoe"),
        (new CharacterHandItem(Hammer, CharacterGrip.Upright, CharacterStowPlace.Belt, CharacterItemRole.Working), "Hammer"),
        (new CharacterHandItem(Scepter, CharacterGrip.Skyward, CharacterStowPlace.Hand, CharacterItemRole.Role), "Scepter"),
        (new CharacterHandItem(Scroll, CharacterGrip.Skyward, CharacterStowPlace.Belt, CharacterItemRole.Role), "Scroll"),
        (new CharacterHandItem(Basket, CharacterGrip.Carry, CharacterStowPlace.Hand, CharacterItemRole.Working), "Basket"),
        (new CharacterHandItem(Bucket, CharacterGrip.Carry, CharacterStowPlace.Hand, CharacterItemRole.Working), "Bucket"),
        (new CharacterHandItem(Pickaxe, CharacterGrip.Upright, CharacterStowPlace.Shoulder, CharacterItemRole.Working), "Pickaxe"),
        (new CharacterHandItem(Axe, CharacterGrip.Upright, CharacterStowPlace.Shoulder, CharacterItemRole.Working), "Axe"),
        (new CharacterHandItem(Sword, CharacterGrip.Upright, CharacterStowPlace.Belt, CharacterItemRole.Working), "Sword"),
        (new CharacterHandItem(Bow, CharacterGrip.Braced, CharacterStowPlace.Shoulder, CharacterItemRole.Working), "Bow"),
        (new CharacterHandItem(Arrow, CharacterGrip.Bundled, CharacterStowPlace.Hand, CharacterItemRole.Working), "Arrow"),
        (new CharacterHandItem(Shovel, CharacterGrip.Upright, CharacterStowPlace.Shoulder, CharacterItemRole.Working), "Shovel"),
        (new CharacterHandItem(Mace, CharacterGrip.Upright, CharacterStowPlace.Belt, CharacterItemRole.Working), "Mace")
    };

    /// <summary>
    /// Game item keys are stored as raw text and compared ordinally with ContentKey.Value. Each one
    /// points at a key that has a Table entry.
    /// </summary>
    private static readonly (string Game, ContentKey Isekai)[] GameItems = new (string, ContentKey)[6]
    {
        ("ixdeza:item/vp/worlds/earth/items/tools/pickaxe", Pickaxe),
        ("ixdeza:item/vp/worlds/earth/items/weapons/sword", Sword),
        ("ixdeza:item/vp/worlds/earth/items/tools/shovel", Shovel),
        ("ixdeza:item/vp/worlds/earth/items/tools/mace", Mace),
        ("isekai:item/hoe", Hoe),
        ("isekai:item/axe", Axe)
    };

    /// <summary>
    /// A linear scan with an exact, case-sensitive match. With no match it returns
    /// default(ContentKey), which callers test with IsValid.
    /// </summary>
    public static ContentKey ModelFor(ContentKey item)
    {
        foreach (var (text, key) in GameItems)
        {
            if (string.Equals(item.Value, text, System.StringComparison.Ordinal))
            {
                return key;
            }
        }

        return default(ContentKey);
    }

    /// <summary>
    /// Parses each stored string again on every enumeration.
    /// </summary>
    public static IEnumerable<(ContentKey Game, ContentKey Isekai)> GameItemModels()
    {
        foreach (var (text, isekai) in GameItems)
        {
            yield return (Game: ContentKey.Parse(text), Isekai: isekai);
        }
    }

    /// <summary>
    /// Yields the items in Table order, without their folder names.
    /// </summary>
    public static IEnumerable<CharacterHandItem> All()
    {
        (CharacterHandItem Item, string Folder)[] table = Table;
        for (int i = 0; i < table.Length; i++)
        {
            var (item, _) = table[i];
            yield return item;
        }
    }

    /// <summary>
    /// A direct Table match returns the stored item. Otherwise a mapped game item gets a new
    /// CharacterHandItem that keeps the caller's key but copies the grip, stow place and role of
    /// its Table entry. For example, the earth pickaxe key comes back as Upright, Shoulder, Working
    /// under its own key.
    /// </summary>
    public static bool TryGet(ContentKey key, out CharacterHandItem item)
    {
        (CharacterHandItem, string)[] table = Table;
        for (int i = 0; i < table.Length; i++)
        {
            var (candidate, _) = table[i];
            if (candidate.Key == key)
            {
                item = candidate;
                return true;
            }
        }

        // This second pass runs only for keys that are not Table entries themselves.
        ContentKey isekai = ModelFor(key);
        if (isekai.IsValid)
        {
            foreach (var (candidate, _) in Table)
            {
                if (candidate.Key == isekai)
                {
                    item = new CharacterHandItem(key, candidate.Grip, candidate.Stow, candidate.Role);
                    return true;
                }
            }
        }

        // Any key that neither matches a Table entry nor maps to one ends here with a default
        // item.
        item = default(CharacterHandItem);
        return false;
    }

    /// <summary>
    /// A mapped game item is first swapped for its Table key, so the earth sword gives
    /// "IsekaiHandItems/Sword". A key that is unknown after this swap gives null.
    /// </summary>
    public static string? ResourceFolder(ContentKey key)
    {
        ContentKey isekai = ModelFor(key);
        if (isekai.IsValid)
        {
            key = isekai;
        }

        foreach (var (item, folder) in Table)
        {
            if (item.Key == key)
            {
                return "IsekaiHandItems/" + folder;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks figures in order. FarmerWoman and Herbalist share Basket, and any other figure gets
    /// the default key. Pickaxe, Axe, Sword, Bow, Arrow, Shovel and Mace are never chosen here.
    /// </summary>
    public static ContentKey UsualFor(ContentKey character)
    {
        if (character == IsekaiFigures.Watchman)
        {
            return Spear;
        }

        if (character == IsekaiFigures.Elder)
        {
            return Staff;
        }

        if (character == IsekaiFigures.Farmer)
        {
            return Hoe;
        }

        if (character == IsekaiFigures.Smith)
        {
            return Hammer;
        }

        if (character == IsekaiFigures.King)
        {
            return Scepter;
        }

        if (character == IsekaiFigures.Herald)
        {
            return Scroll;
        }

        if (character == IsekaiFigures.FarmerWoman || character == IsekaiFigures.Herbalist)
        {
            return Basket;
        }

        if (character == IsekaiFigures.Maiden)
        {
            return Bucket;
        }

        return default(ContentKey);
    }
}
