/*
 * Builds immutable, validated snapshots of the player HUD: ability slots, hotbar item slots,
 * inventory slots, and a player-level snapshot that holds them. Every constructor checks its
 * invariants and throws on bad input, so any snapshot that exists is internally consistent. The
 * player snapshot copies each caller list into its own array and sorts the ability and item slots
 * by slot index, rejecting duplicates. It also sorts the learned ability keys and rejects invalid
 * or repeated ones, and requires any inventory to be exactly 36 slots in order. The copies are
 * exposed only through read-only wrappers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Unity.Profiling;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// One ability button in one of six slots (0–5), in one of two forms. An Authored ability is
    /// named by a valid ContentKey and has an empty DisplayName. A Formula ability carries a
    /// literal DisplayName and a default NameKey. PresentationKind tells readers which name field
    /// to use.
    /// </summary>
    public readonly struct IxdeZaAbilityUiSnapshot
    {
        private readonly int _slot;
        private readonly IxdeZaAbilityPresentationKind _presentationKind;
        private readonly ContentKey _nameKey;
        private readonly string _displayName;
        private readonly int _resourceCost;
        private readonly IxdeZaAbilityAvailability _availability;
        private readonly bool _unlocked;
        private readonly uint _cooldownSeconds;

        /// <summary>
        /// Derives availability instead of taking it. If not unlocked the result is Locked,
        /// otherwise a nonzero cooldown gives Cooldown and zero gives Ready. For example,
        /// unlocked=true with cooldown 3 gives Cooldown, and unlocked=false with cooldown 5 gives
        /// Locked while still storing 5 seconds.
        /// </summary>
        public IxdeZaAbilityUiSnapshot(
            int slot,
            ContentKey nameKey,
            int resourceCost,
            bool unlocked,
            uint cooldownSeconds)
        {
            // Casting to uint turns negative slots into huge values, so one comparison rejects
            // both -1 (4294967295 after the cast) and 6 or more.
            if ((uint)slot >= 6u) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            if (!nameKey.IsValid) { throw new ArgumentException("Ability name key must be valid.", nameof(nameKey)); }
            if (resourceCost < 0) { throw new ArgumentOutOfRangeException(nameof(resourceCost)); }
            _slot = slot;
            _presentationKind = IxdeZaAbilityPresentationKind.Authored;
            _nameKey = nameKey;
            _displayName = string.Empty;
            _resourceCost = resourceCost;
            _unlocked = unlocked;
            _cooldownSeconds = cooldownSeconds;
            _availability = !unlocked
                ? IxdeZaAbilityAvailability.Locked
                : cooldownSeconds > 0u
                    ? IxdeZaAbilityAvailability.Cooldown
                    : IxdeZaAbilityAvailability.Ready;
        }

        /// <summary>
        /// Backs the Formula factory. A blank name is allowed only for Unavailable, and a nonzero
        /// cooldown must appear exactly when availability is Cooldown. Unlocked is derived rather
        /// than passed, so it is true only for Ready and Cooldown.
        /// </summary>
        private IxdeZaAbilityUiSnapshot(
            int slot,
            string displayName,
            int resourceCost,
            IxdeZaAbilityAvailability availability,
            uint cooldownSeconds)
        {
            if ((uint)slot >= 6u) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            if (resourceCost < 0) { throw new ArgumentOutOfRangeException(nameof(resourceCost)); }
            // Enum.IsDefined rejects integers cast into the enum that match no declared member.
            if (!Enum.IsDefined(typeof(IxdeZaAbilityAvailability), availability))
            {
                throw new ArgumentOutOfRangeException(nameof(availability));
            }
            if (availability != IxdeZaAbilityAvailability.Unavailable
                && string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException(
                    "An available formula display name must not be blank.", nameof(displayName));
            }
            if (availability == IxdeZaAbilityAvailability.Cooldown && cooldownSeconds == 0u)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cooldownSeconds), "Cooldown availability requires remaining time.");
            }
            if (availability != IxdeZaAbilityAvailability.Cooldown && cooldownSeconds != 0u)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cooldownSeconds), "Only cooldown availability may include remaining time.");
            }
            _slot = slot;
            _presentationKind = IxdeZaAbilityPresentationKind.Formula;
            _nameKey = default;
            // A null name can only reach here with Unavailable availability; it is stored as an
            // empty string so readers never see null.
            _displayName = displayName ?? string.Empty;
            _resourceCost = resourceCost;
            _availability = availability;
            _unlocked = availability == IxdeZaAbilityAvailability.Ready
                || availability == IxdeZaAbilityAvailability.Cooldown;
            _cooldownSeconds = cooldownSeconds;
        }

        /// <summary>
        /// Backs the Authored factory and repeats its checks. Passing false for the last argument
        /// always throws, so only the factory's call with true yields a value.
        /// </summary>
        private IxdeZaAbilityUiSnapshot(
            int slot,
            ContentKey nameKey,
            int resourceCost,
            IxdeZaAbilityAvailability availability,
            uint cooldownSeconds,
            bool authored)
        {
            if ((uint)slot >= 6u) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            if (!nameKey.IsValid) { throw new ArgumentException("Ability name key must be valid.", nameof(nameKey)); }
            if (resourceCost < 0) { throw new ArgumentOutOfRangeException(nameof(resourceCost)); }
            if (!authored || !Enum.IsDefined(typeof(IxdeZaAbilityAvailability), availability))
            {
                throw new ArgumentOutOfRangeException(nameof(availability));
            }
            if (availability == IxdeZaAbilityAvailability.Cooldown && cooldownSeconds == 0u)
            {
                throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
            }
            if (availability != IxdeZaAbilityAvailability.Cooldown && cooldownSeconds != 0u)
            {
                throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
            }
            _slot = slot;
            _presentationKind = IxdeZaAbilityPresentationKind.Authored;
            _nameKey = nameKey;
            _displayName = string.Empty;
            _resourceCost = resourceCost;
            _availability = availability;
            _unlocked = availability == IxdeZaAbilityAvailability.Ready
                || availability == IxdeZaAbilityAvailability.Cooldown;
            _cooldownSeconds = cooldownSeconds;
        }

        /// <summary>
        /// All validation for Formula abilities happens in the private constructor this calls.
        /// </summary>
        public static IxdeZaAbilityUiSnapshot Formula(
            int slot,
            string displayName,
            int resourceCost,
            IxdeZaAbilityAvailability availability,
            uint cooldownSeconds)
        {
            return new IxdeZaAbilityUiSnapshot(
                slot, displayName, resourceCost, availability, cooldownSeconds);
        }

        /// <summary>
        /// Unlike the public constructor, this takes availability directly, so Unavailable can be
        /// expressed for an authored ability. The cooldown must be nonzero exactly when
        /// availability is Cooldown, e.g. Ready with 2 seconds throws.
        /// </summary>
        public static IxdeZaAbilityUiSnapshot Authored(
            int slot,
            ContentKey nameKey,
            int resourceCost,
            IxdeZaAbilityAvailability availability,
            uint cooldownSeconds)
        {
            if ((uint)slot >= 6u) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            if (!nameKey.IsValid) { throw new ArgumentException("Ability name key must be valid.", nameof(nameKey)); }
            if (resourceCost < 0) { throw new ArgumentOutOfRangeException(nameof(resourceCost)); }
            if (!Enum.IsDefined(typeof(IxdeZaAbilityAvailability), availability))
            {
                throw new ArgumentOutOfRangeException(nameof(availability));
            }
            if (availability == IxdeZaAbilityAvailability.Cooldown && cooldownSeconds == 0u)
            {
                throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
            }
            if (availability != IxdeZaAbilityAvailability.Cooldown && cooldownSeconds != 0u)
            {
                throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
            }
            return new IxdeZaAbilityUiSnapshot(
                slot, nameKey, resourceCost, availability, cooldownSeconds, true);
        }

        public int Slot => _slot;
        public IxdeZaAbilityPresentationKind PresentationKind => _presentationKind;
        public ContentKey NameKey => _nameKey;
        public string DisplayName => _displayName;
        public int ResourceCost => _resourceCost;
        public IxdeZaAbilityAvailability Availability => _availability;
        public bool Unlocked => _unlocked;
        public uint CooldownSeconds => _cooldownSeconds;
        /// <summary>
        /// True only for Ready. A Cooldown ability is unlocked but not ready.
        /// </summary>
        public bool IsReady => Availability == IxdeZaAbilityAvailability.Ready;
    }

    /// <summary>
    /// One hotbar item slot, 0–8. A slot is empty exactly when NameKey is invalid, and an empty
    /// slot must have quantity 0 and no display text. A named slot needs quantity 1 or more but may
    /// have a blank display name.
    /// </summary>
    public readonly struct IxdeZaItemSlotUiSnapshot
    {
        public IxdeZaItemSlotUiSnapshot(int slot, ContentKey nameKey, ushort quantity, bool selected, string displayName = "")
        {
            if ((uint)slot >= 9u) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            if (nameKey.IsValid && quantity == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity), "A named item slot must have a positive quantity.");
            }
            if (!nameKey.IsValid && quantity != 0)
            {
                throw new ArgumentException("An empty item slot cannot have a quantity.", nameof(quantity));
            }
            if (!nameKey.IsValid && !string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("An empty item slot cannot carry display text.", nameof(displayName));
            }
            // DisplayName is trimmed and null becomes empty, so "  Rope " is stored as "Rope".
            Slot = slot; NameKey = nameKey; DisplayName = (displayName ?? string.Empty).Trim(); Quantity = quantity; Selected = selected;
        }
        public int Slot { get; }
        public ContentKey NameKey { get; }
        public string DisplayName { get; }
        public ushort Quantity { get; }
        public bool Selected { get; }
        public bool IsEmpty => !NameKey.IsValid;
    }

    /// <summary>
    /// One of 36 inventory slots, where slots 0–8 also back the hotbar. Emptiness is decided by
    /// ItemKey, not NameKey. A populated slot needs a positive quantity plus either a valid NameKey
    /// or a non-blank display name. An empty slot may carry none of these.
    /// </summary>
    public readonly struct IxdeZaInventorySlotUiSnapshot
    {
        public const int CanonicalSlotCount = 36;
        public const int CanonicalHotbarSlotCount = 9;

        public IxdeZaInventorySlotUiSnapshot(
            int slot, ContentKey itemKey, ContentKey nameKey, ushort quantity,
            bool selected, string displayName = "")
        {
            if ((uint)slot >= (uint)CanonicalSlotCount) { throw new ArgumentOutOfRangeException(nameof(slot)); }
            bool populated = itemKey.IsValid;
            if (populated && quantity == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity), "A populated inventory slot must have a positive quantity.");
            }
            if (!populated && (nameKey.IsValid || quantity != 0 || !string.IsNullOrWhiteSpace(displayName)))
            {
                throw new ArgumentException("An empty inventory slot cannot carry presentation or quantity data.");
            }
            if (populated && !nameKey.IsValid && string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("A populated inventory slot requires a localized name or readable display name.");
            }
            // Selection is limited to hotbar-backed slots, so slot 12 with selected=true throws
            // while slot 8 is accepted.
            if (selected && (uint)slot >= CanonicalHotbarSlotCount)
            {
                throw new ArgumentException("Only a hotbar-backed inventory slot can be selected.", nameof(selected));
            }
            Slot = slot; ItemKey = itemKey; NameKey = nameKey; Quantity = quantity;
            Selected = selected; DisplayName = (displayName ?? string.Empty).Trim();
        }

        public int Slot { get; }
        public ContentKey ItemKey { get; }
        public ContentKey NameKey { get; }
        public string DisplayName { get; }
        public ushort Quantity { get; }
        /// <summary>
        /// The same unsigned compare as the constructor; because the slot was already checked, this
        /// is just Slot &lt; 9.
        /// </summary>
        public bool IsHotbar => (uint)Slot < (uint)CanonicalHotbarSlotCount;
        public bool Selected { get; }
        public bool IsEmpty => !ItemKey.IsValid;
    }

    /// <summary>
    /// Immutable view of everything the player HUD shows. The constructor validates, copies and
    /// sorts the inputs once, and the getters only read the stored results.
    /// </summary>
    public sealed class IxdeZaPlayerUiSnapshot
    {
        private readonly ReadOnlyCollection<IxdeZaStatusUiSnapshot> _statuses;
        private readonly ReadOnlyCollection<IxdeZaAbilityUiSnapshot> _abilities;
        private readonly ReadOnlyCollection<IxdeZaItemSlotUiSnapshot> _items;
        private readonly ReadOnlyCollection<IxdeZaInventorySlotUiSnapshot> _inventorySlots;
        private readonly ReadOnlyCollection<IxdeZaCommissionSlotUiSnapshot> _activeCommissions;
        private readonly ReadOnlyCollection<ContentKey> _learnedAuthoredAbilities;
        /// <summary>
        /// Shared by all instances so each construction is timed under one profiler sample name.
        /// </summary>
        private static readonly ProfilerMarker ConstructionMarker = new("IxdeZa.Hud.SnapshotConstruction");

        /// <summary>
        /// Shorter overload: passes null commissions and false for profile reset, leaving the
        /// remaining optional arguments at their defaults, so no inventory or learned abilities are
        /// recorded.
        /// </summary>
        public IxdeZaPlayerUiSnapshot(
            IxdeZaPlayerUiMode mode,
            IxdeZaPlayerUiConnectionState connection,
            IxdeZaResourceUiSnapshot health,
            IxdeZaResourceUiSnapshot mana,
            ContentKey objectiveTitleKey,
            ContentKey objectiveStepKey,
            int objectiveCurrent,
            int objectiveRequired,
            IxdeZaTargetUiSnapshot target,
            IReadOnlyList<IxdeZaStatusUiSnapshot> statuses,
            IReadOnlyList<IxdeZaAbilityUiSnapshot> abilities,
            IReadOnlyList<IxdeZaItemSlotUiSnapshot> items,
            IxdeZaUiMessage notification)
            : this(mode, connection, health, mana, objectiveTitleKey, objectiveStepKey, objectiveCurrent,
                objectiveRequired, target, statuses, abilities, items, notification, null, false) { }

        /// <summary>
        /// Optional collections may be null and become empty, but statuses, abilities and items
        /// must not be null. Hunger and thirst default to default values, which the HasHunger and
        /// HasThirst checks read through their Maximum.
        /// </summary>
        public IxdeZaPlayerUiSnapshot(
            IxdeZaPlayerUiMode mode,
            IxdeZaPlayerUiConnectionState connection,
            IxdeZaResourceUiSnapshot health,
            IxdeZaResourceUiSnapshot mana,
            ContentKey objectiveTitleKey,
            ContentKey objectiveStepKey,
            int objectiveCurrent,
            int objectiveRequired,
            IxdeZaTargetUiSnapshot target,
            IReadOnlyList<IxdeZaStatusUiSnapshot> statuses,
            IReadOnlyList<IxdeZaAbilityUiSnapshot> abilities,
            IReadOnlyList<IxdeZaItemSlotUiSnapshot> items,
            IxdeZaUiMessage notification,
            IReadOnlyList<IxdeZaCommissionSlotUiSnapshot> activeCommissions,
            bool canResetProfile = false,
            uint abilityLoadoutRevision = 0u,
            IReadOnlyList<ContentKey> learnedAuthoredAbilities = null,
            IReadOnlyList<IxdeZaInventorySlotUiSnapshot> inventorySlots = null,
            uint inventoryRevision = 0u,
            IxdeZaResourceUiSnapshot hunger = default,
            IxdeZaResourceUiSnapshot thirst = default)
        {
            InventoryRevision = inventoryRevision;
            // The using declaration ends the profiler sample when the constructor exits, including
            // when a validation step below throws.
            using var constructScope = ConstructionMarker.Auto();
            if (!Enum.IsDefined(typeof(IxdeZaPlayerUiMode), mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
            if (!Enum.IsDefined(typeof(IxdeZaPlayerUiConnectionState), connection))
            {
                throw new ArgumentOutOfRangeException(nameof(connection));
            }
            if (statuses == null) { throw new ArgumentNullException(nameof(statuses)); }
            if (abilities == null) { throw new ArgumentNullException(nameof(abilities)); }
            if (items == null) { throw new ArgumentNullException(nameof(items)); }
            // Title and step keys come as a pair: both valid or both invalid.
            if (objectiveTitleKey.IsValid != objectiveStepKey.IsValid)
            {
                throw new ArgumentException("Objective title and step keys must both be present or absent.");
            }
            if (objectiveCurrent < 0) { throw new ArgumentOutOfRangeException(nameof(objectiveCurrent)); }
            // Requires 0 <= current <= required. Both 0 and 0 is allowed, while current 3 with
            // required 2 throws.
            if (objectiveRequired < 0 || objectiveCurrent > objectiveRequired)
            {
                throw new ArgumentOutOfRangeException(nameof(objectiveRequired));
            }
            // These caps mirror the slot ranges. With six ability slots and nine item slots,
            // unique slots could not exceed six or nine anyway, but the count checks fail before
            // any sorting work.
            if (statuses.Count > 16)
            {
                throw new ArgumentException("Player UI supports at most 16 visible statuses.", nameof(statuses));
            }
            if (abilities.Count > 6)
            {
                throw new ArgumentException("Player UI supports at most six abilities.", nameof(abilities));
            }
            if (items.Count > 9)
            {
                throw new ArgumentException("Player UI supports at most nine hotbar items.", nameof(items));
            }
            // Copies go into arrays owned by this snapshot, so later changes to the caller's lists
            // are not reflected here.
            IxdeZaStatusUiSnapshot[] ownedStatuses = CopyValues(statuses);
            // Sorted by slot so Abilities[i] follows slot order. Slots [3, 0, 3] sort to [0, 3, 3]
            // and then throw as duplicated.
            IxdeZaAbilityUiSnapshot[] ownedAbilities = CopySortedSlots(
                abilities, item => item.Slot, "ability");
            IxdeZaItemSlotUiSnapshot[] ownedItems = CopySortedSlots(items, item => item.Slot, "item");
            ContentKey[] ownedLearnedAbilities = CopyValues(
                learnedAuthoredAbilities ?? Array.Empty<ContentKey>());
            // Sorting before the uniqueness check matters: EnsureValidUniqueKeys only compares
            // neighbours, so duplicates must be adjacent to be caught.
            Array.Sort(ownedLearnedAbilities);
            // A null inventory means no inventory was supplied and leaves the list empty. A
            // non-null list, even an empty one, must pass the 36-slot check below.
            IxdeZaInventorySlotUiSnapshot[] ownedInventorySlots = inventorySlots == null
                ? Array.Empty<IxdeZaInventorySlotUiSnapshot>()
                : CopyValues(inventorySlots);
            if (inventorySlots != null) { EnsureCanonicalInventory(ownedInventorySlots); }
            // All checks run before any field is set, so a throw leaves no partly built snapshot
            // visible.
            EnsureValidUniqueKeys(ownedLearnedAbilities, "learned authored ability");

            Mode = mode;
            Connection = connection;
            Health = health;
            Mana = mana;
            Hunger = hunger;
            Thirst = thirst;
            ObjectiveTitleKey = objectiveTitleKey;
            ObjectiveStepKey = objectiveStepKey;
            ObjectiveCurrent = objectiveCurrent;
            ObjectiveRequired = objectiveRequired;
            Target = target;
            Notification = notification;
            CanResetProfile = canResetProfile;
            AbilityLoadoutRevision = abilityLoadoutRevision;
            _statuses = Array.AsReadOnly(ownedStatuses);
            _abilities = Array.AsReadOnly(ownedAbilities);
            _items = Array.AsReadOnly(ownedItems);
            _inventorySlots = Array.AsReadOnly(ownedInventorySlots);
            // Commissions get no validation beyond null handling and copying.
            _activeCommissions = Array.AsReadOnly(activeCommissions == null
                ? Array.Empty<IxdeZaCommissionSlotUiSnapshot>()
                : CopyValues(activeCommissions));
            _learnedAuthoredAbilities = Array.AsReadOnly(ownedLearnedAbilities);
        }

        public IxdeZaPlayerUiMode Mode { get; }
        public IxdeZaPlayerUiConnectionState Connection { get; }
        public IxdeZaResourceUiSnapshot Health { get; }
        public IxdeZaResourceUiSnapshot Mana { get; }
        public IxdeZaResourceUiSnapshot Hunger { get; }
        public IxdeZaResourceUiSnapshot Thirst { get; }
        /// <summary>
        /// Hunger and thirst count as present only when their maximum is above zero.
        /// </summary>
        public bool HasHunger => Hunger.Maximum > 0;
        public bool HasThirst => Thirst.Maximum > 0;
        public ContentKey ObjectiveTitleKey { get; }
        public ContentKey ObjectiveStepKey { get; }
        public int ObjectiveCurrent { get; }
        public int ObjectiveRequired { get; }
        public IxdeZaTargetUiSnapshot Target { get; }
        public IxdeZaUiMessage Notification { get; }
        public IReadOnlyList<IxdeZaStatusUiSnapshot> Statuses => _statuses;
        public IReadOnlyList<IxdeZaAbilityUiSnapshot> Abilities => _abilities;
        public IReadOnlyList<IxdeZaItemSlotUiSnapshot> Items => _items;
        public IReadOnlyList<IxdeZaInventorySlotUiSnapshot> InventorySlots => _inventorySlots;
        /// <summary>
        /// Since the constructor allows only 0 or 36 inventory slots, this is true exactly when an
        /// inventory list was supplied.
        /// </summary>
        public bool HasInventorySnapshot => _inventorySlots.Count == IxdeZaInventorySlotUiSnapshot.CanonicalSlotCount;
        public uint InventoryRevision { get; }
        public IReadOnlyList<IxdeZaCommissionSlotUiSnapshot> ActiveCommissions => _activeCommissions;
        public bool CanResetProfile { get; }
        public uint AbilityLoadoutRevision { get; }
        public IReadOnlyList<ContentKey> LearnedAuthoredAbilities => _learnedAuthoredAbilities;
        public bool IsReady => Connection == IxdeZaPlayerUiConnectionState.Ready;

        /// <summary>
        /// Linear scan over the sorted learned keys. An invalid key returns false at once, because
        /// the constructor never stores invalid keys.
        /// </summary>
        public bool HasLearnedAuthoredAbility(ContentKey abilityKey)
        {
            if (!abilityKey.IsValid) { return false; }
            for (int i = 0; i < _learnedAuthoredAbilities.Count; i++)
            {
                if (_learnedAuthoredAbilities[i] == abilityKey) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Accepts any sequence. Null becomes empty, lists take the indexed copy path, and other
        /// sequences are enumerated once. An empty result is the shared empty array, not a new one.
        /// </summary>
        internal static T[] CopyToArray<T>(IEnumerable<T> source)
        {
            if (source == null) { return Array.Empty<T>(); }
            if (source is IReadOnlyList<T> values) { return CopyValues(values); }
            var items = new List<T>();
            foreach (T item in source) { items.Add(item); }
            return items.Count == 0 ? Array.Empty<T>() : items.ToArray();
        }

        /// <summary>
        /// Callers must pass a non-null list, since Count is read directly. Empty input returns the
        /// shared Array.Empty instance.
        /// </summary>
        private static T[] CopyValues<T>(IReadOnlyList<T> source)
        {
            if (source.Count == 0) { return Array.Empty<T>(); }
            var copy = new T[source.Count];
            for (int i = 0; i < copy.Length; i++) { copy[i] = source[i]; }
            return copy;
        }

        /// <summary>
        /// Stable insertion sort on the slot selector, then one pass comparing neighbours to reject
        /// repeated slots. For input slots [2, 0, 1], the pass at i=1 gives [0, 2, 1] and the pass
        /// at i=2 shifts 2 right to give [0, 1, 2].
        /// </summary>
        private static T[] CopySortedSlots<T>(IReadOnlyList<T> source, Func<T, int> slot, string label)
        {
            T[] copy = CopyValues(source);
            for (int i = 1; i < copy.Length; i++)
            {
                T value = copy[i];
                int valueSlot = slot(value);
                int j = i;
                while (j > 0 && slot(copy[j - 1]) > valueSlot)
                {
                    copy[j] = copy[j - 1];
                    j--;
                }
                copy[j] = value;
            }
            for (int i = 1; i < copy.Length; i++)
            {
                if (slot(copy[i - 1]) == slot(copy[i]))
                {
                    throw new ArgumentException($"A {label} UI slot is duplicated.");
                }
            }
            return copy;
        }

        /// <summary>
        /// Expects keys already sorted; an equal key that is not adjacent would not be caught. Keys
        /// [A, A, B] throw at i=1.
        /// </summary>
        private static void EnsureValidUniqueKeys(ContentKey[] keys, string label)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                ContentKey key = keys[i];
                if (!key.IsValid) { throw new ArgumentException($"A {label} key is invalid."); }
                if (i > 0 && keys[i - 1] == key)
                {
                    throw new ArgumentException($"A {label} key is duplicated.");
                }
            }
        }

        /// <summary>
        /// Enforces exactly 36 entries with slots[i].Slot == i, so the list index equals the slot
        /// number. A list starting at slot 1 fails at i=0, and a gap or swap fails at the first
        /// mismatch.
        /// </summary>
        private static void EnsureCanonicalInventory(
            IReadOnlyList<IxdeZaInventorySlotUiSnapshot> slots)
        {
            if (slots.Count != IxdeZaInventorySlotUiSnapshot.CanonicalSlotCount)
            {
                throw new ArgumentException(
                    $"Player UI inventory must contain exactly {IxdeZaInventorySlotUiSnapshot.CanonicalSlotCount} canonical slots.",
                    nameof(slots));
            }
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Slot != i)
                {
                    throw new ArgumentException(
                        "Player UI inventory slots must be ordered and contiguous.", nameof(slots));
                }
            }
        }
    }
}
