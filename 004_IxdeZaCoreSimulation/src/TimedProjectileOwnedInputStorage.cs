using System;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Caller-owned, memory-accounted input storage for timed projectiles. Definition and launch capacity are fixed
/// before construction, and construction releases the already reserved account ticket on any failure. All access
/// is restricted to the creating thread.
/// </summary>
public sealed class TimedProjectileOwnedInputBank
{
    public const int MaximumOwnedInputDomain = 1_048_576;

    private const long FixedControlBytes = 128L;

    private const long DefinitionStrideBytes = 48L;

    // Actor, server tick, and the 40-byte plain-value launch input.
    private const long BufferedLaunchStrideBytes = 56L;

    // Arrays are allocated only after the account has accepted the complete reservation.
    private CoreMemoryAccount _account;
    private CoreMemoryAccount.Reservation _ticket;
    private TimedProjectileItemDefinition[] _definitions;
    private TimedProjectileBufferedLaunch[] _launches;
    private readonly int _ownerThreadId;
    private readonly int _maximumDefinitions;
    private readonly int _maximumLaunches;
    private int _definitionCount;
    private int _launchHead;
    private int _launchCount;
    private int _executingDepth;
    // 2 = open; 3 = retirement has begun but private storage may still be referenced; 4 = closed and released.
    private int _state;

    private TimedProjectileOwnedInputBank(
        CoreMemoryAccount account,
        CoreMemoryAccount.Reservation ticket,
        int maximumDefinitions,
        int maximumLaunches)
    {
        _account = account;
        _ticket = ticket;
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _maximumDefinitions = maximumDefinitions;
        _maximumLaunches = maximumLaunches;
        _definitions = maximumDefinitions > 0 ? new TimedProjectileItemDefinition[maximumDefinitions] : null;
        _launches = maximumLaunches > 0 ? new TimedProjectileBufferedLaunch[maximumLaunches] : null;
        _state = 2;
    }

    /// <summary>Whether the current managed thread owns queue-state and private-storage access.</summary>
    public bool IsOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;
    public bool IsRetired => _state == 4;
    internal bool IsClosingOrRetired => _state >= 3;
    public int MaximumDefinitions => _maximumDefinitions;
    public int DefinitionCount => _definitionCount;
    public int MaximumLaunches => _maximumLaunches;
    public int BufferedLaunchCount => _launchCount;
    /// <summary>
    /// This is recomputed from the capacities and constants, so it still reports the same figure
    /// after retirement.
    /// </summary>
    public long ReservedBytes => QuoteOwnedInput(_maximumDefinitions, _maximumLaunches);

    /// <summary>True only while this exact bank and original account remain open on the current managed thread.</summary>
    public bool IsOwnedInputFor(CoreMemoryAccount account)
    {
        // _account is null only after retirement, and the state test above already excludes that
        // case.
        return _state == 2
            && ReferenceEquals(_account, account)
            && account is not null
            && account.IsOwnerThread;
    }

    /// <summary>
    /// Admission quote for the fixed control block and the two primitive arrays.
    /// </summary>
    public static long QuoteOwnedInput(int maximumItemDefinitions, int maximumBufferedLaunches)
    {
        if (maximumItemDefinitions < 0 || maximumItemDefinitions > MaximumOwnedInputDomain)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumItemDefinitions));
        }

        if (maximumBufferedLaunches < 0 || maximumBufferedLaunches > MaximumOwnedInputDomain)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBufferedLaunches));
        }

        // Zero-capacity arrays add nothing, which matches the constructor leaving them null.
        // Example: 10 definitions and no launches quote 128 plus QuoteArray(480).
        long quote = FixedControlBytes;
        if (maximumItemDefinitions > 0)
        {
            quote = checked(
                quote + CoreMemoryAccount.QuoteArray(DefinitionStrideBytes * maximumItemDefinitions));
        }

        if (maximumBufferedLaunches > 0)
        {
            // At most 1,048,576 × 56 = 58,720,256 bytes per array. The checked sum still traps
            // overflow from QuoteArray.
            quote = checked(
                quote + CoreMemoryAccount.QuoteArray(BufferedLaunchStrideBytes * maximumBufferedLaunches));
        }

        return quote;
    }

    internal static bool InputLayoutSupported()
    {
        // The strides used in the quote must equal the real struct sizes on a 64-bit process, or
        // the reserved budget would not match the allocated arrays.
        bool layoutTablesGuard =
            IntPtr.Size == sizeof(ulong)
            && Unsafe.SizeOf<CoreMemoryAccount.Reservation>() == 3 * sizeof(ulong)
            && Unsafe.SizeOf<EntityId>() == sizeof(ulong)
            && Unsafe.SizeOf<ContentHandle>() == sizeof(uint)
            && Unsafe.SizeOf<TimedProjectileItemDefinition>() == DefinitionStrideBytes
            && Unsafe.SizeOf<TimedProjectileLaunchInput>() == 40
            && Unsafe.SizeOf<TimedProjectileBufferedLaunch>() == BufferedLaunchStrideBytes;

        // Reference-free element types keep the arrays as plain data, so the byte quote covers
        // them fully.
        return layoutTablesGuard
            && !RuntimeHelpers.IsReferenceOrContainsReferences<TimedProjectileItemDefinition>()
            && !RuntimeHelpers.IsReferenceOrContainsReferences<TimedProjectileLaunchInput>()
            && !RuntimeHelpers.IsReferenceOrContainsReferences<TimedProjectileBufferedLaunch>();
    }

    /// <summary>
    /// Reserves before constructing private storage. Construction is after a valid account reservation; on any later
    /// failure it releases the already returned account ticket and fails closed.
    /// </summary>
    public static CoreMemoryStatus TryCreate(
        CoreMemoryAccount originalAccount,
        int maximumItemDefinitions,
        int maximumBufferedLaunches,
        out TimedProjectileOwnedInputBank inputBank)
    {
        inputBank = null;
        if (originalAccount is null)
        {
            return CoreMemoryStatus.InvalidArgument;
        }

        if (!originalAccount.IsOwnerThread)
        {
            return CoreMemoryStatus.ThreadMismatch;
        }

        if (!originalAccount.IsAdmissionOpen)
        {
            return CoreMemoryStatus.NotAdmissible;
        }

        // Fail the quote and layout before `TryReserve`, instead of constructing the arrays first. This rejects an
        // unsafe layout without receiving and immediately releasing a transient grant.
        long quote;
        // The range exception from the quote becomes a status, so this entry point reports bad
        // capacities instead of throwing.
        try
        {
            quote = QuoteOwnedInput(maximumItemDefinitions, maximumBufferedLaunches);
        }
        catch (ArgumentOutOfRangeException)
        {
            return CoreMemoryStatus.InvalidArgument;
        }

        if (!InputLayoutSupported())
        {
            return CoreMemoryStatus.UnsupportedLayout;
        }

        CoreMemoryAccount.Reservation ticket = default;
        CoreMemoryStatus reserveStatus = originalAccount.TryReserve(quote, out ticket);
        // A failed reservation returns no ticket, so there is nothing to release here.
        if (reserveStatus != CoreMemoryStatus.Accepted)
        {
            return reserveStatus;
        }

        return TryConstructOwnedInputBank(
            originalAccount,
            ticket,
            maximumItemDefinitions,
            maximumBufferedLaunches,
            out inputBank);
    }

    private static CoreMemoryStatus TryConstructOwnedInputBank(
        CoreMemoryAccount originalAccount,
        CoreMemoryAccount.Reservation ticket,
        int maximumItemDefinitions,
        int maximumBufferedLaunches,
        out TimedProjectileOwnedInputBank inputBank)
    {
        try
        {
            inputBank = new TimedProjectileOwnedInputBank(
                originalAccount,
                ticket,
                maximumItemDefinitions,
                maximumBufferedLaunches);
            return CoreMemoryStatus.Accepted;
        }
        catch
        {
            // If private storage cannot be constructed, the reserved ticket is released before the failure propagates.
            _ = originalAccount.TryRelease(ticket);
            throw;
        }
    }

    public CoreMemoryStatus TryAddDefinition(in TimedProjectileItemDefinition definition)
    {
        if (!IsOwnerThread)
        {
            return CoreMemoryStatus.ThreadMismatch;
        }

        if (_state != 2)
        {
            return CoreMemoryStatus.NotAdmissible;
        }

        if (!IsValidDefinition(in definition))
        {
            return CoreMemoryStatus.InvalidArgument;
        }

        if (_definitionCount >= _maximumDefinitions)
        {
            return CoreMemoryStatus.CapacityExceeded;
        }

        // When the capacity is 0 the array is null, but the count check above always returns
        // first.
        _definitions[_definitionCount++] = definition;
        return CoreMemoryStatus.Accepted;
    }

    /// <summary>Owner-thread checked read. Definitions stay readable while retirement is pending; retired state remains hidden.</summary>
    public bool TryGetDefinition(int index, out TimedProjectileItemDefinition definition)
    {
        definition = default;
        // State 3 stays readable. Once retirement has dropped storage, the count is 0, so every
        // index fails here.
        if (!IsOwnerThread
            || _state is not (2 or 3)
            || (uint)index >= (uint)_definitionCount)
        {
            return false;
        }

        definition = _definitions[index];
        return true;
    }

    public CoreMemoryStatus TryClearDefinitions()
    {
        if (!IsOwnerThread)
        {
            return CoreMemoryStatus.ThreadMismatch;
        }

        if (_state != 2)
        {
            return CoreMemoryStatus.NotAdmissible;
        }

        // Definitions cannot be cleared while an authority call is running on this bank.
        if (_executingDepth != 0)
        {
            return CoreMemoryStatus.ReentrantOperation;
        }

        _definitionCount = 0;
        return CoreMemoryStatus.Accepted;
    }

    public CoreMemoryStatus TryEnqueueLaunch(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick)
    {
        if (!IsOwnerThread)
        {
            return CoreMemoryStatus.ThreadMismatch;
        }

        if (_state != 2)
        {
            return CoreMemoryStatus.NotAdmissible;
        }

        if (!input.IsValid)
        {
            return CoreMemoryStatus.InvalidArgument;
        }

        if (_launchCount >= _maximumLaunches)
        {
            return CoreMemoryStatus.CapacityExceeded;
        }

        // Ring-buffer tail. Example: head 6, count 3, capacity 8 gives slot 1. The capacity check
        // above already returned when the capacity is 0, so this never divides by zero or touches
        // the null array.
        int tail = (_launchHead + _launchCount) % _maximumLaunches;
        _launches[tail] = new TimedProjectileBufferedLaunch(actor, serverTick, in input);
        _launchCount++;
        return CoreMemoryStatus.Accepted;
    }

    /// <summary>
    /// Executes the oldest buffered launch on the owner thread.
    /// </summary>
    public CoreMemoryStatus TryExecuteNextLaunch(TimedProjectileItemAuthority authority, out TimedProjectileItemDecision decision)
    {
        decision = null;
        if (!TryValidateExecuteNext(authority, out CoreMemoryStatus validationStatus))
        {
            return validationStatus;
        }

        // The launch leaves the queue before the authority runs. A reentrant call sees the next
        // launch rather than this one, and a launch whose authority call throws is still consumed.
        TimedProjectileBufferedLaunch launch = PopNextLaunch();
        TimedProjectileLaunchInput input = launch.Input;

        // While this is nonzero, TryRetire and TryClearDefinitions refuse, so storage and
        // definitions stay in place for the duration of the authority call.
        _executingDepth++;
        try
        {
            decision = authority.ExecuteInput(launch.Actor, in input, launch.ServerTick);
            return CoreMemoryStatus.Accepted;
        }
        finally
        {
            _executingDepth--;
        }
    }

    /// <summary>
    /// Executes the oldest buffered launch into the caller-owned output bank on the owner thread. The call never
    /// widens the account or adds a per-launch reservation.
    /// </summary>
    public CoreMemoryStatus TryExecuteNextLaunchToOwnedOutput(
        TimedProjectileItemAuthority authority,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileLaunchOutput outcome)
    {
        if (!TryValidateExecuteNext(authority, out CoreMemoryStatus validationStatus))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                validationStatus == CoreMemoryStatus.InvalidArgument
                    ? TimedProjectileItemStatus.Invalid
                    : TimedProjectileItemStatus.QueueFull);
            return validationStatus;
        }

        if (outputBank is null)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(TimedProjectileItemStatus.Invalid);
            return CoreMemoryStatus.InvalidArgument;
        }

        // Non-mutating check that the output bank can take one more outcome.
        if (!outputBank.CanAcceptLaunchOutput(out CoreMemoryStatus outputStatus))
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                outputStatus == CoreMemoryStatus.InvalidArgument
                    ? TimedProjectileItemStatus.Invalid
                    : TimedProjectileItemStatus.QueueFull);
            return outputStatus;
        }

        TimedProjectileBufferedLaunch launch = PopNextLaunch();
        TimedProjectileLaunchInput input = launch.Input;

        _executingDepth++;
        try
        {
            // The return value is Accepted once the launch has been handed over. The launch's own
            // result is carried in outcome.Status.
            authority.TryExecuteToOwnedOutput(launch.Actor, in input, launch.ServerTick, outputBank, out outcome);
            return CoreMemoryStatus.Accepted;
        }
        finally
        {
            _executingDepth--;
        }
    }

    private bool TryValidateExecuteNext(TimedProjectileItemAuthority authority, out CoreMemoryStatus status)
    {
        if (!IsOwnerThread)
        {
            status = CoreMemoryStatus.ThreadMismatch;
            return false;
        }

        if (_state != 2)
        {
            status = CoreMemoryStatus.NotAdmissible;
            return false;
        }

        if (authority is null || _launchCount == 0)
        {
            status = CoreMemoryStatus.InvalidArgument;
            return false;
        }

        status = CoreMemoryStatus.Accepted;
        return true;
    }

    private TimedProjectileBufferedLaunch PopNextLaunch()
    {
        TimedProjectileBufferedLaunch launch = _launches[_launchHead];
        _launches[_launchHead] = default;
        _launchHead = (_launchHead + 1) % _maximumLaunches;
        _launchCount--;
        return launch;
    }

    /// <summary>
    /// Idempotent retirement. Drops private storage and releases the account reservation; quote constants remain
    /// readable afterwards.
    /// </summary>
    public CoreMemoryStatus TryRetire()
    {
        if (!IsOwnerThread)
        {
            return CoreMemoryStatus.ThreadMismatch;
        }

        // Repeated calls after a completed retirement succeed without releasing anything twice.
        if (_state == 4)
        {
            return CoreMemoryStatus.Accepted;
        }

        // Marking the bank as retiring before the executing check keeps a reentrant caller from queueing new work.
        _state = 3;
        if (_executingDepth != 0)
        {
            return CoreMemoryStatus.ReentrantOperation;
        }

        _definitions = null;
        _launches = null;
        _definitionCount = 0;
        _launchHead = 0;
        _launchCount = 0;

        // If the release fails, the account and ticket are kept and the state stays 3, so
        // retirement can be retried. Storage is already dropped at this point.
        CoreMemoryStatus status = _account.TryRelease(_ticket);
        if (status != CoreMemoryStatus.Accepted)
        {
            return status;
        }

        _account = null;
        _ticket = default;
        _state = 4;
        return CoreMemoryStatus.Accepted;
    }

    private static bool IsValidDefinition(in TimedProjectileItemDefinition definition)
    {
        return definition.Item.IsValid
            && definition.Damage > 0
            && definition.CooldownTicks != 0
            && definition.FuseTicks != 0
            && IsPositiveFinite(definition.BlastRadius)
            && IsPositiveFinite(definition.LaunchSpeed)
            && IsPositiveFinite(definition.Gravity)
            && IsPositiveFinite(definition.CollisionRadius);
    }

    private static bool IsPositiveFinite(double value)
    {
        // Rejects zero, negatives and NaN, and also any value whose square overflows a double
        // (roughly 1.34e154 and above), so squaring an accepted value always gives a finite
        // result.
        return value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value * value);
    }
}
