/*
 * Tracks a pressure value per regional front and maps it to a front state and a set of permille
 * modifiers. Pressure moves only through TryAdvancePressure, which clamps it to the definition's
 * range. Each status is derived from the current pressure on demand rather than stored. When a
 * SettlementAuthority is supplied, every pressure change also sets or clears service overrides on
 * the front's settlement, depending on whether the front is Contested. A separate static helper
 * buckets faction reputation into standing tiers.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation
{
    public sealed class RegionalFrontDefinition
    {
        public RegionalFrontDefinition(ContentKey key, ContentKey settlementKey, ContentKey factionKey, int initialPressure = 0, int maxPressure = 1000)
        {
            if (!key.IsValid) throw new ArgumentException("Front key must be valid.", nameof(key));
            if (!settlementKey.IsValid) throw new ArgumentException("Settlement key must be valid.", nameof(settlementKey));
            if (!factionKey.IsValid) throw new ArgumentException("Faction key must be valid.", nameof(factionKey));
            // A positive maximum guarantees that the pressure ratio in BuildStatus never divides
            // by zero.
            if (maxPressure <= 0) throw new ArgumentOutOfRangeException(nameof(maxPressure));

            Key = key;
            SettlementKey = settlementKey;
            FactionKey = factionKey;
            // An out-of-range starting pressure is clamped rather than rejected. With maxPressure
            // 1000, 1500 becomes 1000 and -5 becomes 0.
            InitialPressure = Math.Clamp(initialPressure, 0, maxPressure);
            MaxPressure = maxPressure;
        }

        public ContentKey Key { get; }
        public ContentKey SettlementKey { get; }
        public ContentKey FactionKey { get; }
        public int InitialPressure { get; }
        public int MaxPressure { get; }
    }

    public readonly struct RegionalFrontStatus
    {
        public RegionalFrontStatus(
            ContentKey frontKey,
            ContentKey settlementKey,
            ContentKey factionKey,
            FrontState state,
            int pressure,
            int maxPressure,
            ushort patrolSpawnRatePermille,
            ushort commissionBonusPermille,
            ushort routeThreatPermille)
        {
            FrontKey = frontKey;
            SettlementKey = settlementKey;
            FactionKey = factionKey;
            State = state;
            Pressure = pressure;
            MaxPressure = maxPressure;
            PatrolSpawnRatePermille = patrolSpawnRatePermille;
            CommissionBonusPermille = commissionBonusPermille;
            RouteThreatPermille = routeThreatPermille;
        }

        public ContentKey FrontKey { get; }
        public ContentKey SettlementKey { get; }
        public ContentKey FactionKey { get; }
        public FrontState State { get; }
        public int Pressure { get; }
        public int MaxPressure { get; }
        public ushort PatrolSpawnRatePermille { get; }
        public ushort CommissionBonusPermille { get; }
        public ushort RouteThreatPermille { get; }
    }

    public sealed class FactionFrontAuthority
    {
        private readonly Dictionary<ContentKey, FrontInternalState> _fronts;
        /// <summary>
        /// Optional. When null, pressure changes affect only the fronts themselves.
        /// </summary>
        private readonly SettlementAuthority? _settlementAuthority;

        public FactionFrontAuthority(IEnumerable<RegionalFrontDefinition> definitions, SettlementAuthority? settlementAuthority = null)
        {
            if (definitions is null) throw new ArgumentNullException(nameof(definitions));
            _fronts = new Dictionary<ContentKey, FrontInternalState>();
            _settlementAuthority = settlementAuthority;

            foreach (RegionalFrontDefinition definition in definitions)
            {
                // Null definitions are skipped; a repeated front key throws.
                if (definition is null) continue;
                if (_fronts.ContainsKey(definition.Key))
                    throw new ArgumentException($"Front key '{definition.Key}' is duplicated.", nameof(definitions));

                _fronts[definition.Key] = new FrontInternalState(definition);
            }
        }

        public static FactionStandingTier GetStandingTier(int reputation)
        {
            // Each bound is exclusive on the upper side. -1000 is Unfriendly, 0 is Neutral, 999 is
            // Neutral, 1000 is Friendly, 14999 is Honored, and 15000 or more is Exalted.
            if (reputation < -1000) return FactionStandingTier.Hostile;
            if (reputation < 0) return FactionStandingTier.Unfriendly;
            if (reputation < 1000) return FactionStandingTier.Neutral;
            if (reputation < 5000) return FactionStandingTier.Friendly;
            if (reputation < 15000) return FactionStandingTier.Honored;
            return FactionStandingTier.Exalted;
        }

        public bool TryGetFront(ContentKey frontKey, out RegionalFrontStatus status)
        {
            if (!frontKey.IsValid || !_fronts.TryGetValue(frontKey, out FrontInternalState? state))
            {
                status = default;
                return false;
            }

            status = BuildStatus(state);
            return true;
        }

        public bool TryAdvancePressure(ContentKey frontKey, int deltaPressure, out RegionalFrontStatus updatedStatus)
        {
            if (!frontKey.IsValid || !_fronts.TryGetValue(frontKey, out FrontInternalState? state))
            {
                updatedStatus = default;
                return false;
            }

            // Pressure is clamped to 0..MaxPressure. With a maximum of 1000, 900 plus 300 gives
            // 1000, and 100 minus 300 gives 0.
            int newPressure = Math.Clamp(state.Pressure + deltaPressure, 0, state.Definition.MaxPressure);
            state.Pressure = newPressure;

            // The status is built after the new pressure is stored, so the settlement decision
            // below uses the updated state.
            updatedStatus = BuildStatus(state);

            // Override the settlement service while Contested; otherwise reset overrides
            if (_settlementAuthority != null && _settlementAuthority.TryGetSettlement(state.Definition.SettlementKey, out var resolved))
            {
                if (updatedStatus.State == FrontState.Contested)
                {
                    // While Contested, the SiegeStatus service override on the settlement is set
                    // to false.
                    _settlementAuthority.TrySetServiceOverride(resolved.Handle, SettlementServiceKind.SiegeStatus, false);
                }
                else
                {
                    // Any other state clears all service overrides on that settlement, not just
                    // SiegeStatus.
                    _settlementAuthority.ResetServiceOverrides(resolved.Handle);
                }
            }

            return true;
        }

        public IReadOnlyList<RegionalFrontStatus> GetAllFronts()
        {
            var snapshots = new RegionalFrontStatus[_fronts.Count];
            var index = 0;

            foreach (FrontInternalState state in _fronts.Values)
            {
                snapshots[index++] = BuildStatus(state);
            }

            if (snapshots.Length > 1)
            {
                // Sorted by front key so the returned order does not depend on dictionary
                // enumeration.
                Array.Sort(snapshots, static (a, b) => a.FrontKey.CompareTo(b.FrontKey));
            }

            return snapshots;
        }

        private static RegionalFrontStatus BuildStatus(FrontInternalState state)
        {
            // Bucket upper bounds are inclusive. With a maximum of 1000, pressure 250 is Peaceful,
            // 251 is Tension, 600 is Tension, 850 is Contested, and 851 is Fortified.
            var ratio = (double)state.Pressure / state.Definition.MaxPressure;
            FrontState frontState;
            ushort patrolRate;
            ushort bonus;
            ushort threat;

            if (ratio <= 0.25)
            {
                frontState = FrontState.Peaceful;
                patrolRate = 1000;
                bonus = 0;
                threat = 50;
            }
            else if (ratio <= 0.60)
            {
                frontState = FrontState.Tension;
                patrolRate = 1250;
                bonus = 200;
                threat = 150;
            }
            else if (ratio <= 0.85)
            {
                frontState = FrontState.Contested;
                patrolRate = 1600;
                bonus = 500;
                threat = 400;
            }
            else
            {
                // In Fortified, patrol rate is highest, while the bonus and threat values are
                // lower than in Contested, so modifiers do not all rise with pressure.
                frontState = FrontState.Fortified;
                patrolRate = 2000;
                bonus = 300;
                threat = 100;
            }

            return new RegionalFrontStatus(
                state.Definition.Key,
                state.Definition.SettlementKey,
                state.Definition.FactionKey,
                frontState,
                state.Pressure,
                state.Definition.MaxPressure,
                patrolRate,
                bonus,
                threat);
        }

        /// <summary>
        /// Holds the one mutable value per front, its pressure, next to its definition.
        /// </summary>
        private sealed class FrontInternalState
        {
            public FrontInternalState(RegionalFrontDefinition definition)
            {
                Definition = definition;
                Pressure = definition.InitialPressure;
            }

            public RegionalFrontDefinition Definition { get; }
            public int Pressure { get; set; }
        }
    }
}
