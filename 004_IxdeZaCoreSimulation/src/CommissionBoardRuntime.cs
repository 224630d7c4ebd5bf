/*
 * Runs commission boards: each registered board picks a seeded set of commissions whenever its
 * tick-based cycle changes. Players accept slots, which creates ActiveCommission instances; domain
 * events advance matching objectives; completing or abandoning a commission updates both the
 * instance and its board slot. Boards are refreshed only when Tick, GetBoardSnapshot or
 * TryAcceptCommission is called. Every mutating path first enters a scope on one
 * StoreMutationReservation, which is also passed to each ActiveCommission. If entry fails, the
 * public mutators throw, Tick and snapshots fall back quietly, and reward completion returns
 * MutationReserved. Reward completion prepares inventory and reputation grants before committing
 * any of them.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class CommissionBoardRuntime
{
    /// <summary>
    /// Mixed into every cycle's shuffle seed, so the same seed, board and cycle produce the same
    /// draws within a process.
    /// </summary>
    private readonly uint _worldSeed;
    /// <summary>
    /// Cap on instances per player that still report IsActive, checked on accept; the constructor
    /// guarantees it is at least 1.
    /// </summary>
    private readonly int _maxActiveCommissionsPerPlayer;
    /// <summary>
    /// Shared gate for every mutation in this class, and passed to each ActiveCommission created
    /// here.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();
    private readonly Dictionary<ContentKey, MutableBoardState> _boards = new();
    /// <summary>
    /// Every commission ever accepted, keyed by instance id; no code here removes entries, so
    /// completed, expired and abandoned instances stay and are filtered by IsActive.
    /// </summary>
    private readonly Dictionary<ulong, ActiveCommission> _activeCommissions = new();
    /// <summary>
    /// Instance ids per player in acceptance order; the lists are never pruned, so readers re-check
    /// each id against _activeCommissions and IsActive.
    /// </summary>
    private readonly Dictionary<EntityId, List<ulong>> _playerCommissions = new();

    /// <summary>
    /// Both counters start at 1 and only increment, so id 0 is never issued within one runtime.
    /// </summary>
    private ulong _nextInstanceId = 1UL;
    private ulong _nextObjectiveId = 1UL;

    /// <summary>The composition roots seed their boards with 12345, the default here.</summary>
    public CommissionBoardRuntime(uint worldSeed = 12345u, int maxActiveCommissionsPerPlayer = 3)
    {
        // Zero or negative would make every accept fail the quota check, so it is refused here.
        if (maxActiveCommissionsPerPlayer <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxActiveCommissionsPerPlayer),
                "Max active commissions must be greater than zero.");
        }

        _worldSeed = worldSeed;
        _maxActiveCommissionsPerPlayer = maxActiveCommissionsPerPlayer;
    }

    public int MaxActiveCommissionsPerPlayer => _maxActiveCommissionsPerPlayer;

    public bool TryReserveMutations(out IDisposable reservation)
        => _mutations.TryReserve(out reservation);

    public bool TryBeginMutation(out IDisposable admission)
        => _mutations.TryBeginMutation(out admission);

    /// <summary>
    /// For public mutators that cannot report a reservation through their return value: a blocked
    /// scope becomes an exception instead of a silent no-op.
    /// </summary>
    private StoreMutationReservation.MutationScope EnterMutation()
    {
        StoreMutationReservation.MutationScope scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            throw new InvalidOperationException(
                "Commission mutations are reserved; retry after admission opens.");
        return scope;
    }

    public bool HasBoard(ContentKey boardKey) => _boards.ContainsKey(boardKey);

    /// <summary>
    /// Reads the definitions of the board's current cycle without refreshing it, so after the cycle
    /// changes this may still return the previous cycle's entry until something triggers
    /// regeneration.
    /// </summary>
    public bool TryGetSlotDefinition(ContentKey boardKey, int slotIndex, out CommissionDefinition def)
    {
        if (_boards.TryGetValue(boardKey, out MutableBoardState? board)
            && board.SlotDefinitions.TryGetValue(slotIndex, out def))
        {
            return true;
        }
        def = null!;
        return false;
    }

    /// <summary>
    /// The mutation scope is entered before the null check, so a reserved runtime throws
    /// InvalidOperationException even when pool is null.
    /// </summary>
    public void RegisterBoard(CommissionBoardPoolDefinition pool)
    {
        using StoreMutationReservation.MutationScope entered = EnterMutation();
        ArgumentNullException.ThrowIfNull(pool, nameof(pool));
        // Board keys are unique; re-registering does not replace the existing board's slots or
        // cycle.
        if (_boards.ContainsKey(pool.BoardKey))
        {
            throw new InvalidOperationException($"Commission board '{pool.BoardKey}' is already registered.");
        }

        _boards.Add(pool.BoardKey, new MutableBoardState(pool));
    }

    /// <summary>
    /// Unlike the other mutators, a blocked scope is skipped quietly, so ticks arriving while
    /// mutations are reserved neither regenerate boards nor expire commissions.
    /// </summary>
    public void Tick(uint currentTick)
    {
        using StoreMutationReservation.MutationScope scope = _mutations.EnterMutation();
        if (!scope.IsEntered) return;
        foreach (MutableBoardState board in _boards.Values)
        {
            EnsureBoardUpToDate(board, currentTick);
        }

        // Expiry is marked only here and in the event and completion paths; an instance past its
        // expiry tick keeps IsActive until one of them runs.
        foreach (ActiveCommission commission in _activeCommissions.Values)
        {
            if (commission.IsActive && commission.IsExpired(currentTick))
            {
                commission.MarkExpired();
            }
        }
    }

    /// <summary>
    /// When mutations are reserved the board is not refreshed and the last generated cycle is
    /// returned as is, which may be stale for currentTick.
    /// </summary>
    public CommissionBoardSnapshot? GetBoardSnapshot(ContentKey boardKey, uint currentTick)
    {
        using StoreMutationReservation.MutationScope scope = _mutations.EnterMutation();
        if (!scope.IsEntered) return CaptureBoardSnapshot(boardKey);
        if (!_boards.TryGetValue(boardKey, out MutableBoardState? board))
        {
            return null;
        }

        EnsureBoardUpToDate(board, currentTick);
        return CaptureBoardSnapshot(boardKey);
    }

    public CommissionBoardSnapshot? CaptureBoardSnapshot(ContentKey boardKey)
    {
        // A board still holding the ulong.MaxValue sentinel has never generated slots, so it
        // yields null just like an unknown board.
        if (!_boards.TryGetValue(boardKey, out MutableBoardState? board)
            || board.CurrentCycleIndex == ulong.MaxValue)
        {
            return null;
        }
        return new CommissionBoardSnapshot(
            board.Pool.BoardKey,
            board.CurrentCycleIndex,
            board.CycleStartTick,
            board.NextCycleTick,
            board.Slots);
    }

    public bool TryAcceptCommission(
        EntityId player,
        ContentKey boardKey,
        int slotIndex,
        uint currentTick,
        int playerReputation,
        out CommissionAcceptResult result)
    {
        using StoreMutationReservation.MutationScope scope = EnterMutation();
        // An invalid player is reported with the InvalidSlot status, since there is no dedicated
        // status for it.
        if (!player.IsValid)
        {
            result = CommissionAcceptResult.Fail(
                CommissionAcceptStatus.InvalidSlot,
                "Player entity ID must be valid.");
            return false;
        }

        if (!_boards.TryGetValue(boardKey, out MutableBoardState? board))
        {
            result = CommissionAcceptResult.Fail(CommissionAcceptStatus.BoardNotFound, $"Board '{boardKey}' not found.");
            return false;
        }

        // Refreshing before the index check validates slotIndex against the current cycle; an
        // index from an earlier cycle can point at a different commission now.
        EnsureBoardUpToDate(board, currentTick);

        if (slotIndex < 0 || slotIndex >= board.Slots.Count)
        {
            result = CommissionAcceptResult.Fail(CommissionAcceptStatus.InvalidSlot, $"Invalid slot index {slotIndex}.");
            return false;
        }

        CommissionSlot slot = board.Slots[slotIndex];
        if (!slot.IsAvailable)
        {
            result = CommissionAcceptResult.Fail(CommissionAcceptStatus.SlotNotAvailable, "Commission slot is not available.");
            return false;
        }

        // Only instances still reporting IsActive count, so completed, abandoned or marked-expired
        // ones free a quota place.
        int activeCount = GetPlayerActiveCommissionCount(player);
        if (activeCount >= _maxActiveCommissionsPerPlayer)
        {
            result = CommissionAcceptResult.Fail(
                CommissionAcceptStatus.TooManyActive,
                $"Player active commission quota of {_maxActiveCommissionsPerPlayer} exceeded.");
            return false;
        }

        CommissionDefinition commissionDef = board.SlotDefinitions[slotIndex];
        // A required reputation of zero or less disables the check, so even a negative
        // playerReputation passes.
        if (commissionDef.RequiredReputation > 0 && playerReputation < commissionDef.RequiredReputation)
        {
            result = CommissionAcceptResult.Fail(
                CommissionAcceptStatus.ReputationTooLow,
                $"Player reputation {playerReputation} is lower than required {commissionDef.RequiredReputation}.");
            return false;
        }

        // A positive duration counts from acceptance; otherwise the commission lasts until the
        // cycle ends. For example, at tick 250 with a duration of 40 expiry is 290, and with a
        // duration of 0 on a cycle ending at 300 it is 300.
        uint expiryTick = commissionDef.DurationTicks > 0
            ? currentTick + commissionDef.DurationTicks
            : board.NextCycleTick;

        // One progress record per objective definition, in the same order, each with a fresh id,
        // zero progress and the commission's expiry.
        var objectives = new List<QuestObjectiveProgress>(commissionDef.Objectives.Count);
        for (int i = 0; i < commissionDef.Objectives.Count; i++)
        {
            QuestObjectiveDefinition objDef = commissionDef.Objectives[i];
            QuestObjectiveId objId = new(_nextObjectiveId++);
            objectives.Add(new QuestObjectiveProgress(
                objId,
                new ContentHandle(1),
                objDef.Kind,
                player,
                0,
                objDef.TargetCount,
                0,
                QuestObjectiveStatus.Active,
                currentTick,
                expiryTick));
        }

        ulong instanceId = _nextInstanceId++;
        var active = new ActiveCommission(
            instanceId,
            boardKey,
            slotIndex,
            commissionDef.Key,
            commissionDef.Category,
            player,
            objectives,
            commissionDef.Reward,
            currentTick,
            expiryTick,
            CommissionSlotStatus.Accepted,
            _mutations);

        // The slot is replaced rather than edited, recording the acceptor, tick and expiry, which
        // no longer makes it IsAvailable.
        board.Slots[slotIndex] = new CommissionSlot(
            slot.SlotIndex,
            slot.CommissionKey,
            slot.Category,
            slot.CycleIndex,
            CommissionSlotStatus.Accepted,
            player,
            currentTick,
            expiryTick);

        _activeCommissions.Add(instanceId, active);
        if (!_playerCommissions.TryGetValue(player, out List<ulong>? activeList))
        {
            activeList = [];
            _playerCommissions.Add(player, activeList);
        }

        activeList.Add(instanceId);

        result = CommissionAcceptResult.Success(active);
        return true;
    }

    /// <summary>
    /// Applies one event to every active commission of its actor: each incomplete objective of the
    /// same kind gets the event's amount, and the return value counts objectives touched, not
    /// commissions.
    /// </summary>
    public int ProcessDomainEvent(QuestDomainEvent domainEvent)
    {
        using StoreMutationReservation.MutationScope scope = EnterMutation();
        if (!_playerCommissions.TryGetValue(domainEvent.Actor, out List<ulong>? activeInstanceIds))
        {
            return 0;
        }

        int updatedCount = 0;
        foreach (ulong instanceId in activeInstanceIds)
        {
            if (!_activeCommissions.TryGetValue(instanceId, out ActiveCommission? active) || !active.IsActive)
            {
                continue;
            }

            // Instances found past expiry at the event's tick are marked expired here and get no
            // progress.
            if (active.IsExpired(domainEvent.Tick))
            {
                active.MarkExpired();
                continue;
            }

            for (int i = 0; i < active.Objectives.Count; i++)
            {
                QuestObjectiveProgress obj = active.Objectives[i];
                if (obj.Kind == domainEvent.Kind && !obj.IsCompleted)
                {
                    QuestObjectiveProgress updated = obj.WithProgress(domainEvent.Amount, domainEvent.Tick);
                    active.UpdateObjective(i, updated);
                    updatedCount++;
                }
            }
        }

        return updatedCount;
    }

    /// <summary>
    /// Status is compared with Completed before IsActive is checked, so a finished commission
    /// reports AlreadyCompleted rather than NotActive. No rewards are granted here; only the reward
    /// is returned.
    /// </summary>
    public bool TryCompleteCommission(EntityId player, ulong activeCommissionId, uint currentTick, out CommissionCompleteResult result)
    {
        using StoreMutationReservation.MutationScope scope = EnterMutation();
        if (!_activeCommissions.TryGetValue(activeCommissionId, out ActiveCommission? active))
        {
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.InstanceNotFound, "Commission instance not found.");
            return false;
        }

        if (active.Owner != player)
        {
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.NotOwner, "Commission does not belong to player.");
            return false;
        }

        if (active.Status == CommissionSlotStatus.Completed)
        {
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.AlreadyCompleted, "Commission is already completed.");
            return false;
        }

        if (!active.IsActive)
        {
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.NotActive, "Commission is not active.");
            return false;
        }

        if (active.IsExpired(currentTick))
        {
            active.MarkExpired();
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.Expired, "Commission has expired.");
            return false;
        }

        if (!active.AreAllObjectivesComplete)
        {
            result = CommissionCompleteResult.Fail(CommissionCompleteStatus.ObjectivesNotComplete, "Commission objectives are incomplete.");
            return false;
        }

        active.MarkCompleted();
        // The slot is changed only if it still holds this commission and acceptor; after a cycle
        // regeneration it holds a new commission and is left alone.
        if (_boards.TryGetValue(active.BoardKey, out MutableBoardState? board)
            && active.SlotIndex >= 0 && active.SlotIndex < board.Slots.Count)
        {
            CommissionSlot slot = board.Slots[active.SlotIndex];
            if (slot.CommissionKey == active.CommissionKey && slot.AcceptedBy == player)
            {
                board.Slots[active.SlotIndex] = new CommissionSlot(
                    slot.SlotIndex,
                    slot.CommissionKey,
                    slot.Category,
                    slot.CycleIndex,
                    CommissionSlotStatus.Completed,
                    slot.AcceptedBy,
                    slot.AcceptedTick,
                    slot.ExpiryTick);
            }
        }

        result = CommissionCompleteResult.Success(active.Reward);
        return true;
    }

    /// <summary>
    /// There is no expiry check, so an instance past expiry that has not yet been marked can still
    /// be abandoned; the quota place is freed either way.
    /// </summary>
    public bool TryAbandonCommission(EntityId player, ulong activeCommissionId, uint currentTick, out CommissionAbandonResult result)
    {
        using StoreMutationReservation.MutationScope scope = EnterMutation();
        if (!_activeCommissions.TryGetValue(activeCommissionId, out ActiveCommission? active))
        {
            result = CommissionAbandonResult.Fail(CommissionAbandonStatus.InstanceNotFound, "Commission instance not found.");
            return false;
        }

        if (active.Owner != player)
        {
            result = CommissionAbandonResult.Fail(CommissionAbandonStatus.NotOwner, "Commission does not belong to player.");
            return false;
        }

        if (!active.IsActive)
        {
            result = CommissionAbandonResult.Fail(CommissionAbandonStatus.NotActive, "Commission is not active.");
            return false;
        }

        active.MarkAbandoned();
        // Same guard as completion: a regenerated slot for another commission is not marked
        // Abandoned.
        if (_boards.TryGetValue(active.BoardKey, out MutableBoardState? board)
            && active.SlotIndex >= 0 && active.SlotIndex < board.Slots.Count)
        {
            CommissionSlot slot = board.Slots[active.SlotIndex];
            if (slot.CommissionKey == active.CommissionKey && slot.AcceptedBy == player)
            {
                board.Slots[active.SlotIndex] = new CommissionSlot(
                    slot.SlotIndex,
                    slot.CommissionKey,
                    slot.Category,
                    slot.CycleIndex,
                    CommissionSlotStatus.Abandoned,
                    slot.AcceptedBy,
                    slot.AcceptedTick,
                    slot.ExpiryTick);
            }
        }

        result = CommissionAbandonResult.Success();
        return true;
    }

    /// <summary>
    /// Returns a new list of the player's IsActive instances in acceptance order, or an empty one
    /// for a player who never accepted.
    /// </summary>
    public IReadOnlyList<ActiveCommission> GetActiveCommissions(EntityId player)
    {
        if (!_playerCommissions.TryGetValue(player, out List<ulong>? activeList))
        {
            return [];
        }

        var results = new List<ActiveCommission>(activeList.Count);
        for (int i = 0; i < activeList.Count; i++)
        {
            if (_activeCommissions.TryGetValue(activeList[i], out ActiveCommission? active) && active.IsActive)
            {
                results.Add(active);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns instances in any state, including completed, expired and abandoned ones.
    /// </summary>
    public bool TryGetActiveCommission(ulong instanceId, out ActiveCommission commission)
        => _activeCommissions.TryGetValue(instanceId, out commission!);

    /// <summary>
    /// Reputation is added to the caller's ref int, but the faction must still resolve in the pack.
    /// </summary>
    public bool TryCompleteCommissionWithRewards(
        EntityId player,
        ulong instanceId,
        uint currentTick,
        ActiveWorldPackSet pack,
        FrozenItemCatalog items,
        InventoryStore inventories,
        ref long currency,
        ref int reputation,
        out CommissionCompleteResult result)
    {
        return CompleteWithRewards(
            player,
            instanceId,
            currentTick,
            pack,
            items,
            inventories,
            ref currency,
            ref reputation,
            progressions: null,
            scalarReputation: true,
            out result);
    }

    /// <summary>
    /// Reputation goes through ProgressionStore instead; the local int only fills the shared
    /// helper's ref parameter and is discarded.
    /// </summary>
    public bool TryCompleteCommissionWithRewards(
        EntityId player,
        ulong instanceId,
        uint currentTick,
        ActiveWorldPackSet pack,
        FrozenItemCatalog items,
        InventoryStore inventories,
        ref long currency,
        ProgressionStore progressions,
        out CommissionCompleteResult result)
    {
        int ignored = 0;
        return CompleteWithRewards(
            player,
            instanceId,
            currentTick,
            pack,
            items,
            inventories,
            ref currency,
            ref ignored,
            progressions,
            scalarReputation: false,
            out result);
    }

    /// <summary>
    /// Works in two phases. First it validates and prepares everything that can fail: currency
    /// overflow, faction and item resolution, stack limits, and inventory and reputation plans.
    /// Only then does it commit the plans, currency, reputation, instance status and slot. Any
    /// early return leaves every caller-visible value unchanged, and the finally block disposes
    /// whatever plans were prepared.
    /// </summary>
    private bool CompleteWithRewards(
        EntityId player,
        ulong instanceId,
        uint currentTick,
        ActiveWorldPackSet pack,
        FrozenItemCatalog items,
        InventoryStore inventories,
        ref long currency,
        ref int reputation,
        ProgressionStore? progressions,
        bool scalarReputation,
        out CommissionCompleteResult result)
    {
        using StoreMutationReservation.MutationScope entered =
            _mutations.EnterMutation();
        if (!entered.IsEntered)
        {
            return RejectReward(
                CommissionCompleteStatus.MutationReserved,
                "Commission mutations are reserved.",
                out result);
        }
        // ValidateCompletion, unlike TryCompleteCommission, does not mark an expired instance; it
        // only rejects it.
        if (!ValidateCompletion(
                player,
                instanceId,
                currentTick,
                out ActiveCommission? active,
                out result))
        {
            return false;
        }

        InventoryStore.PreparedRewardGrant? plan = null;
        ProgressionStore.PreparedReputationGrant? reputationPlan = null;
        try
        {
            CommissionReward reward = active!.Reward;
            int nextReputation = reputation;
            var grants =
                new InventoryStore.RewardGrant[reward.ItemRewards.Count];
            try
            {
                // The sum is computed under checked only to raise OverflowException before
                // anything commits; the caught exception becomes RewardOverflow.
                long nextCurrency = checked(
                    currency + reward.CurrencyReward);
                var reputationFaction = default(ContentHandle);
                // The faction is resolved only for a positive reputation reward and must be
                // declared as a Faction; its handle is reused later for the progression grant.
                if (reward.ReputationReward > 0)
                {
                    if (pack is null
                        || !pack.Content.TryResolve(
                            reward.ReputationFactionKey,
                            out reputationFaction)
                        || pack.Content.GetDeclaration(reputationFaction).Kind
                            != ContentKind.Faction)
                    {
                        return RejectReward(
                            CommissionCompleteStatus.InvalidCatalogTarget,
                            "Reward faction is not registered in the active pack.",
                            out result);
                    }
                    if (scalarReputation)
                    {
                        nextReputation = checked(
                            reputation + reward.ReputationReward);
                    }
                }
                // Every item must resolve to an Item declaration with a positive amount and a
                // catalog entry, whose MaximumStack goes into the grant so the inventory can plan
                // stacking.
                for (int index = 0; index < grants.Length; index++)
                {
                    CommissionItemReward item = reward.ItemRewards[index];
                    if (pack is null
                        || !pack.Content.TryResolve(item.ItemKey, out ContentHandle itemHandle)
                        || pack.Content.GetDeclaration(itemHandle).Kind != ContentKind.Item
                        || item.Amount <= 0)
                    {
                        return RejectReward(CommissionCompleteStatus.InvalidCatalogTarget, "Reward item is not registered in the active pack.", out result);
                    }
                    if (items is null)
                        return RejectReward(CommissionCompleteStatus.InventoryUnavailable, "The item catalog is not ready.", out result);
                    if (!items.TryGet(itemHandle, out ItemCatalogEntry entry))
                        return RejectReward(CommissionCompleteStatus.InvalidCatalogTarget, "Reward item has no catalog stack limit.", out result);
                    grants[index] = new InventoryStore.RewardGrant(itemHandle, item.Amount, entry.MaximumStack);
                }
                // An item-free reward skips the inventory entirely, so a null InventoryStore is
                // accepted in that case.
                if (grants.Length > 0)
                {
                    if (inventories is null)
                        return RejectReward(CommissionCompleteStatus.InventoryUnavailable, "Inventory is not ready.", out result);
                    // Inventory errors map to three statuses: MutationReserved and InventoryFull
                    // keep their meaning, and every other error becomes InventoryUnavailable.
                    if (!inventories.TryPrepareRewardGrant(player, grants,
                            out plan, out InventoryMutationError invError, null))
                        return RejectReward(
                            invError == InventoryMutationError.MutationReserved
                                ? CommissionCompleteStatus.MutationReserved
                                : invError == InventoryMutationError.InventoryFull
                                    ? CommissionCompleteStatus.InventoryFull
                                    : CommissionCompleteStatus.InventoryUnavailable,
                            "The full reward could not be added to the inventory.",
                            out result);
                }
                // Reputation is prepared after the inventory plan, so a reputation failure returns
                // while the inventory plan is still uncommitted and finally disposes it.
                if (reward.ReputationReward > 0 && !scalarReputation)
                {
                    if (progressions is null)
                        return RejectReward(
                            CommissionCompleteStatus.InventoryUnavailable,
                            "Progression is not ready.",
                            out result);
                    if (!progressions.TryPrepareReputationGrant(
                            player,
                            reputationFaction,
                            reward.ReputationReward,
                            out reputationPlan,
                            out ProgressionMutationError repError))
                    {
                        return RejectReward(
                            repError == ProgressionMutationError.MutationReserved
                                ? CommissionCompleteStatus.MutationReserved
                                : CommissionCompleteStatus.InventoryUnavailable,
                            "Reputation is not ready.",
                            out result);
                    }
                }
            }
            catch (OverflowException)
            {
                return RejectReward(CommissionCompleteStatus.RewardOverflow, "Reward balance or revision space is exhausted.", out result);
            }

            // The slot is checked and its replacement built before any commit. It is updated only
            // if it is still Accepted for this commission, player and accept tick, so a slot
            // reused in a later cycle is not overwritten.
            MutableBoardState? board = null;
            CommissionSlot completedSlot = default;
            bool boardRestore =
                _boards.TryGetValue(active.BoardKey, out board)
                && active.SlotIndex >= 0
                && active.SlotIndex < board.Slots.Count;
            if (boardRestore)
            {
                CommissionSlot slot = board!.Slots[active.SlotIndex];
                boardRestore = slot.Status == CommissionSlotStatus.Accepted
                    && slot.CommissionKey == active.CommissionKey
                    && slot.AcceptedBy == player
                    && slot.AcceptedTick == active.AcceptedTick;
                if (boardRestore)
                {
                    completedSlot = new CommissionSlot(
                        slot.SlotIndex,
                        slot.CommissionKey,
                        slot.Category,
                        slot.CycleIndex,
                        CommissionSlotStatus.Completed,
                        slot.AcceptedBy,
                        slot.AcceptedTick,
                        slot.ExpiryTick);
                }
            }

            result = CommissionCompleteResult.Success(reward);
            // Commit order: inventory, then progression reputation, then currency and scalar
            // reputation, then instance status, then slot.
            plan?.Commit();
            reputationPlan?.Commit();
            currency = checked(
                currency + reward.CurrencyReward);
            if (scalarReputation)
            {
                reputation = nextReputation;
            }
            active.MarkCompleted();
            if (boardRestore)
            {
                board!.Slots[active.SlotIndex] = completedSlot;
            }
            return true;
        }
        finally
        {
            // Runs on every path, after commit or after an early rejection, so prepared plans
            // never outlive this call.
            reputationPlan?.Dispose();
            plan?.Dispose();
        }
    }

    /// <summary>
    /// Runs the same ordered checks as TryCompleteCommission but has no side effects; on success
    /// active is non-null and result is default.
    /// </summary>
    private bool ValidateCompletion(
        EntityId player,
        ulong instanceId,
        uint tick,
        out ActiveCommission? active,
        out CommissionCompleteResult result)
    {
        if (!_activeCommissions.TryGetValue(instanceId, out active))
        {
            return RejectReward(
                CommissionCompleteStatus.InstanceNotFound,
                "Commission instance not found.",
                out result);
        }
        if (active.Owner != player)
        {
            return RejectReward(
                CommissionCompleteStatus.NotOwner,
                "Commission does not belong to player.",
                out result);
        }
        if (active.IsCompleted)
        {
            return RejectReward(
                CommissionCompleteStatus.AlreadyCompleted,
                "Commission is already completed.",
                out result);
        }
        if (!active.IsActive)
        {
            return RejectReward(
                CommissionCompleteStatus.NotActive,
                "Commission is not active.",
                out result);
        }
        if (active.IsExpired(tick))
        {
            return RejectReward(
                CommissionCompleteStatus.Expired,
                "Commission has expired.",
                out result);
        }
        if (!active.AreAllObjectivesComplete)
        {
            return RejectReward(
                CommissionCompleteStatus.ObjectivesNotComplete,
                "Commission objectives are incomplete.",
                out result);
        }

        result = default;
        return true;
    }

    /// <summary>
    /// Always returns false so callers can reject with a single return statement.
    /// </summary>
    private static bool RejectReward(
        CommissionCompleteStatus status,
        string message,
        out CommissionCompleteResult result)
    {
        result = CommissionCompleteResult.Fail(status, message);
        return false;
    }

    /// <summary>
    /// Counts only ids that still resolve to an IsActive instance; stale ids in the list are
    /// ignored.
    /// </summary>
    private int GetPlayerActiveCommissionCount(EntityId player)
    {
        if (!_playerCommissions.TryGetValue(player, out List<ulong>? activeList))
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < activeList.Count; i++)
        {
            if (_activeCommissions.TryGetValue(activeList[i], out ActiveCommission? active) && active.IsActive)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The cycle is the tick divided by the cycle length. With a length of 100, tick 250 is cycle
    /// 2. Slots regenerate whenever the index differs, which includes the first call, because of
    /// the ulong.MaxValue sentinel, and a tick earlier than the stored cycle. A cycle length of
    /// zero throws DivideByZeroException.
    /// </summary>
    private void EnsureBoardUpToDate(MutableBoardState board, uint currentTick)
    {
        ulong currentCycle = currentTick / board.Pool.CycleDurationTicks;
        if (board.CurrentCycleIndex != currentCycle)
        {
            GenerateSlotsForCycle(board, currentCycle, currentTick);
        }
    }

    /// <summary>
    /// Replaces all slots of a board. With a cycle length of 100, cycle 2 gets start tick 200 and
    /// next tick 300. Accepted instances keep their own state, but the slots they occupied are
    /// discarded.
    /// </summary>
    private void GenerateSlotsForCycle(MutableBoardState board, ulong cycleIndex, uint currentTick)
    {
        board.CurrentCycleIndex = cycleIndex;
        board.CycleStartTick = (uint)(cycleIndex * board.Pool.CycleDurationTicks);
        board.NextCycleTick = (uint)((cycleIndex + 1) * board.Pool.CycleDurationTicks);
        board.Slots.Clear();
        board.SlotDefinitions.Clear();

        // The seed combines the world seed in the high bits, a hash of the board key and a
        // multiple of the cycle index, so each board and cycle draws its own sequence.
        ulong seedValue = ((ulong)_worldSeed << 32) ^ unchecked((uint)(board.Pool.BoardKey.Value).GetHashCode()) ^ (cycleIndex * 5871781006564002453UL);
        var prng = new DeterministicPrng(seedValue);

        var combatCommissions = new List<CommissionDefinition>();
        var economicCommissions = new List<CommissionDefinition>();
        foreach (CommissionDefinition def in board.Pool.Commissions)
        {
            // A definition flagged both combat and economic is placed in both lists; the key set
            // below keeps it from being chosen twice.
            if (def.IsCombat) combatCommissions.Add(def);
            if (def.IsEconomic) economicCommissions.Add(def);
        }

        prng.Shuffle(combatCommissions);
        prng.Shuffle(economicCommissions);

        var selectedDefs = new List<CommissionDefinition>();
        var selectedKeys = new HashSet<ContentKey>();

        // Guaranteed picks come first: up to MinCombatCount combat and MinEconomicCount economic
        // definitions, fewer if a list is short or a key repeats. They are not limited by
        // SlotCount, so the guarantees can exceed it.
        for (int i = 0; i < board.Pool.MinCombatCount && i < combatCommissions.Count; i++)
        {
            if (selectedKeys.Add(combatCommissions[i].Key))
            {
                selectedDefs.Add(combatCommissions[i]);
            }
        }

        for (int i = 0; i < board.Pool.MinEconomicCount && i < economicCommissions.Count; i++)
        {
            if (selectedKeys.Add(economicCommissions[i].Key))
            {
                selectedDefs.Add(economicCommissions[i]);
            }
        }

        var remainingPool = new List<CommissionDefinition>();
        foreach (CommissionDefinition def in board.Pool.Commissions)
        {
            if (!selectedKeys.Contains(def.Key))
            {
                remainingPool.Add(def);
            }
        }

        prng.Shuffle(remainingPool);

        // Fills the rest up to SlotCount from the reshuffled remainder. For example, with 6
        // definitions, SlotCount 4 and both minimums 1, two guaranteed picks are followed by two
        // of the other four.
        for (int i = 0; selectedDefs.Count < board.Pool.SlotCount && i < remainingPool.Count; i++)
        {
            if (selectedKeys.Add(remainingPool[i].Key))
            {
                selectedDefs.Add(remainingPool[i]);
            }
        }

        // A final shuffle mixes guaranteed and filler picks across slot positions.
        prng.Shuffle(selectedDefs);

        // The slot index equals the list position and keys SlotDefinitions, so Slots[i] and
        // SlotDefinitions[i] always describe the same commission.
        for (int i = 0; i < selectedDefs.Count; i++)
        {
            CommissionDefinition def = selectedDefs[i];
            var slot = new CommissionSlot(
                i,
                def.Key,
                def.Category,
                cycleIndex,
                CommissionSlotStatus.Available,
                default,
                0,
                board.NextCycleTick);
            board.Slots.Add(slot);
            board.SlotDefinitions.Add(i, def);
        }
    }

    /// <summary>
    /// A small generator with 64-bit xorshift state that returns the high 32 bits of the state
    /// times a constant; it is used only for shuffles here.
    /// </summary>
    private sealed class DeterministicPrng(ulong seed)
    {
        /// <summary>
        /// An all-zero xorshift state would stay zero forever, so a zero seed is replaced with a
        /// fixed nonzero one.
        /// </summary>
        private ulong _state = seed == 0 ? 9970080660167117403UL : seed;

        public uint Next()
        {
            _state ^= _state >> 12;
            _state ^= _state << 25;
            _state ^= _state >> 27;
            return (uint)((_state * 2685821657736338717UL) >> 32);
        }

        /// <summary>
        /// Reduces with a modulo; a max of zero or less returns 0 without advancing the state.
        /// </summary>
        public int Next(int max)
        {
            if (max <= 0) return 0;
            return (int)(Next() % (uint)max);
        }

        /// <summary>
        /// A Fisher–Yates shuffle from the end: for three items, index 2 swaps with a draw from 0
        /// to 2, then index 1 with a draw from 0 to 1. Lists of 0 or 1 items consume no draws.
        /// </summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Next(i + 1);
                T temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }
    }

    /// <summary>
    /// Holds a board's pool and its current cycle's slots; only this runtime mutates it, replacing
    /// slot entries rather than changing them.
    /// </summary>
    private sealed class MutableBoardState
    {
        public MutableBoardState(CommissionBoardPoolDefinition pool)
        {
            Pool = pool ?? throw new ArgumentNullException(nameof(pool));
            Slots = [];
            SlotDefinitions = [];
            // ulong.MaxValue marks a board with no generated cycle; a real cycle index is at most
            // uint.MaxValue, so the sentinel never matches one.
            CurrentCycleIndex = ulong.MaxValue;
        }

        public CommissionBoardPoolDefinition Pool { get; }
        public List<CommissionSlot> Slots { get; }
        public Dictionary<int, CommissionDefinition> SlotDefinitions { get; }
        public ulong CurrentCycleIndex { get; set; }
        public uint CycleStartTick { get; set; }
        public uint NextCycleTick { get; set; }
    }
}
