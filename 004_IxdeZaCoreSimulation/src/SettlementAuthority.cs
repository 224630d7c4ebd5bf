/*
 * Indexes resolved settlement definitions by handle and by key, and layers per-settlement
 * disabled-service masks over each definition's AvailableServices. A service counts as available
 * only if the settlement exists, its definition lists every requested flag, and none of those
 * flags is disabled. Overrides toggle bits in the mask, but refuse to disable Refine or Trade.
 * GetAllSettlements returns a key-sorted array.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class SettlementAuthority
{
    private readonly Dictionary<ContentHandle, ResolvedSettlementDefinition> _settlementsByHandle;
    private readonly Dictionary<ContentKey, ResolvedSettlementDefinition> _settlementsByKey;
    /// <summary>
    /// Set bits mean disabled; every loaded settlement starts at None, so nothing is disabled until
    /// an override is applied.
    /// </summary>
    private readonly Dictionary<ContentHandle, SettlementServiceKind> _disabledServiceMasks;

    private static readonly SettlementServiceKind CoreEssentialServices = SettlementServiceKind.Refine | SettlementServiceKind.Trade;

    public SettlementAuthority(IReadOnlyDictionary<ContentHandle, ResolvedSettlementDefinition> settlements)
    {
        if (settlements == null) throw new ArgumentNullException(nameof(settlements));
        _settlementsByHandle = new Dictionary<ContentHandle, ResolvedSettlementDefinition>();
        _settlementsByKey = new Dictionary<ContentKey, ResolvedSettlementDefinition>();
        _disabledServiceMasks = new Dictionary<ContentHandle, SettlementServiceKind>();

        foreach (var pair in settlements)
        {
            if (pair.Value != null)
            {
                _settlementsByHandle[pair.Key] = pair.Value;
                // If two handles map to definitions with the same Key, the later one wins in the
                // key map, so Count reflects handles, not keys.
                _settlementsByKey[pair.Value.Key] = pair.Value;
                _disabledServiceMasks[pair.Key] = SettlementServiceKind.None;
            }
        }
    }

    public int Count => _settlementsByHandle.Count;

    public bool TryGetSettlement(ContentHandle handle, out ResolvedSettlementDefinition settlement)
    {
        if (!handle.IsValid)
        {
            settlement = null!;
            return false;
        }

        return _settlementsByHandle.TryGetValue(handle, out settlement);
    }

    public bool TryGetSettlement(ContentKey key, out ResolvedSettlementDefinition settlement)
    {
        if (!key.IsValid)
        {
            settlement = null!;
            return false;
        }

        return _settlementsByKey.TryGetValue(key, out settlement);
    }

    public bool IsServiceAvailable(ContentHandle handle, SettlementServiceKind service)
    {
        if (!TryGetSettlement(handle, out var settlement))
        {
            return false;
        }

        // HasFlag requires every requested flag, so a combined query fails if the definition lacks
        // any of them; asking for None passes this check.
        if (!settlement.AvailableServices.HasFlag(service))
        {
            return false;
        }

        // Any overlap with the disabled mask fails the query, so Refine|Trade plus one disabled
        // flag reports unavailable.
        if (_disabledServiceMasks.TryGetValue(handle, out var disabled) && (disabled & service) != SettlementServiceKind.None)
        {
            return false;
        }

        return true;
    }

    public bool TrySetServiceOverride(ContentHandle handle, SettlementServiceKind service, bool isAvailable)
    {
        if (!TryGetSettlement(handle, out var settlement))
        {
            return false;
        }

        // Essential refinery and trade services cannot be disabled.
        if (!isAvailable && (service & CoreEssentialServices) != SettlementServiceKind.None)
        {
            return false;
        }

        var current = _disabledServiceMasks.TryGetValue(handle, out var mask) ? mask : SettlementServiceKind.None;

        if (isAvailable)
        {
            // Re-enabling only clears disabled bits; it cannot grant a service the definition
            // lacks, because IsServiceAvailable still checks AvailableServices.
            _disabledServiceMasks[handle] = current & ~service;
        }
        else
        {
            _disabledServiceMasks[handle] = current | service;
        }

        return true;
    }

    public bool ResetServiceOverrides(ContentHandle handle)
    {
        if (!TryGetSettlement(handle, out _))
        {
            return false;
        }

        _disabledServiceMasks[handle] = SettlementServiceKind.None;
        return true;
    }

    public IReadOnlyList<ResolvedSettlementDefinition> GetAllSettlements()
    {
        var copy = AbilityRuntimeState.CopyToArray(_settlementsByHandle.Values);
        // Sorting by key gives a stable listing order regardless of dictionary order; arrays of
        // zero or one element are returned unsorted.
        if (copy.Length > 1) Array.Sort(copy, (a, b) => a.Key.CompareTo(b.Key));
        return copy;
    }
}
