/*
 * Two server-side authorities live here: one tracks gathering nodes and turns gather requests into
 * stock depletion, item rewards and mastery evidence, and the other resolves hitscan shots into
 * ammunition use and direct damage. Gathering nodes are indexed both by id and by voxel address,
 * and every write path goes through EnterMutation so callers outside can hold the store still
 * while publishing. TryGather runs its checks in a fixed order and prepares the inventory grant
 * before it changes any node. AdvanceTime later refills depleted nodes on their respawn timers.
 * The hitscan authority checks the shot against inventory and actor snapshots, asks the world for
 * origin and trace, re-checks that nothing moved, and then commits ammunition and damage.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Authoritative gathering transaction processor.
/// Enforces explicit reservation, regional depletion, tool tier gate, and deterministic respawn.
/// Content-bound: resolves node and item metadata from the immutable pack set.
/// </summary>
public sealed class GatheringAuthority
{
    /// <summary>
    /// Set only while Load enumerates its input; while true, EnterMutation hands out a default
    /// scope instead of entering _mutations and TryBeginMutation reports false.
    /// </summary>
    private bool _loading;
    private readonly ActiveWorldPackSet _pack;
    /// <summary>
    /// Kept in step with _nodesByAddress: each node's Address maps back to its id. Not readonly
    /// because Load swaps in whole new dictionaries.
    /// </summary>
    private Dictionary<GatheringNodeId, GatheringNodeState> _nodesById;
    private Dictionary<VoxelAddress, GatheringNodeId> _nodesByAddress;
    private readonly MasteryEvidenceIdAllocator _evidenceIds;
    /// <summary>
    /// Intent tickets already accepted, per actor; ticket 0 opts out of duplicate detection.
    /// Nothing in this class removes entries, so the set grows with each distinct accepted ticket.
    /// </summary>
    private readonly HashSet<(EntityId Actor, ulong Ticket)> _processedTickets = new();
    /// <summary>
    /// Optional. When null, TryGather skips the deposit step and only reports the yield stack in
    /// its result.
    /// </summary>
    private readonly InventoryStore? _inventories;
    private readonly StoreMutationReservation _mutations = new();

    /// <summary>
    /// The pack and the evidence allocator are required, while inventories may be left null, which
    /// disables reward deposits.
    /// </summary>
    public GatheringAuthority(ActiveWorldPackSet pack, MasteryEvidenceIdAllocator evidenceIds, InventoryStore? inventories = null)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _nodesById = new();
        _nodesByAddress = new();
        _evidenceIds = evidenceIds ?? throw new ArgumentNullException(nameof(evidenceIds));
        _inventories = inventories;
    }

    /// <summary>
    /// A live view over the current id map; after Load swaps the maps, a collection obtained
    /// earlier still refers to the replaced dictionary.
    /// </summary>
    public IReadOnlyCollection<GatheringNodeState> ActiveNodes => _nodesById.Values;
    internal ActiveWorldPackSet Pack => _pack;
    /// <summary>
    /// Same live view as ActiveNodes but typed as the concrete ValueCollection; it has the same
    /// staleness after Load.
    /// </summary>
    internal Dictionary<GatheringNodeId, GatheringNodeState>.ValueCollection OwnedNodes => _nodesById.Values;

    /// <summary>
    /// Compares by reference, so an equal but distinct pack or store is not considered bound.
    /// </summary>
    public bool IsBoundTo(ActiveWorldPackSet pack, InventoryStore inventories) =>
        ReferenceEquals(_pack, pack) && ReferenceEquals(_inventories, inventories);

    /// <summary>
    /// Delegates straight to the reservation helper and, unlike TryBeginMutation, does not look at
    /// _loading.
    /// </summary>
    public bool TryReserveMutations(out IDisposable? reservation) => _mutations.TryReserve(out reservation);
    public bool TryBeginMutation(out IDisposable? admission)
    {
        admission = null;
        // Refuses while Load is enumerating, even if the reservation helper would admit the
        // caller.
        return !_loading && _mutations.TryBeginMutation(out admission);
    }
    private StoreMutationReservation.MutationScope EnterMutation() =>
        _loading ? default : _mutations.EnterMutation();

    /// <summary>
    /// Adds or replaces a node. A negative initialStock means full, and larger values are clamped:
    /// with MaxStock 5, -1 gives 5, 8 gives 5 and 3 gives 3. Throws if mutations are reserved, the
    /// id is invalid, the definition is unknown to the pack, or another id holds the address.
    /// </summary>
    public GatheringNodeState RegisterNode(GatheringNodeId id, ContentHandle definitionHandle, VoxelAddress address, int initialStock = -1, EntityId owner = default, uint reservationExpiryTick = 0)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Gathering mutations are reserved.");
        if (!id.IsValid)
            throw new ArgumentException("Node ID must be valid.", nameof(id));

        if (!_pack.TryGetGatheringNode(definitionHandle, out var def))
            throw new ArgumentException($"Unknown gathering node definition {definitionHandle}.", nameof(definitionHandle));

        // The same id may re-register at its own address; only a different occupant is a conflict.
        if (_nodesByAddress.TryGetValue(address, out var occupant) && occupant != id)
            throw new ArgumentException($"Gathering node address {address} is already registered to {occupant}.", nameof(address));

        int stock = initialStock < 0 ? def.MaxStock : Math.Min(initialStock, def.MaxStock);
        var state = new GatheringNodeState(id, definitionHandle, address, stock, def.MaxStock, 0, owner, reservationExpiryTick);
        bool replacing = _nodesById.TryGetValue(id, out var old);
        // Capacity is grown, with checked counts, before any write, so a growth failure cannot
        // leave one map updated and the other not.
        _nodesById.EnsureCapacity(checked(_nodesById.Count + (replacing ? 0 : 1)));
        _nodesByAddress.EnsureCapacity(checked(_nodesByAddress.Count + (_nodesByAddress.ContainsKey(address) ? 0 : 1)));
        // When an existing id moves to a new address, its old address entry is dropped, but only
        // if that entry still points at this id.
        if (replacing && !old!.Address.Equals(address) &&
            _nodesByAddress.TryGetValue(old.Address, out var oldOccupant) && oldOccupant == id)
            _nodesByAddress.Remove(old.Address);
        _nodesById[id] = state;
        _nodesByAddress[address] = id;
        return state;
    }

    public bool TryGetNode(GatheringNodeId id, out GatheringNodeState? state) => _nodesById.TryGetValue(id, out state);

    /// <summary>
    /// Resolves in two steps, address to id and then id to state; both must succeed.
    /// </summary>
    public bool TryGetNodeAt(VoxelAddress address, out GatheringNodeState? state)
    {
        if (_nodesByAddress.TryGetValue(address, out var id))
            return _nodesById.TryGetValue(id, out state);
        state = null;
        return false;
    }

    /// <summary>
    /// Replaces every node at once. The input is validated for nulls, duplicate ids and duplicate
    /// addresses into fresh maps, so a throw part way leaves the current maps untouched. Stock,
    /// definitions and _processedTickets are not changed or checked here.
    /// </summary>
    public void Load(IEnumerable<GatheringNodeState> states)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Gathering mutations are reserved.");
        if (states is null) throw new ArgumentNullException(nameof(states));
        var next = new Dictionary<GatheringNodeId, GatheringNodeState>();
        var addresses = new Dictionary<VoxelAddress, GatheringNodeId>();
        // Set only after this call has entered its own mutation scope, so it blocks reentrant
        // mutations made while states is being enumerated.
        _loading = true;
        try
        {
            foreach (var state in states)
            {
                if (state is null) throw new ArgumentException("States cannot contain null entries.", nameof(states));
                if (!next.TryAdd(state.Id, state))
                    throw new ArgumentException($"Duplicate gathering node ID {state.Id}.", nameof(states));
                if (!addresses.TryAdd(state.Address, state.Id))
                    throw new ArgumentException($"Duplicate gathering node address {state.Address}.", nameof(states));
            }
            _nodesById = next;
            _nodesByAddress = addresses;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Grants or extends a timed claim. The current claimant may renew its own claim; anyone may
    /// take a node whose claim is no longer active at currentTick. Example: tick 100 with duration
    /// 20 stores expiry 120.
    /// </summary>
    public bool TryReserveNode(EntityId claimant, GatheringNodeId nodeId, uint currentTick, uint durationTicks)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered) return false;
        if (!claimant.IsValid || !_nodesById.TryGetValue(nodeId, out var state)) return false;

        if (state.IsReserved(currentTick) && state.ClaimedOwner != claimant)
            return false;

        // Checked addition: an expiry past uint.MaxValue throws OverflowException out of this
        // method instead of returning false.
        uint expiry = checked(currentTick + durationTicks);
        var updated = state.WithReservation(claimant, expiry);
        _nodesById[nodeId] = updated;
        return true;
    }

    /// <summary>
    /// Only the entity recorded as ClaimedOwner can clear the claim, whether or not it has expired;
    /// clearing stores EntityId.Invalid with expiry 0.
    /// </summary>
    public bool TryReleaseReservation(EntityId claimant, GatheringNodeId nodeId)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered) return false;
        if (!claimant.IsValid || !_nodesById.TryGetValue(nodeId, out var state)) return false;
        if (state.ClaimedOwner != claimant) return false;

        var updated = state.WithReservation(EntityId.Invalid, 0);
        _nodesById[nodeId] = updated;
        return true;
    }

    /// <summary>
    /// Validates the request in a fixed order and returns the first failure. Nothing is written
    /// until the reward grant is prepared and every checked computation has passed. Only an
    /// accepted gather records intentTicket, so a rejected ticket can be retried.
    /// </summary>
    public GatheringTransactionResult TryGather(
        EntityId actor,
        GatheringNodeId nodeId,
        float actorDistance,
        uint currentTick,
        ContentHandle equippedTool = default,
        int actorToolTier = 0,
        uint expectedInventoryRevision = 0,
        ushort maximumStack = 99,
        ulong intentTicket = 0)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered)
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.MutationReserved, "Gathering mutations are reserved; retry after publication.");
        if (!actor.IsValid)
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.Rejected, "Actor must be valid.");
        // The ticket is keyed per actor, so two actors may use the same ticket number.
        if (intentTicket != 0 && _processedTickets.Contains((actor, intentTicket)))
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.Duplicate, "Duplicate gathering intent ticket.");

        // 1. Resolve node instance
        if (!_nodesById.TryGetValue(nodeId, out var state))
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.NotFound, "Gathering node not found.");

        // 2. Resolve definition metadata from pack set
        if (!_pack.TryGetGatheringNode(state.Definition, out var def))
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.Rejected, "Gathering node definition missing.");

        // 3. Check exclusive reservation
        if (state.IsReserved(currentTick) && state.ClaimedOwner != actor)
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.Reserved, "Gathering node is reserved by another actor.", state);

        // 3.5. Check interaction range
        if (float.IsNaN(actorDistance) || float.IsInfinity(actorDistance) || actorDistance < 0 || actorDistance > def.MaxInteractionDistance)
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.OutOfRange, "Actor is out of range.", state);

        // 4. Check tool requirements
        if (def.RequiredTool.IsValid)
        {
            // When a tool is required it must be exactly that item, and only then is the tier
            // compared. Without a required tool, actorToolTier still decides quality below.
            if (!equippedTool.IsValid || equippedTool != def.RequiredTool)
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.MissingTool, "Required tool is not equipped.", state);
            if (actorToolTier < def.RequiredToolTier)
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.InsufficientToolTier, "Tool tier is insufficient.", state);
        }

        // 5. Check depletion
        if (state.CurrentStock <= 0)
            return GatheringTransactionResult.Reject(GatheringTransactionStatus.Depleted, "Node is depleted of regional stock.", state);

        // 6. Calculate quality and yield based on actor tool tier
        GatheringQuality quality;
        int yield;
        ushort intensity;
        // Thresholds are checked from highest to lowest. Example with MinimumYield 2 and
        // MaximumYield 6: Masterwork gives 6, High gives min(6, 2 + max(1, 2)) = 4 and Normal
        // gives 2. With min and max both 3, High gives min(3, 4) = 3.
        if (actorToolTier >= def.QualityThresholdMasterwork)
        {
            quality = GatheringQuality.Masterwork;
            yield = def.MaximumYield;
            intensity = 1000;
        }
        else if (actorToolTier >= def.QualityThresholdHigh)
        {
            quality = GatheringQuality.High;
            yield = Math.Min(def.MaximumYield, def.MinimumYield + Math.Max(1, (def.MaximumYield - def.MinimumYield) / 2));
            intensity = 600;
        }
        else
        {
            quality = GatheringQuality.Normal;
            yield = def.MinimumYield;
            intensity = 200;
        }

        // 7. Prepare an exact inventory disposition before committing node depletion.
        InventoryStore.PreparedRewardGrant? preparedGrant = null;
        // The outer try exists so that the prepared grant is disposed on every exit, including
        // early rejections and exceptions.
        try
        {
            var evidence = default(MasteryEvidence);
            ItemStack yieldStack;
            GatheringNodeState updatedState;
            try
            {
                // The checked ushort cast throws for a yield below 0 or above 65535; the catch
                // below turns that into a rejection.
                yieldStack = new ItemStack(def.YieldItem, checked((ushort)yield));
                // Each gather removes one stock unit regardless of yield. The respawn timer starts
                // only when stock reaches zero and otherwise keeps its existing value. Example:
                // stock 1 at tick 500 with a 300-tick respawn becomes stock 0 with next respawn
                // 800.
                int stockAfter = state.CurrentStock - 1;
                uint nextRespawn = stockAfter == 0 ? checked(currentTick + def.RespawnDurationTicks) : state.NextRespawnTick;
                updatedState = state.WithStock(stockAfter, nextRespawn);

                // The deposit is checked against the expected inventory revision. A reserved
                // inventory is reported as MutationReserved without the node state; any other
                // failure is reported as InventoryFull along with the error.
                if (_inventories is not null && !_inventories.TryPrepareRewardGrant(
                        actor, new[] { new InventoryStore.RewardGrant(def.YieldItem, yield, maximumStack) },
                        out preparedGrant, out var depositError, expectedInventoryRevision))
                    return depositError == InventoryMutationError.MutationReserved
                        ? GatheringTransactionResult.Reject(GatheringTransactionStatus.MutationReserved, "Inventory mutations are reserved; retry after publication.")
                        : GatheringTransactionResult.Reject(GatheringTransactionStatus.InventoryFull, $"Inventory deposit failed: {depositError}", state);

                // The evidence id is HighWaterMark + 1 but is only reserved after commit, so a
                // rejected gather consumes no id. The third weight is 500 + 100 × RequiredToolTier
                // clamped to 500..1000: tier 0 gives 500, tier 3 gives 800 and tier 7 gives 1000.
                if (def.AssociatedMastery.IsValid)
                {
                    evidence = new MasteryEvidence(
                        new MasteryEvidenceId(checked(_evidenceIds.HighWaterMark + 1)),
                        actor,
                        def.AssociatedMastery,
                        MasteryEvidenceKind.ToolYield,
                        def.Node.Value,
                        nodeId.Value,
                        (uint)yield,
                        1000,
                        (ushort)Math.Max(500L, Math.Min(1000L, 500L + def.RequiredToolTier * 100L)),
                        intensity,
                        1);
                }
                // Grows the ticket set inside the overflow guard, so the Add after commit does not
                // need to resize it.
                if (intentTicket != 0)
                    _processedTickets.EnsureCapacity(checked(_processedTickets.Count + 1));
            }
            catch (OverflowException)
            {
                // Only OverflowException is caught; any other exception propagates, and the
                // finally block still disposes the grant.
                return GatheringTransactionResult.Reject(GatheringTransactionStatus.Rejected, "Gathering reward, timer, revision or evidence ID exceeds its numeric limit.", state);
            }

            var result = GatheringTransactionResult.Accept(updatedState, yieldStack, quality, evidence);
            // Only make the depleted state authoritative after all outcomes
            // needed to include it are prepared, the next evidence ID is known
            // to fit, and inventory destinations are valid.
            preparedGrant?.Commit();
            // The node is written after the grant commits, followed by the ticket and the evidence
            // id, so every state change happens only on an accepted gather.
            _nodesById[nodeId] = updatedState;
            if (intentTicket != 0)
                _processedTickets.Add((actor, intentTicket));
            if (result.HasEvidence) _evidenceIds.Reserve(evidence.Id);
            return result;
        }
        finally
        {
            // Runs whether the grant was committed, rejected or never prepared.
            preparedGrant?.Dispose();
        }
    }

    /// <summary>
    /// Adds at most one stock unit per node per call, however many respawn periods have passed.
    /// Example: MaxStock 3, stock 0, next respawn 800, a call at tick 1000 with a 300-tick respawn
    /// gives stock 1 and next respawn 1300. When stock reaches the maximum, the timer resets to 0.
    /// </summary>
    public void AdvanceTime(uint currentTick)
    {
        using var mutation = EnterMutation();
        if (!mutation.IsEntered) return;
        var updates = new List<GatheringNodeState>();
        foreach (var state in _nodesById.Values)
        {
            // A NextRespawnTick of 0 means no running timer, so such nodes are not refilled here.
            if (state.CurrentStock < state.MaxStock && state.NextRespawnTick > 0 && currentTick >= state.NextRespawnTick)
            {
                // Find def to calculate new respawn deadline
                if (_pack.TryGetGatheringNode(state.Definition, out var def))
                {
                    int newStock = Math.Min(state.MaxStock, state.CurrentStock + 1);
                    // Checked addition: an overflow throws before any update is applied, because
                    // updates are written only after the scan.
                    uint newNextRespawn = newStock < state.MaxStock ? checked(currentTick + def.RespawnDurationTicks) : 0;
                    updates.Add(state.WithStock(newStock, newNextRespawn));
                }
            }
        }
        // Updates are collected first and applied after the scan, so the dictionary is not written
        // while its values are enumerated.
        foreach (var update in updates)
        {
            _nodesById[update.Id] = update;
        }
    }
}

/// <summary>Immutable explicit authored weapon + compatible ammunition definition.</summary>
public readonly struct HitscanItemDefinition
{
    public HitscanItemDefinition(ContentHandle item, ContentHandle ammunition, int damage, double range, uint cooldownTicks)
    {
        // Weapon and ammunition must be two different valid handles.
        if (!item.IsValid || !ammunition.IsValid || item == ammunition) throw new ArgumentException("Hitscan requires distinct valid weapon and ammunition handles.");
        if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
        // Also rejects a range whose square overflows a double to infinity.
        if (range <= 0 || double.IsNaN(range) || double.IsInfinity(range * range)) throw new ArgumentOutOfRangeException(nameof(range));
        if (cooldownTicks == 0) throw new ArgumentOutOfRangeException(nameof(cooldownTicks));
        Item = item; Ammunition = ammunition; Damage = damage; Range = range; CooldownTicks = cooldownTicks;
    }
    public ContentHandle Item { get; }
    public ContentHandle Ammunition { get; }
    public int Damage { get; }
    public double Range { get; }
    public uint CooldownTicks { get; }
}
/// <summary>Normalized exact trace terminal.</summary>
public readonly struct HitscanHit
{
    /// <summary>
    /// Holds trace output as given; HitscanItemAuthority.ValidHit decides whether a hit is
    /// acceptable.
    /// </summary>
    public HitscanHit(HitscanHitKind kind, double distance, EntityId target = default)
    { Kind = kind; Distance = distance; Target = target; }
    public HitscanHitKind Kind { get; }
    public double Distance { get; }
    public EntityId Target { get; }
}
/// <summary>Immutable request from one complete authority view.</summary>
public sealed class HitscanItemRequest
{
    public HitscanItemRequest(AbilityVector direction, uint expectedInventoryRevision, int selectedSlot, ulong sequence)
    {
        if (selectedSlot < 0) throw new ArgumentOutOfRangeException(nameof(selectedSlot));
        // Sequence 0 is refused here; Execute further requires sequences to rise strictly per
        // actor.
        if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        Direction = direction; ExpectedInventoryRevision = expectedInventoryRevision; SelectedSlot = selectedSlot; Sequence = sequence;
    }
    public AbilityVector Direction { get; }
    public uint ExpectedInventoryRevision { get; }
    public int SelectedSlot { get; }
    public ulong Sequence { get; }
}
/// <summary>Detached shot result sharing one atomic ammunition and trace view.</summary>
public sealed class HitscanItemDecision
{
    /// <summary>
    /// Rejections set only the status and message, and every other member keeps its default.
    /// </summary>
    internal HitscanItemDecision(HitscanItemStatus status, string message,
        InventorySnapshot? inventory = null, AbilityActorRuntimeSnapshot? target = null,
        int damage = 0, AbilityVector origin = default, AbilityVector direction = default,
        HitscanHit hit = default, bool isLethal = false)
    {
        Status = status; Message = message; Inventory = inventory; Target = target;
        ActualDamage = damage; Origin = origin; Direction = direction; Hit = hit; IsLethal = isLethal;
    }
    public HitscanItemStatus Status { get; }
    public string Message { get; }
    public InventorySnapshot? Inventory { get; }
    public AbilityActorRuntimeSnapshot? Target { get; }
    public int ActualDamage { get; }
    public AbilityVector Origin { get; }
    public AbilityVector Direction { get; }
    public HitscanHit Hit { get; }
    public bool IsLethal { get; }
}
/// <summary>
/// Atomically consumes ammunition and matches an exact trace to ability damage.
/// World queries receive immutable source state and never publish authority.
/// </summary>
public sealed class HitscanItemAuthority
{
    private readonly InventoryStore _inventories;
    private readonly AbilityAuthority _actors;
    private readonly ContentHandle _health;
    /// <summary>
    /// Minimum of the health stat; an actor counts as alive only while health is strictly above it.
    /// </summary>
    private readonly int _defeatedAt;
    private readonly IHitscanWorldQuery _world;
    private readonly Dictionary<ContentHandle, HitscanItemDefinition> _items = new();
    /// <summary>
    /// Per actor, the last accepted sequence and the first tick at which another shot may be
    /// accepted.
    /// </summary>
    private readonly Dictionary<EntityId, UseState> _uses = new();
    private readonly struct UseState { public UseState(ulong sequence, ulong readyAt) { Sequence = sequence; ReadyAt = readyAt; } public ulong Sequence { get; } public ulong ReadyAt { get; } }

    /// <summary>
    /// Requires the same pack instance as the ability authority and a stat handle for health. Each
    /// item is rebuilt through the HitscanItemDefinition constructor so its checks run again, and a
    /// weapon listed twice makes Dictionary.Add throw.
    /// </summary>
    public HitscanItemAuthority(ActiveWorldPackSet pack, InventoryStore inventories,
        AbilityAuthority actors, ContentHandle health, IEnumerable<HitscanItemDefinition> items,
        IHitscanWorldQuery world)
    {
        if (pack is null) throw new ArgumentNullException(nameof(pack));
        _inventories = inventories ?? throw new ArgumentNullException(nameof(inventories));
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        if (!ReferenceEquals(pack, actors.PackSet)) throw new ArgumentException("Hitscan and ability authority must share the frozen pack set.", nameof(actors));
        var declaration = pack.Content.GetDeclaration(health);
        if (declaration.Kind != ContentKind.Stat) throw new ArgumentException("Health must reference an active stat.", nameof(health));
        _health = health;
        _defeatedAt = pack.GetStat(declaration.Key).Minimum;
        if (items is null) throw new ArgumentNullException(nameof(items));
        foreach (var source in items)
        {
            var item = new HitscanItemDefinition(source.Item, source.Ammunition, source.Damage, source.Range, source.CooldownTicks);
            if (pack.Content.GetDeclaration(source.Item).Kind != ContentKind.Item ||
                pack.Content.GetDeclaration(source.Ammunition).Kind != ContentKind.Item)
                throw new ArgumentException("Weapon and ammunition must be active items.", nameof(items));
            _items.Add(source.Item, item);
        }
    }

    /// <summary>
    /// Checks are ordered so that cheap snapshot checks reject before any world query is made, and
    /// nothing is published until ammunition and damage are both prepared. Rejections leave _uses
    /// unchanged, so the same sequence may be sent again.
    /// </summary>
    public HitscanItemDecision Execute(EntityId actor, HitscanItemRequest request, ulong serverTick)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (!actor.IsValid || !TryNormalize(request.Direction, out var direction))
            return Reject(HitscanItemStatus.Invalid, "Actor and aim direction must be valid.");
        // The shot tick must equal the ability authority's current tick, both here and again after
        // the world queries.
        if (_actors.CurrentTick != serverTick) return Reject(HitscanItemStatus.NotReady, "Advance ability authority to the shot tick first.");
        if (!_inventories.TryGetSnapshot(actor, out var inventory) || !_actors.TryGetActor(actor, out var source))
            return Reject(HitscanItemStatus.NotReady, "Shot actor or inventory is unavailable.");
        if (inventory.Revision != request.ExpectedInventoryRevision || inventory.SelectedHotbarSlot != request.SelectedSlot)
            return Reject(HitscanItemStatus.Conflict, "Shot inventory snapshot is stale.");
        var weaponStack = inventory.GetSlot(inventory.SelectedHotbarSlot);
        if (weaponStack.IsEmpty || !_items.TryGetValue(weaponStack.Item, out var weapon))
            return Reject(HitscanItemStatus.Invalid, "Selected item does not support hitscan.");
        var sourcePosition = source.Position;
        if (!sourcePosition.IsFinite || !Alive(source)) return Reject(HitscanItemStatus.Invalid, "Shot source must be alive and positioned.");
        // Cooldown example: a shot accepted at tick 100 with 5 cooldown ticks sets ReadyAt to 105,
        // so tick 104 is refused and tick 105 is allowed.
        if (_uses.TryGetValue(actor, out var previous) && (request.Sequence <= previous.Sequence || serverTick < previous.ReadyAt))
            return Reject(HitscanItemStatus.Conflict, "Shot sequence was replayed or is cooling down.");
        // Checking serverTick against ulong.MaxValue minus the cooldown guarantees that the
        // checked addition when recording _uses cannot throw.
        if (inventory.Revision == uint.MaxValue || serverTick > ulong.MaxValue - weapon.CooldownTicks)
            return Reject(HitscanItemStatus.Invalid, "Shot revision or cooldown would overflow.");

        // Uses the first slot, in index order, that holds the weapon's ammunition.
        int ammunitionSlot = -1;
        for (int slot = 0; slot < inventory.SlotCount; slot++)
        {
            var stack = inventory.GetSlot(slot);
            if (!stack.IsEmpty && stack.Item == weapon.Ammunition)
            {
                ammunitionSlot = slot;
                break;
            }
        }
        if (ammunitionSlot < 0) return Reject(HitscanItemStatus.Invalid, "Required ammunition is unavailable.");
        if (!_world.TryGetAimOrigin(actor, sourcePosition, out var origin) || !origin.IsFinite ||
            !_world.TryTrace(actor, origin, direction, weapon.Range, out var hit))
            return Reject(HitscanItemStatus.NotReady, "Authoritative shot trace is unavailable.");
        if (!ValidHit(hit, weapon.Range))
            return Reject(HitscanItemStatus.Invalid, "Authoritative shot trace is invalid.");

        AbilityActorRuntimeSnapshot? target = null;
        // An entity hit must name another actor that the ability authority knows, that is alive,
        // and that the world allows this actor to target.
        if (hit.Kind == HitscanHitKind.Entity)
        {
            if (hit.Target == actor || !_actors.TryGetActor(hit.Target, out target) || !Alive(target) || !_world.IsLegalTarget(actor, hit.Target))
                return Reject(HitscanItemStatus.Invalid, "Shot target is not legal or alive.");
            if (target.AbilityState.Revision == uint.MaxValue)
                return Reject(HitscanItemStatus.Invalid, "Target revision would overflow.");
        }
        // World queries run outside this authority, so the tick, inventory revision, actor
        // revision and positions are read again; any difference rejects the shot as a conflict.
        if (_actors.CurrentTick != serverTick || !_inventories.TryGetSnapshot(actor, out var currentInventory) ||
            currentInventory.Revision != inventory.Revision || !_actors.TryGetActor(actor, out var currentActor) ||
            currentActor.AbilityState.Revision != source.AbilityState.Revision || currentActor.Position != source.Position ||
            (target is not null && (!_actors.TryGetActor(hit.Target, out var currentTarget) ||
             currentTarget.AbilityState.Revision != target.AbilityState.Revision || currentTarget.Position != target.Position)))
            return Reject(HitscanItemStatus.Conflict, "Shot state changed during world query.");

        // Ammunition is removed in a scratch store built from the snapshot, so the live inventory
        // is untouched if the damage step fails.
        var preparation = new InventoryStore();
        preparation.RestoreExact(inventory);
        InventoryMutationError error = default;
        if (!preparation.TryRemoveFromSlot(actor, inventory.Revision, ammunitionSlot,
                weapon.Ammunition, 1, out var updatedInventory, out error))
            return Reject(HitscanItemStatus.Conflict, "Ammunition preparation failed.");
        int damage = 0;
        AbilityActorRuntimeSnapshot? updatedTarget = null;
        // Damage is applied against the target revision seen before the trace; misses and
        // non-entity hits skip this step, leaving damage 0 and no target.
        if (target is not null && !_actors.TryApplyDirectDamage(hit.Target, target.AbilityState.Revision,
                _health, weapon.Damage, out updatedTarget, out damage))
            return Reject(HitscanItemStatus.Conflict, "Target changed before shot publication.");
        // Publishes the prepared inventory and then records the sequence and cooldown only after
        // damage has succeeded.
        _inventories.RestoreExact(updatedInventory);
        _uses[actor] = new UseState(request.Sequence, checked(serverTick + weapon.CooldownTicks));
        // Lethal when the target's remaining health is at or below the stat minimum.
        bool lethal = updatedTarget is not null && updatedTarget.TryGetResource(_health, out var remaining) && remaining <= _defeatedAt;
        return new HitscanItemDecision(HitscanItemStatus.Accepted, string.Empty,
            updatedInventory, updatedTarget, damage, origin, direction, hit, lethal);
    }
    private bool Alive(AbilityActorRuntimeSnapshot actor) =>
        actor.TryGetResource(_health, out int health) && health > _defeatedAt;
    /// <summary>
    /// Accepts kinds whose numeric value is 1 to 3, so a default 0 is rejected. The distance must
    /// lie within [0, range], only entity hits may carry a target, and a miss must report exactly
    /// the full range.
    /// </summary>
    private static bool ValidHit(HitscanHit hit, double range) =>
        ((int)hit.Kind is >= 1 and <= 3 && !double.IsNaN(hit.Distance) &&
         hit.Distance >= 0 && hit.Distance <= range &&
         (hit.Kind == HitscanHitKind.Entity ? hit.Target.IsValid : !hit.Target.IsValid) &&
         (hit.Kind != HitscanHitKind.Miss || hit.Distance == range));
    /// <summary>
    /// Divides by the largest absolute component before squaring so that the squares neither
    /// overflow nor underflow. Example: (3e200, 4e200, 0) scales to (0.75, 1, 0) with length 1.25,
    /// giving (0.6, 0.8, 0).
    /// </summary>
    private static bool TryNormalize(AbilityVector input, out AbilityVector direction)
    {
        direction = default;
        if (!input.IsFinite || input.IsZero) return false;
        double scale = Math.Max(Math.Abs(input.X), Math.Max(Math.Abs(input.Y), Math.Abs(input.Z)));
        double x = input.X / scale, y = input.Y / scale, z = input.Z / scale;
        double length = Math.Sqrt((x * x) + (y * y) + (z * z));
        direction = new AbilityVector(x / length, y / length, z / length);
        return direction.IsFinite;
    }
    private static HitscanItemDecision Reject(HitscanItemStatus status, string message) => new(status, message);
}
