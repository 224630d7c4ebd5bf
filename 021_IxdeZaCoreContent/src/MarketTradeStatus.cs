/*
 * Byte outcome codes for a market trade. Success is 0, and failure codes run from 1 to 11.
 */
namespace IxdeZa.Core.Content;

public enum MarketTradeStatus : byte
{
    Success = 0,
    MarketNotFound = 1,
    CommodityNotFound = 2,
    QuoteExpired = 3,
    StaleRevision = 4,
    InsufficientMarketStock = 5,
    InsufficientMarketCurrency = 6,
    InsufficientPlayerCurrency = 7,
    InsufficientPlayerItems = 8,
    MarketStockCapacityExceeded = 9,
    InventoryCapacityExceeded = 10,
    InvalidQuantity = 11,
    /// <summary>
    /// Aliases start here. InventoryOperationFailed chains through InventoryCommitFailed to
    /// InventoryCapacityExceeded, so all three are value 10.
    /// </summary>
    Accepted = Success,
    ItemNotTraded = CommodityNotFound,
    StaleQuote = StaleRevision,
    InsufficientPlayerStock = InsufficientPlayerItems,
    MarketCapacityExceeded = MarketStockCapacityExceeded,
    InventoryCommitFailed = InventoryCapacityExceeded,
    InventoryOperationFailed = InventoryCommitFailed,
}
