/*
 * Holds three fixed-capacity FIFO rings of projectile outputs (launch, advance and damage rows)
 * whose byte cost is quoted and reserved from a CoreMemoryAccount before any array is allocated,
 * and returned by TryRetire. A producer on the owning thread calls a CanAccept* check first and
 * then the matching Commit* append. Detonations stage damage rows past the ring tail with
 * WriteDamageAtOffset, then publish them together with one advance row through
 * CommitDetonationOutput. Consumers drain each ring with TryTake*. EnterExecution raises a depth
 * counter that blocks retirement until every active scope is disposed.
 */
using System;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>A tick-owner-only bounded handoff surface for projectile outputs.</summary>
/// <remarks>
/// All mutable state is owner-thread-only. The account reservation is held until
/// retirement clears every ring, and slots are cleared after every successful take
/// rather than left as a copy of their previous occupant.
/// </remarks>
public sealed class TimedProjectileOwnedOutputBank
{
    public const int MaximumOwnedOutputDomain = 1_048_576;
    /// <summary>
    /// FixedControlBytes is added once per quote, while each per-item size is multiplied by a ring
    /// capacity. OutputLayoutSupported checks those per-item sizes against the real struct sizes.
    /// </summary>
    public const long FixedControlBytes = 128;
    public const long LaunchOutputBytes = 96;
    public const long AdvanceOutputBytes = 104;
    public const long DamageOutputBytes = 24;

    private readonly TimedProjectileLaunchOutput[] _launches;
    private readonly TimedProjectileAdvanceOutput[] _advances;
    private readonly TimedProjectileDamageOutput[] _damages;
    /// <summary>
    /// The reservation is not readonly because TryRetire resets it to default once the bytes are
    /// released.
    /// </summary>
    private CoreMemoryAccount.Reservation _reservation;
    /// <summary>
    /// This is the creating thread. TryCreate only constructs a bank on the account's owner thread,
    /// so the bank and the account share that thread.
    /// </summary>
    private readonly int _ownerThread;
    private readonly int _launchCapacity;
    private readonly int _advanceCapacity;
    private readonly int _damageCapacity;
    /// <summary>
    /// The head is the physical index of the oldest queued item, and the next free slot is (head +
    /// count) % capacity. For example, with capacity 4, head 3 and count 2, the next write lands in
    /// slot 1.
    /// </summary>
    private int _launchHead;
    private int _launchCount;
    private int _advanceHead;
    private int _advanceCount;
    private int _damageHead;
    private int _damageCount;
    /// <summary>
    /// Counts the ExecutionScope instances that are still open. TryRetire refuses to run while this
    /// is above zero.
    /// </summary>
    private int _activeExecutionDepth;
    private bool _retired;

    private TimedProjectileOwnedOutputBank(CoreMemoryAccount.Reservation reservation, int launchCapacity, int advanceCapacity, int damageCapacity)
    {
        _launches = new TimedProjectileLaunchOutput[launchCapacity];
        _advances = new TimedProjectileAdvanceOutput[advanceCapacity];
        _damages = new TimedProjectileDamageOutput[damageCapacity];
        _reservation = reservation;
        _ownerThread = Environment.CurrentManagedThreadId;
        _launchCapacity = launchCapacity;
        _advanceCapacity = advanceCapacity;
        _damageCapacity = damageCapacity;
    }

    public int LaunchCapacity => _launchCapacity;
    public int AdvanceCapacity => _advanceCapacity;
    public int DamageCapacity => _damageCapacity;
    public int QueuedLaunchCount => _launchCount;
    public int QueuedAdvanceCount => _advanceCount;
    public int QueuedDamageCount => _damageCount;
    /// <summary>
    /// Recomputed from the fixed capacities, so it equals the quote that TryCreate reserved.
    /// </summary>
    public long ReservedBytes => QuoteOwnedOutput(_launchCapacity, _advanceCapacity, _damageCapacity);
    public bool IsOwnerThread => Environment.CurrentManagedThreadId == _ownerThread;
    public bool IsRetired => _retired;

    /// <summary>
    /// When this returns false, TryCreate returns Corruption before reserving any bytes.
    /// </summary>
    internal static bool OutputLayoutSupported()
    {
        // The exact byte contract assumes a 64-bit process and fixed output struct sizes.
        return IntPtr.Size == 8 &&
               Unsafe.SizeOf<TimedProjectileLaunchOutput>() == LaunchOutputBytes &&
               Unsafe.SizeOf<TimedProjectileAdvanceOutput>() == AdvanceOutputBytes &&
               Unsafe.SizeOf<TimedProjectileDamageOutput>() == DamageOutputBytes;
    }

    /// <summary>
    /// Damage capacity may be 0, but launch and advance capacities need at least 1. Out-of-range
    /// values throw here, while TryCreate reports them as a status. The largest product, 104 ×
    /// 1,048,576, is about 109 million, far inside the range of long.
    /// </summary>
    public static long QuoteOwnedOutput(int launchCapacity, int advanceCapacity, int damageCapacity)
    {
        if (launchCapacity < 1 || launchCapacity > MaximumOwnedOutputDomain) throw new ArgumentOutOfRangeException(nameof(launchCapacity));
        if (advanceCapacity < 1 || advanceCapacity > MaximumOwnedOutputDomain) throw new ArgumentOutOfRangeException(nameof(advanceCapacity));
        if (damageCapacity < 0 || damageCapacity > MaximumOwnedOutputDomain) throw new ArgumentOutOfRangeException(nameof(damageCapacity));

        long launch = CoreMemoryAccount.QuoteArray(LaunchOutputBytes * launchCapacity);
        long advance = CoreMemoryAccount.QuoteArray(AdvanceOutputBytes * advanceCapacity);
        long damage = CoreMemoryAccount.QuoteArray(DamageOutputBytes * damageCapacity);
        return FixedControlBytes + launch + advance + damage;
    }

    /// <summary>
    /// Argument, thread, admission and layout checks all return a status before anything is
    /// reserved, so a failed call holds no bytes. The bank is non-null only when the result is
    /// Success.
    /// </summary>
    public static CoreMemoryStatus TryCreate(
        CoreMemoryAccount account,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity,
        out TimedProjectileOwnedOutputBank? bank)
    {
        bank = null;
        if (account == null || launchCapacity < 1 || launchCapacity > MaximumOwnedOutputDomain ||
            advanceCapacity < 1 || advanceCapacity > MaximumOwnedOutputDomain ||
            damageCapacity < 0 || damageCapacity > MaximumOwnedOutputDomain)
            return CoreMemoryStatus.ArgumentInvalid;

        long quote = QuoteOwnedOutput(launchCapacity, advanceCapacity, damageCapacity);
        if (!account.IsOwnerThread) return CoreMemoryStatus.OwnerThreadViolation;
        if (!account.IsAdmissionOpen) return CoreMemoryStatus.NotOpen;
        // Refuse before reserving when the output layout does not match the byte contract.
        if (!OutputLayoutSupported()) return CoreMemoryStatus.Corruption;

        var status = account.TryReserve(quote, out CoreMemoryAccount.Reservation reservation);
        if (status != CoreMemoryStatus.Success) return status;
        // If construction throws, the helper gives the reservation back before the exception
        // propagates.
        bank = TryConstructOwnedOutputBank(reservation, launchCapacity, advanceCapacity, damageCapacity);
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// The constructor allocates all three arrays. If any allocation throws, the reservation is
    /// released and the original exception is rethrown, so the reserved bytes are not stranded. The
    /// status returned by that release is not examined.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static TimedProjectileOwnedOutputBank TryConstructOwnedOutputBank(
        CoreMemoryAccount.Reservation reservation,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity)
    {
        try
        {
            return new TimedProjectileOwnedOutputBank(reservation, launchCapacity, advanceCapacity, damageCapacity);
        }
        catch
        {
            reservation.Owner.TryRelease(reservation);
            throw;
        }
    }

    /// <summary>Consumes one item only after the owner-thread, retirement and empty checks all succeed.</summary>
    public CoreMemoryStatus TryTakeLaunchOutput(out bool present, out TimedProjectileLaunchOutput output)
        => TryTakeRingItem(_launches, _launchCapacity, ref _launchHead, ref _launchCount, out present, out output);

    /// <summary>Consumes one item only after the owner-thread, retirement and empty checks all succeed.</summary>
    public CoreMemoryStatus TryTakeAdvanceOutput(out bool present, out TimedProjectileAdvanceOutput output)
        => TryTakeRingItem(_advances, _advanceCapacity, ref _advanceHead, ref _advanceCount, out present, out output);

    /// <summary>Consumes one item only after the owner-thread, retirement and empty checks all succeed.</summary>
    public CoreMemoryStatus TryTakeDamageOutput(out bool present, out TimedProjectileDamageOutput output)
        => TryTakeRingItem(_damages, _damageCapacity, ref _damageHead, ref _damageCount, out present, out output);

    /// <summary>Clears all three rings and returns the reservation bytes.</summary>
    public CoreMemoryStatus TryRetire()
    {
        // Check thread ownership before inspecting mutable occupancy state.
        if (!IsOwnerThread) return CoreMemoryStatus.OwnerThreadViolation;
        // A second retire call returns NotOpen, so the reservation is never released twice.
        if (_retired) return CoreMemoryStatus.NotOpen;
        // An open execution scope means a producer may be mid-write, so the rings are left
        // untouched.
        if (_activeExecutionDepth > 0) return CoreMemoryStatus.ConfigurationConflict;
        // Rings are cleared before the release is attempted. If the release fails, the bank stays
        // unretired with empty rings, and the call can be repeated.
        _launchHead = _launchCount = 0;
        _advanceHead = _advanceCount = 0;
        _damageHead = _damageCount = 0;
        Array.Clear(_launches, 0, _launches.Length);
        Array.Clear(_advances, 0, _advances.Length);
        Array.Clear(_damages, 0, _damages.Length);
        CoreMemoryStatus released = _reservation.Owner.TryRelease(_reservation);
        if (released != CoreMemoryStatus.Success) return released;
        _reservation = default;
        _retired = true;
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// Callers are expected to dispose the returned scope. A default, inactive scope does nothing
    /// on Dispose, so it leaves the depth counter unchanged.
    /// </summary>
    internal ExecutionScope EnterExecution()
    {
        // Foreign-thread or retired callers receive an inactive scope.
        if (!IsOwnerThread || _retired) return default;
        _activeExecutionDepth++;
        return new ExecutionScope(this, true);
    }

    internal bool CanAcceptLaunchOutput(out CoreMemoryStatus status)
    {
        if (!TryCheckMutable(out status)) return false;
        // A ring is full when its count equals its capacity.
        if (_launchCount >= _launchCapacity) { status = CoreMemoryStatus.ReservationExhausted; return false; }
        status = CoreMemoryStatus.Success;
        return true;
    }

    internal bool CanAcceptAdvanceOutput(out CoreMemoryStatus status)
    {
        if (!TryCheckMutable(out status)) return false;
        if (_advanceCount >= _advanceCapacity) { status = CoreMemoryStatus.ReservationExhausted; return false; }
        status = CoreMemoryStatus.Success;
        return true;
    }

    /// <summary>
    /// A detonation needs room for damageCount rows and also one advance slot, because
    /// CommitDetonationOutput appends an advance row as well. For example, with damage capacity 8,
    /// 6 rows queued and damageCount 3, free space is 2, so the call is refused.
    /// </summary>
    internal bool CanAcceptDetonationOutput(int damageCount, out CoreMemoryStatus status)
    {
        if (!TryCheckMutable(out status)) return false;
        if (damageCount < 0) { status = CoreMemoryStatus.ArgumentInvalid; return false; }
        // Comparing against the free space (capacity minus count) avoids the overflow that adding
        // count and damageCount could cause.
        if (_advanceCount >= _advanceCapacity || damageCount > _damageCapacity - _damageCount)
        {
            status = CoreMemoryStatus.ReservationExhausted;
            return false;
        }
        status = CoreMemoryStatus.Success;
        return true;
    }

    internal void WriteDamageAtOffset(int offset, in TimedProjectileDamageOutput row)
    {
        // The unsigned comparison rejects a negative offset and an offset at or past the free
        // space in one test. With a zero damage capacity the free space is 0, so every offset
        // throws before the modulo below.
        if ((uint)offset >= (uint)(_damageCapacity - _damageCount))
            throw new InvalidOperationException("Damage staging offset exceeds free bank capacity.");
        // For example, with capacity 8, head 5, count 2 and offset 3, the row goes to (5 + 2 + 3)
        // % 8 = 2. Staged rows stay invisible to takers until the count is raised.
        int physicalIndex = (_damageHead + _damageCount + offset) % _damageCapacity;
        _damages[physicalIndex] = row;
    }

    internal void CommitLaunchOutput(in TimedProjectileLaunchOutput output)
    {
        // No thread or capacity check is done here. The caller must already have had
        // CanAcceptLaunchOutput succeed.
        int slot = (_launchHead + _launchCount) % _launchCapacity;
        _launches[slot] = output;
        _launchCount++;
    }

    internal void CommitAdvanceOutput(in TimedProjectileAdvanceOutput advance)
    {
        int slot = (_advanceHead + _advanceCount) % _advanceCapacity;
        _advances[slot] = advance;
        _advanceCount++;
    }

    internal void CommitDetonationOutput(int damageCount, in TimedProjectileAdvanceOutput advance)
    {
        // Publishes rows previously staged at offsets 0 to damageCount − 1, then appends the
        // advance row. This relies on CanAcceptDetonationOutput having reserved room in both
        // rings.
        _damageCount += damageCount;
        CommitAdvanceOutput(advance);
    }

    private bool TryCheckMutable(out CoreMemoryStatus status)
    {
        if (!IsOwnerThread) { status = CoreMemoryStatus.OwnerThreadViolation; return false; }
        if (_retired) { status = CoreMemoryStatus.NotOpen; return false; }
        status = CoreMemoryStatus.Success;
        return true;
    }

    /// <summary>
    /// The head and count are passed by ref so one routine can update whichever ring's fields it is
    /// given. An empty ring returns Success with present false. The capacity check keeps an empty
    /// damage ring away from a modulo by zero. The taken slot is reset to default so no stale copy
    /// remains.
    /// </summary>
    private CoreMemoryStatus TryTakeRingItem<T>(T[] items, int capacity, ref int head, ref int count, out bool present, out T item)
    {
        present = false;
        item = default!;
        if (!IsOwnerThread) return CoreMemoryStatus.OwnerThreadViolation;
        if (_retired) return CoreMemoryStatus.NotOpen;
        if (capacity == 0 || count == 0) return CoreMemoryStatus.Success;
        item = items[head];
        items[head] = default!;
        head = (head + 1) % capacity;
        count--;
        present = true;
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// Disposing the same scope instance twice decrements the depth only once, because _bank is
    /// cleared on the first Dispose.
    /// </summary>
    internal struct ExecutionScope : IDisposable
    {
        private TimedProjectileOwnedOutputBank? _bank;
        internal ExecutionScope(TimedProjectileOwnedOutputBank bank, bool active) => _bank = active ? bank : null;
        public void Dispose()
        {
            if (_bank != null) { _bank._activeExecutionDepth--; _bank = null; }
        }
    }
}
