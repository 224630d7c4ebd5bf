/*
 * Runs one phase of a persistence test that relaunches the game between phases, using a
 * ProbeReport that carries expectations from one launch to the next. Each phase first checks that
 * the restored save generation, chunk and inventory revisions and voxel contents equal the values
 * the previous phase recorded. It then makes its own edits and records fresh values for the
 * following launch. The Creative path is one method driven by a phase string. The survival path
 * goes RunRestoreEmpty, then RunRestorePlaced, then RunRestoreRecovered, with
 * VerifySurvivalTerrain hashing sampled terrain heights so each launch can compare them.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Handles the phases "prepare", "restore-empty", "restore-placed" and "restore-recovered"
        /// on one target cell. The voxel there is empty after prepare (place then break), filled
        /// after restore-empty (place only), and empty after restore-placed (break only).
        /// restore-recovered only verifies. Every mutation must leave the creative inventory
        /// unchanged, play exactly one sound, and produce no dropped items.
        /// </summary>
        private static void RunCreativePhase(IxdeZaOfflineCompositionRoot root, ProbeReport report, string phase)
        {
            if (root.GameplayMode != IxdeZa.Core.Kernel.WorldGameplayMode.Creative) throw new InvalidOperationException("Creative mode did not survive catalog launch.");
            // A fresh launch must start with zero played sounds, so the count compared at the end
            // equals only the mutations made in this launch.
            var sound = root.GetComponent<IxdeZaBlockAudio>(); if (sound.PlayedCount != 0) throw new InvalidOperationException("Loading the world replayed mutation audio.");
            var creativeOwnerPose = ObserveOwnerPoseStartup(root, report, phase);
            // isFlying is set before the controller component is disabled, so the owner position
            // read near the end of this method comes from a controller that is no longer updating.
            root.Controller.isFlying = true; root.Controller.enabled = false;
            string wanted = GetArgument("--ixdeza-persistence-creative-item=");
            // An empty or missing command-line argument falls back to the built-in stone block
            // item. Otherwise the text is parsed as a content key.
            var item = string.IsNullOrEmpty(wanted) ? BuiltInCraftingContent.StoneBlockItemKey : IxdeZa.Core.Content.ContentKey.Parse(wanted);
            var bindings = GetPrivateField<IxdeZa.Core.Entities.FrozenItemBlockCatalog>(root, "_itemBlockCatalog");
            if (!bindings.TryGetByItem(root.Content.Resolve(item), out var binding)) throw new InvalidOperationException("Creative probe item has no frozen block binding: " + item.Value);
            string voxel = root.Content.GetDeclaration(binding.Voxel).Key.Value;
            string wantedTool = GetArgument("--ixdeza-persistence-creative-tool=");
            var toolItem = string.IsNullOrEmpty(wantedTool) ? BuiltInCraftingContent.PickaxeItemKey : IxdeZa.Core.Content.ContentKey.Parse(wantedTool);
            // SingleOrDefault throws if two source definitions share the key, and yields null if
            // none match. The null case is rejected on the next line.
            var toolDefinition = BuiltInNativeItemDefinitions.SourceItems.SingleOrDefault(source => source.Key == toolItem);
            // The tool must harvest voxels and differ from the placed item. Selection below finds
            // each item's slot by key, so equal keys would select the same slot for both placing
            // and breaking.
            if (toolDefinition == null || !toolDefinition.CanHarvestVoxel || toolItem == item) throw new InvalidOperationException("Creative probe requires a distinct registered harvest tool: " + toolItem.Value);
            IxdeZaVoxelToolUse.ResolveDefinition(root.Content, toolDefinition);
            if (phase == "prepare")
            {
                // Prepare fills in the report from scratch, so it refuses to run against a world
                // that already has a save.
                if (root.HasRestoredSave) throw new InvalidOperationException("Creative prepare requires a new world.");
                report.actorId = root.ActorEntityId.Value; report.packId = root.ActivePackId.Value; report.packSetHash = root.ActivePackSetHash.ToString();
                report.fixture = true; report.voxelContentKey = voxel; report.itemContentKey = item.Value;
                report.creativeToolContentKey = toolItem.Value;
                root.ClearCreativeInventory(); root.GrantCreativeItem(item, 1); root.GrantCreativeItem(toolItem, 1);
                if (Quantity(root, item) != 1 || Quantity(root, toolItem) != 1) throw new InvalidOperationException("Creative item grants failed.");
                // Passing true to GetChunk asks for the chunk at this high sky position to be
                // created if absent, so the target address can be resolved.
                var chunk = root.Environment.GetChunk(new Vector3d(8, 520, 8), true);
                // With size 16 this is 273 * 8 = 2184, which equals 8*256 + 8*16 + 8, an offset of
                // 8 along each of the three 16-voxel strides.
                const int size = 16; int local = (size * size + size + 1) * (size / 2);
                if (!root.TryGetAddress(chunk, local, out var address)) throw new InvalidOperationException("Creative target could not be resolved.");
                report.chunkX = address.Chunk.X; report.chunkY = address.Chunk.Y; report.chunkZ = address.Chunk.Z;
                report.localIndex = address.LocalIndex;
                // The first placement needs an empty cell. Otherwise the later hasContent checks
                // could not tell a placed block from existing terrain.
                if (chunk.voxels[local].hasContent) throw new InvalidOperationException("Creative fixture requires an empty sky cell.");
            }
            else
            {
                // The item and voxel keys recorded in prepare must resolve to the same values
                // after restart, or the frozen item-to-block binding has shifted.
                if (report.itemContentKey != item.Value || report.voxelContentKey != voxel) throw new InvalidOperationException("Creative probe material or frozen binding changed across restart.");
                if (report.creativeToolContentKey != toolItem.Value) throw new InvalidOperationException("Creative probe tool changed across restart.");
                // Generation, inventory revision, selected slot and the creative inventory
                // identity must all equal what the previous phase wrote at the end of this method.
                if (!root.HasRestoredSave || root.SaveGeneration != report.generation || root.Inventory.Revision != report.inventoryRevision || root.Inventory.SelectedHotbarSlot != report.selectedHotbarSlot || CreativeInventoryIdentity(root) != report.creativeInventory) throw new InvalidOperationException("Creative inventory or generation changed across restart.");
                report.creativeRestoreChecks++;
            }
            // The target is always rebuilt from the report, so prepare and every restore phase act
            // on the same cell.
            var target = new VoxelAddress(new ChunkCoord(report.chunkX, report.chunkY, report.chunkZ), report.localIndex);
            var targetChunk = GetOrLoadChunk(root.Environment, target);
            // Only restore-placed expects a filled cell at start; every other phase, prepare
            // included, expects it empty.
            bool shouldExist = phase == "restore-placed";
            // Chunk revisions are compared only after a restart, because prepare has no earlier
            // recorded revision.
            if (targetChunk.voxels[target.LocalIndex].hasContent != shouldExist || (phase != "prepare" && root.GetChunkRevision(target) != report.chunkRevision)) throw new InvalidOperationException("Creative voxel state/revision changed across restart.");
            if (shouldExist)
            {
                // Besides hasContent, the backend read must report the content identity resolved
                // from the recorded voxel key, so a different block in the right cell also fails.
                if (!GetPrivateField<IxdeZa.Integrations.VoxelPlay4.VoxelPlay4Backend>(root, "_backend").TryRead(target, out var actual) || actual.Content != root.Content.Resolve(IxdeZa.Core.Content.ContentKey.Parse(report.voxelContentKey))) throw new InvalidOperationException("Creative placed voxel identity changed.");
            }
            // Creative placement and breaking must not consume items. The inventory identity is
            // captured before the mutations and compared after them, alongside the expected sound
            // count.
            string before = CreativeInventoryIdentity(root); int expectedAudio = 0;
            if (phase == "prepare" || phase == "restore-empty")
            {
                if (!root.TrySelectHotbar(FindInventorySlot(root, item))) throw new InvalidOperationException(root.StatusMessage);
                var placementOwnerPose = PrepareDurableOwnerPoseMutation(root, report, target, "place");
                if (!root.TryPlace(targetChunk, target.LocalIndex)) throw new InvalidOperationException(root.StatusMessage);
                ObserveDurableOwnerPoseMutation(root, report, placementOwnerPose); expectedAudio++;
            }
            if (phase == "prepare" || phase == "restore-placed")
            {
                if (!root.TrySelectHotbar(FindInventorySlot(root, toolItem))) throw new InvalidOperationException(root.StatusMessage);
                var breakOwnerPose = PrepareDurableOwnerPoseMutation(root, report, target, "break");
                // A creative break must succeed without producing a valid drop. Any drop would
                // also show up in the dropped-item store count checked below.
                if (!root.TryBreak(targetChunk, target.LocalIndex, out var drop) || drop.IsValid) throw new InvalidOperationException("Creative break failed or produced a drop: " + root.StatusMessage);
                ObserveDurableOwnerPoseMutation(root, report, breakOwnerPose); expectedAudio++;
            }
            else if (phase != "restore-empty" && phase != "restore-placed" && phase != "restore-recovered") throw new InvalidOperationException("Unknown Creative phase.");
            // Only restore-empty leaves a block in the cell, because it places without breaking.
            // For example, prepare expects two sounds and an empty cell; restore-empty expects one
            // sound and a filled cell.
            if (CreativeInventoryIdentity(root) != before || sound.PlayedCount != expectedAudio || GetPrivateField<IxdeZa.Core.Entities.DroppedItemStore>(root, "_drops").Count != 0 || targetChunk.voxels[target.LocalIndex].hasContent != (phase == "restore-empty")) throw new InvalidOperationException("Creative mutation consumed inventory, duplicated audio or left incorrect voxel state.");
            // The final phase records nothing further, so no pose save or revision update follows.
            if (phase == "restore-recovered") { report.complete = true; return; }
            // The owner position after the mutations becomes the saved pose that the next launch's
            // startup observation can compare against.
            var creativeOwnerPosition = root.Controller.transform.position;
            report.savedOwnerX = creativeOwnerPose.savedX = creativeOwnerPosition.x;
            report.savedOwnerY = creativeOwnerPose.savedY = creativeOwnerPosition.y;
            report.savedOwnerZ = creativeOwnerPose.savedZ = creativeOwnerPosition.z;
            creativeOwnerPose.saved = true;
            // The capture kind is tagged with the kind of the last entry in the report's durable
            // mutation list, prefixed with "creative-".
            creativeOwnerPose.captureKind = "creative-" + report.durableOwnerPoseMutations.Last().kind;
            report.ownerPoseSaves++;
            // These values become the expectations checked in the next launch's restore branch and
            // voxel state check.
            report.generation = root.SaveGeneration; report.inventoryRevision = root.Inventory.Revision; report.selectedHotbarSlot = root.Inventory.SelectedHotbarSlot; report.chunkRevision = root.GetChunkRevision(target); report.creativeInventory = CreativeInventoryIdentity(root);
        }

        /// <summary>
        /// Confirms the survival world uses the Basic pack's prepared terrain, and fingerprints its
        /// height field. The prepare phase stores the fingerprint; later phases must reproduce it
        /// exactly after a cold restart.
        /// </summary>
        private static void VerifySurvivalTerrain(IxdeZaOfflineCompositionRoot root, ProbeReport report, string phase)
        {
            var world = root.Environment.world;
            var expected = IxdeZaWorldSelection.LoadWorld(IxdeZaBuiltInPack.Basic);
            // The runtime world details are copied into the report before the check on the next
            // lines, so a failure message and the report both show what was actually loaded. A
            // null world yields empty strings and seed 0.
            report.runtimeWorldName = world != null ? world.name : string.Empty;
            report.runtimeWorldHideFlags = world != null ? world.hideFlags.ToString() : string.Empty;
            report.runtimeWorldResourcesLocation = world != null ? world.resourcesLocation : string.Empty;
            report.runtimeWorldSeed = world != null ? world.seed : 0;
            report.runtimeTerrainName = world != null && world.terrainGenerator != null ? world.terrainGenerator.name : string.Empty;
            // Compares the authoring source of the runtime terrain generator with the generator of
            // the Basic pack's own world asset.
            report.runtimeTerrainMatchesAuthored = world != null && VoxelPlay4LayeredTerrainGenerator.AuthoringSource(world.terrainGenerator) == expected.terrainGenerator;
            if (!IxdeZaWorldSelection.IsPreparedWorldForPack(root.Environment.world, IxdeZaBuiltInPack.Basic))
                throw new InvalidOperationException("Survival is not using its selected terrain template. name=" + report.runtimeWorldName + ", hideFlags=" + report.runtimeWorldHideFlags + ", resources=" + report.runtimeWorldResourcesLocation + ", seed=" + report.runtimeWorldSeed.ToString() + ", terrain=" + report.runtimeTerrainName + ", terrainMatchesAuthored=" + report.runtimeTerrainMatchesAuthored.ToString() + ".");
            // Starting min at MaxValue and max at MinValue makes the first sample replace both.
            float min = float.MaxValue, max = float.MinValue; using var memory = new MemoryStream(); using var writer = new BinaryWriter(memory);
            // Steps of 64 from -512 to 512 give 17 positions per axis, so 289 heights are written
            // in z-major order. Changing the range, step or order changes the digest.
            for (int z = -512; z <= 512; z += 64) for (int x = -512; x <= 512; x += 64)
                {
                    float height = root.Environment.GetTerrainHeight(x, z, false);
                    if (float.IsNaN(height) || float.IsInfinity(height)) throw new InvalidOperationException("Invalid terrain height.");
                    min = Mathf.Min(min, height); max = Mathf.Max(max, height); writer.Write(height);
                }
            writer.Flush(); string digest = IxdeZa.Core.Kernel.Hash256.Compute(memory.ToArray()).ToString();
            // A spread under 8 units between the lowest and highest sample is treated as flat
            // terrain, even if the hash matches.
            if (max - min < 8f) throw new InvalidOperationException("Survival terrain is flat or lacks meaningful elevation.");
            if (phase != "prepare" && report.terrainHeightHash != digest) throw new InvalidOperationException("Survival terrain changed across cold restart.");
            report.terrainHeightHash = digest; report.terrainMinHeight = min; report.terrainMaxHeight = max;
        }

        /// <summary>
        /// Runs after the first restart. It checks that the prepared harvest and crafting results
        /// survived, then places the crafted gold block back into the broken cell and places one
        /// wood block. It then saves a newer generation and records all revisions for
        /// RunRestorePlaced.
        /// </summary>
        private static void RunRestoreEmpty(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            var address = GetAddress(report); var secondGoldAddress = GetSecondGoldAddress(report); var coalAddress = GetCoalAddress(report);
            var firstWoodAddress = GetFirstWoodAddress(report); var secondWoodAddress = GetSecondWoodAddress(report); var stoneAddress = GetStoneAddress(report); var gemsAddress = GetGemsAddress(report);
            var chunk = GetChunk(root.Environment, address); var secondGoldChunk = GetChunk(root.Environment, secondGoldAddress); var coalChunk = GetChunk(root.Environment, coalAddress);
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation) throw new InvalidOperationException("The prepared generation was not restored.");
            if (root.ActivePackId == BuiltInWorldPackIds.Isekai) VerifyIsekaiGeneratedStructureEdit(root, report);
            // The cell broken during prepare must load empty. A chunk that failed to load counts
            // as a failure rather than being skipped.
            if (chunk == null || chunk.voxels[address.LocalIndex].hasContent)
                throw new InvalidOperationException("The broken voxel was not restored as empty.");
            if (secondGoldChunk == null || secondGoldChunk.voxels[secondGoldAddress.LocalIndex].hasContent
                || coalChunk == null || coalChunk.voxels[coalAddress.LocalIndex].hasContent)
                throw new InvalidOperationException("The harvested ore/fuel voxels were not restored as empty.");
            // The crafted block count must equal the recorded product quantity, and both inputs,
            // the gold ore and the coal, must be fully spent.
            if (Quantity(root, BuiltInCraftingContent.GoldBlockItemKey) != report.craftedProductQuantity
                || Quantity(root, BuiltInCraftingContent.GoldOreItemKey) != 0
                || Quantity(root, BuiltInCraftingContent.CoalItemKey) != 0)
                throw new InvalidOperationException("The crafted product inventory did not survive the cold restart.");
            VerifyBasicHarvestedState(root, report, firstWoodAddress, secondWoodAddress, stoneAddress, gemsAddress);
            report.pickaxeInventoryRestored = true; report.pickaxeSelectionRestored = true; report.productInventoryRestored = true;
            // Every touched chunk and the inventory must be at exactly the recorded revision. Any
            // extra write during load would bump one of them.
            if (root.GetChunkRevision(address) != report.chunkRevision || root.GetChunkRevision(secondGoldAddress) != report.secondGoldChunkRevision || root.GetChunkRevision(coalAddress) != report.coalChunkRevision
                || root.GetChunkRevision(firstWoodAddress) != report.firstWoodChunkRevision || root.GetChunkRevision(secondWoodAddress) != report.secondWoodChunkRevision
                || root.GetChunkRevision(stoneAddress) != report.stoneChunkRevision || root.GetChunkRevision(gemsAddress) != report.gemsChunkRevision || root.Inventory.Revision != report.inventoryRevision)
                throw new InvalidOperationException("Restored revisions do not match the prepared generation.");
            int productSlot = FindInventorySlot(root, BuiltInCraftingContent.GoldBlockItemKey);
            if (productSlot != report.productBagSlot) throw new InvalidOperationException("Crafted product bag slot did not survive restart.");
            int freeHotbar = FindEmptyHotbarSlot(root);
            // The product is moved from its bag slot into an empty hotbar slot through the
            // inventory UI path. After that, the hotbar index is what gets selected.
            MoveProductThroughInventoryUi(root, productSlot, freeHotbar);
            report.bagTransferRestored = true;
            productSlot = freeHotbar;
            if (!root.TrySelectHotbar(productSlot)) throw new InvalidOperationException(root.StatusMessage);
            // Fixture preparation runs before each placement at that address.
            PrepareMutationFixture(root, address, true);
            if (!root.TryPlace(chunk, address.LocalIndex)) throw new InvalidOperationException(root.StatusMessage);
            int woodSlot = FindInventorySlot(root, ContentKey.Parse(report.woodItemContentKey));
            // Placement needs the wood in the hotbar range, so a negative slot, or one at or past
            // HotbarSlotCount, is rejected.
            if (woodSlot < 0 || woodSlot >= root.Inventory.HotbarSlotCount) throw new InvalidOperationException("The recovered Basic wood item was not available in the hotbar for placement.");
            if (!root.TrySelectHotbar(woodSlot)) throw new InvalidOperationException(root.StatusMessage);
            var firstWoodChunk = GetOrLoadChunk(root.Environment, firstWoodAddress);
            PrepareMutationFixture(root, firstWoodAddress, true);
            if (firstWoodChunk == null || !root.TryPlace(firstWoodChunk, firstWoodAddress.LocalIndex)) throw new InvalidOperationException(root.StatusMessage);
            // Placing one block must leave 2 wood. The restored stack is therefore 3, which
            // RunRestorePlaced expects again after breaking and picking up the block.
            if (Quantity(root, ContentKey.Parse(report.woodItemContentKey)) != 2) throw new InvalidOperationException("Basic wood placement did not consume the recovered wood item.");
            int basicPickaxeSlot = FindInventorySlot(root, BuiltInCraftingContent.PickaxeItemKey);
            // The pickaxe is reselected before saving, and that slot is recorded so the next
            // launch's selection checks have a known value.
            if (basicPickaxeSlot < 0 || basicPickaxeSlot >= root.Inventory.HotbarSlotCount || !root.TrySelectHotbar(basicPickaxeSlot)) throw new InvalidOperationException("The Basic Pickaxe could not be re-selected before save.");
            report.selectedHotbarSlot = root.Inventory.SelectedHotbarSlot;
            if (!root.SaveNow()) throw new InvalidOperationException(root.StatusMessage);
            // The save must raise the generation. Otherwise the next launch could restore the
            // earlier prepared state and still pass the generation check.
            if (root.SaveGeneration <= report.generation) throw new InvalidOperationException("The fixture placement was not saved as a newer generation.");
            report.generation = root.SaveGeneration; report.inventoryRevision = root.Inventory.Revision; report.chunkRevision = root.GetChunkRevision(address);
            report.secondGoldChunkRevision = root.GetChunkRevision(secondGoldAddress); report.coalChunkRevision = root.GetChunkRevision(coalAddress);
            UpdateBasicChunkRevisions(root, report);
        }

        /// <summary>
        /// A coroutine because BreakAndPickup yields across frames. It checks that the gold and
        /// wood placements from RunRestoreEmpty survived with their current type indices, breaks
        /// the wood again, and saves a newer generation for RunRestoreRecovered.
        /// </summary>
        private static IEnumerator RunRestorePlaced(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            var address = GetAddress(report); var secondGoldAddress = GetSecondGoldAddress(report); var coalAddress = GetCoalAddress(report);
            var firstWoodAddress = GetFirstWoodAddress(report); var secondWoodAddress = GetSecondWoodAddress(report); var stoneAddress = GetStoneAddress(report); var gemsAddress = GetGemsAddress(report);
            var chunk = GetChunk(root.Environment, address);
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation) throw new InvalidOperationException("The placed generation was not restored.");
            if (root.ActivePackId == BuiltInWorldPackIds.Isekai) VerifyIsekaiGeneratedStructureEdit(root, report);
            var expectedVoxel = FindBuiltInVoxelByItem(BuiltInCraftingContent.GoldBlockItemKey);
            // The voxel's type index is compared with the index currently mapped to the gold block
            // item. A save that kept a stale raw index would fail here.
            if (chunk == null || !chunk.voxels[address.LocalIndex].hasContent || chunk.voxels[address.LocalIndex].typeIndex != expectedVoxel.index)
                throw new InvalidOperationException("The crafted gold block was not restored through its current stable mapping.");
            // One gold block was placed in the previous phase, so this passes only if
            // report.craftedProductQuantity was 1.
            if (Quantity(root, BuiltInCraftingContent.GoldBlockItemKey) != 0)
                throw new InvalidOperationException("The restored inventory still contains the placed crafted product.");
            var firstWoodChunk = GetOrLoadChunk(root.Environment, firstWoodAddress);
            var expectedWood = FindBuiltInVoxelByItem(ContentKey.Parse(report.woodItemContentKey));
            if (firstWoodChunk == null || !firstWoodChunk.voxels[firstWoodAddress.LocalIndex].hasContent || firstWoodChunk.voxels[firstWoodAddress.LocalIndex].typeIndex != expectedWood.index)
                throw new InvalidOperationException("The placed Basic wood block was not restored across the cold restart.");
            VerifyPersistedPickaxeAndGems(root, report);
            if (root.GetChunkRevision(address) != report.chunkRevision || root.GetChunkRevision(secondGoldAddress) != report.secondGoldChunkRevision || root.GetChunkRevision(coalAddress) != report.coalChunkRevision
                || root.GetChunkRevision(firstWoodAddress) != report.firstWoodChunkRevision || root.GetChunkRevision(secondWoodAddress) != report.secondWoodChunkRevision
                || root.GetChunkRevision(stoneAddress) != report.stoneChunkRevision || root.GetChunkRevision(gemsAddress) != report.gemsChunkRevision || root.Inventory.Revision != report.inventoryRevision)
                throw new InvalidOperationException("Final restored revisions do not match the placed generation.");
            report.woodPlacementRestored = true;
            // The wood count is checked only after the nested break-and-pickup sequence finishes.
            // It must return from 2 to 3.
            yield return BreakAndPickup(root, firstWoodAddress);
            if (Quantity(root, ContentKey.Parse(report.woodItemContentKey)) != 3)
                throw new InvalidOperationException("Breaking the restored Basic wood block did not recover its item.");
            if (!root.SaveNow()) throw new InvalidOperationException(root.StatusMessage);
            // As in the earlier phase, a save that does not raise the generation is rejected, so
            // the final launch checks this recovered state and not the placed one.
            if (root.SaveGeneration <= report.generation) throw new InvalidOperationException("The recovered Basic wood mutation was not saved as a newer generation.");
            report.generation = root.SaveGeneration; report.inventoryRevision = root.Inventory.Revision; report.chunkRevision = root.GetChunkRevision(address);
            report.secondGoldChunkRevision = root.GetChunkRevision(secondGoldAddress); report.coalChunkRevision = root.GetChunkRevision(coalAddress);
            UpdateBasicChunkRevisions(root, report);
        }

        /// <summary>
        /// Final launch. It verifies that the gold block is still placed, that the wood cell is
        /// empty, and that 3 wood items remain. It also requires the wood, stone and gems chunk
        /// revisions and the inventory revision to match, then marks the report complete without
        /// making further edits.
        /// </summary>
        private static void RunRestoreRecovered(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            var address = GetAddress(report); var firstWoodAddress = GetFirstWoodAddress(report); var secondWoodAddress = GetSecondWoodAddress(report);
            var stoneAddress = GetStoneAddress(report); var gemsAddress = GetGemsAddress(report);
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation) throw new InvalidOperationException("The recovered Basic generation was not restored.");
            if (root.ActivePackId == BuiltInWorldPackIds.Isekai) VerifyIsekaiGeneratedStructureEdit(root, report);
            var chunk = GetChunk(root.Environment, address);
            var goldVoxel = FindBuiltInVoxelByItem(BuiltInCraftingContent.GoldBlockItemKey);
            if (chunk == null || !chunk.voxels[address.LocalIndex].hasContent || chunk.voxels[address.LocalIndex].typeIndex != goldVoxel.index)
                throw new InvalidOperationException("The existing crafted Gold block changed during Basic recovery persistence.");
            var firstWoodChunk = GetOrLoadChunk(root.Environment, firstWoodAddress);
            // The wood cell must be empty because RunRestorePlaced broke it before its save.
            if (firstWoodChunk == null || firstWoodChunk.voxels[firstWoodAddress.LocalIndex].hasContent)
                throw new InvalidOperationException("The recovered Basic wood position was not restored as empty.");
            if (Quantity(root, ContentKey.Parse(report.woodItemContentKey)) != 3)
                throw new InvalidOperationException("The recovered Basic wood item did not survive the final cold restart.");
            VerifyPersistedPickaxeAndGems(root, report);
            if (root.GetChunkRevision(firstWoodAddress) != report.firstWoodChunkRevision || root.GetChunkRevision(secondWoodAddress) != report.secondWoodChunkRevision
                || root.GetChunkRevision(stoneAddress) != report.stoneChunkRevision || root.GetChunkRevision(gemsAddress) != report.gemsChunkRevision || root.Inventory.Revision != report.inventoryRevision)
                throw new InvalidOperationException("Recovered Basic revisions changed across the final cold restart.");
            report.woodRecoveryPersisted = true;
            report.complete = true;
        }
    }
}
