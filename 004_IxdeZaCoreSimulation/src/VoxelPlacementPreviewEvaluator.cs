/*
 * Decides, without changing the world, whether the item in the selected hotbar slot can be placed
 * at the aimed cell. The result gives a status, a reason code, the cells involved and the voxel
 * writes that placement would make. Evaluate runs a fixed order of gates: item binding, slab-merge
 * detection, target or adjacent cell, item quantity, permission, range, backend read and player
 * blocking. After that, per shape kind, it uses the slab, stair, fence and wall planners.
 * Rejections keep the target and placement cells but never carry writes. A valid result takes its
 * final content from the planned write at the placement cell.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Caller-gathered facts about one placement attempt. The evaluator itself reads only the
    /// backend, the chunk revisions and the catalogs.
    /// </summary>
    public readonly struct VoxelPlacementPreviewInput
    {
        public VoxelPlacementPreviewInput(
            EntityId actor,
            InventorySnapshot inventory,
            WorldGameplayMode gameplayMode,
            bool hasPlacementPermission,
            bool hasTargetHit,
            VoxelAddress targetCell,
            bool hasAdjacentCell,
            VoxelAddress adjacentCell,
            VoxelPlacementGesture gesture,
            double? distanceSquaredToPlacement = null,
            double maxRange = 0,
            bool blockedByPlayer = false,
            ushort requiredQuantity = 1)
        {
            Actor = actor;
            Inventory = inventory;
            GameplayMode = gameplayMode;
            HasPlacementPermission = hasPlacementPermission;
            HasTargetHit = hasTargetHit;
            TargetCell = targetCell;
            HasAdjacentCell = hasAdjacentCell;
            AdjacentCell = adjacentCell;
            Gesture = gesture;
            DistanceSquaredToPlacement = distanceSquaredToPlacement;
            MaxRange = maxRange;
            BlockedByPlayer = blockedByPlayer;
            // A request of 0 is stored as 1, so every placement consumes at least one item.
            RequiredQuantity = requiredQuantity <= 0 ? (ushort)1 : requiredQuantity;
        }

        public EntityId Actor { get; }

        public InventorySnapshot Inventory { get; }

        public WorldGameplayMode GameplayMode { get; }

        public bool HasPlacementPermission { get; }

        public bool HasTargetHit { get; }

        public VoxelAddress TargetCell { get; }

        public bool HasAdjacentCell { get; }

        public VoxelAddress AdjacentCell { get; }

        public VoxelPlacementGesture Gesture { get; }

        /// <summary>
        /// Null skips the range check even when a maximum range is set.
        /// </summary>
        public double? DistanceSquaredToPlacement { get; }

        /// <summary>
        /// Zero or negative disables the range check entirely.
        /// </summary>
        public double MaxRange { get; }

        /// <summary>
        /// Ignored for slab merges, since those fill a cell that is already occupied.
        /// </summary>
        public bool BlockedByPlayer { get; }

        public ushort RequiredQuantity { get; }
    }

    /// <summary>
    /// Immutable outcome of Evaluate. The getters below fall back to empty values because
    /// default(VoxelPlacementPreviewResult) bypasses the constructor and leaves the backing fields
    /// null.
    /// </summary>
    public readonly struct VoxelPlacementPreviewResult
    {
        private readonly System.Collections.Generic.IReadOnlyList<VoxelWrite> _plannedWrites;
        private readonly string _reasonCode;

        public VoxelPlacementPreviewResult(
            VoxelPlacementPreviewStatus status,
            bool hasPreviewCell,
            VoxelAddress targetCell,
            VoxelAddress placementCell,
            bool isSlabMerge,
            ContentHandle resolvedVoxel,
            System.Collections.Generic.IReadOnlyList<VoxelWrite> plannedWrites,
            string reasonCode)
        {
            Status = status;
            HasPreviewCell = hasPreviewCell;
            TargetCell = targetCell;
            PlacementCell = placementCell;
            IsSlabMerge = isSlabMerge;
            ResolvedVoxel = resolvedVoxel;
            _plannedWrites = plannedWrites ?? Array.Empty<VoxelWrite>();
            _reasonCode = reasonCode ?? string.Empty;
        }

        public VoxelPlacementPreviewStatus Status { get; }

        public bool IsValid => Status == VoxelPlacementPreviewStatus.Valid;

        public bool HasPreviewCell { get; }

        public VoxelAddress TargetCell { get; }

        public VoxelAddress PlacementCell { get; }

        public bool IsSlabMerge { get; }

        public ContentHandle ResolvedVoxel { get; }

        public System.Collections.Generic.IReadOnlyList<VoxelWrite> PlannedWrites =>
            _plannedWrites ?? Array.Empty<VoxelWrite>();

        public string ReasonCode => _reasonCode ?? string.Empty;
    }

    public static class VoxelPlacementPreviewEvaluator
    {
        /// <summary>
        /// Evaluate's checks run in a fixed order, and the first failure decides the status. Keep
        /// that order when adding gates, because callers see only one reason. Every parameter can
        /// be null. Missing bindings, missing inventory, an empty slot, or having neither cell all
        /// give None. Other missing pieces are reported as ChunkUnloaded or UnsupportedItem, not as
        /// exceptions.
        /// </summary>
        public static VoxelPlacementPreviewResult Evaluate(
            IVoxelBackend? backend,
            ChunkRevisionStore? chunkRevisions,
            FrozenItemBlockCatalog? bindings,
            FrozenVoxelShapePlacementCatalog? shapes,
            in VoxelPlacementPreviewInput input)
        {
            if (bindings == null || input.Inventory == null)
            {
                return None();
            }

            // Only the selected hotbar slot is considered. Other slots holding the same item do
            // not help.
            ItemStack selectedStack = input.Inventory.GetSlot(input.Inventory.SelectedHotbarSlot);
            if (selectedStack.IsEmpty)
            {
                return None();
            }

            // An item with no block binding still reports a preview cell when a target was hit, so
            // a caller can mark the aimed cell as unusable.
            if (!bindings.TryGetByItem(selectedStack.Item, out ItemBlockBinding binding))
            {
                return new VoxelPlacementPreviewResult(
                    VoxelPlacementPreviewStatus.UnsupportedItem,
                    hasPreviewCell: input.HasTargetHit,
                    targetCell: input.TargetCell,
                    placementCell: default,
                    isSlabMerge: false,
                    resolvedVoxel: ContentHandle.Invalid,
                    plannedWrites: Array.Empty<VoxelWrite>(),
                    reasonCode: "unsupported_item");
            }

            // With no shape catalog, or with no shape entry for the bound voxel, shape stays null
            // and the plain-block path below is used.
            VoxelShapePlacementDefinition? shape = null;
            shapes?.TryGetPlacement(binding.Voxel, out shape);

            // This is the content shown for rejections and used when no planned write lands on the
            // placement cell. Slab and stair variants are picked from the gesture here.
            ContentHandle resolvedVoxel = ResolveFallbackVoxel(binding, shape, input.Gesture);
            bool isSlabMerge = false;
            // Merge detection needs the actual content of the target cell. If the backend is
            // missing, not ready, or cannot read the cell, isSlabMerge stays false and a normal
            // adjacent placement is tried instead.
            if (input.HasTargetHit &&
                shape is not null &&
                shape.Kind == VoxelShapePlacementKind.Slab &&
                backend is not null &&
                backend.IsReady &&
                backend.TryRead(input.TargetCell, out VoxelValue targetValue))
            {
                // Example: aiming at the top face of a lower slab of the same family merges into
                // it. Aiming at the top face of an upper slab does not; that goes to the adjacent
                // cell above.
                bool topMerge =
                    targetValue.Content == shape.Family.LowerSlab &&
                    input.Gesture.HitFace == VoxelHitFace.Top;
                bool bottomMerge =
                    targetValue.Content == shape.Family.UpperSlab &&
                    input.Gesture.HitFace == VoxelHitFace.Bottom;
                if (topMerge || bottomMerge)
                {
                    isSlabMerge = true;
                    resolvedVoxel = shape.MergedSlab;
                }
            }

            // Checked after merge detection, but a merge needs a target hit, so this only ends
            // attempts where nothing was aimed at.
            if (!input.HasTargetHit && !input.HasAdjacentCell)
            {
                return None();
            }

            // A merge rewrites the hit cell itself. Any other placement goes into the neighbouring
            // cell. The default address is only a placeholder for the next check.
            VoxelAddress placementCell = isSlabMerge
                ? input.TargetCell
                : input.HasAdjacentCell
                    ? input.AdjacentCell
                    : default;

            // If a target was hit but no adjacent cell was supplied, the neighbour is treated as
            // unloaded. The target is reported as the placement cell so the preview still has
            // something to point at.
            if (!isSlabMerge && !input.HasAdjacentCell)
            {
                return new VoxelPlacementPreviewResult(
                    VoxelPlacementPreviewStatus.ChunkUnloaded,
                    input.HasTargetHit,
                    input.TargetCell,
                    placementCell: input.TargetCell,
                    isSlabMerge: false,
                    resolvedVoxel: resolvedVoxel,
                    plannedWrites: Array.Empty<VoxelWrite>(),
                    reasonCode: "adjacent_unloaded");
            }

            // Repeats the constructor's floor of 1, because default(VoxelPlacementPreviewInput)
            // holds 0.
            ushort requiredQuantity = Math.Max((ushort)1, input.RequiredQuantity);
            // Creative mode skips the quantity check. Example: with requiredQuantity 2 and a stack
            // of 1 in survival, the result is MissingItem.
            if (input.GameplayMode != WorldGameplayMode.Creative &&
                selectedStack.Quantity < requiredQuantity)
            {
                return Reject(
                    VoxelPlacementPreviewStatus.MissingItem,
                    input.TargetCell,
                    placementCell,
                    isSlabMerge,
                    resolvedVoxel,
                    "missing_item");
            }

            if (!input.HasPlacementPermission)
            {
                return Reject(
                    VoxelPlacementPreviewStatus.PermissionDenied,
                    input.TargetCell,
                    placementCell,
                    isSlabMerge,
                    resolvedVoxel,
                    "permission_denied");
            }

            // Squares are compared to avoid a square root. Example: MaxRange 5 gives a limit of
            // 25, so a squared distance of 26 is rejected and one of exactly 25 passes.
            if (input.MaxRange > 0.0d)
            {
                if (input.DistanceSquaredToPlacement.HasValue &&
                    input.DistanceSquaredToPlacement.Value > input.MaxRange * input.MaxRange)
                {
                    return Reject(
                        VoxelPlacementPreviewStatus.OutOfRange,
                        input.TargetCell,
                        placementCell,
                        isSlabMerge,
                        resolvedVoxel,
                        "out_of_range");
                }
            }

            // A missing revision store counts as unloaded too, because every planner below needs
            // one. placementValue read here is the content that the occupancy checks that follow
            // test.
            if (backend is null ||
                !backend.IsReady ||
                chunkRevisions is null ||
                !backend.TryRead(placementCell, out VoxelValue placementValue))
            {
                return Reject(
                    VoxelPlacementPreviewStatus.ChunkUnloaded,
                    input.TargetCell,
                    placementCell,
                    isSlabMerge,
                    resolvedVoxel,
                    "chunk_unloaded");
            }

            // This check comes after the chunk read, so an unloaded chunk is reported before a
            // blocking player.
            if (input.BlockedByPlayer && !isSlabMerge)
            {
                return Reject(
                    VoxelPlacementPreviewStatus.BlockedByPlayer,
                    input.TargetCell,
                    placementCell,
                    isSlabMerge,
                    resolvedVoxel,
                    "blocked_by_player");
            }

            System.Collections.Generic.IReadOnlyList<VoxelWrite>? plannedWrites;
            // Each shape kind rejects occupied cells on its own and delegates neighbour updates to
            // a planner. The plannedWrites it produces replace any simpler write list.
            if (shape is not null)
            {
                switch (shape.Kind)
                {
                    case VoxelShapePlacementKind.Slab:
                        if (isSlabMerge)
                        {
                            // placementValue was read from the same cell as the earlier merge
                            // probe, so this normally agrees. It is checked again against the
                            // value actually read for placement.
                            if (!IsComplementarySlab(
                                shape.Family,
                                placementValue.Content,
                                input.Gesture.HitFace))
                            {
                                return Reject(
                                    VoxelPlacementPreviewStatus.Occupied,
                                    input.TargetCell,
                                    placementCell,
                                    false,
                                    resolvedVoxel,
                                    "occupied");
                            }
                            plannedWrites = new[]
                            {
                                new VoxelWrite(
                                    placementCell,
                                    new VoxelValue(shape.MergedSlab))
                            };
                        }
                        else if (placementValue.IsEmpty)
                        {
                            // Reached when the adjacent cell is empty. The hit face and quantized
                            // height choose the upper or lower half.
                            ContentHandle resolved = VoxelShapeResolver.ResolveSlab(
                                shape.Family,
                                input.Gesture.HitFace,
                                input.Gesture.QuantizedLocalHeight);
                            plannedWrites = new[]
                            {
                                new VoxelWrite(placementCell, new VoxelValue(resolved))
                            };
                        }
                        else
                        {
                            // Same target cell with a complementary face is considered a merged slab action.
                            if (input.TargetCell == placementCell &&
                                IsComplementarySlab(
                                    shape.Family,
                                    placementValue.Content,
                                    input.Gesture.HitFace))
                            {
                                // Reached when the placement cell is already occupied. It can
                                // become a merge only if the placement cell is the target cell
                                // itself, which is possible when the caller supplied the same
                                // address for both.
                                isSlabMerge = true;
                                resolvedVoxel = shape.MergedSlab;
                                plannedWrites = new[]
                                {
                                    new VoxelWrite(
                                        placementCell,
                                        new VoxelValue(shape.MergedSlab))
                                };
                            }
                            else
                            {
                                return Reject(
                                    VoxelPlacementPreviewStatus.Occupied,
                                    input.TargetCell,
                                    placementCell,
                                    isSlabMerge,
                                    resolvedVoxel,
                                    "occupied");
                            }
                        }

                        // All slab outcomes pass through the fence planner, so fences and walls
                        // next to the changed cell can update their connections. No chunk
                        // revisions from an earlier plan exist on this path, hence the null.
                        if (!VoxelFenceMutationPlanner.TryPlanConnectionsForChanges(
                            backend,
                            chunkRevisions,
                            shapes!.Layout,
                            shapes.Graph,
                            plannedWrites!,
                            null,
                            out VoxelFenceMutationPlan nearbyFencePlan,
                            out string nearbyFenceError))
                        {
                            // Planner failures are reported as strings. They are mapped to either
                            // ChunkUnloaded or Occupied.
                            VoxelPlacementPreviewStatus failure =
                                ClassifyPlannerError(nearbyFenceError);
                            return Reject(
                                failure,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                ReasonForPlannerStatus(failure));
                        }

                        // From here on the fence plan's writes stand in for the slab writes.
                        plannedWrites = nearbyFencePlan.Writes;
                        break;
                    case VoxelShapePlacementKind.Stair:
                        if (!placementValue.IsEmpty)
                        {
                            return Reject(
                                VoxelPlacementPreviewStatus.Occupied,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                "occupied");
                        }
                        // Example: a Top result from the face and height puts the stair in its
                        // upper half.
                        bool topHalf = VoxelShapeResolver.SelectHalf(
                            input.Gesture.HitFace,
                            input.Gesture.QuantizedLocalHeight) == VoxelSlabHalf.Top;
                        // The stair planner receives the family's default content, the yaw and the
                        // half. It chooses the final stair content itself, which may differ from
                        // the fallback voxel computed earlier.
                        if (!VoxelStairMutationPlanner.TryPlanPlacement(
                            backend,
                            chunkRevisions,
                            shapes!.Layout,
                            shapes.Graph,
                            placementCell,
                            shape.Family.DefaultContent,
                            input.Gesture.YawQuarterTurns,
                            topHalf,
                            out VoxelStairMutationPlan stairPlan,
                            out string stairError))
                        {
                            VoxelPlacementPreviewStatus failure =
                                ClassifyPlannerError(stairError);
                            return Reject(
                                failure,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                ReasonForPlannerStatus(failure));
                        }

                        // The stair plan's writes and chunk revisions are passed on, so fence
                        // connections are planned against the stair changes and the same revision
                        // expectations.
                        if (!VoxelFenceMutationPlanner.TryPlanConnectionsForChanges(
                            backend,
                            chunkRevisions,
                            shapes.Layout,
                            shapes.Graph,
                            stairPlan.Writes,
                            stairPlan.ChunkRevisions,
                            out VoxelFenceMutationPlan stairFencePlan,
                            out string stairFenceError))
                        {
                            VoxelPlacementPreviewStatus failure =
                                ClassifyPlannerError(stairFenceError);
                            return Reject(
                                failure,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                ReasonForPlannerStatus(failure));
                        }

                        plannedWrites = stairFencePlan.Writes;
                        break;
                    case VoxelShapePlacementKind.Fence:
                        if (!placementValue.IsEmpty)
                        {
                            return Reject(
                                VoxelPlacementPreviewStatus.Occupied,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                "occupied");
                        }
                        // The fence planner produces the new post and any neighbour connection
                        // updates in one list of writes.
                        if (!VoxelFenceMutationPlanner.TryPlanPlacement(
                            backend,
                            chunkRevisions,
                            shapes!.Layout,
                            shapes.Graph,
                            placementCell,
                            shape.Family.DefaultContent,
                            out VoxelFenceMutationPlan fencePlan,
                            out string fenceError))
                        {
                            VoxelPlacementPreviewStatus failure =
                                ClassifyPlannerError(fenceError);
                            return Reject(
                                failure,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                ReasonForPlannerStatus(failure));
                        }

                        plannedWrites = fencePlan.Writes;
                        break;
                    case VoxelShapePlacementKind.Wall:
                        if (!placementValue.IsEmpty)
                        {
                            return Reject(
                                VoxelPlacementPreviewStatus.Occupied,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                "occupied");
                        }
                        // Walls use their own planner but follow the same pattern as fences: an
                        // empty-cell check, then connection planning.
                        if (!VoxelWallMutationPlanner.TryPlanPlacement(
                            backend,
                            chunkRevisions,
                            shapes!.Layout,
                            shapes.Graph,
                            placementCell,
                            shape.Family.DefaultContent,
                            out VoxelWallMutationPlan wallPlan,
                            out string wallError))
                        {
                            VoxelPlacementPreviewStatus failure =
                                ClassifyPlannerError(wallError);
                            return Reject(
                                failure,
                                input.TargetCell,
                                placementCell,
                                isSlabMerge,
                                resolvedVoxel,
                                ReasonForPlannerStatus(failure));
                        }

                        plannedWrites = wallPlan.Writes;
                        break;
                    // Any shape kind without a case here is treated like an unbound item.
                    default:
                        return Reject(
                            VoxelPlacementPreviewStatus.UnsupportedItem,
                            input.TargetCell,
                            placementCell,
                            isSlabMerge,
                            resolvedVoxel,
                            "unsupported_item");
                }
            }
            else
            {
                // Plain blocks (no shape definition) only go into empty cells. There is no merge
                // or replacement path for them.
                if (!placementValue.IsEmpty)
                {
                    return Reject(
                        VoxelPlacementPreviewStatus.Occupied,
                        input.TargetCell,
                        placementCell,
                        isSlabMerge,
                        resolvedVoxel,
                        "occupied");
                }

                // A plain block that can connect to fences is placed through TryPlanReplacement,
                // so neighbouring fences gain a connection. Otherwise a single write is enough.
                if (shapes is not null && shapes.Graph.AffectsFenceConnections(binding.Voxel))
                {
                    if (!VoxelFenceMutationPlanner.TryPlanReplacement(
                        backend,
                        chunkRevisions,
                        shapes.Layout,
                        shapes.Graph,
                        placementCell,
                        new VoxelValue(binding.Voxel),
                        out VoxelFenceMutationPlan fencePlan,
                        out string fenceError))
                    {
                        VoxelPlacementPreviewStatus failure =
                            ClassifyPlannerError(fenceError);
                        return Reject(
                            failure,
                            input.TargetCell,
                            placementCell,
                            isSlabMerge,
                            resolvedVoxel,
                            ReasonForPlannerStatus(failure));
                    }

                    plannedWrites = fencePlan.Writes;
                }
                else
                {
                    plannedWrites = new[]
                    {
                        new VoxelWrite(
                            placementCell,
                            new VoxelValue(binding.Voxel))
                    };
                }
            }

            // Planners may write a connected or rotated variant. The preview reports the content
            // actually written at the placement cell, and falls back to resolvedVoxel when no
            // write targets it.
            ContentHandle finalContent = resolvedVoxel;
            if (plannedWrites is not null)
            {
                for (int index = 0; index < plannedWrites.Count; index++)
                {
                    if (plannedWrites[index].Address == placementCell)
                    {
                        finalContent = plannedWrites[index].Value.Content;
                        break;
                    }
                }
            }

            // Only this return, and the None and UnsupportedItem returns, build results directly.
            // Every other failure goes through Reject.
            return new VoxelPlacementPreviewResult(
                VoxelPlacementPreviewStatus.Valid,
                hasPreviewCell: true,
                targetCell: input.TargetCell,
                placementCell: placementCell,
                isSlabMerge: isSlabMerge,
                resolvedVoxel: finalContent,
                plannedWrites: plannedWrites ?? Array.Empty<VoxelWrite>(),
                reasonCode: isSlabMerge ? "valid_slab_merge" : "valid");
        }

        /// <summary>
        /// Picks the preview content before any planner runs. Only slabs and stairs depend on the
        /// gesture; every other kind shows the bound voxel as it is.
        /// </summary>
        private static ContentHandle ResolveFallbackVoxel(
            ItemBlockBinding binding,
            VoxelShapePlacementDefinition? shape,
            VoxelPlacementGesture gesture)
        {
            if (shape is null)
            {
                return binding.Voxel;
            }

            return shape.Kind switch
            {
                VoxelShapePlacementKind.Slab =>
                    VoxelShapeResolver.ResolveSlab(
                        shape.Family,
                        gesture.HitFace,
                        gesture.QuantizedLocalHeight),
                VoxelShapePlacementKind.Stair =>
                    VoxelShapeResolver.ResolveStair(
                        shape.Family,
                        gesture.HitFace,
                        gesture.QuantizedLocalHeight,
                        gesture.YawQuarterTurns),
                VoxelShapePlacementKind.Fence => binding.Voxel,
                VoxelShapePlacementKind.Wall => binding.Voxel,
                _ => binding.Voxel,
            };
        }

        private static bool IsComplementarySlab(
            VoxelShapeVariantFamily family,
            ContentHandle content,
            VoxelHitFace hitFace)
        {
            // True when the stored half and the hit face together form a merge, as the placement
            // transaction merges: a lower slab hit on its top face, or an upper slab hit on its
            // bottom face.
            return (content == family.LowerSlab && hitFace == VoxelHitFace.Top) ||
                (content == family.UpperSlab && hitFace == VoxelHitFace.Bottom);
        }

        /// <summary>
        /// Classifies by case-insensitive substring. Example: "Chunk revision changed" contains
        /// "chunk" and becomes ChunkUnloaded. Null, empty or any other text becomes Occupied, so
        /// new planner messages need a matching token here to be reported as unloaded.
        /// </summary>
        private static VoxelPlacementPreviewStatus ClassifyPlannerError(string? error)
        {
            if (!string.IsNullOrEmpty(error) &&
                (ContainsIgnoreCase(error, "unavailable") ||
                    ContainsIgnoreCase(error, "unloaded") ||
                    ContainsIgnoreCase(error, "not ready") ||
                    ContainsIgnoreCase(error, "chunk") ||
                    ContainsIgnoreCase(error, "cannot be read") ||
                    ContainsIgnoreCase(error, "outside")))
            {
                return VoxelPlacementPreviewStatus.ChunkUnloaded;
            }
            return VoxelPlacementPreviewStatus.Occupied;
        }

        /// <summary>
        /// There are only two planner statuses, so only two reason codes are needed. Any status
        /// other than ChunkUnloaded maps to "occupied".
        /// </summary>
        private static string ReasonForPlannerStatus(VoxelPlacementPreviewStatus status)
        {
            return status == VoxelPlacementPreviewStatus.ChunkUnloaded
                ? "chunk_unloaded"
                : "occupied";
        }

        private static bool ContainsIgnoreCase(string source, string token)
        {
            return source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The result for when there is nothing to show: no preview cell, no cells, an invalid
        /// voxel and no writes.
        /// </summary>
        private static VoxelPlacementPreviewResult None()
        {
            return new VoxelPlacementPreviewResult(
                VoxelPlacementPreviewStatus.None,
                hasPreviewCell: false,
                targetCell: default,
                placementCell: default,
                isSlabMerge: false,
                resolvedVoxel: ContentHandle.Invalid,
                plannedWrites: Array.Empty<VoxelWrite>(),
                reasonCode: "none");
        }

        /// <summary>
        /// Every rejection marks hasPreviewCell true and drops the writes, so callers can highlight
        /// the cell without applying anything.
        /// </summary>
        private static VoxelPlacementPreviewResult Reject(
            VoxelPlacementPreviewStatus status,
            VoxelAddress targetCell,
            VoxelAddress placementCell,
            bool isSlabMerge,
            ContentHandle resolvedVoxel,
            string reasonCode)
        {
            return new VoxelPlacementPreviewResult(
                status,
                hasPreviewCell: true,
                targetCell: targetCell,
                placementCell: placementCell,
                isSlabMerge: isSlabMerge,
                resolvedVoxel: resolvedVoxel,
                plannedWrites: Array.Empty<VoxelWrite>(),
                reasonCode: reasonCode);
        }
    }
}
