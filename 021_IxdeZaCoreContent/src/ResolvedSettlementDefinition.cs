using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Validated settlement definition with references resolved to handles.</summary>
    public sealed class ResolvedSettlementDefinition
    {
        /// <summary>Constructs a resolved settlement definition.</summary>
        public ResolvedSettlementDefinition(
            ContentHandle handle,
            ContentKey key,
            SettlementTier tier,
            ContentHandle owningFactionHandle,
            SettlementServiceKind availableServices,
            ContentHandle? marketHandle = null,
            ContentHandle? commissionBoardHandle = null)
        {
            // These checks mirror SettlementDefinition with handles in place of keys. Key is kept
            // alongside Handle.
            if (!handle.IsValid)
                throw new ArgumentException("Settlement handle must be valid.", nameof(handle));
            if (!key.IsValid)
                throw new ArgumentException("Settlement key must be valid.", nameof(key));
            if (!owningFactionHandle.IsValid)
                throw new ArgumentException("Owning faction handle must be valid.", nameof(owningFactionHandle));
            // An undeclared tier value is rejected here as well, even though the raw definition
            // already checked it.
            if (!Enum.IsDefined(typeof(SettlementTier), tier))
                throw new ArgumentOutOfRangeException(nameof(tier));

            Handle = handle;
            Key = key;
            Tier = tier;
            OwningFactionHandle = owningFactionHandle;
            AvailableServices = availableServices;
            // A null market or commission board handle means none, mirroring the nullable keys of
            // SettlementDefinition.
            MarketHandle = marketHandle;
            CommissionBoardHandle = commissionBoardHandle;
        }

        /// <summary>Gets the resolved settlement handle.</summary>
        public ContentHandle Handle { get; }

        /// <summary>Gets the unique settlement key.</summary>
        public ContentKey Key { get; }

        /// <summary>Gets the settlement tier.</summary>
        public SettlementTier Tier { get; }

        /// <summary>Gets the owning faction handle.</summary>
        public ContentHandle OwningFactionHandle { get; }

        /// <summary>Gets available service capabilities.</summary>
        public SettlementServiceKind AvailableServices { get; }

        /// <summary>Gets the optional resolved market handle.</summary>
        public ContentHandle? MarketHandle { get; }

        /// <summary>Gets the optional resolved commission board handle.</summary>
        public ContentHandle? CommissionBoardHandle { get; }
    }
}
