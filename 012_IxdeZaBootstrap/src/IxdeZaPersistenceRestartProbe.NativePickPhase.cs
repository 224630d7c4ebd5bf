using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        private static IEnumerator RunNativePickPhase(IxdeZaOfflineCompositionRoot root, ProbeReport report, string phase)
        {
            var creativePersistence = report.creativePersistence;
            RequireCatalog(root.GameplayMode == (creativePersistence ? WorldGameplayMode.Creative : WorldGameplayMode.Survival), "Pick mode changed.");
            var _ownerPoseRow = ObserveOwnerPoseStartup(root, report, phase);
            root.Controller.enabled = false;
            if (phase == "prepare")
            {
                RequireCatalog(!root.HasRestoredSave, "Pick prepare restored an existing family.");
                report.actorId = root.ActorEntityId.Value;
                report.packId = root.ActivePackId.Value;
                report.packSetHash = root.ActivePackSetHash.ToString();
                VerifyNativePickMappings(root, report);
            }
            else
            {
                RequireCatalog(
                    root.HasRestoredSave
                    && root.SaveGeneration == report.generation
                    && CreativeInventoryIdentity(root) == report.creativeInventory
                    && root.Inventory.Revision == report.inventoryRevision
                    && root.Inventory.SelectedHotbarSlot == report.selectedHotbarSlot,
                    "Pick stock/revision/selection did not cold restore.");
                report.pickRestoreChecks += 1;
            }
            var chunk = root.Environment.GetChunk(new Vector3d(8, 520, 8), true);
            var nativePickReadiness = Time.realtimeSinceStartup + TimeoutSeconds;
            while ((chunk == null || !chunk.isPopulated) && Time.realtimeSinceStartup < nativePickReadiness)
            {
                yield return null;
                chunk = root.Environment.GetChunk(new Vector3d(8, 520, 8), true);
            }
            RequireCatalog(chunk != null && chunk.isPopulated, "Pick target chunk not populated.");
            const int diameter = 16, planeSize = diameter * diameter + diameter + 1;
            RequireCatalog(root.TryGetAddress(chunk, planeSize * (diameter / 2), out var source), "Pick target has no canonical address.");
            var stone = root.Content.Resolve(BuiltInCraftingContent.StoneBlockItemKey);
            ItemBlockBinding binding = default;
            RequireCatalog(GetPrivateField<FrozenItemBlockCatalog>(root, "_itemBlockCatalog").TryGetByItem(stone, ref binding), "Stone target binding absent.");
            var voxelKey = root.Content.GetDeclaration(binding.Voxel).Key.Value;
            if (phase == "prepare") { report.voxelContentKey = voxelKey; report.itemContentKey = BuiltInCraftingContent.StoneBlockItemKey.Value; }
            RequireCatalog(report.voxelContentKey == voxelKey && report.itemContentKey == BuiltInCraftingContent.StoneBlockItemKey.Value, "Canonical target/item identity changed across cold processes.");
            var backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            var committed = backend.Commit(source.Chunk, new[] { new VoxelWrite(source, new VoxelValue(binding.Voxel)) });
            RequireCatalog(committed.IsSuccess, "Controlled pick target failed to publish.");
            var sourcePoint = (Vector3)root.Environment.GetVoxelPosition(chunk, planeSize * (diameter / 2));
            var pickInput = root.Environment.input as VoxelPlay4PlayerInput;
            RequireCatalog(pickInput != null && pickInput.enabled, "Native pick input missing.");
            var pickCapsule = root.Controller.GetComponent<CharacterController>();
            RequireCatalog(pickCapsule != null, "Native pick controller capsule absent.");
            var inputSettings = InputSystem.settings;
            var background = inputSettings.backgroundBehavior;
            var originalPointer = Mouse.current;
            var originalFocus = pickInput.focused;
            inputSettings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            var pickMouse = InputSystem.AddDevice<Mouse>();
            pickMouse.MakeCurrent();
            var support = new GameObject("NativePickInputSupport");
            var restingFeetY = pickCapsule.center.y - pickCapsule.height * 0.5f;
            support.transform.position = sourcePoint + Vector3.left * 2f + Vector3.up * (restingFeetY - 0.5f);
            support.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 6f);
            Physics.SyncTransforms();
            try
            {
                if (!creativePersistence)
                {
                    var deniedInventory = CreativeInventoryIdentity(root);
                    var deniedRevision = root.Inventory.Revision;
                    var deniedGeneration = root.SaveGeneration;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(!root.TryPickCreativeBlock(), "Standard direct pick bypassed authority.");
                    RequireCatalog(CreativeInventoryIdentity(root) == deniedInventory
                        && root.Inventory.Revision == deniedRevision
                        && root.SaveGeneration == deniedGeneration, "Standard native pick changed stock or generation.");
                    report.pickDeniedChecks += 1;
                }
                else if (phase == "prepare")
                {
                    RequireCatalog(root.Inventory.Slots.All(static slot => slot.IsEmpty), "Fresh Creative pick fixture requires empty stock.");
                    var generation = root.SaveGeneration;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.Inventory.GetSlot(root.Inventory.SelectedHotbarSlot).Equals(new ItemStack(stone, 1))
                        && root.SaveGeneration == generation + 1,
                        "Middle mouse did not durably grant exactly one picked item: before=" + generation
                        + "; after=" + root.SaveGeneration
                        + "; stock=" + CreativeInventoryIdentity(root)
                        + "; status=" + root.StatusMessage);
                    report.pickGrantChecks += 1;
                    var revision = root.Inventory.Revision;
                    generation = root.SaveGeneration;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.Inventory.Revision == revision && root.SaveGeneration == generation, "Repeated middle mouse granted additional stock.");
                    report.pickRepeatChecks += 1;
                    RequireCatalog(root.GrantCreativeItem(ContentKey.Parse("built_in:item/sandstone/block"), 1) == IxdeZaPlayerUiSubmissionStatus.Accepted
                        && root.TrySelectHotbar(1), root.StatusMessage);
                    revision = root.Inventory.Revision;
                    generation = root.SaveGeneration;
                    var hud = GetPrivateField<IxdeZaGameplayHud>(root, "_playerUi");
                    hud.TogglePanel(IxdeZaGameplayPanel.Inventory);
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.Inventory.Revision == revision
                        && root.SaveGeneration == generation
                        && root.Inventory.SelectedHotbarSlot == 1, "UI capture allowed world pick.");
                    hud.TogglePanel(IxdeZaGameplayPanel.Inventory);
                    yield return null;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, false);
                    RequireCatalog(root.Inventory.Revision == revision
                        && root.SaveGeneration == generation
                        && root.Inventory.SelectedHotbarSlot == 1, "Unfocused middle mouse changed inventory.");
                    report.pickSuppressionChecks += 2;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.Inventory.SelectedHotbarSlot == 0
                        && root.SaveGeneration == generation
                        && root.Inventory.GetSlot(0).Equals(new ItemStack(stone, 1)), "Native hotbar pick did not recover after focus/UI suppression.");
                    report.pickHotbarChecks += 1;
                }
                else if (phase == "restore-empty")
                {
                    RequireCatalog(root.ClearCreativeInventory() == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
                    var bag = root.ItemCatalog.Items.Where(item => item.Item != stone).Take(9).ToArray();
                    RequireCatalog(bag.Length == 9, "Pick bag-swap fixture requires nine other items.");
                    foreach (var entry in bag)
                        RequireCatalog(root.GrantCreativeItem(root.Content.GetDeclaration(entry.Item).Key, 1) == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
                    RequireCatalog(root.GrantCreativeItem(BuiltInCraftingContent.StoneBlockItemKey, 1) == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
                    var displacedHotbar = root.Inventory.GetSlot(root.Inventory.SelectedHotbarSlot);
                    var bagBefore = root.Inventory.GetSlot(9);
                    RequireCatalog(bagBefore.Equals(new ItemStack(stone, 1)), "Picked item was not in the bag.");
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.Inventory.GetSlot(root.Inventory.SelectedHotbarSlot).Equals(new ItemStack(stone, 1))
                        && root.Inventory.GetSlot(9).Equals(displacedHotbar), "Middle mouse lost the displaced hotbar stack.");
                    RequireCatalog(root.Inventory.Slots.Sum(static slot => slot.Quantity) == 10, "Bag pick changed total quantity.");
                    report.pickBagSwapChecks += 1;
                }
                else
                {
                    if (phase == "restore-placed")
                    {
                        RequireCatalog(root.ClearCreativeInventory() == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
                        var missing = root.ItemCatalog.Items.Where(item => item.Item != stone).Take(36).ToArray();
                        RequireCatalog(missing.Length == 36, "Pick full-bag fixture requires 36 other items.");
                        foreach (var entry in missing)
                            RequireCatalog(root.GrantCreativeItem(root.Content.GetDeclaration(entry.Item).Key, entry.MaximumStack) == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
                    }
                    RequireCatalog(root.Inventory.Slots.All(slot => !slot.IsEmpty && slot.Item != stone), "Capacity check has no full missing-item bag.");
                    var capacityInventory = CreativeInventoryIdentity(root);
                    var capacityInventoryRevision = root.Inventory.Revision;
                    var capacityGeneration = root.SaveGeneration;
                    yield return PulseNativePick(root, pickInput, pickMouse, sourcePoint, source, true);
                    RequireCatalog(root.StatusMessage.Contains("CapacityExceeded")
                        && root.Inventory.Revision == capacityInventoryRevision
                        && root.SaveGeneration == capacityGeneration
                        && CreativeInventoryIdentity(root) == capacityInventory, "Full-bag middle mouse failed to preserve exact stock.");
                    report.pickCapacityChecks += 1;
                }
                report.pickInputChecks += 1;
                root.Controller.enabled = false;
                if (phase != "restore-recovered")
                {
                    RequireCatalog(root.SaveNow(), root.StatusMessage);
                    report.generation = root.SaveGeneration;
                    report.creativeInventory = CreativeInventoryIdentity(root);
                    report.inventoryRevision = root.Inventory.Revision;
                    report.selectedHotbarSlot = root.Inventory.SelectedHotbarSlot;
                    var pose = root.Controller.transform.position;
                    report.savedOwnerX = pose.x;
                    report.savedOwnerY = pose.y;
                    report.savedOwnerZ = pose.z;
                    _ownerPoseRow.savedX = pose.x;
                    _ownerPoseRow.savedY = pose.y;
                    _ownerPoseRow.savedZ = pose.z;
                    _ownerPoseRow.saved = true;
                    _ownerPoseRow.captureKind = "ordinary-save";
                    report.ownerPoseSaves += 1;
                }
                else
                {
                    report.complete = true;
                }
            }
            finally
            {
                root.Controller.enabled = false;
                Destroy(support);
                pickInput.focused = originalFocus;
                if (pickMouse.added) InputSystem.RemoveDevice(pickMouse);
                if (originalPointer != null && originalPointer.added) originalPointer.MakeCurrent();
                inputSettings.backgroundBehavior = background;
            }
        }
    }
}
