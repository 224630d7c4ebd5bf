/*
 * Lets one server-controlled actor act through the same inventory, voxel, crafting and melee
 * authorities that players use, and holds the small nested types the network composition root
 * needs: a door interaction target, per-drop view animation state, a placement ghost context and a
 * creature interaction session. ServerAgentSession captures the root's authority objects when it
 * is built, runs each tick inside BeginAgentOperation and EndAgentOperation, and defers retirement
 * while an operation is in progress. Each agent action first checks pose and inventory, then calls
 * an authority with the revisions it expects and broadcasts any resulting voxel or drop deltas.
 * ReturnToInteractiveMenu tears the network runtime down and reloads the menu scene.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Buffers;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Transporting.FishyUnityTransport;
using Newtonsoft.Json;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        /// <summary>
        /// Owns one server-side agent controller.
        /// </summary>
        public sealed partial class ServerAgentSession : IDisposable
        {
            /// <summary>
            /// Set once by the field initializer to the id of the thread that constructs the
            /// session, before the constructor body runs.
            /// </summary>
            private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;

            /// <summary>
            /// Retirement can be deferred and retried. It marks the session disposed, unschedules
            /// it, disposes the behavior, resets the pending tree and stops the motor, keeping the
            /// first failure. Only when all three teardown conditions hold does it drop the root's
            /// map entry and clear its references. Otherwise it throws so the caller calls it
            /// again.
            /// </summary>
            private void RetireAgentBorrower()
            {
                RequireAgentOwnerThread();
                if (_retired)
                {
                    return;
                }

                // Set before the early returns, so a deferred retirement still makes IsScheduled,
                // MaySimulate and TryGetInventory report unavailable, and TickCore forces Failure
                // after the current behavior tick.
                _disposed = true;
                // A nonzero depth means an operation is still on the stack. Clearing fields now
                // would pull them from under it, so the behavior is only asked to retire, and
                // _retired stays false.
                if (_operationDepth != 0)
                {
                    _behavior?.RequestRetirement();
                    return;
                }

                // Stops reentry, for example when disposing the behavior or stopping the motor
                // calls back into Dispose.
                if (_retiring)
                {
                    return;
                }

                _retiring = true;
                IxdeZaNetworkCompositionRoot root = _root;
                ExceptionDispatchInfo failure = null;
                try
                {
                    // The scheduler entry is removed only when the root's map still points at this
                    // instance, so a newer session registered for the same actor keeps running.
                    if (root._serverAgents.TryGetValue(Actor, out ServerAgentSession existing) &&
                        ReferenceEquals(existing, this))
                    {
                        root._serverAgentScheduler.Remove(Actor);
                    }

                    if (_behavior != null && !_behavior.IsRetired)
                    {
                        // Clearing the flag forces a fresh motor stop after the behavior is
                        // disposed, even if an earlier attempt had already stopped it.
                        _motorStopped = false;
                        try { _behavior.Dispose(); }
                        catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                    }

                    if (_pendingTree != null && !_pendingResetDone)
                    {
                        _motorStopped = false;
                        try
                        {
                            _pendingTree.Reset();
                            _pendingResetDone = true;
                        }
                        catch (Exception exception)
                        {
                            // The ??= keeps the first failure, and the later teardown steps still
                            // run.
                            failure ??= ExceptionDispatchInfo.Capture(exception);
                        }
                    }

                    if (!_motorStopped)
                    {
                        try
                        {
                            _motor.Stop();
                            _motorStopped = true;
                        }
                        catch (Exception exception)
                        {
                            failure ??= ExceptionDispatchInfo.Capture(exception);
                        }
                    }

                    // A step that threw leaves its condition false, so the session stays
                    // unretired. A later call repeats only the unfinished steps, because the
                    // behavior is checked with IsRetired and the tree with _pendingResetDone.
                    if ((_behavior == null || _behavior.IsRetired) &&
                        (_pendingTree == null || _pendingResetDone) &&
                        _motorStopped)
                    {
                        if (root._serverAgents.TryGetValue(Actor, out ServerAgentSession final) &&
                            ReferenceEquals(final, this))
                        {
                            root._serverAgents.Remove(Actor);
                        }

                        // _motor and Actor are kept, so Motor and OwnsMotor still answer after
                        // retirement. The null _root makes IsScheduled and MaySimulate false.
                        _authority = null;
                        _inventories = null;
                        _transactions = null;
                        _crafting = null;
                        _melee = null;
                        _query = null;
                        _pendingTree = null;
                        _root = null;
                        _retired = true;
                    }

                    // This covers teardown that threw nothing but is still incomplete, such as a
                    // behavior that reports it is not retired after Dispose.
                    if (failure == null && !_retired)
                    {
                        failure = ExceptionDispatchInfo.Capture(
                            new InvalidOperationException("Agent borrower is not quiescent; retry retirement."));
                    }

                    failure?.Throw();
                }
                catch (Exception exception)
                {
                    // Only the first exception is stored, and the bare throw rethrows it with its
                    // stack unchanged.
                    LastException ??= exception;
                    throw;
                }
                finally
                {
                    // Cleared on every exit, so a later retry is not blocked by the reentry guard.
                    _retiring = false;
                }
            }

            /// <summary>
            /// A null root or motor throws ArgumentNullException. The authority references are
            /// snapshots of the root's current ones, and MaySimulate later compares them. The
            /// behavior is attached afterwards through Compose.
            /// </summary>
            internal ServerAgentSession(
                IxdeZaNetworkCompositionRoot root,
                EntityId actor,
                IAgentMotor motor,
                AbilityVector offset)
            {
                _root = root ?? throw new ArgumentNullException(nameof(root));
                Actor = actor;
                _authority = root._abilityAuthority;
                _inventories = root._inventories;
                _transactions = root._serverVoxelTransactions;
                _crafting = root._craftingAuthority;
                _melee = root._meleeAuthority;
                _motor = motor ?? throw new ArgumentNullException(nameof(motor));
                _offset = offset;
                _query = new VoxelPlay4AgentInteractionQuery(root._environment);
            }

            public EntityId Actor { get; }
            public IAgentMotor Motor => _motor;
            public VoxelPlay4AgentMotor VoxelPlayMotor => _motor as VoxelPlay4AgentMotor;
            /// <summary>
            /// This is null unless the motor is a Unity Component carrying an
            /// IxdeZaServerAgentHost.
            /// </summary>
            public IxdeZaServerAgentHost Host => (_motor as Component)?.GetComponent<IxdeZaServerAgentHost>();
            public bool IsScheduled => !_disposed && _root != null && _root._serverAgentScheduler.Contains(Actor);
            public BehaviorStatus LastStatus { get; private set; }
            public Exception LastException { get; private set; }
            public string FailureReason => _behavior?.FailureReason;

            /// <summary>
            /// This turns false once the session is disposed or has failed, when the root is not
            /// ready or not the server, or when the root has replaced any of the five authority
            /// objects since construction. A rebuilt authority makes the session stale.
            /// </summary>
            public bool MaySimulate =>
                !_disposed &&
                !_failed &&
                _root != null &&
                _root.IsReady &&
                _root.IsServer &&
                ReferenceEquals(_authority, _root._abilityAuthority) &&
                ReferenceEquals(_inventories, _root._inventories) &&
                ReferenceEquals(_transactions, _root._serverVoxelTransactions) &&
                ReferenceEquals(_crafting, _root._craftingAuthority) &&
                ReferenceEquals(_melee, _root._meleeAuthority);

            internal Collider BodyCollider => (_motor as Component)?.GetComponentInChildren<Collider>();

            /// <summary>
            /// This is the scheduler's entry point. It skips the IsScheduled guard in Tick, which
            /// would otherwise reject the scheduler's own call.
            /// </summary>
            internal BehaviorStatus TickScheduled(double seconds)
            {
                return TickCore(seconds);
            }

            /// <summary>
            /// Records the outcome, then retires the session. A disposal error, including the
            /// not-quiescent retry error, is recorded only when no earlier exception exists.
            /// Nothing is rethrown, and any recorded exception is logged.
            /// </summary>
            internal void CompleteScheduled(BehaviorStatus status, Exception exception)
            {
                LastStatus = status;
                LastException = exception;
                try { Dispose(); }
                catch (Exception disposeException) { LastException ??= disposeException; }
                if (LastException != null)
                {
                    UnityEngine.Debug.LogException(LastException);
                }
            }

            internal bool OwnsMotor(IAgentMotor motor) => ReferenceEquals(_motor, motor);

            internal void Compose(Func<ServerAgentSession, BehaviorNode> compose)
            {
                ComposeAgent(compose);
            }

            /// <summary>
            /// This is only for sessions the scheduler does not own, so an agent is never ticked by
            /// both paths.
            /// </summary>
            public BehaviorStatus Tick(double seconds)
            {
                if (IsScheduled)
                {
                    throw new InvalidOperationException("Scheduled sessions are ticked by the runtime scheduler.");
                }

                return TickCore(seconds);
            }

            /// <summary>
            /// The exception, if any, is handed to EndAgentOperation. Failure is sticky: once
            /// _failed is set, MaySimulate stays false even if later ticks would succeed.
            /// </summary>
            private BehaviorStatus TickCore(double seconds)
            {
                BeginAgentOperation();
                Exception failure = null;
                try
                {
                    _ticking = true;
                    if (_behavior == null)
                    {
                        throw new InvalidOperationException("Agent behavior is not composed.");
                    }

                    BehaviorStatus status = _behavior.Tick(seconds);
                    // Dispose called during the behavior tick is deferred by the operation depth,
                    // so the tick's own status is overridden to Failure.
                    if (_disposed)
                    {
                        status = BehaviorStatus.Failure;
                    }

                    if (status == BehaviorStatus.Failure)
                    {
                        _failed = true;
                    }

                    LastStatus = status;
                    return status;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    _failed = true;
                    LastStatus = BehaviorStatus.Failure;
                    LastException = exception;
                    throw;
                }
                finally
                {
                    _ticking = false;
                    EndAgentOperation(failure);
                }
            }

            /// <summary>
            /// Returns false with a null snapshot when the session is disposed or retirement has
            /// cleared _inventories.
            /// </summary>
            public bool TryGetInventory(out InventorySnapshot inventory)
            {
                RequireAgentOwnerThread();
                inventory = null;
                return !_disposed && _inventories != null && _inventories.TryGetSnapshot(Actor, out inventory);
            }

            /// <summary>
            /// Needs the agent pose, line of sight to the voxel and an inventory snapshot. The
            /// current chunk revision, inventory revision and selected slot are sent so the
            /// transaction can reject stale state.
            /// </summary>
            public InventoryTransactionResult TryBreak(VoxelAddress address)
            {
                if (!TryGetOrigin(out AbilityVector origin) ||
                    !_query.CanSee(origin, address) ||
                    !TryGetInventory(out InventorySnapshot snapshot))
                {
                    return InventoryTransactionResult.Reject(
                        InventoryTransactionStatus.NotFound,
                        "Agent pose or target sight is unavailable.");
                }

                // Read before the break, so the spawn delta spans from the store's old revision to
                // its new one.
                ulong dropRevision = _root._drops.Revision;
                InventoryTransactionResult result = _transactions.BreakVoxel(
                    Actor,
                    address,
                    _root._chunkRevisions.GetRevision(address.Chunk),
                    snapshot.Revision,
                    snapshot.SelectedHotbarSlot);
                if (result.IsAccepted)
                {
                    // Agent actions use the same chunk delta envelopes as players.
                    if (result.VoxelDeltaBatch != null && _root._voxelReplication != null)
                    {
                        _root._voxelReplication.BroadcastBatch(result.VoxelDeltaBatch);
                    }

                    // A spawn delta is sent only when the break made a drop that the drop store
                    // can still find.
                    if (result.DropEntity.IsValid && _root._drops.TryGet(result.DropEntity, out DroppedItemSnapshot dropSpawn))
                    {
                        var delta = new DroppedItemDelta(
                            dropRevision,
                            _root._drops.Revision,
                            DroppedItemDeltaKind.Spawn,
                            dropSpawn);
                        _root._inventoryReplication?.BroadcastServerDropDelta(delta);
                    }
                }

                return result;
            }

            /// <summary>
            /// Needs pose, inventory and a live drop. Range is checked between the agent origin and
            /// the drop's resolved center.
            /// </summary>
            public InventoryTransactionResult TryPickup(EntityId drop)
            {
                if (!TryGetOrigin(out AbilityVector origin) ||
                    !TryGetInventory(out InventorySnapshot snapshot) ||
                    !_root._drops.TryGet(drop, out DroppedItemSnapshot dropSnapshot))
                {
                    return InventoryTransactionResult.Reject(
                        InventoryTransactionStatus.NotFound,
                        "Agent pickup is unavailable.");
                }

                var agentPoint = new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
                // When the drop center cannot be resolved, the range check is skipped. 2.25 is 1.5
                // squared: a drop 1.6 units away gives 2.56 and is rejected, while one 1.4 away
                // gives 1.96 and passes.
                if (_query.TryGetCenter(dropSnapshot.Origin, out AbilityVector dropCenter))
                {
                    var dropPoint = new Vector3((float)dropCenter.X, (float)dropCenter.Y, (float)dropCenter.Z);
                    if ((agentPoint - dropPoint).sqrMagnitude > 2.25f)
                    {
                        return InventoryTransactionResult.Reject(
                            InventoryTransactionStatus.OutOfRange,
                            "Drop is out of pickup range.");
                    }
                }

                ulong dropRevision = _root._drops.Revision;
                // Passing both revisions lets the transaction reject the pickup if the drop or the
                // inventory changed after the snapshots were read.
                InventoryTransactionResult result = _transactions.PickupDrop(Actor, drop, dropSnapshot.Revision, snapshot.Revision);
                if (result.IsAccepted)
                {
                    // The pre-pickup drop snapshot is used because the accepted pickup may have
                    // removed the drop from the store.
                    var delta = new DroppedItemDelta(
                        dropRevision,
                        _root._drops.Revision,
                        DroppedItemDeltaKind.Pickup,
                        dropSnapshot);
                    _root._inventoryReplication?.BroadcastServerDropDelta(delta);
                }

                return result;
            }

            /// <summary>
            /// Missing pose, inventory or crafting authority is reported as FrozenAuthorityChanged.
            /// A recipe key that does not resolve, is not in the active pack, or whose result item
            /// is missing from the catalog is reported as RecipeRejected.
            /// </summary>
            public CraftingTransactionResult TryCraft(ContentKey recipeKey)
            {
                if (!TryGetOrigin(out AbilityVector _) ||
                    !TryGetInventory(out InventorySnapshot snapshot) ||
                    _crafting == null)
                {
                    return CraftingTransactionResult.Reject(
                        CraftingTransactionStatus.FrozenAuthorityChanged,
                        "Agent crafting is unavailable.");
                }

                if (!recipeKey.IsValid ||
                    !_root._content.TryResolve(recipeKey, out ContentHandle recipeHandle) ||
                    !_root._activePack.TryGetCraftingRecipe(recipeHandle, out ResolvedCraftingRecipeDefinition recipe) ||
                    !_root._itemCatalog.TryGet(recipe.ResultItem, out ItemCatalogEntry result))
                {
                    return CraftingTransactionResult.Reject(
                        CraftingTransactionStatus.RecipeRejected,
                        "Recipe is not active.");
                }

                // The result item's MaximumStack comes from the catalog entry resolved above.
                // Every other optional argument is left at its default or zero.
                return _crafting.TryCraft(
                    Actor,
                    recipeHandle,
                    default(ContentHandle),
                    0,
                    default(ContentHandle),
                    0,
                    0f,
                    snapshot.Revision,
                    result.MaximumStack,
                    0UL,
                    null,
                    0);
            }

            /// <summary>
            /// The slot is not range-checked here. It goes to the transaction along with the
            /// inventory revision.
            /// </summary>
            public InventoryTransactionResult TrySelectHotbar(int slot)
            {
                if (!TryGetOrigin(out AbilityVector _) ||
                    !TryGetInventory(out InventorySnapshot snapshot))
                {
                    return InventoryTransactionResult.Reject(
                        InventoryTransactionStatus.NotFound,
                        "Agent selection is unavailable.");
                }

                return _transactions.SelectHotbar(Actor, slot, snapshot.Revision);
            }

            /// <summary>
            /// Returns false with a null decision when any precondition fails, including a melee
            /// sequence counter of zero. Otherwise the decision is always set, even when the result
            /// is rejected, and true means Accepted.
            /// </summary>
            public bool TryMelee(EntityId target, out MeleeItemDecision decision)
            {
                decision = null;
                if (!TryGetOrigin(out AbilityVector _) ||
                    _melee == null ||
                    !target.IsValid ||
                    !TryGetInventory(out InventorySnapshot snapshot) ||
                    !_authority.TryGetActor(target, out AbilityActorRuntimeSnapshot targetSnapshot) ||
                    _root._nextNetworkMeleeSequence == 0UL)
                {
                    return false;
                }

                // Ability replication is advanced to the current tick before the melee executes,
                // and the sequence number is taken by post-increment, so each attempt uses a
                // distinct value.
                ulong currentTick = _root.CurrentAbilityTick;
                _root._abilityReplication?.AdvanceServer(currentTick);
                ulong sequence = _root._nextNetworkMeleeSequence++;
                decision = _melee.Execute(
                    Actor,
                    new MeleeItemRequest(
                        target,
                        targetSnapshot.AbilityState.Revision,
                        snapshot.Revision,
                        snapshot.SelectedHotbarSlot,
                        sequence),
                    currentTick);
                // State changes are published only for accepted hits, and a lethal hit also runs
                // creature-defeat handling at the target's reported position.
                if (decision.Status == MeleeItemStatus.Accepted)
                {
                    _root._abilityReplication?.PublishServerStateChanges();
                    if (decision.IsLethal)
                    {
                        _root.HandleCreatureDefeated(target, Actor, decision.Target.Position);
                    }
                }

                return decision.Status == MeleeItemStatus.Accepted;
            }

            /// <summary>
            /// This can throw and may need repeating until retirement completes.
            /// </summary>
            public void Dispose()
            {
                RetireAgentBorrower();
            }

        }

        /// <summary>
        /// IsValid depends only on ExpectedContent, so a default instance counts as no target.
        /// </summary>
        private readonly struct NetworkDoorInteractionTarget
        {
            public NetworkDoorInteractionTarget(
                VoxelAddress address,
                uint expectedChunkRevision,
                ContentHandle expectedContent,
                VoxelInteractionAction action)
            {
                Address = address;
                ExpectedChunkRevision = expectedChunkRevision;
                ExpectedContent = expectedContent;
                Action = action;
            }

            public VoxelAddress Address { get; }
            public uint ExpectedChunkRevision { get; }
            public ContentHandle ExpectedContent { get; }
            public VoxelInteractionAction Action { get; }
            public bool IsValid => ExpectedContent.IsValid;
        }

        /// <summary>
        /// Resolve restarts the drop animation. BaseY falls back to 0 when no view exists, and each
        /// resolve starts with an upward velocity of 1.2 and not grounded.
        /// </summary>
        private sealed class DropViewState
        {
            public float BaseY;
            public float VelocityY;
            public bool IsGrounded;

            public DropViewState(DroppedItemViewModel model)
            {
                Model = model;
            }

            public DroppedItemViewModel Model { get; }
            public GameObject View { get; private set; }
            public float SpawnTime { get; private set; }

            public void Resolve(GameObject view, float spawnTime)
            {
                View = view;
                SpawnTime = spawnTime;
                BaseY = view != null ? view.transform.position.y : 0f;
                VelocityY = 1.2f;
                IsGrounded = false;
            }
        }

        /// <summary>
        /// Every property reads the root's current fields on each call, so nothing is cached
        /// between frames.
        /// </summary>
        private sealed class NetworkPlacementGhostContext : IPlacementGhostContext
        {
            private readonly IxdeZaNetworkCompositionRoot _root;

            public NetworkPlacementGhostContext(IxdeZaNetworkCompositionRoot root)
            {
                _root = root;
            }

            public bool IsReady => _root.IsReady && _root._clientSessionAccepted;

            /// <summary>
            /// Blocked before the session is accepted. When the attachment catalog or the inventory
            /// is missing, it is not blocked. Otherwise it is blocked only when the selected hotbar
            /// item is a surface attachment.
            /// </summary>
            public bool IsBlockedByModeOrTool
            {
                get
                {
                    if (!_root._clientSessionAccepted)
                    {
                        return true;
                    }

                    InventorySnapshot inventory = _root.ClientInventory;
                    if (_root._networkClientAttachmentCatalog == null || inventory == null)
                    {
                        return false;
                    }

                    ItemStack selected = inventory.GetSlot(inventory.SelectedHotbarSlot);
                    return !selected.IsEmpty &&
                           _root._networkClientAttachmentCatalog.TryGet(selected.Item, out SurfaceAttachmentDefinition _);
                }
            }

            public bool HasPlacementPermission => _root.CanSubmit() && _root._clientSessionAccepted;
            /// <summary>
            /// Network placement always reports Survival.
            /// </summary>
            public WorldGameplayMode GameplayMode => WorldGameplayMode.Survival;
            public EntityId ActorId => new EntityId(_root.ClientActorId);
            public VoxelPlayEnvironment Environment => _root._environment;
            public VoxelPlayFirstPersonController Controller => _root._controller;
            public IVoxelBackend Backend => _root._backend;
            public ChunkRevisionStore ChunkRevisions => _root._chunkRevisions;
            public FrozenContentRegistry Content => _root._content;
            public FrozenItemBlockCatalog ItemBlockCatalog => _root._itemBlockCatalog;
            public FrozenVoxelShapePlacementCatalog ShapePlacementCatalog => _root._shapePlacementCatalog;
            public IReadOnlyList<VoxelPlay4Binding> VoxelBindings => _root._packBindings?.VoxelBindings;

            public InventorySnapshot ReadInventory()
            {
                return _root.ClientInventory;
            }

            public bool TryGetAddress(VoxelChunk chunk, int voxelIndex, out VoxelAddress address)
            {
                return _root.TryGetAddress(chunk, voxelIndex, out address);
            }

            /// <summary>
            /// Returns null when no controller exists, and otherwise the controller's current world
            /// position.
            /// </summary>
            public Vector3? ResolveActorPosition()
            {
                if (_root._controller == null)
                {
                    return null;
                }

                return _root._controller.transform.position;
            }

            public bool TryGetPlayerBounds(out Bounds bounds)
            {
                return _root.TryGetPlacementPlayerBounds(out bounds);
            }

            /// <summary>
            /// Returns an empty string when content is missing or the item handle is invalid.
            /// </summary>
            public string ResolveItemDisplayName(ContentHandle item, bool vietnamese)
            {
                if (_root._content == null || !item.IsValid)
                {
                    return string.Empty;
                }

                return IxdeZaItemPalette.LoadDisplayName(_root._content, _root._content.GetDeclaration(item).Key, vietnamese);
            }
        }

        /// <summary>
        /// Subscribes to replication events in the constructor and re-raises them. Dispose must be
        /// called to remove those handlers from the replication object.
        /// </summary>
        private sealed class ReplicatedCreatureInteractionSession : IIsekaiCreatureInteractionSession, IDisposable
        {
            private readonly IxdeZaCreatureInteractionReplication _replication;

            public ReplicatedCreatureInteractionSession(IxdeZaCreatureInteractionReplication replication)
            {
                _replication = replication ?? throw new ArgumentNullException(nameof(replication));
                _replication.ClientCommandCompleted += HandleCommandCompleted;
                _replication.CreatureSnapshotChanged += HandleSnapshotChanged;
            }

            public event Action<CreatureInteractionExecutionResult> CommandCompleted;
            public event Action<CreatureInteractionSnapshot> SnapshotChanged;

            public int Mana => _replication.ClientTrackedStat;

            public bool TryGetSnapshot(EntityId entityId, out CreatureInteractionSnapshot snapshot)
            {
                return _replication.TryGetClientSnapshot(entityId, out snapshot);
            }

            /// <summary>
            /// Returns false when no client actor id is assigned. True means the command was sent,
            /// not that it was accepted. The outcome arrives through CommandCompleted.
            /// </summary>
            public bool Submit(EntityId targetId, int expectedRevision, ContentKey actionKey)
            {
                if (_replication.ClientActorId == 0UL)
                {
                    return false;
                }

                _replication.Submit(targetId, expectedRevision, actionKey);
                return true;
            }

            public void Dispose()
            {
                _replication.ClientCommandCompleted -= HandleCommandCompleted;
                _replication.CreatureSnapshotChanged -= HandleSnapshotChanged;
            }

            private void HandleCommandCompleted(CreatureInteractionExecutionResult result)
            {
                CommandCompleted?.Invoke(result);
            }

            private void HandleSnapshotChanged(CreatureInteractionSnapshot snapshot)
            {
                SnapshotChanged?.Invoke(snapshot);
            }
        }

        /// <summary>
        /// Closes the launch shell and stops the client connection, then waits a frame. After that
        /// it destroys the network manager, releases runtime borrowers and shuts down Voxel Play
        /// before loading the menu scene, so nothing holds scene objects while they unload.
        /// </summary>
        private IEnumerator ReturnToInteractiveMenu()
        {
            IxdeZaLaunchShell launchShell = _launchShell;
            DetachLaunchShell();
            _launchShell = null;
            launchShell?.Close();
            if (_networkManager != null && _networkManager.ClientManager.Started)
            {
                _networkManager.ClientManager.StopConnection();
            }

            // The network manager is destroyed only on the frame after the connection stop is
            // requested.
            yield return null;

            if (_networkManager != null)
            {
                Destroy(_networkManager.gameObject);
            }

            ClearNetworkRuntimeBorrowersBeforeSceneUnload();
            VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(_environment, _controller);
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                "IxdeZa",
                UnityEngine.SceneManagement.LoadSceneMode.Single);
            // The scene load is only requested at this point, so the root destroys itself
            // explicitly rather than relying on the unload.
            Destroy(gameObject);
        }

    }
}
