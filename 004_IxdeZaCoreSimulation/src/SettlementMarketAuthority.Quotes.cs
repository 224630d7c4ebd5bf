using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed partial class SettlementMarketAuthority
{
    /// <summary>
    /// Prices a trade at the market's current stock and revision. The quote holds through its
    /// ExpiryTick, the current tick plus the market's quote lifetime; any later change to the
    /// market's revision makes it stale for TryExecuteTrade. An unknown market, an item the
    /// market does not trade, a zero quantity or a total that overflows gives no quote.
    /// </summary>
    public bool TryCreateQuote(
        ContentKey marketKey,
        MarketTradeType tradeType,
        ContentKey itemKey,
        ushort quantity,
        long currentTick,
        out MarketQuote quote,
        out MarketTradeStatus failure)
    {
        quote = default;
        if (!_markets.TryGetValue(marketKey, out var market) || !_packSet.TryGetMarket(marketKey, out var definition))
        {
            failure = MarketTradeStatus.MarketNotFound;
            return false;
        }
        if (!market.Commodities.TryGetValue(itemKey, out var stock))
        {
            failure = MarketTradeStatus.CommodityNotFound;
            return false;
        }
        if (quantity == 0)
        {
            failure = MarketTradeStatus.InvalidQuantity;
            return false;
        }
        long unitPrice = CalculateUnitPrice(marketKey, itemKey, tradeType, stock.CurrentStock);
        long totalPrice;
        try
        {
            totalPrice = checked(unitPrice * quantity);
        }
        catch (System.OverflowException)
        {
            failure = MarketTradeStatus.InvalidQuantity;
            return false;
        }
        quote = new MarketQuote(++_nextQuoteId, marketKey, tradeType, itemKey, stock.ItemHandle, quantity, unitPrice, totalPrice,
            market.Revision, currentTick, currentTick + definition.QuoteLifetimeTicks);
        failure = MarketTradeStatus.Success;
        return true;
    }
}
