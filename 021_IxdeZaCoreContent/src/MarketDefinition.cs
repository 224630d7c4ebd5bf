/*
 * Describes a market by content key: its currency bounds, currency replenishment rate, commodity
 * list and quote lifetime. The constructor checks each numeric bound and the commodity sequence,
 * then stores the values as read-only properties. Commodities still name their items by key at
 * this stage.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content
{
    /// <summary>Data-driven definition for a market node: currency, replenishment, and commodities.</summary>
    public sealed class MarketDefinition
    {
        /// <summary>Constructs market definition.</summary>
        public MarketDefinition(
            ContentKey key,
            long initialCurrency,
            long targetCurrency,
            long maxCurrency,
            int currencyReplenishRatePerThousandTicks,
            IEnumerable<MarketCommodityDefinition> commodities,
            uint quoteLifetimeTicks = 100)
        {
            if (!key.IsValid) throw new ArgumentException("Market key must be valid.", nameof(key));
            if (initialCurrency < 0) throw new ArgumentOutOfRangeException(nameof(initialCurrency));
            if (targetCurrency < 0) throw new ArgumentOutOfRangeException(nameof(targetCurrency));
            // maxCurrency is compared only with targetCurrency, so a target of zero permits a max
            // of zero. initialCurrency only has to be non-negative and is not bounded by either
            // value.
            if (maxCurrency < targetCurrency) throw new ArgumentException("Max currency must be >= target currency.", nameof(maxCurrency));
            if (currencyReplenishRatePerThousandTicks < 0) throw new ArgumentOutOfRangeException(nameof(currencyReplenishRatePerThousandTicks));
            if (commodities == null) throw new ArgumentNullException(nameof(commodities));
            // The quote lifetime must be positive; the default is 100 ticks.
            if (quoteLifetimeTicks == 0) throw new ArgumentOutOfRangeException(nameof(quoteLifetimeTicks));

            Key = key;
            InitialCurrency = initialCurrency;
            TargetCurrency = targetCurrency;
            MaxCurrency = maxCurrency;
            CurrencyReplenishRatePerThousandTicks = currencyReplenishRatePerThousandTicks;
            // The sequence goes through ContentRegistryBuilder.CopyToArray and the resulting array
            // is exposed as IReadOnlyList. No check for repeated item keys happens here.
            Commodities = ContentRegistryBuilder.CopyToArray(commodities);
            QuoteLifetimeTicks = quoteLifetimeTicks;
        }

        /// <summary>Stable content key.</summary>
        public ContentKey Key { get; }

        /// <summary>Starting funds.</summary>
        public long InitialCurrency { get; }

        /// <summary>Target funds replenishment pulls toward.</summary>
        public long TargetCurrency { get; }

        /// <summary>Maximum persisted funds.</summary>
        public long MaxCurrency { get; }

        /// <summary>Fixed-point replenishment toward target per thousand ticks.</summary>
        public int CurrencyReplenishRatePerThousandTicks { get; }

        /// <summary>Tradeable commodities.</summary>
        public IReadOnlyList<MarketCommodityDefinition> Commodities { get; }

        /// <summary>Ticks a returned quote remains honorable before its reservation expires.</summary>
        public uint QuoteLifetimeTicks { get; }
    }
}
