/*
 * Keeps the client's copy of living-village state: gathering nodes, market snapshots, commission
 * boards and the local player's active commissions. Full snapshots replace a whole collection,
 * while deltas and keyed snapshots overwrite single entries. A gathering delta applied before the
 * first gathering snapshot is therefore wiped when that snapshot arrives. Set the local player id
 * before applying commission snapshots so that other players' lists are refused; until then any
 * owner's list is accepted. The read-only properties and TryGet methods expose the same
 * dictionaries the Apply methods mutate.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaLivingVillageClientCache
    {
        private readonly Dictionary<GatheringNodeId, GatheringNodeState> _gatheringNodes = new Dictionary<GatheringNodeId, GatheringNodeState>();
        private readonly Dictionary<ContentKey, IxdeZaMarketSnapshotBroadcast> _markets = new Dictionary<ContentKey, IxdeZaMarketSnapshotBroadcast>();
        private readonly Dictionary<ContentKey, CommissionBoardSnapshot> _boards = new Dictionary<ContentKey, CommissionBoardSnapshot>();
        private readonly Dictionary<ulong, ActiveCommission> _activeCommissions = new Dictionary<ulong, ActiveCommission>();

        public EntityId LocalPlayerId { get; private set; }

        public IReadOnlyDictionary<GatheringNodeId, GatheringNodeState> GatheringNodes => _gatheringNodes;
        public IReadOnlyDictionary<ContentKey, IxdeZaMarketSnapshotBroadcast> Markets => _markets;
        public IReadOnlyDictionary<ContentKey, CommissionBoardSnapshot> Boards => _boards;
        public IReadOnlyDictionary<ulong, ActiveCommission> ActiveCommissions => _activeCommissions;

        public void SetLocalPlayerId(EntityId playerId)
        {
            LocalPlayerId = playerId;
        }

        public void ApplyGatheringSnapshot(IxdeZaGatheringNodeSnapshotBroadcast snapshot)
        {
            // The clear runs before the null check, so a snapshot with no node array empties the
            // cache instead of leaving stale nodes.
            _gatheringNodes.Clear();
            if (snapshot.Nodes == null)
            {
                return;
            }

            for (var i = 0; i < snapshot.Nodes.Length; i++)
            {
                var state = IxdeZaLivingVillageWireCodec.FromWire(snapshot.Nodes[i]);
                // Assigning by indexer means a repeated id in the array keeps the last state
                // listed.
                _gatheringNodes[state.Id] = state;
            }
        }

        public void ApplyGatheringDelta(IxdeZaGatheringNodeDeltaBroadcast delta)
        {
            // This is an upsert: an unknown node is added. Nothing here compares revisions, so
            // whichever delta is applied last wins.
            var state = IxdeZaLivingVillageWireCodec.FromWire(delta.Node);
            _gatheringNodes[state.Id] = state;
        }

        public void ApplyMarketSnapshot(IxdeZaMarketSnapshotBroadcast snapshot)
        {
            // A snapshot without a key has no entry to be filed under, so it is dropped.
            if (string.IsNullOrEmpty(snapshot.MarketKey))
            {
                return;
            }

            var key = ContentKey.Parse(snapshot.MarketKey);
            // The broadcast is stored as received, keyed by the parsed key rather than the raw
            // string.
            _markets[key] = snapshot;
        }

        public void ApplyBoardSnapshot(IxdeZaCommissionBoardSnapshotBroadcast snapshot)
        {
            if (string.IsNullOrEmpty(snapshot.BoardKey))
            {
                return;
            }

            var board = IxdeZaLivingVillageWireCodec.FromWire(snapshot);
            // The board is keyed by the decoded snapshot's BoardKey, not by the wire string.
            _boards[board.BoardKey] = board;
        }

        public bool TryApplyPlayerCommissions(IxdeZaPlayerCommissionsSnapshotBroadcast snapshot)
        {
            // The owner filter applies only once a valid local id is set.
            if (LocalPlayerId.IsValid && snapshot.OwnerId != LocalPlayerId.Value)
            {
                return false;
            }
            // The list is cleared only after the owner check passes, so a refused snapshot leaves
            // the current list intact. A null array yields an empty list.
            _activeCommissions.Clear();
            if (snapshot.ActiveCommissions != null)
            {
                for (var i = 0; i < snapshot.ActiveCommissions.Length; i++)
                {
                    var commission = IxdeZaLivingVillageWireCodec.FromWire(snapshot.ActiveCommissions[i]);
                    _activeCommissions[commission.InstanceId] = commission;
                }
            }
            return true;
        }

        public bool TryGetGatheringNode(GatheringNodeId id, out GatheringNodeState state)
        {
            return _gatheringNodes.TryGetValue(id, out state);
        }

        public bool TryGetMarket(ContentKey marketKey, out IxdeZaMarketSnapshotBroadcast market)
        {
            return _markets.TryGetValue(marketKey, out market);
        }

        public bool TryGetBoard(ContentKey boardKey, out CommissionBoardSnapshot board)
        {
            return _boards.TryGetValue(boardKey, out board);
        }

        public bool TryGetActiveCommission(ulong instanceId, out ActiveCommission commission)
        {
            return _activeCommissions.TryGetValue(instanceId, out commission);
        }

        public IReadOnlyList<ActiveCommission> GetActiveCommissions()
        {
            if (_activeCommissions.Count == 0)
            {
                return Array.Empty<ActiveCommission>();
            }

            // The values are copied into a new array, so callers keep a stable list when a later
            // snapshot clears the dictionary. The order follows dictionary enumeration.
            var result = new ActiveCommission[_activeCommissions.Count];
            var index = 0;
            foreach (var item in _activeCommissions.Values)
            {
                result[index++] = item;
            }
            return result;
        }
    }
}
