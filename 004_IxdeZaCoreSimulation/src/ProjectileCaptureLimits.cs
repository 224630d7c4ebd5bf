/*
 * Copies timed projectile snapshots into immutable rows and exposes them through a stack-only view
 * of one slot in a ProjectileCapturePool. The view keeps no data of its own. Each call forwards
 * the slot, loan generation and source generation to the pool, which decides what to return. A
 * default view has a null pool: its reads report UnknownResource, its matching checks return false
 * and Dispose does nothing.
 */
namespace IxdeZa.Core.Simulation;

public readonly struct ProjectileCaptureRow
{
    public readonly ulong InstanceId;
    public readonly IxdeZa.Core.Kernel.EntityId Owner;
    public readonly AbilityVector Position;
    public readonly AbilityVector Velocity;
    public readonly ulong SpawnedAt;
    public readonly ulong DetonatesAt;
    public readonly ulong AdvancedThrough;
    public readonly IxdeZa.Core.Kernel.ContentHandle Item;
    public readonly bool IsStopped;

    /// <summary>
    /// Field-for-field copy of the snapshot, so the row holds the values as they were when it was
    /// built.
    /// </summary>
    public ProjectileCaptureRow(TimedProjectileSnapshot row)
    {
        InstanceId = row.InstanceId;
        Owner = row.Owner;
        Position = row.Position;
        Velocity = row.Velocity;
        SpawnedAt = row.SpawnedAt;
        DetonatesAt = row.DetonatesAt;
        AdvancedThrough = row.AdvancedThrough;
        Item = row.Item;
        IsStopped = row.IsStopped;
    }
}

/// <summary>
/// As a ref struct the view cannot be boxed, stored in a field of a class or captured by a lambda,
/// so it lives only on the stack of the code that borrowed it.
/// </summary>
public readonly ref struct ProjectileCaptureView
{
    private readonly ProjectileCapturePool? _pool;
    private readonly int _slot;
    private readonly ulong _loanGeneration;
    private readonly ulong _sourceGeneration;

    internal ProjectileCaptureView(
        ProjectileCapturePool pool,
        int slot,
        ulong loanGeneration,
        ulong sourceGeneration)
    {
        _pool = pool;
        _slot = slot;
        _loanGeneration = loanGeneration;
        _sourceGeneration = sourceGeneration;
    }

    public IxdeZa.Core.Kernel.CoreMemoryStatus TryGetCount(out int count)
    {
        // The out value is set before the null check, so callers get zero even when
        // UnknownResource is returned.
        count = 0;
        if (_pool is null)
        {
            return IxdeZa.Core.Kernel.CoreMemoryStatus.UnknownResource;
        }

        return _pool.TryGetCount(_slot, _loanGeneration, _sourceGeneration, out count);
    }

    public IxdeZa.Core.Kernel.CoreMemoryStatus TryRead(int index, out ProjectileCaptureRow row)
    {
        row = default;
        if (_pool is null)
        {
            return IxdeZa.Core.Kernel.CoreMemoryStatus.UnknownResource;
        }

        return _pool.TryRead(_slot, _loanGeneration, _sourceGeneration, index, out row);
    }

    public bool IsFor(
        TimedProjectileItemAuthority producer,
        IxdeZa.Core.Content.FrozenContentRegistry registry)
    {
        return _pool is not null &&
            _pool.IsFor(_slot, _loanGeneration, _sourceGeneration, producer, registry);
    }

    internal bool IsSameLoan(in ProjectileCaptureView other)
    {
        // All four parts must match. A default view never matches anything, not even another
        // default view, because a null pool fails the first test.
        return _pool is not null && ReferenceEquals(_pool, other._pool) &&
            _slot == other._slot && _loanGeneration == other._loanGeneration &&
            _sourceGeneration == other._sourceGeneration;
    }

    internal bool IsFromPool(ProjectileCapturePool pool)
    {
        // Unlike IsSameLoan there is no null guard, so a default view compared with a null pool
        // returns true.
        return ReferenceEquals(_pool, pool);
    }

    internal IxdeZa.Core.Kernel.CoreMemoryStatus TryCaptureActors(
        AbilityAuthority actors,
        TimedProjectileItemAuthority producer,
        IxdeZa.Core.Kernel.ContentHandle resource,
        bool includeRequests,
        out AbilityActorResourceReadSetView view)
    {
        view = default;
        return _pool is null
            ? IxdeZa.Core.Kernel.CoreMemoryStatus.UnknownResource
            : _pool.TryCaptureActors(
                in this, _slot, _loanGeneration, _sourceGeneration, actors, producer,
                resource, includeRequests, out view);
    }

    public void Dispose()
    {
        // Only the slot and loan generation are passed on closing; the source generation is not
        // needed.
        _pool?.TryClose(_slot, _loanGeneration);
    }
}
