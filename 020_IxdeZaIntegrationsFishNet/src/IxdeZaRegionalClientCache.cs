/*
 * Keeps the client's latest copy of regional state sent by the server: one escort wagon, faction
 * fronts keyed by FrontKey, one elite boss, and markets keyed by MarketKey. Full bundles,
 * per-feature snapshots and single-item deltas all write into the same fields. Each apply method
 * raises the matching change event after it updates the cache, so handlers read the new value.
 * Entries whose key string is null or empty count as absent and are never stored in the
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaRegionalClientCache
    {
        private IxdeZaEscortWagonWire _escortWagon;
        /// <summary>
        /// True once a wagon with a non-empty MissionKey has been stored; an escort snapshot or
        /// delta with an empty key clears it.
        /// </summary>
        private bool _hasEscortWagon;
        private readonly Dictionary<string, IxdeZaFactionFrontWire> _fronts = new(StringComparer.Ordinal);
        private IxdeZaEliteBossWire _boss;
        private bool _hasBoss;
        private readonly Dictionary<string, IxdeZaMarketSnapshotBroadcast> _markets = new(StringComparer.Ordinal);
        private uint _lastServerTick;

        public event Action<IxdeZaEscortWagonWire> EscortWagonChanged;
        public event Action<IxdeZaFactionFrontWire> FactionFrontChanged;
        public event Action<IxdeZaEliteBossWire> EliteBossChanged;
        public event Action<IxdeZaMarketSnapshotBroadcast> MarketChanged;
        public event Action RegionalBundleReceived;

        public IxdeZaEscortWagonWire EscortWagon => _escortWagon;
        public bool HasEscortWagon => _hasEscortWagon;
        public IReadOnlyDictionary<string, IxdeZaFactionFrontWire> Fronts => _fronts;
        public IxdeZaEliteBossWire Boss => _boss;
        public bool HasBoss => _hasBoss;
        public IReadOnlyDictionary<string, IxdeZaMarketSnapshotBroadcast> Markets => _markets;
        public uint LastServerTick => _lastServerTick;

        public IReadOnlyList<IxdeZaFactionFrontWire> GetAllFronts()
        {
            if (_fronts.Count == 0)
            {
                return Array.Empty<IxdeZaFactionFrontWire>();
            }

            // Copies the values into a new array in dictionary enumeration order, so the result
            // does not change when the cache is updated later.
            var result = new IxdeZaFactionFrontWire[_fronts.Count];
            int i = 0;
            foreach (IxdeZaFactionFrontWire f in _fronts.Values)
            {
                result[i++] = f;
            }
            return result;
        }

        public void ApplyBundle(IxdeZaRegionalSnapshotBundleBroadcast bundle)
        {
            _lastServerTick = bundle.ServerTick;
            // An empty MissionKey in a bundle leaves the previous wagon and HasEscortWagon as they
            // were. ApplyEscortWagonSnapshot instead overwrites the wagon and clears the flag.
            if (!string.IsNullOrEmpty(bundle.EscortWagon.MissionKey))
            {
                _escortWagon = bundle.EscortWagon;
                _hasEscortWagon = true;
                EscortWagonChanged?.Invoke(_escortWagon);
            }

            // A non-null list replaces every front; a null list keeps the current ones. With
            // duplicate keys the last entry wins, yet FactionFrontChanged fires for each entry,
            // and handlers run while the dictionary is only partly rebuilt.
            if (bundle.Fronts is not null)
            {
                _fronts.Clear();
                foreach (IxdeZaFactionFrontWire f in bundle.Fronts)
                {
                    if (string.IsNullOrEmpty(f.FrontKey)) continue;
                    _fronts[f.FrontKey] = f;
                    FactionFrontChanged?.Invoke(f);
                }
            }

            if (!string.IsNullOrEmpty(bundle.Boss.BossKey))
            {
                _boss = bundle.Boss;
                _hasBoss = true;
                EliteBossChanged?.Invoke(_boss);
            }

            if (bundle.Markets is not null)
            {
                _markets.Clear();
                foreach (IxdeZaMarketSnapshotBroadcast m in bundle.Markets)
                {
                    if (string.IsNullOrEmpty(m.MarketKey)) continue;
                    _markets[m.MarketKey] = m;
                    MarketChanged?.Invoke(m);
                }
            }

            // Raised after all per-item events, once the whole bundle is in the cache.
            RegionalBundleReceived?.Invoke();
        }

        public void ApplyEscortWagonSnapshot(IxdeZaEscortWagonSnapshotBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            _escortWagon = broadcast.Wagon;
            // An empty MissionKey here still overwrites the wagon and marks it absent, and the
            // event fires in both cases.
            _hasEscortWagon = !string.IsNullOrEmpty(broadcast.Wagon.MissionKey);
            EscortWagonChanged?.Invoke(_escortWagon);
        }

        public void ApplyEscortWagonDelta(IxdeZaEscortWagonDeltaBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            _escortWagon = broadcast.Wagon;
            _hasEscortWagon = !string.IsNullOrEmpty(broadcast.Wagon.MissionKey);
            EscortWagonChanged?.Invoke(_escortWagon);
        }

        public void ApplyFactionFrontSnapshot(IxdeZaFactionFrontSnapshotBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            // Same replace-all rule as the bundle path: a null list keeps the current fronts.
            if (broadcast.Fronts is not null)
            {
                _fronts.Clear();
                foreach (IxdeZaFactionFrontWire f in broadcast.Fronts)
                {
                    if (string.IsNullOrEmpty(f.FrontKey)) continue;
                    _fronts[f.FrontKey] = f;
                    FactionFrontChanged?.Invoke(f);
                }
            }
        }

        public void ApplyFactionFrontDelta(IxdeZaFactionFrontDeltaBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            if (!string.IsNullOrEmpty(broadcast.Front.FrontKey))
            {
                // Inserts or replaces a single front and never removes any other.
                _fronts[broadcast.Front.FrontKey] = broadcast.Front;
                FactionFrontChanged?.Invoke(broadcast.Front);
            }
        }

        public void ApplyEliteBossSnapshot(IxdeZaEliteBossSnapshotBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            _boss = broadcast.Boss;
            _hasBoss = !string.IsNullOrEmpty(broadcast.Boss.BossKey);
            EliteBossChanged?.Invoke(_boss);
        }

        public void ApplyMultiMarketSnapshot(IxdeZaMultiMarketSnapshotBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            if (broadcast.Markets is not null)
            {
                // Merges instead of replacing: markets missing from this broadcast stay cached,
                // whereas ApplyBundle clears them first.
                foreach (IxdeZaMarketSnapshotBroadcast m in broadcast.Markets)
                {
                    if (string.IsNullOrEmpty(m.MarketKey)) continue;
                    _markets[m.MarketKey] = m;
                    MarketChanged?.Invoke(m);
                }
            }
        }

        public void ApplyMarketSnapshot(IxdeZaMarketSnapshotBroadcast broadcast)
        {
            // Leaves LastServerTick unchanged, unlike the other apply methods.
            if (string.IsNullOrEmpty(broadcast.MarketKey))
            {
                return;
            }
            _markets[broadcast.MarketKey] = broadcast;
            MarketChanged?.Invoke(broadcast);
        }
    }
}
