/*
 * Holds the live stock and currency of every market the pack set declares, seeded from the pack's
 * initial values. Prices come from the pack definitions and a stock level the caller passes in. A
 * trade checks a quote against live state and commits the player's inventory before any market
 * number changes. Trades, transfers, time advancement, the setters and restores all pass through
 * one mutation gate: the trade, setter and restore paths throw while mutations are reserved, and
 * transfers and time advancement return quietly. Each trade or transfer bumps the market revision,
 * which invalidates outstanding quotes. CaptureAll and RestoreAll round-trip the state with keys
 * in ordinal order.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Authoritative shared market state manager managing dynamic stock and currency levels across all settlement regions.
/// </summary>
public sealed partial class SettlementMarketAuthority
{
    /// <summary>
    /// Upper bound on the elapsed ticks one AdvanceTime pass applies to a market, so a market idle
    /// for longer recovers as if only this many ticks had passed.
    /// </summary>
    private const long MaxCatchUpTicks = 100000L;
    /// <summary>
    /// Bounds of the demand factor in permille, so a buy price stays between half and two and a
    /// half times the base price, before the floor of 1.
    /// </summary>
    private const long MinPricePermille = 500L;
    private const long MaxPricePermille = 2500L;

    /// <summary>
    /// Frozen definitions used both for seeding and for per-call lookups of base prices, targets,
    /// rates and maximums.
    /// </summary>
    private readonly ActiveWorldPackSet _packSet;
    private ulong _nextQuoteId;
    /// <summary>
    /// Single gate shared by every mutating member; while a reservation is held, new mutations are
    /// refused.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();

    /// <summary>
    /// Live state keyed by market content key; entries are created only during construction, so
    /// restores and mutations never add markets.
    /// </summary>
    private readonly Dictionary<ContentKey, MutableMarketState> _markets = new();

    public SettlementMarketAuthority(ActiveWorldPackSet packSet)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        InitializeFromPackSet();
    }

    public int MarketCount => _markets.Count;
    /// <summary>
    /// Compares by reference, so a different pack set with identical contents reports false.
    /// </summary>
    public bool IsBoundTo(ActiveWorldPackSet pack) => ReferenceEquals(_packSet, pack);

    public bool TryReserveMutations(out IDisposable reservation) => _mutations.TryReserve(out reservation);

    public bool TryBeginMutation(out IDisposable admission) => _mutations.TryBeginMutation(out admission);

    /// <summary>
    /// Entered by the throwing mutators; callers dispose the returned scope with using so the gate
    /// is released even when they return early.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterMutation()
    {
        var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            throw new InvalidOperationException("Market mutations are reserved; retry after admission opens.");
        }
        return scope;
    }

    /// <summary>
    /// Initializes market records from the frozen pack set definition.
    /// </summary>
    private void InitializeFromPackSet()
    {
        // Only called from the constructor, where the map is already empty.
        _markets.Clear();
        foreach (var m in _packSet.Markets)
        {
            var stocks = new Dictionary<ContentKey, CommodityStockRecord>();
            foreach (var commKvp in m.Commodities)
            {
                // The live map is keyed by the declaration's content key, while the record keeps
                // the handle; trades later match quote.ItemKey against this map and
                // quote.ItemHandle against the definition.
                var key = _packSet.Content.GetDeclaration(commKvp.Key).Key;
                stocks[key] = new CommodityStockRecord(key, commKvp.Key, commKvp.Value.InitialStock);
            }

            // Revision and last-updated tick start at 0, so the first AdvanceTime measures elapsed
            // time from tick 0.
            _markets[m.Key] = new MutableMarketState(m.Key, m.Market, revision: 0, m.InitialCurrency, lastUpdatedTick: 0, stocks);
        }
    }

    /// <summary>
    /// An unknown market yields 0, which is indistinguishable from a real revision of 0.
    /// </summary>
    public uint GetMarketRevision(ContentKey marketKey)
    {
        return _markets.TryGetValue(marketKey, out var m) ? m.Revision : 0;
    }

    public long GetMarketCurrency(ContentKey marketKey)
    {
        return _markets.TryGetValue(marketKey, out var m) ? m.Currency : 0;
    }

    /// <summary>
    /// Returns 0 for an unknown market or commodity as well as for a genuinely empty stock.
    /// </summary>
    public int GetMarketStock(ContentKey marketKey, ContentKey itemKey)
    {
        return _markets.TryGetValue(marketKey, out var m) && m.Commodities.TryGetValue(itemKey, out var c) ? c.CurrentStock : 0;
    }

    public void SetMarketCurrency(ContentKey marketKey, long currency)
    {
        using var _ = EnterMutation();
        if (_markets.TryGetValue(marketKey, out var m))
        {
            // Negative values clamp to 0, but MaxCurrency is not applied and the revision is not
            // bumped; an unknown market is ignored.
            m.Currency = Math.Max(0L, currency);
        }
    }

    public void SetMarketStock(ContentKey marketKey, ContentKey itemKey, int stock)
    {
        using var _ = EnterMutation();
        if (_markets.TryGetValue(marketKey, out var m) && m.Commodities.TryGetValue(itemKey, out var c))
        {
            // Negative stock clamps to 0; MaxStock is not applied here and quotes stay valid
            // because the revision is unchanged.
            c.CurrentStock = Math.Max(0, stock);
        }
    }

    /// <summary>
    /// Computes dynamic supply-and-demand item unit value using fixed-point arithmetic scaling:
    /// Price = BasePrice * clamp(1000 * TargetStock / max(1, CurrentStock), 500, 2500) / 1000.
    /// </summary>
    public long CalculateUnitPrice(ContentKey marketKey, ContentKey itemKey, MarketTradeType tradeType, int currentStock)
    {
        // Uses the caller's currentStock, not the live stock, and returns 0 when the market or
        // commodity is not in the pack definitions.
        if (!_packSet.TryGetMarket(marketKey, out var m)) return 0;
        if (!_packSet.Content.TryResolve(itemKey, out var handle) ||
            !m.Commodities.TryGetValue(handle, out var c)) return 0;

        // Example: target 100 and stock 80 give 1000*100/80 = 1250; stock 0 is treated as 1 and
        // gives 100000, which clamps to 2500; stock 400 gives 250, which clamps to 500.
        long demandFactor = Math.Clamp(1000L * c.TargetStock / Math.Max(1L, currentStock), MinPricePermille, MaxPricePermille);
        // With base price 40 and factor 1250, the price is 40*1250/1000 = 50; integer division
        // rounds down, and the floor keeps cheap items at 1 or more.
        long marketPrice = Math.Max(1L, (c.BasePrice * demandFactor) / 1000L);

        if (tradeType == MarketTradeType.Buy)
        {
            return marketPrice;
        }

        // Sell price: apply integer spread parameter
        long sellPrice = (marketPrice * (1000L - c.PriceSpreadPermille)) / 1000L;
        sellPrice = Math.Max(1L, sellPrice);
        // Keeps the sell price below the buy price even when the spread is zero or negative; when
        // the market price is 1, both prices stay at 1.
        if (sellPrice >= marketPrice)
        {
            sellPrice = Math.Max(1L, marketPrice - 1L);
        }

        return sellPrice;
    }

    /// <summary>
    /// Executes authoritative market trade settlement atomically.
    /// Performs checked stock mutations, balances currency, and raises trade revision.
    /// </summary>
    public bool TryExecuteTrade(
        EntityId actor,
        MarketQuote quote,
        long currentTick,
        ref long playerCurrency,
        InventoryStore inventoryStore,
        out MarketTradeResult result)
    {
        // The gate is entered before the null check, so a reserved authority throws
        // InvalidOperationException even when the store is null.
        using var _ = EnterMutation();
        if (inventoryStore is null) throw new ArgumentNullException(nameof(inventoryStore));
        // A quote whose key and handle don't both match the same tradeable commodity fails as
        // ItemNotTraded.
        if (!_markets.TryGetValue(quote.MarketKey, out var market) ||
            !_packSet.TryGetMarket(quote.MarketKey, out var def) ||
            !market.Commodities.TryGetValue(quote.ItemKey, out var stock) ||
            !def.Commodities.TryGetValue(quote.ItemHandle, out var defCommodity))
        {
            result = MarketTradeResult.Fail(MarketTradeStatus.ItemNotTraded, quote, playerCurrency);
            return false;
        }

        // Expiry is inclusive: a trade on exactly ExpiryTick still goes through.
        if (currentTick > quote.ExpiryTick)
        {
            result = MarketTradeResult.Fail(MarketTradeStatus.QuoteExpired, quote, playerCurrency);
            return false;
        }

        // Any committed trade or transfer on this market since the quote was issued makes the
        // quote stale.
        if (market.Revision != quote.MarketRevision)
        {
            result = MarketTradeResult.Fail(MarketTradeStatus.StaleQuote, quote, playerCurrency);
            return false;
        }

        // Verify trading resources
        if (quote.TradeType == MarketTradeType.Buy)
        {
            if (stock.CurrentStock < quote.Quantity)
            {
                result = MarketTradeResult.Fail(MarketTradeStatus.InsufficientMarketStock, quote, playerCurrency);
                return false;
            }
            if (playerCurrency < quote.TotalPrice)
            {
                result = MarketTradeResult.Fail(MarketTradeStatus.InsufficientPlayerCurrency, quote, playerCurrency);
                return false;
            }
        }
        else // Sell
        {
            // Capacity for a sale is checked against the definition's MaxStock, not the target
            // stock.
            if (market.Currency < quote.TotalPrice)
            {
                result = MarketTradeResult.Fail(MarketTradeStatus.InsufficientMarketCurrency, quote, playerCurrency);
                return false;
            }
            if (stock.CurrentStock + quote.Quantity > defCommodity.MaxStock)
            {
                result = MarketTradeResult.Fail(MarketTradeStatus.MarketCapacityExceeded, quote, playerCurrency);
                return false;
            }
        }

        // Validate inventory state changes atomically
        if (!inventoryStore.TryGetSnapshot(actor, out var snap))
        {
            result = MarketTradeResult.Fail(MarketTradeStatus.InventoryCommitFailed, quote, playerCurrency);
            return false;
        }

        bool commitOk;
        InventorySnapshot committed;
        InventoryMutationError err;
        if (quote.TradeType == MarketTradeType.Buy)
        {
            commitOk = inventoryStore.TryAdd(actor, snap.Revision, new ItemStack(quote.ItemHandle, quote.Quantity), 999, out committed, out err);
        }
        else
        {
            commitOk = inventoryStore.TryExchange(actor, snap.Revision, [new ItemStack(quote.ItemHandle, quote.Quantity)], ItemStack.Empty, 1, out committed, out err);
        }

        // A failed commit on a sale is reported as the player lacking the item.
        if (!commitOk)
        {
            var failure = quote.TradeType == MarketTradeType.Buy
                ? MarketTradeStatus.InventoryCommitFailed
                : MarketTradeStatus.InsufficientPlayerStock;
            result = MarketTradeResult.Fail(failure, quote, playerCurrency);
            return false;
        }

        // State commit symmetric adjustments
        if (quote.TradeType == MarketTradeType.Buy)
        {
            // Market currency is capped at MaxCurrency, so the part of a payment above the cap is
            // not kept by the market, while the player still pays in full.
            playerCurrency -= quote.TotalPrice;
            market.Currency = Math.Min(def.MaxCurrency, market.Currency + quote.TotalPrice);
            stock.CurrentStock -= quote.Quantity;
        }
        else
        {
            playerCurrency += quote.TotalPrice;
            // The earlier currency check keeps market currency from going negative; the trade does
            // not update LastUpdatedTick.
            market.Currency -= quote.TotalPrice;
            stock.CurrentStock += quote.Quantity;
        }

        // Advance market trade revision strictly
        market.Revision = NextRevision(market.Revision);

        // Reports the post-trade revision, currency and stock, plus the player's new balance.
        result = new MarketTradeResult(
            MarketTradeStatus.Success,
            quote.MarketKey,
            quote.TradeType,
            quote.ItemKey,
            quote.Quantity,
            quote.UnitPrice,
            quote.TotalPrice,
            market.Revision,
            market.Currency,
            stock.CurrentStock,
            playerCurrency);
        return true;
    }

    /// <summary>
    /// Transfers commodity stock between two settlement markets, bounded by the source reserve and
    /// the destination capacity, and computes the tariff owed on the transferred value.
    /// </summary>
    public bool TryTransferCommodity(
        ContentKey sourceMarketKey,
        ContentKey destinationMarketKey,
        ContentKey itemKey,
        int requestedQuantity,
        ushort tariffPermille,
        long currentTick,
        out int actualTransferred,
        out long tariffCollected,
        int minSourceReserve = 0)
    {
        // Outputs are zeroed first so every false return reports nothing transferred and no
        // tariff.
        actualTransferred = 0;
        tariffCollected = 0;

        // Unlike the trade path, a reserved gate makes this return false instead of throwing.
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            return false;
        }

        if (requestedQuantity <= 0) return false;
        if (sourceMarketKey == destinationMarketKey) return false;

        // Capacity and base price come from the destination definition; the source only needs a
        // live stock record for the item.
        if (!_markets.TryGetValue(sourceMarketKey, out var source) ||
            !_markets.TryGetValue(destinationMarketKey, out var dest) ||
            !_packSet.TryGetMarket(destinationMarketKey, out var destDef) ||
            !_packSet.Content.TryResolve(itemKey, out var handle) ||
            !source.Commodities.TryGetValue(itemKey, out var srcStock) ||
            !dest.Commodities.TryGetValue(itemKey, out var dstStock) ||
            !destDef.Commodities.TryGetValue(handle, out var destCommodity))
        {
            return false;
        }

        // Example: source stock 30, reserve 10, request 50, destination max 100 holding 90: supply
        // 20, capacity 10, so 10 units move.
        int availableSupply = Math.Max(0, srcStock.CurrentStock - minSourceReserve);
        if (availableSupply <= 0) return false;

        int availableCapacity = Math.Max(0, destCommodity.MaxStock - dstStock.CurrentStock);
        if (availableCapacity <= 0) return false;

        int transferable = Math.Min(requestedQuantity, Math.Min(availableSupply, availableCapacity));
        if (transferable <= 0) return false;

        // Tariff example: base price 40 times 10 units is 400, and 50 permille of that is 20; the
        // tariff is only computed and returned, and no market currency changes.
        long transferValue = ((long)destCommodity.BasePrice) * transferable;
        tariffCollected = (transferValue * tariffPermille) / 1000L;

        srcStock.CurrentStock -= transferable;
        dstStock.CurrentStock += transferable;

        // Both revisions advance, so quotes against either market go stale.
        source.Revision = NextRevision(source.Revision);
        dest.Revision = NextRevision(dest.Revision);
        // Stamping the current tick means the next AdvanceTime measures elapsed time from this
        // transfer, so no replenishment is applied for time before it.
        source.LastUpdatedTick = currentTick;
        dest.LastUpdatedTick = currentTick;

        actualTransferred = transferable;
        return true;
    }

    /// <summary>
    /// Advances market replenishment state over elapsed ticks deterministically.
    /// Elapsed time per market is capped at MaxCatchUpTicks.
    /// If a RegionalSimulationTierAuthority is supplied, zones it does not simulate this tick are skipped.
    /// </summary>
    public void AdvanceTime(long currentTick, RegionalSimulationTierAuthority? tierAuthority = null)
    {
        // A reserved gate skips the whole pass without error.
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            return;
        }

        foreach (var kvp in _markets)
        {
            // Skipped zones keep their old LastUpdatedTick, so their elapsed time builds up for
            // the next simulated tick, subject to the catch-up cap.
            if (tierAuthority is not null && !tierAuthority.ShouldSimulateZone(kvp.Key, currentTick, out _))
            {
                continue;
            }

            var market = kvp.Value;
            if (!_packSet.TryGetMarket(kvp.Key, out var mDef)) continue;

            // A tick at or before the last update does nothing, so repeated calls for the same
            // tick are harmless.
            long dt = currentTick - market.LastUpdatedTick;
            if (dt <= 0) continue;

            long catchupDt = Math.Min(dt, MaxCatchUpTicks);

            // Linear recovery of currency toward target
            long recover = (mDef.CurrencyReplenishRatePerThousandTicks * catchupDt) / 1000L;
            if (market.Currency < mDef.TargetCurrency)
            {
                // Moves toward the target without overshooting it, from either side.
                market.Currency = Math.Min(mDef.TargetCurrency, market.Currency + Math.Max(1L, recover));
            }
            else if (market.Currency > mDef.TargetCurrency)
            {
                market.Currency = Math.Max(mDef.TargetCurrency, market.Currency - Math.Max(1L, recover));
            }
            // Also pulls currency that was raised above MaxCurrency by a restore or an oversized
            // target back into range.
            market.Currency = Math.Clamp(market.Currency, 0L, mDef.MaxCurrency);

            // Commodity replenishment toward targets
            foreach (var c in market.Commodities)
            {
                var stock = c.Value;
                // The definition is looked up by handle, because the live map is keyed by content
                // key.
                if (!mDef.Commodities.TryGetValue(stock.ItemHandle, out var def)) continue;

                // Same linear rule as currency: at least one unit per pass toward the target,
                // never past it, then clamped to 0 and MaxStock.
                long replenish = (def.ReplenishRatePerThousandTicks * catchupDt) / 1000L;
                if (stock.CurrentStock < def.TargetStock)
                {
                    stock.CurrentStock = (int)Math.Min(def.TargetStock, stock.CurrentStock + Math.Max(1L, replenish));
                }
                else if (stock.CurrentStock > def.TargetStock)
                {
                    stock.CurrentStock = (int)Math.Max(def.TargetStock, stock.CurrentStock - Math.Max(1L, replenish));
                }
                stock.CurrentStock = Math.Clamp(stock.CurrentStock, 0, def.MaxStock);
                // Stamped even when the stock did not change.
                stock.LastReplenishTick = currentTick;
            }

            market.LastUpdatedTick = currentTick;
        }
    }

    /// <summary>
    /// Captures deterministic ordinal-sorted snapshots of all managed settlement market states.
    /// </summary>
    public IReadOnlyList<MarketSaveSnapshot> CaptureAll()
    {
        // Not gated by the mutation scope; both levels are sorted by ordinal key so the output
        // does not depend on dictionary order.
        var snapshots = new MarketSaveSnapshot[_markets.Count];
        int idx = 0;
        foreach (var market in _markets.Values)
        {
            var commodities = new CommodityStockSnapshot[market.Commodities.Count];
            int cIdx = 0;
            foreach (var c in market.Commodities.Values)
            {
                commodities[cIdx++] = new CommodityStockSnapshot(c.ItemKey, c.CurrentStock, c.LastReplenishTick);
            }
            if (commodities.Length > 1)
            {
                Array.Sort(commodities, static (a, b) => string.CompareOrdinal(a.ItemKey.Value, b.ItemKey.Value));
            }

            snapshots[idx++] = new MarketSaveSnapshot(
                market.MarketKey,
                market.Revision,
                market.Currency,
                market.LastUpdatedTick,
                commodities);
        }

        if (snapshots.Length > 1)
        {
            Array.Sort(snapshots, static (a, b) => string.CompareOrdinal(a.MarketKey.Value, b.MarketKey.Value));
        }

        return snapshots;
    }

    /// <summary>
    /// Restores settlement market snapshots atomically.
    /// </summary>
    public void RestoreAll(IEnumerable<MarketSaveSnapshot> snapshots)
    {
        // Markets or commodities missing from the snapshots keep their current values, unknown
        // keys are ignored, and restored values are not clamped.
        using var _ = EnterMutation();
        ArgumentNullException.ThrowIfNull(snapshots);
        foreach (var snap in snapshots)
        {
            if (_markets.TryGetValue(snap.MarketKey, out var market))
            {
                market.Revision = snap.Revision;
                market.Currency = snap.Currency;
                market.LastUpdatedTick = snap.LastUpdatedTick;

                foreach (var comm in snap.Commodities)
                {
                    if (market.Commodities.TryGetValue(comm.ItemKey, out var stock))
                    {
                        stock.CurrentStock = comm.CurrentStock;
                        stock.LastReplenishTick = comm.LastReplenishTick;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Revisions wrap from uint.MaxValue to 1, skipping 0, so a wrapped market never returns to its
    /// initial revision.
    /// </summary>
    private static uint NextRevision(uint current)
    {
        unchecked { return current == uint.MaxValue ? 1u : current + 1u; }
    }

    /// <summary>
    /// Mutable per-commodity record held by reference in its market's map, so stock changes write
    /// through directly.
    /// </summary>
    private sealed class CommodityStockRecord
    {
        public CommodityStockRecord(ContentKey itemKey, ContentHandle itemHandle, int currentStock, long lastReplenishTick = 0)
        {
            ItemKey = itemKey;
            ItemHandle = itemHandle;
            CurrentStock = currentStock;
            LastReplenishTick = lastReplenishTick;
        }

        public ContentKey ItemKey { get; }
        public ContentHandle ItemHandle { get; }
        public int CurrentStock { get; set; }
        public long LastReplenishTick { get; set; }
    }

    /// <summary>
    /// Mutable per-market record; its commodity map is the one built during initialization and is
    /// never replaced.
    /// </summary>
    private sealed class MutableMarketState
    {
        public MutableMarketState(ContentKey marketKey, ContentHandle marketHandle, uint revision, long currency, long lastUpdatedTick, Dictionary<ContentKey, CommodityStockRecord> commodities)
        {
            MarketKey = marketKey;
            MarketHandle = marketHandle;
            Revision = revision;
            Currency = currency;
            LastUpdatedTick = lastUpdatedTick;
            Commodities = commodities;
        }

        public ContentKey MarketKey { get; }
        public ContentHandle MarketHandle { get; }
        public uint Revision { get; set; }
        public long Currency { get; set; }
        public long LastUpdatedTick { get; set; }
        public Dictionary<ContentKey, CommodityStockRecord> Commodities { get; }
    }
}
