/*
 * Runs the server-side ability simulation for registered actors: it checks ability commands,
 * stages their costs and effects on cloned actor states, and commits those clones as published
 * versions with bumped revisions. Actor state lives either in a plain dictionary or, after
 * TryPrepareOwnedActorBacking succeeds, in a preallocated bank of reusable ActorState versions
 * paid for from a CoreMemoryAccount. Each actor-mutating entry point first opens a MutationScope
 * through BeginActorMutation. In bank mode that scope also admits an operation with a credit
 * budget, and CloneActorState and NewOwnedActor draw versions from it. Superseded versions are
 * recycled only when no operation or held mutation is live, so a state reference taken during an
 * operation is not reset under it. Time only moves forward through AdvanceInternal, which expires
 * statuses and completes due casts before the next command is resolved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Semantic server owner for immutable ability supply and committed execution resources.
/// </summary>
public sealed partial class AbilityAuthority
{
    /// <summary>
    /// Fixed-capacity pool of ActorState versions, plus a table of admitted operations that hold
    /// version credits. A slot moves through byte codes in _states: 0 free, 1 taken by Take but not
    /// yet published, 2 published, 3 superseded by a newer publication. Reclaim returns 1 and 3 to
    /// 0 once nothing is in flight, so published versions are the only ones that survive between
    /// operations.
    /// </summary>
    private sealed class ActorBackingBank
    {
        /// <summary>
        /// Only records the three limits; no arrays exist until Initialize runs, and until then
        /// IsDetached reports true.
        /// </summary>
        internal ActorBackingBank(
            int actors,
            int versions,
            int operations)
        {
            MaximumActors = actors;
            _maximumVersions = versions;
            _maximumOperations = operations;
        }

        /// <summary>
        /// Upper bound on directory entries, also used by AbilityAuthority to size advance and
        /// batch credit budgets.
        /// </summary>
        internal readonly int MaximumActors;

        /// <summary>
        /// Lets a repeated prepare call confirm it asks for exactly the same bank shape that was
        /// already built.
        /// </summary>
        internal bool Matches(int actors, int versions, int operations)
            => actors == MaximumActors && versions == _maximumVersions
                && operations == _maximumOperations;

        /// <summary>
        /// Allocates every version up front with dictionaries presized from the pack's stat,
        /// ability and status counts, so later Take calls reuse objects and allocate nothing. Each
        /// version remembers its own slot index as BackingSlot, which Publish later uses to mark
        /// the slot.
        /// </summary>
        internal void Initialize(int resources, int abilities, int statuses)
        {
            _versions = new AbilityAuthority.ActorState[_maximumVersions];
            _states = new byte[_maximumVersions];
            _operations = new Operation[_maximumOperations];
            _actors = new Dictionary<EntityId, AbilityAuthority.ActorState>(
                MaximumActors);
            for (int i = 0; i < _versions.Length; i++)
                _versions[i] = new AbilityAuthority.ActorState(
                    i, resources, abilities, statuses);
        }

        /// <summary>
        /// Admits an operation that may later take up to credits versions, and returns an index and
        /// generation pair that identifies it. Credits are reserved immediately, so a later Take
        /// under this operation cannot fail for lack of free slots.
        /// </summary>
        internal CoreMemoryStatus TryEnter(
            long credits,
            int parent,
            ulong parentGeneration,
            out int index,
            out ulong generation)
        {
            index = -1;
            generation = 0;
            // The reservation must fit in versions not yet used or promised to other live
            // operations; for example, with 8 versions, 3 used and 2 reserved, at most 3 credits
            // are admitted. Negative credits are refused here as well.
            if (credits < 0
                || credits > _maximumVersions - _used - _reservedCredits)
                return CoreMemoryStatus.Capacity;
            // Even zero-credit read scopes occupy an operation row, so a full table refuses reads
            // too.
            if (_active == _maximumOperations) return CoreMemoryStatus.Capacity;
            // Generations are never reused, so a stale index/generation pair held by a finished
            // scope can never match a recycled row.
            if (_nextGeneration == ulong.MaxValue)
                return CoreMemoryStatus.Overflow;
            // First-fit scan over the operation table; the _active check above guarantees a free
            // row exists, so the trailing Capacity return is only reached if that count and the
            // table disagree.
            for (int i = 0; i < _operations.Length; i++)
            {
                if (_operations[i].Active) continue;
                // Pre-increment means the first generation handed out is 1, so a zero generation
                // never names a live operation.
                generation = ++_nextGeneration;
                index = i;
                _operations[i] = new Operation
                {
                    Generation = generation,
                    ParentGeneration = parentGeneration,
                    ParentIndex = parent,
                    Remaining = (int)credits,
                    Granted = (int)credits,
                    Active = true
                };
                // Remaining and Granted start equal; Take decrements Remaining while Granted
                // records the original budget, so a zero-credit operation is recognisable by
                // Granted == 0.
                _reservedCredits += (int)credits;
                _active++;
                return CoreMemoryStatus.Success;
            }
            return CoreMemoryStatus.Capacity;
        }

        /// <summary>
        /// Closes an operation only if index and generation still match a live row, so disposing
        /// the same scope twice is harmless. The caller receives the parent pair so it can restore
        /// the enclosing operation as current.
        /// </summary>
        internal bool End(
            int index,
            ulong generation,
            out int parent,
            out ulong parentGeneration)
        {
            parent = -1;
            parentGeneration = 0;
            if (index < 0 || index >= _operations.Length
                || !_operations[index].Active
                || _operations[index].Generation != generation)
                return false;
            Operation operation = _operations[index];
            parent = operation.ParentIndex;
            parentGeneration = operation.ParentGeneration;
            // Credits the operation never spent go back to the free pool; versions it did take
            // stay counted in _used until Reclaim.
            _reservedCredits -= operation.Remaining;
            _operations[index].Active = false;
            _active--;
            return true;
        }

        /// <summary>
        /// Null-tolerant check used after Detach, when the operation table no longer exists.
        /// </summary>
        internal bool IsOperationCurrent(int index, ulong generation)
            => _operations != null && index >= 0
                && index < _operations.Length
                && _operations[index].Active
                && _operations[index].Generation == generation;

        /// <summary>
        /// Hands out one free version, charged to the named operation. The version is reset to the
        /// given identity with empty resources, abilities, cooldowns, statuses and no active cast,
        /// and is left in state 1 until published.
        /// </summary>
        internal AbilityAuthority.ActorState Take(
            int operation,
            ulong generation,
            EntityId actor,
            uint revision,
            AbilityVector position)
        {
            // A version may only be taken under a live operation that was granted credits and
            // still has some left; zero-credit read and mutation scopes therefore cannot create
            // versions.
            if (operation < 0 || operation >= _operations.Length
                || !_operations[operation].Active
                || _operations[operation].Generation != generation
                || _operations[operation].Granted == 0
                || _operations[operation].Remaining == 0)
                throw new InvalidOperationException(
                    "Owned actor version lacks its exact admitted operation credit.");
            // The reservation made by TryEnter promises a free slot exists, so the throw after
            // this loop signals that _used, _reservedCredits and _states have drifted apart.
            for (int i = 0; i < _states.Length; i++)
            {
                if (_states[i] != 0) continue;
                // Spending a credit moves it from the operation's budget into _used, keeping _used
                // plus _reservedCredits at or below the version count.
                _operations[operation].Remaining--;
                _reservedCredits--;
                _states[i] = 1;
                _used++;
                AbilityAuthority.ActorState state = _versions[i];
                state.Reset(actor, revision, position);
                return state;
            }
            throw new InvalidOperationException(
                "Admitted actor version capacity invariant failed.");
        }

        /// <summary>
        /// Marks the new version published and the one it replaces superseded; a null old means the
        /// actor is new to the directory. The directory itself is updated by the caller.
        /// </summary>
        internal void Publish(
            AbilityAuthority.ActorState old,
            AbilityAuthority.ActorState value)
        {
            // Superseded versions stay intact until Reclaim, so snapshots or staged clones still
            // referencing them keep valid data while the operation runs.
            if (old != null) _states[old.BackingSlot] = 3;
            _states[value.BackingSlot] = 2;
        }

        /// <summary>
        /// Frees every taken-but-unpublished and superseded version, but only when no operation is
        /// active and the kernel holds no mutation ownership. Unpublished versions left behind by a
        /// failed or rejected operation are recovered here.
        /// </summary>
        internal void Reclaim(bool kernelHeld)
        {
            // The non-short-circuit OR evaluates both operands; either a live operation or a held
            // kernel mutation suppresses reclaiming, and a detached bank has nothing to reclaim.
            if (_active != 0 | kernelHeld || _states == null) return;
            for (int i = 0; i < _states.Length; i++)
                if (_states[i] == 1 || _states[i] == 3)
                {
                    _versions[i].Reset(default, 0, default);
                    _states[i] = 0;
                    _used--;
                }
        }

        /// <summary>
        /// Drops all storage and zeroes the counters; afterwards IsDetached is true and
        /// RequireActorBackingRead treats the bank as disposed.
        /// </summary>
        internal void Detach()
        {
            _actors?.Clear();
            if (_versions != null)
                for (int i = 0; i < _versions.Length; i++)
                    _versions[i]?.Reset(default, 0, default);
            _actors = null;
            _versions = null;
            _states = null;
            _operations = null;
            _used = 0;
            _active = 0;
            _reservedCredits = 0;
        }

        /// <summary>
        /// Fixed at construction; TryEnter and Matches compare against these, so they must not
        /// change once the arrays exist.
        /// </summary>
        private readonly int _maximumVersions;
        private readonly int _maximumOperations;
        private AbilityAuthority.ActorState[] _versions;
        private byte[] _states;
        private Operation[] _operations;
        private Dictionary<EntityId, AbilityAuthority.ActorState> _actors;
        /// <summary>
        /// Last generation issued; never reset, including by Detach.
        /// </summary>
        private ulong _nextGeneration;
        /// <summary>
        /// Count of slots whose state is not 0, maintained by Take and Reclaim.
        /// </summary>
        private int _used;
        private int _active;
        /// <summary>
        /// Credits promised to live operations but not yet spent by Take.
        /// </summary>
        private int _reservedCredits;

        /// <summary>
        /// The live actor directory in bank mode; its entries always point at versions in state 2.
        /// </summary>
        internal Dictionary<EntityId, AbilityAuthority.ActorState> Actors
            => _actors;
        internal int UsedVersions => _used;
        internal bool HasOperations => _active != 0;
        internal bool IsDetached => _versions == null;

        /// <summary>
        /// One row per admitted operation; ParentIndex and ParentGeneration let nested operations
        /// restore the enclosing one when they end.
        /// </summary>
        internal struct Operation
        {
            internal ulong Generation;
            internal ulong ParentGeneration;
            internal int Remaining;
            internal int Granted;
            internal int ParentIndex;
            internal bool Active;
        }
    }

    /// <summary>
    /// Holds two pending construction reservations taken together by TryReserveConstructionPair, so
    /// two authorities can later be built from the same account without a second admission. A
    /// default instance has no account and reports unassigned.
    /// </summary>
    internal readonly struct ConstructionEscrow
    {
        private readonly CoreMemoryAccount _account;
        private readonly CoreMemoryAccount.Reservation _first;
        private readonly CoreMemoryAccount.Reservation _second;

        internal ConstructionEscrow(
            CoreMemoryAccount account,
            CoreMemoryAccount.Reservation first,
            CoreMemoryAccount.Reservation second)
        {
            _account = account;
            _first = first;
            _second = second;
        }

        internal bool IsAssigned => _account != null;

        /// <summary>
        /// Builds an authority from the first (ordinal 0) or second (ordinal 1) pending
        /// reservation, after claiming it from the account. The account passed in must be the same
        /// object the escrow was created with.
        /// </summary>
        internal CoreMemoryStatus TryCreate(
            CoreMemoryAccount originalAccount,
            int ordinal,
            ActiveWorldPackSet packSet,
            IAbilityWorldQuery worldQuery,
            AbilityFormulaAuthority formulaAuthority,
            out AbilityAuthority authority)
        {
            authority = null;
            // Ordinals outside 0 and 1 and a mismatched account are argument errors, checked
            // before any reservation is touched.
            if (_account == null || _account != originalAccount || ordinal < 0
                || ordinal > 1)
                return CoreMemoryStatus.InvalidArgument;
            CoreMemoryAccount.Reservation ticket = ordinal == 0
                ? _first : _second;
            // Claiming turns the pending ticket into one owned by the new authority; if the claim
            // fails nothing else is attempted.
            CoreMemoryStatus status = _account.TryClaimPending(ticket);
            if (status != CoreMemoryStatus.Success) return status;
            try
            {
                authority = new AbilityAuthority(
                    packSet, worldQuery, formulaAuthority, _account, ticket);
                return CoreMemoryStatus.Success;
            }
            catch
            {
                // If the constructor throws, the claimed ticket is released so the reserved bytes
                // are not stranded, and the exception still propagates.
                _account.TryRelease(ticket);
                throw;
            }
        }

        /// <summary>
        /// Releases both pending reservations and merges the two results into one status. Only the
        /// account's owner thread may do this.
        /// </summary>
        internal CoreMemoryStatus TryClose()
        {
            // A default escrow never reserved anything, so closing it succeeds.
            if (_account == null) return CoreMemoryStatus.Success;
            if (!_account.IsOwnerThread) return CoreMemoryStatus.WrongOwner;
            CoreMemoryStatus first = _account.TryReleasePending(_first);
            CoreMemoryStatus second = _account.TryReleasePending(_second);
            // If the first release succeeded or hit Closing, the second result decides, with
            // Closing mapped to Success; any other failure of the first release is reported as is,
            // while the second release has still been attempted.
            if (first == CoreMemoryStatus.Success
                    || first == CoreMemoryStatus.Closing)
                return second != CoreMemoryStatus.Closing
                    ? second : CoreMemoryStatus.Success;
            return first;
        }
    }
    /// <summary>
    /// Mutable per-actor record: revision, position, resource values, unlocked abilities, cooldown
    /// ready ticks, active statuses and an optional pending cast. Published instances are replaced
    /// by clones rather than edited by most mutation paths, so the revision rises with each
    /// committed change.
    /// </summary>
    private sealed class ActorState
    {
        /// <summary>
        /// Slot index in ActorBackingBank; -1 marks a state built by the legacy constructors that
        /// belongs to no bank slot.
        /// </summary>
        internal readonly int BackingSlot = -1;

        /// <summary>
        /// Bank constructor: collections are presized once and reused by every Reset, keeping bank
        /// versions allocation-free across their lifetime.
        /// </summary>
        internal ActorState(
            int slot,
            int resources,
            int abilities,
            int statuses)
        {
            BackingSlot = slot;
            Resources = new Dictionary<ContentHandle, int>(resources);
            UnlockedAbilities = new HashSet<ContentHandle>();
            UnlockedAbilities.EnsureCapacity(abilities);
            Cooldowns = new Dictionary<ContentHandle, ulong>(abilities);
            Statuses = new Dictionary<ContentHandle, StatusState>(statuses);
        }

        /// <summary>
        /// Reinitialises a pooled version in place; collections are cleared rather than replaced so
        /// their capacity is kept.
        /// </summary>
        internal void Reset(
            EntityId actor,
            uint revision,
            AbilityVector position)
        {
            Actor = actor;
            Revision = revision;
            Position = position;
            ActiveCast = null;
            Resources.Clear();
            UnlockedAbilities.Clear();
            Cooldowns.Clear();
            Statuses.Clear();
        }

        /// <summary>
        /// Legacy constructor that adopts the given resource and ability collections without
        /// copying them; cooldowns and statuses start empty.
        /// </summary>
        public ActorState(
            EntityId actor,
            uint revision,
            AbilityVector position,
            Dictionary<ContentHandle, int> resources,
            HashSet<ContentHandle> unlockedAbilities)
        {
            Actor = actor;
            Revision = revision;
            Position = position;
            Resources = resources;
            UnlockedAbilities = unlockedAbilities;
            Cooldowns = new Dictionary<ContentHandle, ulong>();
            Statuses = new Dictionary<ContentHandle, StatusState>();
        }

        /// <summary>
        /// Legacy copy: every collection is copied into new instances, while ActiveCast is shared
        /// by reference; PendingCast exposes only getters on this type.
        /// </summary>
        private ActorState(ActorState source)
        {
            Actor = source.Actor;
            Revision = source.Revision;
            Position = source.Position;
            Resources = new Dictionary<ContentHandle, int>(source.Resources);
            UnlockedAbilities = new HashSet<ContentHandle>(source.UnlockedAbilities);
            Cooldowns = new Dictionary<ContentHandle, ulong>(source.Cooldowns);
            Statuses = new Dictionary<ContentHandle, StatusState>(source.Statuses);
            ActiveCast = source.ActiveCast;
        }

        public EntityId Actor { get; private set; }
        public uint Revision { get; set; }
        public AbilityVector Position { get; set; }
        public Dictionary<ContentHandle, int> Resources { get; }
        public HashSet<ContentHandle> UnlockedAbilities { get; }
        public Dictionary<ContentHandle, ulong> Cooldowns { get; }
        public Dictionary<ContentHandle, StatusState> Statuses { get; }
        public PendingCast ActiveCast { get; set; }

        /// <summary>
        /// Used only when there is no bank; bank mode copies into a pooled version in
        /// CloneActorState instead.
        /// </summary>
        public ActorState Clone()
        {
            return new ActorState(this);
        }
    }

    /// <summary>
    /// A prepared cast waiting for its completion tick. It keeps the plan, the runtime timing and
    /// the target revision that CompleteCast must still see.
    /// </summary>
    private sealed class PendingCast
    {
        public PendingCast(
            ResolvedAbilityDefinition ability,
            AbilityExecutionPlan plan,
            AbilityTarget target,
            ulong startedAtTick,
            ulong completesAtTick,
            uint expectedTargetRevision)
        {
            Ability = ability;
            // A null plan is rejected here because the runtime state is built from plan.Invocation
            // on the next line.
            Plan = plan ?? throw new ArgumentNullException(nameof(plan));
            Runtime = new AbilityCastRuntimeState(
                plan.Invocation, target, startedAtTick, completesAtTick);
            ExpectedTargetRevision = expectedTargetRevision;
        }

        public ResolvedAbilityDefinition Ability { get; }
        public AbilityExecutionPlan Plan { get; }
        public AbilityCastRuntimeState Runtime { get; }
        public uint ExpectedTargetRevision { get; }
    }

    /// <summary>
    /// Immutable status instance on an actor; its size is capped by ActorBackingLayoutSupported
    /// because bank quotes assume a fixed stride.
    /// </summary>
    private readonly struct StatusState
    {
        public StatusState(
            ContentHandle status,
            AbilityInvocation sourceInvocation,
            EntityId sourceActor,
            byte stacks,
            ulong expiresAtTick,
            AbilityStatePersistence persistence)
        {
            Status = status;
            SourceInvocation = sourceInvocation;
            SourceActor = sourceActor;
            Stacks = stacks;
            ExpiresAtTick = expiresAtTick;
            Persistence = persistence;
        }

        public ContentHandle Status { get; }
        public AbilityInvocation SourceInvocation { get; }
        /// <summary>
        /// Meaningful only for authored invocations; RestoreActor looks it up only when
        /// SourceInvocation.IsAuthored is true.
        /// </summary>
        public ContentHandle SourceAbility => SourceInvocation.AuthoredAbility;
        public EntityId SourceActor { get; }
        public byte Stacks { get; }
        public ulong ExpiresAtTick { get; }
        public AbilityStatePersistence Persistence { get; }

        public AbilityStatusRuntimeState ToRuntime() =>
            new AbilityStatusRuntimeState(
                Status, SourceInvocation, SourceActor, Stacks, ExpiresAtTick,
                Persistence);
    }

    /// <summary>
    /// A target after resolution: the original request, the affected entity (invalid for positional
    /// modes), a world position and the revision staleness checks compare against.
    /// </summary>
    private readonly struct ResolvedTarget
    {
        public ResolvedTarget(
            AbilityTarget target,
            EntityId entity,
            AbilityVector position,
            uint revision)
        {
            Target = target;
            Entity = entity;
            Position = position;
            Revision = revision;
        }

        public AbilityTarget Target { get; }
        public EntityId Entity { get; }
        public AbilityVector Position { get; }
        public uint Revision { get; }

        /// <summary>
        /// For entity targets the revision is the actor's ability revision, so later checks detect
        /// any committed change to that actor.
        /// </summary>
        public static ResolvedTarget ForEntity(AbilityTarget target,
            ActorState state)
        {
            return new ResolvedTarget(
                target, state.Actor, state.Position, state.Revision);
        }
    }

    /// <summary>
    /// Actor directory used when no bank is prepared; TryPrepareOwnedActorBacking refuses to switch
    /// modes while it holds any actor.
    /// </summary>
    private readonly Dictionary<EntityId, ActorState> _legacyActors =
        new Dictionary<EntityId, ActorState>();
    /// <summary>
    /// Cache of plans built from authored abilities, filled on first request by GetExecutionPlan.
    /// </summary>
    private readonly Dictionary<ContentHandle, AbilityExecutionPlan> _authoredPlans =
        new Dictionary<ContentHandle, AbilityExecutionPlan>();
    private readonly ActiveWorldPackSet _packSet;
    private readonly IAbilityWorldQuery _worldQuery;
    /// <summary>
    /// Kernel-level mutation gate; all BeginActorMutation scopes and TryReserveMutations
    /// reservations pass through it.
    /// </summary>
    private readonly StoreMutationReservation _mutations =
        new StoreMutationReservation();
    private readonly AbilityFormulaAuthority _formulaAuthority;
    /// <summary>
    /// Null until preparation succeeds and again after retirement.
    /// </summary>
    private ActorBackingBank _actorBacking;
    private CoreMemoryAccount _actorBackingAccount;
    private CoreMemoryAccount.Reservation _actorBackingTicket;
    /// <summary>
    /// Lifecycle code for the bank: 0 none, 1 being built, 2 ready, 3 retiring, 4 retired, 5
    /// construction threw. Only state 2 admits mutations and reads in bank mode.
    /// </summary>
    private int _actorBackingState;
    /// <summary>
    /// Managed thread that prepared the bank; every bank-mode path refuses or throws on any other
    /// thread.
    /// </summary>
    private int _actorBackingThread;
    /// <summary>
    /// Current credit-bearing operation that Take charges; -1 when none. Nested operations save and
    /// restore it through the bank's parent links.
    /// </summary>
    private int _actorOperationIndex = -1;
    private ulong _actorOperationGeneration;
    private CoreMemoryStatus _lastActorBackingAdmission;
    private ulong _currentTick;
    private readonly CoreMemoryAccount _constructionAccount;
    private readonly CoreMemoryAccount.Reservation _constructionTicket;
    /// <summary>
    /// Optional predicate consulted before any damage is applied; once bound it cannot be replaced.
    /// </summary>
    private Func<EntityId, ContentHandle, bool> _damageImmunity;

    /// <summary>
    /// Status of the most recent bank-mode admission attempt, set by BeginActorMutation so callers
    /// that only see an unentered scope can learn why.
    /// </summary>
    public CoreMemoryStatus LastActorBackingAdmission =>
        _lastActorBackingAdmission;
    /// <summary>
    /// Versions currently taken or published; in legacy mode this is 0.
    /// </summary>
    public int OwnedActorBackingVersionCount
    {
        get
        {
            RequireActorBackingRead();
            return _actorBacking == null ? 0 : _actorBacking.UsedVersions;
        }
    }

    /// <summary>
    /// True only while the bank is ready, was paid from this exact account, and the caller is on
    /// that account's owner thread.
    /// </summary>
    public bool IsOwnedActorBackingFor(CoreMemoryAccount account)
        => _actorBackingState == 2 && _actorBackingAccount == account
            && account.IsOwnerThread;

    /// <summary>
    /// Single entry to the live directory; in bank mode every read is checked for thread and
    /// lifecycle before the bank dictionary is returned.
    /// </summary>
    private Dictionary<EntityId, ActorState> _actors
    {
        get
        {
            RequireActorBackingRead();
            return _actorBacking == null
                ? _legacyActors : _actorBacking.Actors;
        }
    }

    /// <summary>
    /// Legacy mode passes freely. In bank mode the caller must be on the bank thread and the bank
    /// must be ready or retiring and not detached; otherwise it throws.
    /// </summary>
    private void RequireActorBackingRead()
    {
        if (_actorBackingState == 0) return;
        if (Environment.CurrentManagedThreadId != _actorBackingThread)
            throw new InvalidOperationException(
                "Owned actor backing belongs to its authority thread.");
        if ((_actorBackingState != 2 && _actorBackingState != 3)
                || _actorBacking == null || _actorBacking.IsDetached)
            throw new ObjectDisposedException("Owned actor backing");
    }

    /// <summary>
    /// Size quote for a map of count entries, as an index array of 4-byte entries plus an entry
    /// array of stride bytes, both with 2*count+3 rows. For example, count 10 gives 23 rows:
    /// QuoteArray(92) plus QuoteArray(16*23) at stride 16. An empty map costs nothing.
    /// </summary>
    private static long BackingMapBytes(int count, int stride)
    {
        if (count == 0) return 0;
        long rows = 2L * count + 3;
        return checked(CoreMemoryAccount.QuoteArray(4 * rows)
            + CoreMemoryAccount.QuoteArray((long)stride * rows));
    }

    /// <summary>
    /// Upper bound, in bytes, for a bank with the given limits. It adds the actor directory, the
    /// version array, the state bytes and the operation table, plus per-version collection indexes
    /// sized from the pack's stat, ability and status counts.
    /// </summary>
    public static long QuoteOwnedActorBacking(
        ActiveWorldPackSet pack,
        int maximumActors,
        int maximumVersions,
        int maximumOperations)
    {
        if (pack == null) throw new ArgumentNullException(nameof(pack));
        // Every limit must lie in 1..1048576, versions must be at least the actor count, and the
        // pack's counts must fit the same ceiling; any violation throws
        // ArgumentOutOfRangeException, which TryPrepareOwnedActorBacking turns into
        // InvalidArgument.
        if (maximumActors < 1 || maximumActors > 1048576
            || maximumVersions < maximumActors
            || maximumVersions > 1048576 || maximumOperations < 1
            || maximumOperations > 1048576 || pack.StatCount > 1048576
            || pack.AbilityCount > 1048576
            || pack.StatusEffectCount > 1048576)
            throw new ArgumentOutOfRangeException(nameof(maximumVersions));
        // Per-version collection cost: resources (stride 16), the unlocked-ability set and
        // cooldowns (strides 16 and 24 on the ability count), and statuses (stride 96), plus a
        // fixed constant.
        long immutableIndexes = checked(1056
            + BackingMapBytes(pack.StatCount, 16)
            + BackingMapBytes(pack.AbilityCount, 16)
            + BackingMapBytes(pack.AbilityCount, 24)
            + BackingMapBytes(pack.StatusEffectCount, 96));
        // Every version carries a full set of collection indexes, so that cost is multiplied by
        // maximumVersions; checked arithmetic turns any overflow into an exception instead of a
        // wrapped quote.
        return checked(448 + BackingMapBytes(maximumActors, 24)
            + CoreMemoryAccount.QuoteArray(8L * maximumVersions)
            + CoreMemoryAccount.QuoteArray(maximumVersions)
            + CoreMemoryAccount.QuoteArray(32L * maximumOperations)
            + immutableIndexes * maximumVersions);
    }

    /// <summary>
    /// Disposable handle for a zero-credit bank operation; while it is live Reclaim does nothing,
    /// so the versions visible to the reader are not reset. A default instance has no owner and
    /// disposes as a no-op.
    /// </summary>
    internal readonly struct ActorBackingReadScope : IDisposable
    {
        private readonly AbilityAuthority _owner;
        private readonly int _index;
        private readonly ulong _generation;

        internal ActorBackingReadScope(
            AbilityAuthority owner,
            int index,
            ulong generation)
        {
            _owner = owner;
            _index = index;
            _generation = generation;
        }

        /// <summary>
        /// Ending is keyed by index and generation, so disposing a copy after the original already
        /// ended does nothing.
        /// </summary>
        public void Dispose()
        {
            _owner?.EndActorBackingRead(_index, _generation);
        }
    }

    /// <summary>
    /// Bank quotes assume 64-bit pointers, a specific core library module identity, and exact or
    /// bounded struct sizes; any mismatch makes preparation report UnsupportedNativeAbi instead of
    /// running with quotes that may be too small.
    /// </summary>
    private static bool ActorBackingLayoutSupported
        => IntPtr.Size == 8
            && typeof(object).Assembly.ManifestModule.ModuleVersionId
                == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb")
        && Unsafe.SizeOf<EntityId>() == 8
            && Unsafe.SizeOf<ContentHandle>() == 4
            && Unsafe.SizeOf<AbilityVector>() == 24
            && Unsafe.SizeOf<StatusState>() <= 80
            && Unsafe.SizeOf<AbilityCastRuntimeState>() <= 192
            && Unsafe.SizeOf<ActorBackingBank.Operation>() <= 32;

    /// <summary>
    /// Builds the owned bank from one account reservation, or confirms an existing identical bank.
    /// On success the directory moves to bank storage and every later mutation needs a
    /// credit-bearing admission.
    /// </summary>
    public CoreMemoryStatus TryPrepareOwnedActorBacking(
        CoreMemoryAccount originalAccount,
        int maximumActors,
        int maximumVersions,
        int maximumOperations)
    {
        if (originalAccount == null) return CoreMemoryStatus.InvalidArgument;
        // The account must be used from its owner thread, and once a bank exists only its own
        // thread may call again.
        if (!originalAccount.IsOwnerThread
            || (_actorBackingState != 0
                && Environment.CurrentManagedThreadId
                    != _actorBackingThread))
            return CoreMemoryStatus.WrongOwner;
        // Repeating the call with the same account and limits is idempotent; it reports Closing if
        // the account has since stopped admitting.
        if (_actorBackingState == 2)
        {
            if (originalAccount != _actorBackingAccount
                || !_actorBacking.Matches(
                    maximumActors, maximumVersions, maximumOperations))
                return CoreMemoryStatus.InvalidArgument;
            return originalAccount.IsAdmissionOpen
                ? CoreMemoryStatus.Success : CoreMemoryStatus.Closing;
        }
        // State 1 means a preparation is in progress on this thread, so it reports
        // CapacityExhausted; retiring, retired or failed states report Closing, and a bank is
        // never rebuilt.
        if (_actorBackingState != 0)
            return _actorBackingState == 1
                ? CoreMemoryStatus.CapacityExhausted
                : CoreMemoryStatus.Closing;
        // Switching to bank mode with legacy actors or a held kernel mutation would leave state
        // outside the bank, so both block preparation.
        if (_legacyActors.Count != 0 || _mutations.HasHeldMutationOwnership)
            return CoreMemoryStatus.CapacityExhausted;
        if (!originalAccount.IsAdmissionOpen)
            return CoreMemoryStatus.Closing;
        // The quote runs before the layout check, so bad limits report InvalidArgument even where
        // the layout is unsupported.
        long bytes;
        try
        {
            bytes = QuoteOwnedActorBacking(
                _packSet, maximumActors, maximumVersions, maximumOperations);
        }
        catch (ArgumentOutOfRangeException)
        {
            return CoreMemoryStatus.InvalidArgument;
        }
        if (!ActorBackingLayoutSupported)
            return CoreMemoryStatus.UnsupportedNativeAbi;
        // Bytes are reserved before any allocation; on failure the authority stays in legacy mode
        // with no state changed.
        var status = originalAccount.TryReserve(bytes,
            out CoreMemoryAccount.Reservation ticket);
        if (status != CoreMemoryStatus.Success) return status;
        _actorBackingAccount = originalAccount;
        _actorBackingTicket = ticket;
        _actorBackingThread = Environment.CurrentManagedThreadId;
        // State 1 is entered before construction so a reentrant prepare during Initialize sees an
        // in-progress bank.
        _actorBackingState = 1;
        try
        {
            _actorBacking = new ActorBackingBank(
                maximumActors, maximumVersions, maximumOperations);
            _actorBacking.Initialize(_packSet.StatCount,
                _packSet.AbilityCount, _packSet.StatusEffectCount);
            // Only a fully initialised bank reaches state 2 and starts admitting operations.
            _actorBackingState = 2;
            return CoreMemoryStatus.Success;
        }
        catch
        {
            // State 5 is terminal: preparation reports Closing, and BeginActorMutation and reads
            // refuse to run; the reservation taken above stays recorded in _actorBackingTicket.
            _actorBackingState = 5;
            throw;
        }
    }

    /// <summary>
    /// Begins or completes teardown of the bank and releases its account reservation. It can be
    /// retried: the first call moves to state 3, which stops new admissions, and later calls finish
    /// once outstanding work ends.
    /// </summary>
    public CoreMemoryStatus TryRetireOwnedActorBacking()
    {
        // With no bank ever prepared, there is nothing to retire.
        if (_actorBackingState == 0) return CoreMemoryStatus.Closing;
        if (Environment.CurrentManagedThreadId != _actorBackingThread)
            return CoreMemoryStatus.WrongOwner;
        // A bank still being built cannot be retired yet.
        if (_actorBackingState == 1) return CoreMemoryStatus.CapacityExhausted;
        // Already retired, so repeated calls succeed.
        if (_actorBackingState == 4) return CoreMemoryStatus.Success;
        // Set before the busy check so BeginActorMutation and TryEnterActorBackingRead refuse new
        // work while this call waits for live operations to drain.
        _actorBackingState = 3;
        // Live bank operations or a held kernel mutation may still reference versions, so teardown
        // waits and the caller must retry.
        if (_mutations.HasHeldMutationOwnership
            || (_actorBacking != null && _actorBacking.HasOperations))
            return CoreMemoryStatus.CapacityExhausted;
        // Storage is dropped before the release; if the release fails the state stays 3 with no
        // bank, and a retry skips the detach and only repeats the release.
        _actorBacking?.Detach();
        _actorBacking = null;
        // A failed release is returned without clearing the ticket, so the same reservation is
        // released on the next attempt.
        var status = _actorBackingAccount.TryRelease(_actorBackingTicket);
        if (status != CoreMemoryStatus.Success) return status;
        _actorBackingTicket = default;
        _actorBacking = null;
        // State 4 clears the current-operation pair as well, so no stale index survives into later
        // calls.
        _actorBackingState = 4;
        _actorOperationIndex = -1;
        _actorOperationGeneration = 0;
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// Credit budget for Execute, ExecuteProjectileImpact and AdvanceTo, computed as n*n+3n+1 for n
    /// maximum actors; with 4 actors that is 16+12+1 = 29 versions. In legacy mode it is 0.
    /// </summary>
    private long ActorAdvanceCredits => _actorBacking == null
        ? 0 : checked((long)_actorBacking.MaximumActors
            * _actorBacking.MaximumActors
            + 3L * _actorBacking.MaximumActors + 1);

    /// <summary>
    /// Batch damage stages at most one clone per distinct target, so the budget equals the
    /// directory capacity.
    /// </summary>
    private long ActorBatchCredits =>
        (_actorBacking?.MaximumActors ?? 0);

    /// <summary>
    /// Opens a zero-credit bank operation that pins current versions for the duration of a read. In
    /// legacy mode it succeeds with a default scope that does nothing on dispose.
    /// </summary>
    internal CoreMemoryStatus TryEnterActorBackingRead(
        out ActorBackingReadScope scope)
    {
        scope = default;
        // Legacy mode has no pooled versions to protect, so no operation is opened.
        if (_actorBackingState == 0) return CoreMemoryStatus.Success;
        if (Environment.CurrentManagedThreadId != _actorBackingThread)
            return CoreMemoryStatus.WrongOwner;
        if (_actorBackingState != 2 || !_actorBackingAccount.IsAdmissionOpen)
            return CoreMemoryStatus.Closing;
        // Reclaiming before entry frees leftovers from earlier operations, giving the read the
        // largest possible free pool.
        _actorBacking.Reclaim(_mutations.HasHeldMutationOwnership);
        // Zero credits with parent -1: the read can never take a version and is not linked to any
        // enclosing operation.
        var status = _actorBacking.TryEnter(
            0, -1, 0, out int index, out ulong generation);
        if (status == CoreMemoryStatus.Success)
            scope = new ActorBackingReadScope(this, index, generation);
        return status;
    }

    /// <summary>
    /// Ends a read scope, then tries to reclaim; wrong-thread or post-retirement disposals are
    /// ignored.
    /// </summary>
    private void EndActorBackingRead(int index, ulong generation)
    {
        if (Environment.CurrentManagedThreadId != _actorBackingThread
            || _actorBacking == null) return;
        // A mismatched pair means the scope already ended, so the reclaim below is skipped too.
        if (!_actorBacking.End(index, generation, out _, out _)) return;
        _actorBacking.Reclaim(_mutations.HasHeldMutationOwnership);
    }

    /// <summary>
    /// Opens a kernel mutation scope and, in bank mode, a bank operation carrying the given version
    /// credits. Failure returns a default scope whose IsEntered is false, with the reason in
    /// LastActorBackingAdmission; callers either throw or return false on it.
    /// </summary>
    private MutationScope BeginActorMutation(
        long credits,
        IDisposable delegated = null,
        bool useDelegation = false)
    {
        // Legacy mode only needs the kernel scope; credits are ignored. The delegated variant
        // passes a prior reservation token, as template pose leases do.
        if (_actorBackingState == 0)
            return new MutationScope(useDelegation
                ? _mutations.EnterMutation(delegated)
                : _mutations.EnterMutation());
        // Another thread gets an unentered scope without touching LastActorBackingAdmission.
        if (Environment.CurrentManagedThreadId != _actorBackingThread)
            return default;
        // Retiring or closed banks refuse all new mutations, even zero-credit ones.
        if (_actorBackingState != 2 || !_actorBackingAccount.IsAdmissionOpen)
        {
            _lastActorBackingAdmission = CoreMemoryStatus.Closing;
            return default;
        }
        // Reclaim runs before admission so versions freed by earlier operations count toward this
        // one's credit limit.
        _actorBacking.Reclaim(_mutations.HasHeldMutationOwnership);
        // The new operation records the current operation as its parent, which lets nested scopes
        // unwind correctly.
        var status = _actorBacking.TryEnter(
            credits, _actorOperationIndex, _actorOperationGeneration,
            out int index, out ulong generation);
        if (status != CoreMemoryStatus.Success)
        {
            _lastActorBackingAdmission = status;
            return default;
        }
        var kernel = useDelegation
            ? _mutations.EnterMutation(delegated)
            : _mutations.EnterMutation();
        // If the kernel refuses, the bank operation just admitted is ended again so its reserved
        // credits return to the pool.
        if (!kernel.IsEntered)
        {
            _actorBacking.End(index, generation, out _, out _);
            _lastActorBackingAdmission = CoreMemoryStatus.CapacityExhausted;
            return default;
        }
        // Only credit-bearing operations become current; a zero-credit scope leaves any enclosing
        // operation in charge of Take, so nested helpers draw from the outer budget.
        if (credits != 0)
        {
            _actorOperationIndex = index;
            _actorOperationGeneration = generation;
        }
        _lastActorBackingAdmission = CoreMemoryStatus.Success;
        return new MutationScope(kernel, this, index, generation);
    }

    /// <summary>
    /// Unwinds a bank mutation in the reverse order of BeginActorMutation: bank operation first,
    /// then current-operation restore, then the kernel scope, then reclaim.
    /// </summary>
    private void EndActorMutation(
        int index,
        ulong generation,
        in StoreMutationReservation.MutationScope scope)
    {
        if (Environment.CurrentManagedThreadId != _actorBackingThread
            || _actorBacking == null) return;
        if (!_actorBacking.End(index, generation, out int parent,
                out ulong parentGeneration)) return;
        // Restoring the parent only when this operation is current keeps an out-of-order dispose
        // from overwriting a newer current operation.
        if (_actorOperationIndex == index
            && _actorOperationGeneration == generation)
        {
            _actorOperationIndex = parent;
            _actorOperationGeneration = parentGeneration;
        }
        // The kernel scope is disposed only after a successful bank End, so a double dispose does
        // not release the kernel twice.
        scope.Dispose();
        _actorBacking.Reclaim(_mutations.HasHeldMutationOwnership);
    }

    /// <summary>
    /// Lets a MutationScope check whether its bank operation is still the live one.
    /// </summary>
    private bool IsActorMutationCurrent(int index, ulong generation)
        => Environment.CurrentManagedThreadId == _actorBackingThread
            && _actorBacking != null
            && _actorBacking.IsOperationCurrent(index, generation);

    /// <summary>
    /// Bank mode returns a pooled, reset version charged to the current operation; legacy mode
    /// returns null, which tells callers to build the state with the legacy constructor.
    /// </summary>
    private ActorState NewOwnedActor(
        EntityId actor,
        uint revision,
        AbilityVector position)
    {
        return _actorBacking?.Take(_actorOperationIndex,
            _actorOperationGeneration, actor, revision, position);
    }

    /// <summary>
    /// Produces a private copy to stage changes on. In bank mode the copy is a pooled version
    /// filled entry by entry, charged one credit to the current operation, and throws if that
    /// operation has no credit left.
    /// </summary>
    private ActorState CloneActorState(ActorState state)
    {
        // Legacy copies allocate fresh collections through the private copy constructor.
        if (_actorBacking == null) return state.Clone();
        var clone = _actorBacking.Take(_actorOperationIndex,
            _actorOperationGeneration, state.Actor, state.Revision,
            state.Position);
        foreach (var resource in state.Resources)
            clone.Resources.Add(resource.Key, resource.Value);
        foreach (var ability in state.UnlockedAbilities)
            clone.UnlockedAbilities.Add(ability);
        foreach (var cooldown in state.Cooldowns)
            clone.Cooldowns.Add(cooldown.Key, cooldown.Value);
        foreach (var status in state.Statuses)
            clone.Statuses.Add(status.Key, status.Value);
        // The pending cast is shared, not copied, matching the legacy copy constructor.
        clone.ActiveCast = state.ActiveCast;
        return clone;
    }

    /// <summary>
    /// Bank-mode guard run before any directory write: it fetches the version being replaced and
    /// refuses to add a new actor once the directory holds MaximumActors entries. Legacy mode
    /// returns null and has no cap.
    /// </summary>
    private ActorState BeforeActorPublication(ActorState state)
    {
        if (_actorBacking == null) return null;
        var actors = _actors;
        actors.TryGetValue(state.Actor, out var old);
        // The throw fires before the directory or slot states change, so a rejected publication
        // leaves the bank consistent.
        if (old == null && actors.Count == _actorBacking.MaximumActors)
            throw new InvalidOperationException(
                "Owned actor directory capacity exhausted before publication.");
        return old;
    }

    /// <summary>
    /// Installs a state as the actor's current version and, in bank mode, marks the slot published
    /// and its predecessor superseded.
    /// </summary>
    private void PublishActorState(ActorState state)
    {
        var old = BeforeActorPublication(state);
        _actors[state.Actor] = state;
        _actorBacking?.Publish(old, state);
    }

    /// <summary>
    /// Fixed byte cost charged for each authority built through the owned-construction paths.
    /// </summary>
    public static long QuoteOwnedConstruction() => 520L;

    /// <summary>
    /// True when this authority was built from an owned-construction reservation taken on this
    /// account; authorities built with the public constructor report false for any account.
    /// </summary>
    public bool IsConstructionOwnedFor(CoreMemoryAccount account)
        => account != null && _constructionAccount == account
            && _constructionTicket.Owner == account;

    /// <summary>
    /// Owned construction requires 64-bit pointers, a 24-byte Reservation and one of two accepted
    /// core library module identities, so that the fixed construction quote holds.
    /// </summary>
    private static bool ConstructionLayoutSupported()
    {
        if (IntPtr.Size != 8 || Unsafe.SizeOf<CoreMemoryAccount.Reservation>() != 24)
            return false;
        Guid v = typeof(object).Assembly.ManifestModule.ModuleVersionId;
        return v == new Guid("79367b45-f073-4508-b819-dc2a100e539b")
            || v == new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb");
    }

    /// <summary>
    /// Reserves the construction cost on the account and builds an authority that keeps the account
    /// and ticket; on any failure before success the authority output stays null.
    /// </summary>
    public static CoreMemoryStatus TryCreateWithOwnedConstruction(
        CoreMemoryAccount originalAccount,
        ActiveWorldPackSet packSet,
        IAbilityWorldQuery worldQuery,
        AbilityFormulaAuthority formulaAuthority,
        out AbilityAuthority authority)
    {
        authority = null;
        if (originalAccount == null) return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongOwner;
        if (!ConstructionLayoutSupported())
            return CoreMemoryStatus.UnsupportedNativeAbi;
        // Reservation happens before construction so a refused account never produces an
        // authority.
        var status = originalAccount.TryReserve(
            QuoteOwnedConstruction(), out var ticket);
        if (status != CoreMemoryStatus.Success) return status;
        try
        {
            authority = new AbilityAuthority(
                packSet, worldQuery, formulaAuthority, originalAccount,
                ticket);
            return CoreMemoryStatus.Success;
        }
        catch
        {
            originalAccount.TryRelease(ticket);
            throw;
        }
    }
    /// <summary>
    /// Reserves two construction costs at once as pending tickets and wraps them in an escrow;
    /// ConstructionEscrow.TryCreate later claims each ticket, and TryClose releases whatever was
    /// not claimed.
    /// </summary>
    internal static CoreMemoryStatus TryReserveConstructionPair(
        CoreMemoryAccount originalAccount,
        out ConstructionEscrow escrow)
    {
        escrow = default;
        if (originalAccount == null)
            return CoreMemoryStatus.InvalidArgument;
        if (!originalAccount.IsOwnerThread)
            return CoreMemoryStatus.WrongOwner;
        // The escrow must be exactly a pointer plus two 24-byte reservations, so its size is
        // checked alongside the construction layout.
        if (!ConstructionLayoutSupported()
                || Unsafe.SizeOf<ConstructionEscrow>()
                    != IntPtr.Size + 48)
            return CoreMemoryStatus.UnsupportedNativeAbi;
        // Both tickets come from one account call, so either both are pending or the status
        // reports failure and the escrow stays default.
        var status = originalAccount.TryReservePendingPair(
            QuoteOwnedConstruction(), out var first, out var second);
        if (status != CoreMemoryStatus.Success) return status;
        escrow = new ConstructionEscrow(originalAccount, first, second);
        return CoreMemoryStatus.Success;
    }

    /// <summary>
    /// Installs the damage-immunity predicate exactly once. The assignment happens inside a
    /// mutation reservation, so binding fails while any mutation is active or reserved and no
    /// damage can be resolved while the policy changes.
    /// </summary>
    public void BindDamageImmunity(Func<EntityId, ContentHandle, bool> policy)
    {
        if (policy == null) throw new ArgumentNullException(nameof(policy));
        if (_damageImmunity != null)
            throw new InvalidOperationException("Damage policy is already bound.");
        if (!_mutations.TryReserve(out IDisposable reservation))
            throw new InvalidOperationException(
                "Cannot bind damage policy during reserved or active mutations.");
        // The reservation exists only to exclude concurrent mutations; it is released right after
        // the field is set.
        using (reservation) _damageImmunity = policy;
    }

    /// <summary>
    /// Unbound policy means nobody is immune.
    /// </summary>
    private bool IsDamageImmune(EntityId actor, ContentHandle resource)
        => _damageImmunity != null && _damageImmunity(actor, resource);

    /// <summary>
    /// Public batch damage with no projectile capture; the detonation decision output is discarded.
    /// </summary>
    public bool TryApplyDirectDamageBatch(
        IEnumerable<DirectDamageRequest> requests,
        out IReadOnlyList<DirectDamageResult> results)
        => TryApplyDirectDamageBatchCore(
            requests, false, default, null, null, 0, default,
            out results, out _);

    /// <summary>
    /// Batch damage that must still match a projectile capture both before staging and just before
    /// publishing.
    /// </summary>
    internal bool TryApplyDirectDamageBatchWithCapture(
        IEnumerable<DirectDamageRequest> requests,
        in ProjectileCaptureView capture,
        TimedProjectileItemAuthority source,
        out IReadOnlyList<DirectDamageResult> results)
        => TryApplyDirectDamageBatchCore(
            requests, true, capture, source, null, 0L, default,
            out results, out _);

    /// <summary>
    /// Projectile detonation path; with requireCapture and a projectile, the requests are read from
    /// the owned read set instead of the enumerable.
    /// </summary>
    internal bool TryApplyProjectileDamageBatch(
        IEnumerable<DirectDamageRequest> requests,
        bool requireCapture,
        in ProjectileCaptureView capture,
        TimedProjectileItemAuthority source,
        TimedProjectileSnapshot projectile,
        ulong tick,
        in AbilityActorResourceReadSetView ownedRequests,
        out TimedProjectileAdvanceDecision decision)
        => TryApplyDirectDamageBatchCore(
            requests, requireCapture, capture, source, projectile,
            tick, ownedRequests, out _, out decision);

    /// <summary>
    /// Stages one cloned state per damaged target, then publishes all of them together only if
    /// every request succeeded and any capture still holds. Any failed request returns false with
    /// nothing published and results empty.
    /// </summary>
    private bool TryApplyDirectDamageBatchCore(
        IEnumerable<DirectDamageRequest> requests,
        bool requireCapture,
        in ProjectileCaptureView capture,
        TimedProjectileItemAuthority source,
        TimedProjectileSnapshot projectile,
        ulong tick,
        in AbilityActorResourceReadSetView ownedRequests,
        out IReadOnlyList<DirectDamageResult> results,
        out TimedProjectileAdvanceDecision decision)
    {
        decision = null;
        using var mutation = BeginActorMutation(ActorBatchCredits);
        if (!mutation.IsEntered)
        {
            results = Array.Empty<DirectDamageResult>();
            return false;
        }
        // Owned messages come from the capture's read set, so a null enumerable is allowed only in
        // that mode.
        bool ownedMessages = requireCapture && projectile != null;
        if (!ownedMessages && requests == null)
            throw new ArgumentNullException(nameof(requests));
        // Checked before any work so a stale capture costs nothing.
        if (requireCapture && !capture.IsFor(source, _packSet.Content))
        {
            results = Array.Empty<DirectDamageResult>();
            return false;
        }
        // Caller-supplied requests are copied into an array first so their count and content
        // cannot change while they are staged.
        var owned = ownedMessages
            ? null
            : AbilityRuntimeState.CopyToArray(requests);
        results = Array.Empty<DirectDamageResult>();
        int count;
        // If the read set cannot report its count, the batch fails with no staging.
        if (ownedMessages)
        {
            if (ownedRequests.TryGetDamageRequestCount(
                    capture, out count) != CoreMemoryStatus.Success)
                return false;
        }
        else count = owned.Length;
        // Staging keyed by target; TryStageSingleDamageRequest throws on a repeated target, so
        // each actor is damaged at most once per batch.
        var staged = new Dictionary<EntityId, ActorState>();
        var outputs = new List<DirectDamageResult>(count);
        for (int i = 0; i < count; i++)
        {
            DirectDamageRequest request;
            if (!ownedMessages)
                request = owned[i];
            else if (ownedRequests.TryReadDamageRequest(
                    capture, i, out request) != CoreMemoryStatus.Success)
                request = default;
            // An unreadable owned request becomes default, whose invalid target fails the batch
            // here.
            if (ownedMessages && !request.Target.IsValid) return false;
            if (!TryStageSingleDamageRequest(staged, request, "requests",
                    out ActorState next, out int actual)) return false;
            outputs.Add(new DirectDamageResult(Snapshot(next), actual));
        }
        // Results and the detonation are built before publication so the capture recheck below is
        // the last step that can still reject.
        var appliedResults = outputs.AsReadOnly();
        var detonation = projectile == null
            ? null : new TimedProjectileAdvanceDecision(
                TimedProjectileItemStatus.Accepted, string.Empty, projectile,
                new TimedProjectileDetonation(projectile, tick,
                    appliedResults));
        // The capture is checked again after staging, because staging can call the damage-immunity
        // policy and world state may have moved.
        if (requireCapture && !capture.IsFor(source, _packSet.Content))
            return false;
        if (source != null && !source.CanPublishProjectileFor(this))
            return false;
        // Staged clones are installed through the same capacity and slot-marking steps as
        // PublishActorState, one target at a time.
        foreach (var change in staged)
        {
            var old = BeforeActorPublication(change.Value);
            _actors[change.Key] = change.Value;
            _actorBacking?.Publish(old, change.Value);
        }
        results = appliedResults;
        decision = detonation;
        return true;
    }

    /// <summary>
    /// Like the batch path, but writes one damage row per request into the caller's output bank at
    /// the request's index, then commits the bank together with a detonation record only after
    /// actors are published.
    /// </summary>
    internal bool TryApplyProjectileDamageToOwnedOutput(
        IReadOnlyList<DirectDamageRequest> requests,
        bool requireCapture,
        in ProjectileCaptureView capture,
        TimedProjectileItemAuthority source,
        TimedProjectileSnapshot projectile,
        ulong tick,
        in AbilityActorResourceReadSetView ownedRequests,
        TimedProjectileOwnedOutputBank outputBank,
        out TimedProjectileAdvanceOutput outcome,
        out CoreMemoryStatus bankStatus)
    {
        outcome = default;
        bankStatus = CoreMemoryStatus.Success;
        using var mutation = BeginActorMutation(ActorBatchCredits);
        if (!mutation.IsEntered) return false;
        bool ownedMessages = requireCapture && projectile != null;
        if (!ownedMessages && requests == null)
            throw new ArgumentNullException(nameof(requests));
        if (requireCapture && !capture.IsFor(source, _packSet.Content))
            return false;
        // A missing output bank reports InvalidArgument through bankStatus rather than throwing.
        if (outputBank == null)
        {
            bankStatus = CoreMemoryStatus.InvalidArgument;
            return false;
        }
        int count;
        if (ownedMessages)
        {
            if (ownedRequests.TryGetDamageRequestCount(
                    capture, out count) != CoreMemoryStatus.Success)
                return false;
        }
        else count = requests.Count;
        // Capacity is checked before any staging so a full bank fails without cloning actors.
        if (!outputBank.CanAcceptDetonationOutput(count, out bankStatus))
            return false;
        var staged = new Dictionary<EntityId, ActorState>(count);
        for (int i = 0; i < count; i++)
        {
            DirectDamageRequest request;
            if (ownedMessages)
            {
                if (ownedRequests.TryReadDamageRequest(
                        capture, i, out request) != CoreMemoryStatus.Success)
                    return false;
            }
            else request = requests[i];
            if (!TryStageSingleDamageRequest(staged, request, "requests",
                    out ActorState next, out int actual)) return false;
            // Each row records the target's staged revision, which is the revision it will have
            // once published.
            var output = new TimedProjectileDamageOutput(
                projectile.InstanceId, request.Target, next.Revision,
                actual);
            outputBank.WriteDamageAtOffset(i, output);
        }
        var computed = TimedProjectileAdvanceOutput.Detonated(
            projectile.InstanceId, projectile.Owner, projectile.Item,
            projectile.Position, projectile.SpawnedAt,
            projectile.DetonatesAt, tick, count, projectile.IsStopped);
        if (requireCapture && !capture.IsFor(source, _packSet.Content))
            return false;
        if (source != null && !source.CanPublishProjectileFor(this))
            return false;
        // The bank is checked again just before publication, so the commit below cannot be refused
        // after actors have already changed.
        if (!outputBank.CanAcceptDetonationOutput(count, out bankStatus))
            return false;
        foreach (var change in staged)
        {
            var old = BeforeActorPublication(change.Value);
            _actors[change.Key] = change.Value;
            _actorBacking?.Publish(old, change.Value);
        }
        outputBank.CommitDetonationOutput(count, computed);
        outcome = computed;
        return true;
    }

    /// <summary>
    /// Computes the damage for one request, stages a clone of the target and reports how much was
    /// actually removed. A missing target or stale revision returns false; a duplicate target in
    /// the same batch throws ArgumentException.
    /// </summary>
    private bool TryStageSingleDamageRequest(
        Dictionary<EntityId, ActorState> staged,
        in DirectDamageRequest request,
        string paramName,
        out ActorState next,
        out int actualDamage)
    {
        next = null;
        actualDamage = 0;
        // The request is rebuilt through its own constructor and discarded, so whatever that
        // constructor checks also applies to requests read from a capture.
        _ = new DirectDamageRequest(request.Target,
            request.ExpectedRevision, request.Resource, request.Magnitude);
        // GetStat throws if the resource handle is not a stat, before anything is staged.
        WorldStatDefinition definition = GetStat(request.Resource);
        if (staged.ContainsKey(request.Target))
            throw new ArgumentException(
                "Duplicate damage target.", paramName);
        if (!_actors.TryGetValue(request.Target, out ActorState old)
                || old.Revision != request.ExpectedRevision)
            return false;
        // Indexing throws KeyNotFoundException if the actor has no value for this stat.
        int oldValue = old.Resources[request.Resource];
        int incoming = IsDamageImmune(request.Target, request.Resource)
            ? 0
            : ScaleMagnitude(request.Magnitude,
                Modifiers(old).IncomingDamagePermille);
        // The result is floored at the stat's minimum, with no upper clamp since damage only
        // removes. For example, 50 with minimum 0 and incoming 80 gives 0, and actualDamage
        // becomes 50.
        int value = (int)Math.Max(
            definition.Minimum, (long)oldValue - incoming);
        // A clone is staged even when the value is unchanged, so it is published with the same
        // revision.
        next = CloneActorState(old);
        if (value != oldValue)
        {
            // At the maximum revision a changing request fails rather than wrapping the revision
            // to 0.
            if (old.Revision == uint.MaxValue) return false;
            next.Resources[request.Resource] = value;
            next.Revision++;
        }
        staged.Add(request.Target, next);
        actualDamage = oldValue - value;
        return true;
    }

    /// <summary>
    /// Adds delta to one resource, clamped to the stat's bounds, but only if the actor's revision
    /// still matches. The value is written into the current state object without cloning, which is
    /// why a zero-credit scope is enough here.
    /// </summary>
    public bool TryApplyResourceDelta(EntityId actor, uint expectedRevision, ContentHandle resource, int delta, out AbilityActorRuntimeSnapshot snapshot, out int actualDelta)
    {
        // Zero credits: no bank version is taken, since the published state is edited directly.
        using var mutation = BeginActorMutation(0);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            actualDelta = 0;
            return false;
        }
        if (!_actors.TryGetValue(actor, out ActorState state) || state.Revision != expectedRevision)
        {
            snapshot = null;
            actualDelta = 0;
            return false;
        }
        if (!resource.IsValid || !state.Resources.TryGetValue(resource, out int oldValue))
        {
            snapshot = Snapshot(state);
            actualDelta = 0;
            return false;
        }
        WorldStatDefinition definition = GetStat(resource);
        // The sum is taken in long so that, for example, int.MaxValue plus 1 clamps to the maximum
        // instead of wrapping.
        int value = (int)Math.Clamp((long)oldValue + delta, definition.Minimum, definition.Maximum);
        actualDelta = value - oldValue;
        if (actualDelta != 0)
        {
            // A change at the maximum revision is refused with a snapshot of the unchanged state;
            // a zero delta still succeeds at any revision.
            if (state.Revision == uint.MaxValue)
            {
                snapshot = Snapshot(state);
                return false;
            }
            // Resource and revision change together, in place, on the published state.
            state.Resources[resource] = value;
            state.Revision++;
        }
        snapshot = Snapshot(state);
        return true;
    }

    /// <summary>
    /// Same as the revision-checked overload but with no expected-revision check, so the delta
    /// applies to whatever state is current.
    /// </summary>
    public bool TryApplyResourceDelta(EntityId actor, ContentHandle resource, int delta, out AbilityActorRuntimeSnapshot snapshot, out int actualDelta)
    {
        using var mutation = BeginActorMutation(0);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            actualDelta = 0;
            return false;
        }
        if (!_actors.TryGetValue(actor, out ActorState state))
        {
            snapshot = null;
            actualDelta = 0;
            return false;
        }
        if (!resource.IsValid || !state.Resources.TryGetValue(resource, out int oldValue))
        {
            snapshot = Snapshot(state);
            actualDelta = 0;
            return false;
        }
        WorldStatDefinition definition = GetStat(resource);
        int value = (int)Math.Clamp((long)oldValue + delta, definition.Minimum, definition.Maximum);
        actualDelta = value - oldValue;
        if (actualDelta != 0)
        {
            if (state.Revision == uint.MaxValue)
            {
                snapshot = Snapshot(state);
                return false;
            }
            state.Resources[resource] = value;
            state.Revision++;
        }
        snapshot = Snapshot(state);
        return true;
    }

    /// <summary>
    /// Read-only lookup; false when the actor is unknown or has no value for the resource.
    /// </summary>
    public bool TryGetResourceValue(EntityId actor, ContentHandle resource, out int value)
    {
        if (_actors.TryGetValue(actor, out ActorState state)) return state.Resources.TryGetValue(resource, out value);
        value = 0;
        return false;
    }

    /// <summary>
    /// Returns the stat definition for a handle without throwing; handles that are invalid, out of
    /// range or not stats return false.
    /// </summary>
    public bool TryGetResourceDefinition(ContentHandle resource, out WorldStatDefinition definition)
    {
        // The range check uses the handle value against the content count before GetDeclaration is
        // called.
        if (resource.IsValid && (ulong)resource.Value <= (ulong)_packSet.Content.Count)
        {
            ContentDeclaration reference = _packSet.Content.GetDeclaration(resource);
            if (reference.Kind == ContentKind.Stat && _packSet.TryGetStat(reference.Key, out definition))
                return true;
        }
        definition = null;
        return false;
    }

    /// <summary>
    /// Captures actor rows for one stat under a parent projectile capture; the projectile
    /// damage-request rows are not included.
    /// </summary>
    public CoreMemoryStatus TryCaptureActorReadSet(
        TimedProjectileItemAuthority producer,
        scoped in ProjectileCaptureView parent,
        ContentHandle resource,
        out AbilityActorResourceReadSetView view)
        => TryCaptureActorReadSetCore(
            producer, parent, resource, false, out view);

    /// <summary>
    /// Same capture but includes damage requests, for projectile detonation.
    /// </summary>
    internal CoreMemoryStatus TryCaptureProjectileBlast(
        TimedProjectileItemAuthority producer,
        scoped in ProjectileCaptureView parent,
        ContentHandle resource,
        out AbilityActorResourceReadSetView view)
        => TryCaptureActorReadSetCore(
            producer, parent, resource, true, out view);

    /// <summary>
    /// Checks that the producer is bound to this authority and that the handle names a stat, then
    /// delegates the capture to the parent view.
    /// </summary>
    private CoreMemoryStatus TryCaptureActorReadSetCore(
        TimedProjectileItemAuthority producer,
        scoped in ProjectileCaptureView parent,
        ContentHandle resource,
        bool includeRequests,
        out AbilityActorResourceReadSetView view)
    {
        view = default;
        if (producer == null || !producer.IsBoundTo(this, null)
            || !resource.IsValid
            || (ulong)resource.Value > (ulong)_packSet.Content.Count
            || _packSet.Content.GetDeclaration(resource).Kind
                != ContentKind.Stat)
            return CoreMemoryStatus.InvalidArgument;
        return parent.TryCaptureActors(
            this, producer, resource, includeRequests, out view);
    }

    /// <summary>
    /// Writes one row per actor in directory enumeration order; rows must have room for at least
    /// ActorCount entries.
    /// </summary>
    internal void CopyActorResourceTo(
        ContentHandle resource,
        AbilityActorResourceSnapshot[] rows)
    {
        int i = 0;
        foreach (var item in _actors)
        {
            var state = item.Value;
            bool ownsResource = state.Resources.TryGetValue(
                resource, out int value);
            rows[i++] = new AbilityActorResourceSnapshot(
                state.Actor, state.Revision, state.Position,
                ownsResource, value);
        }
    }
    /// <summary>
    /// Like CopyActorResourceTo but allocates its own array and sorts it by actor id, so the order
    /// does not depend on dictionary layout.
    /// </summary>
    internal AbilityActorResourceSnapshot[] CaptureActorResource(
        ContentHandle resource)
    {
        var snapshots = new AbilityActorResourceSnapshot[_actors.Count];
        int index = 0;
        foreach (ActorState state in _actors.Values)
        {
            bool ownsResource = state.Resources.TryGetValue(
                resource, out int value);
            snapshots[index++] = new AbilityActorResourceSnapshot(
                state.Actor, state.Revision, state.Position,
                ownsResource, value);
        }
        // Sorting by actor gives callers a stable order to compare against.
        Array.Sort(snapshots, (left, right)
            => left.Actor.CompareTo(right.Actor));
        return snapshots;
    }

    /// <summary>
    /// A snapshot still matches only if both the ability revision and the position are unchanged;
    /// the resource value itself is not compared.
    /// </summary>
    internal bool MatchesActorResourceSnapshot(
        AbilityActorResourceSnapshot snapshot)
        => _actors.TryGetValue(snapshot.Actor, out ActorState state)
            && state.Revision == snapshot.Revision
            && state.Position == snapshot.Position;

    /// <summary>
    /// Builds a row for one actor; ownsResource is false and value 0 when the actor lacks the stat.
    /// </summary>
    internal bool TryReadActorResourceSnapshot(
        EntityId actor,
        ContentHandle resource,
        out AbilityActorResourceSnapshot snapshot)
    {
        if (!_actors.TryGetValue(actor, out ActorState state))
        {
            snapshot = default;
            return false;
        }
        bool ownsResource = state.Resources.TryGetValue(
            resource, out int value);
        snapshot = new AbilityActorResourceSnapshot(
            state.Actor, state.Revision, state.Position,
            ownsResource, value);
        return true;
    }

    public bool HasHeldMutationOwnership =>
        _mutations.HasHeldMutationOwnership;

    /// <summary>
    /// Takes a kernel reservation that blocks mutations until disposed. In bank mode it also
    /// requires a ready bank, the account's owner thread and open admission.
    /// </summary>
    public bool TryReserveMutations(out IDisposable reservation)
    {
        reservation = null;
        // In legacy mode the kernel decides alone.
        if (_actorBackingState != 0
            && (_actorBackingState != 2
                || !_actorBackingAccount.IsOwnerThread
                || !_actorBackingAccount.IsAdmissionOpen))
            return false;
        return _mutations.TryReserve(out reservation);
    }

    /// <summary>
    /// Disposable lease over a mutation reservation, bound to the thread that created it.
    /// TrySynchronizePosition accepts it to run a position sync under that reservation.
    /// </summary>
    public sealed class TemplatePoseLease : IDisposable
    {
        private AbilityAuthority _owner;
        private IDisposable _reservation;
        private readonly int _thread = Environment.CurrentManagedThreadId;

        internal TemplatePoseLease(
            AbilityAuthority owner, IDisposable reservation)
        {
            _owner = owner;
            _reservation = reservation;
        }

        /// <summary>
        /// The lease is usable only by its owner, on its creating thread, before disposal, and
        /// while the kernel still recognises the reservation.
        /// </summary>
        internal bool IsFor(AbilityAuthority owner)
            => _owner == owner
                && _thread == Environment.CurrentManagedThreadId
                && _reservation != null
                && owner._mutations.OwnsReservation(_reservation);

        internal IDisposable Token => _reservation;

        /// <summary>
        /// Dispose is idempotent on the owning thread but throws on any other thread, so a
        /// reservation cannot be released from elsewhere.
        /// </summary>
        public void Dispose()
        {
            if (_thread != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException(
                    "Template pose lease belongs to its root thread.");
            if (_reservation == null) return;
            _reservation.Dispose();
            _reservation = null;
            _owner = null;
        }
    }

    /// <summary>
    /// Wraps a mutation reservation in a lease; if the lease cannot be constructed the reservation
    /// is released before the exception propagates.
    /// </summary>
    public bool TryReserveTemplatePoseSync(out TemplatePoseLease lease)
    {
        lease = null;
        if (!TryReserveMutations(out IDisposable reservation)) return false;
        try
        {
            lease = new TemplatePoseLease(this, reservation);
            return true;
        }
        catch
        {
            reservation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Public zero-credit scope: it admits no version credits of its own, so the outer caller can
    /// group calls that draw on an enclosing budget or edit without cloning.
    /// </summary>
    public MutationScope EnterMutation()
        => BeginActorMutation(0);

    public readonly partial struct MutationScope : IDisposable
    {
        /// <summary>
        /// Kernel scope plus, in bank mode, the owning authority and the bank operation pair that
        /// EndActorMutation needs to unwind.
        /// </summary>
        private readonly StoreMutationReservation.MutationScope _scope;
        private readonly AbilityAuthority _owner;
        private readonly int _operation;
        private readonly ulong _generation;

        /// <summary>
        /// Legacy-mode scope: no owner and operation -1, so only the kernel scope is involved.
        /// </summary>
        internal MutationScope(
            StoreMutationReservation.MutationScope scope)
        {
            _scope = scope;
            _owner = null;
            _operation = -1;
            _generation = 0;
        }

        /// <summary>
        /// Bank-mode scope carrying the operation index and generation that BeginActorMutation
        /// admitted.
        /// </summary>
        internal MutationScope(
            StoreMutationReservation.MutationScope scope,
            AbilityAuthority owner,
            int operation,
            ulong generation)
        {
            _scope = scope;
            _owner = owner;
            _operation = operation;
            _generation = generation;
        }
    }

    internal ActiveWorldPackSet PackSet => _packSet;

    /// <summary>
    /// Public construction with no memory account; the result is neither construction-owned nor
    /// bank-backed.
    /// </summary>
    public AbilityAuthority(
        ActiveWorldPackSet packSet,
        IAbilityWorldQuery worldQuery = null,
        AbilityFormulaAuthority formulaAuthority = null)
        : this(packSet, worldQuery, formulaAuthority, null, default)
    {
    }

    /// <summary>
    /// All construction paths end here; account and ticket are default for the public constructor.
    /// </summary>
    private AbilityAuthority(
        ActiveWorldPackSet packSet,
        IAbilityWorldQuery worldQuery,
        AbilityFormulaAuthority formulaAuthority,
        CoreMemoryAccount account,
        CoreMemoryAccount.Reservation ticket)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        // A null world query falls back to a permissive shared instance.
        _worldQuery = worldQuery ?? PermissiveAbilityWorldQuery.Instance;
        _formulaAuthority = formulaAuthority;
        _constructionAccount = account;
        _constructionTicket = ticket;
    }
    public ulong CurrentTick => _currentTick;
    public int ActorCount => _actors.Count;

    /// <summary>
    /// Resolves a plan for either kind of invocation; null means unknown. Authored abilities must
    /// be active in the pack; formula invocations need a compiled formula whose source revision
    /// matches the invocation.
    /// </summary>
    public AbilityExecutionPlan GetExecutionPlan(AbilityInvocation invocation)
    {
        // The active-ability check runs first because the handle overload throws for inactive
        // abilities.
        if (invocation.IsAuthored)
            return _packSet.TryGetAbility(invocation.AuthoredAbility, out _)
                ? GetExecutionPlan(invocation.AuthoredAbility) : null;
        // A formula plan is rebuilt on every call; only authored plans are cached.
        if (_formulaAuthority != null
                && _formulaAuthority.TryGetCompiled(
                    invocation.FormulaId, out CompiledAbilityFormula compiled)
                && compiled.SourceRevision == invocation.FormulaRevision)
            return AbilityExecutionPlan.FromFormula(compiled);
        return null;
    }

    /// <summary>
    /// Returns the cached plan for an authored ability, building and caching it on first use.
    /// Inactive abilities throw ArgumentException instead of returning null.
    /// </summary>
    public AbilityExecutionPlan GetExecutionPlan(ContentHandle ability)
    {
        if (!_authoredPlans.TryGetValue(ability, out AbilityExecutionPlan plan))
        {
            if (!_packSet.TryGetAbility(ability, out ResolvedAbilityDefinition authored))
                throw new ArgumentException(
                    $"Ability '{ability}' is not active in the pack set.",
                    nameof(ability));
            plan = AbilityExecutionPlan.FromAuthored(authored);
            _authoredPlans[ability] = plan;
        }
        return plan;
    }

    /// <summary>
    /// Snapshots every actor in ascending actor id order.
    /// </summary>
    public IReadOnlyList<AbilityActorRuntimeSnapshot> CaptureActors()
    {
        var states = new ActorState[_actors.Count];
        int index = 0;
        foreach (ActorState state in _actors.Values) states[index++] = state;
        Array.Sort(states, (left, right) => left.Actor.CompareTo(right.Actor));
        var result = new AbilityActorRuntimeSnapshot[states.Length];
        for (int i = 0; i < states.Length; i++)
            result[i] = Snapshot(states[i]);
        return result;
    }

    /// <summary>
    /// Adds a new actor with default resources from every pack stat, optional in-bounds overrides
    /// and optional unlocked abilities. Returns a snapshot of the stored state; duplicates, invalid
    /// ids, non-finite positions and bad overrides throw.
    /// </summary>
    public AbilityActorRuntimeSnapshot RegisterActor(
        EntityId actor,
        AbilityVector position,
        IEnumerable<ContentHandle> unlockedAbilities = null,
        IEnumerable<AbilityResourceRuntimeState> resourceOverrides = null,
        uint revision = 0)
    {
        // One credit covers the single version this registration takes.
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
            throw new InvalidOperationException(
                "Ability runtime mutations are reserved.");
        if (!actor.IsValid)
            throw new ArgumentException("Ability actor must be valid.", nameof(actor));
        if (!position.IsFinite)
            throw new ArgumentException(
                "Ability actor position must be finite.", nameof(position));
        if (_actors.ContainsKey(actor))
            throw new InvalidOperationException(
                $"Ability actor '{actor}' is already registered.");

        // In bank mode this takes the version before validation; if a later check throws, the
        // version stays unpublished and Reclaim frees it once the operation ends.
        ActorState state = NewOwnedActor(actor, revision, position);
        Dictionary<ContentHandle, int> resources =
            CreateDefaultResources(state?.Resources);
        var overridden = new HashSet<ContentHandle>();
        if (resourceOverrides != null)
        {
            foreach (AbilityResourceRuntimeState item in resourceOverrides)
            {
                // Each resource may be overridden once; a repeat throws instead of the later value
                // silently winning.
                if (!overridden.Add(item.Resource))
                    throw new ArgumentException(
                        $"Resource '{item.Resource}' is overridden more than once.",
                        nameof(resourceOverrides));
                WorldStatDefinition definition = GetStat(item.Resource);
                if (item.Value < definition.Minimum || item.Value > definition.Maximum)
                    throw new ArgumentOutOfRangeException(
                        nameof(resourceOverrides),
                        $"Resource '{item.Resource}' is outside its authored bounds.");
                resources[item.Resource] = item.Value;
            }
        }

        // Unlocks are added to the pooled set in bank mode, or to a fresh set in legacy mode.
        HashSet<ContentHandle> unlocked =
            state?.UnlockedAbilities ?? new HashSet<ContentHandle>();
        if (unlockedAbilities != null)
            foreach (ContentHandle ability in unlockedAbilities)
            {
                if (!_packSet.TryGetAbility(ability, out _))
                    throw new ArgumentException(
                        $"Ability '{ability}' is not active.", nameof(unlockedAbilities));
                if (!unlocked.Add(ability))
                    throw new ArgumentException(
                        $"Ability '{ability}' is unlocked more than once.",
                        nameof(unlockedAbilities));
            }

        // The legacy state adopts the locally built collections; the bank version already holds
        // them.
        var replacement = state ?? new ActorState(
            actor, revision, position, resources, unlocked);
        var result = Snapshot(replacement);
        // Also enforces the directory capacity for a new actor before the Add below.
        var old = BeforeActorPublication(replacement);
        _actors.Add(actor, replacement);
        _actorBacking?.Publish(old, replacement);
        return result;
    }

    public bool TryGetActor(EntityId actor, out AbilityActorRuntimeSnapshot snapshot)
    {
        if (_actors.TryGetValue(actor, out ActorState state))
        {
            snapshot = Snapshot(state);
            return true;
        }
        snapshot = null;
        return false;
    }

    public bool TryGetActorModifiers(
        EntityId actor, out AbilityActorModifiers modifiers)
    {
        if (!_actors.TryGetValue(actor, out ActorState state))
        {
            modifiers = AbilityActorModifiers.Identity;
            return false;
        }
        modifiers = Modifiers(state);
        return true;
    }

    /// <summary>
    /// Rebuilds an actor from saved runtime state, validated against the authored pack relative to
    /// restoreTick. Unlike RegisterActor it replaces an existing entry instead of throwing.
    /// </summary>
    public AbilityActorRuntimeSnapshot RestoreActor(
        EntityId actor,
        AbilityVector position,
        IEnumerable<AbilityResourceRuntimeState> resources,
        IEnumerable<ContentHandle> unlockedAbilities,
        IEnumerable<AbilityCooldownRuntimeState> cooldowns,
        IEnumerable<AbilityStatusRuntimeState> statuses,
        uint revision,
        ulong restoreTick)
    {
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
            throw new InvalidOperationException(
                "Ability runtime mutations are reserved.");
        if (!actor.IsValid)
            throw new ArgumentException("Ability actor must be valid.", nameof(actor));
        if (!position.IsFinite)
            throw new ArgumentException(
                "Ability actor position must be finite.", nameof(position));

        // Taken before validation, as in RegisterActor; a throwing restore leaves an unpublished
        // version for Reclaim.
        ActorState restored = NewOwnedActor(
            actor, revision, position);
        Dictionary<ContentHandle, int> values =
            CreateDefaultResources(restored?.Resources);
        var seenResources = new HashSet<ContentHandle>();
        if (resources != null)
        {
            foreach (AbilityResourceRuntimeState resource in resources)
            {
                if (!seenResources.Add(resource.Resource))
                    throw new ArgumentException(
                        $"Resource '{resource.Resource}' is restored more than once.",
                        nameof(resources));
                WorldStatDefinition definition = GetStat(resource.Resource);
                if (resource.Value < definition.Minimum
                    || resource.Value > definition.Maximum)
                    throw new ArgumentOutOfRangeException(nameof(resources),
                        $"Resource '{resource.Resource}' is outside its authored bounds.");
                values[resource.Resource] = resource.Value;
            }
        }

        HashSet<ContentHandle> unlocked =
            restored?.UnlockedAbilities ?? new HashSet<ContentHandle>();
        if (unlockedAbilities != null)
            foreach (ContentHandle item in unlockedAbilities)
            {
                if (!_packSet.TryGetAbility(item, out _))
                    throw new ArgumentException(
                        $"Ability '{item}' is not active.", nameof(unlockedAbilities));
                if (!unlocked.Add(item))
                    throw new ArgumentException(
                        $"Ability '{item}' is unlocked more than once.",
                        nameof(unlockedAbilities));
            }

        var state = restored ?? new ActorState(
            actor, revision, position, values, unlocked);
        if (cooldowns != null)
        {
            foreach (AbilityCooldownRuntimeState cooldown in cooldowns)
            {
                if (!_packSet.TryGetAbility(cooldown.Ability, out ResolvedAbilityDefinition definition))
                    throw new ArgumentException(
                        $"Cooldown ability '{cooldown.Ability}' is not active.",
                        nameof(cooldowns));
                // A remaining cooldown can be at most cast duration plus cooldown duration,
                // because a cast's cooldown starts at its completion tick.
                ulong maximum = (ulong)definition.Cast.DurationTicks
                    + definition.Cooldown.DurationTicks;
                // A ready tick at or before restoreTick is refused, as is one further ahead than
                // that maximum; for example, restoreTick 100 with a cast of 10 and a cooldown of
                // 40 accepts ready ticks 101 through 150.
                if (cooldown.ReadyAtTick <= restoreTick
                    || cooldown.ReadyAtTick - restoreTick > maximum)
                    throw new ArgumentOutOfRangeException(nameof(cooldowns),
                        $"Cooldown '{cooldown.Ability}' has an invalid remaining duration.");
                if (!state.Cooldowns.TryAdd(cooldown.Ability, cooldown.ReadyAtTick))
                    throw new ArgumentException(
                        $"Cooldown '{cooldown.Ability}' is restored more than once.",
                        nameof(cooldowns));
            }
        }

        if (statuses != null)
        {
            foreach (AbilityStatusRuntimeState item in statuses)
            {
                if (!_packSet.TryGetStatusEffect(item.Status,
                        out ResolvedStatusEffectDefinition definition))
                    throw new ArgumentException(
                        $"Status '{item.Status}' is not active.", nameof(statuses));
                // Authored sources must name an active ability; formula sources need a live draft
                // owned by the status's source actor at the same formula revision.
                if (item.SourceInvocation.IsAuthored
                        ? !_packSet.TryGetAbility(
                            item.SourceAbility,
                            out ResolvedAbilityDefinition _)
                        : _formulaAuthority == null
                            || !_formulaAuthority.TryGetDraft(
                                item.SourceInvocation.FormulaId,
                                out EntityId owner,
                                out uint formulaRevision,
                                out _)
                            || owner != item.SourceActor
                            || formulaRevision
                                != item.SourceInvocation.FormulaRevision)
                    throw new ArgumentException(
                        $"Status source {(item.SourceInvocation.IsAuthored ? "ability" : "formula")} "
                        + $"'{(item.SourceInvocation.IsAuthored ? item.SourceAbility.ToString() : item.SourceInvocation.FormulaId.ToString())}'"
                        + " is not active for its owner.",
                        nameof(statuses));
                // Persistence must match the definition, stacks must not exceed the maximum, and
                // the remaining time must be positive and no longer than the authored duration.
                if (item.Persistence != definition.Persistence
                    || item.Stacks > definition.MaximumStacks
                    || item.ExpiresAtTick <= restoreTick
                    || item.ExpiresAtTick - restoreTick > definition.DurationTicks)
                    throw new ArgumentOutOfRangeException(nameof(statuses),
                        $"Status '{item.Status}' violates its authored runtime bounds.");
                var status = new StatusState(
                    item.Status, item.SourceInvocation, item.SourceActor,
                    item.Stacks, item.ExpiresAtTick, item.Persistence);
                if (!state.Statuses.TryAdd(item.Status, status))
                    throw new ArgumentException(
                        $"Status '{item.Status}' is restored more than once.",
                        nameof(statuses));
            }
        }

        var result = Snapshot(state);
        var old = BeforeActorPublication(state);
        _actors[actor] = state;
        _actorBacking?.Publish(old, state);
        return result;
    }

    /// <summary>
    /// Moves an actor if its revision matches, publishing a clone with the next revision. On a
    /// stale revision it returns false with a snapshot of the current state.
    /// </summary>
    public bool TrySetPosition(
        EntityId actor,
        uint expectedRevision,
        AbilityVector position,
        out AbilityActorRuntimeSnapshot snapshot)
    {
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            return false;
        }
        if (!position.IsFinite)
            throw new ArgumentException(
                "Ability actor position must be finite.", nameof(position));
        if (!_actors.TryGetValue(actor, out ActorState old)
                || old.Revision != expectedRevision)
        {
            snapshot = old == null ? null : Snapshot(old);
            return false;
        }
        ActorState next = CloneActorState(old);
        next.Position = position;
        // NextRevision throws at the maximum revision instead of wrapping.
        next.Revision = NextRevision(next.Revision);
        PublishActorState(next);
        snapshot = Snapshot(next);
        return true;
    }

    /// <summary>
    /// Unconditional position sync without a lease.
    /// </summary>
    public bool TrySynchronizePosition(
        EntityId actor,
        AbilityVector position,
        out AbilityActorRuntimeSnapshot snapshot)
        => TrySynchronizePositionCore(actor, position, null,
            out snapshot);

    public bool TrySynchronizePosition(
        EntityId actor,
        AbilityVector position,
        TemplatePoseLease lease,
        out AbilityActorRuntimeSnapshot snapshot)
        => TrySynchronizePositionCore(
            actor, position, lease, out snapshot);

    /// <summary>
    /// Overwrites the actor's position with no revision check and no revision bump, so
    /// revision-based staleness checks elsewhere do not see the move. With a lease, the scope runs
    /// under the lease's reservation.
    /// </summary>
    private bool TrySynchronizePositionCore(EntityId actor,
        AbilityVector position, TemplatePoseLease lease,
        out AbilityActorRuntimeSnapshot snapshot)
    {
        // A lease that fails IsFor yields an unentered scope, so the call returns false rather
        // than running outside the reservation.
        MutationScope scope = lease == null
            ? BeginActorMutation(1)
            : lease.IsFor(this)
                ? BeginActorMutation(1, lease.Token, true)
                : default;
        try
        {
            if (!scope.IsEntered)
            {
                snapshot = null;
                return false;
            }
            if (!position.IsFinite)
                throw new ArgumentException(
                    "Ability actor position must be finite.", nameof(position));
            if (!_actors.TryGetValue(actor, out ActorState old))
            {
                snapshot = null;
                return false;
            }
            // A clone is still published so the previous version is not edited in place.
            ActorState next = CloneActorState(old);
            next.Position = position;
            PublishActorState(next);
            snapshot = Snapshot(next);
            return true;
        }
        finally { scope.Dispose(); }
    }

    /// <summary>
    /// Unlocks an ability if the actor's revision matches. An already unlocked ability succeeds
    /// without cloning or bumping the revision.
    /// </summary>
    public bool TryUnlockAbility(
        EntityId actor,
        uint expectedRevision,
        ContentHandle ability,
        out AbilityActorRuntimeSnapshot snapshot)
    {
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            return false;
        }
        if (!_packSet.TryGetAbility(ability, out _))
            throw new ArgumentException(
                $"Ability '{ability}' is not active.", nameof(ability));
        if (!_actors.TryGetValue(actor, out ActorState old)
                || old.Revision != expectedRevision)
        {
            snapshot = old == null ? null : Snapshot(old);
            return false;
        }
        if (old.UnlockedAbilities.Contains(ability))
        {
            snapshot = Snapshot(old);
            return true;
        }
        ActorState next = CloneActorState(old);
        next.UnlockedAbilities.Add(ability);
        next.Revision = NextRevision(old.Revision);
        PublishActorState(next);
        snapshot = Snapshot(next);
        return true;
    }

    /// <summary>
    /// Sets one resource under a fresh one-credit scope; the actual work is in TrySetResourceCore.
    /// </summary>
    public bool TrySetResource(
        EntityId actor,
        uint expectedRevision,
        ContentHandle resource,
        int value,
        out AbilityActorRuntimeSnapshot snapshot)
    {
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            return false;
        }
        return TrySetResourceCore(
            actor, expectedRevision, resource, value, out snapshot);
    }

    /// <summary>
    /// Sets a resource to an exact in-bounds value without opening a scope, so callers inside an
    /// existing scope reuse its budget. Out-of-bounds values throw; an unchanged value succeeds
    /// with no new revision.
    /// </summary>
    private bool TrySetResourceCore(EntityId actor,
        uint expectedRevision,
        ContentHandle resource,
        int value,
        out AbilityActorRuntimeSnapshot snapshot)
    {
        WorldStatDefinition definition = GetStat(resource);
        if (value < definition.Minimum || value > definition.Maximum)
            throw new ArgumentOutOfRangeException(nameof(value));
        if (!_actors.TryGetValue(actor, out ActorState old)
                || old.Revision != expectedRevision)
        {
            snapshot = old == null ? null : Snapshot(old);
            return false;
        }
        // Indexing throws if the actor has no entry for this stat.
        if (old.Resources[resource] == value)
        {
            snapshot = Snapshot(old);
            return true;
        }
        ActorState next = CloneActorState(old);
        next.Resources[resource] = value;
        next.Revision = NextRevision(old.Revision);
        PublishActorState(next);
        snapshot = Snapshot(next);
        return true;
    }

    /// <summary>
    /// Damages one resource, applying the immunity policy and incoming-damage modifiers, floored at
    /// the stat's minimum, and reports how much was removed. Magnitudes of 0 or below throw.
    /// </summary>
    public bool TryApplyDirectDamage(
        EntityId target,
        uint expectedRevision,
        ContentHandle resource,
        int magnitude,
        out AbilityActorRuntimeSnapshot snapshot,
        out int actualDamage)
    {
        using var mutation = BeginActorMutation(1);
        if (!mutation.IsEntered)
        {
            snapshot = null;
            actualDamage = 0;
            return false;
        }
        if (magnitude <= 0)
            throw new ArgumentOutOfRangeException(nameof(magnitude));
        WorldStatDefinition definition = GetStat(resource);
        actualDamage = 0;
        if (!_actors.TryGetValue(target, out ActorState state)
                || state.Revision != expectedRevision)
        {
            snapshot = state == null ? null : Snapshot(state);
            return false;
        }
        int old = state.Resources[resource];
        int incoming = IsDamageImmune(target, resource)
            ? 0
            : ScaleMagnitude(
                magnitude, Modifiers(state).IncomingDamagePermille);
        // For example, 30 with minimum 0 and scaled incoming 12 gives 18, so actualDamage is 12.
        int value = (int)Math.Max(definition.Minimum, (long)old - incoming);
        // Legacy mode goes through the public TrySetResource, which opens its own scope; bank mode
        // calls the core directly so the version is charged to this call's credit.
        if (!(_actorBackingState == 0
                ? TrySetResource(target, expectedRevision, resource,
                    value, out snapshot)
                : TrySetResourceCore(target, expectedRevision,
                    resource, value, out snapshot))) return false;
        actualDamage = old - value;
        return true;
    }

    /// <summary>
    /// Advances time to serverTick, completing due casts first, then resolves the command at that
    /// tick; both results share one mutation scope with the advance credit budget.
    /// </summary>
    public AbilityAuthorityStep Execute(AbilityCommand command, ulong serverTick)
    {
        using var mutation = BeginActorMutation(ActorAdvanceCredits);
        if (!mutation.IsEntered)
            throw new InvalidOperationException(
                "Ability runtime mutations are reserved.");
        // Order matters: completing casts before the request frees an ActiveCast that would
        // otherwise reject the command as CastInProgress.
        IReadOnlyList<AbilityAuthorityDecision> advance = AdvanceInternal(serverTick);
        AbilityAuthorityDecision request = ExecuteRequest(command, serverTick);
        return new AbilityAuthorityStep(request, advance);
    }

    /// <summary>
    /// Resolves a committed SpawnProjectile event hitting one actor, after advancing time. Argument
    /// errors throw before time advances; content and target problems come back as rejected
    /// decisions.
    /// </summary>
    public AbilityAuthorityStep ExecuteProjectileImpact(
        AbilityEffectRuntimeEvent projectile,
        EntityId targetActor,
        uint expectedTargetRevision,
        ulong serverTick)
    {
        using var mutation = BeginActorMutation(ActorAdvanceCredits);
        if (!mutation.IsEntered)
            throw new InvalidOperationException(
                "Ability runtime mutations are reserved.");
        if (projectile == null)
            throw new ArgumentNullException(nameof(projectile));
        if (projectile.Family != AbilityEffectFamily.SpawnProjectile)
            throw new ArgumentException(
                "Only committed SpawnProjectile events can resolve an impact.",
                nameof(projectile));
        if (!targetActor.IsValid)
            throw new ArgumentException(
                "Projectile impact target must be valid.",
                nameof(targetActor));
        IReadOnlyList<AbilityAuthorityDecision> advance = AdvanceInternal(serverTick);
        AbilityAuthorityDecision decision = ExecuteProjectileImpactInternal(
            projectile, targetActor, expectedTargetRevision, serverTick);
        return new AbilityAuthorityStep(decision, advance);
    }

    /// <summary>
    /// Only advances time: expires statuses and completes due casts.
    /// </summary>
    public IReadOnlyList<AbilityAuthorityDecision> AdvanceTo(ulong serverTick)
    {
        using var mutation = BeginActorMutation(ActorAdvanceCredits);
        if (!mutation.IsEntered)
            throw new InvalidOperationException(
                "Ability runtime mutations are reserved.");
        return AdvanceInternal(serverTick);
    }

    /// <summary>
    /// Checks that the projectile event still matches current content, then stages its follow-up
    /// effects on the target and commits them atomically. Every failure returns a rejected Impact
    /// decision with no effect events.
    /// </summary>
    private AbilityAuthorityDecision ExecuteProjectileImpactInternal(
        AbilityEffectRuntimeEvent projectile,
        EntityId targetActor,
        uint expectedTargetRevision,
        ulong serverTick)
    {
        // A projectile whose source actor has left cannot resolve.
        if (!_actors.ContainsKey(projectile.SourceActor))
            return Decision(AbilityDecisionPhase.Impact,
                projectile.SourceActor, projectile.Invocation,
                AbilityResultStatus.UnknownActor, 0, serverTick,
                Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        AbilityInvocation invocation = projectile.Invocation;
        ResolvedAbilityDefinition ability = null;
        ResolvedAbilityEffectDefinition effect = null;
        if (invocation.IsAuthored)
        {
            if (!_packSet.TryGetAbility(projectile.Ability, out ability))
                return Decision(AbilityDecisionPhase.Impact,
                    projectile.SourceActor, projectile.Ability,
                    AbilityResultStatus.UnknownAbility, 0, serverTick,
                    Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
            // The event must match a SpawnProjectile effect of the same ability, field by field,
            // so an altered event cannot apply different child effects.
            if (!_packSet.TryGetAbilityEffect(projectile.Effect, out effect)
                    || !MatchesCommittedProjectile(projectile, ability, effect))
                return Decision(AbilityDecisionPhase.Impact,
                    projectile.SourceActor, projectile.Ability,
                    AbilityResultStatus.InvalidImpact, 0, serverTick,
                    Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        }
        else
        {
            // Formula projectiles carry no effect handle; bind all values.
            if (_formulaAuthority == null
                || !_formulaAuthority.TryGetCompiled(
                    invocation.FormulaId, out CompiledAbilityFormula compiled)
                || compiled.SourceRevision != invocation.FormulaRevision
                || !_formulaAuthority.TryGetDraft(
                    invocation.FormulaId, out EntityId owner,
                    out uint formulaRevision, out _)
                || owner != projectile.SourceActor
                || formulaRevision != invocation.FormulaRevision
                || projectile.FormulaOperationIndex
                    >= compiled.Operations.Count)
                return Decision(AbilityDecisionPhase.Impact,
                    projectile.SourceActor, invocation,
                    AbilityResultStatus.UnknownAbility, 0, serverTick,
                    Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
            // Safe to index because the guard above rejected an operation index outside the
            // compiled list.
            CompiledFormulaOperation operation =
                compiled.Operations[projectile.FormulaOperationIndex];
            // The same duration rule TryStageEffects used when the projectile was spawned, so a
            // valid event matches exactly.
            uint durationTicks = (uint)Math.Max(1,
                operation.LiteralValue > 0 ? operation.LiteralValue : 30);
            // Magnitude is recomputed with the same scaling as at spawn; for example, literal 5
            // must appear on the event as 5000.
            if (!TryGetFormulaRuntimeMagnitude(operation, out int magnitude)
                || !(operation.Opcode == FormulaOpcode.SpawnProjectile
                    && !projectile.Effect.IsValid
                    && projectile.Magnitude == magnitude
                    && projectile.Payload == operation.Payload
                    && projectile.DurationTicks == durationTicks
                    && projectile.ChildEffects.Count == 0))
                return Decision(AbilityDecisionPhase.Impact,
                    projectile.SourceActor, invocation,
                    AbilityResultStatus.InvalidImpact, 0, serverTick,
                    Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        }
        // The world query decides legality; formula invocations pass a default ability handle.
        if (!_actors.TryGetValue(targetActor, out ActorState targetState)
                || !_worldQuery.IsLegalEntityTarget(
                    projectile.SourceActor, targetActor,
                    invocation.IsAuthored
                        ? projectile.Ability
                        : default))
            return Decision(AbilityDecisionPhase.Impact,
                projectile.SourceActor, invocation,
                AbilityResultStatus.InvalidTarget, 0, serverTick,
                Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        // A stale target revision returns the target's current revision so the caller can retry
        // with it.
        if (targetState.Revision != expectedTargetRevision)
            return Decision(AbilityDecisionPhase.Impact,
                projectile.SourceActor, invocation,
                AbilityResultStatus.StaleTargetRevision,
                targetState.Revision, serverTick,
                Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        var resolved = ResolvedTarget.ForEntity(
            AbilityTarget.ForEntity(targetActor), targetState);
        var staged = new Dictionary<EntityId, ActorState>();
        var mutated = new HashSet<EntityId>();
        var events = new List<AbilityEffectRuntimeEvent>();
        // Authored impacts stage the projectile effect's child effects against the target.
        if (invocation.IsAuthored)
        {
            for (int i = 0; i < effect.ChildEffects.Count; i++)
                if (!TryStageEffect(
                        projectile.Invocation, ushort.MaxValue,
                        _packSet.GetAbilityEffect(effect.ChildEffects[i]),
                        projectile.SourceActor, resolved,
                        serverTick, staged, mutated, events,
                        out AbilityResultStatus rejection))
                    return Decision(AbilityDecisionPhase.Impact,
                        projectile.SourceActor, projectile.Ability, rejection,
                        targetState.Revision, serverTick,
                        Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        }
        else
        {
            CompiledAbilityFormula compiled =
                _formulaAuthority.TryGetCompiled(
                    invocation.FormulaId, out CompiledAbilityFormula body)
                        ? body
                        : throw new InvalidOperationException(
                            "Formula impact body disappeared.");
            // Formula impacts replay every operation that depends, directly or transitively, on
            // the projectile operation, skipping the projectile itself.
            for (int i = 0; i < compiled.Operations.Count; i++)
            {
                // Operations not fed by this projectile were already staged when the cast resolved
                // and must not be applied twice.
                if (i == projectile.FormulaOperationIndex
                    || !DependsOnOperation(
                        compiled.Operations, i,
                        projectile.FormulaOperationIndex)) continue;
                CompiledFormulaOperation operation =
                    compiled.Operations[i];
                AbilityEffectFamily family = MapFamily(operation.Opcode);
                if (family == AbilityEffectFamily.None
                    || family == AbilityEffectFamily.SpawnProjectile)
                    continue;
                // Dependent formula effects use the literal value directly as magnitude, with no
                // duration and no children.
                var operationEffect = new ResolvedAbilityEffectDefinition(
                    default, family, operation.LiteralValue,
                    operation.Payload, 0, 0, Array.Empty<ContentHandle>());
                if (!TryStageEffect(
                        invocation, (ushort)i,
                        operationEffect, projectile.SourceActor, resolved, serverTick,
                        staged, mutated, events,
                        out AbilityResultStatus rejection))
                    return Decision(AbilityDecisionPhase.Impact,
                        projectile.SourceActor, invocation, rejection,
                        targetState.Revision, serverTick,
                        Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
            }
        }
        // TryCommit refuses when any mutated actor is at the maximum revision, in which case
        // nothing is published.
        if (!TryCommit(staged, mutated))
            return Decision(AbilityDecisionPhase.Impact,
                projectile.SourceActor, invocation,
                AbilityResultStatus.Rejected,
                targetState.Revision, serverTick,
                Array.Empty<AbilityEffectRuntimeEvent>(), targetActor);
        return Decision(AbilityDecisionPhase.Impact, projectile.SourceActor,
            invocation, AbilityResultStatus.Accepted,
            _actors[targetActor].Revision, serverTick, events, targetActor);
    }

    /// <summary>
    /// Linear membership test over a handle list.
    /// </summary>
    private static bool ContainsHandle(
        IReadOnlyList<ContentHandle> handles,
        ContentHandle target)
    {
        for (int i = 0; i < handles.Count; i++)
            if (handles[i] == target) return true;
        return false;
    }

    /// <summary>
    /// True only if the event carries a direction target and every authored field of the projectile
    /// effect, including its ordered child effect list, matches the definition, and the effect
    /// belongs to this ability.
    /// </summary>
    private static bool MatchesCommittedProjectile(
        AbilityEffectRuntimeEvent projectile,
        ResolvedAbilityDefinition ability,
        ResolvedAbilityEffectDefinition definition)
    {
        if (definition.Family != AbilityEffectFamily.SpawnProjectile
            || !ContainsHandle(ability.Effects, definition.Handle)
            || projectile.Target.Mode != AbilityTargetMode.Direction
            || projectile.Magnitude != definition.Magnitude
            || projectile.DurationTicks != definition.DurationTicks
            || projectile.Payload != definition.Payload
            || projectile.RadiusMillimeters != definition.RadiusMillimeters
            || projectile.ChildEffects.Count
                != definition.ChildEffects.Count)
            return false;
        for (int i = 0; i < definition.ChildEffects.Count; i++)
            if (projectile.ChildEffects[i] != definition.ChildEffects[i])
                return false;
        return true;
    }

    /// <summary>
    /// Validates and resolves one command at serverTick. Instant abilities stage costs, cooldown
    /// and effects and commit them together; timed casts commit only costs, cooldown and a pending
    /// cast, leaving effects to CompleteCast.
    /// </summary>
    private AbilityAuthorityDecision ExecuteRequest(AbilityCommand command, ulong serverTick)
    {
        if (!command.IsCurrentSchema)
            return Reject(command, AbilityResultStatus.UnsupportedSchema, serverTick, 0);
        if (!_actors.TryGetValue(command.Actor, out ActorState actor))
            return Reject(command, AbilityResultStatus.UnknownActor, serverTick, 0);
        // A null plan covers both inactive authored abilities and formulas without a matching
        // compiled revision.
        AbilityExecutionPlan plan = GetExecutionPlan(command.Invocation);
        if (plan == null)
            return Reject(command, AbilityResultStatus.UnknownAbility, serverTick, 0);
        ResolvedAbilityDefinition ability = null;
        // Formula casts are allowed only for the draft's owner at the invocation's formula
        // revision.
        if (!command.Invocation.IsAuthored)
        {
            if (_formulaAuthority == null
                || !_formulaAuthority.TryGetDraft(
                    command.Invocation.FormulaId,
                    out EntityId credentialOwner,
                    out uint credentialRevision,
                    out _)
                || credentialOwner != command.Actor
                || credentialRevision != command.Invocation.FormulaRevision)
                return Reject(
                    command, AbilityResultStatus.UnknownAbility,
                    serverTick, 0);
        }
        if (command.Invocation.IsAuthored)
        {
            _packSet.TryGetAbility(command.Ability, out ability);
            if (!actor.UnlockedAbilities.Contains(command.Ability))
                return Reject(command, AbilityResultStatus.AbilityLocked, serverTick, actor.Revision);
            // A ready tick equal to serverTick counts as ready.
            if (actor.Cooldowns.TryGetValue(command.Ability, out ulong readyAt) && readyAt > serverTick)
                return Reject(command, AbilityResultStatus.CooldownActive, serverTick, TargetRevision(command.Actor, command.Target));
        }
        else if (_formulaAuthority != null
                 && _formulaAuthority.IsOnCooldown(
                    command.Invocation.FormulaId, serverTick,
                    out ulong readyAt))
            return Reject(command, AbilityResultStatus.CooldownActive, serverTick,
                TargetRevision(command.Actor, command.Target));
        // The actor revision check comes after lock and cooldown checks, so those rejections are
        // reported even for a stale revision.
        if (actor.Revision != command.ExpectedActorAbilityRevision)
            return Reject(command, AbilityResultStatus.StaleActorRevision, serverTick, TargetRevision(command.Actor, command.Target));
        if (actor.ActiveCast != null)
            return Reject(command, AbilityResultStatus.CastInProgress, serverTick, TargetRevision(command.Actor, command.Target));
        // On failure the rejection carries whatever revision the partial resolution recorded, 0
        // for default.
        if (!TryResolveTarget(command.Actor, command.Target,
                plan.Targeting, command.Ability,
                out ResolvedTarget target, out AbilityResultStatus rejection))
            return Reject(command, rejection, serverTick, target.Revision);
        if (target.Revision != command.ExpectedTargetRevision)
            return Reject(command, AbilityResultStatus.StaleTargetRevision, serverTick, target.Revision);

        var staged = new Dictionary<EntityId, ActorState>();
        var mutated = new HashSet<EntityId>();
        var events = new List<AbilityEffectRuntimeEvent>();
        // Effects are staged even for timed casts, so a cast whose effects would fail now is
        // rejected before any cost is paid.
        if (!TryStageEffects(plan, command.Actor, target, serverTick,
                staged, mutated, events, out rejection))
            return Reject(command, rejection, serverTick, target.Revision);

        // Timed cast path: the dry-run staging above only validated the effects.
        if (plan.Cast.DurationTicks != 0)
        {
            // Discards staged effect clones so only the cost charge below is committed; in bank
            // mode the discarded clones stay unpublished until Reclaim.
            staged.Clear(); mutated.Clear(); events.Clear();
            if (!TryChargeCosts(plan.Costs, command.Actor, staged, mutated))
                return Reject(command, AbilityResultStatus.InsufficientResource, serverTick, target.Revision);
            ActorState next = GetStaged(command.Actor, staged);
            // Cooldown counts from completion; for example, tick 100 with a cast of 20 and a
            // cooldown of 50 completes at 120 and is ready at 170.
            ulong completionTick = AddTicks(serverTick, plan.Cast.DurationTicks);
            ulong cooldownTick = AddTicks(
                completionTick, plan.Cooldown.DurationTicks);
            uint nextRevision = NextRevision(next.Revision);
            // When the caster targets itself, the pending cast must later see the revision this
            // prepare commit produces, not the pre-cast one.
            uint pendingTargetRevision = target.Entity == command.Actor
                ? nextRevision : target.Revision;
            next.ActiveCast = new PendingCast(ability, plan, command.Target,
                serverTick, completionTick, pendingTargetRevision);
            // Authored cooldowns are stored on the actor; formula cooldowns go to the formula
            // authority after publication below.
            if (cooldownTick > serverTick && command.Invocation.IsAuthored)
                next.Cooldowns[command.Ability] = cooldownTick;
            next.Revision = nextRevision;
            PublishActorState(next);
            // Reserve formula cooldown only for a committed cast, never
            // for Draft or failed preparation attempts.
            if (!command.Invocation.IsAuthored
                    && cooldownTick > serverTick
                    && _formulaAuthority != null)
                _formulaAuthority.SetCooldown(
                    command.Invocation.FormulaId, cooldownTick);
            // Once the cast commits its invoker's ability revision advances
            // even when that actor is not the effect target.
            uint decisionRevision = target.Entity == command.Actor
                ? nextRevision : target.Revision;
            return Decision(AbilityDecisionPhase.Prepare, command.Actor, command.Invocation,
                AbilityResultStatus.Accepted, decisionRevision, serverTick, Array.Empty<AbilityEffectRuntimeEvent>(), target.Entity);
        }

        // Instant path: costs are charged on the same staged clone as the effects, so both commit
        // or neither does.
        if (!TryChargeCosts(plan.Costs, command.Actor, staged, mutated))
            return Reject(command, AbilityResultStatus.InsufficientResource, serverTick, target.Revision);
        ActorState actorState = GetStaged(command.Actor, staged);
        // Formula cooldowns are held back until after a successful commit.
        ulong cooldownReference = 0;
        if (plan.Cooldown.DurationTicks != 0)
        {
            ulong readyAt = AddTicks(
                serverTick, plan.Cooldown.DurationTicks);
            if (command.Invocation.IsAuthored)
                actorState.Cooldowns[command.Ability] = readyAt;
            else if (_formulaAuthority != null)
                cooldownReference = readyAt;
        }
        // The caster is always marked mutated so its revision advances even for a free instant
        // ability with no self effects.
        mutated.Add(command.Actor);
        if (!TryCommit(staged, mutated))
            return Reject(command, AbilityResultStatus.Rejected, serverTick, target.Revision);
        // A reference equal to serverTick, which happens with a zero cooldown, sets nothing.
        if (cooldownReference > serverTick && _formulaAuthority != null)
            _formulaAuthority.SetCooldown(
                command.Invocation.FormulaId, cooldownReference);
        return Decision(AbilityDecisionPhase.Prepare, command.Actor, command.Invocation, AbilityResultStatus.Accepted,
            CurrentTargetRevision(target), serverTick, events, target.Entity);
    }

    /// <summary>
    /// Moves the authority clock to serverTick, expires statuses, then completes every cast due at
    /// or before that tick, in ascending actor id order. Moving backwards throws.
    /// </summary>
    private IReadOnlyList<AbilityAuthorityDecision> AdvanceInternal(ulong serverTick)
    {
        // An equal tick is allowed and simply completes anything still due.
        if (serverTick < _currentTick)
            throw new ArgumentOutOfRangeException(nameof(serverTick),
                "Ability authority ticks cannot move backwards.");
        _currentTick = serverTick;
        // Statuses expire before casts complete, so completing effects see modifiers from statuses
        // still active at this tick.
        ExpireStatuses(serverTick);

        var due = new List<EntityId>();
        foreach (ActorState state in _actors.Values)
            if (state.ActiveCast != null && state.ActiveCast.Runtime.CompletesAtTick <= serverTick)
                due.Add(state.Actor);
        // Sorting makes completion order independent of dictionary enumeration order.
        due.Sort();
        var completions = new AbilityAuthorityDecision[due.Count];
        for (int i = 0; i < due.Count; i++)
            completions[i] = CompleteCast(due[i], serverTick);
        return Array.AsReadOnly(completions);
    }

    /// <summary>
    /// Resolves a due cast: rechecks a formula's credentials, re-resolves the target and requires
    /// the revision recorded at prepare time, then stages and commits the effects while clearing
    /// the pending cast.
    /// </summary>
    private AbilityAuthorityDecision CompleteCast(EntityId actorId, ulong serverTick)
    {
        ActorState actor = _actors[actorId];
        PendingCast pending = actor.ActiveCast;
        ResolvedAbilityDefinition ability = pending.Ability;
        AbilityExecutionPlan plan = pending.Plan;
        // A formula changed or withdrawn since the cast started fails the cast without effects.
        if (!plan.Invocation.IsAuthored)
        {
            if (_formulaAuthority == null
                || !_formulaAuthority.TryGetCompiled(
                    plan.Invocation.FormulaId,
                    out CompiledAbilityFormula credential)
                || credential.SourceRevision
                    != plan.Invocation.FormulaRevision
                || !_formulaAuthority.TryGetDraft(
                    plan.Invocation.FormulaId,
                    out EntityId owner,
                    out uint draftRevision,
                    out _)
                || owner != actorId
                || draftRevision != plan.Invocation.FormulaRevision)
                return FinishFailedCast(
                    actor, pending,
                    AbilityResultStatus.UnknownAbility, 0,
                    serverTick, EntityId.Invalid);
        }
        // Any change to the target since prepare, including the caster's own later commits when it
        // targets itself, makes the cast fail.
        if (!TryResolveTarget(actorId, pending.Runtime.Target,
                plan.Targeting,
                ability?.Handle ?? default,
                out ResolvedTarget target, out AbilityResultStatus rejection)
            || target.Revision != pending.ExpectedTargetRevision)
        {
            // Resolution succeeded but the revision differed, which is reported as a stale target
            // rather than as Accepted.
            AbilityResultStatus status = rejection == AbilityResultStatus.Accepted
                ? AbilityResultStatus.StaleTargetRevision : rejection;
            return FinishFailedCast(actor, pending, status, target.Revision, serverTick, target.Entity);
        }
        var staged = new Dictionary<EntityId, ActorState>();
        var mutated = new HashSet<EntityId>();
        var events = new List<AbilityEffectRuntimeEvent>();
        // The invoker's costs and cooldown were already committed atomically.
        // Here only effects and the active-cast slot can change.
        if (!TryStageEffects(plan, actorId, target, serverTick, staged,
                mutated, events, out rejection))
            return FinishFailedCast(actor, pending, rejection,
                target.Revision, serverTick, target.Entity);
        // Clearing the cast on the staged clone keeps the clear atomic with the effects.
        GetStaged(actorId, staged).ActiveCast = null;
        mutated.Add(actorId);
        if (!TryCommit(staged, mutated))
            return FinishFailedCast(actor, pending, AbilityResultStatus.Rejected,
                target.Revision, serverTick, target.Entity);
        return Decision(AbilityDecisionPhase.Resolve, actorId, plan.Invocation,
            AbilityResultStatus.Accepted, CurrentTargetRevision(target), serverTick, events, target.Entity);
    }

    /// <summary>
    /// Ends a cast without effects: the pending cast is cleared and the caster's revision advances,
    /// so costs already paid stay spent.
    /// </summary>
    private AbilityAuthorityDecision FinishFailedCast(
        ActorState actor,
        PendingCast pending,
        AbilityResultStatus status,
        uint targetRevision,
        ulong serverTick,
        EntityId targetEntity)
    {
        ActorState next = CloneActorState(actor);
        next.ActiveCast = null;
        next.Revision = NextRevision(next.Revision);
        PublishActorState(next);
        return Decision(AbilityDecisionPhase.Resolve, actor.Actor,
            pending.Plan.Invocation, status, targetRevision, serverTick,
            Array.Empty<AbilityEffectRuntimeEvent>(), targetEntity);
    }

    /// <summary>
    /// Stages every effect of a plan against one resolved target, stopping at the first rejection.
    /// Callers discard staged clones when this fails.
    /// </summary>
    private bool TryStageEffects(
        AbilityExecutionPlan plan,
        EntityId sourceActor,
        ResolvedTarget target,
        ulong serverTick,
        Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated,
        List<AbilityEffectRuntimeEvent> events,
        out AbilityResultStatus rejection)
    {
        if (plan.Invocation.IsAuthored)
        {
            if (!_packSet.TryGetAbility(
                    plan.Invocation.AuthoredAbility,
                    out ResolvedAbilityDefinition ability))
            {
                rejection = AbilityResultStatus.UnknownAbility;
                return false;
            }
            for (int i = 0; i < ability.Effects.Count; i++)
                if (!TryStageEffect(plan.Invocation, ushort.MaxValue,
                        _packSet.GetAbilityEffect(ability.Effects[i]), sourceActor, target,
                        serverTick, staged, mutated, events, out rejection))
                    return false;
        }
        else
        {
            // Formula operations are staged in index order, skipping opcodes with no effect
            // family.
            for (int i = 0; i < plan.Operations.Count; i++)
            {
                CompiledFormulaOperation operation = plan.Operations[i];
                AbilityEffectFamily family = MapFamily(operation.Opcode);
                if (family == AbilityEffectFamily.None) continue;
                // Operations that depend on a projectile are replayed by
                // its impact, not staged with the cast.
                if (family != AbilityEffectFamily.SpawnProjectile
                    && DependsOnAnyProjectile(plan.Operations, i))
                    continue;
                if (!TryGetFormulaRuntimeMagnitude(
                        operation, out int magnitude))
                {
                    rejection = AbilityResultStatus.UnsupportedEffect;
                    return false;
                }
                // Projectile duration is the literal when positive, otherwise 30, and at least 1.
                uint duration = family == AbilityEffectFamily.SpawnProjectile
                    ? (uint)Math.Max(1,
                        operation.LiteralValue > 0
                            ? operation.LiteralValue : 30)
                    : 0;
                var effect = new ResolvedAbilityEffectDefinition(
                    default, family, magnitude, operation.Payload,
                    duration, 0, Array.Empty<ContentHandle>());
                if (!TryStageEffect(
                        plan.Invocation, (ushort)i, effect, sourceActor,
                        target, serverTick, staged, mutated, events,
                        out rejection)) return false;
            }
        }
        rejection = AbilityResultStatus.Accepted;
        return true;
    }

    /// <summary>
    /// Translates formula opcodes to effect families; anything unmapped becomes None and is skipped
    /// by callers.
    /// </summary>
    private static AbilityEffectFamily MapFamily(FormulaOpcode opcode)
    {
        switch (opcode)
        {
            case FormulaOpcode.DealDamage:
                return AbilityEffectFamily.Damage;
            case FormulaOpcode.HealActor:
                return AbilityEffectFamily.Heal;
            case FormulaOpcode.ApplyStatus:
                return AbilityEffectFamily.ApplyStatus;
            case FormulaOpcode.Teleport:
                return AbilityEffectFamily.Teleport;
            case FormulaOpcode.SpawnProjectile:
                return AbilityEffectFamily.SpawnProjectile;
            case FormulaOpcode.AreaOfEffect:
                return AbilityEffectFamily.AreaOfEffect;
            default:
                return AbilityEffectFamily.None;
        }
    }

    /// <summary>
    /// Returns the runtime magnitude of a formula operation: the literal for most opcodes, the
    /// literal times 1000 for projectiles. Non-positive projectile literals are refused.
    /// </summary>
    private static bool TryGetFormulaRuntimeMagnitude(
        CompiledFormulaOperation operation,
        out int magnitude)
    {
        magnitude = operation.LiteralValue;
        if (operation.Opcode != FormulaOpcode.SpawnProjectile)
            return true;
        // Formula projectile literals are scaled by 1000; the bound keeps
        // the scaled value within int range.
        if (operation.LiteralValue <= 0
                || operation.LiteralValue > 2147483)
            return false;
        magnitude = operation.LiteralValue * 1000;
        return true;
    }

    /// <summary>
    /// True if the operation feeds, directly or through other operations, from any SpawnProjectile
    /// operation.
    /// </summary>
    private static bool DependsOnAnyProjectile(
        IReadOnlyList<CompiledFormulaOperation> operations,
        int operationIndex)
    {
        for (int i = 0; i < operations.Count; i++)
        {
            CompiledFormulaOperation operation = operations[i];
            if (operation.Opcode == FormulaOpcode.SpawnProjectile
                    && DependsOnOperation(operations, operationIndex, i))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Depth-first walk over InputOperationIndices starting at operationIndex, looking for
    /// dependencyIndex. For example, if operation 2 reads 1 and 1 reads 0, then asking whether 2
    /// depends on 0 returns true. Out-of-range indices on entry return false.
    /// </summary>
    private static bool DependsOnOperation(
        IReadOnlyList<CompiledFormulaOperation> operations,
        int operationIndex,
        int dependencyIndex)
    {
        if (operationIndex < 0 || operationIndex >= operations.Count
            || dependencyIndex < 0 || dependencyIndex >= operations.Count)
            return false;
        var seen = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(operationIndex);
        while (stack.Count != 0)
        {
            int candidate = stack.Pop();
            // The seen set stops cycles in the input graph from looping forever.
            if (!seen.Add(candidate)) continue;
            IReadOnlyList<ushort> inputs = operations[candidate]
                .InputOperationIndices ?? Array.Empty<ushort>();
            for (int i = 0; i < inputs.Count; i++)
            {
                int input = inputs[i];
                if (input == dependencyIndex) return true;
                if (input >= 0 && input < operations.Count)
                    stack.Push(input);
            }
        }
        return false;
    }

    /// <summary>
    /// Dispatches one effect by family to the matching stager or event emitter; unknown families
    /// reject as UnsupportedEffect.
    /// </summary>
    private bool TryStageEffect(
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        ResolvedAbilityEffectDefinition effect,
        EntityId sourceActor,
        ResolvedTarget target,
        ulong serverTick,
        Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated,
        List<AbilityEffectRuntimeEvent> events,
        out AbilityResultStatus rejection)
    {
        switch (effect.Family)
        {
            // Damage passes a negated magnitude, but TryStageStat recomputes it with modifiers and
            // immunity.
            case AbilityEffectFamily.Damage:
                return TryStageStat(
                    effect, invocation, formulaOperationIndex,
                    sourceActor, target, -effect.Magnitude,
                    serverTick, staged, mutated, events, out rejection);
            case AbilityEffectFamily.Heal:
            case AbilityEffectFamily.ResourceDelta:
                return TryStageStat(
                    effect, invocation, formulaOperationIndex,
                    sourceActor, target, effect.Magnitude,
                    serverTick, staged, mutated, events, out rejection);
            case AbilityEffectFamily.ApplyStatus:
                return TryStageStatus(
                    effect, invocation, formulaOperationIndex,
                    sourceActor, target, serverTick,
                    staged, mutated, events, out rejection);
            // Spawning a projectile only emits an event; its consequences are applied later
            // through ExecuteProjectileImpact.
            case AbilityEffectFamily.SpawnProjectile:
                events.Add(Event(
                    invocation,
                    formulaOperationIndex, effect, sourceActor, target,
                    EntityId.Invalid, serverTick));
                rejection = AbilityResultStatus.Accepted;
                return true;
            case AbilityEffectFamily.AreaOfEffect:
                return TryStageArea(
                    invocation, formulaOperationIndex,
                    effect, sourceActor, target, serverTick,
                    staged, mutated, events, out rejection);
            // Teleport moves the targeted entity, or the caster for direction targets;
            // position-only targets are rejected. Only an event is emitted and no position changes
            // here.
            case AbilityEffectFamily.Teleport:
                EntityId teleported = target.Entity.IsValid
                    ? target.Entity
                    : target.Target.Mode == AbilityTargetMode.Direction
                        ? sourceActor : EntityId.Invalid;
                if (!teleported.IsValid)
                {
                    rejection = AbilityResultStatus.InvalidTarget;
                    return false;
                }
                events.Add(Event(
                    invocation,
                    formulaOperationIndex, effect, sourceActor, target,
                    teleported, serverTick));
                rejection = AbilityResultStatus.Accepted;
                return true;
            default:
                rejection = AbilityResultStatus.UnsupportedEffect;
                return false;
        }
    }

    /// <summary>
    /// Applies a signed delta to one stat on the staged clone of the target, clamped to the stat's
    /// bounds, and records an event. Only a real value change marks the actor mutated.
    /// </summary>
    private bool TryStageStat(
        ResolvedAbilityEffectDefinition effect,
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        EntityId sourceActor,
        ResolvedTarget target,
        int delta,
        ulong serverTick,
        Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated,
        List<AbilityEffectRuntimeEvent> events,
        out AbilityResultStatus rejection)
    {
        // Stat effects need a registered entity target; positional targets are rejected.
        if (!target.Entity.IsValid || !_actors.ContainsKey(target.Entity))
        {
            rejection = AbilityResultStatus.InvalidTarget;
            return false;
        }
        WorldStatDefinition definition = GetStat(effect.Payload);
        ActorState actor = GetStaged(target.Entity, staged);
        if (effect.Family == AbilityEffectFamily.Damage)
        {
            // An immune target still produces an event, with magnitude and duration 0, so
            // observers see the hit without a change.
            if (IsDamageImmune(target.Entity, effect.Payload))
            {
                events.Add(Event(
                    invocation,
                    formulaOperationIndex, effect, sourceActor, target,
                    target.Entity, serverTick, 0, 0));
                rejection = AbilityResultStatus.Accepted;
                return true;
            }
            // Incoming-damage modifiers scale only damage; heals and
            // resource deltas apply their authored magnitude.
            delta = -ScaleMagnitude(
                effect.Magnitude, Modifiers(actor).IncomingDamagePermille);
        }
        int old = actor.Resources[effect.Payload];
        long next = (long)old + delta;
        // The sum is computed in long then clamped; for example, 95 plus 10 with a maximum of 100
        // stores 100.
        int value = next < definition.Minimum ? definition.Minimum : next > definition.Maximum ? definition.Maximum : (int)next;
        if (value != old)
        {
            actor.Resources[effect.Payload] = value;
            mutated.Add(target.Entity);
        }
        events.Add(Event(invocation, formulaOperationIndex, effect,
            sourceActor, target, target.Entity, serverTick));
        rejection = AbilityResultStatus.Accepted;
        return true;
    }

    /// <summary>
    /// Adds or updates one status on the staged target according to the status's stacking policy;
    /// the expiry is serverTick plus the effect's duration, or the authored duration when the
    /// effect gives 0.
    /// </summary>
    private bool TryStageStatus(
        ResolvedAbilityEffectDefinition effect,
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        EntityId sourceActor,
        ResolvedTarget target,
        ulong serverTick,
        Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated,
        List<AbilityEffectRuntimeEvent> events,
        out AbilityResultStatus rejection)
    {
        if (!target.Entity.IsValid || !_actors.ContainsKey(target.Entity)
            || effect.Magnitude <= 0)
        {
            rejection = AbilityResultStatus.InvalidTarget;
            return false;
        }
        ResolvedStatusEffectDefinition definition = _packSet.GetStatusEffect(effect.Payload);
        // A zero effect duration means use the status definition's own duration.
        uint durationTicks = effect.DurationTicks == 0
            ? definition.DurationTicks
            : effect.DurationTicks;
        ulong expiresAt = AddTicks(serverTick, durationTicks);
        ActorState actor = GetStaged(target.Entity, staged);
        if (actor.Statuses.TryGetValue(effect.Payload, out StatusState current))
        {
            switch (definition.Stacking)
            {
                // Refresh keeps the existing stack count but takes the new source and expiry.
                case StatusStackingPolicy.Refresh:
                    current = new StatusState(
                        effect.Payload, invocation, sourceActor,
                        current.Stacks, expiresAt,
                        definition.Persistence);
                    break;
                // Stacks add and cap at the maximum; for example, 3 existing plus 2 with a maximum
                // of 4 gives 4.
                case StatusStackingPolicy.Accumulate:
                    int stacks = current.Stacks + effect.Magnitude;
                    byte accumulated = (byte)Math.Min(
                        definition.MaximumStacks, stacks);
                    current = new StatusState(
                        effect.Payload, invocation, sourceActor,
                        accumulated, expiresAt, definition.Persistence);
                    break;
                // ReplacePayload discards the old instance entirely.
                case StatusStackingPolicy.ReplacePayload:
                    current = NewStatus(
                        effect, invocation, sourceActor, definition, expiresAt);
                    break;
                // Never refuses reapplication, which rejects the whole staging.
                case StatusStackingPolicy.Never:
                    rejection = AbilityResultStatus.Rejected;
                    return false;
                default:
                    rejection = AbilityResultStatus.UnsupportedEffect;
                    return false;
            }
            actor.Statuses[effect.Payload] = current;
        }
        else actor.Statuses.Add(effect.Payload,
            NewStatus(effect, invocation, sourceActor, definition, expiresAt));
        mutated.Add(target.Entity);
        events.Add(Event(
            invocation, formulaOperationIndex, effect, sourceActor, target,
            target.Entity, serverTick, durationTicks));
        rejection = AbilityResultStatus.Accepted;
        return true;
    }

    /// <summary>
    /// Applies child effects to up to Magnitude legal actors within the radius of the target
    /// position, taken in ascending actor id order after the area event itself.
    /// </summary>
    private bool TryStageArea(
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        ResolvedAbilityEffectDefinition effect,
        EntityId sourceActor,
        ResolvedTarget target,
        ulong serverTick,
        Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated,
        List<AbilityEffectRuntimeEvent> events,
        out AbilityResultStatus rejection)
    {
        if (effect.Magnitude <= 0 || effect.RadiusMillimeters == 0)
        {
            rejection = AbilityResultStatus.UnsupportedEffect;
            return false;
        }
        // Emit the committed area first. Resource/status child deltas follow
        // in stable actor order, making the event sequence deterministic.
        events.Add(Event(
            invocation, formulaOperationIndex, effect, sourceActor, target,
            EntityId.Invalid, serverTick));
        // The radius is stored in millimetres while positions are in metres; 2500 mm compares
        // against a squared distance of 6.25.
        double radiusMeters = effect.RadiusMillimeters / 1000.0;
        double radiusSquared = radiusMeters * radiusMeters;
        var actors = new List<EntityId>();
        // Candidates include the caster if it lies in the radius and the world query allows it.
        foreach (ActorState candidate in _actors.Values)
            if (DistanceSquared(candidate.Position, target.Position) <= radiusSquared
                    && _worldQuery.IsLegalEntityTarget(
                        sourceActor, candidate.Actor, invocation.AuthoredAbility))
                actors.Add(candidate.Actor);
        // Sorting before truncation makes the selected subset stable when more actors qualify than
        // Magnitude allows.
        actors.Sort();
        // Magnitude caps the number of actors hit; the non-positive branch cannot be reached here
        // after the check at the top.
        int count = effect.Magnitude <= 0
            ? 0
            : Math.Min(effect.Magnitude, actors.Count);
        for (int i = 0; i < count; i++)
        {
            ActorState state = _actors[actors[i]];
            var child = ResolvedTarget.ForEntity(AbilityTarget.ForEntity(state.Actor), state);
            for (int j = 0; j < effect.ChildEffects.Count; j++)
                if (!TryStageEffect(
                        invocation, formulaOperationIndex,
                        _packSet.GetAbilityEffect(effect.ChildEffects[j]), sourceActor, child, serverTick, staged, mutated, events,
                        out rejection)) return false;
        }
        rejection = AbilityResultStatus.Accepted;
        return true;
    }

    /// <summary>
    /// Deducts each cost from the actor's staged clone, failing if any would drop below its stat's
    /// minimum. A failure leaves partial deductions on the clone, which callers discard by not
    /// committing.
    /// </summary>
    private bool TryChargeCosts(IReadOnlyList<ResolvedAbilityCostDefinition> costs,
        EntityId actor, Dictionary<EntityId, ActorState> staged, HashSet<EntityId> mutated)
    {
        ActorState state = GetStaged(actor, staged);
        for (int i = 0; i < costs.Count; i++)
        {
            ResolvedAbilityCostDefinition cost = costs[i];
            WorldStatDefinition definition = GetStat(cost.Resource);
            // The subtraction is in long so large costs cannot wrap before the minimum check.
            long next = (long)state.Resources[cost.Resource] - cost.Amount;
            if (next < definition.Minimum) return false;
            state.Resources[cost.Resource] = (int)next;
        }
        // A plan with no costs does not mark the actor mutated here.
        if (costs.Count != 0) mutated.Add(actor);
        return true;
    }

    /// <summary>
    /// Turns a requested target into a position, entity and revision, then applies range and
    /// line-of-sight rules. The requested mode must equal the plan's targeting mode.
    /// </summary>
    private bool TryResolveTarget(
        EntityId sourceActor,
        AbilityTarget target,
        AbilityTargetingDefinition targeting,
        ContentHandle abilityHandle,
        out ResolvedTarget resolved,
        out AbilityResultStatus rejection)
    {
        resolved = default;
        // The source actor must exist for every mode, since range and direction use its position.
        if (target.Mode != targeting.Mode || !_actors.TryGetValue(sourceActor, out ActorState sourceState))
        {
            rejection = AbilityResultStatus.InvalidTarget;
            return false;
        }
        switch (target.Mode)
        {
            case AbilityTargetMode.Self:
                resolved = ResolvedTarget.ForEntity(target, sourceState);
                break;
            case AbilityTargetMode.Entity:
                if (!_actors.TryGetValue(target.Entity, out ActorState targetState) || (abilityHandle.IsValid && !_worldQuery.IsLegalEntityTarget(sourceActor, target.Entity, abilityHandle)))
                {
                    rejection = AbilityResultStatus.InvalidTarget;
                    return false;
                }
                resolved = ResolvedTarget.ForEntity(target, targetState);
                break;
            case AbilityTargetMode.Position:
                resolved = new ResolvedTarget(
                    target, EntityId.Invalid, target.Vector, 0);
                break;
            // Direction resolves to the point at maximum range along the normalized vector; for
            // example, source (0,0,0), direction (3,4,0) and 10000 mm range give (6,8,0).
            case AbilityTargetMode.Direction:
                AbilityVector direction = target.Vector;
                double length = Math.Sqrt(DistanceSquared(new AbilityVector(0, 0, 0), direction));
                if (length <= 0)
                {
                    rejection = AbilityResultStatus.InvalidTarget;
                    return false;
                }
                // A zero-length direction was rejected above, so the division by length is
                // defined.
                double range = targeting.MaximumRangeMillimeters / 1000.0;
                resolved = new ResolvedTarget(target, EntityId.Invalid,
                    new AbilityVector(sourceState.Position.X + direction.X / length * range,
                        sourceState.Position.Y + direction.Y / length * range,
                        sourceState.Position.Z + direction.Z / length * range), 0);
                break;
            case AbilityTargetMode.Voxel:
                if (!_worldQuery.TryResolveVoxel(target.Voxel, out AbilityVector voxelPosition, out uint voxelRevision) || !voxelPosition.IsFinite)
                {
                    rejection = AbilityResultStatus.InvalidTarget;
                    return false;
                }
                resolved = new ResolvedTarget(target, EntityId.Invalid, voxelPosition, voxelRevision);
                break;
            default:
                rejection = AbilityResultStatus.InvalidTarget;
                return false;
        }
        // Self targets skip both range and line-of-sight checks.
        if (targeting.Mode != AbilityTargetMode.Self)
        {
            double range = targeting.MaximumRangeMillimeters / 1000.0;
            // Direction targets were placed at exactly maximum range, so only the other modes are
            // range-checked.
            if (targeting.Mode != AbilityTargetMode.Direction
                && DistanceSquared(sourceState.Position, resolved.Position) > range * range)
            {
                rejection = AbilityResultStatus.OutOfRange;
                return false;
            }
            if (targeting.RequiresLineOfSight
                && !_worldQuery.HasLineOfSight(sourceActor,
                    sourceState.Position, target, resolved.Position))
            {
                rejection = AbilityResultStatus.LineOfSightBlocked;
                return false;
            }
        }
        rejection = AbilityResultStatus.Accepted;
        return true;
    }

    /// <summary>
    /// Removes every status expiring at or before serverTick, visiting actors in ascending id order
    /// and publishing one clone per affected actor with a single revision bump.
    /// </summary>
    private void ExpireStatuses(ulong serverTick)
    {
        var ids = new EntityId[_actors.Count];
        // Ids are copied first because PublishActorState replaces directory entries during the
        // loop.
        _actors.Keys.CopyTo(ids, 0);
        Array.Sort(ids);
        for (int i = 0; i < ids.Length; i++)
        {
            ActorState actor = _actors[ids[i]];
            List<ContentHandle> expired = null;
            foreach (KeyValuePair<ContentHandle, StatusState> status in actor.Statuses)
                if (status.Value.ExpiresAtTick <= serverTick)
                    (expired ?? (expired = new List<ContentHandle>())).Add(status.Key);
            if (expired != null)
            {
                expired.Sort();
                ActorState next = CloneActorState(actor);
                for (int j = 0; j < expired.Count; j++)
                    next.Statuses.Remove(expired[j]);
                // NextRevision throws at the maximum revision, aborting the advance partway
                // through.
                next.Revision = NextRevision(next.Revision);
                PublishActorState(next);
            }
        }
    }

    /// <summary>
    /// Publishes every staged clone, first bumping the revision of each mutated actor. It refuses
    /// as a whole, before changing anything, if any mutated actor is already at the maximum
    /// revision.
    /// </summary>
    private bool TryCommit(Dictionary<EntityId, ActorState> staged,
        HashSet<EntityId> mutated)
    {
        // The overflow check covers all actors before any revision changes, keeping the commit
        // all-or-nothing.
        foreach (EntityId actor in mutated)
            if (staged[actor].Revision == uint.MaxValue) return false;
        var order = new EntityId[mutated.Count];
        mutated.CopyTo(order, 0);
        Array.Sort(order);
        // Revisions rise in ascending id order; each mutated actor gains exactly one, however many
        // effects touched it.
        for (int i = 0; i < order.Length; i++) staged[order[i]].Revision++;
        // Unmutated staged clones are published too, at their unchanged revision.
        foreach (KeyValuePair<EntityId, ActorState> state in staged)
        {
            PublishActorState(state.Value);
        }
        return true;
    }

    /// <summary>
    /// Folds every active status's damage and movement modifiers, scaled by its stacks, starting
    /// from the identity and in ascending status handle order so the result does not depend on
    /// dictionary order.
    /// </summary>
    private AbilityActorModifiers Modifiers(ActorState state)
    {
        AbilityActorModifiers result = AbilityActorModifiers.Identity;
        if (state.Statuses.Count == 0) return result;
        var statuses = new StatusState[state.Statuses.Count];
        int index = 0;
        foreach (var item in state.Statuses) statuses[index++] = item.Value;
        Array.Sort(statuses, (left, right)
            => left.Status.CompareTo(right.Status));
        for (int i = 0; i < statuses.Length; i++)
        {
            StatusState status = statuses[i];
            var definition = _packSet.GetStatusEffect(status.Status);
            result = result.Compose(
                definition.IncomingDamagePermille,
                definition.MovementSpeedPermille, status.Stacks);
        }
        return result;
    }

    /// <summary>
    /// Scales a magnitude by a per-mille factor, rounding up and capping at int.MaxValue; for
    /// example, 7 at 500 per mille gives (3500+999)/1000 = 4. A non-positive magnitude or factor
    /// yields 0, so a 0 per mille modifier makes damage 0.
    /// </summary>
    private static int ScaleMagnitude(int magnitude, int permille)
    {
        if (magnitude <= 0 || permille <= 0) return 0;
        return checked((int)Math.Min(int.MaxValue,
            ((long)magnitude * permille + 999) / 1000));
    }

    /// <summary>
    /// Builds a rejected Prepare decision with no effects; the target entity is reported only for
    /// entity-mode commands.
    /// </summary>
    private AbilityAuthorityDecision Reject(
        AbilityCommand command,
        AbilityResultStatus status,
        ulong serverTick,
        uint targetRevision)
    {
        return Decision(AbilityDecisionPhase.Prepare, command.Actor,
            command.Invocation, status, targetRevision, serverTick,
            Array.Empty<AbilityEffectRuntimeEvent>(),
            command.Target.Mode == AbilityTargetMode.Entity
                ? command.Target.Entity : EntityId.Invalid);
    }

    /// <summary>
    /// Packages a result with the current actor and target revisions and snapshots, looked up at
    /// the moment the decision is built, so accepted decisions show post-commit state.
    /// </summary>
    private AbilityAuthorityDecision Decision(
        AbilityDecisionPhase phase,
        EntityId actor,
        AbilityInvocation invocation,
        AbilityResultStatus status,
        uint targetRevision,
        ulong serverTick,
        IEnumerable<AbilityEffectRuntimeEvent> effects,
        EntityId targetEntity)
    {
        _actors.TryGetValue(actor, out ActorState actorState);
        _actors.TryGetValue(targetEntity, out ActorState targetState);
        // The actor revision is 0 when the actor is unknown; the targetRevision argument is passed
        // through unchanged.
        var result = new AbilityResult(2,
            status, actor, invocation, actorState == null ? 0 : actorState.Revision,
            targetRevision, serverTick);
        return new AbilityAuthorityDecision(phase, result,
            actorState == null ? null : Snapshot(actorState),
            targetState == null ? null : Snapshot(targetState), effects);
    }
    /// <summary>
    /// Overload for authored abilities that wraps the handle in an authored invocation.
    /// </summary>
    private AbilityAuthorityDecision Decision(
        AbilityDecisionPhase phase,
        EntityId actor,
        ContentHandle ability,
        AbilityResultStatus status,
        uint targetRevision,
        ulong serverTick,
        IEnumerable<AbilityEffectRuntimeEvent> effects,
        EntityId targetEntity)
        => Decision(
            phase, actor, AbilityInvocation.Authored(ability), status,
            targetRevision, serverTick, effects, targetEntity);

    /// <summary>
    /// Builds the runtime event for one applied effect, letting callers override the duration and
    /// magnitude that would otherwise come from the effect definition.
    /// </summary>
    private AbilityEffectRuntimeEvent Event(
        AbilityInvocation invocation,
        ushort formulaOperationIndex,
        ResolvedAbilityEffectDefinition effect,
        EntityId sourceActor,
        ResolvedTarget target,
        EntityId affectedEntity,
        ulong serverTick,
        uint durationOverride = 0,
        int? magnitudeOverride = null)
    {
        // A zero duration override keeps the effect's own duration.
        return new AbilityEffectRuntimeEvent(
            invocation,
            formulaOperationIndex,
            effect.Handle, effect.Family, sourceActor, target.Target,
            affectedEntity, effect.Payload,
            magnitudeOverride ?? effect.Magnitude,
            durationOverride == 0
                ? effect.DurationTicks : durationOverride,
            effect.RadiusMillimeters, serverTick, effect.ChildEffects);
    }

    /// <summary>
    /// Adds every stat of every active pack at its initial value, into the given map or a new one.
    /// Dictionary.Add throws if two packs resolve to the same handle or the map is not empty.
    /// </summary>
    private Dictionary<ContentHandle, int> CreateDefaultResources(
        Dictionary<ContentHandle, int> destination = null)
    {
        var result = destination ?? new Dictionary<ContentHandle, int>();
        for (int pack = 0; pack < _packSet.Definitions.Count; pack++)
        {
            IReadOnlyList<WorldStatDefinition> stats = _packSet.Definitions[pack].Stats;
            for (int stat = 0; stat < stats.Count; stat++)
                result.Add(_packSet.Content.Resolve(stats[stat].Key), stats[stat].InitialValue);
        }
        return result;
    }

    /// <summary>
    /// Resolves a handle to its stat definition, throwing if the handle declares anything other
    /// than a stat.
    /// </summary>
    private WorldStatDefinition GetStat(ContentHandle handle)
    {
        ContentDeclaration reference = _packSet.Content.GetDeclaration(handle);
        if (reference.Kind != ContentKind.Stat)
            throw new InvalidOperationException($"Content handle '{handle}' is not a stat.");
        return _packSet.GetStat(reference.Key);
    }

    /// <summary>
    /// Returns the staged clone for an actor, cloning the published state on first touch, so all
    /// effects within one staging see and extend the same copy. In bank mode each first touch
    /// spends one credit.
    /// </summary>
    private ActorState GetStaged(EntityId actor, Dictionary<EntityId, ActorState> staged)
    {
        if (!staged.TryGetValue(actor, out ActorState copy))
        {
            copy = CloneActorState(_actors[actor]);
            staged.Add(actor, copy);
        }
        return copy;
    }

    /// <summary>
    /// Best-effort revision for rejection messages: the caster's or target entity's ability
    /// revision, the voxel revision, or 0 when none applies.
    /// </summary>
    private uint TargetRevision(EntityId sourceActor, AbilityTarget target)
    {
        if (target.Mode == AbilityTargetMode.Self
            && _actors.TryGetValue(sourceActor, out ActorState self))
            return self.Revision;
        if (target.Mode == AbilityTargetMode.Entity
            && _actors.TryGetValue(target.Entity, out ActorState entity))
            return entity.Revision;
        if (target.Mode == AbilityTargetMode.Voxel
            && _worldQuery.TryResolveVoxel(target.Voxel,
                out _, out uint voxelRevision))
            return voxelRevision;
        return 0;
    }

    /// <summary>
    /// After a commit, an entity target's revision is read fresh from the directory; non-entity
    /// targets keep their resolved revision.
    /// </summary>
    private uint CurrentTargetRevision(ResolvedTarget target)
    {
        return target.Entity.IsValid
            && _actors.TryGetValue(target.Entity, out ActorState state)
            ? state.Revision : target.Revision;
    }

    /// <summary>
    /// Converts an actor state into an immutable snapshot with cooldowns, statuses, resources and
    /// unlocked abilities each sorted by handle, so equal states produce equal snapshots regardless
    /// of insertion order.
    /// </summary>
    private AbilityActorRuntimeSnapshot Snapshot(ActorState state)
    {
        AbilityCooldownRuntimeState[] cooldowns;
        if (state.Cooldowns.Count == 0) cooldowns = Array.Empty<AbilityCooldownRuntimeState>();
        else
        {
            ContentHandle[] handles = new ContentHandle[state.Cooldowns.Count];
            state.Cooldowns.Keys.CopyTo(handles, 0);
            Array.Sort(handles);
            cooldowns = new AbilityCooldownRuntimeState[handles.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                ContentHandle handle = handles[i];
                cooldowns[i] = new AbilityCooldownRuntimeState(
                    handle, state.Cooldowns[handle]);
            }
        }
        AbilityStatusRuntimeState[] statuses;
        if (state.Statuses.Count == 0) statuses = Array.Empty<AbilityStatusRuntimeState>();
        else
        {
            StatusState[] values = new StatusState[state.Statuses.Count];
            int index = 0;
            foreach (var status in state.Statuses) values[index++] = status.Value;
            Array.Sort(values, (left, right) =>
                left.Status.CompareTo(right.Status));
            statuses = new AbilityStatusRuntimeState[values.Length];
            for (int i = 0; i < values.Length; i++)
                statuses[i] = values[i].ToRuntime();
        }
        // The active cast is included as its runtime state, or null when there is none.
        var runtime = new AbilityRuntimeState(
            2,
            state.Actor, state.Revision,
            state.ActiveCast == null
                ? (AbilityCastRuntimeState?)null
                : state.ActiveCast.Runtime,
            cooldowns, statuses);
        AbilityResourceRuntimeState[] resources;
        if (state.Resources.Count == 0)
            resources = Array.Empty<AbilityResourceRuntimeState>();
        else
        {
            ContentHandle[] handles = new ContentHandle[state.Resources.Count];
            state.Resources.Keys.CopyTo(handles, 0);
            Array.Sort(handles);
            resources = new AbilityResourceRuntimeState[handles.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                ContentHandle handle = handles[i];
                resources[i] = new AbilityResourceRuntimeState(
                    handle, state.Resources[handle]);
            }
        }
        ContentHandle[] unlocked;
        if (state.UnlockedAbilities.Count == 0) unlocked = Array.Empty<ContentHandle>();
        else
        {
            unlocked = new ContentHandle[state.UnlockedAbilities.Count];
            state.UnlockedAbilities.CopyTo(unlocked);
            Array.Sort(unlocked);
        }
        return new AbilityActorRuntimeSnapshot(runtime, state.Position, resources, unlocked);
    }

    /// <summary>
    /// Creates a status with stacks equal to the effect magnitude capped at the definition's
    /// maximum.
    /// </summary>
    private static StatusState NewStatus(
        ResolvedAbilityEffectDefinition effect,
        AbilityInvocation invocation,
        EntityId sourceActor,
        ResolvedStatusEffectDefinition definition,
        ulong expiresAt)
    {
        // The cast to byte follows the cap, so it only truncates if MaximumStacks itself exceeds
        // 255.
        byte initialStacks = (byte)Math.Min(
            definition.MaximumStacks, effect.Magnitude);
        return new StatusState(effect.Payload, invocation, sourceActor,
            initialStacks, expiresAt, definition.Persistence);
    }

    /// <summary>
    /// Squared Euclidean distance, compared against squared ranges to avoid a square root.
    /// </summary>
    private static double DistanceSquared(AbilityVector left, AbilityVector right)
    {
        double dx = left.X - right.X;
        double dy = left.Y - right.Y;
        double dz = left.Z - right.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Revisions never wrap; reaching uint.MaxValue makes further revision-bumping changes throw.
    /// </summary>
    private static uint NextRevision(uint revision)
    {
        if (revision == uint.MaxValue)
            throw new InvalidOperationException("Ability actor revision overflowed.");
        return revision + 1;
    }

    /// <summary>
    /// Rejects durations that would push a tick past ulong.MaxValue; for example, tick
    /// ulong.MaxValue-5 plus 10 throws instead of wrapping.
    /// </summary>
    private static ulong AddTicks(ulong tick, uint duration)
    {
        if (ulong.MaxValue - tick < duration)
            throw new InvalidOperationException("Ability tick overflowed.");
        return tick + duration;
    }
}
