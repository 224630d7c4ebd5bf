using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Authoritative Delivery definition and state machine.
    /// Manages Delivery lifecycles (accept, track, complete, expire/fail).
    /// </summary>
    public sealed class DeliveryAuthority
    {
        /// <summary>
        /// Mutable state for one contract. The definition is set once and never replaced.
        /// </summary>
        private sealed class DeliverySession
        {
            public DeliverySession(DeliveryDefinition definition)
            {
                Definition = definition;
                State = DeliveryState.Available;
                AssignedPlayer = EntityId.Invalid;
                AcceptedTick = 0;
                DeliveredTick = 0;
            }

            public DeliveryDefinition Definition { get; }
            public DeliveryState State { get; set; }
            public EntityId AssignedPlayer { get; set; }
            public long AcceptedTick { get; set; }
            public long DeliveredTick { get; set; }
        }

        private readonly Dictionary<ContentKey, DeliverySession> _deliveries;

        /// <summary>
        /// Raised only by TryCompleteDelivery, after the session is already Delivered.
        /// </summary>
        public event Action<DeliveryResult>? OnDeliveryCompleted;

        /// <summary>
        /// Initializes the delivery authority with the given delivery definitions.
        /// </summary>
        public DeliveryAuthority(IEnumerable<DeliveryDefinition> definitions)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            _deliveries = new Dictionary<ContentKey, DeliverySession>();

            foreach (var def in definitions)
            {
                // Null entries are skipped. A repeated key throws, so no authority is built from
                // that list.
                if (def != null)
                {
                    if (_deliveries.ContainsKey(def.Key))
                        throw new ArgumentException($"Duplicate delivery key: {def.Key}", nameof(definitions));
                    _deliveries[def.Key] = new DeliverySession(def);
                }
            }
        }

        public int DeliveryCount => _deliveries.Count;

        /// <summary>
        /// Attempts to retrieve the state of a Delivery.
        /// </summary>
        public bool TryGetStatus(ContentKey key, out DeliveryStatus status)
        {
            if (!key.IsValid || !_deliveries.TryGetValue(key, out var session))
            {
                status = default;
                return false;
            }

            status = BuildStatus(session);
            return true;
        }

        /// <summary>
        /// Attempts to accept an Available Delivery.
        /// This grants ownership of the delivery to the player, validates inventory capacity,
        /// and adds the cargo items to the player's inventory to carry it.
        /// </summary>
        /// <param name="key">The content key of the delivery.</param>
        /// <param name="player">The player accepting the delivery.</param>
        /// <param name="inventoryStore">The player inventory store to add cargo to.</param>
        /// <param name="currentTick">Current simulation tick.</param>
        /// <param name="errorMessage">Error message if failed.</param>
        /// <returns>True if accepted; false if failed.</returns>
        public bool TryAcceptDelivery(
            ContentKey key,
            EntityId player,
            InventoryStore? inventoryStore,
            long currentTick,
            out string? errorMessage)
        {
            errorMessage = null;
            // An invalid player reports the same "not found" error as a missing key.
            if (!key.IsValid || !player.IsValid || !_deliveries.TryGetValue(key, out var session))
            {
                errorMessage = "Delivery not found.";
                return false;
            }

            // Only Available contracts can be accepted, so a contract in transit, delivered or
            // failed cannot be taken again.
            if (session.State != DeliveryState.Available)
            {
                errorMessage = $"Delivery is not available (current state: {session.State}).";
                return false;
            }

            // Add cargo to player inventory if an InventoryStore is provided
            if (inventoryStore != null)
            {
                // With no inventory store the contract is accepted without any cargo. Completion
                // then skips the cargo check as well.
                if (!inventoryStore.TryGetSnapshot(player, out var snapshot))
                {
                    errorMessage = "Player inventory not found.";
                    return false;
                }

                var cargoStack = new ItemStack(session.Definition.CargoItem, session.Definition.CargoQuantity);
                // Cargo is added before any session field changes. If adding fails, the session
                // stays Available. The snapshot's revision is passed along with the add.
                if (!inventoryStore.TryAdd(player, snapshot.Revision, cargoStack, 999, out _, out var error))
                {
                    errorMessage = $"Cannot add cargo to player inventory: {error}.";
                    return false;
                }
            }

            // Acceptance never looks at ExpiryTicks; the deadline is only checked on completion.
            session.AssignedPlayer = player;
            session.State = DeliveryState.InTransit;
            session.AcceptedTick = currentTick;

            return true;
        }

        /// <summary>
        /// Attempts to complete an in-transit Delivery at its destination settlement.
        /// This validates player location/inventory, removes the carried cargo (if carried),
        /// and completes the Delivery state to Delivered.
        /// </summary>
        /// <param name="key">The content key of the delivery.</param>
        /// <param name="player">The player completing the delivery.</param>
        /// <param name="currentSettlementKey">The player's current settlement location key.</param>
        /// <param name="inventoryStore">The player inventory store to remove cargo from.</param>
        /// <param name="currentTick">Current simulation tick.</param>
        /// <param name="result">Completion result details (rewards to pay).</param>
        /// <returns>True if delivered successfully; false if failed.</returns>
        public bool TryCompleteDelivery(
            ContentKey key,
            EntityId player,
            ContentKey currentSettlementKey,
            InventoryStore? inventoryStore,
            long currentTick,
            out DeliveryResult result)
        {
            // Checks run in this order: found, in transit, assigned courier, expiry, location,
            // cargo. Only the expiry check changes state when it fails.
            if (!key.IsValid || !player.IsValid || !_deliveries.TryGetValue(key, out var session))
            {
                result = DeliveryResult.Failure(key, player, "Delivery not found.");
                return false;
            }

            if (session.State != DeliveryState.InTransit)
            {
                result = DeliveryResult.Failure(key, player, $"Delivery is not in transit (state: {session.State}).");
                return false;
            }

            if (!session.AssignedPlayer.Equals(player))
            {
                result = DeliveryResult.Failure(key, player, "Player is not the assigned courier.");
                return false;
            }

            // Expired means strictly past ExpiryTicks, so completing on that exact tick still
            // succeeds. An expired contract becomes Failed even at the destination, and its cargo
            // stays in the inventory.
            if (currentTick > session.Definition.ExpiryTicks)
            {
                session.State = DeliveryState.Failed;
                result = DeliveryResult.Failure(key, player, "Delivery contract expired.");
                return false;
            }

            if (!session.Definition.DestinationSettlementKey.Equals(currentSettlementKey))
            {
                result = DeliveryResult.Failure(key, player, $"Not at destination settlement '{session.Definition.DestinationSettlementKey}'.");
                return false;
            }

            // Validate cargo in inventory
            if (inventoryStore != null)
            {
                if (!inventoryStore.TryGetSnapshot(player, out var snapshot))
                {
                    result = DeliveryResult.Failure(key, player, "Player inventory not found.");
                    return false;
                }

                // Takes the first slot that holds the whole quantity. Cargo split across several
                // slots is not found.
                var slotIndex = -1;
                for (var i = 0; i < snapshot.Slots.Count; i++)
                {
                    if (snapshot.Slots[i].Item.Equals(session.Definition.CargoItem) &&
                        snapshot.Slots[i].Quantity >= session.Definition.CargoQuantity)
                    {
                        slotIndex = i;
                        break;
                    }
                }

                if (slotIndex == -1)
                {
                    result = DeliveryResult.Failure(key, player, "Player does not have required cargo in inventory.");
                    return false;
                }

                // Removes from that one slot, using the same snapshot revision that was searched.
                if (!inventoryStore.TryRemoveFromSlot(player, snapshot.Revision, slotIndex, session.Definition.CargoItem, session.Definition.CargoQuantity, out _, out var error))
                {
                    result = DeliveryResult.Failure(key, player, $"Failed to remove cargo from inventory: {error}.");
                    return false;
                }
            }

            // State is set before the event fires, so handlers already see Delivered. The event
            // runs synchronously, and an exception from a handler propagates after the contract is
            // Delivered.
            session.State = DeliveryState.Delivered;
            session.DeliveredTick = currentTick;

            result = DeliveryResult.Success(
                key,
                player,
                session.Definition.RewardCurrency,
                session.Definition.Faction,
                session.Definition.ReputationReward);

            // Notify consumer to apply economy payouts and factions
            OnDeliveryCompleted?.Invoke(result);

            return true;
        }

        /// <summary>
        /// Marks the Delivery as Failed because of a timeout or player choice.
        /// </summary>
        public bool TryFailDelivery(ContentKey key, string reason, out DeliveryResult result)
        {
            if (!key.IsValid || !_deliveries.TryGetValue(key, out var session))
            {
                result = DeliveryResult.Failure(key, EntityId.Invalid, "Delivery not found.");
                return false;
            }

            session.State = DeliveryState.Failed;
            result = DeliveryResult.Failure(key, session.AssignedPlayer, reason);
            return true;
        }

        /// <summary>
        /// Takes an immutable snapshot of all delivery sessions.
        /// </summary>
        public IReadOnlyList<DeliverySaveSnapshot> CaptureAll()
        {
            // Sorting by ordinal key makes saves come out in the same order regardless of
            // dictionary order.
            var snapshots = new DeliverySaveSnapshot[_deliveries.Count];
            var index = 0;
            foreach (var session in _deliveries.Values)
            {
                snapshots[index++] = new DeliverySaveSnapshot(
                    session.Definition.Key,
                    session.State,
                    session.AssignedPlayer,
                    session.AcceptedTick,
                    session.DeliveredTick);
            }

            // Zero or one snapshot needs no sort.
            if (snapshots.Length > 1)
            {
                Array.Sort(snapshots, (a, b) => string.CompareOrdinal(a.Key.Value, b.Key.Value));
            }
            return snapshots;
        }

        /// <summary>
        /// Restores delivery sessions from a snapshot.
        /// </summary>
        public void RestoreAll(IEnumerable<DeliverySaveSnapshot> snapshots)
        {
            // Null snapshots and unknown keys are ignored. Sessions with no matching snapshot keep
            // their current state rather than being reset.
            if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));

            foreach (var snap in snapshots)
            {
                if (snap != null && _deliveries.TryGetValue(snap.Key, out var session))
                {
                    session.State = snap.State;
                    session.AssignedPlayer = snap.AssignedPlayer;
                    session.AcceptedTick = snap.AcceptedTick;
                    session.DeliveredTick = snap.DeliveredTick;
                }
            }
        }

        private static DeliveryStatus BuildStatus(DeliverySession session) =>
            new DeliveryStatus(
                session.Definition.Key,
                session.State,
                session.AssignedPlayer,
                session.AcceptedTick,
                session.DeliveredTick);
    }
}
