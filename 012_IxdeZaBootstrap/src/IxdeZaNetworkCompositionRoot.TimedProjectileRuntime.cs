/*
 * Runs the server-side timed-projectile runtime of the composition root. It also decides whether a
 * door may toggle when a player stands in its voxel, and whether inventory and ability authorities
 * are built directly or through the core capture host. _ownedProjectileCaptureRequested is set by
 * PrepareOwnedProjectileCaptureProfile and picks one of two paths. In owned mode, committed
 * detonations go into _networkOwnedDetonationOutput and are read back by
 * PublishOwnedNetworkDetonations. Otherwise they are queued in _networkCommittedDetonations and
 * published when each advance pass ends. Teardown runs through
 * ClearNetworkTimedProjectileAuthority, and RequireProjectileCustodyClearedBeforeReplacement
 * refuses a new setup while any projectile field still holds state.
 */
using System;
using System.Runtime.ExceptionServices;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        /// <summary>
        /// A destination is refused when there is no transition table or the destination has no
        /// primary action. Any non-Toggle action is allowed outright. A Toggle is allowed only when
        /// the door voxel's center can be resolved and no spawned authoritative player's collider
        /// overlaps the unit cube around that center.
        /// </summary>
        private bool NetworkDoorDestinationAllowed(
            EntityId actor,
            VoxelAddress address,
            ContentHandle destination
        ) {
            if(_networkDoorTransitions is null ||
               !_networkDoorTransitions.TryGetPrimaryAction(
                destination,
                out var action
            )) return false;
            // Only toggling needs the occupancy check; every other primary action passes here.
            if(action != VoxelInteractionAction.Toggle) return true;
            // An unresolvable voxel (missing, unpopulated or out-of-range chunk slot) refuses the
            // toggle instead of skipping the occupancy test.
            if(!TryGetNetworkDoorVoxelCenter(
                address,
                out var center
            )) return false;

            // A Bounds of size one centered on the voxel center covers exactly the voxel's unit
            // cube.
            var doorVoxel = new Bounds(center, Vector3.one);
            // Inactive objects are included in the search, but the IsSpawned test below drops
            // players that are not live on the network.
            foreach(var player in FindObjectsByType<
                IxdeZaAuthoritativePlayer
            >(FindObjectsInactive.Include)) {
                if(player == null || !player.IsSpawned) continue;
                // Falls back to the first collider in the children when the root has none. A
                // player with no collider anywhere cannot block the door.
                var collider = player.GetComponent<Collider>();
                if(collider == null) {
                    collider = player.GetComponentInChildren<Collider>();
                }
                if(
                    collider != null &&
                    collider.bounds.Intersects(doorVoxel)
                ) return false;
            }
            return true;
        }

        /// <summary>
        /// Converts the chunk coordinates to a world origin by multiplying each axis by 16. For
        /// example, chunk (2, -1, 0) is looked up at (32, -16, 0). The local index is then turned
        /// into that voxel's world position.
        /// </summary>
        private bool TryGetNetworkDoorVoxelCenter(
            VoxelAddress address,
            out Vector3 center
        ) {
            // Every false return leaves center at the zero vector, so callers must check the
            // result.
            center = default;
            if(_environment == null) return false;
            var chunk = _environment.GetChunk(
                new VoxelPlay.Vector3d(
                    address.Chunk.X * 16d,
                    address.Chunk.Y * 16d,
                    address.Chunk.Z * 16d
                ),
                false
            );
            // The index is range-checked against the chunk's voxel array before GetVoxelPosition
            // is called. An unpopulated chunk also yields false.
            if(
                chunk == null ||
                !chunk.isPopulated ||
                chunk.voxels == null ||
                address.LocalIndex < 0 ||
                address.LocalIndex >= chunk.voxels.Length
            ) return false;
            center = _environment.GetVoxelPosition(
                chunk,
                address.LocalIndex
            );
            return true;
        }

        /// <summary>
        /// Slab-method test of the segment from start to center against the unit cube around
        /// center. On a hit it returns a point just before the entry face. Example: start (0,0,0)
        /// and center (5,0,0) give distance 5. On x the slab is [4.5, 5.5], so enter is 4.5 and
        /// exit is min(5, 5.5) = 5. The y and z axes have no movement and start lies inside their
        /// slabs. The point is (4.49, 0, 0).
        /// </summary>
        private static bool TryPointBeforeCell(
            Vector3 start,
            Vector3 center,
            out Vector3 point
        ) {
            // On every false path point keeps the cell center.
            point = center;
            var direction = center - start;
            var distance = direction.magnitude;
            // Coincident points have no direction, so no entry point exists.
            if(distance <= 0.0001f) return false;
            direction /= distance;

            // Measure the actual unit cube rather than its hash-point center.
            // Properly fractional voxel positions then block exactly once.
            var min = center - Vector3.one * 0.5f;
            var max = center + Vector3.one * 0.5f;
            var enter = 0f;
            // Capping exit at distance limits the test to the segment that ends at the center, not
            // an infinite ray.
            var exit = distance;
            for(var axis = 0; axis < 3; axis++) {
                var origin = start[axis];
                var move = direction[axis];
                // For an axis with no movement, the segment can touch the cube only if start
                // already lies inside that axis's slab.
                if(Mathf.Abs(move) < 0.000001f) {
                    if(origin < min[axis] || origin > max[axis]) return false;
                    continue;
                }
                // Parametric distances along the segment where it crosses the two planes of this
                // axis.
                var first = (min[axis] - origin) / move;
                var second = (max[axis] - origin) / move;
                // A negative move reverses which plane is reached first, so the pair is ordered
                // before narrowing.
                if(first > second) {
                    var swap = first;
                    first = second;
                    second = swap;
                }
                // The entry is the latest entry over all axes and the exit is the earliest exit.
                // If they cross, the segment misses the cube.
                enter = Mathf.Max(enter, first);
                exit = Mathf.Min(exit, second);
                if(enter > exit) return false;
            }
            // A non-positive entry means the ray does not pass through the
            // cell's interior before reaching it.
            if(enter <= 0f) return false;
            // Backs off 0.01 units from the entry face. The Max with zero keeps the point from
            // landing behind start when enter is under 0.01.
            point = start + direction * Mathf.Max(0f, enter - 0.01f);
            return true;
        }

        /// <summary>
        /// An explicitly selected profile wins. With none selected, the result is OwnedV1 when
        /// owned capture was requested and None otherwise.
        /// </summary>
        private CoreCaptureProfile EffectiveCaptureProfile
        {
            get { return _coreCaptureProfile == CoreCaptureProfile.None
                ? (_ownedProjectileCaptureRequested
                    ? CoreCaptureProfile.OwnedV1
                    : CoreCaptureProfile.None)
                : _coreCaptureProfile; }
        }

        /// <summary>
        /// Selects the capture profile from the process command-line arguments and throws if
        /// selection fails. When a profile was selected, it also initializes _coreCaptureContext.
        /// It must run before CreateInventoryStore and CreateAbilityAuthority, which read the flag
        /// and the context it sets.
        /// </summary>
        private void PrepareOwnedProjectileCaptureProfile()
        {
            var selection = IxdeZaCoreCaptureHost.TrySelectProfile(
                System.Environment.GetCommandLineArgs(),
                out _coreCaptureProfile
            );
            if(selection != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Invalid owned projectile capture selector."
                );
            }
            // The request flag is derived only from whether the selected profile is None.
            _ownedProjectileCaptureRequested =
                _coreCaptureProfile != CoreCaptureProfile.None;
            // Resets the stored projectile cleanup acknowledgement before a new run.
            _networkProjectileCleanupAck = default;
            if(_ownedProjectileCaptureRequested) {
                var initialization =
                    IxdeZaCoreCaptureHost.TryInitializeProfile(
                        _coreCaptureProfile,
                        out _coreCaptureContext
                    );
                // A selected profile that cannot be initialized is a hard failure, not a silent
                // fallback to the uncaptured path.
                if(initialization != CoreMemoryStatus.Ok) {
                    throw new InvalidOperationException(
                        "Owned projectile capture profile is unavailable."
                    );
                }
            }
        }

        /// <summary>
        /// Without owned capture, this returns a plain InventoryStore. With it, EngineDomainV2 uses
        /// the profile-specific factory and the initialized context, and every other profile uses
        /// the generic capture factory. Any non-Ok status throws with the status in the message.
        /// </summary>
        private InventoryStore CreateInventoryStore()
        {
            if(!_ownedProjectileCaptureRequested) return new InventoryStore();
            var profile = EffectiveCaptureProfile;
            CoreMemoryStatus status;
            InventoryStore inventory;
            status = profile == CoreCaptureProfile.EngineDomainV2
                ? IxdeZaCoreCaptureHost.TryCreateProfileInventoryStore(
                    profile,
                    in _coreCaptureContext,
                    out inventory
                )
                : IxdeZaCoreCaptureHost.TryCreateInventoryStore(out inventory);
            if(status != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Owned Inventory constructor controls are unavailable: "
                    + status
                );
            }
            return inventory;
        }

        /// <summary>
        /// Follows the same split as CreateInventoryStore. The optional world query and formula
        /// authority are passed unchanged to whichever constructor or factory is used.
        /// </summary>
        private AbilityAuthority CreateAbilityAuthority(
            IAbilityWorldQuery worldQuery = null,
            AbilityFormulaAuthority formulas = null
        )
        {
            if(!_ownedProjectileCaptureRequested) {
                return new AbilityAuthority(_activePack, worldQuery, formulas);
            }
            var profile = EffectiveCaptureProfile;
            CoreMemoryStatus status;
            AbilityAuthority authority;
            status = profile == CoreCaptureProfile.EngineDomainV2
                ? IxdeZaCoreCaptureHost.TryCreateProfileAbilityAuthority(
                    profile,
                    in _coreCaptureContext,
                    _activePack,
                    worldQuery,
                    formulas,
                    out authority
                )
                : IxdeZaCoreCaptureHost.TryCreateAbilityAuthority(
                    _activePack,
                    worldQuery,
                    formulas,
                    out authority
                );
            if(status != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Owned Authority constructor controls are unavailable: "
                    + status
                );
            }
            return authority;
        }

        /// <summary>
        /// Exposes the replication component that carries throw commands, detonation events and
        /// observer snapshots.
        /// </summary>
        public IxdeZaTimedProjectileReplication TimedProjectileReplication {
            get => _timedProjectileReplication;
        }

        /// <summary>
        /// Submits a throw of the selected timed-projectile item to the server.
        /// </summary>
        public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedNetworkTimedProjectile(Vector3 aim) {
            // Unsupported covers a client that cannot submit, missing replication and a missing
            // client inventory. Nothing is sent in these cases.
            if(
                !CanSubmit() ||
                _timedProjectileReplication == null ||
                ClientInventory is null
            ) {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }
            var inventory = ClientInventory;
            var selectedIndex = inventory.SelectedHotbarSlot;
            var selected = inventory.GetSlot(
                selectedIndex
            );
            // An empty selected slot has no item to throw.
            if(selected.IsEmpty) {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }
            // The item's content key must map to a built-in ranged item of the Timed kind. Other
            // ranged kinds and non-ranged items are reported as Unsupported rather than Rejected.
            if(
                !BuiltInNativeItemDefinitions.TryGetRangedItem(
                    _content.GetDeclaration(selected.Item).Key,
                    out var ranged
                ) ||
                ranged.Kind != BuiltInNativeItemDefinitions.RangedKind.Timed
            ) {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }
            // A sequence counter at zero refuses submission instead of sending a zero sequence.
            if(_nextTimedProjectileSequence == 0) {
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
            try {
                // The post-increment runs while the command is built, before Submit is called. A
                // Submit that throws therefore still consumes that sequence number.
                _timedProjectileReplication.Submit(
                    new TimedProjectileItemCommand(
                        new AbilityVector(aim.x, aim.y, aim.z),
                        inventory.Revision,
                        selectedIndex,
                        _nextTimedProjectileSequence++
                    )
                );
                // Sets the status message shown after a successful send.
                _statusMessage =
                    "Đã gửi lệnh ném tới server.";
                return IxdeZaItemUseInput.EntityUseStatus.Accepted;
            } catch(Exception exception) {
                // On failure, the status message carries the exception text and the throw is
                // reported as Rejected.
                _statusMessage =
                    "Không thể gửi lệnh ném: " + exception.Message;
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
        }

        /// <summary>
        /// Throws while any projectile custody remains. That covers the authority, handler, world
        /// query, readiness or presentation, an assigned detonation output, I/O that is valid but
        /// not retired, owned use-history, or detonations still queued. Call it before installing
        /// replacements.
        /// </summary>
        private void RequireProjectileCustodyClearedBeforeReplacement() {
            if(
                _networkTimedProjectileAuthority is not null ||
                _networkTimedProjectileHandler is not null ||
                _networkTimedProjectileWorldQuery is not null ||
                _networkTimedProjectileReadiness is not null ||
                _networkTimedProjectilePresentation is not null ||
                _networkOwnedDetonationOutput.IsAssigned ||
                (_networkOwnedProjectileIO.IsValid &&
                    !_networkOwnedProjectileIO.IsRetired) ||
                _networkOwnedUseHistoryRootOwned ||
                _networkCommittedDetonations.Count > 0
            ) {
                throw new InvalidOperationException(
                    "Projectile custody must be explicitly cleared " +
                    "before replacement."
                );
            }
        }

        /// <summary>
        /// Prefers the melee source collider and falls back to the creature collider. The result is
        /// null when neither resolves.
        /// </summary>
        private Collider ResolveNetworkTimedProjectileBody(EntityId actor) {
            var collider = ResolveNetworkMeleeSourceCollider(actor);
            return collider != null
                ? collider
                : ResolveNetworkCreatureCollider(actor);
        }

        /// <summary>
        /// Runs once per tick with the given tick value. In owned mode it first finishes pending
        /// output cleanup and flushes detonations. It then advances at most a budgeted number of
        /// projectiles, starting from a persistent cursor, and publishes the results.
        /// </summary>
        private void AdvanceNetworkTimedProjectileRuntime(ulong tick) {
            if(_ownedProjectileCaptureRequested) {
                CompletePendingNetworkDetonationOutputCleanup();
                // Detonations are flushed only while the world query can request chunks.
                if(_networkTimedProjectileWorldQuery?.CanRequestChunks == true) {
                    PublishOwnedNetworkDetonations();
                }
            }
            // Without an authority, world query and readiness there is nothing to advance.
            if(
                _networkTimedProjectileAuthority is null ||
                _networkTimedProjectileWorldQuery is null ||
                _networkTimedProjectileReadiness is null
            ) {
                return;
            }
            // Captures the authority so later checks can detect whether the field was replaced or
            // cleared during the pass.
            var authority = _networkTimedProjectileAuthority;
            var session = default(IxdeZaProjectileCaptureSession);
            var beginStatus = IxdeZaProjectileCaptureSession.TryBegin(
                EffectiveCaptureProfile,
                in _coreCaptureContext,
                in _networkOwnedProjectileIO,
                authority,
                out session,
                false
            );
            // A session that cannot begin skips this tick entirely and leaves the cursor
            // untouched.
            if(beginStatus != CoreMemoryStatus.Ok) return;
            using(session) {
                // In owned mode the session must belong to this authority and the current content,
                // and must hold at least one row.
                if(
                    _ownedProjectileCaptureRequested &&
                    (
                        !session.IsFor(authority, _content) ||
                        session.TryGetCount(out var sessionCount) != CoreMemoryStatus.Ok ||
                        sessionCount == 0
                    )
                ) return;
                if(session.TryGetCount(out var count) != CoreMemoryStatus.Ok) return;
                if(count == 0) return;

                // Rows are stable-identity ordered. Scan to the first row at
                // or after the cursor so this remains fair across reorder or
                // partial transfer failure without copying every projectile.
                var start = 0;
                for(; start < count; start++) {
                    if(
                        session.TryRead(
                            start,
                            out var row
                        ) != CoreMemoryStatus.Ok
                    ) return;
                    // The loop stops at the first row whose identity is at or past the cursor.
                    if(row.InstanceId >= _networkTimedProjectileScheduleCursor) {
                        break;
                    }
                }
                // If every identity is below the cursor, the scan wraps to the first row. Example:
                // with identities 3, 7 and 9, cursor 8 starts at index 2 (identity 9), and cursor
                // 10 starts at index 0.
                if(start >= count) start = 0;
                // At most the per-frame budget is advanced, never more than the row count. Rows
                // are visited modulo count. Example: count 5, budget 3 and start 4 visit indices
                // 4, 0 and 1.
                var advanced = Math.Min(
                    NetworkTimedProjectileAdvanceBudgetPerFrame,
                    count
                );
                // The new cursor is kept in a local and stored only after the whole pass passes
                // its final check.
                var cursor = _networkTimedProjectileScheduleCursor;
                var committedDetonation = false;
                // If no world-query batch can be opened, the tick ends without advancing any
                // projectile.
                if(
                    !_networkTimedProjectileWorldQuery.TryBeginBatch(
                        out var batch
                    )
                ) return;
                // The failed flag lets the finally block tell a propagating exception from a
                // normal exit.
                var failed = false;
                try {
                    for(var offset = 0; offset < advanced; offset++) {
                        // Checked before each row. The pass ends if the authority field no longer
                        // refers to the captured authority or the session no longer matches it.
                        if(
                            _ownedProjectileCaptureRequested &&
                            (
                                !ReferenceEquals(
                                    authority,
                                    _networkTimedProjectileAuthority
                                ) ||
                                !session.IsFor(authority, _content)
                            )
                        ) return;
                        if(
                            session.TryRead(
                                (start + offset) % count,
                                out var row
                            ) != CoreMemoryStatus.Ok
                        ) return;
                        // In plain mode the writer stays at its default value and is never opened.
                        var detonationWriter = default(ProjectileDetonationWriter);
                        // Failing to open a writer uses break, not return. The finally block still
                        // publishes, and the cursor advanced so far is still stored.
                        if(
                            _ownedProjectileCaptureRequested &&
                            session.TryBeginDetonationWrite(
                                in _networkOwnedDetonationOutput,
                                authority,
                                _content,
                                out detonationWriter
                            ) != CoreMemoryStatus.Ok
                        ) break;
                        using(detonationWriter) {
                            // Owned mode advances with the captured authority. Plain mode reads
                            // the field again.
                            var decision = session.Advance(
                                _ownedProjectileCaptureRequested
                                    ? authority
                                    : _networkTimedProjectileAuthority,
                                row.InstanceId,
                                tick,
                                _networkTimedProjectileWorldQuery
                            );
                            // Only an Ok decision that carries a detonation counts as committed.
                            if(
                                decision.Status == TimedProjectileItemStatus.Ok &&
                                decision.Detonation is not null
                            ) {
                                committedDetonation = true;
                                var projection = TimedProjectileDetonationProjection
                                    .FromCommitted(decision.Detonation);
                                if(_ownedProjectileCaptureRequested) {
                                    // In owned mode the projection goes into the owned output. A
                                    // failed publish throws, which sends the finally block down
                                    // its guarded path.
                                    if(
                                        detonationWriter.TryPublish(
                                            ref projection
                                        ) != CoreMemoryStatus.Ok
                                    ) {
                                        throw new InvalidOperationException(
                                            "Committed projectile output " +
                                            "remains pending."
                                        );
                                    }
                                } else {
                                    // In plain mode the projection is queued and published in the
                                    // finally block.
                                    _networkCommittedDetonations.Add(projection);
                                }
                            }
                            // The same identity check is repeated after each advance, before the
                            // cursor moves past this row.
                            if(
                                _ownedProjectileCaptureRequested &&
                                (
                                    !ReferenceEquals(
                                        authority,
                                        _networkTimedProjectileAuthority
                                    ) ||
                                    !session.IsFor(authority, _content)
                                )
                            ) return;
                            // PreconditionFailed records a missing chunk for readiness to request
                            // later.
                            if(decision.Status == TimedProjectileItemStatus.PreconditionFailed) {
                                _networkTimedProjectileReadiness.CaptureMissingChunk();
                            }
                            // The cursor moves just past this row. At ulong.MaxValue it wraps to
                            // 1, so zero is never used. Example: row identity 41 sets the cursor
                            // to 42.
                            cursor = row.InstanceId == ulong.MaxValue
                                ? 1
                                : row.InstanceId + 1;
                        }
                    }
                } catch {
                    failed = true;
                    throw;
                } finally {
                    // The batch is disposed before any publication.
                    batch.Dispose();
                    if(_ownedProjectileCaptureRequested) {
                        // After a clean pass, cleanup and publication errors propagate normally.
                        if(!failed) {
                            CompletePendingNetworkDetonationOutputCleanup();
                            PublishOwnedNetworkDetonations();
                        } else {
                            // When the pass is already failing, cleanup and publication errors are
                            // only logged, so the original exception keeps propagating.
                            try {
                                CompletePendingNetworkDetonationOutputCleanup();
                                PublishOwnedNetworkDetonations();
                            } catch(Exception cleanupOrPublicationFailure) {
                                try {
                                    Debug.LogException(
                                        cleanupOrPublicationFailure,
                                        this
                                    );
                                } catch {
                                    // Preserve the source or cleanup failure.
                                }
                            }
                        }
                    } else {
                        // Each queued detonation is published with its item key. A failure is
                        // logged as a warning and does not stop the others.
                        foreach(var projection in _networkCommittedDetonations) {
                            try {
                                _timedProjectileReplication?.PublishDetonationProjection(
                                    projection,
                                    _content.GetDeclaration(projection.Item).Key
                                );
                            } catch(Exception exception) {
                                Debug.LogWarning(
                                    "Projectile event publication failed " +
                                    "after commit: " + exception.Message,
                                    this
                                );
                            }
                        }
                        // Clearing the queue keeps a detonation from being published a second time
                        // on a later tick.
                        _networkCommittedDetonations.Clear();
                    }
                }
                // Cleanup in the finally block can call ClearNetworkTimedProjectileAuthority,
                // which nulls the authority field. In that case this check returns before the
                // cursor is stored.
                if(
                    _ownedProjectileCaptureRequested &&
                    (
                        !ReferenceEquals(
                            authority,
                            _networkTimedProjectileAuthority
                        ) ||
                        !session.IsFor(authority, _content)
                    )
                ) return;
                // Storing the cursor lets the next tick resume after the last row advanced.
                _networkTimedProjectileScheduleCursor = cursor;
                _networkTimedProjectileReadiness.RequestCapturedChunks();
                // Ability state is republished only when a detonation was committed. The observer
                // snapshot is published after every pass that reaches this point.
                if(committedDetonation) {
                    _abilityReplication?.PublishServerStateChanges();
                }
                _timedProjectileReplication?.PublishObserverSnapshot();
            }
        }

        /// <summary>
        /// Opens a capture session, passing true where the advance path passes false, and copies
        /// every row into a wire record. The item key comes from the content declaration. Any
        /// begin, check or read failure returns false with a default snapshot.
        /// </summary>
        private bool TryCaptureNetworkTimedProjectileObserverSnapshot(
            out IxdeZaTimedProjectileObserverSnapshotBroadcast snapshot
        ) {
            snapshot = default;
            var authority = _networkTimedProjectileAuthority;
            var beginStatus = IxdeZaProjectileCaptureSession.TryBegin(
                EffectiveCaptureProfile,
                in _coreCaptureContext,
                in _networkOwnedProjectileIO,
                authority,
                out var session,
                true
            );
            if(beginStatus != CoreMemoryStatus.Ok) return false;
            using(session) {
                // Unlike the advance path, the session-ownership check here applies in both modes.
                if(
                    !session.IsFor(authority, _content) ||
                    session.TryGetCount(out var count) != CoreMemoryStatus.Ok
                ) return false;
                // A count of zero yields an empty projectile array, and the snapshot is still
                // produced if the later check passes.
                var rows = new IxdeZaTimedProjectileObserverWire[count];
                for(var index = 0; index < count; index++) {
                    if(session.TryRead(index, out var row) != CoreMemoryStatus.Ok) {
                        return false;
                    }
                    rows[index] = new IxdeZaTimedProjectileObserverWire {
                        InstanceId = row.InstanceId,
                        OwnerId = row.Owner.Value,
                        ItemKey = _content.GetDeclaration(row.Item).Key.Value,
                        PositionX = row.Position.X,
                        PositionY = row.Position.Y,
                        PositionZ = row.Position.Z,
                        VelocityX = row.Velocity.X,
                        VelocityY = row.Velocity.Y,
                        VelocityZ = row.Velocity.Z,
                        SpawnedAt = row.SpawnedAt,
                        DetonatesAt = row.DetonatesAt,
                        AdvancedThrough = row.AdvancedThrough,
                        IsStopped = row.IsStopped
                    };
                }
                // In owned mode the snapshot is discarded if the authority was replaced or the
                // session stopped matching while rows were copied.
                if(
                    _ownedProjectileCaptureRequested &&
                    (
                        !ReferenceEquals(
                            authority,
                            _networkTimedProjectileAuthority
                        ) ||
                        !session.IsFor(authority, _content)
                    )
                ) return false;
                // Returns the current revision, then increments the field. If the increment wraps
                // to zero the field is set to 1, so zero is never handed out.
                var revision = _networkTimedProjectileObserverRevision++;
                if(_networkTimedProjectileObserverRevision == 0) {
                    _networkTimedProjectileObserverRevision = 1;
                }
                // LastDetonationEventId is zero when there is no replication component.
                snapshot = new IxdeZaTimedProjectileObserverSnapshotBroadcast {
                    Revision = revision,
                    Projectiles = rows,
                    LastDetonationEventId =
                        _timedProjectileReplication?.ServerDetonationEventId ?? 0
                };
                return true;
            }
        }

        /// <summary>
        /// Removes the completion handler before initializing and adds it back afterwards, so
        /// repeated calls leave exactly one subscription.
        /// </summary>
        private void InitializeNetworkTimedProjectileServer() {
            _timedProjectileReplication.ServerCommandCompleted -=
                HandleServerTimedProjectileCompleted;
            _timedProjectileReplication.InitializeServerWithCaptureAdmission(
                _networkTimedProjectileHandler,
                _authenticator,
                PrepareNetworkMeleeActor,
                () => CurrentAbilityTick,
                tick => {
                    // On each server tick, ability replication advances first and then the world
                    // query's missing-chunk marker is cleared.
                    _abilityReplication.AdvanceServer(tick);
                    _networkTimedProjectileWorldQuery?.ClearMissingChunk();
                },
                _abilityReplication.PublishServerStateChanges,
                TryCaptureNetworkTimedProjectileObserverSnapshot
            );
            _timedProjectileReplication.ServerCommandCompleted +=
                HandleServerTimedProjectileCompleted;
        }

        /// <summary>
        /// A launch that failed its precondition asks readiness to request the missing chunk. A
        /// null decision or launch does nothing.
        /// </summary>
        private void HandleServerTimedProjectileCompleted(
            EntityId actor,
            TimedProjectileCommandDecision decision
        ) {
            if(decision?.Launch?.Status ==
                TimedProjectileItemStatus.PreconditionFailed) {
                _networkTimedProjectileReadiness
                    ?.TryRequestMissingChunk();
            }
        }

        /// <summary>
        /// Closes the server and client receiver, then retires the authority. A missing authority
        /// counts as Ok. A wrong-thread retirement throws before anything else is released.
        /// Replication must then report fully retired, and the detonation output is closed. Owned
        /// mode hands the rest to ClearOwnedNetworkTimedProjectileAuthority.
        /// </summary>
        private void ClearNetworkTimedProjectileAuthority()
        {
            if(_timedProjectileReplication is not null) {
                _timedProjectileReplication.CloseServer();
                _timedProjectileReplication.CloseClientReceiver();
            }
            var rawRetirement = _networkTimedProjectileAuthority?.TryRetire()
                ?? CoreMemoryStatus.Ok;
            if(rawRetirement == CoreMemoryStatus.WrongThread) {
                // Raw ownership may belong only to its affinity thread.
                throw new InvalidOperationException(
                    "Raw projectile retirement belongs to its owner thread."
                );
            }
            if(
                _timedProjectileReplication is not null &&
                !_timedProjectileReplication.IsFullyRetired
            ) {
                throw new InvalidOperationException(
                    "Projectile server and receiver borrowers must drain " +
                    "before Root clears or replaces them."
                );
            }
            CloseOwnedNetworkDetonationOutput();
            if(_ownedProjectileCaptureRequested) {
                ClearOwnedNetworkTimedProjectileAuthority(rawRetirement);
                return;
            }
            // In plain mode, any retirement status other than Ok stops teardown before the fields
            // are reset.
            if(rawRetirement != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Raw projectile borrower retirement remains pending."
                );
            }

            if(_timedProjectileReplication != null) {
                _timedProjectileReplication.ServerCommandCompleted -=
                    HandleServerTimedProjectileCompleted;
            }
            // Presentation is disposed before its IsRetired is read. When no presentation exists
            // the comparison yields true, so the acknowledgement records it as retired.
            _networkTimedProjectilePresentation?.Dispose();
            var presentationRetired =
                _networkTimedProjectilePresentation?.IsRetired != false;
            _networkTimedProjectilePresentation = null;
            RecordNetworkProjectileCleanupAck(presentationRetired);
            _networkCommittedDetonations.Clear();
            _networkTimedProjectileAuthority = null;
            _networkTimedProjectileHandler = null;
            _networkTimedProjectileReadiness = null;
            // Cursor and revision return to 1, matching the zero-skipping rules in the advance and
            // snapshot paths.
            _networkTimedProjectileScheduleCursor = 1;
            _networkTimedProjectileObserverRevision = 1;
            _networkTimedProjectileWorldQuery?.Dispose();
            _networkTimedProjectileWorldQuery = null;
        }

        /// <summary>
        /// Releases owned custody in a fixed order: output, use-history, I/O, producer
        /// invalidation, and the raw retirement check. Any of these still pending throws before
        /// fields are reset. Afterwards, presentation and world-query failures are collected so
        /// that every field is still reset.
        /// </summary>
        private void ClearOwnedNetworkTimedProjectileAuthority(
            CoreMemoryStatus rawRetirement
        ) {
            CloseOwnedNetworkDetonationOutput();
            if(
                _networkOwnedUseHistoryRootOwned &&
                _networkTimedProjectileAuthority is not null
            ) {
                // Retiring use-history first allows the authority to be retired again. That new
                // result replaces the status passed in. Uninitialized history counts as already
                // retired.
                var historyRetirement =
                    _networkTimedProjectileAuthority
                        .TryRetireOwnedUseHistory();
                if(
                    historyRetirement == CoreMemoryStatus.Ok ||
                    historyRetirement == CoreMemoryStatus.Uninitialized
                ) {
                    _networkOwnedUseHistoryRootOwned = false;
                    rawRetirement =
                        _networkTimedProjectileAuthority.TryRetire();
                } else {
                    throw new InvalidOperationException(
                        "Network owned projectile use-history retirement " +
                        "remains pending."
                    );
                }
            }
            if(_networkOwnedProjectileIO.IsValid) {
                // I/O must retire with Ok before the handle is reset to default.
                var ioRetirement = _networkOwnedProjectileIO.TryRetire();
                if(ioRetirement != CoreMemoryStatus.Ok) {
                    throw new InvalidOperationException(
                        "Network owned projectile I/O retirement remains " +
                        "pending: " + ioRetirement
                    );
                }
                _networkOwnedProjectileIO = default;
            }
            // The producer must be invalidated (cleanupInvalidated) and its credit must retire
            // with Ok. Otherwise teardown stops here.
            var creditRetirement =
                IxdeZaCoreCaptureHost.InvalidateProfileProducer(
                    EffectiveCaptureProfile,
                    in _coreCaptureContext,
                    _networkTimedProjectileAuthority,
                    out var cleanupInvalidated
                );
            if(!cleanupInvalidated) {
                throw new InvalidOperationException(
                    "Owned projectile capture invalidation must complete " +
                    "before teardown."
                );
            }
            if(creditRetirement != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Owned projectile capture credit retirement remains " +
                    "pending."
                );
            }
            if(rawRetirement != CoreMemoryStatus.Ok) {
                throw new InvalidOperationException(
                    "Raw projectile borrower retirement remains pending."
                );
            }

            // Holds the first cleanup exception so that the fields below are reset before it is
            // rethrown.
            ExceptionDispatchInfo cleanupFailure = null;
            try {
                if(_timedProjectileReplication != null) {
                    _timedProjectileReplication.ServerCommandCompleted -=
                        HandleServerTimedProjectileCompleted;
                }
                _networkTimedProjectilePresentation?.Dispose();
                var presentationRetired =
                    _networkTimedProjectilePresentation?.IsRetired != false;
                _networkTimedProjectilePresentation = null;
                RecordNetworkProjectileCleanupAck(presentationRetired);
            } catch(Exception exception) {
                // The first failure is captured and any later one is only logged.
                if(cleanupFailure is null) {
                    cleanupFailure = ExceptionDispatchInfo.Capture(exception);
                } else {
                    Debug.LogException(exception, this);
                }
            } finally {
                // Runs whether or not presentation cleanup threw, so no stale authority, handler
                // or readiness survives a failed teardown.
                _networkCommittedDetonations.Clear();
                _networkTimedProjectileAuthority = null;
                _networkTimedProjectileHandler = null;
                _networkTimedProjectileReadiness = null;
                _networkTimedProjectileScheduleCursor = 1;
                _networkTimedProjectileObserverRevision = 1;
                try {
                    _networkTimedProjectileWorldQuery?.Dispose();
                    _networkTimedProjectileWorldQuery = null;
                } catch(Exception exception) {
                    if(cleanupFailure is null) {
                        cleanupFailure = ExceptionDispatchInfo.Capture(exception);
                    } else {
                        Debug.LogException(exception, this);
                    }
                }
            }
            // ExceptionDispatchInfo.Throw rethrows the captured failure with its original stack
            // trace.
            cleanupFailure?.Throw();
        }

        /// <summary>
        /// Does nothing when no output is assigned. Ok and Uninitialized count as closed. Any other
        /// status throws before the field is reset to its default value.
        /// </summary>
        private void CloseOwnedNetworkDetonationOutput() {
            if(!_networkOwnedDetonationOutput.IsAssigned) return;
            var status = _networkOwnedDetonationOutput.TryClose();
            if(
                status != CoreMemoryStatus.Ok &&
                status != CoreMemoryStatus.Uninitialized
            ) {
                throw new InvalidOperationException(
                    "Owned projectile output retirement remains pending."
                );
            }
            _networkOwnedDetonationOutput =
                default(ProjectileDetonationOutput);
        }

        /// <summary>
        /// Returns while the output reports Ok with nothing outstanding. Outstanding holds or an
        /// Uninitialized state trigger full teardown through ClearNetworkTimedProjectileAuthority.
        /// Any other status throws.
        /// </summary>
        private void CompletePendingNetworkDetonationOutputCleanup() {
            if(!_networkOwnedDetonationOutput.IsAssigned) return;
            var stateStatus =
                _networkOwnedDetonationOutput.TryGetState(
                    out _,
                    out var holdsOutstanding
                );
            if(
                stateStatus == CoreMemoryStatus.Ok &&
                !holdsOutstanding
            ) return;
            var status = stateStatus;
            if(
                status == CoreMemoryStatus.Ok ||
                status == CoreMemoryStatus.Uninitialized
            ) {
                ClearNetworkTimedProjectileAuthority();
                return;
            }
            throw new InvalidOperationException(
                "Owned projectile output owner is unavailable."
            );
        }

        /// <summary>
        /// Runs pending cleanup first, because it may tear down the output. It then reads only when
        /// an output is assigned, chunks can be requested and at least one detonation is queued.
        /// </summary>
        private void PublishOwnedNetworkDetonations() {
            CompletePendingNetworkDetonationOutputCleanup();
            if(
                !_networkOwnedDetonationOutput.IsAssigned ||
                _networkTimedProjectileWorldQuery?.CanRequestChunks != true
            ) return;
            if(
                _networkOwnedDetonationOutput.TryGetState(
                    out var outputCount,
                    out _
                ) != CoreMemoryStatus.Ok ||
                outputCount == 0
            ) return;
            if(
                _networkOwnedDetonationOutput.TryBeginRead(
                    _content,
                    out var reader
                ) != CoreMemoryStatus.Ok
            ) return;
            var readerFailed = false;
            try {
                // Takes projections until a take fails or reports nothing found. Each one is
                // published with its item key, and a publication failure is logged as a warning
                // without stopping the loop.
                while(
                    reader.TryTake(
                        out var found,
                        out var projection
                    ) == CoreMemoryStatus.Ok &&
                    found
                ) {
                    try {
                        _timedProjectileReplication?.PublishDetonationProjection(
                            projection,
                            _content.GetDeclaration(projection.Item).Key
                        );
                    } catch(Exception exception) {
                        Debug.LogWarning(
                            "Projectile event publication failed after " +
                            "commit: " + exception.Message,
                            this
                        );
                    }
                }
            } catch {
                // The readerFailed flag lets the finally block log cleanup errors instead of
                // replacing the reader's exception.
                readerFailed = true;
                throw;
            } finally {
                // The reader is disposed before the follow-up cleanup check runs.
                reader.Dispose();
                if(!readerFailed) {
                    CompletePendingNetworkDetonationOutputCleanup();
                } else {
                    try {
                        CompletePendingNetworkDetonationOutputCleanup();
                    } catch(Exception cleanupFailure) {
                        try {
                            Debug.LogException(cleanupFailure, this);
                        } catch {
                            // The reader failure is already propagating.
                        }
                    }
                }
            }
        }
    }
}
