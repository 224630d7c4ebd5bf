/*
 * Holds the runtime form of a market and its commodities, with items referenced by content handle
 * instead of by key. ResolvedMarketDefinition stores the market handle and key, the currency
 * settings, the quote lifetime and a dictionary of ResolvedMarketCommodityDefinition keyed by item
 * handle. ResolvedMarketCommodityDefinition repeats the stock and price checks of
 * MarketCommodityDefinition, but against a resolved item handle.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Resolved runtime format for market and commodities.</summary>
    public sealed class ResolvedMarketDefinition
    {
        /// <summary>Constructs resolved market definition.</summary>
        public ResolvedMarketDefinition(
            ContentHandle market,
            ContentKey key,
            long initialCurrency,
            long targetCurrency,
            long maxCurrency,
            int currencyReplenishRatePerThousandTicks,
            IReadOnlyDictionary<ContentHandle, ResolvedMarketCommodityDefinition> commodities,
            uint quoteLifetimeTicks)
        {
            // Only the handle, the key, the commodity dictionary and the quote lifetime are
            // checked here. The currency values are stored as given, without the sign and
            // max-versus-target checks that MarketDefinition applies.
            if (!market.IsValid) throw new ArgumentException("Market handle must be valid.", nameof(market));
            if (!key.IsValid) throw new ArgumentException("Market key must be valid.", nameof(key));
            if (commodities == null) throw new ArgumentNullException(nameof(commodities));
            if (quoteLifetimeTicks == 0) throw new ArgumentOutOfRangeException(nameof(quoteLifetimeTicks));
            Market = market;
            Key = key;
            InitialCurrency = initialCurrency;
            TargetCurrency = targetCurrency;
            MaxCurrency = maxCurrency;
            CurrencyReplenishRatePerThousandTicks = currencyReplenishRatePerThousandTicks;
            // The dictionary reference is stored as passed, so whether it can change later depends
            // on what the caller supplied.
            Commodities = commodities;
            QuoteLifetimeTicks = quoteLifetimeTicks;
        }

        /// <summary>Resolved handle to market.</summary>
        public ContentHandle Market { get; }

        /// <summary>Content key of market.</summary>
        public ContentKey Key { get; }

        /// <summary>Starting funds.</summary>
        public long InitialCurrency { get; }

        /// <summary>Target funds replenishment pulls toward.</summary>
        public long TargetCurrency { get; }

        /// <summary>Maximum persisted funds.</summary>
        public long MaxCurrency { get; }

        /// <summary>Fixed-point replenishment toward target per thousand ticks.</summary>
        public int CurrencyReplenishRatePerThousandTicks { get; }

        /// <summary>Commodity definitions keyed by item handle.</summary>
        public IReadOnlyDictionary<ContentHandle, ResolvedMarketCommodityDefinition> Commodities { get; }

        /// <summary>Ticks a returned quote remains honorable before its reservation expires.</summary>
        public uint QuoteLifetimeTicks { get; }
    }

    /// <summary>Resolved commodity with item handle.</summary>
    public sealed class ResolvedMarketCommodityDefinition
    {
        /// <summary>Constructs resolved commodity.</summary>
        public ResolvedMarketCommodityDefinition(
            ContentHandle item,
            int basePrice,
            int initialStock,
            int targetStock,
            int maxStock,
            int replenishRatePerThousandTicks,
            int priceSpreadPermille)
        {
            // These checks match MarketCommodityDefinition, so a resolved commodity keeps the same
            // ranges: a positive base price and target stock, non-negative initial stock and
            // replenish rate, and a max stock of at least the target.
            if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
            if (basePrice <= 0) throw new ArgumentOutOfRangeException(nameof(basePrice));
            // Initial stock must be non-negative but is not compared with targetStock or maxStock,
            // so it may start above either.
            if (initialStock < 0) throw new ArgumentOutOfRangeException(nameof(initialStock));
            if (targetStock <= 0) throw new ArgumentOutOfRangeException(nameof(targetStock));
            if (maxStock < targetStock) throw new ArgumentException("Max stock must be >= target stock.", nameof(maxStock));
            if (replenishRatePerThousandTicks < 0) throw new ArgumentOutOfRangeException(nameof(replenishRatePerThousandTicks));
            // The spread must be from 0 to 999 permille, which keeps it below the whole base
            // price. For example, 200 permille of a base price of 50 is 10.
            if (priceSpreadPermille < 0 || priceSpreadPermille >= 1000) throw new ArgumentOutOfRangeException(nameof(priceSpreadPermille));

            Item = item;
            BasePrice = basePrice;
            InitialStock = initialStock;
            TargetStock = targetStock;
            MaxStock = maxStock;
            ReplenishRatePerThousandTicks = replenishRatePerThousandTicks;
            // Every value is stored only after all checks pass, so a failed construction leaves no
            // partial object behind.
            PriceSpreadPermille = priceSpreadPermille;
        }

        /// <summary>Resolved item handle.</summary>
        public ContentHandle Item { get; }

        /// <summary>Base integer price.</summary>
        public int BasePrice { get; }

        /// <summary>Initial persisted stock.</summary>
        public int InitialStock { get; }

        /// <summary>Target persisted stock.</summary>
        public int TargetStock { get; }

        /// <summary>Maximum persisted stock.</summary>
        public int MaxStock { get; }

        /// <summary>Replenishment toward target per thousand ticks.</summary>
        public int ReplenishRatePerThousandTicks { get; }

        /// <summary>Permille price movement range.</summary>
        public int PriceSpreadPermille { get; }
    }
}
