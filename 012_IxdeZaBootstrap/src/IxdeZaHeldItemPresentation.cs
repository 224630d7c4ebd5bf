/*
 * Draws the item in the selected hotbar slot as a first-person visual and plays its use motion.
 * Attach adds the component to the HUD object, supplies the content registry, inventory and
 * readiness delegates, and creates a view bound to the camera. Every LateUpdate re-reads the
 * selected slot, resolves an item definition when the selection changes, hands it to the view and
 * advances the motion by the frame time. PlayItemUseAttempt picks the motion from the item's
 * ranged kind.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    [DisallowMultipleComponent]
    public sealed class IxdeZaHeldItemPresentation : MonoBehaviour
    {
        private FrozenContentRegistry _content;
        private Func<InventorySnapshot> _inventory;
        private Func<bool> _ready;
        private Func<ContentKey, ItemDefinition> _resolveItem;
        private IxdeZaGameplayHud _hud;
        private VoxelPlay4HeldItemView _view;
        private ContentHandle _selected;
        private ItemDefinition _definition;
        /// <summary>
        /// Set when a throw starts and cleared once the view stops using. Together with _throwSlot,
        /// it lets RefreshSelection keep the old visual while the thrown stack empties its slot.
        /// </summary>
        private bool _finishingThrow;
        private int _throwSlot;

        /// <summary>
        /// These pass through to the view and fall back to null, false, zero or identity while no
        /// view exists.
        /// </summary>
        public GameObject Visual { get { return _view == null ? null : _view.Visual; } }
        public bool VisualIsFlat { get { return _view != null && _view.VisualIsFlat; } }
        public Transform Anchor { get { return _view == null ? null : _view.Anchor; } }
        public Vector3 AnchorRestPosition { get { return _view == null ? Vector3.zero : _view.RestPosition; } }
        public Quaternion AnchorRestRotation { get { return _view == null ? Quaternion.identity : _view.RestRotation; } }
        public bool IsUsing { get { return _view != null && _view.IsUsing; } }

        /// <summary>
        /// Whether the held-item visual's renderers are switched off. Applied
        /// only when the flag or the visual changes.
        /// </summary>
        public bool Hidden { get; set; }
        private GameObject _hiddenVisual;
        private bool _hiddenApplied;
        public event Action<InventorySnapshot> UseAttempted;
        /// <summary>
        /// Starts the use motion from the current inventory.
        /// </summary>
        public void PlayToolUseAttempt() { PlayItemUseAttempt(null); }
        public void PlayItemUseAttempt(InventorySnapshot submittedInventory = null)
        {
            // Nothing plays before Attach, while the game is not ready, or while the HUD
            // suppresses gameplay input.
            if (!isActiveAndEnabled || _view == null || !_ready() || _hud.GameplayInputSuppressed) return;
            InventorySnapshot inventory = submittedInventory ?? _inventory();
            if (inventory == null) return;
            ItemStack stack = inventory.GetSlot(inventory.SelectedHotbarSlot);
            // An empty hand still reports the attempt to listeners but plays no motion.
            if (stack.IsEmpty)
            {
                if (UseAttempted != null) UseAttempted(inventory);
                return;
            }
            var key = _content.GetDeclaration(stack.Item).Key;
            BuiltInNativeItemDefinitions.GetPrimaryUse(key);
            BuiltInNativeItemDefinitions.RangedItemRow ranged;
            bool isRanged = BuiltInNativeItemDefinitions.TryGetRangedItem(key, out ranged);
            bool isBow = isRanged && ranged.Kind == BuiltInNativeItemDefinitions.RangedKind.Bow;
            bool isThrow = isRanged && ranged.Kind == BuiltInNativeItemDefinitions.RangedKind.Grenade;
            // Refreshing first makes the view present the item being used, taken from the same
            // inventory the attempt reads.
            RefreshSelection(inventory);
            _finishingThrow = isThrow;
            _throwSlot = inventory.SelectedHotbarSlot;
            if (UseAttempted != null) UseAttempted(inventory);
            // Bows aim, grenades throw, and every other item, ranged or not, uses the mining
            // motion.
            _view.PlayUseAttempt(isBow ? VoxelPlay4HeldItemView.UseMotion.Aim
                : isThrow ? VoxelPlay4HeldItemView.UseMotion.Throw
                          : VoxelPlay4HeldItemView.UseMotion.Mine);
        }

        public static void Attach(IxdeZaGameplayHud hud, Camera camera,
            FrozenContentRegistry content, Func<InventorySnapshot> inventory, Func<bool> ready,
            Func<ContentKey, ItemDefinition> resolveItem = null)
        {
            // A missing HUD or camera leaves nothing attached. The content, inventory and ready
            // delegates are required, while resolveItem may be null.
            if (hud == null || camera == null) return;
            var presentation = hud.gameObject.AddComponent<IxdeZaHeldItemPresentation>();
            presentation._hud = hud;
            presentation._content = content ?? throw new ArgumentNullException("content");
            presentation._inventory = inventory ?? throw new ArgumentNullException("inventory");
            presentation._ready = ready ?? throw new ArgumentNullException("ready");
            presentation._resolveItem = resolveItem;
            presentation._view = new VoxelPlay4HeldItemView(camera);
        }

        private void LateUpdate()
        {
            if (_view == null) return;
            RefreshSelection();
            _view.AdvanceUse(Time.deltaTime);
        }

        private void RefreshSelection(InventorySnapshot submittedInventory = null)
        {
            // Before the game is ready the inventory reads as null, which gives an empty stack and
            // an invalid handle below.
            var inventory = _ready() ? submittedInventory ?? _inventory() : null;
            ItemStack stack = inventory == null
                ? default(ItemStack) : inventory.GetSlot(inventory.SelectedHotbarSlot);
            // A stack with zero or negative quantity counts as no selection, even if it still
            // names an item.
            ContentHandle selected = stack.Quantity <= 0 ? default(ContentHandle) : stack.Item;
            // A thrown item empties its slot while the throw motion is still
            // playing; keep the current visual until that motion ends.
            if (!selected.IsValid && inventory != null
                && inventory.SelectedHotbarSlot == _throwSlot && _finishingThrow
                && _view.IsUsing && !_hud.InputCaptured) return;
            // Once the motion ends, the throw no longer holds the visual.
            if (!_view.IsUsing) _finishingThrow = false;
            if (selected != _selected)
            {
                _selected = selected;
                if (selected.IsValid)
                {
                    var key = _content.GetDeclaration(selected).Key;
                    // The definition is resolved only when the selection changes: the supplied
                    // resolver is tried first, then the native palette item when there is no
                    // resolver or it returns null.
                    _definition = (_resolveItem == null ? null : _resolveItem(key))
                        ?? IxdeZaItemPalette.LoadNativeItem(_content, key);
                }
                else _definition = null;
            }
            // The visual is shown only while an inventory is available and the HUD is not
            // capturing input.
            _view.Present(_definition, inventory != null && !_hud.InputCaptured);
            // Re-applied when the visual is rebuilt or the flag changes.
            var visual = _view.Visual;
            if (visual != _hiddenVisual || Hidden != _hiddenApplied)
            {
                _hiddenVisual = visual;
                _hiddenApplied = Hidden;
                if (visual != null)
                    foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                        renderer.forceRenderingOff = Hidden;
            }
        }
        /// <summary>
        /// Disabling hides the held item. OnDestroy disposes the view and nulls it, so LateUpdate
        /// returns early from then on.
        /// </summary>
        private void OnDisable() { if (_view != null) _view.Present(null, false); }
        private void OnDestroy() { if (_view != null) _view.Dispose(); _view = null; }
    }
}
