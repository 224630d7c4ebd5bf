/*
 * Holds the fixed set of display strings a market panel shows: its title, field and button
 * captions, and the messages for each trade outcome. The constructor passes every argument through
 * Require, so a bad argument throws ArgumentException naming that parameter before the instance
 * exists, and no property can change afterwards. Two static properties build a complete English
 * and a complete Vietnamese set by calling the same constructor with named arguments, so both go
 * through the same checks as any caller-built set.
 */
using System;

namespace IxdeZa.UI
{
    /// <summary>
    /// Structural presentation labels for the authored market panel.
    /// Fail-fast: every label must be non-empty.
    /// </summary>
    public sealed class IxdeZaMarketLabels
    {
        /// <summary>
        /// The first sixteen parameters are required. The last seven have defaults equal to the
        /// English wording, so a caller who passes only the required sixteen gets English text for
        /// the pending, not-ready, quantity, total, maximum, nothing-to-sell and sold-out strings,
        /// whatever language the others are in.
        /// </summary>
        public IxdeZaMarketLabels(
            string panelTitle,
            string revisionLabel,
            string marketCurrencyLabel,
            string playerCurrencyLabel,
            string stockLabel,
            string inventoryLabel,
            string buyLabel,
            string sellLabel,
            string closeLabel,
            string tradeSuccessMessage,
            string insufficientFundsMessage,
            string insufficientStockMessage,
            string marketOutOfMoneyMessage,
            string inventoryFullMessage,
            string quoteExpiredMessage,
            string defaultErrorMessage,
            string pendingMessage = "Saving. Please retry when finished.",
            string notReadyMessage = "World not ready. Please retry.",
            string quantityLabel = "Quantity",
            string totalLabel = "Total",
            string maximumLabel = "Max",
            string nothingToSellMessage = "You carry nothing this market buys.",
            string outOfStockLabel = "Sold out")
        {
            // Checks run in parameter order and stop at the first failure, so when several
            // arguments are blank the exception names only the earliest; for example, a blank
            // panelTitle and a blank closeLabel together report panelTitle. Passing null
            // explicitly for an optional parameter replaces its default and throws here like any
            // required one.
            PanelTitle = Require(panelTitle, nameof(panelTitle));
            RevisionLabel = Require(revisionLabel, nameof(revisionLabel));
            MarketCurrencyLabel = Require(marketCurrencyLabel, nameof(marketCurrencyLabel));
            PlayerCurrencyLabel = Require(playerCurrencyLabel, nameof(playerCurrencyLabel));
            StockLabel = Require(stockLabel, nameof(stockLabel));
            InventoryLabel = Require(inventoryLabel, nameof(inventoryLabel));
            BuyLabel = Require(buyLabel, nameof(buyLabel));
            SellLabel = Require(sellLabel, nameof(sellLabel));
            CloseLabel = Require(closeLabel, nameof(closeLabel));
            TradeSuccessMessage = Require(tradeSuccessMessage, nameof(tradeSuccessMessage));
            InsufficientFundsMessage = Require(insufficientFundsMessage, nameof(insufficientFundsMessage));
            InsufficientStockMessage = Require(insufficientStockMessage, nameof(insufficientStockMessage));
            MarketOutOfMoneyMessage = Require(marketOutOfMoneyMessage, nameof(marketOutOfMoneyMessage));
            InventoryFullMessage = Require(inventoryFullMessage, nameof(inventoryFullMessage));
            QuoteExpiredMessage = Require(quoteExpiredMessage, nameof(quoteExpiredMessage));
            DefaultErrorMessage = Require(defaultErrorMessage, nameof(defaultErrorMessage));
            PendingMessage = Require(pendingMessage, nameof(pendingMessage));
            NotReadyMessage = Require(notReadyMessage, nameof(notReadyMessage));
            QuantityLabel = Require(quantityLabel, nameof(quantityLabel));
            TotalLabel = Require(totalLabel, nameof(totalLabel));
            MaximumLabel = Require(maximumLabel, nameof(maximumLabel));
            NothingToSellMessage = Require(nothingToSellMessage, nameof(nothingToSellMessage));
            OutOfStockLabel = Require(outOfStockLabel, nameof(outOfStockLabel));
        }

        /// <summary>
        /// These get-only auto-properties are assigned only in the constructor, so every property
        /// of a built instance holds a string that passed Require and cannot be reassigned later.
        /// </summary>
        public string PanelTitle { get; }
        public string RevisionLabel { get; }
        public string MarketCurrencyLabel { get; }
        public string PlayerCurrencyLabel { get; }
        public string StockLabel { get; }
        public string InventoryLabel { get; }
        public string BuyLabel { get; }
        public string SellLabel { get; }
        public string CloseLabel { get; }
        public string TradeSuccessMessage { get; }
        public string InsufficientFundsMessage { get; }
        public string InsufficientStockMessage { get; }
        public string MarketOutOfMoneyMessage { get; }
        public string InventoryFullMessage { get; }
        public string QuoteExpiredMessage { get; }
        public string DefaultErrorMessage { get; }
        public string PendingMessage { get; }
        public string NotReadyMessage { get; }
        public string QuantityLabel { get; }
        public string TotalLabel { get; }
        public string MaximumLabel { get; }
        public string NothingToSellMessage { get; }
        public string OutOfStockLabel { get; }

        /// <summary>
        /// Rejects null, the empty string and whitespace-only strings such as two spaces or a tab.
        /// Any other value is returned unchanged and not trimmed, so " Buy " keeps its surrounding
        /// spaces. The parameterName argument becomes the exception's ParamName, which tells the
        /// caller which label failed.
        /// </summary>
        private static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "A structural label cannot be empty.",
                    parameterName);
            }

            return value;
        }

        /// <summary>
        /// Each read of this property runs the constructor again and returns a new instance, so two
        /// reads give two distinct objects with equal contents; a caller that wants one shared set
        /// must keep its own reference. Named arguments tie each text to its parameter regardless
        /// of argument order, and all twenty-three are passed, including the seven whose values
        /// match the defaults.
        /// </summary>
        public static IxdeZaMarketLabels DefaultEnglish
        {
            get
            {
                return new IxdeZaMarketLabels(
                    panelTitle: "Village Market",
                    revisionLabel: "Revision",
                    marketCurrencyLabel: "Market Funds",
                    playerCurrencyLabel: "Your Money",
                    stockLabel: "Stock",
                    inventoryLabel: "Carried",
                    buyLabel: "Buy",
                    sellLabel: "Sell",
                    closeLabel: "Close",
                    tradeSuccessMessage: "Trade completed successfully.",
                    insufficientFundsMessage: "Insufficient funds to buy this item.",
                    insufficientStockMessage: "Market is out of stock.",
                    marketOutOfMoneyMessage: "Market lacks funds to purchase this.",
                    inventoryFullMessage: "Your inventory is full.",
                    quoteExpiredMessage: "Price quote expired, please retry.",
                    defaultErrorMessage: "Trade rejected.",
                    pendingMessage: "Saving. Please retry when finished.",
                    notReadyMessage: "World not ready. Please retry.",
                    quantityLabel: "Quantity",
                    totalLabel: "Total",
                    maximumLabel: "Max",
                    nothingToSellMessage: "You carry nothing this market buys.",
                    outOfStockLabel: "Sold out");
            }
        }

        /// <summary>
        /// Supplies all twenty-three strings explicitly, which is required here: leaving out any of
        /// the last seven would fall back to the English default and mix languages in one panel.
        /// Like DefaultEnglish, every read builds and validates a fresh instance through the same
        /// constructor.
        /// </summary>
        public static IxdeZaMarketLabels DefaultVietnamese
        {
            get
            {
                return new IxdeZaMarketLabels(
                    panelTitle: "Chợ Làng",
                    revisionLabel: "Phiên bản",
                    marketCurrencyLabel: "Quỹ chợ",
                    playerCurrencyLabel: "Tiền túi",
                    stockLabel: "Tồn kho",
                    inventoryLabel: "Trong túi",
                    buyLabel: "Mua",
                    sellLabel: "Bán",
                    closeLabel: "Đóng",
                    tradeSuccessMessage: "Giao dịch thành công.",
                    insufficientFundsMessage: "Không đủ tiền mua vật phẩm.",
                    insufficientStockMessage: "Chợ đã hết hàng.",
                    marketOutOfMoneyMessage: "Chợ không đủ tiền mua hàng.",
                    inventoryFullMessage: "Túi đồ đã đầy.",
                    quoteExpiredMessage: "Báo giá đã hết hạn, vui lòng thử lại.",
                    defaultErrorMessage: "Giao dịch không thành công.",
                    pendingMessage: "Đang lưu. Hãy thử lại sau.",
                    notReadyMessage: "Thế giới chưa sẵn sàng.",
                    quantityLabel: "Số lượng",
                    totalLabel: "Thành tiền",
                    maximumLabel: "Tối đa",
                    nothingToSellMessage: "Trong túi không có món nào chợ này mua.",
                    outOfStockLabel: "Hết hàng");
            }
        }
    }
}
