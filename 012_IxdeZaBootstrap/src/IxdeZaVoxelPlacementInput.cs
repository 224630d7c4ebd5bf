/*
 * Translates mouse button indices to pointer actions and back, decides what a click does for the
 * item in the selected hotbar slot, and turns a voxel ray hit into a placement gesture. The
 * gesture holds the hit face, the hit height within the cell in sixteenths, and a yaw quadrant
 * taken from the camera's forward direction.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal static class IxdeZaVoxelPlacementInput
    {
        public enum PointerAction
        {
            Primary,
            Secondary,
            /// <summary>
            /// Inspect shares Secondary's value, so it matches the same switch cases.
            /// </summary>
            Inspect = Secondary,
        }

        internal enum SelectedAction
        {
            None,
            Break,
            Place,
            Harvest,
            Unsupported,
            /// <summary>
            /// Both aliases have None's value.
            /// </summary>
            Nothing = None,
            NoSelection = None,
        }

        /// <summary>
        /// Button 0 is Primary and button 1 is Secondary. Any other index returns false and leaves
        /// action at its default, Primary.
        /// </summary>
        public static bool TryResolvePointerAction(int vendorButtonIndex, out PointerAction action)
        {
            switch (vendorButtonIndex)
            {
                case 0:
                    action = PointerAction.Primary;
                    return true;
                case 1:
                    action = PointerAction.Secondary;
                    return true;
                default:
                    action = default;
                    return false;
            }
        }

        /// <summary>
        /// This is the inverse of TryResolvePointerAction. An enum value outside the two named
        /// ones, such as one cast from an int, throws.
        /// </summary>
        internal static int ToNativeButtonIndex(PointerAction action) => action switch
        {
            PointerAction.Primary => 0,
            PointerAction.Secondary => 1,
            _ => throw new System.ArgumentOutOfRangeException(nameof(action))
        };

        public static SelectedAction ResolveSelectedAction(
            FrozenContentRegistry content,
            FrozenItemBlockCatalog blocks,
            InventorySnapshot inventory,
            int button)
        {
            if (!TryResolvePointerAction(button, out var pointerAction))
            {
                return SelectedAction.None;
            }

            return ResolveSelectedAction(content, blocks, inventory, pointerAction);
        }

        public static SelectedAction ResolveSelectedAction(
            FrozenContentRegistry content,
            FrozenItemBlockCatalog blocks,
            InventorySnapshot inventory,
            PointerAction pointerAction)
        {
            // The range check also rejects enum values cast from integers.
            if ((pointerAction != PointerAction.Primary && pointerAction != PointerAction.Secondary) || inventory == null)
            {
                return SelectedAction.None;
            }

            var selectedStack = inventory.GetSlot(inventory.SelectedHotbarSlot);
            if (selectedStack.IsEmpty)
            {
                // With an empty hand, primary breaks and secondary does nothing.
                return pointerAction == PointerAction.Primary ? SelectedAction.Break : SelectedAction.None;
            }

            if (blocks.TryGetByItem(selectedStack.Item, out _))
            {
                // With a block item, primary still breaks and secondary places.
                return pointerAction == PointerAction.Primary ? SelectedAction.Break : SelectedAction.Place;
            }

            // A non-block item harvests on primary only when its declaration key is marked
            // harvestable. Everything else, including secondary with a non-block item, is
            // Unsupported.
            if (pointerAction == PointerAction.Primary
                && BuiltInNativeItemDefinitions.CanHarvestVoxel(content.GetDeclaration(selectedStack.Item).Key))
            {
                return SelectedAction.Harvest;
            }

            return SelectedAction.Unsupported;
        }

        public static VoxelPlacementGesture FromHit(
            VoxelHitInfo hit,
            Transform view)
        {
            if (view == null)
            {
                throw new System.ArgumentNullException(nameof(view));
            }

            var face = ResolveFace(hit.normal);
            // Hit height above the cell's bottom, in sixteenths. Example: a hit at y 10.3 with
            // centre 10.5 gives 0.3 * 16 = 4.8, floored to 4; a top-face hit at 11.0 gives 16,
            // clamped to 15.
            var localY = Mathf.FloorToInt((float)((hit.point.y - (hit.voxelCenter.y - 0.5d)) * 16d));
            localY = Mathf.Clamp(localY, 0, 15);
            var forward = view.forward;
            var yaw = ResolveYaw(forward.x, forward.z);
            return new VoxelPlacementGesture(face, localY, yaw);
        }

        /// <summary>
        /// Picks the dominant horizontal axis: +x gives 1, -x gives 3, +z gives 0 and -z gives 2.
        /// Ties go to z, so a diagonal (0.7, 0.7) gives 0.
        /// </summary>
        public static int ResolveYaw(float x, float z)
        {
            if (Mathf.Abs(x) > Mathf.Abs(z))
            {
                return x >= 0f ? 1 : 3;
            }

            return z >= 0f ? 0 : 2;
        }

        /// <summary>
        /// The largest normal component picks the face, with ties favouring Y and then X; a zero
        /// normal yields PositiveY.
        /// </summary>
        private static VoxelHitFace ResolveFace(Vector3 normal)
        {
            var absX = Mathf.Abs(normal.x);
            var absY = Mathf.Abs(normal.y);
            var absZ = Mathf.Abs(normal.z);
            if (absY >= absX && absY >= absZ)
            {
                return normal.y >= 0f ? VoxelHitFace.PositiveY : VoxelHitFace.NegativeY;
            }

            if (absX >= absZ)
            {
                return normal.x >= 0f ? VoxelHitFace.PositiveX : VoxelHitFace.NegativeX;
            }

            return normal.z >= 0f ? VoxelHitFace.PositiveZ : VoxelHitFace.NegativeZ;
        }
    }
}
