using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.UI;

/// <summary>
/// Detail-panel snapshot for a container screen (bench bag or wardrobe).
/// <c>WornOutfit</c> drives the wardrobe's Unequip row (null/empty when
/// nothing is worn). For a bench bag these carry their defaults and go
/// unused.
/// </summary>
public sealed class IxdeZaContainerUiSnapshot
{
    public IxdeZaContainerUiSnapshot(
        string title,
        bool isWardrobe,
        IReadOnlyList<IxdeZaBenchBagSlotView> slots,
        IReadOnlyList<bool> wearable,
        ContentKey wornOutfit,
        string wornOutfitName)
    {
        // Null titles and names become empty, so display code never sees null text.
        Title = title ?? string.Empty;
        IsWardrobe = isWardrobe;
        // Null lists become empty arrays, so readers can count and iterate without null checks.
        Slots = slots ?? Array.Empty<IxdeZaBenchBagSlotView>();
        Wearable = wearable ?? Array.Empty<bool>();
        // Stored unchanged; only strings and lists get defaults.
        WornOutfit = wornOutfit;
        WornOutfitName = wornOutfitName ?? string.Empty;
    }

    public string Title { get; }
    public bool IsWardrobe { get; }
    public IReadOnlyList<IxdeZaBenchBagSlotView> Slots { get; }
    public IReadOnlyList<bool> Wearable { get; }
    public ContentKey WornOutfit { get; }
    public string WornOutfitName { get; }
}
