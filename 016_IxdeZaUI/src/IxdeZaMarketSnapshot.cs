/*
 * Carries a market's state to the UI and the buy or sell request sent back. The snapshot holds
 * market and player currency, a revision number and a read-only list of commodities. Each
 * commodity has stock, buy and sell prices and the player's own count. A trade action records the
 * revision and unit price the player saw, alongside the item and the quantity.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.UI;

public readonly struct IxdeZaMarketCommodityUiSnapshot
{
    public IxdeZaMarketCommodityUiSnapshot(
        ContentKey itemKey,
        ContentKey nameKey,
        int currentStock,
        long buyPrice,
        long sellPrice,
        int playerInventoryCount)
    {
        // Only the item key is checked; stock, both prices and the player's count are stored as
        // given.
        if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
        ItemKey = itemKey;
        NameKey = nameKey;
        CurrentStock = currentStock;
        BuyPrice = buyPrice;
        SellPrice = sellPrice;
        PlayerInventoryCount = playerInventoryCount;
    }

    public ContentKey ItemKey { get; }
    public ContentKey NameKey { get; }
    public int CurrentStock { get; }
    public long BuyPrice { get; }
    public long SellPrice { get; }
    public int PlayerInventoryCount { get; }
}

public sealed class IxdeZaMarketSnapshot
{
    /// <summary>
    /// Null commodities throw here before CopyToArray is reached; the commission and map snapshots
    /// make no such check of their own.
    /// </summary>
    public IxdeZaMarketSnapshot(
        ContentKey marketKey,
        ContentKey nameKey,
        uint revision,
        long marketCurrency,
        long playerCurrency,
        IEnumerable<IxdeZaMarketCommodityUiSnapshot> commodities,
        bool isPending = false)
    {
        if (!marketKey.IsValid) throw new ArgumentException("Market key must be valid.", nameof(marketKey));
        if (commodities is null) throw new ArgumentNullException(nameof(commodities));
        MarketKey = marketKey;
        NameKey = nameKey;
        Revision = revision;
        MarketCurrency = marketCurrency;
        PlayerCurrency = playerCurrency;
        Commodities = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(commodities));
        IsPending = isPending;
    }

    public ContentKey MarketKey { get; }
    public ContentKey NameKey { get; }
    public uint Revision { get; }
    public long MarketCurrency { get; }
    public long PlayerCurrency { get; }
    public IReadOnlyList<IxdeZaMarketCommodityUiSnapshot> Commodities { get; }
    public bool IsPending { get; }
}

public readonly struct IxdeZaMarketTradeAction
{
    /// <summary>
    /// Both keys must be valid. Quantity is a ushort, so 1 to 65535 units are accepted and zero
    /// throws. The expected revision and unit price are stored unchecked.
    /// </summary>
    public IxdeZaMarketTradeAction(
        ContentKey marketKey,
        MarketTradeType tradeType,
        ContentKey itemKey,
        ushort quantity,
        uint expectedRevision,
        long expectedUnitPrice)
    {
        if (!marketKey.IsValid) throw new ArgumentException("Market key must be valid.", nameof(marketKey));
        if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
        if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        MarketKey = marketKey;
        TradeType = tradeType;
        ItemKey = itemKey;
        Quantity = quantity;
        ExpectedRevision = expectedRevision;
        ExpectedUnitPrice = expectedUnitPrice;
    }

    public ContentKey MarketKey { get; }
    public MarketTradeType TradeType { get; }
    public ContentKey ItemKey { get; }
    public ushort Quantity { get; }
    public uint ExpectedRevision { get; }
    public long ExpectedUnitPrice { get; }

    /// <summary>
    /// Buy and Sell differ only in the trade type they pass, so both go through the constructor's
    /// checks.
    /// </summary>
    public static IxdeZaMarketTradeAction Buy(
        ContentKey marketKey,
        ContentKey itemKey,
        ushort quantity,
        uint expectedRevision,
        long expectedUnitPrice) =>
        new(marketKey, MarketTradeType.Buy, itemKey, quantity, expectedRevision, expectedUnitPrice);

    public static IxdeZaMarketTradeAction Sell(
        ContentKey marketKey,
        ContentKey itemKey,
        ushort quantity,
        uint expectedRevision,
        long expectedUnitPrice) =>
        new(marketKey, MarketTradeType.Sell, itemKey, quantity, expectedRevision, expectedUnitPrice);
}
