/*
 * Three contracts: a read-only view of everything a placement preview consults (readiness,
 * permissions, actor, voxel engine handles, catalogs, inventory, address lookup), a ward check on
 * root voxel writes, and a world-hit query for ability projectiles. Implementations supply all the
 * data; the interfaces hold no state.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Network;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;
using VoxelPlay;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    internal interface IPlacementGhostContext
    {
        bool IsReady { get; }
        bool IsBlockedByModeOrTool { get; }
        bool HasPlacementPermission { get; }
        WorldGameplayMode GameplayMode { get; }
        EntityId ActorId { get; }
        VoxelPlayEnvironment Environment { get; }
        VoxelPlayFirstPersonController Controller { get; }
        IVoxelBackend Backend { get; }
        ChunkRevisionStore ChunkRevisions { get; }
        FrozenContentRegistry Content { get; }
        FrozenItemBlockCatalog ItemBlockCatalog { get; }
        FrozenVoxelShapePlacementCatalog ShapePlacementCatalog { get; }
        IReadOnlyList<VoxelPlay4Binding> VoxelBindings { get; }
        InventorySnapshot ReadInventory();
        /// <summary>
        /// Try pattern: the out address is meaningful only when this returns true.
        /// </summary>
        bool TryGetAddress(VoxelChunk chunk, int voxelIndex, out VoxelAddress address);
        /// <summary>
        /// Nullable return, so callers must handle the case where no actor position is resolved.
        /// </summary>
        Vector3? ResolveActorPosition();
        /// <summary>
        /// Try pattern: the out bounds is meaningful only when this returns true.
        /// </summary>
        bool TryGetPlayerBounds(out Bounds bounds);
        string ResolveItemDisplayName(ContentHandle item, bool vietnamese);
    }

    internal interface IRootVoxelWriteWard
    {
        bool IsWarded(VoxelAddress address);
        void NoteRejected(VoxelAddress address);
    }

    public interface IIxdeZaAbilityProjectileCollisionQuery
    {
        /// <summary>
        /// Try pattern: fraction is meaningful only on a true return.
        /// </summary>
        bool TryGetWorldHitFraction(Vector3 start, Vector3 end, out float fraction);
    }
}
