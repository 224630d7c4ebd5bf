namespace IxdeZa.Core.Kernel;

/// <summary>
/// Admission for a store's mutations. A held reservation (TryReserve) excludes every mutation but
/// those entered with its own token; mutation scopes nest, and no reservation can be taken while
/// one is open.
/// </summary>
public sealed class StoreMutationReservation
{
    private Token? _held;
    private int _depth;

    /// <summary>True while a reservation is held or a mutation scope is open.</summary>
    public bool HasHeldMutationOwnership => _held is not null || _depth != 0;

    public bool TryReserve(out IDisposable? reservation)
    {
        reservation = null;
        if (HasHeldMutationOwnership) return false;
        _held = new Token(this);
        reservation = _held;
        return true;
    }

    public bool OwnsReservation(IDisposable? reservation) =>
        reservation is not null && ReferenceEquals(_held, reservation);

    /// <summary>Returns an unentered scope while a reservation is held.</summary>
    public MutationScope EnterMutation() => _held is null ? Enter() : default;

    /// <summary>Enters under the held reservation whose token is given.</summary>
    public MutationScope EnterMutation(IDisposable? reservation) =>
        _held is null || OwnsReservation(reservation) ? Enter() : default;

    public bool TryBeginMutation(out IDisposable? admission)
    {
        MutationScope scope = EnterMutation();
        admission = scope.IsEntered ? scope.Entry : null;
        return scope.IsEntered;
    }

    private MutationScope Enter()
    {
        _depth++;
        return new MutationScope(new Entry(this));
    }

    private sealed class Token : IDisposable
    {
        private StoreMutationReservation? _owner;
        internal Token(StoreMutationReservation owner) => _owner = owner;

        public void Dispose()
        {
            if (_owner is null) return;
            if (ReferenceEquals(_owner._held, this)) _owner._held = null;
            _owner = null;
        }
    }

    private sealed class Entry : IDisposable
    {
        private StoreMutationReservation? _owner;
        internal Entry(StoreMutationReservation owner) => _owner = owner;

        public void Dispose()
        {
            if (_owner is null) return;
            _owner._depth--;
            _owner = null;
        }
    }

    /// <summary>One entered mutation; disposing it more than once is harmless.</summary>
    public readonly struct MutationScope : IDisposable
    {
        internal MutationScope(IDisposable entry) => Entry = entry;
        internal IDisposable? Entry { get; }
        public bool IsEntered => Entry is not null;
        public void Dispose() => Entry?.Dispose();
    }
}
