/*
 * Turns client command broadcasts for gathering, market trading and commissions into calls on the
 * authoritative gathering, market and commission-board runtimes, and turns their state back into
 * wire snapshots. Each Process method parses wire strings and raw enum bytes, runs its own
 * precondition checks, then delegates. Failures come back as result values or false, not
 * exceptions. Commission actions also return refreshed board and per-player snapshots so the
 * caller can rebroadcast them after a success. Inventories, ItemCatalog and Progressions may be
 * null, and the operations that need them reject in that case.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaLivingVillageServerSession
    {
        public GatheringAuthority Gathering { get; }
        public SettlementMarketAuthority Market { get; }
        public CommissionBoardRuntime CommissionBoard { get; }
        public InventoryStore Inventories { get; }
        public ActiveWorldPackSet PackSet { get; }
        public FrozenItemCatalog ItemCatalog { get; }
        public ProgressionStore Progressions { get; }

        /// <summary>Radius for proximity-filtered authoritative gathering snapshots when observer info is provided.</summary>
        public float ProximityRadius { get; set; } = 128f;

        /// <summary>
        /// Gathering, market, commission board and pack set are required and throw when null. The
        /// inventory store, catalog and progression store are optional. The proximityRadius
        /// argument overwrites the property's initializer, so both defaults must stay in step.
        /// </summary>
        public IxdeZaLivingVillageServerSession(
            GatheringAuthority gathering,
            SettlementMarketAuthority market,
            CommissionBoardRuntime commissionBoard,
            InventoryStore inventories,
            ActiveWorldPackSet packSet,
            float proximityRadius = 128f,
            FrozenItemCatalog itemCatalog = null,
            ProgressionStore progressions = null)
        {
            Gathering = gathering ?? throw new ArgumentNullException(nameof(gathering));
            Market = market ?? throw new ArgumentNullException(nameof(market));
            CommissionBoard = commissionBoard ?? throw new ArgumentNullException(nameof(commissionBoard));
            Inventories = inventories;
            PackSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
            ProximityRadius = proximityRadius;
            ItemCatalog = itemCatalog;
            Progressions = progressions;
        }

        public GatheringTransactionResult ProcessGatheringInteract(
            EntityId actor,
            IxdeZaGatheringInteractCommandBroadcast command,
            uint currentTick)
        {
            IDisposable scope;
            // When the authority will not open a mutation scope, the interaction is rejected with
            // ResultCommitFailed and nothing is touched.
            if (!Gathering.TryBeginMutation(out scope))
            {
                return GatheringTransactionResult.Reject(
                    GatheringTransactionStatus.ResultCommitFailed,
                    "Gathering mutations are reserved; retry after publication.");
            }
            // The using block disposes the scope on every return below, including the early
            // rejections.
            using (scope)
            {

            // The authority must be bound to this session's pack set and inventory store before
            // any item can be granted.
            if (Inventories == null || !Gathering.IsBoundTo(PackSet, Inventories))
            {
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.ItemNotFound, "Authoritative gathering inventory is unavailable.");
            }

            var nodeId = new GatheringNodeId(command.NodeId);
            GatheringNodeState currentNode;
            if (!Gathering.TryGetNode(nodeId, out currentNode))
            {
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.NodeNotFound, "Gathering node not found.");
            }
            ResolvedGatheringNodeDefinition definition;
            ItemCatalogEntry yieldItem;
            // TryGather needs the yield item's MaximumStack. A missing node definition, a null
            // catalog or an unknown yield item all reject as ItemNotFound.
            if (!PackSet.TryGetGatheringNode(currentNode.Definition, out definition)
                || ItemCatalog == null
                || !ItemCatalog.TryGet(definition.YieldItem, out yieldItem))
            {
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.ItemNotFound, "Gathering item catalog is unavailable.");
            }

            // Distance, tool handle, tool tier, inventory revision and intent ticket are passed
            // unchanged from the client command.
            return Gathering.TryGather(
                actor,
                nodeId,
                command.ActorDistance,
                currentTick,
                new ContentHandle(command.EquippedToolHandle),
                command.ActorToolTier,
                command.ExpectedInventoryRevision,
                yieldItem.MaximumStack,
                command.IntentTicket);
            }
        }

        /// <summary>
        /// Runs quote, staleness check, inventory check, then execution, in that order.
        /// playerCurrency is passed by reference; it is echoed into every result and changed only
        /// by TryExecuteTrade.
        /// </summary>
        public MarketTradeResult ProcessMarketTrade(
            EntityId actor,
            IxdeZaMarketTradeCommandBroadcast command,
            uint currentTick,
            ref long playerCurrency)
        {
            var marketKey = ContentKey.Parse(command.MarketKey);
            var itemKey = ContentKey.Parse(command.ItemKey);
            // The raw byte is cast without a range check here.
            var tradeType = (MarketTradeType)command.TradeType;

            MarketQuote quote;
            MarketTradeStatus quoteFailure;
            if (!Market.TryCreateQuote(marketKey, tradeType, itemKey, command.Quantity, currentTick, out quote, out quoteFailure))
            {
                // With no quote, the failure result is built by hand: price fields are zero, the
                // revision is the market's current one, and the currency is unchanged.
                return new MarketTradeResult(quoteFailure, marketKey, tradeType, itemKey, command.Quantity,
                    0, 0, Market.GetMarketRevision(marketKey), 0, 0, playerCurrency);
            }

            // An ExpectedRevision of 0 skips the staleness check. For example, a client that
            // expected 5 when the quote says 6 gets StaleQuote.
            if (command.ExpectedRevision != 0 && quote.MarketRevision != command.ExpectedRevision)
            {
                return MarketTradeResult.Fail(MarketTradeStatus.StaleQuote, quote, playerCurrency);
            }

            if (Inventories == null)
            {
                return MarketTradeResult.Fail(MarketTradeStatus.InventoryOperationFailed, quote, playerCurrency);
            }

            MarketTradeResult result;
            // The bool return is ignored; the out result carries the status.
            Market.TryExecuteTrade(actor, quote, currentTick, ref playerCurrency, Inventories, out result);
            return result;
        }

        /// <summary>
        /// Wallet overload. Complete needs an account owned by the actor so rewards land in the
        /// real wallet. Other actions without an account run against a local zero balance whose
        /// changes are discarded.
        /// </summary>
        public bool ProcessCommissionAction(
            EntityId actor,
            IxdeZaCommissionActionCommandBroadcast command,
            uint currentTick,
            int playerReputation,
            IxdeZaPlayerCurrencyAccount currencyAccount,
            out IxdeZaCommissionActionResultBroadcast resultWire,
            out IxdeZaCommissionBoardSnapshotBroadcast updatedBoard,
            out IxdeZaPlayerCommissionsSnapshotBroadcast updatedPlayerCommissions)
        {
            if (command.Action == (byte)IxdeZaCommissionActionKind.Complete)
            {
                if (currencyAccount == null || currencyAccount.Owner != actor)
                {
                    // The refusal mirrors the request id and commission id so the client can match
                    // it, and it returns no snapshots.
                    resultWire = new IxdeZaCommissionActionResultBroadcast
                    {
                        RequestId = command.RequestId,
                        Action = command.Action,
                        Status = (byte)CommissionCompleteStatus.NotReady,
                        Message = "The player's authoritative wallet is not ready.",
                        CommissionInstanceId = command.ActiveCommissionId
                    };
                    updatedBoard = default;
                    updatedPlayerCommissions = default;
                    return false;
                }
            }

            long playerCurrency = 0;
            if (currencyAccount == null)
            {
                return ProcessCommissionAction(
                    actor,
                    command,
                    currentTick,
                    playerReputation,
                    ref playerCurrency,
                    out resultWire,
                    out updatedBoard,
                    out updatedPlayerCommissions);
            }

            // The account's Value is passed by reference, so currency granted on completion is
            // written straight into the wallet.
            return ProcessCommissionAction(
                actor,
                command,
                currentTick,
                playerReputation,
                ref currencyAccount.Value,
                out resultWire,
                out updatedBoard,
                out updatedPlayerCommissions);
        }

        /// <summary>
        /// Core overload. It dispatches on the action byte and fills a result broadcast for every
        /// branch. Snapshots are filled only on success.
        /// </summary>
        public bool ProcessCommissionAction(
            EntityId actor,
            IxdeZaCommissionActionCommandBroadcast command,
            uint currentTick,
            int playerReputation,
            ref long playerCurrency,
            out IxdeZaCommissionActionResultBroadcast resultWire,
            out IxdeZaCommissionBoardSnapshotBroadcast updatedBoard,
            out IxdeZaPlayerCommissionsSnapshotBroadcast updatedPlayerCommissions)
        {
            var actionKind = (IxdeZaCommissionActionKind)command.Action;
            // An empty board key becomes default(ContentKey). Complete can still recover the board
            // from the commission, but Abandon then sends no board snapshot.
            var boardKey = string.IsNullOrEmpty(command.BoardKey) ? default(ContentKey) : ContentKey.Parse(command.BoardKey);
            // Defaulting the outs up front means every failure path returns empty snapshots.
            updatedBoard = default;
            updatedPlayerCommissions = default;

            if (actionKind == IxdeZaCommissionActionKind.Accept)
            {
                CommissionAcceptResult acceptResult;
                var success = CommissionBoard.TryAcceptCommission(
                    actor,
                    boardKey,
                    command.SlotIndex,
                    currentTick,
                    playerReputation,
                    out acceptResult);

                resultWire = new IxdeZaCommissionActionResultBroadcast
                {
                    RequestId = command.RequestId,
                    Action = (byte)actionKind,
                    Status = (byte)acceptResult.Status,
                    Message = acceptResult.Message,
                    CommissionInstanceId = acceptResult.Commission != null ? (ulong)acceptResult.Commission.InstanceId : 0,
                    GrantedReward = default
                };

                // After an accept, the board is re-read at currentTick and the actor's commission
                // list is re-captured for rebroadcast.
                if (success)
                {
                    var board = CommissionBoard.GetBoardSnapshot(boardKey, currentTick);
                    updatedBoard = IxdeZaLivingVillageWireCodec.ToWire(board);
                    updatedPlayerCommissions = CapturePlayerCommissionsSnapshot(actor);
                }

                return success;
            }
            else if (actionKind == IxdeZaCommissionActionKind.Complete)
            {
                CommissionCompleteResult completeResult;
                // Rewards may touch the pack set, catalog, inventories, currency and progressions,
                // which are passed through as they are, including nulls.
                var success = CommissionBoard.TryCompleteCommissionWithRewards(
                    actor,
                    command.ActiveCommissionId,
                    currentTick,
                    PackSet,
                    ItemCatalog,
                    Inventories,
                    ref playerCurrency,
                    Progressions,
                    out completeResult);

                resultWire = new IxdeZaCommissionActionResultBroadcast
                {
                    RequestId = command.RequestId,
                    Action = (byte)actionKind,
                    Status = (byte)completeResult.Status,
                    Message = completeResult.Message,
                    CommissionInstanceId = command.ActiveCommissionId,
                    GrantedReward = completeResult.GrantedReward != null
                        ? IxdeZaLivingVillageWireCodec.ToWire(completeResult.GrantedReward)
                        : default
                };

                if (success)
                {
                    var completedCommission = default(ActiveCommission);
                    // If the commission can still be looked up after completion, its own board key
                    // replaces the command's. If neither key is valid, updatedBoard stays default.
                    if (CommissionBoard.TryGetActiveCommission(command.ActiveCommissionId, out completedCommission))
                    {
                        boardKey = completedCommission.BoardKey;
                    }

                    if (boardKey.IsValid)
                    {
                        var board = CommissionBoard.CaptureBoardSnapshot(boardKey);
                        updatedBoard = IxdeZaLivingVillageWireCodec.ToWire(board);
                    }
                    updatedPlayerCommissions = CapturePlayerCommissionsSnapshot(actor);
                }

                return success;
            }
            else if (actionKind == IxdeZaCommissionActionKind.Abandon)
            {
                CommissionAbandonResult abandonResult;
                var success = CommissionBoard.TryAbandonCommission(
                    actor,
                    command.ActiveCommissionId,
                    currentTick,
                    out abandonResult);

                resultWire = new IxdeZaCommissionActionResultBroadcast
                {
                    RequestId = command.RequestId,
                    Action = (byte)actionKind,
                    Status = (byte)abandonResult.Status,
                    Message = abandonResult.Message,
                    CommissionInstanceId = command.ActiveCommissionId,
                    GrantedReward = default
                };

                if (success)
                {
                    // Abandon uses only the board key sent with the command.
                    if (boardKey.IsValid)
                    {
                        var board = CommissionBoard.GetBoardSnapshot(boardKey, currentTick);
                        updatedBoard = IxdeZaLivingVillageWireCodec.ToWire(board);
                    }
                    updatedPlayerCommissions = CapturePlayerCommissionsSnapshot(actor);
                }

                return success;
            }
            else
            {
                // An unrecognised action reports status 0 with no instance id, returns false, and
                // leaves both snapshots default.
                resultWire = new IxdeZaCommissionActionResultBroadcast
                {
                    RequestId = command.RequestId,
                    Action = (byte)actionKind,
                    Status = 0,
                    Message = "Unknown commission action",
                    CommissionInstanceId = 0,
                    GrantedReward = default
                };
                return false;
            }
        }

        public IxdeZaGatheringNodeSnapshotBroadcast CaptureGatheringSnapshot(Vector3? observerPosition = null)
        {
            // Filtering happens only with an observer position and a positive radius. A radius of
            // zero or less, or no observer, sends every active node.
            if (observerPosition.HasValue && ProximityRadius > 0)
            {
                var filtered = IxdeZaLivingVillageProximity.FilterNodesByProximity(
                    Gathering.ActiveNodes, observerPosition.Value, ProximityRadius);
                return new IxdeZaGatheringNodeSnapshotBroadcast { Nodes = filtered };
            }
            return IxdeZaLivingVillageWireCodec.ToWire(Gathering.ActiveNodes);
        }

        public IxdeZaMarketSnapshotBroadcast CaptureMarketSnapshot(ContentKey marketKey)
        {
            return IxdeZaLivingVillageWireCodec.ToWire(Market, marketKey, PackSet);
        }

        public IxdeZaCommissionBoardSnapshotBroadcast CaptureBoardSnapshot(ContentKey boardKey, uint currentTick)
        {
            var snapshot = CommissionBoard.GetBoardSnapshot(boardKey, currentTick);
            return IxdeZaLivingVillageWireCodec.ToWire(snapshot);
        }

        /// <summary>
        /// OwnerId carries the player's raw Value, which the client cache compares with its
        /// LocalPlayerId.Value before accepting the list.
        /// </summary>
        public IxdeZaPlayerCommissionsSnapshotBroadcast CapturePlayerCommissionsSnapshot(EntityId player)
        {
            var commissions = CommissionBoard.GetActiveCommissions(player);
            // The array is sized to the exact count, so a player with no commissions gets an empty
            // array, not null.
            var wireArray = new IxdeZaActiveCommissionWire[commissions.Count];
            for (var i = 0; i < commissions.Count; i++)
            {
                wireArray[i] = IxdeZaLivingVillageWireCodec.ToWire(commissions[i]);
            }
            return new IxdeZaPlayerCommissionsSnapshotBroadcast
            {
                OwnerId = player.Value,
                ActiveCommissions = wireArray
            };
        }
    }
}
