/*
 * Holds three pieces of the restart probe. First, the serializable report that stores the probe's
 * results, content keys and voxel addresses. Second, a coroutine that drives a synthetic
 * middle-mouse press through the Unity Input System at one aimed voxel. Third, a coroutine that
 * checks a closed door after the second cold restart, then breaks it and picks it up. The door
 * coroutine reads the door's address, revision and item key from the report. It then overwrites
 * the revision and counters and saves. Both coroutines must be run as Unity coroutines, because
 * each relies on frames passing between its yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Opt-in release persistence probe that supports two deliberate cold restarts.
    /// </summary>
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        [Serializable]
        private sealed partial class ProbeReport
        {
            public bool success;
            public bool complete;
            public string phase;
            public string failure;
            public ulong generation;
            public ulong actorId;
            public string packId;
            public string packSetHash;
            public bool fixture;
            public bool creativePersistence;
            public int creativeRestoreChecks;
            public string creativeInventory;
            public string creativeToolContentKey;
            public bool creativeCatalog;
            public bool standardCatalog;
            public bool motorHealth;
            /// <summary>
            /// The nativePick flag sits beside per-scenario counters for the native pick checks,
            /// with one counter for each case (restore, input, denied, variant and so on).
            /// </summary>
            public bool nativePick;
            public int pickRestoreChecks;
            public int pickInputChecks;
            public int pickDeniedChecks;
            public int pickVariantChecks;
            public int pickDoorChecks;
            public int pickGrantChecks;
            public int pickRepeatChecks;
            public int pickSuppressionChecks;
            public int pickHotbarChecks;
            public int pickBagSwapChecks;
            public int pickCapacityChecks;
            public bool naturalFlight;
            public int ownerPoseRestoreChecks;
            public int ownerPoseSaves;
            public float savedOwnerX;
            public float savedOwnerY;
            public float savedOwnerZ;
            public bool naturalStreaming;
            /// <summary>
            /// Unlike the other streaming fields, this holds a whole checkpoint object rather than
            /// a flag or count, so it can be null when no streaming recheck was recorded.
            /// </summary>
            public NaturalStreamingCheckpoint streamingFailureRecheck;
            public int motorHealthRestoreChecks;
            public int motorHealthChecks;
            public int flightInputChecks;
            public int flightDeniedChecks;
            public int healthBefore;
            public int healthAfter;
            public float flightRise;
            public float flightDescent;
            public int catalogDeniedGrants;
            public int catalogDeniedRemovals;
            public int catalogDeniedClears;
            public int catalogRestoreChecks;
            public int catalogSingleChecks;
            public int catalogStackChecks;
            public int catalogCapacityRejects;
            public int catalogInvalidRejects;
            public bool menuRoute;
            public bool projectilePersistence;
            /// <summary>
            /// The door fields below give the door's chunk coordinates, local index, chunk revision
            /// and its closed, open and item content keys. RunDoorRestoreClosedThenBreak reads them
            /// to find and verify the door, and writes the recovery results back.
            /// </summary>
            public bool doorPersistence;
            public bool doorDropRecovered;
            public bool doorRemovalPersisted;
            public int doorRestoreChecks;
            public int doorRotation;
            public int doorRecoveredQuantity;
            public int doorChunkX;
            public int doorChunkY;
            public int doorChunkZ;
            public int doorLocalIndex;
            /// <summary>
            /// Holds the door chunk's revision from the previous session and must match after the
            /// restart. RunDoorRestoreClosedThenBreak replaces it with the revision after the
            /// break.
            /// </summary>
            public uint doorRevision;
            public string doorClosedContentKey;
            public string doorOpenContentKey;
            public string doorItemContentKey;
            public bool projectileSeeded;
            public bool projectileRetired;
            public bool projectileReplayRejected;
            public bool projectileRetirementPersisted;
            public int projectileRestoreChecks;
            public ulong projectileInstanceId;
            public ulong projectileLastSequence;
            public string projectileItemContentKey;
            public uint projectilePrepareRemainingFuseTicks;
            public uint projectileLastObservedRemainingFuseTicks;
            public double projectileX;
            public double projectileY;
            public double projectileZ;
            public string worldSlot;
            public string worldId;
            public string voxelContentKey;
            public string itemContentKey;
            public string recipeContentKey;
            public string goldOreItemContentKey;
            public string coalItemContentKey;
            public string productContentKey;
            public string pickaxeRecipeContentKey;
            public string pickaxeItemContentKey;
            public string woodItemContentKey;
            public string rawLogItemContentKey;
            public string logProcessingRecipeContentKey;
            public bool logProcessingUi;
            public string stoneItemContentKey;
            public string gemsItemContentKey;
            public bool craftUi;
            public bool productInventoryRestored;
            public bool bagTransferRestored;
            public bool basicResourceChain;
            public bool gemToolGateRejected;
            public bool pickaxeCrafted;
            public bool pickaxeInventoryRestored;
            public bool pickaxeSelectionRestored;
            public bool woodPlacementRestored;
            public bool woodRecoveryPersisted;
            public int productBagSlot;
            public int craftedProductQuantity;
            public int selectedHotbarSlot;
            public int chunkX;
            public int chunkY;
            public int chunkZ;
            public int localIndex;
            public int secondGoldChunkX;
            public int secondGoldChunkY;
            public int secondGoldChunkZ;
            public int secondGoldLocalIndex;
            public int coalChunkX;
            public int coalChunkY;
            public int coalChunkZ;
            public int coalLocalIndex;
            public int firstWoodChunkX;
            public int firstWoodChunkY;
            public int firstWoodChunkZ;
            public int firstWoodLocalIndex;
            public int secondWoodChunkX;
            public int secondWoodChunkY;
            public int secondWoodChunkZ;
            public int secondWoodLocalIndex;
            public int stoneChunkX;
            public int stoneChunkY;
            public int stoneChunkZ;
            public int stoneLocalIndex;
            public int gemsChunkX;
            public int gemsChunkY;
            public int gemsChunkZ;
            public int gemsLocalIndex;
            public uint chunkRevision;
            public uint secondGoldChunkRevision;
            public uint coalChunkRevision;
            public uint firstWoodChunkRevision;
            public uint secondWoodChunkRevision;
            public uint stoneChunkRevision;
            public uint gemsChunkRevision;
            public uint inventoryRevision;
            public bool generatedStructureEdited;
            public int generatedStructureEditRestoreChecks;
            public string generatedStructureVoxelContentKey;
            public int generatedStructureChunkX;
            public int generatedStructureChunkY;
            public int generatedStructureChunkZ;
            public int generatedStructureLocalIndex;
            public uint generatedStructureChunkRevision;
            public bool naturalResourceChain;
            public string runtimeWorldName;
            public string runtimeWorldHideFlags;
            public string runtimeWorldResourcesLocation;
            public int runtimeWorldSeed;
            public string runtimeTerrainName;
            public bool runtimeTerrainMatchesAuthored;
            public string terrainHeightHash;
            public float terrainMinHeight;
            public float terrainMaxHeight;
            /// <summary>
            /// Each list starts empty on construction, so code that builds a new report can add
            /// rows without a null check.
            /// </summary>
            public List<OwnerPoseProbeRow> ownerPoseRows = new List<OwnerPoseProbeRow>();
            public List<DurableOwnerPoseMutationRow> durableOwnerPoseMutations = new List<DurableOwnerPoseMutationRow>();
            public List<NaturalFlightProbeRow> naturalFlightRows = new List<NaturalFlightProbeRow>();
            public List<NaturalStreamingProbeRow> naturalStreamingRows = new List<NaturalStreamingProbeRow>();
            public List<NaturalCaveTravelRow> naturalCaveTravelRows = new List<NaturalCaveTravelRow>();
            public List<CatalogProbeRow> catalogItems = new List<CatalogProbeRow>();
        }

        /// <summary>
        /// Simulates one middle-button press and release on the given mouse while the camera aims
        /// at target. It fails unless the ray at the input frame hits exactly address. The
        /// controller is enabled only for the pulse and is disabled again in the finally block,
        /// even when a check fails.
        /// </summary>
        private static IEnumerator PulseNativePick(IxdeZaOfflineCompositionRoot root,
                                                   IxdeZa.Integrations.VoxelPlay4.VoxelPlay4PlayerInput input,
                                                   UnityEngine.InputSystem.Mouse mouse,
                                                   Vector3 target,
                                                   VoxelAddress address,
                                                   bool focused)
        {
            root.Controller.enabled = true;
            input.focused = focused;
            // Queues a fully released state first, so the later press is seen as a fresh edge and
            // wasPressedThisFrame can become true.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState(), -1.0);
            // Waits a frame so the release is processed before the actor and camera move.
            yield return null;
            // Places the actor and camera two units along negative x from the target. For example,
            // a target at (10, 5, 3) puts the camera at (8, 5, 3), looking along +x.
            root.Controller.MoveTo(target + Vector3.left * 2f);
            root.Environment.cameraMain.transform.position = target + Vector3.left * 2f;
            root.Environment.cameraMain.transform.LookAt(target);
            // A preflight ray from the viewport centre (max distance 5) must hit a voxel whose
            // address equals address. The && chain short-circuits, so TryGetAddress runs only
            // after a hit.
            Ray preflightRay = root.Environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            RequireCatalog(root.Environment.RayCast(preflightRay.origin, preflightRay.direction,
                                                    out VoxelPlay.VoxelHitInfo preflightHit, 5f, 0,
                                                    VoxelPlay.ColliderTypes.IgnorePlayer,
                                                    root.Controller.crosshairHitLayerMask, false, false,
                                                    default(VoxelPlay.IgnoreWaterOption)) &&
                               root.TryGetAddress(preflightHit.chunk, preflightHit.voxelIndex,
                                                  out VoxelAddress preflightAddress) &&
                               preflightAddress.Equals(address),
                           "Pick requires a verified ray to its controlled target.");
            input.focused = focused;

            // Written by the local function below; the |= there means one matching frame is enough
            // for it to stay true.
            bool observedExpectedTarget = false;
            // Runs after every Input System update, but does work only on the frame where this
            // mouse is current and its middle button was just pressed. It re-aims and recasts from
            // the camera's state at that moment, then logs the outcome.
            void CaptureTargetRay()
            {
                if (UnityEngine.InputSystem.Mouse.current != mouse || !mouse.middleButton.wasPressedThisFrame)
                {
                    return;
                }

                root.Environment.cameraMain.transform.LookAt(target);
                Ray ray = root.Environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f));
                bool rayHit = root.Environment.RayCast(ray.origin, ray.direction,
                                                       out VoxelPlay.VoxelHitInfo hit, 5f, 0,
                                                       VoxelPlay.ColliderTypes.IgnorePlayer,
                                                       root.Controller.crosshairHitLayerMask, false, false,
                                                       default(VoxelPlay.IgnoreWaterOption));
                bool hitTarget = rayHit &&
                    root.TryGetAddress(hit.chunk, hit.voxelIndex, out VoxelAddress rayAddress) &&
                    rayAddress.Equals(address);
                observedExpectedTarget |= hitTarget;
                // Reads the root's private HUD by field name through GetPrivateField, only to log
                // whether gameplay input is suppressed at the edge.
                IxdeZa.UI.IxdeZaGameplayHud hud = GetPrivateField<
                    IxdeZa.UI.IxdeZaGameplayHud>(root, "_playerUi");
                // Booleans and the index are formatted with the invariant culture and vectors with
                // "R", so the log reads the same on any locale. The index is -1 when the ray hit
                // nothing.
                Debug.Log(
                    "IXDEZA_PICK_EDGE" +
                    " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture) +
                    "; root=" + root.enabled.ToString(CultureInfo.InvariantCulture) + "/" +
                    root.IsReady.ToString(CultureInfo.InvariantCulture) +
                    "; controller=" + root.Controller.enabled.ToString(CultureInfo.InvariantCulture) +
                    "; input=" + input.enabled.ToString(CultureInfo.InvariantCulture) + "/" +
                    input.focused.ToString(CultureInfo.InvariantCulture) +
                    "; ui=" + hud.GameplayInputSuppressed.ToString(CultureInfo.InvariantCulture) +
                    "; rayOrigin=" + ray.origin.ToString("R") +
                    "; rayDirection=" + ray.direction.ToString("R") +
                    "; hit=" + rayHit.ToString(CultureInfo.InvariantCulture) + "/" +
                    hitTarget.ToString(CultureInfo.InvariantCulture) +
                    "; index=" + (rayHit ? hit.voxelIndex : -1).ToString(CultureInfo.InvariantCulture) +
                    "; actor=" + root.Controller.transform.position.ToString("R"));
            }
            // Subscribes before queuing the press so the callback cannot miss the edge frame. The
            // finally block removes it, including when RequireCatalog stops the coroutine with an
            // exception.
            UnityEngine.InputSystem.InputSystem.onAfterUpdate += CaptureTargetRay;
            try
            {
                // Sets only the middle-button bit in the button mask; every other field of the
                // mouse state stays at its default.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse,
                    new UnityEngine.InputSystem.LowLevel.MouseState {
                        buttons = 1 << (int)UnityEngine.InputSystem.LowLevel.MouseButton.Middle
                    }, -1.0);
                // After one frame the press must be visible as this frame's edge on the current
                // mouse, and the callback must have seen the ray hit the target.
                yield return null;
                RequireCatalog(UnityEngine.InputSystem.Mouse.current == mouse &&
                               mouse.middleButton.wasPressedThisFrame,
                               "Synthetic middle-button edge did not reach the native input frame.");
                RequireCatalog(observedExpectedTarget,
                               "The middle-button input edge did not raycast the expected target address.");
                // Releases the button so it is not left held for later probe steps, then waits a
                // frame for the release to apply.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse,
                    new UnityEngine.InputSystem.LowLevel.MouseState(), -1.0);
                yield return null;
            }
            finally
            {
                UnityEngine.InputSystem.InputSystem.onAfterUpdate -= CaptureTargetRay;
                root.Controller.enabled = false;
            }
        }

        /// <summary>
        /// Runs after the second cold restart. It checks that the saved door cell still holds the
        /// closed door content, that the chunk revision and rotation are unchanged, and then breaks
        /// the door with paced hits. It picks up the drop and requires exactly one more door item
        /// in the inventory. It then records the new revision and counters in the report and saves,
        /// throwing InvalidOperationException at the first failed step.
        /// </summary>
        private static IEnumerator RunDoorRestoreClosedThenBreak(IxdeZaOfflineCompositionRoot root,
                                                                 ProbeReport report)
        {
            BuiltInDoorStateDescriptor descriptor = ResolveDoorDescriptor(report);
            VoxelAddress address = GetDoorAddress(report);
            VoxelPlay4Backend backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            ContentHandle closed = root.Content.Resolve(descriptor.ClosedKey);
            // A failed read, an empty voxel and a different content handle all count as the same
            // failure: the closed state was not restored.
            if (!backend.TryRead(address, out VoxelValue value) || value.IsEmpty || value.Content != closed)
            {
                throw new InvalidOperationException("Closed door state did not survive the second cold restart.");
            }

            // Equal revisions mean nothing rewrote the door chunk between the save and this load.
            if (root.GetChunkRevision(address) != report.doorRevision)
            {
                throw new InvalidOperationException("Door chunk revision changed across the second cold restart.");
            }

            AssertDoorRotation(root, report, address);
            // Baseline count of the door item, taken before breaking, so the check after pickup
            // can demand exactly one more.
            int quantityBefore = Quantity(root, ContentKey.Parse(report.doorItemContentKey));
            VoxelPlay.VoxelChunk chunk = GetDoorChunk(root, address);
            EntityId drop = EntityId.Invalid;
            // Stops as soon as a hit yields a valid drop, with at most 30 hits. A successful
            // TryBreak without a drop just leads to another hit, while a false result throws with
            // the root's status message.
            for (int hits = 0; !drop.IsValid && hits < 30; hits++)
            {
                // Each hit is preceded by a real-time wait of about 0.45 s, so 30 hits take
                // roughly 13.5 s at most, whatever the time scale.
                yield return new WaitForSecondsRealtime(0.45000002f);
                chunk = GetDoorChunk(root, address);
                if (root.Controller == null)
                {
                    throw new InvalidOperationException("Persistence fixture requires an actor controller.");
                }

                // Places the actor one unit above and two units along +x from the door voxel's
                // world position. Physics.SyncTransforms then pushes the moved transform into
                // physics before TryBreak runs.
                root.Controller.transform.position = (Vector3)root.Environment.GetVoxelPosition(chunk, address.LocalIndex) +
                                                     Vector3.up + Vector3.right * 2f;
                Physics.SyncTransforms();
                if (!root.TryBreak(chunk, address.LocalIndex, out drop))
                {
                    throw new InvalidOperationException(root.StatusMessage);
                }
            }

            // Reached only after all 30 hits ran without a drop.
            if (!drop.IsValid)
            {
                throw new InvalidOperationException("Door mining did not produce a drop within 30 paced hits.");
            }

            if (!root.TryPickup(drop))
            {
                throw new InvalidOperationException(root.StatusMessage);
            }

            int recoveredQuantity = Quantity(root, ContentKey.Parse(report.doorItemContentKey));
            // For example, with 2 door items before the break, exactly 3 are required after
            // pickup; 2 or 4 both throw.
            if (recoveredQuantity != quantityBefore + 1)
            {
                throw new InvalidOperationException(
                    "Breaking the restored door did not recover exactly one canonical door item.");
            }

            report.doorRecoveredQuantity = recoveredQuantity;
            // The new revision becomes the reference value for any later check against this
            // report.
            report.doorRevision = root.GetChunkRevision(address);
            report.doorDropRecovered = true;
            report.doorRestoreChecks = 2;
            // Saves after the report is updated, so the recovered door item and the broken door
            // are persisted; a false result throws with the status message.
            if (!root.SaveNow())
            {
                throw new InvalidOperationException(root.StatusMessage);
            }
        }
    }
}
