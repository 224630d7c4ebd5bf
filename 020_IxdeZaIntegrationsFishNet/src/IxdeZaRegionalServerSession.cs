/*
 * Turns the server's escort, faction front, elite boss and settlement market authorities into
 * regional broadcasts. It also records what was last sent, so that later changes can go out as
 * deltas. The Capture methods build full snapshots, and CaptureBundle runs all four with one tick
 * and resets the last-sent record to match. The Check methods rebuild the current state, compare
 * it with that record, write every reported item back into it and return only the changes. Any
 * authority may be null, in which case its captures give an empty wire value or an empty array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaRegionalServerSession
    {
        private readonly EscortAuthority _escortAuthority;
        private readonly FactionFrontAuthority _frontAuthority;
        private readonly RegionalEliteBossAuthority _bossAuthority;
        private readonly SettlementMarketAuthority _marketAuthority;
        private readonly ActiveWorldPackSet _packSet;
        private readonly ContentKey _defaultEscortKey;
        private IxdeZaEscortWagonWire _lastEscortWagon;
        private bool _hasLastEscortWagon;
        private IxdeZaEliteBossWire _lastBoss;
        private bool _hasLastBoss;
        /// <summary>
        /// Last sent fronts by FrontKey; CheckFrontDeltas compares against these and writes each
        /// changed front back.
        /// </summary>
        private readonly Dictionary<string, IxdeZaFactionFrontWire> _lastFronts = new(StringComparer.Ordinal);
        /// <summary>
        /// Last sent market revision by key. A market whose revision differs, or which has no
        /// entry, is reported by CheckMarketDeltas.
        /// </summary>
        private readonly Dictionary<string, uint> _lastMarketRevisions = new(StringComparer.Ordinal);

        public IxdeZaRegionalServerSession(
            EscortAuthority escortAuthority,
            FactionFrontAuthority frontAuthority,
            RegionalEliteBossAuthority bossAuthority,
            SettlementMarketAuthority marketAuthority,
            ActiveWorldPackSet packSet,
            ContentKey defaultEscortKey = default)
        {
            _escortAuthority = escortAuthority;
            _frontAuthority = frontAuthority;
            _bossAuthority = bossAuthority;
            _marketAuthority = marketAuthority;
            _packSet = packSet;
            // An invalid key argument, including the default value, falls back to a fixed built-in
            // escort key.
            _defaultEscortKey = defaultEscortKey.IsValid
                ? defaultEscortKey
                : ContentKey.Parse("isekai:escort/regional_supply_caravan");
        }

        public EscortAuthority EscortAuthority => _escortAuthority;
        public FactionFrontAuthority FrontAuthority => _frontAuthority;
        public RegionalEliteBossAuthority BossAuthority => _bossAuthority;
        public SettlementMarketAuthority MarketAuthority => _marketAuthority;
        public ActiveWorldPackSet PackSet => _packSet;

        public IxdeZaEscortWagonSnapshotBroadcast CaptureEscortWagonSnapshot(
            uint serverTick, ContentKey escortKey = default)
        {
            ContentKey key = escortKey.IsValid ? escortKey : _defaultEscortKey;
            IxdeZaEscortWagonWire wire = default;
            // With no authority or no status for the key, the wire stays default with an empty
            // MissionKey, which the client cache treats as no wagon.
            if (_escortAuthority is not null && _escortAuthority.TryGetStatus(key, out EscortStatus status))
            {
                // Progress is computed against a total of 5 waypoints, so waypoint index 2 gives 2
                // / (5 - 1) = 0.5.
                wire = IxdeZaRegionalWireCodec.ToWire(status, 5);
            }

            return new IxdeZaEscortWagonSnapshotBroadcast
            {
                Wagon = wire,
                ServerTick = serverTick
            };
        }

        public IxdeZaFactionFrontSnapshotBroadcast CaptureFrontsSnapshot(uint serverTick)
        {
            if (_frontAuthority is null)
            {
                return new IxdeZaFactionFrontSnapshotBroadcast
                {
                    Fronts = Array.Empty<IxdeZaFactionFrontWire>(),
                    ServerTick = serverTick
                };
            }

            // Builds one wire per front, in the order the authority returns them.
            IReadOnlyList<RegionalFrontStatus> statuses = _frontAuthority.GetAllFronts();
            IxdeZaFactionFrontWire[] wires = new IxdeZaFactionFrontWire[statuses.Count];
            for (int i = 0; i < statuses.Count; i++)
            {
                wires[i] = IxdeZaRegionalWireCodec.ToWire(statuses[i]);
            }

            return new IxdeZaFactionFrontSnapshotBroadcast
            {
                Fronts = wires,
                ServerTick = serverTick
            };
        }

        public IxdeZaEliteBossSnapshotBroadcast CaptureBossSnapshot(
            uint serverTick, uint ticksPerSecond = 20U)
        {
            IxdeZaEliteBossWire wire = _bossAuthority is null
                ? default
                : IxdeZaRegionalWireCodec.ToWire(_bossAuthority, serverTick, ticksPerSecond);

            return new IxdeZaEliteBossSnapshotBroadcast
            {
                Boss = wire,
                ServerTick = serverTick
            };
        }

        public IxdeZaMultiMarketSnapshotBroadcast CaptureMultiMarketSnapshot(uint serverTick)
        {
            if (_marketAuthority is null || _packSet is null)
            {
                return new IxdeZaMultiMarketSnapshotBroadcast
                {
                    Markets = Array.Empty<IxdeZaMarketSnapshotBroadcast>(),
                    ServerTick = serverTick
                };
            }

            var wires = new System.Collections.Generic.List<IxdeZaMarketSnapshotBroadcast>();
            // Builds one full market snapshot for every market in the active pack set.
            foreach (ResolvedMarketDefinition market in _packSet.Markets)
            {
                wires.Add(IxdeZaLivingVillageWireCodec.ToWire(_marketAuthority, market.Key, _packSet));
            }

            return new IxdeZaMultiMarketSnapshotBroadcast
            {
                Markets = wires.ToArray(),
                ServerTick = serverTick
            };
        }

        public IxdeZaRegionalSnapshotBundleBroadcast CaptureBundle(
            uint serverTick, ContentKey escortKey = default)
        {
            // All four parts share serverTick, and the boss part uses the default of 20 ticks per
            // second.
            IxdeZaEscortWagonSnapshotBroadcast escort = CaptureEscortWagonSnapshot(serverTick, escortKey);
            IxdeZaFactionFrontSnapshotBroadcast fronts = CaptureFrontsSnapshot(serverTick);
            IxdeZaEliteBossSnapshotBroadcast boss = CaptureBossSnapshot(serverTick);
            IxdeZaMultiMarketSnapshotBroadcast markets = CaptureMultiMarketSnapshot(serverTick);

            // The last-sent record is replaced, not merged, so later Check calls report changes
            // relative to exactly this bundle. The has-flags are set even when the captured wire
            // is empty.
            _lastEscortWagon = escort.Wagon;
            _hasLastEscortWagon = true;
            _lastFronts.Clear();
            if (fronts.Fronts is not null)
            {
                foreach (IxdeZaFactionFrontWire f in fronts.Fronts)
                {
                    _lastFronts[f.FrontKey] = f;
                }
            }

            _lastBoss = boss.Boss;
            _hasLastBoss = true;
            _lastMarketRevisions.Clear();
            if (markets.Markets is not null)
            {
                foreach (IxdeZaMarketSnapshotBroadcast m in markets.Markets)
                {
                    _lastMarketRevisions[m.MarketKey] = m.Revision;
                }
            }

            return new IxdeZaRegionalSnapshotBundleBroadcast
            {
                EscortWagon = escort.Wagon,
                Fronts = fronts.Fronts,
                Boss = boss.Boss,
                Markets = markets.Markets,
                ServerTick = serverTick
            };
        }

        public bool CheckEscortWagonChanged(
            uint serverTick,
            out IxdeZaEscortWagonDeltaBroadcast delta)
        {
            // Called without an escort key, so it goes through the same key fallback as
            // CaptureEscortWagonSnapshot.
            IxdeZaEscortWagonSnapshotBroadcast current = CaptureEscortWagonSnapshot(serverTick);
            delta = default;
            // Only state, waypoint index, health and horizontal position count; Y, progress and
            // timers do not. Position is compared with the last sent value, not the previous tick,
            // using a 0.05 threshold: drifting 0.03 per tick triggers on the second tick, at 0.06.
            bool changed = !_hasLastEscortWagon
                || _lastEscortWagon.State != current.Wagon.State
                || _lastEscortWagon.CurrentWaypointIndex != current.Wagon.CurrentWaypointIndex
                || _lastEscortWagon.CurrentHealth != current.Wagon.CurrentHealth
                || Mathf.Abs(_lastEscortWagon.PositionX - current.Wagon.PositionX) > 0.05f
                || Mathf.Abs(_lastEscortWagon.PositionZ - current.Wagon.PositionZ) > 0.05f;
            if (changed)
            {
                _lastEscortWagon = current.Wagon;
                _hasLastEscortWagon = true;
                delta = new IxdeZaEscortWagonDeltaBroadcast
                {
                    Wagon = current.Wagon,
                    ServerTick = serverTick
                };
                return true;
            }
            return false;
        }

        public List<IxdeZaFactionFrontDeltaBroadcast> CheckFrontDeltas(uint serverTick)
        {
            var deltas = new List<IxdeZaFactionFrontDeltaBroadcast>();
            if (_frontAuthority is null)
            {
                return deltas;
            }

            // Before any CaptureBundle the record is empty, so the first call reports every front.
            IReadOnlyList<RegionalFrontStatus> statuses = _frontAuthority.GetAllFronts();
            foreach (RegionalFrontStatus status in statuses)
            {
                IxdeZaFactionFrontWire wire = IxdeZaRegionalWireCodec.ToWire(status);
                // A front counts as changed when it is new or when its State, Pressure or
                // RouteThreatPermille differ; a change in any other field alone never produces a
                // delta.
                if (!_lastFronts.TryGetValue(wire.FrontKey, out IxdeZaFactionFrontWire prev)
                    || prev.State != wire.State
                    || prev.Pressure != wire.Pressure
                    || prev.RouteThreatPermille != wire.RouteThreatPermille)
                {
                    _lastFronts[wire.FrontKey] = wire;
                    deltas.Add(new IxdeZaFactionFrontDeltaBroadcast
                    {
                        Front = wire,
                        ServerTick = serverTick
                    });
                }
            }

            return deltas;
        }

        public bool CheckBossChanged(
            uint serverTick,
            out IxdeZaEliteBossSnapshotBroadcast broadcast)
        {
            // Uses the default of 20 ticks per second. While a respawn is pending,
            // RespawnSecondsRemaining drops about once every 20 ticks, and each drop is reported
            // as a change.
            IxdeZaEliteBossSnapshotBroadcast current = CaptureBossSnapshot(serverTick);
            broadcast = default;
            bool changed = !_hasLastBoss
                || _lastBoss.State != current.Boss.State
                || _lastBoss.CurrentHealth != current.Boss.CurrentHealth
                || _lastBoss.ClaimedPartyId != current.Boss.ClaimedPartyId
                || _lastBoss.RespawnSecondsRemaining != current.Boss.RespawnSecondsRemaining;
            if (changed)
            {
                _lastBoss = current.Boss;
                _hasLastBoss = true;
                // Returns the whole current boss snapshot rather than a reduced delta.
                broadcast = current;
                return true;
            }
            return false;
        }

        public List<IxdeZaMarketSnapshotBroadcast> CheckMarketDeltas()
        {
            var deltas = new List<IxdeZaMarketSnapshotBroadcast>();
            if (_marketAuthority is null || _packSet is null)
            {
                return deltas;
            }

            foreach (ResolvedMarketDefinition market in _packSet.Markets)
            {
                // Changes are found by revision number alone; when the revision differs, the full
                // market wire is rebuilt and added.
                uint revision = _marketAuthority.GetMarketRevision(market.Key);
                if (!_lastMarketRevisions.TryGetValue(market.Key.Value, out uint prevRev)
                    || prevRev != revision)
                {
                    _lastMarketRevisions[market.Key.Value] = revision;
                    deltas.Add(IxdeZaLivingVillageWireCodec.ToWire(_marketAuthority, market.Key, _packSet));
                }
            }

            return deltas;
        }
    }
}
