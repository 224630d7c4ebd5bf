/*
 * Projects a player's state into one HUD snapshot, either from a local runtime actor
 * (BuildOffline) or from a server-sent wire snapshot (BuildNetwork). Both entry points first
 * reduce health, mana, unlocked abilities, cooldowns and unexpired statuses to common shapes: a
 * set of ability handle values and a map from handle value to ready tick. They then hand these to
 * Build, which looks up stat maxima in the active world pack and assembles the ability list,
 * hotbar, inventory grid, quest objective and target panel. Only the offline path passes a loadout
 * store, formula authorities and hunger and thirst values, so only it can overlay loadout slots
 * and formula abilities. Times stay in ticks until display, where Seconds rounds them up.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.UI;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds no mutable state. Every call builds fresh collections from its arguments plus the two
    /// static readonly tables below.
    /// </summary>
    internal static class IxdeZaPlayerUiSnapshotFactory
    {
        /// <summary>
        /// Wraps only BuildNetwork, so profiler captures show the cost of the network projection
        /// but not the offline path.
        /// </summary>
        private static readonly ProfilerMarker ProjectionMarker = new ProfilerMarker("IxdeZa.Hud.Projection");

        /// <summary>
        /// The array index of each key becomes the default HUD slot number in Build. A key the pack
        /// cannot resolve leaves a gap rather than shifting later keys down, so reordering this
        /// array renumbers the slots.
        /// </summary>
        private static readonly ContentKey[] AbilityKeys =
        {
            BuiltInWorldPackIds.ArcaneWardAbility,
            BuiltInWorldPackIds.EmberBoltAbility,
            BuiltInWorldPackIds.FrostBindAbility,
            BuiltInWorldPackIds.StoneSkinAbility,
            BuiltInWorldPackIds.HealingLightAbility,
            BuiltInWorldPackIds.WindStepAbility
        };

        /// <summary>
        /// Reads the actor's resources and ability state directly. A null actor yields zero
        /// resources, an empty unlocked set, no cooldowns and no statuses. Unlike the network path,
        /// the unlocked set passed on is never null, even when empty.
        /// </summary>
        public static IxdeZaPlayerUiSnapshot BuildOffline(
            ActiveWorldPackSet pack,
            AbilityActorRuntimeSnapshot actor,
            HotbarViewModel hotbar,
            InventorySnapshot inventory,
            ProgressionSnapshot progression,
            IsekaiCreatureActorView target,
            ulong currentTick,
            bool ready,
            IxdeZaUiMessage notification,
            EntityId formulaOwner,
            AbilityLoadoutStore formulaLoadoutStore,
            AbilityFormulaAuthority formulaAuthority,
            AbilityAuthority abilityAuthority,
            bool canResetProfile = false,
            IxdeZaTargetUiSnapshot? targetOverride = null,
            bool manaFlows = true,
            bool worldFeaturesUnlocked = true,
            bool hungerApplies = true,
            bool thirstApplies = true,
            bool guildQuestAvailable = true)
        {
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            ContentHandle manaHandle;
            bool hasMana = pack.Content.TryResolve(BuiltInWorldPackIds.Mana, out manaHandle);
            ResolvedCombatProfile combatProfile = pack.CombatProfile;
            // A missing combat profile gives a default handle. The IsValid check below then skips
            // the health read.
            ContentHandle healthHandle = combatProfile?.Health ?? default;

            ContentHandle hungerHandle;
            ContentHandle thirstHandle;
            // Hunger and thirst are shown only when the pack defines them and also has a combat
            // profile.
            bool hasHunger = pack.Content.TryResolve(BuiltInWorldPackIds.Hunger, out hungerHandle)
                             && combatProfile != null;
            bool hasThirst = pack.Content.TryResolve(BuiltInWorldPackIds.Thirst, out thirstHandle)
                             && combatProfile != null;

            int mana = hasMana && actor != null
                ? actor.TryGetResource(manaHandle, out int manaValue) ? manaValue : 0
                : 0;
            int health = healthHandle.IsValid && actor != null
                ? actor.TryGetResource(healthHandle, out int healthValue) ? healthValue : 0
                : 0;
            int hunger = hasHunger && actor != null
                ? actor.TryGetResource(hungerHandle, out int hungerValue) ? hungerValue : 0
                : 0;
            int thirst = hasThirst && actor != null
                ? actor.TryGetResource(thirstHandle, out int thirstValue) ? thirstValue : 0
                : 0;

            // The values are still read above. Clearing the handle afterwards makes Build find no
            // maximum, so the bar comes out as a default resource and the value is not shown.
            if (!hungerApplies) hungerHandle = default;
            if (!thirstApplies) thirstHandle = default;

            var unlocked = new HashSet<uint>();
            var cooldowns = new Dictionary<uint, ulong>();
            if (actor != null)
            {
                foreach (ContentHandle ability in actor.UnlockedAbilities) unlocked.Add(ability.Value);
                // Dictionary.Add throws ArgumentException if one ability appears twice, so
                // Cooldowns must list each ability at most once.
                foreach (AbilityCooldownRuntimeState cooldown in actor.AbilityState.Cooldowns)
                    cooldowns.Add(cooldown.Ability.Value, cooldown.ReadyAtTick);
            }

            IxdeZaStatusUiSnapshot[] statuses = actor == null
                ? Array.Empty<IxdeZaStatusUiSnapshot>()
                : BuildOfflineStatuses(pack, actor.AbilityState.Statuses, currentTick);

            // Here, ready only chooses between Online and Connecting. The offline path never
            // reports Offline.
            return Build(IxdeZaPlayerUiMode.OfflineTrial,
                ready ? IxdeZaPlayerUiConnectionState.Online : IxdeZaPlayerUiConnectionState.Connecting,
                pack, health, mana, unlocked, cooldowns, statuses, hotbar, inventory, progression, target, currentTick,
                notification, canResetProfile, formulaOwner, formulaLoadoutStore, formulaAuthority, abilityAuthority,
                targetOverride, hunger, thirst, hungerHandle, thirstHandle, manaFlows, worldFeaturesUnlocked, guildQuestAvailable);
        }

        /// <summary>
        /// Reads from the wire snapshot, which is used only when hasActor is true. Missing or empty
        /// unlocked handles become a null set, and an empty cooldown list becomes a null map. Build
        /// and BuildLearnedAuthoredAbilities both accept these nulls.
        /// </summary>
        public static IxdeZaPlayerUiSnapshot BuildNetwork(
            ActiveWorldPackSet pack,
            bool hasActor,
            IxdeZaAbilityActorSnapshotWire actor,
            HotbarViewModel hotbar,
            InventorySnapshot inventory,
            ProgressionSnapshot progression,
            IsekaiCreatureActorView target,
            ulong currentTick,
            bool connected,
            IxdeZaUiMessage notification,
            IxdeZaTargetUiSnapshot? targetOverride = null)
        {
            using ProfilerMarker.AutoScope marker = ProjectionMarker.Auto();
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            bool hasMana = pack.Content.TryResolve(BuiltInWorldPackIds.Mana, out ContentHandle manaHandle);
            ResolvedCombatProfile combatProfile = pack.CombatProfile;
            ContentHandle healthHandle = combatProfile?.Health ?? default;
            int mana = hasMana && hasActor && actor.TryGetResource(manaHandle, out int manaValue) ? manaValue : 0;
            int health = healthHandle.IsValid && hasActor && actor.TryGetResource(healthHandle, out int healthValue)
                ? healthValue
                : 0;
            var unlocked = hasActor && actor.UnlockedAbilityHandles != null && actor.UnlockedAbilityHandles.Length > 0
                ? new HashSet<uint>(actor.UnlockedAbilityHandles)
                : null;
            Dictionary<uint, ulong> cooldowns = hasActor ? BuildNetworkCooldowns(actor.Cooldowns) : null;
            IxdeZaStatusUiSnapshot[] statuses = hasActor
                ? BuildNetworkStatuses(pack, actor.Statuses, currentTick)
                : Array.Empty<IxdeZaStatusUiSnapshot>();
            IxdeZaPlayerUiConnectionState connection = connected
                ? IxdeZaPlayerUiConnectionState.Online
                : IxdeZaPlayerUiConnectionState.Offline;

            // Passes a default owner and null loadout store and authorities, so
            // OverlayOfflineLoadout returns revision 0 without touching the ability list. Hunger,
            // thirst and the world-feature flags fall back to Build's defaults.
            return Build(IxdeZaPlayerUiMode.NetworkServerAuthoritative, connection, pack, health, mana, unlocked, cooldowns, statuses,
                hotbar, inventory, progression, target, currentTick, notification, false, default, null, null, null, targetOverride);
        }

        /// <summary>
        /// Uses two passes. The first counts unexpired statuses, and the second fills an array of
        /// exactly that size. The expiry test must match in both loops, or the write index would
        /// overrun or leave null slots.
        /// </summary>
        private static IxdeZaStatusUiSnapshot[] BuildNetworkStatuses(
            ActiveWorldPackSet pack,
            IxdeZaAbilityStatusWire[] source,
            ulong currentTick)
        {
            if (source == null || source.Length == 0) return Array.Empty<IxdeZaStatusUiSnapshot>();
            int active = 0;
            // A status that expires exactly on currentTick counts as expired. With tick 100, an
            // expiry of 100 is dropped, and an expiry of 141 becomes 41 ticks, which Seconds shows
            // as 3.
            for (int index = 0; index < source.Length; index++) if (source[index].ExpiresAtTick > currentTick) active++;
            if (active == 0) return Array.Empty<IxdeZaStatusUiSnapshot>();
            var result = new IxdeZaStatusUiSnapshot[active];
            int write = 0;
            for (int index = 0; index < source.Length; index++)
            {
                IxdeZaAbilityStatusWire item = source[index];
                if (item.ExpiresAtTick <= currentTick) continue;
                result[write++] = Status(pack, new ContentHandle(item.StatusHandle), item.Stacks, item.ExpiresAtTick - currentTick);
            }
            return result;
        }

        /// <summary>
        /// Returning null instead of an empty map is safe here, because Build checks cooldowns for
        /// null before any lookup.
        /// </summary>
        private static Dictionary<uint, ulong> BuildNetworkCooldowns(IxdeZaAbilityCooldownWire[] source)
        {
            if (source == null || source.Length == 0) return null;
            var result = new Dictionary<uint, ulong>(source.Length);
            for (int index = 0; index < source.Length; index++)
                result.Add(source[index].AbilityHandle, source[index].ReadyAtTick);
            return result;
        }

        /// <summary>
        /// Mirrors BuildNetworkStatuses over the runtime collection. The collection is enumerated
        /// twice, so it must not change between the counting pass and the filling pass.
        /// </summary>
        private static IxdeZaStatusUiSnapshot[] BuildOfflineStatuses(
            ActiveWorldPackSet pack,
            IReadOnlyCollection<AbilityStatusRuntimeState> source,
            ulong currentTick)
        {
            if (source == null || source.Count == 0) return Array.Empty<IxdeZaStatusUiSnapshot>();
            int active = 0;
            foreach (AbilityStatusRuntimeState status in source) if (status.ExpiresAtTick > currentTick) active++;
            if (active == 0) return Array.Empty<IxdeZaStatusUiSnapshot>();
            var result = new IxdeZaStatusUiSnapshot[active];
            int write = 0;
            foreach (AbilityStatusRuntimeState status in source)
            {
                if (status.ExpiresAtTick <= currentTick) continue;
                result[write++] = Status(pack, status.Status, status.Stacks, status.ExpiresAtTick - currentTick);
            }
            return result;
        }

        /// <summary>
        /// Shared assembly step. Hunger, thirst and their handles default to zero and default,
        /// which is what the network path relies on to omit them.
        /// </summary>
        private static IxdeZaPlayerUiSnapshot Build(
            IxdeZaPlayerUiMode mode,
            IxdeZaPlayerUiConnectionState connection,
            ActiveWorldPackSet pack,
            int health,
            int mana,
            HashSet<uint> unlocked,
            IReadOnlyDictionary<uint, ulong> cooldowns,
            IReadOnlyList<IxdeZaStatusUiSnapshot> statuses,
            HotbarViewModel hotbar,
            InventorySnapshot inventory,
            ProgressionSnapshot progression,
            IsekaiCreatureActorView target,
            ulong currentTick,
            IxdeZaUiMessage notification,
            bool canResetProfile,
            EntityId formulaOwner,
            AbilityLoadoutStore formulaLoadoutStore,
            AbilityFormulaAuthority formulaAuthority,
            AbilityAuthority abilityAuthority,
            IxdeZaTargetUiSnapshot? targetOverride,
            int hunger = 0,
            int thirst = 0,
            ContentHandle hungerHandle = default,
            ContentHandle thirstHandle = default,
            bool manaFlows = true,
            bool worldFeaturesUnlocked = true,
            bool guildQuestAvailable = true)
        {
            // The maximum comes from the profile definition's HealthStat, while the current value
            // was read through the profile's Health handle. Without a combat profile, the health
            // bar stays default.
            WorldStatDefinition maximumHealth = null;
            if (pack.CombatProfile != null)
                pack.TryGetStat(pack.CombatProfile.Definition.HealthStat, out maximumHealth);
            pack.TryGetStat(BuiltInWorldPackIds.Mana, out WorldStatDefinition maximumMana);
            WorldStatDefinition maximumHunger = null;
            // The bounds check keeps GetDeclaration from being asked for a handle whose value
            // exceeds the pack's content count. Such a handle leaves the bar default.
            if (hungerHandle.IsValid && hungerHandle.Value <= (uint)pack.Content.Count)
            {
                ContentDeclaration declaration = pack.Content.GetDeclaration(hungerHandle);
                pack.TryGetStat(declaration.Key, out maximumHunger);
            }
            WorldStatDefinition maximumThirst = null;
            if (thirstHandle.IsValid && thirstHandle.Value <= (uint)pack.Content.Count)
            {
                ContentDeclaration declaration = pack.Content.GetDeclaration(thirstHandle);
                pack.TryGetStat(declaration.Key, out maximumThirst);
            }
            var abilities = new List<IxdeZaAbilityUiSnapshot>();
            for (int index = 0; index < AbilityKeys.Length; index++)
            {
                ContentKey key = AbilityKeys[index];
                if (!pack.TryResolveAbility(key, out ContentHandle handle)) continue;
                int cost = SumCosts(pack.GetAbility(handle).Costs);
                // Remaining time is zero when there is no cooldown map, no entry, or a ready tick
                // at or before now. For example, readyAt 260 at tick 200 gives 60 ticks, which
                // Seconds shows as 3.
                ulong remaining = cooldowns != null && cooldowns.TryGetValue(handle.Value, out ulong readyAt) && readyAt > currentTick
                    ? readyAt - currentTick : 0;
                abilities.Add(new IxdeZaAbilityUiSnapshot(index,
                    IxdeZaPlayerUiLocalizationMap.AbilityName(key), cost,
                    unlocked != null && unlocked.Contains(handle.Value), Seconds(remaining)));
            }
            // Must run after the default list is built, because the overlay replaces and prunes
            // entries by slot. It returns 0 when no loadout applies.
            uint loadoutRevision = OverlayOfflineLoadout(abilities, pack, formulaOwner, formulaLoadoutStore,
                formulaAuthority, abilityAuthority, unlocked, cooldowns, currentTick);
            // With mana not flowing, the mana bar is always hidden. The ability list is cleared
            // only if world features are also locked.
            if (!manaFlows)
            {
                maximumMana = null;
                if (!worldFeaturesUnlocked) abilities.Clear();
            }
            IxdeZaItemSlotUiSnapshot[] items = BuildItems(pack, hotbar);
            IxdeZaInventorySlotUiSnapshot[] inventorySlots = BuildInventorySlots(pack, inventory);
            // An objective left at its default (empty keys and zero counts) means no quest panel.
            Objective objective = manaFlows && guildQuestAvailable
                ? DeriveObjective(pack, inventory, progression)
                : default;
            ContentKey[] learnedAbilities = mode == IxdeZaPlayerUiMode.OfflineTrial
                ? BuildLearnedAuthoredAbilities(pack, unlocked)
                : Array.Empty<ContentKey>();
            // A supplied override takes precedence even when a target is present. Otherwise the
            // third argument is true only for the Bond and Weaken resolutions.
            IxdeZaTargetUiSnapshot targetSnapshot = targetOverride ??
                (target == null
                    ? IxdeZaTargetUiSnapshot.None
                    : new IxdeZaTargetUiSnapshot(
                        IxdeZaPlayerUiLocalizationMap.CreatureName(target.CreatureKey),
                        TargetPrompt(target),
                        target.Snapshot.Resolution == CreatureInteractionResolution.Bond ||
                            target.Snapshot.Resolution == CreatureInteractionResolution.Weaken,
                        IxdeZaTargetPrimaryActionKind.None));
            // Each bar whose maximum stat was not found is passed as a default resource. Otherwise
            // the current value is clamped by Resource. A null inventory reports revision 0.
            return new IxdeZaPlayerUiSnapshot(mode, connection,
                maximumHealth == null ? default : Resource(health, maximumHealth.Maximum),
                maximumMana == null ? default : Resource(mana, maximumMana.Maximum), objective.Title, objective.Step,
                objective.Current, objective.Required, targetSnapshot, statuses, abilities, items, notification,
                null, canResetProfile, loadoutRevision, learnedAbilities, inventorySlots, inventory?.Revision ?? 0,
                maximumHunger == null ? default : Resource(hunger, maximumHunger.Maximum),
                maximumThirst == null ? default : Resource(thirst, maximumThirst.Maximum));
        }

        /// <summary>
        /// Replaces default ability slots with the owner's saved loadout and returns the loadout
        /// revision. It returns 0 and leaves the list alone when the owner is invalid, no store is
        /// given, no loadout exists, or the stored loadout belongs to another owner. Past that
        /// guard, unlocked and cooldowns are dereferenced without null checks, which holds on the
        /// offline path, where both are always built.
        /// </summary>
        private static uint OverlayOfflineLoadout(
            List<IxdeZaAbilityUiSnapshot> abilities,
            ActiveWorldPackSet pack,
            EntityId owner,
            AbilityLoadoutStore loadoutStore,
            AbilityFormulaAuthority formulaAuthority,
            AbilityAuthority abilityAuthority,
            HashSet<uint> unlocked,
            IReadOnlyDictionary<uint, ulong> cooldowns,
            ulong currentTick)
        {
            if (!owner.IsValid || loadoutStore == null || !loadoutStore.TryGet(owner, out AbilityLoadoutSnapshot loadout)
                || loadout.Owner != owner)
            {
                return 0;
            }
            for (int index = 0; index < loadout.Entries.Count; index++)
            {
                AbilityLoadoutEntry entry = loadout.Entries[index];
                // Each entry first clears anything already in its slot. If the authored ability
                // then fails to resolve, the slot ends up empty.
                abilities.RemoveAll(ability => ability.Slot == entry.Slot);
                if (entry.Invocation.IsAuthored)
                {
                    if (!pack.TryGetAbility(entry.Invocation.AuthoredAbility, out ResolvedAbilityDefinition resolved)) continue;
                    ContentKey key = pack.Content.GetDeclaration(entry.Invocation.AuthoredAbility).Key;
                    ulong remaining = cooldowns.TryGetValue(entry.Invocation.AuthoredAbility.Value, out ulong readyAt) && readyAt > currentTick
                        ? readyAt - currentTick : 0;
                    // Precedence runs Disabled, then not unlocked, then cooling, then Available. A
                    // disabled entry shows as Missing even while cooling, and its timer is then
                    // reported as 0.
                    IxdeZaAbilityAvailability availability = entry.IsDisabled
                        ? IxdeZaAbilityAvailability.Missing
                        : !unlocked.Contains(entry.Invocation.AuthoredAbility.Value)
                            ? IxdeZaAbilityAvailability.Locked
                            : remaining > 0 ? IxdeZaAbilityAvailability.Cooldown
                            : IxdeZaAbilityAvailability.Available;
                    abilities.Add(IxdeZaAbilityUiSnapshot.Authored(
                        entry.Slot, IxdeZaPlayerUiLocalizationMap.AbilityName(key),
                        SumCosts(resolved.Costs), availability,
                        remaining > 0 && availability == IxdeZaAbilityAvailability.Cooldown
                            ? Seconds(remaining) : 0u));
                    continue;
                }
                // A formula slot defaults to Missing with an empty name and zero cost. It keeps
                // these defaults unless a draft owned by this owner exists and an execution plan
                // is built.
                IxdeZaAbilityAvailability formulaAvailability = IxdeZaAbilityAvailability.Missing;
                string formulaName = string.Empty;
                int formulaCost = 0;
                uint remainingTicks = 0;
                EntityId draftOwner = default;
                uint draftRevision = 0;
                AbilityFormulaBlueprint draft = null;
                bool hasDraft = formulaAuthority != null && abilityAuthority != null
                    && formulaAuthority.TryGetDraft(entry.Invocation.FormulaId, out draftOwner,
                        out draftRevision, out draft) && draftOwner == owner;
                // A draft whose revision differs from the one the loadout captured is treated as
                // stale. No plan is requested, and the slot stays Missing.
                AbilityExecutionPlan plan = hasDraft && draftRevision == entry.Invocation.FormulaRevision
                    ? abilityAuthority.GetExecutionPlan(entry.Invocation) : null;
                if (hasDraft && plan != null)
                {
                    formulaName = draft.DisplayName;
                    formulaCost = SumCosts(plan.Costs);
                    // A disabled formula still shows its name and cost, but stays Missing. Formula
                    // cooldowns come from the formula authority, not from the cooldown map used
                    // for authored abilities.
                    if (!entry.IsDisabled)
                    {
                        bool cooled = formulaAuthority.IsOnCooldown(entry.Invocation.FormulaId, currentTick,
                            out ulong readyAt);
                        if (cooled)
                        {
                            formulaAvailability = IxdeZaAbilityAvailability.Cooldown;
                            remainingTicks = Seconds(readyAt - currentTick);
                        }
                        else formulaAvailability = IxdeZaAbilityAvailability.Available;
                    }
                }
                abilities.Add(IxdeZaAbilityUiSnapshot.Formula(entry.Slot, formulaName, formulaCost,
                    formulaAvailability, remainingTicks));
            }
            // Second pass over the loadout. Default entries that sit outside loadout slots are
            // dropped if they are locked, or if the same authored ability, compared by localized
            // name key, was already placed in a loadout slot. This stops one ability from
            // appearing twice.
            if (loadout.Entries.Count > 0)
            {
                var loadoutSlots = new HashSet<int>();
                var placed = new HashSet<ContentKey>();
                for (int index = 0; index < loadout.Entries.Count; index++)
                {
                    AbilityLoadoutEntry entry = loadout.Entries[index];
                    loadoutSlots.Add(entry.Slot);
                    if (entry.Invocation.IsAuthored
                        && pack.TryGetAbility(entry.Invocation.AuthoredAbility, out ResolvedAbilityDefinition authored))
                    {
                        placed.Add(IxdeZaPlayerUiLocalizationMap.AbilityName(
                            pack.Content.GetDeclaration(entry.Invocation.AuthoredAbility).Key));
                    }
                }
                abilities.RemoveAll(ability => !loadoutSlots.Contains(ability.Slot)
                    && (ability.Availability == IxdeZaAbilityAvailability.Locked
                        || placed.Contains(ability.NameKey)));
            }
            // RemoveAll and Add leave entries out of order, so the list is re-sorted by slot
            // before returning.
            abilities.Sort((left, right) => left.Slot.CompareTo(right.Slot));
            return loadout.Revision;
        }

        /// <summary>
        /// Adds every cost's Amount, whatever resource it draws on. An empty list gives 0.
        /// </summary>
        private static int SumCosts(IReadOnlyList<ResolvedAbilityCostDefinition> costs)
        {
            int total = 0;
            for (int index = 0; index < costs.Count; index++) total += costs[index].Amount;
            return total;
        }

        /// <summary>
        /// Keeps only unlocked handles that resolve to abilities in this pack. Because HashSet
        /// order is unspecified, the keys are sorted ordinally by value so the output is stable
        /// between calls.
        /// </summary>
        private static ContentKey[] BuildLearnedAuthoredAbilities(ActiveWorldPackSet pack, HashSet<uint> unlocked)
        {
            if (unlocked == null || unlocked.Count == 0) return Array.Empty<ContentKey>();
            var result = new List<ContentKey>(unlocked.Count);
            foreach (uint value in unlocked)
            {
                var handle = new ContentHandle(value);
                if (pack.TryGetAbility(handle, out _)) result.Add(pack.Content.GetDeclaration(handle).Key);
            }
            if (result.Count == 0) return Array.Empty<ContentKey>();
            result.Sort((left, right) => StringComparer.Ordinal.Compare(left.Value, right.Value));
            return result.ToArray();
        }

        /// <summary>
        /// Callers pass a remaining time that is strictly positive, so a shown status always has at
        /// least one second.
        /// </summary>
        private static IxdeZaStatusUiSnapshot Status(ActiveWorldPackSet pack, ContentHandle status, byte stacks, ulong remainingTicks)
        {
            ContentDeclaration declaration = pack.Content.GetDeclaration(status);
            return new IxdeZaStatusUiSnapshot(IxdeZaPlayerUiLocalizationMap.StatusName(declaration.Key),
                Seconds(remainingTicks), stacks);
        }

        /// <summary>
        /// Always returns exactly 9 slots, and extra hotbar slots are ignored. A missing or empty
        /// slot gets a default name, zero quantity and an empty display name, but still keeps its
        /// selected flag whenever the hotbar has that index.
        /// </summary>
        private static IxdeZaItemSlotUiSnapshot[] BuildItems(ActiveWorldPackSet pack, HotbarViewModel hotbar)
        {
            var slots = new IxdeZaItemSlotUiSnapshot[9];
            for (int index = 0; index < slots.Length; index++)
            {
                if (hotbar == null || index >= hotbar.Slots.Count || hotbar.Slots[index].IsEmpty)
                {
                    slots[index] = new IxdeZaItemSlotUiSnapshot(index, default, 0,
                        hotbar != null && index < hotbar.Slots.Count && hotbar.Slots[index].IsSelected, string.Empty);
                    continue;
                }
                HotbarSlotView slot = hotbar.Slots[index];
                ContentKey itemKey = pack.Content.GetDeclaration(slot.Item).Key;
                slots[index] = new IxdeZaItemSlotUiSnapshot(index,
                    IxdeZaPlayerUiLocalizationMap.ItemName(itemKey), slot.Quantity, slot.IsSelected,
                    PlayerFacingItemName(pack, itemKey));
            }
            return slots;
        }

        /// <summary>
        /// Returns null for a null inventory. Otherwise it throws unless the inventory matches the
        /// fixed 36-slot, 9-hotbar layout. A slot is flagged selected when its index equals
        /// SelectedHotbarSlot.
        /// </summary>
        private static IxdeZaInventorySlotUiSnapshot[] BuildInventorySlots(ActiveWorldPackSet pack, InventorySnapshot inventory)
        {
            if (inventory == null) return null;
            const int expectedSlots = 36;
            const int expectedHotbar = 9;
            var slots = new IxdeZaInventorySlotUiSnapshot[expectedSlots];
            if (inventory.SlotCount != expectedSlots || inventory.HotbarSlotCount != expectedHotbar)
            {
                throw new InvalidOperationException("Player UI requires a 36-slot inventory with the first nine slots mapped to the hotbar.");
            }
            for (int index = 0; index < slots.Length; index++)
            {
                ItemStack stack = inventory.GetSlot(index);
                if (stack.IsEmpty)
                {
                    slots[index] = new IxdeZaInventorySlotUiSnapshot(index, default, default, 0,
                        index == inventory.SelectedHotbarSlot, string.Empty);
                    continue;
                }
                ContentKey itemKey = pack.Content.GetDeclaration(stack.Item).Key;
                slots[index] = new IxdeZaInventorySlotUiSnapshot(index, itemKey,
                    IxdeZaPlayerUiLocalizationMap.ItemName(itemKey), stack.Quantity,
                    index == inventory.SelectedHotbarSlot, PlayerFacingItemName(pack, itemKey));
            }
            return slots;
        }

        /// <summary>
        /// Uses the palette's display name unless it is blank or just repeats the raw key value. In
        /// that case it falls back to a name built from the key itself.
        /// </summary>
        private static string PlayerFacingItemName(ActiveWorldPackSet pack, ContentKey itemKey)
        {
            string metadataName = IxdeZaItemPalette.LoadDisplayName(pack.Content, itemKey, true);
            if (!string.IsNullOrWhiteSpace(metadataName) &&
                !string.Equals(metadataName, itemKey.Value, StringComparison.Ordinal))
            {
                return metadataName;
            }
            return ReadableItemName(itemKey);
        }

        /// <summary>
        /// Drops any text up to the first colon, takes the last path segment, and prefixes the one
        /// before it unless that one is "item". Then it title-cases words split on underscores and
        /// hyphens. For example, "pack:item/bamboo_plank" gives "Bamboo Plank", and
        /// "pack:block/paper-wall" gives "Block Paper Wall". A name with no words gives "Item".
        /// </summary>
        private static string ReadableItemName(ContentKey itemKey)
        {
            string value = itemKey.Value ?? string.Empty;
            int namespaceSeparator = value.IndexOf(':');
            string relative = namespaceSeparator >= 0 ? value.Substring(namespaceSeparator + 1) : value;
            string[] segments = relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string name = segments.Length == 0 ? relative : segments[segments.Length - 1];
            if (segments.Length > 1 && !string.Equals(segments[segments.Length - 2], "item", StringComparison.OrdinalIgnoreCase))
            {
                name = segments[segments.Length - 2] + "_" + name;
            }
            string[] words = name.Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < words.Length; index++)
            {
                string word = words[index];
                words[index] = word.Length == 0 ? string.Empty
                    : char.ToUpperInvariant(word[0]) + word.Substring(1);
            }
            return words.Length == 0 ? "Item" : string.Join(" ", words);
        }

        /// <summary>
        /// Its default value, with default keys and zero counts, stands for no objective. Build
        /// passes it straight through as the HUD's title, step and counts.
        /// </summary>
        private readonly struct Objective
        {
            public Objective(ContentKey title, ContentKey step, int current, int required)
            { Title = title; Step = step; Current = current; Required = required; }
            public ContentKey Title { get; }
            public ContentKey Step { get; }
            public int Current { get; }
            public int Required { get; }
        }

        /// <summary>
        /// Returns no objective if the pack lacks the quest or any of the four items. Progression
        /// takes priority over the inventory: Completed gives the complete step, and
        /// ReadyToComplete gives the turn-in step. Any other status for the quest ends the
        /// progression search and falls through to the inventory check.
        /// </summary>
        private static Objective DeriveObjective(ActiveWorldPackSet pack, InventorySnapshot inventory, ProgressionSnapshot progression)
        {
            ContentKey title = BuiltInLocalizationKeys.GuildFirstCommissionTitle;
            if (!pack.Content.TryResolve(BuiltInWorldPackIds.GuildFirstCommissionQuest, out ContentHandle quest) ||
                !pack.Content.TryResolve(BuiltInWorldPackIds.BambooPlankItem, out ContentHandle plank) ||
                !pack.Content.TryResolve(BuiltInWorldPackIds.PaperWallItem, out ContentHandle paper) ||
                !pack.Content.TryResolve(BuiltInWorldPackIds.SpiritStoneItem, out ContentHandle stone) ||
                !pack.Content.TryResolve(BuiltInWorldPackIds.GuildWardItem, out ContentHandle ward))
            {
                return default;
            }
            if (progression != null)
            {
                for (int index = 0; index < progression.Quests.Count; index++)
                {
                    QuestProgressEntry entry = progression.Quests[index];
                    if (entry.Quest != quest) continue;
                    if (entry.Status == QuestProgressStatus.Completed) return new Objective(title,
                        BuiltInLocalizationKeys.GuildFirstCommissionComplete, 0, 0);
                    if (entry.Status != QuestProgressStatus.ReadyToComplete) break;
                    return new Objective(title, BuiltInLocalizationKeys.GuildFirstCommissionTurnIn, 0, 0);
                }
            }
            int gathered = 0;
            bool hasWard = false;
            // Only checks whether each material is present, not how much of it there is.
            if (inventory != null)
            {
                bool foundPlank = false, foundPaper = false, foundStone = false;
                for (int index = 0; index < inventory.SlotCount; index++)
                {
                    ItemStack stack = inventory.GetSlot(index);
                    if (stack.IsEmpty) continue;
                    if (stack.Item == plank) foundPlank = true;
                    else if (stack.Item == paper) foundPaper = true;
                    else if (stack.Item == stone) foundStone = true;
                    else if (stack.Item == ward) hasWard = true;
                }
                gathered = (foundPlank ? 1 : 0) + (foundPaper ? 1 : 0) + (foundStone ? 1 : 0);
            }
            // Holding the ward outranks having all materials. With plank and stone but no paper
            // and no ward, the result is the gather step at 2 of 3.
            if (hasWard) return new Objective(title, BuiltInLocalizationKeys.GuildFirstCommissionResolve, 0, 0);
            if (gathered == 3) return new Objective(title, BuiltInLocalizationKeys.GuildFirstCommissionCraft, 0, 0);
            return new Objective(title, BuiltInLocalizationKeys.GuildFirstCommissionGather, gathered, 3);
        }

        /// <summary>
        /// Any resolution other than Weaken or Bond falls back to the generic interact prompt.
        /// </summary>
        private static ContentKey TargetPrompt(IsekaiCreatureActorView target)
        {
            return target.Snapshot.Resolution switch
            {
                CreatureInteractionResolution.Weaken => BuiltInLocalizationKeys.ActionWeaken,
                CreatureInteractionResolution.Bond => BuiltInLocalizationKeys.ActionBond,
                _ => BuiltInLocalizationKeys.ActionInteract
            };
        }

        /// <summary>
        /// Clamps current into the range 0 to maximum. With maximum 100, a current of 120 shows 100
        /// and a current of -5 shows 0.
        /// </summary>
        private static IxdeZaResourceUiSnapshot Resource(int current, int maximum)
        {
            return new IxdeZaResourceUiSnapshot(Math.Max(0, Math.Min(maximum, current)), maximum);
        }

        /// <summary>
        /// Divides by 20, rounding up, and caps the result at uint.MaxValue. One tick shows as 1,
        /// 20 ticks as 1, and 21 ticks as 2, so any nonzero remainder is still visible.
        /// </summary>
        private static uint Seconds(ulong ticks)
        {
            if (ticks == 0) return 0;
            return (uint)Math.Min(uint.MaxValue, (ticks + 19UL) / 20UL);
        }
    }
}
