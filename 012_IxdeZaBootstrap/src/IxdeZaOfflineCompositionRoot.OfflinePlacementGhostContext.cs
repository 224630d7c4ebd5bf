/*
 * Adapts the offline composition root to the placement-preview interface. Nearly every member
 * forwards a root field or method, so the preview always sees the root's current state. Only two
 * members add logic of their own: hiding the block preview while a surface attachment is held, and
 * resolving item display names.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// What the placement preview reads from the offline root. The offline player owns the
        /// world, so placement needs no further permission; the world's own gameplay mode decides
        /// the rules.
        /// </summary>
        private sealed class OfflinePlacementGhostContext : IPlacementGhostContext
        {
            private readonly IxdeZaOfflineCompositionRoot _root;

            /// <summary>
            /// Only the root is stored, and every value is read through it at call time.
            /// </summary>
            public OfflinePlacementGhostContext(IxdeZaOfflineCompositionRoot root)
            {
                _root = root;
            }

            public bool IsReady => _root.IsReady;

            /// <summary>
            /// A held surface attachment goes onto a structure face rather than into a cell, so it
            /// shows no block preview.
            /// </summary>
            public bool IsBlockedByModeOrTool
            {
                // The preview is blocked only when the selected hotbar slot holds an item found in
                // the surface-attachment catalog.
                get
                {
                    InventorySnapshot inventory = _root._inventory;
                    // With no catalog or no inventory, placement is never blocked here.
                    if (_root._surfaceAttachmentCatalog == null || inventory == null)
                    {
                        return false;
                    }

                    ItemStack selected = inventory.GetSlot(inventory.SelectedHotbarSlot);
                    return !selected.IsEmpty && _root._surfaceAttachmentCatalog.TryGet(selected.Item, out _);
                }
            }

            /// <summary>
            /// Permission is always granted in offline play.
            /// </summary>
            public bool HasPlacementPermission => true;
            public WorldGameplayMode GameplayMode => _root.GameplayMode;
            public EntityId ActorId => _root._actor;
            public VoxelPlayEnvironment Environment => _root.environment;
            public VoxelPlayFirstPersonController Controller => _root.controller;
            public IVoxelBackend Backend => _root._backend;
            public ChunkRevisionStore ChunkRevisions => _root._chunkRevisions;
            public FrozenContentRegistry Content => _root._content;
            public FrozenItemBlockCatalog ItemBlockCatalog => _root._itemBlockCatalog;
            public FrozenVoxelShapePlacementCatalog ShapePlacementCatalog => _root._shapePlacementCatalog;
            /// <summary>
            /// This is null when the pack has no bindings loaded.
            /// </summary>
            public IReadOnlyList<VoxelPlay4Binding> VoxelBindings => _root._packBindings?.VoxelBindings;

            public InventorySnapshot ReadInventory()
            {
                // Returns the root's inventory field as it stands, which may be null.
                return _root._inventory;
            }

            public bool TryGetAddress(VoxelChunk chunk, int voxelIndex, out VoxelAddress address)
            {
                return _root.TryGetAddress(chunk, voxelIndex, out address);
            }

            public Vector3? ResolveActorPosition()
            {
                // With no controller there is no actor position, and null is returned.
                if (_root.controller == null)
                {
                    return null;
                }

                return _root.controller.transform.position;
            }

            public bool TryGetPlayerBounds(out Bounds bounds)
            {
                return _root.TryGetPlacementPlayerBounds(out bounds);
            }

            public string ResolveItemDisplayName(ContentHandle item, bool vietnamese)
            {
                // An empty name when content is not loaded or the handle is invalid.
                if (_root._content == null || !item.IsValid)
                {
                    return string.Empty;
                }

                // The handle is turned into its declaration key, and the name is then looked up in
                // the palette in the requested language.
                return IxdeZaItemPalette.LoadDisplayName(_root._content, _root._content.GetDeclaration(item).Key, vietnamese);
            }
        }
    }
}
