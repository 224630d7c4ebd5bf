/*
 * Selects a projectile-capture profile from command-line style arguments, then routes storage
 * lookups, object creation, capture, producer invalidation and cleanup acknowledgement to one
 * process-wide memory account and capture pool. The host keeps that storage in static fields
 * guarded by a state value, an owner thread and the approved bootstrap byte count, and most
 * accessors reach it through TryGetEngineStorage, which refuses other threads and any caller
 * presenting a different bootstrap quote. The OwnedV1 profile presents the owned quote directly,
 * while EngineDomainV2 first asks IxdeZaCoreCaptureRuntime whether its context is current and then
 * presents the managed quote. Callers select a profile, initialize it, create stores and
 * authorities against the storage, capture and invalidate producers, and finally build a cleanup
 * acknowledgement.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    internal static class IxdeZaCoreCaptureHost
    {
        /// <summary>
        /// Moves from 0 to 1 only through the CompareExchange in TryInitializeEngineStorage, then
        /// to 2 on success or 3 on failure; nothing here writes 0 again, so after 3 no later build
        /// can start.
        /// </summary>
        private static int _state;
        /// <summary>
        /// Stays 0 until a build starts; InvalidateProducer treats 0 as "no owner yet" and skips
        /// its thread check.
        /// </summary>
        private static int _ownerThread;
        private static CoreMemoryAccount _account;
        private static ProjectileCapturePool _pool;
        /// <summary>
        /// Set once at build time; every later lookup must present exactly this value, which is how
        /// callers using the owned quote and callers using the managed quote reach storage only
        /// when it was built with their quote.
        /// </summary>
        private static long _bootstrapApprovedBytes;

        /// <summary>
        /// A matching argument is either this exact text or this text followed immediately by '=';
        /// anything else starting with it, such as a suffix without '=', is ignored.
        /// </summary>
        internal const string Selector = "--ixdeza-core-projectile-capture";
        internal const string SelectedValue = "--ixdeza-core-projectile-capture=owned-v1";

        internal static CoreMemoryStatus TrySelectProfile(
            System.Collections.Generic.IReadOnlyList<string> arguments,
            out CoreCaptureProfile profile)
        {
            return IxdeZaCoreCaptureRuntime.TrySelectProfile(arguments, out profile);
        }

        /// <summary>
        /// Unknown enum values return Invalid, and every path except EngineDomainV2 leaves
        /// engineContext at its default.
        /// </summary>
        internal static CoreMemoryStatus TryInitializeProfile(
            CoreCaptureProfile profile,
            out CoreCaptureRuntimeContext engineContext)
        {
            engineContext = default(CoreCaptureRuntimeContext);
            switch (profile)
            {
                // The None profile needs no storage, so it succeeds without touching any static
                // state.
                case CoreCaptureProfile.None:
                    return CoreMemoryStatus.Ok;
                case CoreCaptureProfile.OwnedV1:
                    return TryInitialize();
                case CoreCaptureProfile.EngineDomainV2:
                    return IxdeZaCoreCaptureRuntime.TryInitialize(out engineContext);
                default:
                    return CoreMemoryStatus.Invalid;
            }
        }

        /// <summary>
        /// Only OwnedV1 and EngineDomainV2 can yield storage; None and unknown values fall through
        /// to Invalid with both outputs null.
        /// </summary>
        internal static CoreMemoryStatus TryGetProfileStorage(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            out CoreMemoryAccount account,
            out ProjectileCapturePool pool)
        {
            account = null;
            pool = null;
            if (profile == CoreCaptureProfile.OwnedV1)
                return TryGetEngineStorage(QuoteOwnedStorageBootstrap(), out account, out pool);
            if (profile == CoreCaptureProfile.EngineDomainV2)
            {
                // A stale engine context is reported as Retired before any storage lookup, so
                // callers can tell an outdated context from storage that is not ready.
                if (!IxdeZaCoreCaptureRuntime.IsCurrent(engineContext))
                    return CoreMemoryStatus.Retired;
                return TryGetEngineStorage(
                    IxdeZaCoreCaptureRuntime.QuoteManagedBootstrap(),
                    out account,
                    out pool);
            }
            return CoreMemoryStatus.Invalid;
        }

        internal static CoreMemoryStatus TryPrepareProfileDetonationOutput(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            IxdeZa.Core.Content.FrozenContentRegistry content,
            int detonationRowCapacity,
            out IxdeZa.Core.Simulation.ProjectileDetonationOutput output)
        {
            output = default(IxdeZa.Core.Simulation.ProjectileDetonationOutput);
            // OwnedV1 takes the direct path, which performs the same lookup with the owned quote;
            // other profiles go through TryGetProfileStorage so EngineDomainV2 also gets its
            // currency check.
            if (profile == CoreCaptureProfile.OwnedV1)
                return TryPrepareDetonationOutput(content, detonationRowCapacity, out output);
            CoreMemoryStatus status = TryGetProfileStorage(
                profile, engineContext, out CoreMemoryAccount account, out ProjectileCapturePool pool);
            return status == CoreMemoryStatus.Ok
                ? pool.TryPrepareDetonationOutput(
                    content, detonationRowCapacity, out output)
                : status;
        }

        /// <summary>
        /// Follows the same routing as detonation output but needs only the account, so the pool is
        /// discarded.
        /// </summary>
        internal static CoreMemoryStatus TryCreateProfileInventoryStore(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            out IxdeZa.Core.Entities.InventoryStore store)
        {
            store = null;
            if (profile == CoreCaptureProfile.OwnedV1)
                return TryCreateInventoryStore(out store);
            CoreMemoryStatus status = TryGetProfileStorage(
                profile,
                engineContext,
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Entities.InventoryStore.TryCreateWithOwnedConstruction(
                    account,
                    out store)
                : status;
        }

        internal static CoreMemoryStatus TryCreateProfileAbilityAuthority(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            IxdeZa.Core.Content.ActiveWorldPackSet pack,
            IxdeZa.Core.Simulation.IAbilityWorldQuery worldQuery,
            IxdeZa.Core.Simulation.AbilityFormulaAuthority formulas,
            out IxdeZa.Core.Simulation.AbilityAuthority authority)
        {
            authority = null;
            if (profile == CoreCaptureProfile.OwnedV1)
                return TryCreateAbilityAuthority(pack, worldQuery, formulas, out authority);
            CoreMemoryStatus status = TryGetProfileStorage(
                profile,
                engineContext,
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Simulation.AbilityAuthority.TryCreateWithOwnedConstruction(
                    account,
                    pack,
                    worldQuery,
                    formulas,
                    out authority)
                : status;
        }

        /// <summary>
        /// Unlike its neighbours this has no OwnedV1 shortcut; both profiles go through
        /// TryGetProfileStorage, and any non-Ok status is returned with io left default.
        /// </summary>
        internal static CoreMemoryStatus TryCreateTimedProjectileIO(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            int maximumItemDefinitions,
            int maximumBufferedLaunches,
            int launchCapacity,
            int advanceCapacity,
            int damageCapacity,
            out IxdeZa.Core.Simulation.TimedProjectileOwnedIO io)
        {
            io = default(IxdeZa.Core.Simulation.TimedProjectileOwnedIO);
            CoreMemoryStatus status = TryGetProfileStorage(
                profile,
                engineContext,
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Simulation.TimedProjectileOwnedIO.TryCreate(
                    account,
                    maximumItemDefinitions,
                    maximumBufferedLaunches,
                    launchCapacity,
                    advanceCapacity,
                    damageCapacity,
                    out io)
                : status;
        }

        /// <summary>
        /// The trailing defaults of 1024 projectiles, 20 ticks per second and 256 motion steps are
        /// forwarded unchanged to the authority factory.
        /// </summary>
        internal static CoreMemoryStatus TryCreateTimedProjectileAuthorityWithOwnedInput(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            IxdeZa.Core.Content.ActiveWorldPackSet pack,
            IxdeZa.Core.Entities.InventoryStore inventories,
            IxdeZa.Core.Simulation.AbilityAuthority actors,
            IxdeZa.Core.Kernel.ContentHandle health,
            IxdeZa.Core.Simulation.TimedProjectileOwnedInputBank inputBank,
            int maximumItemDefinitions,
            IxdeZa.Core.Simulation.ITimedProjectileLaunchQuery world,
            out IxdeZa.Core.Simulation.TimedProjectileItemAuthority authority,
            int maximumProjectiles = 1024,
            uint ticksPerSecond = 20,
            int maximumMotionSteps = 256)
        {
            authority = null;
            CoreMemoryStatus status = TryGetProfileStorage(
                profile,
                engineContext,
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Simulation.TimedProjectileItemAuthority.TryCreateWithOwnedProducerConstructionAndInput(
                    account,
                    pack,
                    inventories,
                    actors,
                    health,
                    inputBank,
                    maximumItemDefinitions,
                    world,
                    out authority,
                    maximumProjectiles,
                    ticksPerSecond,
                    maximumMotionSteps)
                : status;
        }

        /// <summary>
        /// None and unknown profiles get Invalid with a default view; the two real profiles each
        /// use their own capture method with its own readiness checks.
        /// </summary>
        internal static CoreMemoryStatus TryCaptureForProfile(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            out IxdeZa.Core.Simulation.ProjectileCaptureView view)
        {
            view = default(IxdeZa.Core.Simulation.ProjectileCaptureView);
            if (profile == CoreCaptureProfile.OwnedV1)
                return TryCapture(source, out view);
            if (profile == CoreCaptureProfile.EngineDomainV2)
                return IxdeZaCoreCaptureRuntime.TryCapture(
                    engineContext,
                    source,
                    out view);
            return CoreMemoryStatus.Invalid;
        }

        /// <summary>
        /// invalidated starts false and is only set by the delegated call, so any early return here
        /// reports that nothing was invalidated.
        /// </summary>
        internal static CoreMemoryStatus InvalidateProfileProducer(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            out bool invalidated)
        {
            invalidated = false;
            if (profile == CoreCaptureProfile.OwnedV1)
                return InvalidateProducer(source, out invalidated);
            if (profile != CoreCaptureProfile.EngineDomainV2)
                return CoreMemoryStatus.Invalid;
            if (source == null) return CoreMemoryStatus.Invalid;
            // Even when the context is no longer current, the pool is still reached with the
            // managed quote so a producer can be invalidated after its context has gone stale;
            // only when that lookup fails is Retired returned.
            if (!IxdeZaCoreCaptureRuntime.IsCurrent(engineContext))
            {
                var oldStatus = TryGetEngineStorage(
                    IxdeZaCoreCaptureRuntime.QuoteManagedBootstrap(),
                    out _,
                    out ProjectileCapturePool retired);
                return oldStatus == CoreMemoryStatus.Ok && retired != null
                    ? retired.TryInvalidateProducer(source, out invalidated)
                    : CoreMemoryStatus.Retired;
            }
            CoreMemoryStatus status = TryGetProfileStorage(
                profile, engineContext, out _, out ProjectileCapturePool pool);
            return status == CoreMemoryStatus.Ok
                ? pool.TryInvalidateProducer(source, out invalidated)
                : status;
        }

        /// <summary>
        /// Pure pass-through, kept here so callers reach owned IO advancement through the same host
        /// as the other profile operations.
        /// </summary>
        internal static IxdeZa.Core.Simulation.TimedProjectileAdvanceDecision AdvanceWithOwnedIO(
            in IxdeZa.Core.Simulation.TimedProjectileOwnedIO io,
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            ulong instanceId,
            ulong serverTick,
            IxdeZa.Core.Simulation.ITimedProjectileWorldQuery world,
            in IxdeZa.Core.Simulation.ProjectileCaptureView capture)
        {
            return io.AdvanceWithCaptureThroughOwnedIO(
                source,
                instanceId,
                serverTick,
                world,
                capture);
        }

        /// <summary>
        /// Returns at once unless the io is valid, on its owner thread and not retired, and then
        /// empties the launch, advance and damage queues in that order.
        /// </summary>
        internal static void DrainOwnedIOOutputs(
            in IxdeZa.Core.Simulation.TimedProjectileOwnedIO io)
        {
            if (!io.IsValid || !io.IsOwnerThread || io.IsRetired)
                return;
            bool hasLaunch;
            IxdeZa.Core.Simulation.TimedProjectileLaunchOutput launch;
            // Each loop stops on the first non-Ok status or when no item is left, and taken values
            // are discarded.
            while (io.TryTakeLaunchOutput(out hasLaunch, out launch) ==
                IxdeZa.Core.Kernel.CoreMemoryStatus.Ok && hasLaunch)
            {
            }
            bool hasAdvance;
            IxdeZa.Core.Simulation.TimedProjectileAdvanceOutput advance;
            while (io.TryTakeAdvanceOutput(out hasAdvance, out advance) ==
                IxdeZa.Core.Kernel.CoreMemoryStatus.Ok && hasAdvance)
            {
            }
            bool hasDamage;
            IxdeZa.Core.Simulation.TimedProjectileDamageOutput damage;
            while (io.TryTakeDamageOutput(out hasDamage, out damage) ==
                IxdeZa.Core.Kernel.CoreMemoryStatus.Ok && hasDamage)
            {
            }
        }

        internal static CoreMemoryStatus TryAcknowledgeLastBorrowerCleanup(
            CoreMemoryAccount account)
        {
            // A null account, as left by a failed storage lookup, maps to Invalid rather than
            // throwing.
            if (account == null) return CoreMemoryStatus.Invalid;
            return account.TryAcknowledgeLastBorrowerCleanup();
        }

        /// <summary>
        /// Combines account cleanup with the caller's retirement flags into one acknowledgement
        /// whose first argument is true only when every condition holds.
        /// </summary>
        internal static RootProjectileCleanupAck BuildProjectileCleanupAck(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            bool ioRetired,
            bool useHistoryActive,
            bool presentationRetired,
            bool receiverRetired)
        {
            CoreMemoryStatus cleanupStatus = CoreMemoryStatus.Ok;
            // Only EngineDomainV2 acknowledges borrower cleanup on the shared account; other
            // profiles treat cleanup as Ok and rely on the flags alone.
            if (profile == CoreCaptureProfile.EngineDomainV2)
            {
                CoreMemoryStatus storageStatus = TryGetProfileStorage(
                    profile,
                    engineContext,
                    out CoreMemoryAccount account,
                    out _);
                cleanupStatus = storageStatus == CoreMemoryStatus.Ok
                    ? TryAcknowledgeLastBorrowerCleanup(account)
                    : storageStatus;
            }
            // For example, with cleanup Ok and every retired flag true but useHistoryActive true,
            // the first argument is false; useHistoryActive is not passed on separately, so it
            // affects only that result.
            return new RootProjectileCleanupAck(
                cleanupStatus == CoreMemoryStatus.Ok &&
                ioRetired &&
                !useHistoryActive &&
                presentationRetired &&
                receiverRetired,
                profile,
                cleanupStatus,
                ioRetired,
                presentationRetired,
                receiverRetired);
        }

        /// <summary>
        /// Fixed overhead plus the control quotes of the account and pool, both for 64; this exact
        /// value is the owned quote compared against the approved bytes.
        /// </summary>
        internal static long QuoteOwnedStorageBootstrap()
        {
            return 72L + CoreMemoryAccount.QuoteControl(64) +
                IxdeZa.Core.Simulation.ProjectileCapturePool.QuoteControl(64);
        }

        /// <summary>
        /// For example, one "--ixdeza-core-projectile-capture=owned-v1" gives Ok and selected true,
        /// no matching argument gives Ok and false, and a repeat or any other value gives Invalid.
        /// </summary>
        internal static CoreMemoryStatus TrySelect(
            System.Collections.Generic.IReadOnlyList<string> arguments,
            out bool selected)
        {
            selected = false;
            if (arguments == null)
                return CoreMemoryStatus.Invalid;
            bool found = false;
            for (int i = 0; i < arguments.Count; i++)
            {
                string value = arguments[i];
                if (value == null)
                    continue;
                // Skips arguments that neither equal the bare selector nor continue with '=' right
                // after it; null entries were already skipped above.
                if (value != Selector &&
                    (value.Length <= Selector.Length ||
                    !value.StartsWith(Selector, StringComparison.Ordinal) ||
                    value[Selector.Length] != '='))
                {
                    continue;
                }
                // The bare selector matches the test above but is not SelectedValue, so it is
                // rejected as Invalid too.
                if (found || value != SelectedValue)
                    return CoreMemoryStatus.Invalid;
                found = true;
            }
            selected = found;
            return CoreMemoryStatus.Ok;
        }

        /// <summary>
        /// Reports Quarantined without touching any static state.
        /// </summary>
        internal static CoreMemoryStatus TryInitialize()
        {
            return CoreMemoryStatus.Quarantined;
        }

        /// <summary>
        /// Reads _pool directly after its own checks, ordered readiness, owner thread, owned quote,
        /// then the null source, so the first failing condition decides the status.
        /// </summary>
        internal static CoreMemoryStatus TryCapture(
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            out IxdeZa.Core.Simulation.ProjectileCaptureView view)
        {
            view = default(IxdeZa.Core.Simulation.ProjectileCaptureView);
            if (_state != 2) return CoreMemoryStatus.NotReady;
            if (Environment.CurrentManagedThreadId != _ownerThread)
                return CoreMemoryStatus.WrongThread;
            if (_bootstrapApprovedBytes != QuoteOwnedStorageBootstrap())
                return CoreMemoryStatus.Quarantined;
            if (source == null) return CoreMemoryStatus.Invalid;
            return source.TryCaptureProjectiles(_pool, out view);
        }

        /// <summary>
        /// Outputs stay null on every non-Ok return; the order of checks makes a storage that is
        /// not yet built report NotReady before any thread or quote mismatch.
        /// </summary>
        internal static CoreMemoryStatus TryGetEngineStorage(
            long bootstrap,
            out CoreMemoryAccount account,
            out ProjectileCapturePool pool)
        {
            account = null;
            pool = null;
            // The volatile read pairs with the volatile write of 2 at the end of a build, so the
            // owner thread, bytes, account and pool written before it are visible here.
            if (System.Threading.Volatile.Read(ref _state) != 2)
                return CoreMemoryStatus.NotReady;
            if (Environment.CurrentManagedThreadId != _ownerThread)
                return CoreMemoryStatus.WrongThread;
            // A quote that differs from the approved bytes reports Quarantined even when storage
            // exists.
            if (_bootstrapApprovedBytes != bootstrap || _account == null || _pool == null)
                return CoreMemoryStatus.Quarantined;
            account = _account;
            pool = _pool;
            return CoreMemoryStatus.Ok;
        }

        /// <summary>
        /// The direct OwnedV1 helpers below all look up storage with the owned quote and return the
        /// lookup status unchanged when it is not Ok.
        /// </summary>
        internal static CoreMemoryStatus TryPrepareDetonationOutput(
            IxdeZa.Core.Content.FrozenContentRegistry registry,
            int capacity,
            out IxdeZa.Core.Simulation.ProjectileDetonationOutput output)
        {
            output = default(IxdeZa.Core.Simulation.ProjectileDetonationOutput);
            CoreMemoryStatus status = TryGetEngineStorage(
                QuoteOwnedStorageBootstrap(),
                out CoreMemoryAccount account,
                out ProjectileCapturePool pool);
            return status == CoreMemoryStatus.Ok
                ? pool.TryPrepareDetonationOutput(registry, capacity, out output)
                : status;
        }

        internal static CoreMemoryStatus TryCreateInventoryStore(
            out IxdeZa.Core.Entities.InventoryStore store)
        {
            store = null;
            CoreMemoryStatus status = TryGetEngineStorage(
                QuoteOwnedStorageBootstrap(),
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Entities.InventoryStore.TryCreateWithOwnedConstruction(
                    account,
                    out store)
                : status;
        }

        internal static CoreMemoryStatus TryCreateAbilityAuthority(
            IxdeZa.Core.Content.ActiveWorldPackSet pack,
            IxdeZa.Core.Simulation.IAbilityWorldQuery worldQuery,
            IxdeZa.Core.Simulation.AbilityFormulaAuthority formulas,
            out IxdeZa.Core.Simulation.AbilityAuthority authority)
        {
            authority = null;
            CoreMemoryStatus status = TryGetEngineStorage(
                QuoteOwnedStorageBootstrap(),
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Simulation.AbilityAuthority.TryCreateWithOwnedConstruction(
                    account,
                    pack,
                    worldQuery,
                    formulas,
                    out authority)
                : status;
        }

        /// <summary>
        /// Uses the raw-retirement factory with an item sequence, unlike the profile path that
        /// takes an owned input bank.
        /// </summary>
        internal static CoreMemoryStatus TryCreateTimedProjectileAuthority(
            IxdeZa.Core.Content.ActiveWorldPackSet pack,
            IxdeZa.Core.Entities.InventoryStore inventories,
            IxdeZa.Core.Simulation.AbilityAuthority actors,
            IxdeZa.Core.Kernel.ContentHandle health,
            System.Collections.Generic.IEnumerable<IxdeZa.Core.Simulation.TimedProjectileItemDefinition> items,
            IxdeZa.Core.Simulation.ITimedProjectileLaunchQuery world,
            out IxdeZa.Core.Simulation.TimedProjectileItemAuthority authority,
            int maximumProjectiles = 1024,
            uint ticksPerSecond = 20,
            int maximumMotionSteps = 256)
        {
            authority = null;
            CoreMemoryStatus status = TryGetEngineStorage(
                QuoteOwnedStorageBootstrap(),
                out CoreMemoryAccount account,
                out _);
            return status == CoreMemoryStatus.Ok
                ? IxdeZa.Core.Simulation.TimedProjectileItemAuthority.TryCreateWithOwnedRawRetirement(
                    account,
                    pack,
                    inventories,
                    actors,
                    health,
                    items,
                    world,
                    out authority,
                    maximumProjectiles,
                    ticksPerSecond,
                    maximumMotionSteps)
                : status;
        }

        /// <summary>
        /// Builds the shared account and pool at most once; later calls on the owner thread with
        /// the same quote get the existing storage.
        /// </summary>
        internal static CoreMemoryStatus TryInitializeEngineStorage(
            long bootstrap,
            out CoreMemoryAccount account,
            out ProjectileCapturePool pool)
        {
            account = null;
            pool = null;
            // Construction is refused unless the runtime is open, bound to this thread and domain,
            // error-free, and the bootstrap equals the managed quote.
            if (!IxdeZaCoreCaptureRuntime.CanConstructStorage(bootstrap))
                return CoreMemoryStatus.Quarantined;
            if (System.Threading.Volatile.Read(ref _state) == 2)
                return TryGetEngineStorage(bootstrap, out account, out pool);
            // Only the caller that moves the state from 0 to 1 builds; a concurrent or later
            // caller while building, or after a failure, gets NotReady.
            if (System.Threading.Interlocked.CompareExchange(ref _state, 1, 0) != 0)
                return CoreMemoryStatus.NotReady;

            long approved = QuoteOwnedStorageBootstrap();
            // The budget must lie between the owned quote and 64 MiB (67108864 bytes), the same
            // total given to the account below; outside that range the state becomes 3, which
            // blocks any later attempt.
            if (bootstrap < approved || bootstrap > 67108864L)
            {
                System.Threading.Volatile.Write(ref _state, 3);
                return CoreMemoryStatus.Budget;
            }

            // Publish the approved worker and byte budget before creating
            // the account and the pool.
            _bootstrapApprovedBytes = bootstrap;
            _ownerThread = Environment.CurrentManagedThreadId;
            try
            {
                _account = CoreMemoryAccount.Create(64L * 1024L * 1024L, 64, bootstrap);
                CoreMemoryStatus status = ProjectileCapturePool.TryCreate(
                    _account,
                    out _pool);
                // A pool failure leaves _account assigned but the state at 3, so lookups keep
                // refusing it.
                if (status != CoreMemoryStatus.Ok)
                {
                    System.Threading.Volatile.Write(ref _state, 3);
                    return status;
                }
                account = _account;
                pool = _pool;
                System.Threading.Volatile.Write(ref _state, 2);
                return CoreMemoryStatus.Ok;
            }
            catch
            {
                System.Threading.Volatile.Write(ref _state, 3);
                throw;
            }
        }

        /// <summary>
        /// invalidated starts true, so when there is nothing to invalidate (no storage yet, failed
        /// storage, or a null source) the call reports success.
        /// </summary>
        internal static CoreMemoryStatus InvalidateProducer(
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            out bool invalidated)
        {
            invalidated = true;
            int state = System.Threading.Volatile.Read(ref _state);
            int ownerThread = System.Threading.Volatile.Read(ref _ownerThread);
            if (ownerThread != 0 && Environment.CurrentManagedThreadId != ownerThread)
            {
                invalidated = false;
                return CoreMemoryStatus.WrongThread;
            }
            // While another call is building storage, the outcome is unknown, so NotReady with
            // invalidated false is returned.
            if (state == 1)
            {
                invalidated = false;
                return CoreMemoryStatus.NotReady;
            }
            if (state != 2 || source == null)
                return CoreMemoryStatus.Ok;
            return _pool.TryInvalidateProducer(source, out invalidated);
        }
    }

    /// <summary>
    /// Snapshot of the account and generation that IsCurrent compares against the runtime; the
    /// default value never matches, because IsCurrent requires a nonzero generation.
    /// </summary>
    internal readonly struct CoreCaptureRuntimeContext
    {
        internal IxdeZa.Core.Kernel.CoreMemoryAccount Account { get; }
        internal ulong Generation { get; }

        internal CoreCaptureRuntimeContext(
            IxdeZa.Core.Kernel.CoreMemoryAccount account,
            ulong generation)
        {
            Account = account;
            Generation = generation;
        }
    }

    /// <summary>
    /// Tracks the engine-domain binding (domain, thread, generation) and open, state,
    /// pending-retire and last-status flags that decide whether EngineDomainV2 storage may be built
    /// or used.
    /// </summary>
    internal static class IxdeZaCoreCaptureRuntime
    {
        private static int _domainId;
        private static int _threadId;
        private static ulong _generation;
        private static int _runtimeOpen;
        private static int _state;
        private static int _retirePending;
        private static int _lastStatus;

        private const string IssuedKey = "IxdeZa.CoreCapture.IssuedOwner";
        private const int IssuedKeyCodeUnits = 34;
        internal const string SelectedValue =
            "--ixdeza-core-projectile-capture=engine-domain-v2";

        /// <summary>
        /// Adds fixed terms to the owned quote; engine-domain construction and lookups must present
        /// exactly this value.
        /// </summary>
        internal static long QuoteManagedBootstrap()
        {
            return IxdeZaCoreCaptureHost.QuoteOwnedStorageBootstrap() +
                88L + CoreMemoryAccount.QuoteArray(70L);
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void BindEngineRuntime()
        {
        }

        /// <summary>
        /// Same argument matching as the host's TrySelect, but maps the owned value to OwnedV1 and
        /// the engine value to EngineDomainV2; no match leaves None with Ok.
        /// </summary>
        internal static IxdeZa.Core.Kernel.CoreMemoryStatus TrySelectProfile(
            System.Collections.Generic.IReadOnlyList<string> arguments,
            out CoreCaptureProfile profile)
        {
            profile = CoreCaptureProfile.None;
            if (arguments == null) return IxdeZa.Core.Kernel.CoreMemoryStatus.Invalid;
            bool found = false;
            CoreCaptureProfile selected = CoreCaptureProfile.None;
            for (int i = 0; i < arguments.Count; i++)
            {
                string value = arguments[i];
                if (value == null) continue;
                if (value != IxdeZaCoreCaptureHost.Selector &&
                    (value.Length <= IxdeZaCoreCaptureHost.Selector.Length ||
                    !value.StartsWith(
                        IxdeZaCoreCaptureHost.Selector,
                        StringComparison.Ordinal) ||
                    value[IxdeZaCoreCaptureHost.Selector.Length] != '=')) continue;
                // A second matching argument is rejected even when it repeats the first value.
                if (found) return IxdeZa.Core.Kernel.CoreMemoryStatus.Invalid;
                found = true;
                if (value == IxdeZaCoreCaptureHost.SelectedValue)
                    selected = CoreCaptureProfile.OwnedV1;
                else if (value == SelectedValue)
                    selected = CoreCaptureProfile.EngineDomainV2;
                else return IxdeZa.Core.Kernel.CoreMemoryStatus.Invalid;
            }
            profile = selected;
            return IxdeZa.Core.Kernel.CoreMemoryStatus.Ok;
        }
        /// <summary>
        /// Always returns Quarantined and leaves the context default.
        /// </summary>
        internal static IxdeZa.Core.Kernel.CoreMemoryStatus TryInitialize(
            out CoreCaptureRuntimeContext context)
        {
            context = default(CoreCaptureRuntimeContext);
            return IxdeZa.Core.Kernel.CoreMemoryStatus.Quarantined;
        }

        /// <summary>
        /// All binding fields must have been set and the caller must be on the bound thread in the
        /// bound AppDomain.
        /// </summary>
        private static bool InBoundEngineThread()
        {
            return _domainId != 0 && _generation != 0UL &&
                Environment.CurrentManagedThreadId == _threadId &&
                AppDomain.CurrentDomain.Id == _domainId;
        }

        /// <summary>
        /// Requires runtime state 1, which is distinct from the host's own state field.
        /// </summary>
        internal static bool CanConstructStorage(long bootstrap)
        {
            return _state == 1 && _runtimeOpen == 1 && _lastStatus == 0 &&
                InBoundEngineThread() && bootstrap == QuoteManagedBootstrap();
        }

        /// <summary>
        /// Current means open, not pending retirement, on the bound thread, matching generation,
        /// and host storage reachable with the managed quote holding the very same account object
        /// as the context.
        /// </summary>
        internal static bool IsCurrent(in CoreCaptureRuntimeContext context)
        {
            return _state == 2 && _runtimeOpen == 1 && _retirePending == 0 &&
                InBoundEngineThread() && context.Generation == _generation &&
                IxdeZaCoreCaptureHost.TryGetEngineStorage(
                    QuoteManagedBootstrap(),
                    out IxdeZa.Core.Kernel.CoreMemoryAccount account,
                    out _) == IxdeZa.Core.Kernel.CoreMemoryStatus.Ok &&
                ReferenceEquals(context.Account, account);
        }

        internal static IxdeZa.Core.Kernel.CoreMemoryStatus TryCapture(
            in CoreCaptureRuntimeContext context,
            IxdeZa.Core.Simulation.TimedProjectileItemAuthority source,
            out IxdeZa.Core.Simulation.ProjectileCaptureView view)
        {
            view = default(IxdeZa.Core.Simulation.ProjectileCaptureView);
            // The thread check comes before IsCurrent, which would also fail on a wrong thread, so
            // callers see WrongThread instead of Retired.
            if (_threadId != 0 && Environment.CurrentManagedThreadId != _threadId)
                return IxdeZa.Core.Kernel.CoreMemoryStatus.WrongThread;
            if (!IsCurrent(context))
                return IxdeZa.Core.Kernel.CoreMemoryStatus.Retired;
            if (source == null) return IxdeZa.Core.Kernel.CoreMemoryStatus.Invalid;
            IxdeZa.Core.Kernel.CoreMemoryStatus status =
                IxdeZaCoreCaptureHost.TryGetEngineStorage(
                    QuoteManagedBootstrap(),
                    out _,
                    out IxdeZa.Core.Simulation.ProjectileCapturePool pool);
            return status == IxdeZa.Core.Kernel.CoreMemoryStatus.Ok
                ? source.TryCaptureProjectiles(pool, out view)
                : status;
        }

        private static void Quarantine(IxdeZa.Core.Kernel.CoreMemoryStatus status)
        {
            System.Threading.Volatile.Write(ref _runtimeOpen, 0);
            _lastStatus = (int)status;
            System.Threading.Volatile.Write(ref _state, 3);
        }
    }
}
