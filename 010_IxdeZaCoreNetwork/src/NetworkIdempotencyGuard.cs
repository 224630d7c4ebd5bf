/*
 * Keeps a ledger keyed by request identifier so a repeated request is refused rather than
 * processed twice, and can be answered from a stored response hash. A caller begins a transaction,
 * and only a FirstSeen result proceeds. It then records the response hash, which later retries
 * read through TryGetCachedResponse. Ticks come from the caller, and PruneExpired drops entries
 * older than the retention window.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

/// <summary>Fail-closed transaction ledger for retained transport responses. Entries are pruned by elapsed host tick plus a finite retention window.</summary>
public sealed class NetworkIdempotencyGuard
{
    private readonly long _retentionWindowTicks;
    private readonly Dictionary<ulong, TransactionRecord> _processed = new();

    /// <summary>
    /// Windows below 100 are raised to 100, so passing 20 keeps entries for 100 ticks.
    /// </summary>
    public NetworkIdempotencyGuard(long retentionWindowTicks = 1200) => _retentionWindowTicks = Math.Max(100, retentionWindowTicks);
    public int TrackedTransactionCount => _processed.Count;

    public bool TryBeginTransaction(ulong requestId, EntityId actor, long currentTick, out IdempotencyStatus status)
    {
        if (_processed.TryGetValue(requestId, out var existing))
        {
            // With ProcessedTick 0 and window 1200, tick 1200 reports DuplicateRejected and tick
            // 1201 reports Expired. Either way the stored entry is left untouched until
            // PruneExpired removes it.
            if (currentTick - existing.ProcessedTick > _retentionWindowTicks) { status = IdempotencyStatus.Expired; return false; }
            status = IdempotencyStatus.DuplicateRejected;
            return false;
        }

        // The response fields start empty, so TryGetCachedResponse returns false until
        // RecordResponse runs for this identifier.
        _processed[requestId] = new TransactionRecord { RequestId = requestId, Actor = actor, ProcessedTick = currentTick, ResponseHash = 0, HasResponse = false };
        status = IdempotencyStatus.FirstSeen;
        return true;
    }

    public void RecordResponse(ulong requestId, ulong responseHash)
    {
        if (_processed.TryGetValue(requestId, out var existing))
        {
            // TransactionRecord is a struct, so TryGetValue returns a copy that must be written
            // back. Identifiers never begun are silently ignored.
            existing.ResponseHash = responseHash;
            existing.HasResponse = true;
            _processed[requestId] = existing;
        }
    }

    /// <summary>Returns a previously recorded response hash when the same request identifier is retried.</summary>
    public bool TryGetCachedResponse(ulong requestId, out ulong responseHash)
    {
        responseHash = 0;
        if (_processed.TryGetValue(requestId, out var existing) && existing.HasResponse)
        {
            responseHash = existing.ResponseHash;
            return true;
        }
        return false;
    }

    public void PruneExpired(long currentTick)
    {
        // Keys are gathered first because removing entries while enumerating the dictionary would
        // throw.
        var expired = new List<ulong>();
        foreach (var pair in _processed)
            if (currentTick - pair.Value.ProcessedTick > _retentionWindowTicks) expired.Add(pair.Key);
        for (var i = 0; i < expired.Count; i++) _processed.Remove(expired[i]);
    }

    private struct TransactionRecord { public ulong RequestId; public EntityId Actor; public long ProcessedTick; public ulong ResponseHash; public bool HasResponse; }
}
