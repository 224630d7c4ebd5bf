/*
 * Holds the fixed content keys for the Shadow Panther regional boss, the Pine Ridge Crag landmark
 * and the ranged formula templates, and builds boss definitions and authorities from them with
 * tunable defaults. A bow shot runs in a fixed order. IsBowEquipped checks the shooter's main hand
 * first. The shooter's inventory snapshot is then read, the first arrow slot found and one arrow
 * removed against that snapshot's revision, and only after that is a mastery commit built as a
 * miss or a hit. Template and Guided Shot checks resolve keys through the active pack set and ask
 * the progression store about knowledge, while private helpers assemble template blueprints from
 * cells ordered by coordinate.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Immutable Shadow Panther/Training Bow facts for the canonical Isekai adventure.
    /// </summary>
    public static class IsekaiRegionalAdventureCatalog
    {
        /// <summary>
        /// Entity id 1 owns every template built here: it is passed to CreateFormulaTemplates and
        /// stamped into each blueprint made by Protected.
        /// </summary>
        public static readonly EntityId TemplateOwner = new EntityId(1UL);
        public static readonly ContentKey ShadowPantherBossKey = ContentKey.Parse("isekai:boss/shadow_panther");
        public static readonly ContentKey ShadowPantherCreatureKey = ContentKey.Parse("isekai:creature/shadow_panther");
        public static readonly ContentKey PineRidgeCragLandmarkKey = ContentKey.Parse("isekai:landmark/pine_ridge_crag");
        /// <summary>
        /// These four keys reuse the built-in pack and mastery adapter keys instead of parsing
        /// isekai-prefixed ones, so they resolve to exactly the same content those sources use.
        /// </summary>
        public static readonly ContentKey WoodenBowItemKey = BuiltInWorldPackIds.WoodenBowItem;
        public static readonly ContentKey IronArrowItemKey = BuiltInWorldPackIds.IronArrowItem;
        public static readonly ContentKey KnowledgeGuidedShotKey = BuiltInWorldPackIds.KnowledgeGuidedShot;
        public static readonly ContentKey BowActionKey = IsekaiMasteryEvidenceAdapter.BowActionKey;
        public static readonly ContentKey TemplateHuntersShotKey = ContentKey.Parse("isekai:formula/template/hunters_shot");
        public static readonly ContentKey TemplateGuidedShotKey = ContentKey.Parse("isekai:formula/template/guided_shot");
        public static readonly ContentKey TemplateScoutFlareKey = ContentKey.Parse("isekai:formula/template/scout_flare");

        /// <summary>
        /// With the defaults, the boss has 1500 health, a 100-tick reservation and a 300-tick
        /// respawn delay, and pays 100 tokens in total; the reward item is always the built-in
        /// copper coin.
        /// </summary>
        public static RegionalEliteBossDefinition CreateShadowPantherBossDefinition(
            VoxelAddress spawnAddress = default(VoxelAddress),
            uint maxHealth = 1500U,
            uint defaultReservationDurationTicks = 100U,
            uint respawnDelayTicks = 300U,
            uint totalTokenReward = 100U)
        {
            // Arguments follow the constructor's order: boss, creature and landmark keys first,
            // then spawn and timing values, then the reward item and its total.
            return new RegionalEliteBossDefinition(
                ShadowPantherBossKey,
                ShadowPantherCreatureKey,
                PineRidgeCragLandmarkKey,
                spawnAddress,
                maxHealth,
                defaultReservationDurationTicks,
                respawnDelayTicks,
                BuiltInWorldPackIds.CopperCoinItem,
                totalTokenReward);
        }

        /// <summary>
        /// Each call builds a fresh definition from the same parameters and wraps it in a new
        /// authority instance.
        /// </summary>
        public static RegionalEliteBossAuthority CreateShadowPantherAuthority(
            VoxelAddress spawnAddress = default(VoxelAddress),
            uint maxHealth = 1500U,
            uint defaultReservationDurationTicks = 100U,
            uint respawnDelayTicks = 300U,
            uint totalTokenReward = 100U)
        {
            return new RegionalEliteBossAuthority(CreateShadowPantherBossDefinition(
                spawnAddress,
                maxHealth,
                defaultReservationDurationTicks,
                respawnDelayTicks,
                totalTokenReward));
        }

        public static IReadOnlyList<IsekaiFormulaTemplateDefinition> CreateRangedTemplates(ActiveWorldPackSet packSet)
        {
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));
            // Delegates to the shared data tables with TemplateOwner and the string "ranged",
            // passing null as the last argument.
            return IsekaiGameplayDataTables.CreateFormulaTemplates(packSet, TemplateOwner, "ranged", null);
        }

        /// <summary>
        /// Check if the Training Bow is equipped in the Main Hand slot for a bow shot.
        /// </summary>
        public static bool IsBowEquipped(EquipmentStore equipmentStore, ActiveWorldPackSet packSet, EntityId shooter, out ContentHandle bowHandle)
        {
            // bowHandle is cleared first so that every false return leaves it at its default.
            bowHandle = default(ContentHandle);
            // Bad input returns false rather than throwing, unlike TryExecuteBowShot, which throws
            // on null stores before calling here.
            if (equipmentStore == null || packSet == null || !shooter.IsValid)
            {
                return false;
            }

            EquipmentSnapshot equipment;
            if (!equipmentStore.TryGet(shooter, out equipment))
            {
                return false;
            }

            EquippedItem mainHand = default(EquippedItem);
            if (!equipment.TryGetEquipped(EquipmentSlot.MainHand, out mainHand))
            {
                return false;
            }

            // The bow counts as equipped only when both the item type and the bow mastery
            // capability match. A wooden bow carrying any other capability returns false.
            ContentHandle expectedBow = packSet.Content.Resolve(WoodenBowItemKey);
            ContentHandle expectedCapability = packSet.Content.Resolve(BuiltInWorldPackIds.MasteryBow);

            if (mainHand.ItemType == expectedBow && mainHand.Capability == expectedCapability)
            {
                bowHandle = mainHand.ItemType;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Execute a bow shot.
        /// Removes one authored arrow item from inventory and commits mastery evidence.
        /// </summary>
        public static bool TryExecuteBowShot(
            ActiveWorldPackSet packSet,
            EquipmentStore equipmentStore,
            InventoryStore inventoryStore,
            EntityId shooter,
            EntityId target,
            ContentKey targetKey,
            bool hitTarget,
            uint damage,
            ulong eventId,
            ulong tick,
            out BowShotResult result)
        {
            // When the argument check below fails, result stays default, so it carries no error
            // code.
            result = default(BowShotResult);
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));
            if (equipmentStore == null) throw new ArgumentNullException(nameof(equipmentStore));
            if (inventoryStore == null) throw new ArgumentNullException(nameof(inventoryStore));

            // An eventId of zero is rejected along with invalid shooter, target or target key.
            if (!shooter.IsValid || !target.IsValid || !targetKey.IsValid || eventId == 0UL)
            {
                return false;
            }

            // Verify Training Bow is equipped
            ContentHandle bowHandle;
            if (!IsBowEquipped(equipmentStore, packSet, shooter, out bowHandle))
            {
                // A missing or mismatched bow is reported as TemplateNotAvailable, with no
                // snapshot and no commit.
                result = new BowShotResult(false, false, 0U, InventoryMutationError.TemplateNotAvailable, null, null);
                return false;
            }

            // Get inventory snapshot
            InventorySnapshot snapshot;
            if (!inventoryStore.TryGetSnapshot(shooter, out snapshot))
            {
                result = new BowShotResult(false, false, 0U, InventoryMutationError.NotFound, null, null);
                return false;
            }

            // Only the lowest-index slot holding the resolved arrow item with a positive quantity
            // is used, even when several slots hold arrows.
            ContentHandle arrowHandle = packSet.Content.Resolve(IronArrowItemKey);
            int arrowSlot = -1;
            for (int i = 0; i < snapshot.SlotCount; i++)
            {
                ItemStack stack = snapshot.GetSlot(i);
                if (!stack.IsEmpty && stack.Item == arrowHandle && stack.Quantity > 0)
                {
                    arrowSlot = i;
                    break;
                }
            }

            if (arrowSlot == -1)
            {
                // Having no arrows returns the unchanged snapshot so the caller can see the
                // inventory it was checked against.
                result = new BowShotResult(false, false, 0U, InventoryMutationError.NotEnoughItems, snapshot, null);
                return false;
            }

            // Remove 1 arrow from inventory
            InventorySnapshot updatedSnapshot;
            InventoryMutationError updateError;
            // The removal is tied to the revision read above, the chosen slot and the arrow
            // handle. On failure the store's error is passed through with the pre-removal snapshot
            // and no commit is made.
            if (!inventoryStore.TryRemoveFromSlot(shooter, snapshot.Revision, arrowSlot, arrowHandle, 1, out updatedSnapshot, out updateError))
            {
                result = new BowShotResult(false, false, 0U, updateError, snapshot, null);
                return false;
            }

            // Create mastery evidence commit
            if (!hitTarget)
            {
                // Miss: arrow consumed, no damage dealt
                IsekaiCombatMasteryCommit missCommit = new IsekaiCombatMasteryCommit(
                    eventId,
                    IsekaiMasteryEvidenceCommitStatus.Miss,
                    shooter,
                    target,
                    targetKey,
                    BowActionKey,
                    AbilityEffectFamily.ApplyDamage,
                    AbilityInvocation.Authored(bowHandle),
                    0U,
                    1000,
                    1000,
                    1000,
                    1,
                    tick);

                // A miss still counts as an executed shot: the first flag is true, the hit flag is
                // false and the damage is 0.
                result = new BowShotResult(true, false, 0U, InventoryMutationError.None, updatedSnapshot, missCommit);
                return true;
            }
            else
            {
                // Hit: arrow consumed, damage dealt
                uint bowDamage = Math.Max(1U, damage);
                // Damage is clamped to at least 1 (a requested 0 becomes 1). The remaining
                // constants match the miss branch, so only the status and damage differ.
                IsekaiCombatMasteryCommit hitCommit = new IsekaiCombatMasteryCommit(
                    eventId,
                    IsekaiMasteryEvidenceCommitStatus.Committed,
                    shooter,
                    target,
                    targetKey,
                    BowActionKey,
                    AbilityEffectFamily.ApplyDamage,
                    AbilityInvocation.Authored(bowHandle),
                    bowDamage,
                    1000,
                    1000,
                    1000,
                    1,
                    tick);

                // A hit returns both flags true with the clamped damage, the post-removal snapshot
                // and the committed evidence.
                result = new BowShotResult(true, true, bowDamage, InventoryMutationError.None, updatedSnapshot, hitCommit);
                return true;
            }
        }

        /// <summary>
        /// Check prerequisites for a formula template.
        /// </summary>
        public static bool CanUseTemplate(
            IsekaiFormulaTemplateDefinition template,
            ProgressionStore progressionStore,
            ActiveWorldPackSet packSet,
            EntityId entity)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (progressionStore == null) throw new ArgumentNullException(nameof(progressionStore));
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));

            // A template without prerequisites is usable by any entity, and no knowledge lookups
            // are made.
            if (template.Prerequisites.Count == 0)
            {
                return true;
            }

            // Every prerequisite must be known; the first one missing ends the check with false.
            foreach (ContentKey prereqKey in template.Prerequisites)
            {
                ContentHandle handle = packSet.Content.Resolve(prereqKey);
                if (!progressionStore.HasKnowledge(entity, handle))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check if the player has knowledge of Guided Shot.
        /// </summary>
        public static bool CanUseGuidedShot(ProgressionStore progressionStore, ActiveWorldPackSet packSet, EntityId entity)
        {
            if (progressionStore == null) throw new ArgumentNullException(nameof(progressionStore));
            if (packSet == null) throw new ArgumentNullException(nameof(packSet));

            // A single fixed knowledge check, independent of any template's prerequisite list.
            ContentHandle guidedShotHandle = packSet.Content.Resolve(KnowledgeGuidedShotKey);
            return progressionStore.HasKnowledge(entity, guidedShotHandle);
        }

        /// <summary>
        /// Builds a blueprint from the explicit id, TemplateOwner, the constant 1U, the display
        /// key's Value string and the cells, then wraps it with the template key, the true flag and
        /// the prerequisites.
        /// </summary>
        private static IsekaiFormulaTemplateDefinition Protected(
            ContentKey templateKey,
            ContentKey displayNameKey,
            ulong explicitId,
            IReadOnlyList<AbilityFormulaCell> cells,
            IEnumerable<ContentKey> prerequisites)
        {
            AbilityFormulaBlueprint blueprint = new AbilityFormulaBlueprint(
                new AbilityFormulaId(explicitId),
                TemplateOwner,
                1U,
                displayNameKey.Value,
                cells,
                null);

            return new IsekaiFormulaTemplateDefinition(templateKey, displayNameKey, blueprint, true, prerequisites);
        }

        private static AbilityFormulaCell Cell(
            byte x,
            byte y,
            ActiveWorldPackSet packSet,
            ContentKey pieceKey,
            byte quarterTurns = 0,
            int literalValue = 0)
        {
            // The key must resolve to a formula piece in the pack set. Otherwise the build throws,
            // naming the key, so bad template data fails when the template is built rather than
            // later.
            ContentHandle pieceHandle = packSet.Content.Resolve(pieceKey);
            AbilityFormulaPieceDefinition piece;
            if (!packSet.TryGetFormulaPiece(pieceHandle, out piece))
            {
                throw new InvalidOperationException("Formula template references a non-piece key: " + pieceKey.Value);
            }

            return new AbilityFormulaCell(new FormulaCoordinate(x, y), pieceHandle, quarterTurns, literalValue);
        }

        private static IReadOnlyList<AbilityFormulaCell> Cells(params AbilityFormulaCell[] cells)
        {
            // The params array is sorted in place, so a caller passing its own array sees it
            // reordered. The returned list is a read-only wrapper over that same array, ordered by
            // coordinate whatever the argument order.
            Array.Sort(cells, (left, right) => left.Coordinate.CompareTo(right.Coordinate));
            return Array.AsReadOnly(cells);
        }
    }
}
