/*
 * Keeps a fixed-size ledger of byte reservations under a cap, and all of its state may only change
 * on the thread that created it. Slot 0 is the bootstrap reservation, and its Generation doubles
 * as a state: 1 means unclaimed, 2 means bootstrap storage claimed, 3 means retired. Other slots
 * hold reservations named by a slot index and a generation number, so a handle becomes stale once
 * its slot is released and reused. The expected order of calls is: reserve or reserve a pending
 * pair, then claim or release, then TryRetire, and finally TryAcknowledgeLastBorrowerCleanup once
 * only the bootstrap reservation is left.
 */
#pragma warning disable MAIN001 // Core storage layout is guarded by explicit IL-size tests.
using System;
using System.Runtime.CompilerServices;

namespace IxdeZa.Core.Kernel;

/// <summary>Fixed-storage, owner-thread memory ledger.</summary>
public sealed class CoreMemoryAccount
{
    /// <summary>
    /// A handle that pairs the owning account with a slot index and generation;
    /// default(Reservation) has no owner, so every operation reports it as Stale.
    /// </summary>
    public readonly struct Reservation
    {
        internal readonly CoreMemoryAccount Owner;
        internal readonly int Index;
        internal readonly ulong Generation;
        internal Reservation(CoreMemoryAccount owner, int index, ulong generation)
        { Owner = owner; Index = index; Generation = generation; }
    }

    public const long MaximumProfileBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Rounds 40 + payloadBytes up to a multiple of 8; for example, 1 gives 48 and 24 gives 64. The
    /// upper limit keeps 40 + payload + 7 from overflowing long.
    /// </summary>
    public static long QuoteArray(long payloadBytes)
    {
        const long max = long.MaxValue - 47L;
        if (payloadBytes < 0L || payloadBytes > max) throw new ArgumentOutOfRangeException(nameof(payloadBytes));
        return (40L + payloadBytes + 7L) & ~7L;
    }
    /// <summary>
    /// Accepts 1–64 reservations. For example, 4 reservations give 112 + QuoteArray(96) = 112 + 136
    /// = 248 bytes, and this sum is the smallest allowed cap and bootstrap size.
    /// </summary>
    public static long QuoteControl(int reservations)
    {
        if (reservations < 1 || reservations > 64) throw new ArgumentOutOfRangeException(nameof(reservations));
        return 112L + QuoteArray(24L * reservations);
    }
    public static CoreMemoryAccount Create(long maximumBytes, int reservations, long bootstrapBytes) =>
        CreateCore(maximumBytes, reservations, bootstrapBytes, lifetimeOwner: null);
    public static CoreMemoryAccount CreateWithLifetimeOwner(long maximumBytes, int reservations,
        long bootstrapBytes, object lifetimeOwner)
    {
        if (lifetimeOwner == null) throw new ArgumentNullException(nameof(lifetimeOwner));
        return CreateCore(maximumBytes, reservations, bootstrapBytes, lifetimeOwner);
    }

    private static CoreMemoryAccount CreateCore(long maximumBytes, int reservations,
        long bootstrapBytes, object lifetimeOwner)
    {
        // Every range failure, including one in maximumBytes, is reported under the name
        // bootstrapBytes.
        long floor = QuoteControl(reservations);
        if (maximumBytes < floor || maximumBytes > MaximumProfileBytes || bootstrapBytes < floor
            || bootstrapBytes > maximumBytes)
            throw new ArgumentOutOfRangeException(nameof(bootstrapBytes));
        // Needs a 64-bit process and 24-byte Record and Reservation structs, which is the size per
        // reservation that QuoteControl assumes.
        if (IntPtr.Size != 8 || Unsafe.SizeOf<Record>() != 24 || Unsafe.SizeOf<Reservation>() != 24)
            throw new NotSupportedException("Core storage layout is not qualified.");
        return new CoreMemoryAccount(maximumBytes, reservations, bootstrapBytes, lifetimeOwner);
    }

    private struct Record { internal long Bytes; internal ulong Generation; internal bool Active; internal byte PendingState; }
    private readonly long _maximumBytes;
    private readonly int _maximumReservations;
    private readonly int _ownerThread;
    private readonly Record[] _records;
    private readonly object _lifetimeOwner;
    private long _reserved;
    private long _peak;
    private int _active;
    private int _peakActive;
    private ulong _nextGeneration;

    private CoreMemoryAccount(long maximumBytes, int reservations, long bootstrapBytes,
        object lifetimeOwner)
    {
        _maximumBytes = maximumBytes;
        _maximumReservations = reservations;
        _lifetimeOwner = lifetimeOwner;
        _ownerThread = Environment.CurrentManagedThreadId;
        _records = new Record[reservations];
        // Slot 0 starts active with generation 1 and counts toward _reserved and _active.
        // TryRelease never accepts index 0, so that reservation is never released.
        _records[0] = new Record { Bytes = bootstrapBytes, Generation = 1UL, Active = true };
        _reserved = _peak = bootstrapBytes;
        _active = _peakActive = 1;
        // Starts at 1, so the first reservation after construction gets generation 2.
        _nextGeneration = 1UL;
    }

    public long MaximumBytes => _maximumBytes;
    public long ReservedBytes => _reserved;
    public long PeakReservedBytes => _peak;
    public int MaximumReservations => _maximumReservations;
    public int ActiveReservations => _active;
    public int PeakActiveReservations => _peakActive;
    public long BootstrapBytes => _records[0].Bytes;
    public bool IsOwnerThread => Environment.CurrentManagedThreadId == _ownerThread;
    public bool HasLifetimeOwner(object owner) => owner != null && ReferenceEquals(_lifetimeOwner, owner);
    /// <summary>
    /// False on any other thread, and false once TryRetire has set the bootstrap generation to 3.
    /// </summary>
    public bool IsAdmissionOpen => IsOwnerThread && _records[0].Generation != 3UL;

    /// <summary>Closes future admission only after the owner transfers to its cleanup thread.</summary>
    public CoreMemoryStatus TryRetire()
    {
        // Retirement takes effect even when other reservations are still active; Busy only reports
        // that they exist. TryRelease still works after retirement, so those reservations can
        // drain.
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        _records[0].Generation = 3UL;
        return _active == 1 ? CoreMemoryStatus.Success : CoreMemoryStatus.Busy;
    }

    /// <summary>Owner-only rendezvous after borrowers retire their handles and receive messages.</summary>
    public CoreMemoryStatus TryAcknowledgeLastBorrowerCleanup()
    {
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        // Succeeds only when the account is retired, no reservations other than bootstrap are
        // active, and _reserved has fallen back to exactly the bootstrap size.
        return _records[0].Generation == 3UL && _active == 1 &&
            _reserved == _records[0].Bytes
            ? CoreMemoryStatus.Success : CoreMemoryStatus.Busy;
    }

    internal CoreMemoryStatus TryClaimBootstrapStorage(long requiredBytes)
    {
        const uint Claimed = 2;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        // The bootstrap generation is both the single-use storage claim and the
        // close-once retirement authority.
        if (_records[0].Generation != 1UL) return CoreMemoryStatus.Busy;
        // Only generation 1 can be claimed, so a second claim, or a claim after retirement,
        // returns Busy.
        if (requiredBytes > BootstrapBytes) return CoreMemoryStatus.CapacityExceeded;
        // Spend before construction so failed, self-referential, or retry-capable
        // facilities cannot replay against a fresh zero-reservation account.
        _records[0].Generation = Claimed;
        return CoreMemoryStatus.Success;
    }

    /// <summary>The caller must already be the exact thread that owns this account.</summary>
    public CoreMemoryStatus TryReserve(long bytes, out Reservation reservation)
    {
        reservation = default;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (_records[0].Generation == 3UL) return CoreMemoryStatus.Stale;
        if (bytes < 0L) return CoreMemoryStatus.Invalid;
        long available = _maximumBytes - _reserved;
        if (_active >= _maximumReservations || bytes > available) return CoreMemoryStatus.CapacityExceeded;
        if (_nextGeneration == ulong.MaxValue) return CoreMemoryStatus.Exhausted;
        for (int i = 1; i < _records.Length; ++i)
        {
            if (_records[i].Active) continue;
            // Generations only grow, so a slot that is released and reused never gets a generation
            // an old handle could match.
            ulong generation = ++_nextGeneration;
            _records[i] = new Record { Bytes = bytes, Generation = generation, Active = true, PendingState = 0 };
            _reserved += bytes;
            ++_active;
            if (_reserved > _peak) _peak = _reserved;
            if (_active > _peakActive) _peakActive = _active;
            reservation = new Reservation(this, i, generation);
            return CoreMemoryStatus.Success;
        }
        return CoreMemoryStatus.CapacityExceeded;
    }

    /// <summary>
    /// Reserves two slots of the same size as one step, with consecutive generations and
    /// PendingState 1. Each half must fit in half the remaining bytes; with 401 bytes left the
    /// limit is 200 each. Either both slots are taken or neither is.
    /// </summary>
    internal CoreMemoryStatus TryReservePendingPair(long bytes, out Reservation first,
        out Reservation second)
    {
        first = default;
        second = default;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (_records[0].Generation == 3UL) return CoreMemoryStatus.Stale;
        if (bytes < 0L) return CoreMemoryStatus.Invalid;
        if (_maximumReservations - _active < 2 || bytes > (_maximumBytes - _reserved) / 2L)
            return CoreMemoryStatus.CapacityExceeded;
        // Two more generations must still fit below ulong.MaxValue.
        if (_nextGeneration > ulong.MaxValue - 2UL) return CoreMemoryStatus.Exhausted;
        int firstSlot = 0;
        int secondSlot = 0;
        // Takes the two lowest free slots from index 1 up.
        for (int i = 1; i < _records.Length; ++i)
        {
            if (_records[i].Active) continue;
            if (firstSlot == 0) firstSlot = i;
            else { secondSlot = i; break; }
        }
        if (secondSlot == 0) return CoreMemoryStatus.CapacityExceeded;
        ulong generation = _nextGeneration + 1UL;
        _records[firstSlot] = new Record
        {
            Bytes = bytes,
            Generation = generation,
            Active = true,
            PendingState = 1
        };
        _records[secondSlot] = new Record
        {
            Bytes = bytes,
            Generation = generation + 1UL,
            Active = true,
            PendingState = 1
        };
        _nextGeneration = generation + 1UL;
        _reserved += bytes * 2L;
        _active += 2;
        if (_reserved > _peak) _peak = _reserved;
        if (_active > _peakActive) _peakActive = _active;
        first = new Reservation(this, firstSlot, generation);
        second = new Reservation(this, secondSlot, generation + 1UL);
        return CoreMemoryStatus.Success;
    }

    internal CoreMemoryStatus TryClaimPending(Reservation reservation)
    {
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (!IsPending(reservation)) return CoreMemoryStatus.Stale;
        // State 2 marks the slot as claimed. After that, TryClaimPending and TryReleasePending
        // return Stale, and only TryRelease can free it.
        _records[reservation.Index].PendingState = 2;
        return CoreMemoryStatus.Success;
    }

    internal CoreMemoryStatus TryReleasePending(Reservation reservation)
    {
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        if (!IsPending(reservation)) return CoreMemoryStatus.Stale;
        // IsPending was checked first, so a pending slot can be released here only while it is
        // still unclaimed.
        return TryRelease(reservation);
    }

    private bool IsPending(Reservation reservation)
    {
        int index = reservation.Index;
        // The handle must belong to this account, point at a slot other than bootstrap, and match
        // a live generation still in state 1.
        return ReferenceEquals(reservation.Owner, this) && index > 0 && index < _records.Length &&
            _records[index].Active && _records[index].Generation == reservation.Generation &&
            _records[index].PendingState == 1;
    }

    /// <summary>
    /// Validates the handle before changing anything, so a second release of the same handle, or a
    /// handle from another account, returns Stale. The slot keeps its generation after release, and
    /// the next reservation there gets a higher one.
    /// </summary>
    public CoreMemoryStatus TryRelease(Reservation reservation)
    {
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        int index = reservation.Index;
        if (!ReferenceEquals(reservation.Owner, this) || index <= 0 || index >= _records.Length ||
            !_records[index].Active || _records[index].Generation != reservation.Generation)
            return CoreMemoryStatus.Stale;
        long bytes = _records[index].Bytes;
        // Guards the ledger totals: at least one non-bootstrap reservation must be active, and the
        // release must not drop _reserved below the bootstrap bytes.
        if (_active <= 1 || _reserved < BootstrapBytes || bytes > _reserved - BootstrapBytes)
            return CoreMemoryStatus.Invalid;
        _records[index].Active = false;
        _records[index].Bytes = 0L;
        _records[index].PendingState = 0;
        _reserved -= bytes;
        _active--;
        return CoreMemoryStatus.Success;
    }
}
#pragma warning restore MAIN001
