/*
 * Shows a placement preview for the block in the selected hotbar slot, plus a matching hint on the
 * gameplay HUD, and refreshes both every frame in LateUpdate. Attach wires the component to a HUD
 * and to a context that supplies the world, inventory, catalogs and actor data. Each frame the
 * target voxel comes from the controller's crosshair hit or from the component's own raycast, and
 * the cell next to it along the hit normal is found. The placement evaluator then runs twice:
 * first to learn the placement cell and whether it is a slab merge, then again with reach distance
 * and player overlap added. The view draws the final result and FormatHint picks its text; any
 * failed step hides both through HideAndClearHint.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Order 250 makes this LateUpdate run after components with lower execution-order values in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(250)]
    [DisallowMultipleComponent]
    public sealed class IxdeZaVoxelPlacementGhost : MonoBehaviour
    {
        /// <summary>
        /// Minimum raycast length when the controller has no usable crosshair hit. It is longer
        /// than normal reach so that blocks just past reach still resolve and can be reported as
        /// out of range.
        /// </summary>
        private const float OutOfRangeProbeDistance = 12f;
        /// <summary>
        /// The player box is shrunk by this much on each side before overlap tests, so a cell that
        /// only touches a face of the box does not count as blocking.
        /// </summary>
        private const float BoundsEpsilon = 0.02f;

        private IxdeZaGameplayHud? _hud;
        private IPlacementGhostContext? _context;
        private VoxelPlay4PlacementGhostView? _view;
        /// <summary>
        /// Maps content handles to runtime voxel definitions. It is valid only for the bindings
        /// list and environment stored beside it, which ResolveRuntimeVoxel compares by reference.
        /// </summary>
        private Dictionary<ContentHandle, VoxelDefinition>? _voxelCache;
        private IReadOnlyList<VoxelPlay4Binding>? _cachedBindings;
        private VoxelPlayEnvironment? _cachedEnvironment;

        internal VoxelPlay4PlacementGhostView? View => _view;

        /// <summary>
        /// Returns null when either argument is missing. Otherwise it reuses the component already
        /// on the HUD's object or adds one, replaces the HUD and context, and keeps any existing
        /// view.
        /// </summary>
        internal static IxdeZaVoxelPlacementGhost? Attach(IxdeZaGameplayHud? hud, IPlacementGhostContext? context)
        {
            if (hud == null || context == null)
            {
                return null;
            }

            var component = hud.GetComponent<IxdeZaVoxelPlacementGhost>();
            if (component == null)
            {
                component = hud.gameObject.AddComponent<IxdeZaVoxelPlacementGhost>();
            }
            component._hud = hud;
            component._context = context;
            component._view ??= new VoxelPlay4PlacementGhostView();
            return component;
        }

        /// <summary>
        /// A blank or null name falls back to a generic block word in the chosen language. A Valid
        /// result reads as merge or place, each failure status has its own message, and any other
        /// status, None included, gives an empty string.
        /// </summary>
        public static string FormatHint(VoxelPlacementPreviewResult result, string? itemDisplayName, bool vietnamese)
        {
            var itemName = string.IsNullOrWhiteSpace(itemDisplayName)
                ? vietnamese ? "Khối" : "Block"
                : itemDisplayName.Trim();

            return result.Status switch
            {
                VoxelPlacementPreviewStatus.Valid => result.IsSlabMerge
                    ? vietnamese ? "Ghép phiến: " + itemName : "Merge slab: " + itemName
                    : vietnamese ? "Đặt: " + itemName : "Place: " + itemName,
                VoxelPlacementPreviewStatus.Occupied => vietnamese ? "Không thể đặt: Ô đã bị chiếm" : "Cannot place: Space occupied",
                VoxelPlacementPreviewStatus.OutOfRange => vietnamese ? "Không thể đặt: Ngoài tầm với" : "Cannot place: Out of range",
                VoxelPlacementPreviewStatus.ChunkUnavailable => vietnamese ? "Không thể đặt: Vùng chưa tải" : "Cannot place: Chunk unloaded",
                VoxelPlacementPreviewStatus.MissingItem => vietnamese ? "Không thể đặt: Thiếu vật phẩm" : "Cannot place: Missing item",
                VoxelPlacementPreviewStatus.PermissionDenied => vietnamese ? "Không thể đặt: Không có quyền đặt" : "Cannot place: Permission denied",
                VoxelPlacementPreviewStatus.BlockedByActor => vietnamese ? "Không thể đặt: Đang vướng nhân vật" : "Cannot place: Blocked by player",
                VoxelPlacementPreviewStatus.InvalidShape => vietnamese ? "Không thể đặt: Vật phẩm này không đặt như block" : "Cannot place: Item is not a placeable block",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Example: a 0.6 x 1.8 x 0.6 player box is tested as 0.56 x 1.76 x 0.56 against a unit
        /// cube around the cell centre. Each axis is floored at 0.01 so a tiny box still has
        /// volume.
        /// </summary>
        public static bool IntersectsPlayerBounds(Bounds playerBounds, Vector3 cellCenter)
        {
            var inset = new Vector3(
                Mathf.Max(0.01f, playerBounds.size.x - BoundsEpsilon * 2f),
                Mathf.Max(0.01f, playerBounds.size.y - BoundsEpsilon * 2f),
                Mathf.Max(0.01f, playerBounds.size.z - BoundsEpsilon * 2f));
            var insetBounds = new Bounds(playerBounds.center, inset);
            var cellBounds = new Bounds(cellCenter, Vector3.one);
            return insetBounds.Intersects(cellBounds);
        }

        /// <summary>
        /// Unpacks a 16x16x16 chunk-local index with x in bits 0-3, z in bits 4-7 and y from bit 8
        /// up, then adds the chunk origin and half a cell. Example: index 291 in chunk (1,0,0)
        /// gives x 3, z 2, y 1, so the centre is (19.5, 1.5, 2.5).
        /// </summary>
        internal static Vector3 CellCenter(VoxelAddress address)
        {
            var localX = address.LocalIndex & 0xF;
            var localY = address.LocalIndex >> 8;
            var localZ = (address.LocalIndex >> 4) & 0xF;
            return new Vector3(
                address.Chunk.X * 16 + localX + 0.5f,
                address.Chunk.Y * 16 + localY + 0.5f,
                address.Chunk.Z * 16 + localZ + 0.5f);
        }

        private void LateUpdate()
        {
            // Any of these hides the preview: the context is not ready, gameplay input is
            // suppressed or captured by UI, or a mode or tool blocks it.
            if (_context == null
                || _hud == null
                || !_context.IsReady
                || _hud.GameplayInputSuppressed
                || _hud.InputCaptured
                || _context.IsBlockedByModeOrTool)
            {
                HideAndClearHint();
                return;
            }

            var environment = _context.Environment;
            var controller = _context.Controller;
            // The preview also needs the Voxel Play input to be enabled and focused.
            if (environment == null || controller == null || !controller.enabled || environment.input == null || !environment.input.enabled || !environment.input.focused)
            {
                HideAndClearHint();
                return;
            }

            var inventory = _context.ReadInventory();
            var blocks = _context.ItemBlockCatalog;
            if (inventory == null || blocks == null)
            {
                HideAndClearHint();
                return;
            }

            // Only a non-empty stack whose item maps to a block in the catalog gets a preview;
            // tools and empty hands clear it.
            var selectedStack = inventory.GetSlot(inventory.SelectedHotbarSlot);
            if (selectedStack.IsEmpty || !blocks.TryGetByItem(selectedStack.Item, out _))
            {
                HideAndClearHint();
                return;
            }

            var camera = environment.cameraMain;
            if (camera == null)
            {
                HideAndClearHint();
                return;
            }

            // Reach comes from the player's hit range, or 5 when there is no player or the range
            // is not positive. Build mode can extend it to the crosshair's maximum distance.
            var symmetricHitRange = controller.player != null ? controller.player.GetHitRange() : 0f;
            var hitRange = symmetricHitRange > 0f ? symmetricHitRange : 5f;
            if (environment.buildMode && controller.crosshairMaxDistance > hitRange)
            {
                hitRange = controller.crosshairMaxDistance;
            }

            VoxelHitInfo hit;
            // The controller's crosshair hit is reused when it points at a real voxel, so the
            // ghost agrees with the controller's target. Otherwise the code casts its own ray from
            // the screen centre.
            if (controller.crosshairOnBlock
                && controller.crosshairHitInfo.chunk != null
                && controller.crosshairHitInfo.voxelIndex >= 0)
            {
                hit = controller.crosshairHitInfo;
            }
            else
            {
                var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
                // Example: a reach of 5 probes 12 units, and a reach of 10 probes 14.
                var probeDistance = Mathf.Max(hitRange + 4f, OutOfRangeProbeDistance);
                if (!environment.RayCast(
                        new Vector3d(ray.origin),
                        ray.direction,
                        out hit,
                        probeDistance,
                        0,
                        ColliderTypes.OnlyVoxels,
                        controller.crosshairHitLayerMask,
                        false,
                        false,
                        controller.ignoreWater))
                {
                    HideAndClearHint();
                    return;
                }
            }

            // The hit must map to a world address, which becomes the target cell.
            if (hit.chunk == null || hit.voxelIndex < 0 || !_context.TryGetAddress(hit.chunk, hit.voxelIndex, out var targetAddress))
            {
                HideAndClearHint();
                return;
            }

            var gesture = IxdeZaVoxelPlacementInput.FromHit(hit, camera.transform);
            // The adjacent cell across the hit face is found by stepping one voxel along the
            // rounded normal. sliceHit is false when that neighbour or its address cannot be
            // resolved, and placementCell then stays default.
            var stepNormal = hit.normal;
            var placementCell = default(VoxelAddress);
            var sliceHit = environment.GetVoxelIndex(
                hit.chunk,
                hit.voxelIndex,
                Mathf.RoundToInt(stepNormal.x),
                Mathf.RoundToInt(stepNormal.y),
                Mathf.RoundToInt(stepNormal.z),
                out var sliceChunk,
                out var sliceVoxelIndex,
                false)
                && _context.TryGetAddress(sliceChunk!, sliceVoxelIndex, out placementCell);

            var backend = _context.Backend;
            var revisions = _context.ChunkRevisions;
            var shapes = _context.ShapePlacementCatalog;
            var actor = _context.ActorId;
            var gameplayMode = _context.GameplayMode;
            var hasPermission = _context.HasPlacementPermission;

            // The first pass leaves distance, reach and actor overlap unset. It only decides
            // whether there is a preview cell and where it is, because those later checks depend
            // on that cell.
            var initialInput = new VoxelPlacementPreviewInput(
                actor,
                inventory,
                gameplayMode,
                hasPermission,
                true,
                targetAddress,
                sliceHit,
                placementCell,
                gesture);
            var initialResult = VoxelPlacementPreviewEvaluator.Evaluate(backend, revisions, blocks, shapes, ref initialInput);

            if (initialResult.Status == VoxelPlacementPreviewStatus.None
                || initialResult.Status == VoxelPlacementPreviewStatus.InvalidShape
                || !initialResult.HasPreviewCell)
            {
                HideAndClearHint();
                return;
            }

            // A slab merge is drawn in the hit voxel itself. Otherwise the neighbour's position is
            // used, or, with no neighbour, the centre computed from the evaluator's placement
            // cell.
            var rawHitPosition = (Vector3)environment.GetVoxelPosition(hit.chunk, hit.voxelIndex);
            var previewCenter = initialResult.IsSlabMerge
                ? rawHitPosition
                : sliceHit
                    ? (Vector3)environment.GetVoxelPosition(sliceChunk!, sliceVoxelIndex)
                    : CellCenter(initialResult.PlacementCell);

            var actorPosition = _context.ResolveActorPosition();
            double? distanceSquared = null;
            if (actorPosition.HasValue)
            {
                // The tool-use distance is preferred. When it yields null, the distance from the
                // actor to the nearest point of the preview cube is used instead.
                distanceSquared = IxdeZaVoxelToolUse.DistanceSquared(environment, actorPosition, initialResult.PlacementCell)
                    ?? ComputeBoundsDistanceSquared(actorPosition.Value, previewCenter);
            }

            // Slab merges are never reported as blocked by the actor. Other placements are blocked
            // when the preview cube overlaps the shrunken player box.
            var blockedByActor = !initialResult.IsSlabMerge
                && _context.TryGetPlayerBounds(out var playerBounds)
                && IntersectsPlayerBounds(playerBounds, previewCenter);

            // The second pass repeats the first input and adds distance, reach and overlap, so it
            // can return OutOfRange or BlockedByActor. Its result drives both the ghost and the
            // hint.
            var validationInput = new VoxelPlacementPreviewInput(
                actor,
                inventory,
                gameplayMode,
                hasPermission,
                true,
                targetAddress,
                sliceHit,
                placementCell,
                gesture,
                distanceSquared,
                hitRange,
                blockedByActor);
            var result = VoxelPlacementPreviewEvaluator.Evaluate(backend, revisions, blocks, shapes, ref validationInput);

            if (result.Status == VoxelPlacementPreviewStatus.None
                || result.Status == VoxelPlacementPreviewStatus.InvalidShape
                || !result.HasPreviewCell)
            {
                HideAndClearHint();
                return;
            }

            var previewVoxel = ResolveRuntimeVoxel(environment, result.ResolvedVoxel);
            // A separate target marker appears only when the block goes into a cell other than the
            // hit voxel and is not a slab merge.
            var showTargetMarker = !result.IsSlabMerge && result.TargetCell != result.PlacementCell;

            // The view is created lazily if none exists yet.
            _view ??= new VoxelPlay4PlacementGhostView();
            _view.Present(previewVoxel, rawHitPosition, previewCenter, showTargetMarker, result.IsValid);

            var vietnamese = _hud.IsVietnameseLocale;
            var itemName = _context.ResolveItemDisplayName(selectedStack.Item, vietnamese);
            _hud.SetPlacementHint(FormatHint(result, itemName, vietnamese), result.IsValid);
        }

        /// <summary>
        /// Returns null for an invalid handle, a missing context or missing bindings. The cache is
        /// rebuilt whenever the bindings list or the environment is a different instance from last
        /// time. Each valid binding maps to the environment's definition of the same name, or to
        /// the binding's own definition when the environment has none. A later binding for the same
        /// content replaces an earlier one.
        /// </summary>
        private VoxelDefinition? ResolveRuntimeVoxel(VoxelPlayEnvironment env, ContentHandle handle)
        {
            if (!handle.IsValid || _context == null)
            {
                return null;
            }

            var bindings = _context.VoxelBindings;
            if (bindings == null)
            {
                return null;
            }

            if (_voxelCache == null || !ReferenceEquals(_cachedBindings, bindings) || !ReferenceEquals(_cachedEnvironment, env))
            {
                _cachedBindings = bindings;
                _cachedEnvironment = env;
                _voxelCache = new Dictionary<ContentHandle, VoxelDefinition>(bindings.Count);
                for (var i = 0; i < bindings.Count; i++)
                {
                    var binding = bindings[i];
                    if (!binding.Content.IsValid || binding.Definition == null)
                    {
                        continue;
                    }

                    var runtime = env != null
                        ? env.GetVoxelDefinition(binding.Definition.name)
                        : null;
                    _voxelCache[binding.Content] = runtime != null ? runtime : binding.Definition;
                }
            }

            return _voxelCache.TryGetValue(handle, out var voxel) ? voxel : null;
        }

        /// <summary>
        /// Squared distance from a point to the surface of a unit cube centred on cellCenter, and
        /// zero inside it. Example: actor (3, 0.5, 0.5) and centre (0.5, 0.5, 0.5) give dx 2, dy 0
        /// and dz 0, so the result is 4.
        /// </summary>
        private static double ComputeBoundsDistanceSquared(Vector3 actorPosition, Vector3 cellCenter)
        {
            var dx = Math.Max(0d, Math.Abs((double)actorPosition.x - cellCenter.x) - 0.5);
            var dy = Math.Max(0d, Math.Abs((double)actorPosition.y - cellCenter.y) - 0.5);
            var dz = Math.Max(0d, Math.Abs((double)actorPosition.z - cellCenter.z) - 0.5);
            return (dx * dx) + (dy * dy) + (dz * dz);
        }

        /// <summary>
        /// This runs on every rejected frame, so both calls are guarded by visibility checks and
        /// act only when something is actually shown.
        /// </summary>
        private void HideAndClearHint()
        {
            if (_view != null && _view.IsVisible)
            {
                _view.Hide();
            }

            if (_hud != null && _hud.IsPlacementHintVisible)
            {
                _hud.ClearPlacementHint();
            }
        }

        private void OnDisable()
        {
            HideAndClearHint();
        }

        /// <summary>
        /// Disposes the view and drops the cached definitions and the references they were keyed
        /// on.
        /// </summary>
        private void OnDestroy()
        {
            HideAndClearHint();
            _view?.Dispose();
            _view = null;
            _voxelCache = null;
            _cachedBindings = null;
            _cachedEnvironment = null;
        }
    }
}
