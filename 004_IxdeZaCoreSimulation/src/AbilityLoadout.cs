/*
 * Keeps each owner's ability loadout as an immutable snapshot of slot entries, sorted by slot with
 * no slot repeated. AbilityLoadoutStore holds the current snapshot per owner and swaps it
 * wholesale on every change. Each Try mutation must be given the revision the caller last saw,
 * builds a fresh entry list, and stores a new snapshot whose revision is one higher, so stale
 * writers are refused instead of overwriting. Every mutation first enters the shared
 * StoreMutationReservation and gives up when entry is refused. DeriveFormulaBudget turns the
 * Arcana equipment slot into a formula budget.
 */
using System;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public readonly struct AbilityLoadoutEntry : IEquatable<AbilityLoadoutEntry>
{
    public const byte MaxSlots = 6;
    /// <summary>
    /// Slot is a byte, so only the upper bound needs checking; valid slots are 0 to 5.
    /// </summary>
    public AbilityLoadoutEntry(byte slot, AbilityInvocation invocation, LoadoutSlotDisabledReason disabledReason = LoadoutSlotDisabledReason.None)
    {
        if (slot >= MaxSlots) throw new ArgumentOutOfRangeException(nameof(slot), $"Slot must be between 0 and {MaxSlots - 1}.");
        Slot = slot; Invocation = invocation; DisabledReason = disabledReason;
    }
    public byte Slot { get; }
    public AbilityInvocation Invocation { get; }
    public LoadoutSlotDisabledReason DisabledReason { get; }
    public bool IsDisabled => DisabledReason != LoadoutSlotDisabledReason.None;
    /// <summary>
    /// Equality and the hash code use the same three fields, so entries behave consistently as
    /// dictionary keys and in comparisons.
    /// </summary>
    public bool Equals(AbilityLoadoutEntry other) =>
        Slot == other.Slot && Invocation.Equals(other.Invocation) && DisabledReason == other.DisabledReason;
    public override bool Equals(object? obj) => obj is AbilityLoadoutEntry other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Slot, Invocation, (byte)DisabledReason);
    public static bool operator ==(AbilityLoadoutEntry left, AbilityLoadoutEntry right) => left.Equals(right);
    public static bool operator !=(AbilityLoadoutEntry left, AbilityLoadoutEntry right) => !left.Equals(right);
}

public sealed class AbilityLoadoutSnapshot
{
    private readonly ReadOnlyCollection<AbilityLoadoutEntry> _entries;
    public AbilityLoadoutSnapshot(EntityId owner, uint revision, System.Collections.Generic.IEnumerable<AbilityLoadoutEntry> entries)
    {
        if (!owner.IsValid) throw new ArgumentException("Loadout owner must be valid.", nameof(owner));
        Owner = owner; Revision = revision;
        var array = AbilityRuntimeState.CopyToArray(entries);
        // Sorting keeps Entries in slot order and puts duplicate slots next to each other. For
        // example, slots 3, 1, 3 become 1, 3, 3, and the check throws at the second 3. Because
        // slots are distinct and below MaxSlots, a snapshot holds at most six entries.
        if (array.Length > 1) Array.Sort(array, (a, b) => a.Slot.CompareTo(b.Slot));
        for (int index = 1; index < array.Length; index++) if (array[index].Slot == array[index - 1].Slot) throw new ArgumentException($"Duplicate loadout slot {array[index].Slot}.", nameof(entries));
        _entries = Array.AsReadOnly(array);
    }
    public EntityId Owner { get; }
    public uint Revision { get; }
    public System.Collections.Generic.IReadOnlyList<AbilityLoadoutEntry> Entries => _entries;
    /// <summary>
    /// This is a linear scan over at most six entries. When the slot is empty it returns false and
    /// a default entry.
    /// </summary>
    public bool TryGetEntry(byte slot, out AbilityLoadoutEntry entry)
    {
        for (int index = 0; index < _entries.Count; index++) if (_entries[index].Slot == slot) { entry = _entries[index]; return true; }
        entry = default; return false;
    }
}

public static class EquipmentBudgetExtensions
{
    /// <summary>
    /// A null equipment snapshot or an empty Arcana slot gives KernelOnly. A maximum complexity of
    /// zero also maps to KernelOnly, whatever the item's other limits are.
    /// </summary>
    public static FormulaBudget DeriveFormulaBudget(this EquipmentSnapshot equipment)
    {
        if (equipment is not null && equipment.TryGetEquipped(EquipmentSlot.Arcana, out EquippedItem item))
            return item.FormulaBudget.MaximumComplexity == 0
                ? FormulaBudget.KernelOnly
                : new FormulaBudget(item.FormulaBudget.MaximumComplexity, item.FormulaBudget.MaximumWidth,
                    item.FormulaBudget.MaximumHeight, item.FormulaBudget.MaximumPotency, item.FormulaBudget.MaximumReachMillimeters);
        return FormulaBudget.KernelOnly;
    }
}

public sealed class AbilityLoadoutStore
{
    private readonly StoreMutationReservation _mutations = new();
    private readonly System.Collections.Generic.Dictionary<EntityId, AbilityLoadoutSnapshot> _loadouts = new();
    /// <summary>
    /// Hands out a reservation from the same object that guards every mutation below. Those methods
    /// refuse whenever EnterMutation reports IsEntered as false.
    /// </summary>
    public bool TryReserveMutations(out IDisposable reservation) => _mutations.TryReserve(out reservation!);
    public bool TryGet(EntityId owner, out AbilityLoadoutSnapshot snapshot) => _loadouts.TryGetValue(owner, out snapshot!);
    /// <summary>
    /// A new loadout starts at revision 0 with no entries. Creating one twice for the same owner
    /// throws instead of resetting it.
    /// </summary>
    public void Create(EntityId owner)
    {
        using var mutation = _mutations.EnterMutation(); if (!mutation.IsEntered) throw new InvalidOperationException("Ability definition mutations are reserved.");
        if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
        if (_loadouts.ContainsKey(owner)) throw new InvalidOperationException($"Loadout already exists for {owner}.");
        _loadouts[owner] = new AbilityLoadoutSnapshot(owner, 0, Array.Empty<AbilityLoadoutEntry>());
    }
    public bool TrySetEntry(EntityId owner, uint expectedRevision, byte slot, AbilityInvocation invocation,
        out AbilityLoadoutSnapshot snapshot, LoadoutSlotDisabledReason disabledReason = LoadoutSlotDisabledReason.None)
    {
        // When the mutation cannot be entered, the snapshot is null and nothing changes.
        using var mutation = _mutations.EnterMutation(); if (!mutation.IsEntered) { snapshot = null!; return false; }
        // Optimistic concurrency check. For an unknown owner the out snapshot is null. On a
        // revision mismatch it is the stored snapshot, so the caller can retry with its Revision.
        // For example, expecting 3 while 4 is stored returns false along with revision 4.
        if (!_loadouts.TryGetValue(owner, out var current) || current.Revision != expectedRevision) { snapshot = current!; return false; }
        // Any existing entry for the slot is dropped and the new one is appended; the snapshot
        // constructor re-sorts. An out-of-range slot throws here, before anything is stored.
        var entries = CopyEntriesExceptSlot(current.Entries, slot, 1); entries.Add(new AbilityLoadoutEntry(slot, invocation, disabledReason));
        // The checked add makes a revision of uint.MaxValue throw OverflowException instead of
        // wrapping back to 0, where an old expected revision could match again.
        snapshot = new AbilityLoadoutSnapshot(owner, checked(current.Revision + 1), entries); _loadouts[owner] = snapshot; return true;
    }
    public bool TrySetDisabledReason(EntityId owner, uint expectedRevision, byte slot, LoadoutSlotDisabledReason reason, out AbilityLoadoutSnapshot snapshot)
    {
        using var mutation = _mutations.EnterMutation(); if (!mutation.IsEntered) { snapshot = null!; return false; }
        if (!_loadouts.TryGetValue(owner, out var current) || current.Revision != expectedRevision) { snapshot = current!; return false; }
        // Only an occupied slot can have its reason changed. The existing invocation is kept and
        // only the disabled reason is replaced.
        if (!current.TryGetEntry(slot, out var entry)) { snapshot = current; return false; }
        var entries = CopyEntriesExceptSlot(current.Entries, slot, 1); entries.Add(new AbilityLoadoutEntry(slot, entry.Invocation, reason));
        snapshot = new AbilityLoadoutSnapshot(owner, checked(current.Revision + 1), entries); _loadouts[owner] = snapshot; return true;
    }
    public bool TryClearSlot(EntityId owner, uint expectedRevision, byte slot, out AbilityLoadoutSnapshot snapshot)
    {
        using var mutation = _mutations.EnterMutation(); if (!mutation.IsEntered) { snapshot = null!; return false; }
        if (!_loadouts.TryGetValue(owner, out var current) || current.Revision != expectedRevision) { snapshot = current!; return false; }
        // Clearing an empty slot returns false with the unchanged snapshot and does not bump the
        // revision.
        if (!current.TryGetEntry(slot, out _)) { snapshot = current; return false; }
        var entries = CopyEntriesExceptSlot(current.Entries, slot, 0);
        snapshot = new(owner, checked(current.Revision + 1), entries); _loadouts[owner] = snapshot; return true;
    }
    /// <summary>
    /// extraCapacity is 1 when the caller will append a replacement entry and 0 when clearing, so
    /// the list is sized once.
    /// </summary>
    private static System.Collections.Generic.List<AbilityLoadoutEntry> CopyEntriesExceptSlot(System.Collections.Generic.IReadOnlyList<AbilityLoadoutEntry> currentEntries, byte excludedSlot, int extraCapacity)
    {
        var entries = new System.Collections.Generic.List<AbilityLoadoutEntry>(currentEntries.Count + extraCapacity);
        for (int index = 0; index < currentEntries.Count; index++) if (currentEntries[index].Slot != excludedSlot) entries.Add(currentEntries[index]);
        return entries;
    }
    /// <summary>
    /// Discards every stored loadout and then loads the given ones. A null sequence leaves the
    /// store empty, null snapshots are skipped, and a later snapshot for the same owner overwrites
    /// an earlier one. Revisions are taken exactly as given.
    /// </summary>
    public void ReplaceAll(System.Collections.Generic.IEnumerable<AbilityLoadoutSnapshot> snapshots)
    {
        using var mutation = _mutations.EnterMutation(); if (!mutation.IsEntered) throw new InvalidOperationException("Ability definition mutations are reserved.");
        _loadouts.Clear(); if (snapshots is null) return;
        foreach (var snapshot in snapshots) if (snapshot is not null) _loadouts[snapshot.Owner] = snapshot;
    }
}
