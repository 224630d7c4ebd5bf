using System;

namespace IxdeZa.Core.Content
{
    /// <summary>Immutable data-driven settlement contract before reference resolution.</summary>
    public sealed class SettlementDefinition
    {
        /// <summary>Constructs a settlement definition.</summary>
        public SettlementDefinition(
            ContentKey key,
            SettlementTier tier,
            ContentKey owningFactionKey,
            SettlementServiceKind availableServices,
            ContentKey? marketKey = null,
            ContentKey? commissionBoardKey = null)
        {
            if (!key.IsValid)
                throw new ArgumentException("Settlement key must be valid.", nameof(key));
            // The owning faction is required. The market and commission board keys are nullable,
            // and null means the settlement names none.
            if (!owningFactionKey.IsValid)
                throw new ArgumentException("Owning faction key must be valid.", nameof(owningFactionKey));
            // Enum.IsDefined rejects values cast from integers the enum does not declare, such as
            // (SettlementTier)99 unless 99 is declared.
            if (!Enum.IsDefined(typeof(SettlementTier), tier))
                throw new ArgumentOutOfRangeException(nameof(tier));

            Key = key;
            Tier = tier;
            OwningFactionKey = owningFactionKey;
            AvailableServices = availableServices;
            MarketKey = marketKey;
            CommissionBoardKey = commissionBoardKey;
        }

        /// <summary>Gets the unique settlement key.</summary>
        public ContentKey Key { get; }

        /// <summary>Gets the settlement tier.</summary>
        public SettlementTier Tier { get; }

        /// <summary>Gets the owning faction key.</summary>
        public ContentKey OwningFactionKey { get; }

        /// <summary>Gets available service capabilities.</summary>
        public SettlementServiceKind AvailableServices { get; }

        /// <summary>Gets the optional market key.</summary>
        public ContentKey? MarketKey { get; }

        /// <summary>Gets the optional commission board key.</summary>
        public ContentKey? CommissionBoardKey { get; }
    }
}
