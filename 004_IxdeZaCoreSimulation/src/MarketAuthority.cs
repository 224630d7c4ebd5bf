/*
 * Immutable carriers for market data: a per-commodity stock snapshot, a whole-market save
 * snapshot, a priced quote, and the outcome of a trade. Only the two snapshot constructors check
 * their input. They reject invalid keys, and the save snapshot also rejects a null commodity
 * sequence. Quotes and results store whatever the caller passes. MarketTradeResult.Fail rebuilds a
 * result from a quote, so a failed trade reports what was asked for without any post-trade market
 * figures. No pricing, stock or currency changes happen in this file.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class CommodityStockSnapshot
{
    public CommodityStockSnapshot(ContentKey itemKey, int currentStock, long lastReplenishTick)
    {
        // Only the item key is validated; stock and tick are stored as given, so zero or negative
        // stock is accepted here.
        if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
        ItemKey = itemKey;
        CurrentStock = currentStock;
        LastReplenishTick = lastReplenishTick;
    }

    public ContentKey ItemKey { get; }
    public int CurrentStock { get; }
    public long LastReplenishTick { get; }
}

public sealed class MarketSaveSnapshot
{
    public MarketSaveSnapshot(
        ContentKey marketKey,
        uint revision,
        long currency,
        long lastUpdatedTick,
        IEnumerable<CommodityStockSnapshot> commodities)
    {
        if (!marketKey.IsValid) throw new ArgumentException("Market key must be valid.", nameof(marketKey));
        // A null sequence is rejected, but an empty one is allowed and gives an empty Commodities
        // list; individual null entries are not filtered.
        if (commodities == null) throw new ArgumentNullException(nameof(commodities));

        MarketKey = marketKey;
        Revision = revision;
        Currency = currency;
        LastUpdatedTick = lastUpdatedTick;
        // Commodities exposes the array returned by AbilityRuntimeState.CopyToArray as a read-only
        // list.
        Commodities = AbilityRuntimeState.CopyToArray(commodities);
    }

    public ContentKey MarketKey { get; }
    public uint Revision { get; }
    public long Currency { get; }
    public long LastUpdatedTick { get; }
    public IReadOnlyList<CommodityStockSnapshot> Commodities { get; }
}

public readonly struct MarketQuote
{
    /// <summary>
    /// No validation and no derivation: TotalPrice is not computed from UnitPrice and Quantity
    /// here, so callers must supply consistent values.
    /// </summary>
    public MarketQuote(
        ulong quoteId,
        ContentKey marketKey,
        MarketTradeType tradeType,
        ContentKey itemKey,
        ContentHandle itemHandle,
        ushort quantity,
        long unitPrice,
        long totalPrice,
        uint marketRevision,
        long createdTick,
        long expiryTick)
    {
        QuoteId = quoteId;
        MarketKey = marketKey;
        TradeType = tradeType;
        ItemKey = itemKey;
        ItemHandle = itemHandle;
        Quantity = quantity;
        UnitPrice = unitPrice;
        TotalPrice = totalPrice;
        MarketRevision = marketRevision;
        CreatedTick = createdTick;
        ExpiryTick = expiryTick;
    }

    public ulong QuoteId { get; }
    public ContentKey MarketKey { get; }
    public MarketTradeType TradeType { get; }
    public ContentKey ItemKey { get; }
    public ContentHandle ItemHandle { get; }
    public ushort Quantity { get; }
    public long UnitPrice { get; }
    public long TotalPrice { get; }
    public uint MarketRevision { get; }
    public long CreatedTick { get; }
    public long ExpiryTick { get; }
}

public readonly struct MarketTradeResult
{
    /// <summary>
    /// Every field is supplied by the caller; the post-trade figures are only as accurate as the
    /// code that builds the result.
    /// </summary>
    public MarketTradeResult(
        MarketTradeStatus status,
        ContentKey marketKey,
        MarketTradeType tradeType,
        ContentKey itemKey,
        ushort quantity,
        long unitPrice,
        long totalPrice,
        uint postTradeRevision,
        long postTradeMarketCurrency,
        int postTradeMarketStock,
        long postTradePlayerCurrency)
    {
        Status = status;
        MarketKey = marketKey;
        TradeType = tradeType;
        ItemKey = itemKey;
        Quantity = quantity;
        UnitPrice = unitPrice;
        TotalPrice = totalPrice;
        PostTradeRevision = postTradeRevision;
        PostTradeMarketCurrency = postTradeMarketCurrency;
        PostTradeMarketStock = postTradeMarketStock;
        PostTradePlayerCurrency = postTradePlayerCurrency;
    }

    public MarketTradeStatus Status { get; }
    public ContentKey MarketKey { get; }
    public MarketTradeType TradeType { get; }
    public ContentKey ItemKey { get; }
    public ushort Quantity { get; }
    public long UnitPrice { get; }
    public long TotalPrice { get; }
    public uint PostTradeRevision { get; }
    public long PostTradeMarketCurrency { get; }
    public int PostTradeMarketStock { get; }
    public long PostTradePlayerCurrency { get; }

    /// <summary>
    /// Echoes the quote's market, item, quantity and prices, and reports the quote's MarketRevision
    /// as PostTradeRevision. Market currency and stock come back as zero, so on failure only
    /// PlayerCurrency carries a real value. For example, a quote for 5 units at 20 each yields
    /// TotalPrice 100, market figures 0 and the caller's player currency.
    /// </summary>
    public static MarketTradeResult Fail(
        MarketTradeStatus status,
        MarketQuote quote,
        long playerCurrency)
    {
        return new MarketTradeResult(
            status,
            quote.MarketKey,
            quote.TradeType,
            quote.ItemKey,
            quote.Quantity,
            quote.UnitPrice,
            quote.TotalPrice,
            quote.MarketRevision,
            0L,
            0,
            playerCurrency);
    }
}
