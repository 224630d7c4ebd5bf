/*
 * Pairs an input bank and an output bank reserved from one CoreMemoryAccount and passes launch,
 * advance, take and retire calls to them. Each of these calls is first gated on the bundle being
 * valid and on the thread that created it. TryCreate checks the account, thread, admission, byte
 * quote, layout support and free reservations before it creates the input bank and then the output
 * bank, and retires the input bank if the output bank fails. The static quote methods add up exact
 * byte totals with checked arithmetic. AdvanceWithCaptureThroughOwnedIO drains the output queues,
 * runs one advance, then builds a TimedProjectileAdvanceDecision from the rows it queued.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Count plus already checked component degree and checked per-mode account
/// span.  The quoted authority, collision, producer, raw, and history
/// components own their own checked nonzero construction requirements.
/// </summary>
public readonly struct TimedProjectileOwnedFullStackSpec
{
    /// <summary>
    /// Only stores the values given. Range checks happen in the quote methods that read them,
    /// except the negative check on DetonationRowCapacity in QuoteFullStackWithIO.
    /// </summary>
    public TimedProjectileOwnedFullStackSpec(
        int accountReservations,
        int maximumActors,
        int maximumVersions,
        int maximumActorOperations,
        int maximumInventoryOwners,
        int maximumInventorySlots,
        int maximumItemDefinitions,
        int maximumUseHistoryOwners,
        int maximumBufferedLaunches,
        int launchOutputCapacity,
        int advanceOutputCapacity,
        int damageOutputCapacity,
        int captureRowCount,
        int blastActorCount,
        int detonationRowCapacity = 0)
    {
        AccountReservations = accountReservations;
        MaximumActors = maximumActors;
        MaximumVersions = maximumVersions;
        MaximumActorOperations = maximumActorOperations;
        MaximumInventoryOwners = maximumInventoryOwners;
        MaximumInventorySlots = maximumInventorySlots;
        MaximumItemDefinitions = maximumItemDefinitions;
        MaximumUseHistoryOwners = maximumUseHistoryOwners;
        MaximumBufferedLaunches = maximumBufferedLaunches;
        LaunchOutputCapacity = launchOutputCapacity;
        AdvanceOutputCapacity = advanceOutputCapacity;
        DamageOutputCapacity = damageOutputCapacity;
        CaptureRowCount = captureRowCount;
        BlastActorCount = blastActorCount;
        // Zero, the default, makes QuoteFullStackWithIO leave detonation rows out of the total.
        DetonationRowCapacity = detonationRowCapacity;
    }

    public int AccountReservations { get; }
    public int MaximumActors { get; }
    public int MaximumVersions { get; }
    public int MaximumActorOperations { get; }
    public int MaximumInventoryOwners { get; }
    public int MaximumInventorySlots { get; }
    public int MaximumItemDefinitions { get; }
    public int MaximumUseHistoryOwners { get; }
    public int MaximumBufferedLaunches { get; }
    public int LaunchOutputCapacity { get; }
    public int AdvanceOutputCapacity { get; }
    public int DamageOutputCapacity { get; }
    public int CaptureRowCount { get; }
    public int BlastActorCount { get; }
    public int DetonationRowCapacity { get; }
}

/// <summary>
/// Preallocated timed-projectile I/O bundle.  All accepting and taking methods
/// are owner-thread-only; retirement remains owner-thread-only as well.  No
/// constructor allocates here; the raw realm owns the quoted account and
/// cooperative reset retires tables before returning the prefix.
/// </summary>
public readonly struct TimedProjectileOwnedIO
{
    /// <summary>
    /// One reservation each for the input bank and the output bank. TryCreateCore requires this
    /// many free reservations before it creates either bank.
    /// </summary>
    public const int RequiredReservations = 2;

    /// <summary>
    /// Zero in a default value, which makes IsOwnerThread false for a bundle that was never
    /// created.
    /// </summary>
    private readonly int _ownerThreadId;

    private TimedProjectileOwnedIO(
        CoreMemoryAccount account,
        TimedProjectileOwnedInputBank input,
        TimedProjectileOwnedOutputBank output)
    {
        Account = account;
        Input = input;
        Output = output;
        // The thread that runs construction becomes the only thread allowed to make the gated
        // calls.
        _ownerThreadId = Environment.CurrentManagedThreadId;
    }

    public CoreMemoryAccount Account { get; }
    public TimedProjectileOwnedInputBank Input { get; }
    public TimedProjectileOwnedOutputBank Output { get; }
    /// <summary>
    /// A default value has all three null, so every gated call on it returns InvalidArgument or a
    /// rejected outcome.
    /// </summary>
    public bool IsValid => Account != null && Input != null && Output != null;
    public bool IsOwnerThread =>
        _ownerThreadId != 0 && Environment.CurrentManagedThreadId == _ownerThreadId;
    /// <summary>
    /// Needs both banks present and retired. A default value or a bundle with only one retired bank
    /// reports false.
    /// </summary>
    public bool IsRetired => Input != null && Output != null && Input.IsRetired && Output.IsRetired;

    /// <summary>
    /// Recomputed from the banks' current capacities through QuoteOwnedIO rather than stored. An
    /// invalid bundle reports 0.
    /// </summary>
    public long ReservedBytes => IsValid
        ? QuoteOwnedIO(
            Input.MaximumDefinitions,
            Input.MaximumLaunches,
            Output.LaunchCapacity,
            Output.AdvanceCapacity,
            Output.DamageCapacity)
        : 0;

    /// <summary>Checked exact-byte quote for both timed-projectile bundles.</summary>
    public static long QuoteOwnedIO(
        int maximumItemDefinitions,
        int maximumBufferedLaunches,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity)
        => checked(
            TimedProjectileOwnedInputBank.QuoteOwnedInput(
                maximumItemDefinitions,
                maximumBufferedLaunches) +
            TimedProjectileOwnedOutputBank.QuoteOwnedOutput(
                launchCapacity,
                advanceCapacity,
                damageCapacity));

    /// <summary>
    /// Checked exact preimage for one already closed active world and one
    /// fixed-capacity full-stack mode.  It includes exactly two accounts and
    /// both account/global metadata domains; no I/O constructor, retirement,
    /// reset, arrival, promotion, publication, admission, or VM work is run.
    /// </summary>
    public static long QuoteFullStackWithIO(
        ActiveWorldPackSet pack,
        in TimedProjectileOwnedFullStackSpec spec)
    {
        // A negative detonation capacity throws, while zero skips QuoteDetonationRows. Any
        // exception from a component quote, or overflow in any partial sum, propagates to the
        // caller.
        if (pack == null) throw new ArgumentNullException(nameof(pack));
        if (spec.DetonationRowCapacity < 0)
            throw new ArgumentOutOfRangeException(nameof(spec.DetonationRowCapacity));

        // Control cost for the account and the capture pool, both sized by the same reservation
        // count.
        var perMode = checked(
            CoreMemoryAccount.QuoteControl(spec.AccountReservations) +
            ProjectileCapturePool.QuoteControl(spec.AccountReservations));
        var authority = checked(
            AbilityAuthority.QuoteOwnedConstruction() +
            AbilityAuthority.QuoteOwnedActorBacking(
                pack,
                spec.MaximumActors,
                spec.MaximumVersions,
                spec.MaximumActorOperations));
        var inventory = checked(
            InventoryStore.QuoteOwnedConstruction() +
            InventoryStore.QuoteOwnedInventoryBacking(
                spec.MaximumInventoryOwners,
                spec.MaximumInventorySlots));
        var producer = checked(
            TimedProjectileItemAuthority.QuoteOwnedProducerConstruction(
                spec.MaximumItemDefinitions) +
            TimedProjectileItemAuthority.QuoteRawRetirementMetadata() +
            TimedProjectileItemAuthority.QuoteOwnedUseHistory(
                spec.MaximumUseHistoryOwners));
        // The 0L literal keeps the conditional typed as long, matching QuoteDetonationRows.
        var detonationRows = spec.DetonationRowCapacity == 0
            ? 0L
            : ProjectileCapturePool.QuoteDetonationRows(spec.DetonationRowCapacity);
        var capture = checked(
            ProjectileCapturePool.QuoteRows(spec.CaptureRowCount) +
            ProjectileCapturePool.QuoteBlastScratch(spec.BlastActorCount) +
            detonationRows);
        var io = QuoteOwnedIO(
            spec.MaximumItemDefinitions,
            spec.MaximumBufferedLaunches,
            spec.LaunchOutputCapacity,
            spec.AdvanceOutputCapacity,
            spec.DamageOutputCapacity);

        // The I/O quote is the same total QuoteOwnedIO gives TryCreate, so this preimage covers
        // the bytes both banks would reserve.
        return checked(perMode + authority + inventory + producer + capture + io);
    }

    /// <summary>
    /// Public entry point that creates the output bank with
    /// TimedProjectileOwnedOutputBank.TryCreate.
    /// </summary>
    public static CoreMemoryStatus TryCreate(
        CoreMemoryAccount originalAccount,
        int maximumItemDefinitions,
        int maximumBufferedLaunches,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity,
        out TimedProjectileOwnedIO io)
    {
        // Passing null makes TryCreateCore fall back to TimedProjectileOwnedOutputBank.TryCreate.
        return TryCreateCore(
            originalAccount,
            maximumItemDefinitions,
            maximumBufferedLaunches,
            launchCapacity,
            advanceCapacity,
            damageCapacity,
            out io,
            null);
    }

    /// <summary>
    /// Same shape as TimedProjectileOwnedOutputBank.TryCreate, so a substitute output factory can
    /// be passed to TryCreateCore.
    /// </summary>
    internal delegate CoreMemoryStatus TryCreateOutputBankDelegate(
        CoreMemoryAccount account,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity,
        out TimedProjectileOwnedOutputBank bank);

    /// <summary>
    /// Duplicate cross-generation-safe constructor used by the tightly bounded
    /// bootstrap lane.  Normal execution remains zero exact-prefix; failure
    /// either retires input or reports a checked request byte before output use.
    /// </summary>
    internal static CoreMemoryStatus TryCreateCore(
        CoreMemoryAccount originalAccount,
        int maximumItemDefinitions,
        int maximumBufferedLaunches,
        int launchCapacity,
        int advanceCapacity,
        int damageCapacity,
        out TimedProjectileOwnedIO io,
        TryCreateOutputBankDelegate? outputFactory)
    {
        // io is default on every return path except the final Ok, so IsValid is false after any
        // failure.
        io = default;

        // Null account, wrong thread and closed admission are checked in that order. The first
        // that applies decides the status.
        if (originalAccount == null)
            return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread)
            return CoreMemoryStatus.WrongThread;
        if (!originalAccount.IsAdmissionOpen)
            return CoreMemoryStatus.Closed;

        long required;
        try
        {
            // The quote is computed before either bank is created, so bad sizes are reported
            // without touching the account.
            required = QuoteOwnedIO(
                maximumItemDefinitions,
                maximumBufferedLaunches,
                launchCapacity,
                advanceCapacity,
                damageCapacity);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Range and overflow exceptions from the quote both become InvalidArgument. Any other
            // exception propagates.
            return CoreMemoryStatus.InvalidArgument;
        }
        catch (OverflowException)
        {
            return CoreMemoryStatus.InvalidArgument;
        }

        if (!TimedProjectileOwnedInputBank.InputLayoutSupported() ||
            !TimedProjectileOwnedOutputBank.OutputLayoutSupported())
            return CoreMemoryStatus.Unsupported;

        // Example: with 8 maximum and 7 active reservations only 1 is free, which is fewer than 2,
        // so the result is OutOfMemory. With MaximumBytes 4096, ReservedBytes 4000 and a required
        // 200 bytes, 200 exceeds the 96 left, also OutOfMemory.
        if (originalAccount.MaximumReservations - originalAccount.ActiveReservations <
                RequiredReservations ||
            required > originalAccount.MaximumBytes - originalAccount.ReservedBytes)
        {
            return CoreMemoryStatus.OutOfMemory;
        }

        // The input bank is created first. If it fails, its status is returned and nothing else
        // has been created.
        var inputStatus = TimedProjectileOwnedInputBank.TryCreate(
            originalAccount,
            maximumItemDefinitions,
            maximumBufferedLaunches,
            out var input);
        if (inputStatus != CoreMemoryStatus.Ok)
            return inputStatus;

        CoreMemoryStatus outputStatus;
        TimedProjectileOwnedOutputBank output;
        try
        {
            // A supplied factory replaces the output bank's own TryCreate. The catch below makes
            // sure a throwing factory does not leave the input bank unretired.
            outputStatus = (outputFactory ?? TimedProjectileOwnedOutputBank.TryCreate)(
                originalAccount,
                launchCapacity,
                advanceCapacity,
                damageCapacity,
                out output);
        }
        catch
        {
            // The retire status is not checked, and the original exception is rethrown unchanged.
            input.TryRetire();
            throw;
        }

        // A non-Ok status from the output bank also retires the input bank, then returns that
        // status.
        if (outputStatus != CoreMemoryStatus.Ok)
        {
            input.TryRetire();
            return outputStatus;
        }

        // The bundle is built on the calling thread, which is already the account's owner thread,
        // so both share one owner.
        io = new TimedProjectileOwnedIO(originalAccount, input, output);
        return CoreMemoryStatus.Ok;
    }

    public CoreMemoryStatus TryAddDefinition(in TimedProjectileItemDefinition definition)
    {
        // Validity is checked before the thread, so a default bundle reports InvalidArgument on
        // any thread.
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Input.TryAddDefinition(in definition);
    }

    public CoreMemoryStatus TryClearDefinitions()
    {
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Input.TryClearDefinitions();
    }

    public CoreMemoryStatus TryEnqueueLaunch(
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick)
    {
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Input.TryEnqueueLaunch(actor, in input, serverTick);
    }

    public CoreMemoryStatus TryFlushNextLaunch(
        TimedProjectileItemAuthority? authority,
        out TimedProjectileLaunchOutput outcome)
    {
        // An invalid bundle gives an Invalid rejection and the wrong thread gives NotReady. A null
        // authority is passed on to the input bank for it to handle.
        if (!IsValid)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                TimedProjectileItemStatus.Invalid);
            return CoreMemoryStatus.InvalidArgument;
        }
        if (!IsOwnerThread)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                TimedProjectileItemStatus.NotReady);
            return CoreMemoryStatus.WrongThread;
        }
        return Input.TryExecuteNextLaunchToOwnedOutput(
            authority,
            Output,
            out outcome);
    }

    /// <summary>
    /// Single-input path to launch output overrun.  The bank validates every
    /// required launch slot before a nested producer observes the request.
    /// </summary>
    public bool TryExecuteLaunch(
        TimedProjectileItemAuthority? authority,
        EntityId actor,
        in TimedProjectileLaunchInput input,
        ulong serverTick,
        out TimedProjectileLaunchOutput outcome)
    {
        // Unlike TryFlushNextLaunch, a null authority is rejected here as Invalid before the
        // output bank is used.
        if (!IsValid || authority == null)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                TimedProjectileItemStatus.Invalid);
            return false;
        }
        if (!IsOwnerThread)
        {
            outcome = TimedProjectileLaunchOutput.Rejected(
                TimedProjectileItemStatus.NotReady);
            return false;
        }
        // The authority writes the launch into this bundle's output bank and returns its own bool.
        return authority.TryExecuteToOwnedOutput(
            actor,
            in input,
            serverTick,
            Output,
            out outcome);
    }

    public bool TryAdvance(
        TimedProjectileItemAuthority? authority,
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        out TimedProjectileAdvanceOutput outcome)
    {
        // Same gating as TryExecuteLaunch. The advance row goes to this bundle's output bank.
        if (!IsValid || authority == null)
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(
                TimedProjectileItemStatus.Invalid);
            return false;
        }
        if (!IsOwnerThread)
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(
                TimedProjectileItemStatus.NotReady);
            return false;
        }
        return authority.TryAdvanceToOwnedOutput(
            instanceId,
            serverTick,
            world,
            Output,
            out outcome);
    }

    public bool TryAdvanceWithCapture(
        TimedProjectileItemAuthority? authority,
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        in ProjectileCaptureView capture,
        out TimedProjectileAdvanceOutput outcome)
    {
        // Same gating as TryAdvance, with the capture view passed through by reference.
        if (!IsValid || authority == null)
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(
                TimedProjectileItemStatus.Invalid);
            return false;
        }
        if (!IsOwnerThread)
        {
            outcome = TimedProjectileAdvanceOutput.Rejected(
                TimedProjectileItemStatus.NotReady);
            return false;
        }
        return authority.TryAdvanceWithCaptureToOwnedOutput(
            instanceId,
            serverTick,
            world,
            in capture,
            Output,
            out outcome);
    }

    /// <summary>
    /// Fixed-bank centralization gate for one already bounded owner advance.
    /// It reserves the authority's exact two-output contract before the
    /// first side effect, drains only through the client publication owned
    /// here, and preserves a committed detonation across later failure.
    /// The retained-array coordinator remains available for its callers.
    /// </summary>
    public TimedProjectileAdvanceDecision AdvanceWithCaptureThroughOwnedIO(
        TimedProjectileItemAuthority authority,
        ulong instanceId,
        ulong serverTick,
        ITimedProjectileWorldQuery world,
        in ProjectileCaptureView capture)
    {
        // Output left by earlier calls is discarded before the advance, so it cannot fill the
        // fixed-depth queues this advance writes its own advance and damage rows to.
        while (TryTakeAdvanceOutput(
            out var discardAdvancePresent,
            out _) == CoreMemoryStatus.Ok && discardAdvancePresent) ;
        // Damage rows are drained the same way. Both loops also stop on a non-Ok status such as
        // WrongThread, which leaves any rows in place.
        while (TryTakeDamageOutput(
            out var discardDamagePresent,
            out _) == CoreMemoryStatus.Ok && discardDamagePresent) ;

        // The boolean result is not needed because the outcome carries the status.
        TryAdvanceWithCapture(
            authority,
            instanceId,
            serverTick,
            world,
            in capture,
            out var outcome);

        // This advance's own advance row is the outcome above; its damage rows become the
        // detonation's damage list, each with its target as the blast left it.
        TryTakeAdvanceOutput(out _, out _);
        // Rows whose target authority.TryGetActor does not resolve are left out of the list, so
        // its count can be lower than the number of rows taken.
        var damage = new List<DirectDamageResult>();
        while (TryTakeDamageOutput(out var damagePresent, out var row) == CoreMemoryStatus.Ok && damagePresent)
            if (authority.TryGetActor(row.Target, out var target))
                damage.Add(new DirectDamageResult(target, row.ActualDamage));

        // The queues are drained before this check, so a rejected advance leaves no rows behind.
        // The decision then carries no projectile or detonation.
        if (!outcome.IsAccepted)
        {
            return new TimedProjectileAdvanceDecision(
                outcome.Status,
                "Timed-projectile owned I/O advance rejected.");
        }

        // The snapshot copies the accepted outcome field by field, including its stopped flag and
        // AdvancedThrough tick.
        var projectile = new TimedProjectileSnapshot(
            outcome.InstanceId,
            outcome.Owner,
            outcome.Item,
            outcome.Position,
            outcome.Velocity,
            outcome.SpawnedAt,
            outcome.DetonatesAt,
            outcome.AdvancedThrough,
            outcome.IsStopped);
        // CommittedAt is the AdvancedThrough tick, the same value
        // TimedProjectileDetonationProjection.TryFromAdvanceOutput uses. An advance that did not
        // detonate gives a null detonation.
        TimedProjectileDetonation? detonation = outcome.HasDetonation
            ? new TimedProjectileDetonation(
                projectile,
                outcome.AdvancedThrough,
                damage.AsReadOnly())
            : null;
        // The message only tells detonation apart from a plain advance. The status is Accepted in
        // both cases.
        return new TimedProjectileAdvanceDecision(
            TimedProjectileItemStatus.Accepted,
            detonation is null
                ? "Timed projectile advanced."
                : "Timed projectile detonated.",
            projectile,
            detonation);
    }

    public CoreMemoryStatus TryTakeLaunchOutput(
        out bool present,
        out TimedProjectileLaunchOutput output)
    {
        // The out values are set before the checks, so a caller that gets a non-Ok status reads
        // present as false.
        present = false;
        output = default;
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Output.TryTakeLaunchOutput(out present, out output);
    }

    public CoreMemoryStatus TryTakeAdvanceOutput(
        out bool present,
        out TimedProjectileAdvanceOutput output)
    {
        present = false;
        output = default;
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Output.TryTakeAdvanceOutput(out present, out output);
    }

    public CoreMemoryStatus TryTakeDamageOutput(
        out bool present,
        out TimedProjectileDamageOutput output)
    {
        present = false;
        output = default;
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;
        return Output.TryTakeDamageOutput(out present, out output);
    }

    /// <summary>
    /// Takes the same validity and thread gates as the other calls, so a default bundle reports
    /// InvalidArgument.
    /// </summary>
    public CoreMemoryStatus TryRetire()
    {
        if (!IsValid) return CoreMemoryStatus.InvalidArgument;
        if (!IsOwnerThread) return CoreMemoryStatus.WrongThread;

        // A bank that is already retired counts as Ok, so calling again after a partial failure
        // only retries the bank that is left. Both banks are attempted even when the input bank
        // fails.
        var inputStatus = Input.IsRetired ? CoreMemoryStatus.Ok : Input.TryRetire();
        var outputStatus = Output.IsRetired ? CoreMemoryStatus.Ok : Output.TryRetire();
        // When both fail, the input bank's status is reported.
        return inputStatus != CoreMemoryStatus.Ok ? inputStatus : outputStatus;
    }
}
