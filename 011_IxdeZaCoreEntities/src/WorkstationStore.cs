/*
 * Keeps an in-memory table of workstations keyed by voxel address, where each entry is an
 * immutable snapshot of its slots and any running recipe. Every change enters the mutation guard
 * and fails with MutationReserved if the guard is not entered. It then checks the caller's
 * expected per-station revision through TryCurrent, edits a copy of the slots, and stores a fresh
 * snapshot through Replace. Replace raises both that station's revision and the store-wide
 * revision. Advance runs timed batches and calls TryExchange once per batch to consume costs and
 * place the reward. CaptureSnapshot and ApplySnapshot save and restore the whole table in the
 * order given by CompareOrigins.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

public sealed class WorkstationSnapshot
{
    /// <summary>
    /// A private array exposed only as a read-only list. The store edits a clone from CopySlots, so
    /// older snapshots keep their contents.
    /// </summary>
    private readonly ItemStack[] _slots;

    /// <summary>
    /// The snapshot must have between one and MaximumSlots slots, and a valid recipe means the
    /// station is working. Work needs a positive batch length, at least one queued batch and
    /// progress below the batch length. For example, 20 ticks with progress 20 is rejected. An idle
    /// station must have all three work values at zero.
    /// </summary>
    public WorkstationSnapshot(
        VoxelAddress origin, uint revision, ContentHandle station, IReadOnlyList<ItemStack> slots,
        ContentHandle recipe = default, uint batchTicks = 0, uint progressTicks = 0, ushort batchesQueued = 0)
    {
        if (!station.IsValid) throw new ArgumentException("A workstation needs its content.", nameof(station));
        if (slots is null) throw new ArgumentNullException(nameof(slots));
        if (slots.Count < 1 || slots.Count > WorkstationStore.MaximumSlots)
            throw new ArgumentException("A workstation holds between one and the most slots allowed.", nameof(slots));
        bool working = recipe.IsValid;
        if (working && (batchTicks == 0 || batchesQueued == 0 || progressTicks >= batchTicks))
            throw new ArgumentException("Work under way needs a batch length, a batch to make and progress short of that length.");
        if (!working && (batchTicks != 0 || progressTicks != 0 || batchesQueued != 0))
            throw new ArgumentException("An idle workstation carries no work.");

        // The caller's list is copied, so later edits to it do not reach this snapshot.
        _slots = new ItemStack[slots.Count];
        for (int index = 0; index < _slots.Length; index++) _slots[index] = slots[index];
        Origin = origin;
        Revision = revision;
        Station = station;
        Recipe = recipe;
        BatchTicks = batchTicks;
        ProgressTicks = progressTicks;
        BatchesQueued = batchesQueued;
    }

    public VoxelAddress Origin { get; }
    public uint Revision { get; }
    public ContentHandle Station { get; }
    public IReadOnlyList<ItemStack> Slots => _slots;
    public ContentHandle Recipe { get; }
    public uint BatchTicks { get; }
    public uint ProgressTicks { get; }
    public ushort BatchesQueued { get; }
    public bool IsWorking => Recipe.IsValid;
    public bool IsEmpty
    {
        get
        {
            for (int index = 0; index < _slots.Length; index++) if (!_slots[index].IsEmpty) return false;
            return true;
        }
    }

    /// <summary>
    /// Adds up the quantities of every non-empty slot holding the item. The result is an int, so 32
    /// full ushort stacks still fit.
    /// </summary>
    public int Count(ContentHandle item)
    {
        int total = 0;
        for (int index = 0; index < _slots.Length; index++)
            if (!_slots[index].IsEmpty && _slots[index].Item == item) total += _slots[index].Quantity;
        return total;
    }

    internal ItemStack[] CopySlots() => (ItemStack[])_slots.Clone();
}

public sealed class WorkstationSetSnapshot
{
    private readonly WorkstationSnapshot[] _items;

    /// <summary>
    /// Rejects a null list, null rows, more than MaximumEntries rows and two rows at one origin. It
    /// then sorts the rows by CompareOrigins, so the stored order does not depend on the input
    /// order. The revision is taken as given.
    /// </summary>
    public WorkstationSetSnapshot(ulong revision, IReadOnlyList<WorkstationSnapshot> items)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        if (items.Count > WorkstationStore.MaximumEntries) throw new ArgumentException("Too many workstations.", nameof(items));
        _items = new WorkstationSnapshot[items.Count];
        var places = new HashSet<VoxelAddress>();
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index] ?? throw new ArgumentException("Workstation rows must not be null.", nameof(items));
            if (!places.Add(item.Origin)) throw new ArgumentException("There is one workstation to a place.", nameof(items));
            _items[index] = item;
        }
        Array.Sort(_items, (left, right) => WorkstationStore.CompareOrigins(left.Origin, right.Origin));
        Revision = revision;
    }

    public ulong Revision { get; }
    public IReadOnlyList<WorkstationSnapshot> Items => _items;
}

public sealed class WorkstationStore
{
    /// <summary>
    /// These limits are enforced both by the store and by the snapshot constructors, so
    /// ApplySnapshot cannot load more than they allow.
    /// </summary>
    public const int MaximumEntries = 1024;
    public const int MaximumSlots = 32;

    private readonly Dictionary<VoxelAddress, WorkstationSnapshot> _stations = new();
    private readonly StoreMutationReservation _mutations = new();
    /// <summary>
    /// A store-wide counter raised by one on every stored change. It is separate from each
    /// station's uint Revision.
    /// </summary>
    private ulong _revision;

    /// <summary>
    /// The reservation is returned as an IDisposable for the caller to dispose.
    /// </summary>
    public bool TryReserveMutations(out IDisposable reservation) => _mutations.TryReserve(out reservation);

    public int Count => _stations.Count;
    public ulong Revision => _revision;

    /// <summary>
    /// Reads go straight to the table without entering the mutation guard.
    /// </summary>
    public bool TryGet(VoxelAddress origin, out WorkstationSnapshot snapshot)
        => _stations.TryGetValue(origin, out snapshot!);

    /// <summary>
    /// Checks run in this order: guard, station content, slot count, place already taken, capacity.
    /// A new station starts at revision 1 with default stacks in every slot.
    /// </summary>
    public bool TryRegister(VoxelAddress origin, ContentHandle station, int slotCount, out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!station.IsValid) { error = WorkstationError.InvalidWork; return false; }
        if (slotCount < 1 || slotCount > MaximumSlots) { error = WorkstationError.InvalidSlot; return false; }
        if (_stations.ContainsKey(origin)) { error = WorkstationError.PlaceTaken; return false; }
        if (_stations.Count >= MaximumEntries) { error = WorkstationError.CapacityExceeded; return false; }
        snapshot = new WorkstationSnapshot(origin, 1, station, new ItemStack[slotCount]);
        _stations.Add(origin, snapshot);
        _revision = checked(_revision + 1);
        error = WorkstationError.None;
        return true;
    }

    public bool TryRemove(VoxelAddress origin, uint expectedRevision, out WorkstationSnapshot removed, out WorkstationError error)
    {
        removed = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        // The caller must present the station's current revision, or the call fails with NotFound
        // or StaleRevision.
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        _stations.Remove(origin);
        _revision = checked(_revision + 1);
        removed = current;
        return true;
    }

    public bool TryPut(
        VoxelAddress origin, uint expectedRevision, int slot, ItemStack stack, ushort maximumStack,
        out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        // The item and cap are checked before the slot index, so a bad stack reports InvalidItem
        // even when the slot is also out of range.
        if (stack.IsEmpty || maximumStack == 0) { error = WorkstationError.InvalidItem; return false; }
        if (slot < 0 || slot >= current.Slots.Count) { error = WorkstationError.InvalidSlot; return false; }
        var destination = current.Slots[slot];
        if (!destination.IsEmpty && destination.Item != stack.Item) { error = WorkstationError.SlotOccupied; return false; }
        // The sum is computed as an int before it is compared with the cap. For example, 40 held
        // plus 30 with a cap of 64 gives 70 and fails with CapacityExceeded rather than partly
        // filling the slot.
        int total = (destination.IsEmpty ? 0 : destination.Quantity) + stack.Quantity;
        if (total > maximumStack) { error = WorkstationError.CapacityExceeded; return false; }
        var slots = current.CopySlots();
        slots[slot] = new ItemStack(stack.Item, checked((ushort)total));
        snapshot = Replace(current, slots, current.Recipe, current.BatchTicks, current.ProgressTicks, current.BatchesQueued);
        return true;
    }

    public bool TryDeposit(
        VoxelAddress origin, uint expectedRevision, IReadOnlyList<ItemStack> stacks,
        Func<ContentHandle, ushort> maximumStack, bool onlyCheck,
        out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        // The null checks come before the guard, so they throw even while mutations are reserved.
        if (stacks is null) throw new ArgumentNullException(nameof(stacks));
        if (maximumStack is null) throw new ArgumentNullException(nameof(maximumStack));
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        // All stacks are placed into a scratch copy. Any failure returns before Replace, so
        // nothing is stored unless every stack fits.
        var slots = current.CopySlots();
        for (int index = 0; index < stacks.Count; index++)
        {
            var stack = stacks[index];
            if (stack.IsEmpty) { error = WorkstationError.InvalidItem; return false; }
            ushort cap = maximumStack(stack.Item);
            if (cap == 0) { error = WorkstationError.InvalidItem; return false; }
            int remaining = stack.Quantity;
            // Existing stacks of the same item are topped up first, and only then are empty slots
            // used. For example, with a cap of 64, slots [A 60, empty, empty] and a deposit of A
            // 100, the first slot reaches 64, the second gets 64 and the third gets 32.
            for (int slotIndex = 0; slotIndex < slots.Length && remaining > 0; slotIndex++)
            {
                var existing = slots[slotIndex];
                if (existing.IsEmpty || existing.Item != stack.Item || existing.Quantity >= cap) continue;
                int added = Math.Min(remaining, cap - existing.Quantity);
                slots[slotIndex] = new ItemStack(stack.Item, checked((ushort)(existing.Quantity + added)));
                remaining -= added;
            }
            for (int slotIndex = 0; slotIndex < slots.Length && remaining > 0; slotIndex++)
            {
                if (!slots[slotIndex].IsEmpty) continue;
                int added = Math.Min(remaining, cap);
                slots[slotIndex] = new ItemStack(stack.Item, checked((ushort)added));
                remaining -= added;
            }
            if (remaining > 0) { error = WorkstationError.CapacityExceeded; return false; }
        }
        // A dry run or an empty list returns the current snapshot without raising any revision.
        snapshot = onlyCheck || stacks.Count == 0 ? current : Replace(current, slots, current.Recipe, current.BatchTicks, current.ProgressTicks, current.BatchesQueued);
        return true;
    }

    /// <summary>
    /// The caller supplies the complete new layout, which may only move, split or merge items
    /// already present. Each item's new total must exactly equal its old total, and each stack must
    /// be within its cap. The station must be idle and the slot count unchanged.
    /// </summary>
    public bool TryRearrange(
        VoxelAddress origin, uint expectedRevision, IReadOnlyList<ItemStack> slots,
        Func<ContentHandle, ushort> maximumStack,
        out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        if (slots is null) throw new ArgumentNullException(nameof(slots));
        if (maximumStack is null) throw new ArgumentNullException(nameof(maximumStack));
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        if (current.IsWorking) { error = WorkstationError.AlreadyWorking; return false; }
        if (slots.Count != current.Slots.Count) { error = WorkstationError.InvalidSlot; return false; }
        // Holds the old per-item totals. Each stack in the new layout is subtracted from these,
        // and an item the old slots never held fails the lookup.
        var available = new Dictionary<ContentHandle, int>();
        for (int index = 0; index < current.Slots.Count; index++)
        {
            var existing = current.Slots[index];
            if (existing.IsEmpty) continue;
            available.TryGetValue(existing.Item, out int total);
            available[existing.Item] = total + existing.Quantity;
        }
        var next = new ItemStack[slots.Count];
        for (int index = 0; index < slots.Count; index++)
        {
            var stack = slots[index];
            next[index] = stack;
            if (stack.IsEmpty) continue;
            ushort cap = maximumStack(stack.Item);
            if (cap == 0 || stack.Quantity > cap || !available.TryGetValue(stack.Item, out int total) || total < stack.Quantity)
            {
                error = WorkstationError.InvalidItem;
                return false;
            }
            available[stack.Item] = total - stack.Quantity;
        }
        // A nonzero leftover means the new layout lost items. For example, old [A 10, A 5] and new
        // [A 14, empty] leaves 1 and fails.
        foreach (int remaining in available.Values)
            if (remaining != 0) { error = WorkstationError.InvalidItem; return false; }
        snapshot = Replace(current, next, current.Recipe, current.BatchTicks, current.ProgressTicks, current.BatchesQueued);
        return true;
    }

    public bool TryTake(
        VoxelAddress origin, uint expectedRevision, int slot, ushort quantity,
        out ItemStack taken, out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        taken = ItemStack.Empty;
        snapshot = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        if (slot < 0 || slot >= current.Slots.Count) { error = WorkstationError.InvalidSlot; return false; }
        var held = current.Slots[slot];
        // A quantity of zero or more than the slot holds fails. Taking the whole stack leaves the
        // slot empty.
        if (quantity == 0 || held.IsEmpty || held.Quantity < quantity) { error = WorkstationError.InsufficientQuantity; return false; }
        var slots = current.CopySlots();
        int left = held.Quantity - quantity;
        // The remainder lies between zero and the held quantity, so the ushort cast keeps its
        // value.
        slots[slot] = left == 0 ? ItemStack.Empty : new ItemStack(held.Item, (ushort)left);
        taken = new ItemStack(held.Item, quantity);
        snapshot = Replace(current, slots, current.Recipe, current.BatchTicks, current.ProgressTicks, current.BatchesQueued);
        return true;
    }

    /// <summary>
    /// Only the recipe and timing are set, with progress starting at zero. Costs are not checked
    /// here; they are checked per batch in Advance.
    /// </summary>
    public bool TryStart(
        VoxelAddress origin, uint expectedRevision, ContentHandle recipe, uint batchTicks, ushort batches,
        out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        if (current.IsWorking) { error = WorkstationError.AlreadyWorking; return false; }
        if (!recipe.IsValid || batchTicks == 0 || batches == 0) { error = WorkstationError.InvalidWork; return false; }
        snapshot = Replace(current, current.CopySlots(), recipe, batchTicks, 0, batches);
        return true;
    }

    public bool TryStop(VoxelAddress origin, uint expectedRevision, out WorkstationSnapshot snapshot, out WorkstationError error)
    {
        snapshot = null!;
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) { error = WorkstationError.MutationReserved; return false; }
        if (!TryCurrent(origin, expectedRevision, out var current, out error)) return false;
        if (!current.IsWorking) { error = WorkstationError.NotWorking; return false; }
        // Clears the recipe and every queued batch. Items stay in the slots and no progress is
        // kept.
        snapshot = Replace(current, current.CopySlots(), default, 0, 0, 0);
        return true;
    }

    /// <summary>
    /// Advance takes no expected revision and throws when the guard is not entered. It returns zero
    /// when no time has passed, the origin is unknown or the station is idle. Otherwise it returns
    /// the number of batches finished.
    /// </summary>
    public int Advance(
        VoxelAddress origin, ulong elapsedTicks, IReadOnlyList<ItemStack> costs,
        ItemStack reward, ushort maximumRewardStack, int rewardSlot = -1)
    {
        if (costs is null) throw new ArgumentNullException(nameof(costs));
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Workstation mutations are reserved.");
        if (elapsedTicks == 0 || !_stations.TryGetValue(origin, out var current) || !current.IsWorking) return 0;
        int completed = 0;
        // Multiplying in ulong keeps the uint-by-ushort product from overflowing.
        ulong available = (ulong)current.BatchTicks * current.BatchesQueued;
        // Elapsed time is capped at the time needed for every queued batch. For example, with
        // 10-tick batches, 3 queued, progress 4 and 25 elapsed, remaining is 29, so two batches
        // finish, leaving 1 batch and progress 9.
        ulong remaining = current.ProgressTicks + Math.Min(elapsedTicks, available);
        ushort batches = current.BatchesQueued;
        var slots = current.CopySlots();
        bool blocked = false;
        while (batches > 0 && remaining >= current.BatchTicks)
        {
            if (!TryExchange(slots, costs, reward, maximumRewardStack, rewardSlot)) { blocked = true; break; }
            remaining -= current.BatchTicks;
            batches--;
            completed++;
        }
        // A blocked batch ends the work and drops the leftover progress and queued batches.
        // Batches already finished in this call keep their exchanges.
        if (blocked || batches == 0) Replace(current, slots, default, 0, 0, 0);
        else Replace(current, slots, current.Recipe, current.BatchTicks, checked((uint)remaining), batches);
        return completed;
    }

    /// <summary>
    /// Builds a new array sorted by CompareOrigins on each call, or returns a shared empty array.
    /// </summary>
    public IReadOnlyList<WorkstationSnapshot> CaptureAll()
    {
        if (_stations.Count == 0) return Array.Empty<WorkstationSnapshot>();
        var values = new WorkstationSnapshot[_stations.Count];
        int index = 0;
        foreach (var station in _stations.Values) values[index++] = station;
        Array.Sort(values, (left, right) => CompareOrigins(left.Origin, right.Origin));
        return values;
    }

    public WorkstationSetSnapshot CaptureSnapshot() => new(_revision, CaptureAll());

    /// <summary>
    /// Replaces the whole table and the store revision with the snapshot's. The snapshot objects
    /// are stored by reference, and the set constructor has already ruled out duplicate origins.
    /// </summary>
    public void ApplySnapshot(WorkstationSetSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        using var mutation = _mutations.EnterMutation();
        if (!mutation.IsEntered) throw new InvalidOperationException("Workstation mutations are reserved.");
        _stations.Clear();
        for (int index = 0; index < snapshot.Items.Count; index++) _stations.Add(snapshot.Items[index].Origin, snapshot.Items[index]);
        _revision = snapshot.Revision;
    }

    /// <summary>
    /// Orders by chunk X, then Y, then Z, then local index. This gives a fixed order for captures
    /// and saved sets.
    /// </summary>
    public static int CompareOrigins(VoxelAddress left, VoxelAddress right)
    {
        int comparison = left.Chunk.X.CompareTo(right.Chunk.X);
        if (comparison != 0) return comparison;
        comparison = left.Chunk.Y.CompareTo(right.Chunk.Y);
        if (comparison != 0) return comparison;
        comparison = left.Chunk.Z.CompareTo(right.Chunk.Z);
        return comparison != 0 ? comparison : left.LocalIndex.CompareTo(right.LocalIndex);
    }

    /// <summary>
    /// Works on a clone and copies it back only on success, so a failed exchange leaves the slots
    /// untouched. Costs are drawn in slot order from every slot except the reward slot. A
    /// rewardSlot of -1 merges the reward the way TryDeposit does, and an index past the end fails.
    /// </summary>
    private static bool TryExchange(
        ItemStack[] slots, IReadOnlyList<ItemStack> costs, ItemStack reward,
        ushort maximumRewardStack, int rewardSlot)
    {
        if (rewardSlot >= slots.Length) return false;
        var next = (ItemStack[])slots.Clone();
        for (int costIndex = 0; costIndex < costs.Count; costIndex++)
        {
            var cost = costs[costIndex];
            if (cost.IsEmpty) return false;
            int remaining = cost.Quantity;
            for (int slotIndex = 0; slotIndex < next.Length && remaining > 0; slotIndex++)
            {
                // Costs are never taken from the reward slot.
                if (slotIndex == rewardSlot) continue;
                var held = next[slotIndex];
                if (held.IsEmpty || held.Item != cost.Item) continue;
                int used = Math.Min(remaining, held.Quantity);
                int left = held.Quantity - used;
                next[slotIndex] = left == 0 ? ItemStack.Empty : new ItemStack(held.Item, (ushort)left);
                remaining -= used;
            }
            // Any cost that cannot be fully paid fails the whole exchange, even if earlier costs
            // were already drawn in the clone.
            if (remaining > 0) return false;
        }
        // Costs are removed before the reward is placed, so a slot emptied by a cost can take the
        // reward. A fixed slot must be empty or hold the same item, and the total must stay within
        // maximumRewardStack.
        if (!reward.IsEmpty && rewardSlot >= 0)
        {
            var current = next[rewardSlot];
            if (maximumRewardStack == 0 || (!current.IsEmpty && current.Item != reward.Item)) return false;
            int total = (current.IsEmpty ? 0 : current.Quantity) + reward.Quantity;
            if (total > maximumRewardStack) return false;
            next[rewardSlot] = new ItemStack(reward.Item, checked((ushort)total));
        }
        else if (!reward.IsEmpty)
        {
            // Without a fixed slot, same-item stacks are topped up first and then empty slots are
            // filled, with a cap of zero treated as failure.
            if (maximumRewardStack == 0) return false;
            int remaining = reward.Quantity;
            for (int slotIndex = 0; slotIndex < next.Length && remaining > 0; slotIndex++)
            {
                var existing = next[slotIndex];
                if (existing.IsEmpty || existing.Item != reward.Item || existing.Quantity >= maximumRewardStack) continue;
                int added = Math.Min(remaining, maximumRewardStack - existing.Quantity);
                next[slotIndex] = new ItemStack(reward.Item, checked((ushort)(existing.Quantity + added)));
                remaining -= added;
            }
            for (int slotIndex = 0; slotIndex < next.Length && remaining > 0; slotIndex++)
            {
                if (!next[slotIndex].IsEmpty) continue;
                int added = Math.Min(remaining, maximumRewardStack);
                next[slotIndex] = new ItemStack(reward.Item, checked((ushort)added));
                remaining -= added;
            }
            if (remaining > 0) return false;
        }
        Array.Copy(next, slots, slots.Length);
        return true;
    }

    private bool TryCurrent(VoxelAddress origin, uint expectedRevision, out WorkstationSnapshot current, out WorkstationError error)
    {
        // NotFound and StaleRevision are reported separately, so callers can tell a missing
        // station from an outdated view of it.
        if (!_stations.TryGetValue(origin, out current!)) { error = WorkstationError.NotFound; return false; }
        if (current.Revision != expectedRevision) { error = WorkstationError.StaleRevision; return false; }
        error = WorkstationError.None;
        return true;
    }

    private WorkstationSnapshot Replace(WorkstationSnapshot current, ItemStack[] slots, ContentHandle recipe,
        uint batchTicks, uint progressTicks, ushort batchesQueued)
    {
        // The station revision wraps from uint.MaxValue to 1, skipping 0. The store revision is
        // checked arithmetic and throws OverflowException at ulong.MaxValue.
        uint revision = current.Revision == uint.MaxValue ? 1u : current.Revision + 1u;
        // The snapshot constructor checks its rules again, so any invalid combination of work
        // values throws here.
        var replacement = new WorkstationSnapshot(current.Origin, revision, current.Station, slots, recipe, batchTicks, progressTicks, batchesQueued);
        _stations[current.Origin] = replacement;
        _revision = checked(_revision + 1);
        return replacement;
    }
}
