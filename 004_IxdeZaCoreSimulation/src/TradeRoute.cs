using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Immutable configuration for a trade route.
/// </summary>
public sealed class TradeRouteDefinition
{
    /// <summary>
    /// @param key Route content key.
    /// @param originMarketKey Origin market key.
    /// @param destinationMarketKey Destination market key.
    /// @param commodityKey Commodity transferred by this route.
    /// @param batchTransferQuantity Units transferred per interval.
    /// @param transferIntervalTicks Transfer interval.
    /// @param tariffPermille Tariff deducted from each transfer.
    /// @param minOriginReserve Minimum reserve kept at the origin.
    /// @param baseThreatPermille Base threat before escort reduction.
    /// </summary>
    public TradeRouteDefinition(
        ContentKey key,
        ContentKey originMarketKey,
        ContentKey destinationMarketKey,
        ContentKey commodityKey,
        int batchTransferQuantity,
        long transferIntervalTicks,
        ushort tariffPermille = 50,
        int minOriginReserve = 5,
        ushort baseThreatPermille = 100)
    {
        if (!key.IsValid) throw new ArgumentException("Route key must be valid.", nameof(key));
        if (!originMarketKey.IsValid) throw new ArgumentException("Origin market key must be valid.", nameof(originMarketKey));
        if (!destinationMarketKey.IsValid) throw new ArgumentException("Destination market key must be valid.", nameof(destinationMarketKey));
        if (originMarketKey == destinationMarketKey) throw new ArgumentException("Origin and destination must differ.", nameof(destinationMarketKey));
        if (!commodityKey.IsValid) throw new ArgumentException("Commodity key must be valid.", nameof(commodityKey));
        if (batchTransferQuantity <= 0) throw new ArgumentOutOfRangeException(nameof(batchTransferQuantity));
        // A positive interval keeps the batch division in AdvanceTime from dividing by zero.
        if (transferIntervalTicks <= 0L) throw new ArgumentOutOfRangeException(nameof(transferIntervalTicks));

        Key = key;
        OriginMarketKey = originMarketKey;
        DestinationMarketKey = destinationMarketKey;
        CommodityKey = commodityKey;
        BatchTransferQuantity = batchTransferQuantity;
        TransferIntervalTicks = transferIntervalTicks;
        // Tariff, reserve and base threat are stored as given. Only BuildStatus bounds the threat
        // it reports.
        TariffPermille = tariffPermille;
        MinOriginReserve = minOriginReserve;
        BaseThreatPermille = baseThreatPermille;
    }

    /// <summary>Gets the route content key.</summary>
    public ContentKey Key { get; }

    /// <summary>Gets the origin market key.</summary>
    public ContentKey OriginMarketKey { get; }

    /// <summary>Gets the destination market key.</summary>
    public ContentKey DestinationMarketKey { get; }

    /// <summary>Gets the commodity transferred.</summary>
    public ContentKey CommodityKey { get; }

    /// <summary>Gets units transferred per interval.</summary>
    public int BatchTransferQuantity { get; }

    /// <summary>Gets the transfer interval in ticks.</summary>
    public long TransferIntervalTicks { get; }

    /// <summary>Gets the tariff in permille.</summary>
    public ushort TariffPermille { get; }

    /// <summary>Gets the minimum reserve at the origin market.</summary>
    public int MinOriginReserve { get; }

    /// <summary>Gets the base threat level in permille.</summary>
    public ushort BaseThreatPermille { get; }
}

/// <summary>
/// Read-only trade route status snapshot.
/// </summary>
public readonly struct TradeRouteStatus
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TradeRouteStatus"/> struct.
    /// </summary>
    public TradeRouteStatus(
        ContentKey key,
        ContentKey originMarketKey,
        ContentKey destinationMarketKey,
        ContentKey commodityKey,
        bool isDisrupted,
        long lastTransferTick,
        long totalTransferredUnits,
        long totalTariffCollected,
        ushort effectiveThreatPermille)
    {
        Key = key;
        OriginMarketKey = originMarketKey;
        DestinationMarketKey = destinationMarketKey;
        CommodityKey = commodityKey;
        IsDisrupted = isDisrupted;
        LastTransferTick = lastTransferTick;
        TotalTransferredUnits = totalTransferredUnits;
        TotalTariffCollected = totalTariffCollected;
        EffectiveThreatPermille = effectiveThreatPermille;
    }

    /// <summary>Gets the route content key.</summary>
    public ContentKey Key { get; }

    /// <summary>Gets the origin market key.</summary>
    public ContentKey OriginMarketKey { get; }

    /// <summary>Gets the destination market key.</summary>
    public ContentKey DestinationMarketKey { get; }

    /// <summary>Gets the commodity key.</summary>
    public ContentKey CommodityKey { get; }

    /// <summary>Gets whether the route is currently disrupted.</summary>
    public bool IsDisrupted { get; }

    /// <summary>Gets the last evaluated transfer tick.</summary>
    public long LastTransferTick { get; }

    /// <summary>Gets total units transferred over route lifetime.</summary>
    public long TotalTransferredUnits { get; }

    /// <summary>Gets total tariff collected over route lifetime.</summary>
    public long TotalTariffCollected { get; }

    /// <summary>Gets effective threat after escort reduction.</summary>
    public ushort EffectiveThreatPermille { get; }
}

/// <summary>
/// Immutable save snapshot for one trade route.
/// </summary>
public sealed class TradeRouteSaveSnapshot
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TradeRouteSaveSnapshot"/> class.
    /// </summary>
    public TradeRouteSaveSnapshot(
        ContentKey key,
        bool isDisrupted,
        long lastTransferTick,
        long totalTransferredUnits,
        long totalTariffCollected)
    {
        if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));
        Key = key;
        IsDisrupted = isDisrupted;
        LastTransferTick = lastTransferTick;
        TotalTransferredUnits = totalTransferredUnits;
        TotalTariffCollected = totalTariffCollected;
    }

    /// <summary>Route content key.</summary>
    public ContentKey Key { get; }

    /// <summary>Whether the route is disrupted.</summary>
    public bool IsDisrupted { get; }

    /// <summary>Last evaluated transfer tick.</summary>
    public long LastTransferTick { get; }

    /// <summary>Total units transferred.</summary>
    public long TotalTransferredUnits { get; }

    /// <summary>Total tariff collected.</summary>
    public long TotalTariffCollected { get; }
}

/// <summary>
/// Advances configured trade routes and applies commodity transfers.
/// </summary>
public sealed class TradeRouteAuthority
{
    /// <summary>Maximum transfer batches per tick per route to prevent long-restart spikes.</summary>
    private const int MaxBatchCatchUp = 5;

    private readonly Dictionary<ContentKey, RouteInternalState> _routes;

    /// <summary>
    /// Initializes a new instance of the <see cref="TradeRouteAuthority"/> class.
    /// </summary>
    /// <param name="definitions">Finite route definitions.</param>
    public TradeRouteAuthority(IEnumerable<TradeRouteDefinition> definitions)
    {
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));
        _routes = new Dictionary<ContentKey, RouteInternalState>();
        foreach (var def in definitions)
        {
            // Null entries are skipped. A duplicate key throws and the whole authority fails to
            // construct.
            if (def is null) continue;
            if (_routes.ContainsKey(def.Key))
                throw new ArgumentException($"Duplicate route key: {def.Key}", nameof(definitions));
            _routes[def.Key] = new RouteInternalState(def);
        }
    }

    /// <summary>Gets the route count.</summary>
    public int RouteCount => _routes.Count;

    /// <summary>
    /// Tries to get read-only route status.
    /// </summary>
    public bool TryGetRoute(ContentKey routeKey, out TradeRouteStatus status)
    {
        if (!routeKey.IsValid || !_routes.TryGetValue(routeKey, out var state))
        {
            status = default;
            return false;
        }
        status = BuildStatus(state);
        return true;
    }

    /// <summary>
    /// Sets disruption state.
    /// </summary>
    public bool SetRouteDisruption(ContentKey routeKey, bool isDisrupted)
    {
        if (!routeKey.IsValid || !_routes.TryGetValue(routeKey, out var state))
            return false;
        state.IsDisrupted = isDisrupted;
        return true;
    }

    /// <summary>
    /// Sets escort threat reduction.
    /// </summary>
    public bool SetEscortThreatReduction(ContentKey routeKey, ushort threatReductionPermille)
    {
        if (!routeKey.IsValid || !_routes.TryGetValue(routeKey, out var state))
            return false;
        // A reduction of 1000 or more drives the effective threat to zero.
        state.EscortThreatReductionPermille = Math.Min((ushort)1000, threatReductionPermille);
        return true;
    }

    /// <summary>
    /// Advances routes to the current tick and performs transfers.
    /// </summary>
    public void AdvanceTime(long currentTick, SettlementMarketAuthority marketAuthority)
    {
        if (marketAuthority is null) throw new ArgumentNullException(nameof(marketAuthority));

        // When mutation cannot begin, no route's LastTransferTick moves, so the elapsed time is
        // still there on a later call.
        if (!marketAuthority.TryBeginMutation(out var scope))
            return;

        using (scope)
        {
            foreach (var state in _routes.Values)
            {
                if (state.IsDisrupted)
                {
                    // Disrupted time is consumed, not banked, so lifting a disruption never
                    // triggers catch-up batches for it.
                    state.LastTransferTick = currentTick;
                    continue;
                }

                // A currentTick earlier than LastTransferTick gives a negative elapsed and skips
                // the route.
                long elapsed = currentTick - state.LastTransferTick;
                if (elapsed < state.Definition.TransferIntervalTicks)
                    continue;

                // Leftover time is dropped because LastTransferTick jumps to currentTick. With
                // interval 10 and elapsed 73, seven batches are due, five run, and the remaining
                // two batches and three ticks are lost.
                long batches = Math.Min(elapsed / state.Definition.TransferIntervalTicks, MaxBatchCatchUp);

                for (int b = 0; b < batches; b++)
                {
                    // A refused transfer still uses up its batch, and the totals stay unchanged.
                    if (marketAuthority.TryTransferCommodity(
                        state.Definition.OriginMarketKey,
                        state.Definition.DestinationMarketKey,
                        state.Definition.CommodityKey,
                        state.Definition.BatchTransferQuantity,
                        state.Definition.TariffPermille,
                        currentTick,
                        out int arrived,
                        out long tariff,
                        state.Definition.MinOriginReserve))
                    {
                        state.TotalTransferredUnits += arrived;
                        state.TotalTariffCollected += tariff;
                    }
                }

                state.LastTransferTick = currentTick;
            }
        }
    }

    /// <summary>
    /// Gets all routes sorted by key.
    /// </summary>
    public IReadOnlyList<TradeRouteStatus> GetAllRoutes()
    {
        var result = new TradeRouteStatus[_routes.Count];
        int index = 0;
        foreach (var state in _routes.Values)
            result[index++] = BuildStatus(state);

        if (result.Length > 1)
            Array.Sort(result, static (a, b) => a.Key.CompareTo(b.Key));

        return result;
    }

    /// <summary>
    /// Captures all route state for persistence.
    /// </summary>
    public IReadOnlyList<TradeRouteSaveSnapshot> CaptureAll()
    {
        var result = new TradeRouteSaveSnapshot[_routes.Count];
        int index = 0;
        foreach (var state in _routes.Values)
        {
            result[index++] = new TradeRouteSaveSnapshot(
                state.Definition.Key,
                state.IsDisrupted,
                state.LastTransferTick,
                state.TotalTransferredUnits,
                state.TotalTariffCollected);
        }

        if (result.Length > 1)
            Array.Sort(result, static (a, b) => string.CompareOrdinal(a.Key.Value, b.Key.Value));

        return result;
    }

    /// <summary>
    /// Restores route state from snapshots.
    /// </summary>
    public void RestoreAll(IEnumerable<TradeRouteSaveSnapshot> snapshots)
    {
        if (snapshots is null) throw new ArgumentNullException(nameof(snapshots));
        foreach (var snap in snapshots)
        {
            if (snap is null) continue;
            // Snapshots for unknown keys are ignored. Escort reduction is not in the snapshot and
            // keeps its current value.
            if (_routes.TryGetValue(snap.Key, out var state))
            {
                state.IsDisrupted = snap.IsDisrupted;
                state.LastTransferTick = snap.LastTransferTick;
                state.TotalTransferredUnits = snap.TotalTransferredUnits;
                state.TotalTariffCollected = snap.TotalTariffCollected;
            }
        }
    }

    private static TradeRouteStatus BuildStatus(RouteInternalState state)
    {
        ushort baseT = state.Definition.BaseThreatPermille;
        ushort reduction = state.EscortThreatReductionPermille;
        // This is computed in int, so 65535 * 1000 cannot overflow, and truncation rounds the
        // reduction down. With base 100 and reduction 250, the result is 100 - 25 = 75. The clamp
        // bounds bases above 1000.
        ushort effective = (ushort)Math.Clamp(baseT - baseT * reduction / 1000, 0, 1000);
        return new TradeRouteStatus(
            state.Definition.Key,
            state.Definition.OriginMarketKey,
            state.Definition.DestinationMarketKey,
            state.Definition.CommodityKey,
            state.IsDisrupted,
            state.LastTransferTick,
            state.TotalTransferredUnits,
            state.TotalTariffCollected,
            effective);
    }

    /// <summary>
    /// Per-route mutable state inside the authority.
    /// </summary>
    private sealed class RouteInternalState
    {
        public RouteInternalState(TradeRouteDefinition definition)
        {
            Definition = definition;
            IsDisrupted = false;
            // A new route starts at tick 0, so its first AdvanceTime at tick t sees the whole of t
            // as elapsed and may run up to five batches at once.
            LastTransferTick = 0L;
            TotalTransferredUnits = 0L;
            TotalTariffCollected = 0L;
            EscortThreatReductionPermille = 0;
        }

        public TradeRouteDefinition Definition { get; }
        public bool IsDisrupted { get; set; }
        public long LastTransferTick { get; set; }
        public long TotalTransferredUnits { get; set; }
        public long TotalTariffCollected { get; set; }
        public ushort EscortThreatReductionPermille { get; set; }
    }
}
