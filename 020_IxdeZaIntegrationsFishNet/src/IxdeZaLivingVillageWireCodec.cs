/*
 * Converts Living Village simulation state to and from flat wire records of numbers, strings and
 * arrays. This covers gathering nodes and harvest results, market snapshots and trades, commission
 * slots, boards, rewards and active commissions. ToWire overloads flatten typed ids, handles and
 * keys to raw values and casts enums to bytes. The matching FromWire overloads rebuild the typed
 * values, mapping a zero entity id to EntityId.None. Nested records reuse the element overloads:
 * board snapshots go through the slot codec, and active commissions go through the objective and
 * reward codecs. The class keeps no state; market snapshots read live stock and prices from the
 * market authority and content pack at call time.
 */
namespace IxdeZa.Integrations.FishNet
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using IxdeZa.Core.Content;
    using IxdeZa.Core.Entities;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.Simulation;

    /// <summary>Wire serialization codec for Living Village systems.</summary>
    public static class IxdeZaLivingVillageWireCodec
    {
        /// <summary>
        /// The local index packs a 16×16×16 chunk with x varying fastest, then y, then z, and the
        /// chunk coordinate is scaled by 16. For example, LocalIndex 300 in chunk (1, 0, -1) gives
        /// lx = 12, ly = 18 % 16 = 2 and lz = 1, so the position is (28, 2, -15).
        /// </summary>
        public static Vector3 NodeToWorldPosition(IxdeZaGatheringNodeWire wire)
        {
            int lx = wire.LocalIndex % 16;
            int ly = (wire.LocalIndex / 16) % 16;
            int lz = wire.LocalIndex / 256;
            return new Vector3(wire.ChunkX * 16f + lx, wire.ChunkY * 16f + ly, wire.ChunkZ * 16f + lz);
        }

        /// <summary>
        /// Throws on null rather than producing an empty record. This is why callers that take
        /// collections skip null entries before calling it.
        /// </summary>
        public static IxdeZaGatheringNodeWire ToWire(GatheringNodeState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            return new IxdeZaGatheringNodeWire
            {
                NodeId = state.Id.Value,
                DefinitionHandle = state.Definition.Value,
                ChunkX = state.Address.Chunk.X,
                ChunkY = state.Address.Chunk.Y,
                ChunkZ = state.Address.Chunk.Z,
                LocalIndex = state.Address.LocalIndex,
                CurrentStock = state.CurrentStock,
                MaxStock = state.MaxStock,
                NextRespawnTick = state.NextRespawnTick,
                ClaimedOwner = state.ClaimedOwner.Value,
                ReservationExpiryTick = state.ReservationExpiryTick
            };
        }

        public static GatheringNodeState FromWire(IxdeZaGatheringNodeWire wire)
        {
            var id = new GatheringNodeId(wire.NodeId);
            var def = new ContentHandle(wire.DefinitionHandle);
            var addr = new VoxelAddress(new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ), wire.LocalIndex);
            // A zero owner on the wire means unclaimed and becomes EntityId.None instead of an
            // entity with id 0.
            var owner = wire.ClaimedOwner == 0UL ? EntityId.None : new EntityId(wire.ClaimedOwner);
            return new GatheringNodeState(id, def, addr, wire.CurrentStock, wire.MaxStock, wire.NextRespawnTick, owner, wire.ReservationExpiryTick);
        }

        /// <summary>
        /// A null input yields an empty Nodes array, never a null one. Null entries are dropped, so
        /// Nodes can be shorter than the input sequence.
        /// </summary>
        public static IxdeZaGatheringNodeSnapshotBroadcast ToWire(IEnumerable<GatheringNodeState> states)
        {
            if (states == null) return new IxdeZaGatheringNodeSnapshotBroadcast { Nodes = Array.Empty<IxdeZaGatheringNodeWire>() };
            var list = new List<IxdeZaGatheringNodeWire>();
            foreach (var s in states)
            {
                if (s == null) continue;
                list.Add(ToWire(s));
            }
            return new IxdeZaGatheringNodeSnapshotBroadcast { Nodes = list.ToArray() };
        }

        /// <summary>
        /// Status and Quality travel as bytes and are cast back to their enums in the matching
        /// FromWire. A null message is sent as an empty string.
        /// </summary>
        public static IxdeZaGatheringInteractResultBroadcast ToWire(ulong requestId, GatheringTransactionResult result)
        {
            var wire = new IxdeZaGatheringInteractResultBroadcast
            {
                RequestId = requestId,
                Status = (byte)result.Status,
                Message = result.Message ?? string.Empty,
                Node = result.NodeState != null ? ToWire(result.NodeState) : new IxdeZaGatheringNodeWire(),
                YieldItemHandle = result.YieldStack.Item.Value,
                YieldQuantity = result.YieldStack.Quantity,
                Quality = (byte)result.Quality,
                HasEvidence = result.HasEvidence,
                EvidenceId = result.Evidence.Id.Value,
                EvidenceActorId = result.Evidence.Actor.Value,
                EvidenceMasteryHandle = result.Evidence.Mastery.Value,
                EvidenceOutcomeMagnitude = result.Evidence.OutcomeMagnitude
            };
            return wire;
        }

        /// <summary>
        /// Reverses the harvest result encoding, so the value of each wire field decides whether
        /// the matching part is rebuilt or left empty.
        /// </summary>
        public static GatheringTransactionResult FromWire(IxdeZaGatheringInteractResultBroadcast wire)
        {
            var status = (GatheringTransactionStatus)wire.Status;
            // A NodeId of 0 is the marker for an absent node, matching the default record written
            // by ToWire.
            var state = wire.Node.NodeId != 0UL ? FromWire(wire.Node) : null;
            // A zero item handle means nothing was yielded, so the quantity is ignored and
            // ItemStack.Empty is used.
            var stack = wire.YieldItemHandle != 0U ? new ItemStack(new ContentHandle(wire.YieldItemHandle), wire.YieldQuantity) : ItemStack.Empty;
            var quality = (GatheringQuality)wire.Quality;
            var evidence = default(MasteryEvidence);
            // Evidence is rebuilt only when the flag is set and the actor, mastery handle and
            // magnitude are all non-zero; otherwise the result carries default(MasteryEvidence).
            if (wire.HasEvidence && wire.EvidenceActorId != 0UL && wire.EvidenceMasteryHandle != 0U && wire.EvidenceOutcomeMagnitude > 0U)
            {
                // Only the id, actor, mastery handle and magnitude come from the wire. The kind is
                // always HarvestPerformed, and the remaining constructor arguments are fixed
                // values.
                evidence = new MasteryEvidence(
                    new MasteryEvidenceId(wire.EvidenceId),
                    new EntityId(wire.EvidenceActorId),
                    new ContentHandle(wire.EvidenceMasteryHandle),
                    MasteryEvidenceKind.HarvestPerformed,
                    0UL,
                    0UL,
                    wire.EvidenceOutcomeMagnitude,
                    1000,
                    1000,
                    1000,
                    1);
            }
            return new GatheringTransactionResult(status, wire.Message, state, stack, quality, evidence);
        }

        /// <summary>
        /// Throws on a null authority or pack set. Commodities are listed in the order the market
        /// definition enumerates them.
        /// </summary>
        public static IxdeZaMarketSnapshotBroadcast ToWire(SettlementMarketAuthority authority, ContentKey marketKey, ActiveWorldPackSet packSet)
        {
            if (authority == null) throw new ArgumentNullException(nameof(authority));
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));

            // An unknown market key still returns a snapshot, with revision 0, currency 0 and no
            // commodities, so the client receives a well-formed empty market.
            if (!packSet.TryGetMarket(marketKey, out var marketDef))
            {
                return new IxdeZaMarketSnapshotBroadcast
                {
                    MarketKey = marketKey.Value,
                    Revision = 0,
                    Currency = 0,
                    Commodities = Array.Empty<IxdeZaMarketCommodityWire>()
                };
            }

            var revision = authority.GetMarketRevision(marketKey);
            var currency = authority.GetMarketCurrency(marketKey);
            // The list is sized to the commodity count up front, since every commodity adds
            // exactly one entry.
            var list = new List<IxdeZaMarketCommodityWire>(marketDef.Commodities.Count);

            foreach (var kvp in marketDef.Commodities)
            {
                var itemHandle = kvp.Key;
                // Commodities are keyed by content handle, but the authority is queried by
                // ContentKey. Each handle is therefore resolved to its declaration to get the key.
                var itemDecl = packSet.Content.GetDeclaration(itemHandle);
                var itemKey = itemDecl.Key;

                // Stock is read once and passed to both price calculations, so the buy and sell
                // prices are quoted against the same stock level.
                var stock = authority.GetMarketStock(marketKey, itemKey);
                var buyPrice = authority.CalculateUnitPrice(marketKey, itemKey, MarketTradeType.Buy, stock);
                var sellPrice = authority.CalculateUnitPrice(marketKey, itemKey, MarketTradeType.Sell, stock);

                list.Add(new IxdeZaMarketCommodityWire
                {
                    ItemKey = itemKey.Value,
                    CurrentStock = stock,
                    UnitBuyPrice = buyPrice,
                    UnitSellPrice = sellPrice
                });
            }

            return new IxdeZaMarketSnapshotBroadcast
            {
                MarketKey = marketKey.Value,
                Revision = revision,
                Currency = currency,
                Commodities = list.ToArray()
            };
        }

        /// <summary>
        /// Keys are sent as their string values and enums as bytes; FromWire parses the keys back
        /// with ContentKey.Parse.
        /// </summary>
        public static IxdeZaMarketTradeResultBroadcast ToWire(ulong requestId, MarketTradeResult result)
        {
            return new IxdeZaMarketTradeResultBroadcast
            {
                RequestId = requestId,
                Status = (byte)result.Status,
                MarketKey = result.MarketKey.Value,
                TradeType = (byte)result.TradeType,
                ItemKey = result.ItemKey.Value,
                Quantity = result.Quantity,
                UnitPrice = result.UnitPrice,
                TotalPrice = result.TotalPrice,
                PostTradeRevision = result.PostTradeRevision,
                PostTradeMarketCurrency = result.PostTradeMarketCurrency,
                PostTradeMarketStock = result.PostTradeMarketStock,
                PostTradePlayerCurrency = result.PostTradePlayerCurrency
            };
        }

        public static MarketTradeResult FromWire(IxdeZaMarketTradeResultBroadcast wire)
        {
            return new MarketTradeResult(
                (MarketTradeStatus)wire.Status,
                ContentKey.Parse(wire.MarketKey),
                (MarketTradeType)wire.TradeType,
                ContentKey.Parse(wire.ItemKey),
                wire.Quantity,
                wire.UnitPrice,
                wire.TotalPrice,
                wire.PostTradeRevision,
                wire.PostTradeMarketCurrency,
                wire.PostTradeMarketStock,
                wire.PostTradePlayerCurrency);
        }

        /// <summary>
        /// Slot status and category are byte-cast enums. An unaccepted slot carries the raw value
        /// of its AcceptedBy id, which FromWire turns back into EntityId.None when it is 0.
        /// </summary>
        public static IxdeZaCommissionSlotWire ToWire(CommissionSlot slot)
        {
            return new IxdeZaCommissionSlotWire
            {
                SlotIndex = slot.SlotIndex,
                CommissionKey = slot.CommissionKey.Value,
                Category = (byte)slot.Category,
                CycleIndex = slot.CycleIndex,
                Status = (byte)slot.Status,
                AcceptedBy = slot.AcceptedBy.Value,
                AcceptedTick = slot.AcceptedTick,
                ExpiryTick = slot.ExpiryTick
            };
        }

        public static CommissionSlot FromWire(IxdeZaCommissionSlotWire wire)
        {
            return new CommissionSlot(
                wire.SlotIndex,
                ContentKey.Parse(wire.CommissionKey),
                (CommissionCategory)wire.Category,
                wire.CycleIndex,
                (CommissionSlotStatus)wire.Status,
                wire.AcceptedBy == 0UL ? EntityId.None : new EntityId(wire.AcceptedBy),
                wire.AcceptedTick,
                wire.ExpiryTick);
        }

        /// <summary>
        /// A null snapshot produces a default broadcast instead of throwing. Slots keep their list
        /// order, index for index.
        /// </summary>
        public static IxdeZaCommissionBoardSnapshotBroadcast ToWire(CommissionBoardSnapshot snapshot)
        {
            if (snapshot == null) return new IxdeZaCommissionBoardSnapshotBroadcast();
            var slotsWire = new IxdeZaCommissionSlotWire[snapshot.Slots.Count];
            for (var i = 0; i < snapshot.Slots.Count; i++)
            {
                slotsWire[i] = ToWire(snapshot.Slots[i]);
            }
            return new IxdeZaCommissionBoardSnapshotBroadcast
            {
                BoardKey = snapshot.BoardKey.Value,
                CycleIndex = snapshot.CycleIndex,
                CycleStartTick = snapshot.CycleStartTick,
                NextCycleTick = snapshot.NextCycleTick,
                Slots = slotsWire
            };
        }

        public static CommissionBoardSnapshot FromWire(IxdeZaCommissionBoardSnapshotBroadcast wire)
        {
            // A null Slots array on the wire is read as an empty board rather than an error.
            var slots = new CommissionSlot[wire.Slots?.Length ?? 0];
            if (wire.Slots != null)
            {
                for (var i = 0; i < wire.Slots.Length; i++)
                {
                    slots[i] = FromWire(wire.Slots[i]);
                }
            }
            return new CommissionBoardSnapshot(
                ContentKey.Parse(wire.BoardKey),
                wire.CycleIndex,
                wire.CycleStartTick,
                wire.NextCycleTick,
                slots);
        }

        /// <summary>
        /// A null reward produces a default record. This also covers an active commission that has
        /// no reward.
        /// </summary>
        public static IxdeZaCommissionRewardWire ToWire(CommissionReward reward)
        {
            if (reward == null) return new IxdeZaCommissionRewardWire();
            var itemsWire = new IxdeZaCommissionItemRewardWire[reward.ItemRewards.Count];
            for (var i = 0; i < reward.ItemRewards.Count; i++)
            {
                itemsWire[i] = new IxdeZaCommissionItemRewardWire
                {
                    ItemKey = reward.ItemRewards[i].ItemKey.Value,
                    Amount = reward.ItemRewards[i].Amount
                };
            }
            return new IxdeZaCommissionRewardWire
            {
                CurrencyReward = reward.CurrencyReward,
                ReputationFactionKey = reward.ReputationFactionKey.IsValid ? reward.ReputationFactionKey.Value : string.Empty,
                ReputationReward = reward.ReputationReward,
                ItemRewards = itemsWire
            };
        }

        public static CommissionReward FromWire(IxdeZaCommissionRewardWire wire)
        {
            var itemRewards = new List<CommissionItemReward>();
            if (wire.ItemRewards != null)
            {
                for (var i = 0; i < wire.ItemRewards.Length; i++)
                {
                    // Item entries with a null or empty key are dropped, so the rebuilt list can
                    // be shorter than the wire array.
                    if (!string.IsNullOrEmpty(wire.ItemRewards[i].ItemKey))
                    {
                        itemRewards.Add(new CommissionItemReward(
                            ContentKey.Parse(wire.ItemRewards[i].ItemKey),
                            wire.ItemRewards[i].Amount));
                    }
                }
            }
            return new CommissionReward(
                wire.CurrencyReward,
                string.IsNullOrEmpty(wire.ReputationFactionKey) ? ContentKey.None : ContentKey.Parse(wire.ReputationFactionKey),
                wire.ReputationReward,
                itemRewards);
        }

        public static IxdeZaCommissionObjectiveWire ToWire(QuestObjectiveProgress objective)
        {
            return new IxdeZaCommissionObjectiveWire
            {
                ObjectiveId = objective.Id.Value,
                Kind = (byte)objective.Kind,
                CurrentProgress = objective.CurrentProgress,
                TargetProgress = objective.TargetProgress,
                Status = (byte)objective.Status
            };
        }

        /// <summary>
        /// The wire record has no owner, so the caller passes it in. The content handle and the
        /// other fields that are not on the wire are set to fixed values.
        /// </summary>
        public static QuestObjectiveProgress FromWire(IxdeZaCommissionObjectiveWire wire, EntityId owner)
        {
            return new QuestObjectiveProgress(
                new QuestObjectiveId(wire.ObjectiveId),
                new ContentHandle(1),
                (QuestObjectiveKind)wire.Kind,
                owner,
                wire.CurrentProgress,
                wire.TargetProgress,
                0,
                (QuestObjectiveStatus)wire.Status,
                0,
                0);
        }

        /// <summary>
        /// A null commission produces a default record. Objectives are encoded in list order, and
        /// the reward is nested through the reward codec.
        /// </summary>
        public static IxdeZaActiveCommissionWire ToWire(ActiveCommission commission)
        {
            if (commission == null) return new IxdeZaActiveCommissionWire();
            var objectivesWire = new IxdeZaCommissionObjectiveWire[commission.Objectives.Count];
            for (var i = 0; i < commission.Objectives.Count; i++)
            {
                objectivesWire[i] = ToWire(commission.Objectives[i]);
            }
            return new IxdeZaActiveCommissionWire
            {
                InstanceId = commission.InstanceId,
                BoardKey = commission.BoardKey.Value,
                SlotIndex = commission.SlotIndex,
                CommissionKey = commission.CommissionKey.Value,
                Category = (byte)commission.Category,
                Owner = commission.Owner.Value,
                Objectives = objectivesWire,
                Reward = ToWire(commission.Reward),
                AcceptedTick = commission.AcceptedTick,
                ExpiryTick = commission.ExpiryTick,
                Status = (byte)commission.Status
            };
        }

        public static ActiveCommission FromWire(IxdeZaActiveCommissionWire wire)
        {
            // The owner is decoded first because every rebuilt objective receives it, as
            // objectives do not carry an owner on the wire.
            var owner = wire.Owner == 0UL ? EntityId.None : new EntityId(wire.Owner);
            var rewards = FromWire(wire.Reward);
            // A null Objectives array on the wire becomes an empty array.
            var objectives = new QuestObjectiveProgress[wire.Objectives?.Length ?? 0];
            if (wire.Objectives != null)
            {
                for (var i = 0; i < wire.Objectives.Length; i++)
                {
                    objectives[i] = FromWire(wire.Objectives[i], owner);
                }
            }
            return new ActiveCommission(
                wire.InstanceId,
                ContentKey.Parse(wire.BoardKey),
                wire.SlotIndex,
                ContentKey.Parse(wire.CommissionKey),
                (CommissionCategory)wire.Category,
                owner,
                objectives,
                rewards,
                wire.AcceptedTick,
                wire.ExpiryTick,
                (CommissionSlotStatus)wire.Status);
        }
    }
}
