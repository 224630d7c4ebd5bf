using System;

namespace IxdeZa.Core.Content
{
    /// <summary>Content defining one tradeable commodity, supply, demand, and pricing.</summary>
    public sealed class MarketCommodityDefinition
    {
        /// <summary>Constructs commodity definition.</summary>
        public MarketCommodityDefinition(
            ContentKey itemKey,
            int basePrice,
            int initialStock,
            int targetStock,
            int maxStock,
            int replenishRatePerThousandTicks = 5,
            int priceSpreadPermille = 200)
        {
            if (!itemKey.IsValid) throw new ArgumentException("Item key must be valid.", nameof(itemKey));
            // basePrice must be at least 1. initialStock may be 0.
            if (basePrice <= 0) throw new ArgumentOutOfRangeException(nameof(basePrice));
            if (initialStock < 0) throw new ArgumentOutOfRangeException(nameof(initialStock));
            // targetStock must be at least 1, and maxStock is at least targetStock, so maxStock is
            // positive too.
            if (targetStock <= 0) throw new ArgumentOutOfRangeException(nameof(targetStock));
            if (maxStock < targetStock) throw new ArgumentException("Max stock must be >= target stock.", nameof(maxStock));
            // A replenish rate of 0 is accepted.
            if (replenishRatePerThousandTicks < 0) throw new ArgumentOutOfRangeException(nameof(replenishRatePerThousandTicks));
            // Spread is in permille, from 0 to 999. For example, 200 is 20% of the base price,
            // which is 20 on a base of 100. 1000 is rejected.
            if (priceSpreadPermille < 0 || priceSpreadPermille >= 1000)
                throw new ArgumentOutOfRangeException(nameof(priceSpreadPermille));

            ItemKey = itemKey;
            BasePrice = basePrice;
            InitialStock = initialStock;
            TargetStock = targetStock;
            MaxStock = maxStock;
            ReplenishRatePerThousandTicks = replenishRatePerThousandTicks;
            PriceSpreadPermille = priceSpreadPermille;
        }

        /// <summary>Stable content key of tradeable item.</summary>
        public ContentKey ItemKey { get; }

        /// <summary>Base integer price before scarcity and trends.</summary>
        public int BasePrice { get; }

        /// <summary>Stock present on market initialization.</summary>
        public int InitialStock { get; }

        /// <summary>Target stock replenishment pulls toward.</summary>
        public int TargetStock { get; }

        /// <summary>Maximum persisted stock for commodity.</summary>
        public int MaxStock { get; }

        /// <summary>Fixed-point replenishment toward target per thousand ticks.</summary>
        public int ReplenishRatePerThousandTicks { get; }

        /// <summary>Permille price movement range around base price.</summary>
        public int PriceSpreadPermille { get; }
    }
}
