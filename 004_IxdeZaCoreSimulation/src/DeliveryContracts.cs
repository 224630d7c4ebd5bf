/*
 * Holds the data types that DeliveryAuthority works with: the fixed definition of a delivery
 * contract, the result returned from completing or failing one, and the record used to save and
 * restore a session. Definitions and snapshots check their inputs in their constructors and expose
 * only getters. DeliveryResult is built through its Success and Failure factories, and the
 * completion result is also what OnDeliveryCompleted receives.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Immutable definition of a delivery contract.
    /// </summary>
    public sealed class DeliveryDefinition
    {
        public DeliveryDefinition(
            ContentKey key,
            ContentKey originSettlementKey,
            ContentKey destinationSettlementKey,
            ContentHandle cargoItem,
            ushort cargoQuantity,
            long expiryTicks,
            long rewardCurrency,
            ContentHandle faction,
            int reputationReward)
        {
            // The keys and the cargo handle must be valid, and the origin must differ from the
            // destination; Faction and ReputationReward are stored unchecked, so the faction may
            // be invalid and the reputation may be negative.
            if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));
            if (!originSettlementKey.IsValid) throw new ArgumentException("Origin settlement must be valid.", nameof(originSettlementKey));
            if (!destinationSettlementKey.IsValid) throw new ArgumentException("Destination settlement must be valid.", nameof(destinationSettlementKey));
            if (originSettlementKey.Equals(destinationSettlementKey)) throw new ArgumentException("Origin and destination cannot be identical.", nameof(destinationSettlementKey));
            if (!cargoItem.IsValid) throw new ArgumentException("Cargo item handle must be valid.", nameof(cargoItem));
            // Zero cargo is rejected; CargoQuantity is the stack size DeliveryAuthority adds on
            // accept and the minimum single-slot quantity it looks for on completion.
            if (cargoQuantity == 0) throw new ArgumentOutOfRangeException(nameof(cargoQuantity));
            // DeliveryAuthority.TryCompleteDelivery compares the current tick directly with
            // ExpiryTicks, so this value acts as an absolute tick deadline and not as a span
            // counted from acceptance.
            if (expiryTicks <= 0) throw new ArgumentOutOfRangeException(nameof(expiryTicks));
            if (rewardCurrency < 0) throw new ArgumentOutOfRangeException(nameof(rewardCurrency));

            Key = key;
            OriginSettlementKey = originSettlementKey;
            DestinationSettlementKey = destinationSettlementKey;
            CargoItem = cargoItem;
            CargoQuantity = cargoQuantity;
            ExpiryTicks = expiryTicks;
            RewardCurrency = rewardCurrency;
            Faction = faction;
            ReputationReward = reputationReward;
        }

        public ContentKey Key { get; }
        public ContentKey OriginSettlementKey { get; }
        public ContentKey DestinationSettlementKey { get; }
        public ContentHandle CargoItem { get; }
        public ushort CargoQuantity { get; }
        public long ExpiryTicks { get; }
        public long RewardCurrency { get; }
        public ContentHandle Faction { get; }
        public int ReputationReward { get; }
    }

    /// <summary>
    /// Result of a delivery accept/complete attempt.
    /// </summary>
    public readonly struct DeliveryResult
    {
        /// <summary>
        /// Failure results carry zero currency, zero reputation and ContentHandle.Invalid as the
        /// faction, while Success leaves ErrorReason null, so IsSuccess is what tells them apart.
        /// </summary>
        public DeliveryResult(bool isSuccess, ContentKey key, EntityId player, long rewardCurrency, ContentHandle faction, int reputationReward, string? errorReason = null)
        {
            IsSuccess = isSuccess;
            Key = key;
            Player = player;
            RewardCurrency = rewardCurrency;
            Faction = faction;
            ReputationReward = reputationReward;
            ErrorReason = errorReason;
        }

        public bool IsSuccess { get; }
        public ContentKey Key { get; }
        public EntityId Player { get; }
        public long RewardCurrency { get; }
        public ContentHandle Faction { get; }
        public int ReputationReward { get; }
        public string? ErrorReason { get; }

        public static DeliveryResult Success(
            ContentKey key,
            EntityId player,
            long rewardCurrency,
            ContentHandle faction,
            int reputationReward) =>
            new DeliveryResult(true, key, player, rewardCurrency, faction, reputationReward);

        public static DeliveryResult Failure(ContentKey key, EntityId player, string errorReason) =>
            new DeliveryResult(false, key, player, 0, ContentHandle.Invalid, 0, errorReason);
    }

    /// <summary>
    /// Save-ready delivery session snapshot.
    /// </summary>
    public sealed class DeliverySaveSnapshot
    {
        public DeliverySaveSnapshot(
            ContentKey key,
            DeliveryState state,
            EntityId assignedPlayer,
            long acceptedTick,
            long deliveredTick)
        {
            // Only the key is checked; the state, player and ticks are saved as given. RestoreAll
            // applies a snapshot only when its key matches a loaded definition, and CaptureAll
            // sorts snapshots by ordinal key so the saved order is stable.
            if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));
            Key = key;
            State = state;
            AssignedPlayer = assignedPlayer;
            AcceptedTick = acceptedTick;
            DeliveredTick = deliveredTick;
        }

        public ContentKey Key { get; }
        public DeliveryState State { get; }
        public EntityId AssignedPlayer { get; }
        public long AcceptedTick { get; }
        public long DeliveredTick { get; }
    }
}
