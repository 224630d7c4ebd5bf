/*
 * Holds the fixed set of text strings the inventory panel shows, and checks them once at
 * construction so that no label is null, empty or whitespace-only. Callers either build an
 * instance from their own strings or read one of two built-in presets, and both presets go through
 * the same constructor and checks. An instance cannot change after construction, because every
 * property is get-only and is assigned only in the constructor.
 */
using UnityEngine;

namespace IxdeZa.UI;

/// <summary>
/// Localizable copy for the player inventory panel.
/// </summary>
public sealed class IxdeZaInventoryLabels
{
    /// <summary>
    /// The first twelve strings are required, and the last eleven fall back to English defaults
    /// when omitted, so a partial translation still yields a complete set. The catalog default,
    /// "Item catalog", is not the "Catalog" text that the English preset passes.
    /// </summary>
    public IxdeZaInventoryLabels(
        string title,
        string hotbarHint,
        string bagHint,
        string emptySlot,
        string emptySelection,
        string unavailable,
        string quantity,
        string hotbarSlot,
        string bagSlot,
        string selectedHotbar,
        string crafting,
        string close,
        string catalog = "Item catalog",
        string removeOne = "Remove 1",
        string removeStack = "Remove stack",
        string move = "Move / swap",
        string split = "Split",
        string destinationHint = "Choose a destination. ESC cancels.",
        string transferAccepted = "Item moved.",
        string transferRejected = "The item could not be moved.",
        string transferStale = "Inventory changed. Try again.",
        string transferCanceled = "Move canceled.",
        string gestures = "Drag: move  ·  Right button: halve  ·  Shift + press: send across")
    {
        // Arguments are checked in parameter order, so the exception names the first blank one.
        // For example, passing "  " for close while every other argument is filled throws an
        // ArgumentException whose ParamName is "close", and no instance is produced.
        Title = Require(title, nameof(title));
        HotbarHint = Require(hotbarHint, nameof(hotbarHint));
        BagHint = Require(bagHint, nameof(bagHint));
        EmptySlot = Require(emptySlot, nameof(emptySlot));
        EmptySelection = Require(emptySelection, nameof(emptySelection));
        Unavailable = Require(unavailable, nameof(unavailable));
        Quantity = Require(quantity, nameof(quantity));
        HotbarSlot = Require(hotbarSlot, nameof(hotbarSlot));
        BagSlot = Require(bagSlot, nameof(bagSlot));
        SelectedHotbar = Require(selectedHotbar, nameof(selectedHotbar));
        Crafting = Require(crafting, nameof(crafting));
        Close = Require(close, nameof(close));
        Catalog = Require(catalog, nameof(catalog));
        RemoveOne = Require(removeOne, nameof(removeOne));
        RemoveStack = Require(removeStack, nameof(removeStack));
        Move = Require(move, nameof(move));
        Split = Require(split, nameof(split));
        DestinationHint = Require(destinationHint, nameof(destinationHint));
        TransferAccepted = Require(transferAccepted, nameof(transferAccepted));
        TransferRejected = Require(transferRejected, nameof(transferRejected));
        TransferStale = Require(transferStale, nameof(transferStale));
        TransferCanceled = Require(transferCanceled, nameof(transferCanceled));
        Gestures = Require(gestures, nameof(gestures));
    }

    /// <summary>
    /// All twenty-three labels are read-only after construction, so a shared instance cannot have
    /// its text altered by any caller.
    /// </summary>
    public string Title { get; }
    public string HotbarHint { get; }
    public string BagHint { get; }
    public string EmptySlot { get; }
    public string EmptySelection { get; }
    public string Unavailable { get; }
    public string Quantity { get; }
    public string HotbarSlot { get; }
    public string BagSlot { get; }
    public string SelectedHotbar { get; }
    public string Crafting { get; }
    public string Close { get; }
    public string Catalog { get; }
    public string RemoveOne { get; }
    public string RemoveStack { get; }
    public string Move { get; }
    public string Split { get; }
    public string DestinationHint { get; }
    public string TransferAccepted { get; }
    public string TransferRejected { get; }
    public string TransferStale { get; }
    public string TransferCanceled { get; }
    public string Gestures { get; }

    /// <summary>
    /// Because the property is expression-bodied, every read builds and checks a fresh instance
    /// instead of returning a cached one, so two reads never give the same reference.
    /// </summary>
    public static IxdeZaInventoryLabels English => new(
        "Inventory", "Hotbar · slots 1–9", "Bag · slots 10–36",
        "Empty", "Point at or select an item to see it.",
        "Inventory data is not available yet.", "Quantity", "Hotbar slot", "Bag slot",
        "Active hotbar slot", "Hand crafting", "Close",
        catalog: "Catalog", removeOne: "Remove 1", removeStack: "Remove stack",
        move: "Move / swap", split: "Split", destinationHint: "Choose a destination. ESC cancels.",
        transferAccepted: "Item moved.", transferRejected: "The item could not be moved.",
        transferStale: "Inventory changed. Try again.", transferCanceled: "Move canceled.",
        gestures: "Drag: move  ·  Right button: halve  ·  Shift + press: send across");

    /// <summary>
    /// This preset is also rebuilt on every read, and all eleven optional strings are given
    /// explicitly, so no English default ends up in the Vietnamese set.
    /// </summary>
    public static IxdeZaInventoryLabels Vietnamese => new(
        "Túi đồ", "Thanh nhanh · ô 1–9", "Túi · ô 10–36",
        "Trống", "Trỏ vào hoặc chọn một món để xem chi tiết.",
        "Dữ liệu túi đồ chưa sẵn sàng.", "Số lượng", "Ô thanh nhanh", "Ô túi",
        "Ô thanh nhanh đang chọn", "Chế tạo tay", "Đóng",
        catalog: "Danh mục", removeOne: "Xóa 1", removeStack: "Xóa chồng",
        move: "Chuyển / đổi ô", split: "Chia", destinationHint: "Chọn ô đích. ESC để hủy.",
        transferAccepted: "Đã chuyển vật phẩm.", transferRejected: "Không thể chuyển vật phẩm.",
        transferStale: "Túi đồ đã thay đổi. Hãy thử lại.", transferCanceled: "Đã hủy chuyển vật phẩm.",
        gestures: "Kéo: chuyển  ·  Chuột phải: chia đôi  ·  Shift + bấm: chuyển túi / thanh nhanh");

    /// <summary>
    /// Returns the value unchanged when it contains at least one non-whitespace character, and
    /// otherwise throws with parameterName so the exception points at the offending constructor
    /// argument.
    /// </summary>
    private static string Require(string value, string parameterName)
    {
        // Null, "" and strings made only of spaces, tabs or line breaks all fail this test.
        if (string.IsNullOrWhiteSpace(value))
            throw new System.ArgumentException("Inventory labels cannot be blank.", parameterName);
        return value;
    }
}
