using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The worn accessories: each one's slot, price, names and what it does
/// to its wearer.
/// </summary>
public static class IsekaiAccessoryContent
{
    /// <summary>What the charm answers to.</summary>
    public enum Effect : byte
    {
        LongBreath = 1, Swiftness, PoisonWard, BleedWard, SoftFall, SteadyMind,
        // Other names callers use for the same effects.
        DeepLungs = LongBreath, WalkSpeed = Swiftness, WardPoison = PoisonWard, WardBleed = BleedWard, SoftPaws = SoftFall, WardStun = SteadyMind,
    }

    /// <summary>Wind-step: +8% pace.</summary>
    public const int SwiftnessPermille = 1080;

    /// <summary>
    /// One accessory. The item key is "isekai:item/" plus the name, and the same name is used as
    /// the icon name.
    /// </summary>
    public readonly struct Piece
    {
        public Piece(string name, EquipmentWearKind kind, Effect effect, int price, string vietnamese, string english, string vietnameseNote, string englishNote)
        { Item = ContentKey.Parse("isekai:item/" + name); IconName = name; Kind = kind; Does = effect; Price = price; Vietnamese = vietnamese; English = english; VietnameseNote = vietnameseNote; EnglishNote = englishNote; }
        public ContentKey Item { get; }
        public string IconName { get; }
        public EquipmentWearKind Kind { get; }
        public Effect Does { get; }
        public int Price { get; }
        public string Vietnamese { get; }
        public string English { get; }
        public string VietnameseNote { get; }
        public string EnglishNote { get; }
    }

    /// <summary>
    /// TryGetPiece returns the first match, so a repeated item key here would hide the later entry.
    /// Items keeps this order.
    /// </summary>
    public static IReadOnlyList<Piece> Pieces { get; } = new[]
    {
        new Piece("water_jade_ring", EquipmentWearKind.Ring, Effect.LongBreath, 60,
            "Nhẫn ngọc thủy", "Water jade ring", "Thở dưới nước lâu gấp đôi.", "Breath under water lasts twice as long."),
        new Piece("wind_step_ring", EquipmentWearKind.Ring, Effect.Swiftness, 80,
            "Nhẫn phong hành", "Wind-step ring", "Đi, chạy và bơi nhanh hơn 8%.", "Walk, run and swim 8% faster."),
        new Piece("antidote_pendant", EquipmentWearKind.Neck, Effect.PoisonWard, 70,
            "Dây chuyền giải độc", "Antidote pendant", "Bị trúng độc và buồn nôn ít hơn một nửa.", "Poison and nausea take half as often."),
        new Piece("tanned_leather_belt", EquipmentWearKind.Belt, Effect.BleedWard, 50,
            "Đai da thuộc", "Tanned leather belt", "Bị chảy máu ít hơn một nửa.", "Deep bleeding takes half as often."),
        new Piece("feather_charm", EquipmentWearKind.Charm, Effect.SoftFall, 55,
            "Bùa lông vũ", "Feather charm", "Ngã đau bằng một nửa.", "Falls hurt half as much."),
        new Piece("calm_mind_charm", EquipmentWearKind.Charm, Effect.SteadyMind, 55,
            "Bùa tĩnh tâm", "Calm mind charm", "Bị choáng ít hơn một nửa.", "Stuns take half as often."),
    };

    /// <summary>The six item keys most code needs to recognise an accessory.</summary>
    public static IReadOnlyList<ContentKey> Items { get; } = CollectItems();

    /// <summary>
    /// Reads Pieces during static initialisation. This works only because Pieces is declared above
    /// Items, and static initialisers run in textual order.
    /// </summary>
    private static ContentKey[] CollectItems()
    {
        var items = new ContentKey[Pieces.Count];
        for (int i = 0; i < items.Length; i++) items[i] = Pieces[i].Item;
        return items;
    }

    public static bool TryGetPiece(ContentKey item, out Piece piece)
    {
        // An invalid key never matches. Otherwise this is a linear scan over the list.
        if (item.IsValid)
            foreach (Piece candidate in Pieces)
                if (candidate.Item == item) { piece = candidate; return true; }
        piece = default;
        return false;
    }

    /// <summary>
    /// Where an item is worn: wearable clothing goes in the outfit slot,
    /// accessories use their own kind, anything else (including every
    /// ordinary item) is not wearable at all.
    /// </summary>
    public static EquipmentWearKind WearKindOf(ContentKey item)
    {
        // The outfit check comes first, so an item that is both wearable clothing and a listed
        // piece reports Outfit.
        if (IsekaiFurnitureContent.IsWearable(item)) return EquipmentWearKind.Outfit;
        return TryGetPiece(item, out var piece) ? piece.Kind : EquipmentWearKind.None;
    }

    /// <summary>The slot's name, for the note that tells the player where it goes on.</summary>
    public static string SlotName(EquipmentWearKind kind, bool vietnamese) => kind switch
    {
        EquipmentWearKind.Outfit => vietnamese ? "Trang phục" : "Outfit",
        EquipmentWearKind.Neck => vietnamese ? "Dây chuyền" : "Neck",
        EquipmentWearKind.Belt => vietnamese ? "Thắt lưng" : "Belt",
        EquipmentWearKind.Ring => vietnamese ? "Nhẫn" : "Ring",
        EquipmentWearKind.Charm => vietnamese ? "Bùa" : "Charm",
        _ => string.Empty,
    };

    /// <summary>
    /// The wearing note: where the item goes and what it does to its wearer.
    /// </summary>
    public static string WearLine(ContentKey item, bool vietnamese)
    {
        EquipmentWearKind kind = WearKindOf(item);
        // An item that is not wearable gets an empty note, not a slot line.
        if (kind == EquipmentWearKind.None) return string.Empty;
        // For example, "Worn in the ring slot" or "Đeo ở ô nhẫn". The English form alone appends "
        // slot".
        string slot = (vietnamese ? "Đeo ở ô " : "Worn in the ") + SlotName(kind, vietnamese).ToLowerInvariant() + (vietnamese ? "" : " slot");
        // Outfit replaces the built text with its own wording, which already ends in a full stop.
        if (kind == EquipmentWearKind.Outfit) slot = vietnamese ? "Mặc ở ô trang phục." : "Worn in the outfit slot.";
        else slot += ".";
        // Clothing has no Piece, so its note stops at the slot line.
        if (!TryGetPiece(item, out Piece piece)) return slot;
        // For example, "Worn in the ring slot.\nWhile worn: Walk, run and swim 8% faster."
        return slot + (vietnamese ? "\nKhi đeo: " + piece.VietnameseNote : "\nWhile worn: " + piece.EnglishNote);
    }

    /// <summary>Whether any worn accessory does the thing.</summary>
    public static bool AnyDoes(IEnumerable<ContentKey> worn, Effect effect)
    {
        // A null list means nothing is worn.
        if (worn == null) return false;
        foreach (ContentKey item in worn)
            if (TryGetPiece(item, out Piece piece) && piece.Does == effect) return true;
        return false;
    }
}
