/*
 * Gives an existing owner the starter set: a main-hand bamboo plank with sword mastery and no
 * formula budget, and an off-hand spirit stone with arcane formula mastery and FormulaBudget. If
 * that exact set is already equipped, the current snapshot is returned untouched, and if either
 * hand holds anything else the call throws. Otherwise item instance ids are collected from every
 * owner in the store, the two lowest free ids are allocated, and a new snapshot with the next
 * revision is written back through ReplaceAll alongside all other owners' snapshots unchanged.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Deterministically equips the canonical starter sword and Arcane Bolt implement.
    /// The operation is authority-local, commits once, and leaves every other ECS store unchanged.
    /// </summary>
    public static class IsekaiStarterEquipment
    {
        /// <summary>
        /// HasExpectedStarterSet compares budgets by equality. If these values change, an off-hand
        /// focus equipped with the old budget no longer matches, its occupied slot makes
        /// EnsureEquipped throw.
        /// </summary>
        public static readonly ItemFormulaBudget FormulaBudget = new ItemFormulaBudget(24, 9, 9, 10000, 100000);

        public static EquipmentSnapshot EnsureEquipped(ActiveWorldPackSet packSet, EquipmentStore store, EntityId owner)
        {
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));

            EquipmentSnapshot currentSnapshot;
            // The owner's equipment record must already exist; this method never creates one.
            if (!store.TryGet(owner, out currentSnapshot))
            {
                throw new InvalidOperationException("Starter equipment requires an existing owner record.");
            }

            ContentHandle swordItem = packSet.Content.Resolve(BuiltInWorldPackIds.BambooPlankItem);
            ContentHandle swordCapability = packSet.Content.Resolve(BuiltInWorldPackIds.MasterySword);
            ContentHandle focusItem = packSet.Content.Resolve(BuiltInWorldPackIds.SpiritStoneItem);
            ContentHandle focusCapability = packSet.Content.Resolve(BuiltInWorldPackIds.MasteryArcaneFormula);

            // A repeated call returns the same snapshot without a write or a revision bump.
            if (HasExpectedStarterSet(
                currentSnapshot,
                swordItem,
                swordCapability,
                focusItem,
                focusCapability))
            {
                return currentSnapshot;
            }

            EquippedItem existing;
            // Either occupied hand aborts, so a partial set such as a lone sword throws instead of
            // being completed.
            if (currentSnapshot.TryGetEquipped(EquipmentSlot.MainHand, out existing)
                || currentSnapshot.TryGetEquipped(EquipmentSlot.OffHand, out existing))
            {
                throw new InvalidOperationException("Starter equipment cannot replace an existing equipment set.");
            }

            // Ids are gathered from every owner's snapshot, so new instance ids are unique across
            // the whole store, not just within this owner.
            IReadOnlyList<EquipmentSnapshot> capturedSnapshots = store.CaptureAll();
            HashSet<ItemInstanceId> usedIdentities = new HashSet<ItemInstanceId>();
            for (int snapshotIndex = 0; snapshotIndex < capturedSnapshots.Count; snapshotIndex++)
            {
                IReadOnlyList<EquippedItem> items = capturedSnapshots[snapshotIndex].Items;
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    usedIdentities.Add(items[itemIndex].ItemInstanceId);
                }
            }

            // Example: if ids {1, 2, 4} are used, the main hand gets 3, which is added to the set,
            // and the off hand then gets 5.
            ItemInstanceId mainHandIdentity = AllocateLowestAvailable(usedIdentities);
            usedIdentities.Add(mainHandIdentity);
            ItemInstanceId offHandIdentity = AllocateLowestAvailable(usedIdentities);

            List<EquippedItem> nextItems = new List<EquippedItem>(currentSnapshot.Items);
            nextItems.Add(new EquippedItem(EquipmentSlot.MainHand, mainHandIdentity, swordItem, swordCapability, new ItemFormulaBudget()));
            nextItems.Add(new EquippedItem(EquipmentSlot.OffHand, offHandIdentity, focusItem, focusCapability, FormulaBudget));

            // The revision rises by one under checked arithmetic, so a revision already at
            // uint.MaxValue throws OverflowException instead of wrapping.
            EquipmentSnapshot nextSnapshot = new EquipmentSnapshot(
                owner,
                checked(currentSnapshot.Revision + 1U),
                nextItems);

            // Only this owner's entry is swapped for the new snapshot. All other captured
            // snapshots are passed back as they were, in the same order, and written in a single
            // ReplaceAll call.
            EquipmentSnapshot[] updatedSnapshots = new EquipmentSnapshot[capturedSnapshots.Count];
            for (int index = 0; index < capturedSnapshots.Count; index++)
            {
                EquipmentSnapshot capturedSnapshot = capturedSnapshots[index];
                updatedSnapshots[index] = capturedSnapshot.Owner == owner ? nextSnapshot : capturedSnapshot;
            }

            store.ReplaceAll(updatedSnapshots);
            return nextSnapshot;
        }

        private static ItemInstanceId AllocateLowestAvailable(HashSet<ItemInstanceId> used)
        {
            // Candidates start at 1, so id 0 is never allocated; the checked increment throws
            // rather than wrapping past ulong.MaxValue.
            ulong candidate = 1UL;
            while (used.Contains(new ItemInstanceId(candidate)))
            {
                candidate = checked(candidate + 1UL);
            }

            return new ItemInstanceId(candidate);
        }

        /// <summary>
        /// The main hand must carry a default, empty budget, and the off hand must carry exactly
        /// FormulaBudget; item type and capability must also match in both slots.
        /// </summary>
        private static bool HasExpectedStarterSet(
            EquipmentSnapshot equipment,
            ContentHandle swordItem,
            ContentHandle swordCapability,
            ContentHandle focusItem,
            ContentHandle focusCapability)
        {
            EquippedItem mainHand;
            EquippedItem offHand;
            if (!equipment.TryGetEquipped(EquipmentSlot.MainHand, out mainHand)
                || mainHand.ItemType != swordItem
                || mainHand.Capability != swordCapability
                || mainHand.FormulaBudget != new ItemFormulaBudget())
            {
                return false;
            }

            return equipment.TryGetEquipped(EquipmentSlot.OffHand, out offHand)
                && offHand.ItemType == focusItem
                && offHand.Capability == focusCapability
                && offHand.FormulaBudget == FormulaBudget;
        }
    }
}
