/*
 * Turns mouse button presses into gameplay actions for whatever is not a block under the
 * crosshair, and paces repeated uses while a button is held. Attach or AttachSemantic adds the
 * component to the HUD object and stores the callbacks it will call. Each LateUpdate checks the
 * gates, then runs PointerHoldArbitrator and one PrimaryHoldCadence per button. A due repeat goes
 * to VoxelPlay's voxel click event when a block is under the crosshair, and to
 * TryHandleNonVoxelTarget otherwise. That method tries handlers in a fixed order and stamps
 * _handledFrame and _useHandledFrame, so a later call in the same frame gets the stored answer
 * instead of acting twice.
 */
using VoxelPlay;
using System;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Why: block item clicks need a VoxelPlay pointer result. Other prefab/template clicks use a
    /// non-voxel target path.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class IxdeZaItemUseInput : MonoBehaviour
    {
        private IxdeZaGameplayHud _hud;
        private VoxelPlayFirstPersonController _controller;
        private VoxelPlayEnvironment _environment;
        private FrozenContentRegistry _content;
        private FrozenItemBlockCatalog _blocks;
        /// <summary>
        /// Callbacks supplied by AttachSemantic. Optional ones left null make their step in
        /// TryHandleNonVoxelTarget get skipped; with _ready null, LateUpdate never gets past its
        /// gate.
        /// </summary>
        private Func<InventorySnapshot> _inventory;
        private Func<bool> _ready;
        private Func<EntityId, EntityUseStatus> _entityUse;
        private Func<Vector3, EntityUseStatus> _hitscanUse;
        private Func<Vector3, EntityUseStatus> _timedProjectileUse;
        private Func<bool> _attachmentRecovery;
        private Func<IxdeZaVoxelPlacementInput.PointerAction, bool> _templateUse;
        private Func<IxdeZaVoxelPlacementInput.PointerAction, bool> _authoringUse;
        private Func<bool> _authoringEquipped;
        private Func<bool> _consumeUse;
        /// <summary>
        /// Fed the left-mouse press state on every active LateUpdate and armed when attachment
        /// recovery handles a primary click. While Consume reports true, a primary click counts as
        /// handled before recovery or any later handler runs.
        /// </summary>
        private AttachmentRecoveryClickLatch _attachmentRecoveryLatch;
        /// <summary>
        /// Frame in which a real use happened (a strike, a drink, a recovery or an entity use). It
        /// starts at -1 so it can never match Time.frameCount.
        /// </summary>
        private int _useHandledFrame = -1;
        /// <summary>
        /// Frame in which any handling happened, including a click that NotifyVoxelClick reports.
        /// TryHandleNonVoxelTarget compares it with the current frame to answer repeat calls
        /// without acting again.
        /// </summary>
        private int _handledFrame = -1;
        /// <summary>
        /// Per-button repeat timers. Repeated is read as "this hold has already fired a repeat",
        /// which suppresses the single click that would otherwise fire on release.
        /// </summary>
        private readonly PrimaryHoldCadence _primaryHold = new PrimaryHoldCadence();
        private readonly PrimaryHoldCadence _secondaryHold = new PrimaryHoldCadence();
        private readonly PointerHoldArbitrator _holdArbitrator = new PointerHoldArbitrator();
        /// <summary>
        /// True only while LateUpdate is dispatching a repeat. It lets that dispatch past the
        /// Repeated checks that swallow the normal per-frame clicks.
        /// </summary>
        private bool _dispatchingPrimaryRepeat;
        private bool _dispatchingSecondaryRepeat;

        /// <summary>
        /// Gets the ray through the centre of the screen. Returning true means a wildlife strike
        /// (primary) or a feed (secondary) handled the click.
        /// </summary>
        public Func<Ray, bool> WildlifeStrike { get; set; }
        public Func<Ray, bool> WildlifeFeed { get; set; }
        /// <summary>
        /// Called for a secondary click with an empty hand or a block item, and only when no block
        /// is under the crosshair.
        /// </summary>
        public Func<bool> OpenWaterDrink { get; set; }
        /// <summary>
        /// Gameplay menu, loading, claim and runtime-status gates. Defaults to no suppression so
        /// existing focused harnesses that do not host the complete gameplay shell remain valid.
        /// </summary>
        public Func<bool> ActionsBlocked { get; set; }
        /// <summary>
        /// A null gate means nothing is blocked.
        /// </summary>
        private bool Blocked => ActionsBlocked != null && ActionsBlocked();
        /// <summary>
        /// Returns true while a more specific pervasive interaction owns the primary pointer.
        /// Defaults to no suppression so focused harnesses without that component remain valid.
        /// </summary>
        public Func<bool> PrimaryTaken { get; set; }
        private bool PrimaryIsTaken => PrimaryTaken != null && PrimaryTaken();
        /// <summary>
        /// Set by NotifyVoxelClick and by every branch of TryHandleNonVoxelTarget that records a
        /// target. It is read by the same-frame shortcut when requireCollider is set.
        /// </summary>
        public TargetKind LastTargetKind { get; private set; }
        public EntityId LastTargetEntity { get; private set; }

        /// <summary>
        /// Takes integer-button callbacks and wraps each so that it gets the native button index
        /// for the PointerAction. consumeUse cannot be passed from here, so it stays null.
        /// </summary>
        public static void Attach(IxdeZaGameplayHud hud, VoxelPlayFirstPersonController controller, VoxelPlayEnvironment environment, FrozenContentRegistry content, FrozenItemBlockCatalog blocks, Func<InventorySnapshot> inventory, Func<bool> ready, Func<EntityId, EntityUseStatus> entityUse = null, Func<Vector3, EntityUseStatus> hitscanUse = null, Func<Vector3, EntityUseStatus> timedProjectileUse = null, Func<bool> attachmentRecovery = null, Func<int, bool> templateUse = null, Func<int, bool> authoringUse = null, Func<bool> authoringEquipped = null)
        {
            Func<IxdeZaVoxelPlacementInput.PointerAction, bool> semanticTemplateUse = templateUse == null ? null : pointer => templateUse(IxdeZaVoxelPlacementInput.ToNativeButtonIndex(pointer));
            Func<IxdeZaVoxelPlacementInput.PointerAction, bool> semanticAuthoringUse = authoringUse == null ? null : pointer => authoringUse(IxdeZaVoxelPlacementInput.ToNativeButtonIndex(pointer));
            AttachSemantic(hud, controller, environment, content, blocks, inventory, ready, entityUse, hitscanUse, timedProjectileUse, attachmentRecovery, semanticTemplateUse, semanticAuthoringUse, authoringEquipped);
        }

        internal static void AttachSemantic(IxdeZaGameplayHud hud, VoxelPlayFirstPersonController controller, VoxelPlayEnvironment environment, FrozenContentRegistry content, FrozenItemBlockCatalog blocks, Func<InventorySnapshot> inventory, Func<bool> ready, Func<EntityId, EntityUseStatus> entityUse = null, Func<Vector3, EntityUseStatus> hitscanUse = null, Func<Vector3, EntityUseStatus> timedProjectileUse = null, Func<bool> attachmentRecovery = null, Func<IxdeZaVoxelPlacementInput.PointerAction, bool> templateUse = null, Func<IxdeZaVoxelPlacementInput.PointerAction, bool> authoringUse = null, Func<bool> authoringEquipped = null, Func<bool> consumeUse = null)
        {
            // Returns without adding a component when a required reference is missing. content,
            // blocks and inventory are not checked here.
            if (hud == null || controller == null || environment == null)
            {
                return;
            }

            // The component lives on the HUD's GameObject, so it is enabled, disabled and
            // destroyed along with the HUD.
            IxdeZaItemUseInput input = hud.gameObject.AddComponent<IxdeZaItemUseInput>();
            input._hud = hud;
            input._controller = controller;
            input._environment = environment;
            input._content = content;
            input._blocks = blocks;
            input._inventory = inventory;
            input._ready = ready;
            input._entityUse = entityUse;
            input._hitscanUse = hitscanUse;
            input._timedProjectileUse = timedProjectileUse;
            input._attachmentRecovery = attachmentRecovery;
            input._templateUse = templateUse;
            input._authoringUse = authoringUse;
            input._authoringEquipped = authoringEquipped;
            input._consumeUse = consumeUse;
        }

        /// <summary>
        /// What ReadTarget found along the centre ray. Other means a non-voxel hit that carries no
        /// valid entity id.
        /// </summary>
        public enum TargetKind
        {
            None,
            Voxel,
            Entity,
            Other
        }

        /// <summary>
        /// Each value maps to the Accepted, Rejected or Unsupported submission feedback key shown
        /// by the HUD.
        /// </summary>
        public enum EntityUseStatus
        {
            Unsupported,
            Accepted,
            Rejected
        }

        /// <summary>Block clicks are dispatched by VoxelPlayFirstPersonController; this input path must not run block left/right handling.</summary>
        public void NotifyVoxelClick()
        {
            // Marks this frame handled with a voxel target. A later TryHandleNonVoxelTarget call
            // in the same frame returns false, since LastTargetKind is Voxel, unless a real use
            // was already stamped.
            _handledFrame = Time.frameCount;
            LastTargetKind = TargetKind.Voxel;
            LastTargetEntity = EntityId.Invalid;
        }

        private void LateUpdate()
        {
            // Each failed gate also clears all hold and latch state, so a hold that began before a
            // menu or focus change cannot go on repeating once input returns.
            if (_environment == null || _controller == null || !_controller.enabled || _environment.input == null || !_environment.input.enabled || !_environment.input.focused || _hud.GameplayInputSuppressed || _ready == null || !_ready() || Blocked)
            {
                ResetPrimaryHold();
                ResetSecondaryHold();
                _holdArbitrator.Reset();
                _attachmentRecoveryLatch.Reset();
                return;
            }

            var input = _environment.input;
            // While an authoring tool is equipped, holds are cleared and only press edges reach
            // the authoring callback. It gets no repeats, no release clicks and no other handler.
            if (_authoringEquipped != null && _authoringEquipped())
            {
                ResetPrimaryHold();
                ResetSecondaryHold();
                _holdArbitrator.Reset();
                _attachmentRecoveryLatch.Reset();
                if (input.GetButtonDown(InputButtonNames.Button1))
                {
                    _authoringUse?.Invoke(IxdeZaVoxelPlacementInput.PointerAction.Primary);
                }
                if (input.GetButtonDown(InputButtonNames.Button2))
                {
                    _authoringUse?.Invoke(IxdeZaVoxelPlacementInput.PointerAction.Secondary);
                }
                return;
            }
            // Records the raw Input System left-button press for this frame so the recovery latch
            // can tell a new press from the one that armed it.
            _attachmentRecoveryLatch.ObservePress(UnityEngine.InputSystem.Mouse.current?.leftButton.wasPressedThisFrame ?? false, Time.frameCount);
            bool primaryTaken = PrimaryIsTaken;
            // When another interaction owns the primary pointer, primary is reported as up to the
            // arbitrator, so it neither repeats nor produces a release click.
            bool primaryDown = !primaryTaken && (input.GetButtonDown(InputButtonNames.Button1) || input.GetButton(InputButtonNames.Button1));
            bool secondaryDown = input.GetButtonDown(InputButtonNames.Button2) || input.GetButton(InputButtonNames.Button2);
            bool primaryClick = !primaryTaken && input.GetButtonClick(InputButtonNames.Button1);
            bool secondaryClick = input.GetButtonClick(InputButtonNames.Button2);
            // Captured before this frame's Poll, so the release check below uses the hold state
            // from the start of the frame.
            bool primaryAlreadyRepeated = _primaryHold.Repeated;
            bool secondaryAlreadyRepeated = _secondaryHold.Repeated;
            // The arbitrator decides, per button, whether a hold should repeat this frame and
            // whether a release should be sent on as a single click.
            _holdArbitrator.Step(primaryDown, secondaryDown, primaryClick, secondaryClick, out bool repeatPrimary, out bool repeatSecondary, out bool releasePrimary, out bool releaseSecondary);
            if (repeatPrimary)
            {
                // Uses unscaled real time, so the repeat rate does not change with Time.timeScale.
                // Poll returns true only on frames when a repeat is due.
                if (_primaryHold.Poll(true, Time.realtimeSinceStartupAsDouble))
                {
                    // The flag is cleared in finally, so an exception in a handler cannot leave
                    // later clicks passing the repeat checks.
                    _dispatchingPrimaryRepeat = true;
                    try
                    {
                        // The same target split as a single click: a block under the crosshair
                        // becomes a VoxelPlay voxel click event, and anything else goes through
                        // the non-voxel chain.
                        if (_controller.crosshairOnBlock)
                        {
                            VoxelHitInfo hit = _controller.crosshairHitInfo;
                            TriggerVoxelPointerClick(hit, IxdeZaVoxelPlacementInput.PointerAction.Primary);
                        }
                        else
                        {
                            TryHandleNonVoxelTarget(IxdeZaVoxelPlacementInput.PointerAction.Primary);
                        }
                    }
                    finally
                    {
                        _dispatchingPrimaryRepeat = false;
                    }
                }
            }
            else
            {
                // Clears the cadence once the arbitrator stops repeating, so the next hold starts
                // from its initial delay.
                ResetPrimaryHold();
            }

            if (repeatSecondary)
            {
                if (_secondaryHold.Poll(true, Time.realtimeSinceStartupAsDouble))
                {
                    _dispatchingSecondaryRepeat = true;
                    try
                    {
                        if (_controller.crosshairOnBlock)
                        {
                            VoxelHitInfo hit = _controller.crosshairHitInfo;
                            TriggerVoxelPointerClick(hit, IxdeZaVoxelPlacementInput.PointerAction.Secondary);
                        }
                        else
                        {
                            TryHandleNonVoxelTarget(IxdeZaVoxelPlacementInput.PointerAction.Secondary);
                        }
                    }
                    finally
                    {
                        _dispatchingSecondaryRepeat = false;
                    }
                }
            }
            else
            {
                ResetSecondaryHold();
            }

            // A release becomes a click only if the hold never repeated, so a long hold does not
            // fire one extra use when let go. With else-if, at most one release is sent per frame
            // and primary wins.
            bool bridgeHandledPrimaryRelease = !primaryAlreadyRepeated && releasePrimary;
            bool bridgeHandledSecondaryRelease = !secondaryAlreadyRepeated && releaseSecondary;
            if (bridgeHandledPrimaryRelease)
            {
                TryHandleNonVoxelTarget(IxdeZaVoxelPlacementInput.PointerAction.Primary);
            }
            else if (bridgeHandledSecondaryRelease)
            {
                TryHandleNonVoxelTarget(IxdeZaVoxelPlacementInput.PointerAction.Secondary);
            }
        }

        private void ResetPrimaryHold()
        {
            _primaryHold.Reset();
        }

        private void ResetSecondaryHold()
        {
            _secondaryHold.Reset();
        }

        /// <summary>
        /// Answers the voxel placement path: true means skip this voxel action. Blocking and a
        /// taken primary win, a repeat being dispatched is always allowed, and everything else is
        /// left to the arbitrator.
        /// </summary>
        internal bool ShouldSuppressVoxelPointerAction(IxdeZaVoxelPlacementInput.PointerAction pointerAction)
        {
            if (Blocked)
            {
                return true;
            }

            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary && PrimaryIsTaken)
            {
                return true;
            }
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary && _dispatchingPrimaryRepeat)
            {
                return false;
            }
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary && _dispatchingSecondaryRepeat)
            {
                return false;
            }

            // With no environment input, both buttons count as not held.
            var input = _environment != null ? _environment.input : null;
            bool primaryHeld = input != null && (input.GetButtonDown(InputButtonNames.Button1) || input.GetButton(InputButtonNames.Button1));
            bool secondaryHeld = input != null && (input.GetButtonDown(InputButtonNames.Button2) || input.GetButton(InputButtonNames.Button2));
            return _holdArbitrator.ShouldSuppressAction(pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary, primaryHeld, secondaryHeld);
        }

        /// <summary>
        /// Clears holds and the latch so that re-enabling does not resume a stale repeat.
        /// </summary>
        private void OnDisable()
        {
            ResetPrimaryHold();
            ResetSecondaryHold();
            _holdArbitrator.Reset();
            _attachmentRecoveryLatch.Reset();
        }

        /// <summary>
        /// Losing focus can swallow the button-up event, so hold state is cleared here instead of
        /// waiting for a release.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                ResetPrimaryHold();
                ResetSecondaryHold();
                _holdArbitrator.Reset();
                _attachmentRecoveryLatch.Reset();
            }
        }

        /// <summary>
        /// An index that TryResolvePointerAction cannot map returns false and does nothing.
        /// </summary>
        public bool TryHandleNonVoxelTarget(int vendorButtonIndex, bool requireCollider = false)
        {
            return IxdeZaVoxelPlacementInput.TryResolvePointerAction(vendorButtonIndex, out var pointerAction) &&
                TryHandleNonVoxelTarget(pointerAction, requireCollider);
        }

        /// <summary>
        /// Returns true when the click is consumed, even when nothing visible happened, and false
        /// to leave it to the voxel path. Handlers are tried in this order: templates, authoring,
        /// attachment recovery, wildlife, HUD target, and then the held item. requireCollider makes
        /// non-entity targets return false.
        /// </summary>
        internal bool TryHandleNonVoxelTarget(IxdeZaVoxelPlacementInput.PointerAction pointerAction, bool requireCollider = false)
        {
            ItemBlockBinding binding = default;
            if (pointerAction != IxdeZaVoxelPlacementInput.PointerAction.Primary && pointerAction != IxdeZaVoxelPlacementInput.PointerAction.Secondary)
            {
                return false;
            }
            // During a hold that has already repeated, the ordinary click for that button is
            // swallowed. Only the dispatch flagged by LateUpdate goes through, which stops double
            // uses.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary && _primaryHold.Repeated && !_dispatchingPrimaryRepeat)
            {
                return true;
            }
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary && _secondaryHold.Repeated && !_dispatchingSecondaryRepeat)
            {
                return true;
            }
            // Not ready or input suppressed returns false so the caller can proceed. Being
            // blocked, or having primary taken, returns true to swallow the click without acting.
            if (!isActiveAndEnabled || _ready == null || !_ready() || _hud.GameplayInputSuppressed)
            {
                return false;
            }
            if (Blocked)
            {
                return true;
            }
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary && PrimaryIsTaken)
            {
                return true;
            }

            // Templates and then authoring tools get the first chance at the click. Either one
            // returning true ends the chain.
            if (_templateUse != null && _templateUse(pointerAction))
            {
                return true;
            }
            if (_authoringUse != null && _authoringUse(pointerAction))
            {
                return true;
            }

            // A primary press that the latch still covers after a recovery is swallowed here,
            // before recovery can run again.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary &&
                _attachmentRecoveryLatch.Consume(UnityEngine.InputSystem.Mouse.current?.leftButton.wasPressedThisFrame ?? false, Time.frameCount))
            {
                return true;
            }

            // Recovery stamps both frames, so further calls in this frame report handled.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary && _attachmentRecovery != null && _attachmentRecovery())
            {
                _attachmentRecoveryLatch.Arm(Time.frameCount);
                _handledFrame = _useHandledFrame = Time.frameCount;
                return true;
            }

            // Repeat call in an already handled frame. It returns true if a real use happened, or
            // if the caller requires a collider and the recorded target was not a voxel; otherwise
            // it returns false.
            if (_handledFrame == Time.frameCount)
            {
                return _useHandledFrame == Time.frameCount || (requireCollider && LastTargetKind != TargetKind.Voxel);
            }

            // A primary strike on wildlife along the screen-centre ray. It plays the held-item
            // swing with no snapshot.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary &&
                WildlifeStrike != null &&
                _environment.cameraMain != null &&
                WildlifeStrike(_environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f))))
            {
                _handledFrame = _useHandledFrame = Time.frameCount;
                LastTargetKind = TargetKind.Other;
                LastTargetEntity = EntityId.Invalid;
                _hud.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(null);
                return true;
            }

            // A secondary feed along the same ray. Unlike the strike, it plays no swing.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary &&
                WildlifeFeed != null &&
                _environment.cameraMain != null &&
                WildlifeFeed(_environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f))))
            {
                _handledFrame = _useHandledFrame = Time.frameCount;
                LastTargetKind = TargetKind.Other;
                LastTargetEntity = EntityId.Invalid;
                return true;
            }

            // Holding either Shift skips the HUD's target interaction, so secondary falls through
            // to item use.
            bool shiftDown = UnityEngine.InputSystem.Keyboard.current != null && (UnityEngine.InputSystem.Keyboard.current.leftShiftKey.isPressed || UnityEngine.InputSystem.Keyboard.current.rightShiftKey.isPressed);
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary && !shiftDown && _hud.TryInvokeTargetFromGameplay())
            {
                _handledFrame = _useHandledFrame = Time.frameCount;
                return true;
            }

            // No inventory snapshot means no item logic, and the click returns false.
            var snapshot = _inventory();
            if (snapshot == null)
            {
                return false;
            }
            // Empty hand: a secondary click can only try drinking. A primary click checks for a
            // target within 3.8 units, and a voxel target is left to VoxelPlay.
            var stack = snapshot.GetSlot(snapshot.SelectedHotbarSlot);
            if (stack.IsEmpty)
            {
                if (pointerAction != IxdeZaVoxelPlacementInput.PointerAction.Primary)
                {
                    return TryDrinkOpenWater(requireCollider);
                }

                TargetKind emptyTargetKind = ReadTarget(3.8f, out EntityId emptyTarget);
                if (emptyTargetKind == TargetKind.Voxel || (requireCollider && emptyTargetKind != TargetKind.Entity))
                {
                    return false;
                }
                // An empty-hand primary click on an entity, on Other or on nothing still counts as
                // a use and plays the swing. Only an entity with an entity-use callback gets
                // feedback.
                _handledFrame = _useHandledFrame = Time.frameCount;
                LastTargetKind = emptyTargetKind;
                LastTargetEntity = emptyTarget;
                _hud.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(null);
                if (emptyTargetKind == TargetKind.Entity && _entityUse != null)
                {
                    EntityUseStatus status = _entityUse(emptyTarget);
                    _hud.ShowInteractionFeedback(
                        status == EntityUseStatus.Accepted ? BuiltInLocalizationKeys.SubmissionAccepted :
                        status == EntityUseStatus.Rejected ? BuiltInLocalizationKeys.SubmissionRejected :
                        BuiltInLocalizationKeys.SubmissionUnsupported,
                        IxdeZaUiMessageSeverity.Info);
                    return true;
                }
                return true;
            }
            // A block item leaves both clicks to the voxel path. The one exception is a secondary
            // click that manages to drink open water.
            if (_blocks.TryGetByItem(stack.Item, ref binding))
            {
                return pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary && TryDrinkOpenWater(requireCollider);
            }

            ContentKey itemKey = _content.GetDeclaration(stack.Item).Key;
            // Secondary use of a hitscan ranged item. The target is recorded using the item's
            // range, and the centre-ray direction is sent. A missing camera counts as Rejected.
            // Feedback is always shown, and the swing plays only when the use is accepted.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary &&
                _hitscanUse != null &&
                BuiltInNativeItemDefinitions.TryGetRangedItem(itemKey, out var hitscanRow) &&
                hitscanRow.Kind == BuiltInNativeItemDefinitions.RangedKind.Hitscan)
            {
                _handledFrame = _useHandledFrame = Time.frameCount;
                LastTargetKind = ReadTarget((float)hitscanRow.Range, out EntityId hitscanTarget);
                LastTargetEntity = hitscanTarget;
                Camera hitscanCamera = _environment.cameraMain;
                EntityUseStatus status = hitscanCamera == null ? EntityUseStatus.Rejected : _hitscanUse(hitscanCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f)).direction);
                if (status == EntityUseStatus.Accepted)
                {
                    _hud.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(null);
                }
                _hud.ShowInteractionFeedback(
                    status == EntityUseStatus.Accepted ? BuiltInLocalizationKeys.SubmissionAccepted :
                    status == EntityUseStatus.Rejected ? BuiltInLocalizationKeys.SubmissionRejected :
                    BuiltInLocalizationKeys.SubmissionUnsupported,
                    IxdeZaUiMessageSeverity.Info);
                return true;
            }

            // Secondary use of a timed projectile. Reach comes from GetUseRange, falling back to 5
            // units. Unlike hitscan, the swing is given the inventory snapshot.
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Secondary &&
                _timedProjectileUse != null &&
                BuiltInNativeItemDefinitions.TryGetRangedItem(itemKey, out var timedProjectileRow) &&
                timedProjectileRow.Kind == BuiltInNativeItemDefinitions.RangedKind.TimedProjectile)
            {
                _handledFrame = _useHandledFrame = Time.frameCount;
                LastTargetKind = ReadTarget((float)BuiltInNativeItemDefinitions.GetUseRange(itemKey, 5d), out EntityId projectileTarget);
                LastTargetEntity = projectileTarget;
                Camera projectileCamera = _environment.cameraMain;
                EntityUseStatus status = projectileCamera == null ? EntityUseStatus.Rejected : _timedProjectileUse(projectileCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f)).direction);
                if (status == EntityUseStatus.Accepted)
                {
                    _hud.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(snapshot);
                }
                _hud.ShowInteractionFeedback(
                    status == EntityUseStatus.Accepted ? BuiltInLocalizationKeys.SubmissionAccepted :
                    status == EntityUseStatus.Rejected ? BuiltInLocalizationKeys.SubmissionRejected :
                    BuiltInLocalizationKeys.SubmissionUnsupported,
                    IxdeZaUiMessageSeverity.Info);
                return true;
            }

            // Any other item reaches 3.8 units unless its definition gives a use range.
            double range = BuiltInNativeItemDefinitions.GetUseRange(itemKey, 3.8);
            TargetKind targetKind = ReadTarget((float)range, out EntityId target);
            // For example, a voxel 2 units away with a 3.8 reach returns false, so block handling
            // proceeds.
            if (targetKind == TargetKind.Voxel || (requireCollider && targetKind != TargetKind.Entity))
            {
                return false;
            }
            // Only _handledFrame is stamped here. A later same-frame call returns true only when
            // it requires a collider, because the recorded target is not a voxel.
            _handledFrame = Time.frameCount;
            LastTargetKind = targetKind;
            LastTargetEntity = target;
            if (pointerAction == IxdeZaVoxelPlacementInput.PointerAction.Primary)
            {
                _hud.GetComponent<IxdeZaHeldItemPresentation>()?.PlayItemUseAttempt(null);

                // A primary click on an entity submits the entity use and shows feedback. A click
                // on Other or on nothing only plays the swing.
                if (targetKind == TargetKind.Entity && _entityUse != null)
                {
                    EntityUseStatus status = _entityUse(target);
                    _hud.ShowInteractionFeedback(
                        status == EntityUseStatus.Accepted ? BuiltInLocalizationKeys.SubmissionAccepted :
                        status == EntityUseStatus.Rejected ? BuiltInLocalizationKeys.SubmissionRejected :
                        BuiltInLocalizationKeys.SubmissionUnsupported,
                        IxdeZaUiMessageSeverity.Info);
                    return true;
                }

                return true;
            }
            // A secondary click not aimed at an entity first offers the item to the consume
            // callback.
            if (targetKind != TargetKind.Entity && _consumeUse != null && _consumeUse())
            {
                _useHandledFrame = Time.frameCount;
                return true;
            }
            // A harvest item aimed at nothing stays quiet. Every other leftover secondary click
            // shows Unsupported, but is still consumed.
            if (IxdeZaVoxelPlacementInput.ResolveSelectedAction(_content, _blocks, snapshot, pointerAction) != IxdeZaVoxelPlacementInput.SelectedAction.Harvest || targetKind != TargetKind.None)
            {
                _hud.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionUnsupported,
                    IxdeZaUiMessageSeverity.Info);
            }
            return true;
        }

        private bool TryDrinkOpenWater(bool requireCollider)
        {
            // Drinking never applies when a collider is required or a block is under the
            // crosshair.
            if (requireCollider || OpenWaterDrink == null || _controller.crosshairOnBlock)
            {
                return false;
            }
            if (!OpenWaterDrink())
            {
                return false;
            }
            _handledFrame = _useHandledFrame = Time.frameCount;
            return true;
        }

        private void TriggerVoxelPointerClick(VoxelHitInfo hit, IxdeZaVoxelPlacementInput.PointerAction action)
        {
            // Raises VoxelPlay's own click event for the hit voxel, using the native index for the
            // action, as a real click on that voxel would.
            _environment.TriggerVoxelClickEvent(hit.chunk, hit.voxelIndex, IxdeZaVoxelPlacementInput.ToNativeButtonIndex(action));
        }

        /// <summary>
        /// Physics raycast first, for creature views or authoritative players with a nonzero
        /// ActorId, then VoxelPlay's raycast. Voxel, Other and Entity are told apart from the
        /// VoxelPlay hit.
        /// </summary>
        private TargetKind ReadTarget(float maxDistance, out EntityId entity)
        {
            entity = EntityId.Invalid;
            Camera camera = _environment.cameraMain;
            if (camera == null)
            {
                // With no camera, only the controller's crosshair state is available, so the
                // result is Voxel or None.
                return _controller != null && _controller.crosshairOnBlock ? TargetKind.Voxel : TargetKind.None;
            }
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            // Keeps a distance of at least 0.1, so a range of 0 or less still probes 0.1 units.
            float distance = Mathf.Max(0.1f, maxDistance);
            // A physics hit on a collider that is neither a creature view nor a player falls
            // through to the voxel raycast below.
            if (Physics.Raycast(ray, out var hit, distance, _controller.crosshairHitLayerMask, QueryTriggerInteraction.Ignore))
            {
                var view = hit.collider.GetComponentInParent<IsekaiCreatureActorView>();
                if (view != null && view.EntityId.IsValid) { entity = view.EntityId; return TargetKind.Entity; }
                var player = hit.collider.GetComponentInParent<IxdeZaAuthoritativePlayer>();
                if (player != null && player.ActorId != 0) { entity = new EntityId(player.ActorId); return TargetKind.Entity; }
            }
            VoxelHitInfo voxelHit = default;
            if (!_environment.RayCast(ray.origin, ray.direction, ref voxelHit, distance, 0, ColliderTypes.IgnorePlayer, _controller.crosshairHitLayerMask, false, false, (IgnoreWaterOption)2))
            {
                return TargetKind.None;
            }
            // A chunk with an index of 0 or more means the ray hit a voxel.
            if (voxelHit.chunk != null && voxelHit.voxelIndex >= 0)
            {
                return TargetKind.Voxel;
            }
            if (voxelHit.collider == null)
            {
                return TargetKind.Other;
            }
            // When both components are present, a player with a nonzero ActorId replaces the
            // creature id. An invalid creature id falls back to Other.
            var creature = voxelHit.collider.GetComponentInParent<IsekaiCreatureActorView>();
            if (creature != null) { entity = creature.EntityId; }
            var remotePlayer = voxelHit.collider.GetComponentInParent<IxdeZaAuthoritativePlayer>();
            if (remotePlayer != null && remotePlayer.ActorId != 0) { entity = new EntityId(remotePlayer.ActorId); }
            if (!entity.IsValid)
            {
                return TargetKind.Other;
            }
            return TargetKind.Entity;
        }
    }
}
