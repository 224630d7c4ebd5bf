/*
 * Cross-checks a template checkpoint against the other coordinated save data before it is
 * accepted. Every owner with a template sequence must have an inventory, and no placement receipt
 * id may equal an id already used by actors, inventory, equipment or progression owners, crop
 * owners, surface attachments or dropped items. One path collects those ids from save images into
 * a set. Another asks live stores through ContainsOwner. Crop conflicts for an owned world are
 * delegated to the world service, which can check its candidate state.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    public static class VoxelTemplatePersistence
    {
        /// <summary>Rejects missing owners and constructed/conventional id collisions.</summary>
        public static void ValidateJoins(AbilitySaveImage ability, InventorySaveImage inventory, ProgressionSaveImage progression, WorldSaveImage world)
        {
            // All four images must be present, even though the world image supplies only its crop
            // list.
            if (ability == null || inventory == null || progression == null || world == null) throw new ArgumentNullException("Template joins require all coordinated images.");
            // With a plain world image, crop owners come from the image, and no owned-world
            // service is consulted.
            ValidateJoinsCore(ability, inventory, progression, world.Crops, null, false);
        }

        /// <summary>
        /// Crop owners are not collected here. The owned-world service checks them, choosing its
        /// candidate state according to useCandidate.
        /// </summary>
        internal static void ValidateJoinsForOwnedWorld(AbilitySaveImage ability, InventorySaveImage inventory, ProgressionSaveImage progression, OfflineWorldSaveService ownedWorld, bool useCandidate)
        { if (ability == null || inventory == null || progression == null || ownedWorld == null) throw new ArgumentNullException("Template joins require all coordinated images."); ValidateJoinsCore(ability, inventory, progression, null, ownedWorld, useCandidate); }

        internal static void ValidateJoinsForOwnedWorldFromStores(AbilitySaveImage ability, IxdeZa.Core.Entities.InventoryStore inventories, IxdeZa.Core.Entities.EquipmentStore equipments, IxdeZa.Core.Entities.ProgressionStore progressions, OfflineWorldSaveService ownedWorld, bool useCandidate)
        {
            // Equipment is not required. When it is null, the overload below skips the
            // equipment-owner check.
            if (ability == null || inventories == null || progressions == null || ownedWorld == null) throw new ArgumentNullException("Template joins require all coordinated stores.");
            // Without templates there is nothing to join, so the actor set is not built.
            if (ability.Templates == null) return;
            var abilityActors = new HashSet<EntityId>(); for (int i = 0; i < ability.Actors.Count; i++) abilityActors.Add(ability.Actors[i].Actor);
            ValidateJoinsForOwnedWorldFromStores(ability.Templates, abilityActors, ability.Attachments, ability.Drops, inventories, equipments, progressions, ownedWorld, useCandidate);
        }

        /// <summary>Uses store membership without copying or sorting inventories.</summary>
        internal static void ValidateJoinsForOwnedWorldFromStores(VoxelTemplateCheckpoint templates, HashSet<EntityId> abilityActors, SurfaceAttachmentCheckpoint attachments, DroppedItemCheckpoint drops, IxdeZa.Core.Entities.InventoryStore inventories, IxdeZa.Core.Entities.EquipmentStore equipments, IxdeZa.Core.Entities.ProgressionStore progressions, OfflineWorldSaveService ownedWorld, bool useCandidate)
        {
            if (inventories == null || progressions == null || ownedWorld == null) throw new ArgumentNullException("Template joins require all coordinated stores.");
            if (templates == null) return;
            foreach (var owner in templates.Sequences.Keys) { if (!inventories.ContainsOwner(owner)) throw new InvalidOperationException("Template owner has no coordinated inventory."); }
            // Caller actor ids are copied into a new set, so adding attachment and drop ids does
            // not change the caller's set.
            HashSet<EntityId> taken = abilityActors != null ? new HashSet<EntityId>(abilityActors) : new HashSet<EntityId>(); if (attachments != null) foreach (var attachment in attachments.Objects) taken.Add(attachment.Id); if (drops != null) foreach (var drop in drops.Items) taken.Add(drop.Entity);
            foreach (var receipt in templates.Receipts)
            {
                // Inventory, equipment and progression ownership is tested directly against the
                // stores instead of being gathered into the taken set.
                if (taken.Contains(receipt.Id) || inventories.ContainsOwner(receipt.Id) || (equipments != null && equipments.ContainsOwner(receipt.Id)) || progressions.ContainsOwner(receipt.Id)) throw new InvalidOperationException("Template instance aliases a coordinated entity.");
            }
            // Crop owners are checked last, by the world service, using the receipts themselves.
            if (ownedWorld.OwnedCandidateHasCropOwnerConflicts(templates.Receipts, useCandidate)) throw new InvalidOperationException("Template instance aliases a coordinated entity.");
        }

        /// <summary>
        /// worldCrops and ownedWorld are used as alternatives. The public entry passes crops, and
        /// the owned-world entry passes the service.
        /// </summary>
        private static void ValidateJoinsCore(AbilitySaveImage ability, InventorySaveImage inventory, ProgressionSaveImage progression, IReadOnlyList<CropState> worldCrops, OfflineWorldSaveService ownedWorld, bool useOwnedCandidate)
        {
            if (ability.Templates == null) return;
            // Inventory owners are kept in their own set, because they both satisfy the
            // sequence-owner check and count as taken ids.
            var inventories = new HashSet<EntityId>(); for (int i = 0; i < inventory.Inventories.Count; i++) inventories.Add(inventory.Inventories[i].Owner);
            var taken = new HashSet<EntityId>();
            for (int i = 0; i < ability.Actors.Count; i++) taken.Add(ability.Actors[i].Actor); foreach (var owner in inventories) taken.Add(owner); foreach (var equipment in inventory.Equipments) taken.Add(equipment.Owner);
            foreach (var record in progression.Progressions) taken.Add(record.Owner);
            if (worldCrops != null) foreach (var crop in worldCrops) taken.Add(crop.Owner);
            if (ability.Attachments != null) foreach (var attachment in ability.Attachments.Objects) taken.Add(attachment.Id);
            if (ability.Drops != null) foreach (var drop in ability.Drops.Items) taken.Add(drop.Entity);
            // Each template sequence owner must appear among the inventory owners.
            foreach (var owner in ability.Templates.Sequences.Keys) { if (!inventories.Contains(owner)) throw new InvalidOperationException("Template owner has no coordinated inventory."); }
            foreach (var receipt in ability.Templates.Receipts) { if (taken.Contains(receipt.Id)) throw new InvalidOperationException("Template instance aliases a coordinated entity."); }
            // Runs only on the owned-world path, where crop owners were not added to the taken
            // set.
            if (ownedWorld != null && ownedWorld.OwnedCandidateHasCropOwnerConflicts(ability, useOwnedCandidate)) throw new InvalidOperationException("Template instance aliases a coordinated entity.");
        }
    }
}
