/*
 * Handles surface attachments, hitscan shots and door state changes for the network composition
 * root, on both the client and the server. On the client, aiming at an owned attachment sends a
 * recover request, the selected hitscan item sends a shot with a rising sequence, and a door voxel
 * under the crosshair is captured as a target that a later call sends as a state command. Result
 * callbacks turn server outcomes into a status message and UI feedback. On the server, the
 * attachment authority reads an occupancy callback that reports whether a cell is blocked, or null
 * when world state cannot be fully checked. Creature collision proxies are kept in step with
 * creature snapshots so that check and hit resolution can use them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot : MonoBehaviour, IDroppedItemView, IHotbarView
    {
        /// <summary>
        /// Picks the nearest attachment owned by the local actor whose anchor lies ahead on the
        /// screen-centre ray, no more than 6 units away and within 0.3 units of the ray. Returns
        /// true whenever such an attachment is aimed at, even if no request goes out, so the caller
        /// treats the input as used. False means nothing was aimed at, and other interactions may
        /// handle the input.
        /// </summary>
        private bool TryRecoverAimedNetworkAttachment()
        {
            // Any missing service, disabled or unfocused input, suppressed gameplay input or
            // missing camera leaves the input to other handlers.
            if (!CanSubmit() || !_clientSessionAccepted || _networkAttachmentReplication == null ||
                _networkAttachmentPresentation == null || ClientInventory == null || _controller == null ||
                !_controller.enabled || _environment?.input == null || !_environment.input.enabled ||
                !_environment.input.focused || (_playerUi != null && _playerUi.GameplayInputSuppressed) ||
                _environment.cameraMain == null)
            {
                return false;
            }

            // Viewport point (0.5, 0.5) is the screen centre, so the ray follows the crosshair.
            var ray = _environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            var best = float.PositiveInfinity;
            var attachmentId = EntityId.Invalid;
            Vector3 anchor, offset, closest;
            float distance;
            EntityId owner;
            foreach (var attachment in _networkAttachmentReplication.ClientAttachments)
            {
                owner = attachment.Owner;
                // Skips attachments of other actors, attachments whose visual is missing or
                // inactive, and those with no anchor.
                if (owner.Value != ClientActorId
                    || _networkAttachmentPresentation.GetVisual(attachment.Id)?.activeInHierarchy != true
                    || !VoxelPlay4SurfaceAttachmentView.TryGetAnchor(attachment, out anchor))
                {
                    continue;
                }
                offset = anchor - ray.origin;
                // Projects the anchor onto the ray. An anchor 4 units ahead gives 4. Values of
                // zero or less lie behind the camera, and values at or above best are farther than
                // the current pick.
                distance = Vector3.Dot(offset, ray.direction);
                if (distance <= 0f || distance >= best || distance > 6f)
                {
                    continue;
                }
                closest = offset - ray.direction * distance;
                // 0.09 is 0.3 squared, so this compares the squared distance of the anchor from
                // the ray. An anchor 0.25 off the ray gives 0.0625 and is kept; one 0.35 off gives
                // 0.1225 and is skipped.
                if (closest.sqrMagnitude > 0.09f)
                {
                    continue;
                }
                best = distance;
                attachmentId = attachment.Id;
            }
            if (!attachmentId.IsValid)
            {
                return false;
            }
            // A second call in the same frame reports the input as used without sending a second
            // request.
            if (_networkAttachmentInputFrame == Time.frameCount)
            {
                return true;
            }
            _networkAttachmentInputFrame = Time.frameCount;

            // The ray stops 0.2 units short of the anchor, with a floor of 0.01: best 0.15 gives a
            // length of 0.01. Any hit before that point means geometry is in the way, so the input
            // is used but nothing is sent.
            if (_environment.RayCast(ray.origin, ray.direction, out _, Mathf.Max(0.01f, best - 0.2f),
                0, ColliderTypes.IgnorePlayer, _controller.crosshairHitLayerMask, false, false))
            {
                return true;
            }

            try
            {
                // Sends the client inventory revision along with the chosen attachment id.
                _networkAttachmentReplication.SubmitRecover(ClientInventory.Revision, attachmentId);
                _statusMessage = "Đã gửi yêu cầu thu hồi attachment tới server.";
            }
            catch (Exception exception)
            {
                // On failure the exception text becomes the status and rejected feedback is shown,
                // but the method still reports the input as used.
                _statusMessage = exception.Message;
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionRejected,
                    IxdeZaUiMessageSeverity.Warning);
            }
            return true;
        }

        private void HandleClientAttachmentCompleted(
            IxdeZaSurfaceAttachmentResultBroadcast result)
        {
            // Counts as accepted only when transport reports Executed and the authority reports
            // Accepted. Otherwise the server message is shown, or a generic rejection when the
            // message is empty.
            var accepted = result.TransportStatus == (byte)IxdeZaSurfaceAttachmentTransportStatus.Executed
                && result.AuthorityStatus == (int)InventoryTransactionStatus.Accepted;
            _statusMessage = accepted
                ? "Server đã chấp nhận attachment " + result.RequestId + "."
                : string.IsNullOrEmpty(result.Message)
                    ? "Server từ chối attachment " + result.RequestId + "."
                    : result.Message;
            _playerUi?.ShowInteractionFeedback(
                accepted
                    ? BuiltInLocalizationKeys.SubmissionAccepted
                    : BuiltInLocalizationKeys.SubmissionRejected,
                IxdeZaUiMessageSeverity.Warning);
        }

        /// <summary>
        /// Builds the presentation on the first call after the session is accepted, then draws the
        /// client attachments relative to the controller position each call.
        /// </summary>
        private void PresentNetworkAttachments()
        {
            if (!_clientSessionAccepted || _networkAttachmentReplication == null || _controller == null
                || _environment == null)
            {
                return;
            }
            if (_networkAttachmentPresentation == null)
            {
                _networkAttachmentPresentation = new IxdeZaSurfaceAttachmentPresentation(
                    transform, _environment, _content);
            }
            _networkAttachmentPresentation.Present(
                _networkAttachmentReplication.ClientAttachments,
                _controller.transform.position);
        }

        private void ComposeNetworkAttachmentAuthority(IEntityIdAllocator entities)
        {
            // The occupancy wraps the reservation reader, and the read view uses the occupancy
            // Read, so surface queries made by the authority see blocked cells.
            _networkAttachmentOccupancy = new VoxelPlay4AttachmentOccupancy(
                _environment, ReadNetworkAttachmentReservations);
            var surfaces = new VoxelPlay4AttachmentReadView(
                _environment, _networkAttachmentOccupancy.Read);
            // The authority uses a 16-cell grid layout. Its distance callback returns null for an
            // actor with no player, or with a player bound to a different network manager. The
            // callback given as `_ => false` returns false for every input.
            _networkAttachmentAuthority = new SurfaceAttachmentAuthority(
                _inventories, entities, IxdeZaSurfaceAttachmentCatalog.Create(_content),
                surfaces, new VoxelGridLayout(16),
                (actor, cell) =>
                {
                    var player = FindAuthoritativePlayer(actor.Value);
                    if (player == null || player.NetworkManager != _networkManager)
                    {
                        return null;
                    }
                    return IxdeZaVoxelToolUse.DistanceSquared(
                        _environment, player.transform.position, cell);
                },
                _ => false, _itemCatalog);
        }

        /// <summary>
        /// Returns true when the cell is blocked, false when it is clear, and null when server
        /// state cannot be fully accounted for. Null cases include: not ready, a pending drop
        /// spawn, projectiles in flight, player counts that disagree with connections, or a
        /// creature proxy out of step with its runtime. Blocking is collected with |= rather than
        /// returned early, so every entity is still checked and any inconsistency still yields
        /// null.
        /// </summary>
        private bool? ReadNetworkAttachmentReservations(VoxelAddress cell)
        {
            if (!IsServer || !IsReady || _networkManager == null
                || !_networkManager.IsServerStarted || _authenticator == null
                || _ownedPlayerSpawner == null || _networkAttachmentAuthority == null
                || _abilityAuthority == null || _drops == null
                || !TryNetworkAttachmentCellBounds(cell, out var cellBounds)
                || _drops.HasPreparedSpawn
                || (_abilityProjectiles != null && _abilityProjectiles.ActiveCount != 0)
                || (_networkTimedProjectileAuthority != null
                    && _networkTimedProjectileAuthority.ActiveProjectileCount != 0))
            {
                return null;
            }
            // The spawner's player count must equal the connected client count before players are
            // checked one by one.
            var clients = _networkManager.ServerManager.Clients;
            if (clients == null || _ownedPlayerSpawner.SpawnedPlayerCount != clients.Count)
            {
                return null;
            }
            // Counts spawned players of this network manager, inactive objects included. The count
            // must also equal the client count.
            var players = FindObjectsByType<IxdeZaAuthoritativePlayer>(FindObjectsInactive.Include);
            var actors = new HashSet<ulong>();
            var spawnedPlayers = 0;
            var blocked = false;
            foreach (var player in players)
            {
                if (player != null && player.NetworkManager == _networkManager && player.IsSpawned)
                {
                    spawnedPlayers++;
                }
            }
            if (spawnedPlayers != clients.Count)
            {
                return null;
            }
            foreach (var connection in clients.Values)
            {
                // Each connection must map to a nonzero actor, and no two connections may share an
                // actor.
                if (connection == null
                    || !_authenticator.TryGetActor(connection, out var actor)
                    || actor == 0
                    || !actors.Add(actor))
                {
                    return null;
                }
                var player = FindAuthoritativePlayer(actor);
                // The actor's player must be owned by this exact connection, be active, and give
                // finite bounds around its reservation centre and extent.
                if (player == null || player.NetworkManager != _networkManager
                    || player.Owner == null || player.Owner.ClientId != connection.ClientId
                    || !player.gameObject.activeInHierarchy
                    || !TryNetworkAttachmentBodyBounds(
                        player.transform, NetworkPlayerReservationCenter,
                        NetworkPlayerReservationExtent, out var playerBounds))
                {
                    return null;
                }
                blocked |= cellBounds.Intersects(playerBounds);
            }
            var creatures = _creatureAuthority?.CaptureSnapshots();
            var creaturesHandled = new HashSet<EntityId>();
            if (creatures != null)
            {
                foreach (var creature in creatures)
                {
                    // Each snapshot must be unique and have an enabled, active proxy body and a
                    // runtime actor at a finite position. The proxy must also sit within 0.01
                    // units of that runtime position.
                    if (!creaturesHandled.Add(creature.EntityId)
                        || !_creatureCollisions.TryGetValue(creature.EntityId, out var proxy)
                        || proxy == null || proxy.Body == null || !proxy.Body.enabled
                        || !proxy.gameObject.activeInHierarchy
                        || _abilityAuthority == null
                        || !_abilityAuthority.TryGetActor(creature.EntityId, out var runtime)
                        || !runtime.Position.IsFinite
                        || Vector3.Distance(proxy.transform.position,
                            new Vector3((float)runtime.Position.X, (float)runtime.Position.Y,
                                (float)runtime.Position.Z))
                            > 0.01f)
                    {
                        return null;
                    }
                    var body = proxy.Body;
                    // Uses the radius on every axis, then raises the axis chosen by body.direction
                    // to half the height. Radius 0.4, height 2 and direction 1 give an extent of
                    // (0.4, 1, 0.4).
                    var extent = Vector3.one * body.radius;
                    extent[body.direction] = Math.Max(
                        body.height * 0.5f, body.radius);
                    if (!TryNetworkAttachmentBodyBounds(
                        proxy.transform, body.center, extent, out var creatureBounds))
                    {
                        return null;
                    }
                    blocked |= cellBounds.Intersects(creatureBounds);
                }
            }
            // An active proxy with no matching snapshot is treated as out of step, so no answer is
            // given.
            foreach (var pair in _creatureCollisions)
            {
                if (!creaturesHandled.Contains(pair.Key)
                    && pair.Value != null && pair.Value.gameObject.activeInHierarchy)
                {
                    return null;
                }
            }
            // Each ability runtime actor must be unique and must be either a connected player
            // actor or a checked creature. The two loops that follow check the reverse: each
            // player actor and each checked creature must have a runtime.
            var runtimeActors = new HashSet<EntityId>();
            foreach (var runtime in _abilityAuthority.CaptureActors())
            {
                var entity = runtime.AbilityState.Actor;
                if (!runtimeActors.Add(entity)
                    || !actors.Contains(entity.Value) && !creaturesHandled.Contains(entity))
                {
                    return null;
                }
            }
            foreach (var actor in actors)
            {
                if (!runtimeActors.Contains(new EntityId(actor)))
                {
                    return null;
                }
            }
            foreach (var creature in creaturesHandled)
            {
                if (!runtimeActors.Contains(creature))
                {
                    return null;
                }
            }
            // Each drop gets a box 1 by 2 by 1 whose centre is raised 0.5, so it spans from the
            // drop cell floor to the top of the cell above.
            foreach (var drop in _drops.CaptureAll())
            {
                if (!TryNetworkAttachmentCellBounds(drop.Origin, out var dropBounds))
                {
                    return null;
                }
                dropBounds.center += Vector3.up * 0.5f;
                dropBounds.size = new Vector3(1f, 2f, 1f);
                blocked |= cellBounds.Intersects(dropBounds);
            }
            // A cell that an existing attachment already targets counts as blocked.
            foreach (var attachment in _networkAttachmentAuthority.Capture())
            {
                blocked |= attachment.Target == cell;
            }
            return blocked;
        }

        /// <summary>
        /// Reads LocalIndex as x = i % 16, z = (i / 16) % 16 and y = i / 256 inside a 16-cube
        /// chunk, then adds 0.5 for the centre. Chunk (1, 0, 0) with index 273 gives (17.5, 1.5,
        /// 1.5). Indexes outside 0 to 4095, and centres at or beyond ±32768, return false.
        /// </summary>
        private static bool TryNetworkAttachmentCellBounds(VoxelAddress cell, out Bounds bounds)
        {
            bounds = default;
            if (cell.LocalIndex < 0 || cell.LocalIndex >= 4096)
            {
                return false;
            }
            var x = cell.Chunk.X * 16d + cell.LocalIndex % 16 + .5d;
            var y = cell.Chunk.Y * 16d + cell.LocalIndex / 256 + .5d;
            var z = cell.Chunk.Z * 16d + cell.LocalIndex / 16 % 16 + .5d;
            if (Math.Abs(x) >= 32768d || Math.Abs(y) >= 32768d || Math.Abs(z) >= 32768d)
            {
                return false;
            }
            bounds = new Bounds(new Vector3((float)x, (float)y, (float)z), Vector3.one);
            return true;
        }

        /// <summary>
        /// Builds a world-space cube that holds a local box of the given centre and half extents.
        /// The radius is the extent length times the larger of two scale measures. With unit scale
        /// and extent (0.4, 1, 0.4), the length is about 1.149 and the scale factor is about 1.732,
        /// giving a half size of about 1.99.
        /// </summary>
        private static bool TryNetworkAttachmentBodyBounds(
            Transform transform, Vector3 center, Vector3 extent, out Bounds bounds)
        {
            bounds = default;
            if (!NetworkAttachmentFinite(center) || !NetworkAttachmentFinite(extent)
                || extent.x <= 0f || extent.y <= 0f || extent.z <= 0f)
            {
                return false;
            }
            // Scales near zero on any axis are rejected along with non-finite ones.
            var scale = transform.lossyScale;
            if (!NetworkAttachmentFinite(scale) || Math.Abs(scale.x) < 0.0001f
                || Math.Abs(scale.y) < 0.0001f || Math.Abs(scale.z) < 0.0001f)
            {
                return false;
            }
            var worldCenter = transform.TransformPoint(center);
            var scaleMagnitude = Mathf.Sqrt(transform.TransformVector(Vector3.right).sqrMagnitude
                + transform.TransformVector(Vector3.up).sqrMagnitude
                + transform.TransformVector(Vector3.forward).sqrMagnitude);
            var worldExtent = extent.magnitude * Math.Max(scale.magnitude, scaleMagnitude);
            if (!NetworkAttachmentFinite(worldCenter) || float.IsNaN(worldExtent)
                || float.IsInfinity(worldExtent) || worldExtent >= 32768f)
            {
                return false;
            }
            bounds = new Bounds(worldCenter, Vector3.one * (worldExtent * 2f));
            return true;
        }

        /// <summary>
        /// Fails on NaN or on any component of magnitude 32768 or more, so infinities fail as well.
        /// </summary>
        private static bool NetworkAttachmentFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
                && Math.Abs(value.x) < 32768f && Math.Abs(value.y) < 32768f
                && Math.Abs(value.z) < 32768f;
        }

        public IxdeZaHitscanReplication HitscanReplication => _hitscanReplication;

        /// <summary>
        /// Creates a proxy for each creature seen for the first time and syncs every live proxy
        /// with its runtime actor. Proxies whose creature is gone are given null rather than
        /// removed from the map here.
        /// </summary>
        private void SynchronizeNetworkCreatureCollisions()
        {
            if (_creatureAuthority == null)
            {
                return;
            }
            var live = new HashSet<EntityId>();
            foreach (var snapshot in _creatureAuthority.CaptureSnapshots())
            {
                live.Add(snapshot.EntityId);
                if (!_creatureCollisions.TryGetValue(snapshot.EntityId, out var proxy))
                {
                    proxy = IsekaiCreatureCollisionProxy.Create(
                        snapshot.CreatureKey, snapshot.EntityId, transform);
                    _creatureCollisions.Add(snapshot.EntityId, proxy);
                }
                // The proxy receives whatever value TryGetActor leaves in actor, including when
                // the lookup fails.
                _abilityAuthority.TryGetActor(snapshot.EntityId, out var actor);
                proxy.Synchronize(actor);
            }
            foreach (var pair in _creatureCollisions)
            {
                if (!live.Contains(pair.Key))
                {
                    pair.Value.Synchronize(null);
                }
            }
        }

        /// <summary>
        /// Returns null for entities that have no proxy.
        /// </summary>
        private Collider ResolveNetworkCreatureCollider(EntityId entity)
        {
            return _creatureCollisions.TryGetValue(entity, out var proxy)
                ? proxy.Body
                : null;
        }

        /// <summary>
        /// Returns Unsupported when nothing can be sent or the selected item is not a hitscan
        /// ranged item. Returns Rejected when the estimated tick is near the ulong limit, the
        /// sequence is zero, or Submit throws.
        /// </summary>
        public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedNetworkHitscan(Vector3 aim)
        {
            if (!CanSubmit() || _hitscanReplication == null || _abilityReplication == null ||
                ClientInventory == null)
            {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }

            var inventory = ClientInventory;
            var stack = inventory.GetSlot(inventory.SelectedHotbarSlot);
            if (stack.IsEmpty || !BuiltInNativeItemDefinitions.TryGetRangedItem(
                    _content.GetDeclaration(stack.Item).Key, out var ranged)
                || ranged.Kind != BuiltInNativeItemDefinitions.RangedKind.Hitscan)
            {
                return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
            }

            var server = _abilityReplication.EstimateServerTick(AbilityTicksPerSecond);
            if (server >= ulong.MaxValue - 1UL || _nextHitscanSequence == 0)
            {
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }

            // Keep the deterministic ceiling derived from the accepted server tick while
            // preserving strict per-client monotonicity across burst submissions.
            if (_nextHitscanSequence <= server)
            {
                // A sequence at or behind the estimated server tick jumps two ticks past it. With
                // server 100 and next 50, the sequence becomes 102; a next of 105 is kept.
                _nextHitscanSequence = server + 2UL;
            }

            try
            {
                // The post-increment gives each shot a distinct, rising sequence, even in a burst
                // within one tick.
                _hitscanReplication.Submit(new HitscanItemCommand(
                    new AbilityVector(aim.x, aim.y, aim.z),
                    inventory.Revision,
                    inventory.SelectedHotbarSlot,
                    _nextHitscanSequence++));
                _statusMessage = "Đã gửi phát bắn tới server.";
                return IxdeZaItemUseInput.EntityUseStatus.Accepted;
            }
            catch (Exception exception)
            {
                _statusMessage = "Không thể gửi phát bắn: " + exception.Message;
                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
            }
        }

        private void HandleClientHitscanCompleted(
            ulong request, IxdeZaHitscanResultBroadcast result)
        {
            // Counts as accepted only with transport Accepted, an authority result present and
            // shot status Accepted. The hit kind then picks an entity-damage, world-hit or miss
            // message.
            var accepted = result.TransportStatus == (byte)IxdeZaHitscanTransportStatus.Accepted
                && result.HasAuthorityResult
                && result.ShotStatus == (byte)HitscanItemStatus.Accepted;
            _statusMessage = accepted
                ? result.HitKind == (byte)HitscanHitKind.Entity
                    ? "Bắn trúng, gây " + result.ActualDamage + " sát thương."
                    : result.HitKind == (byte)HitscanHitKind.World
                        ? "Đạn trúng vật cản."
                        : "Bắn trượt."
                : "Phát bắn bị từ chối: " + result.Message;
            _playerUi?.ShowInteractionFeedback(
                accepted
                    ? BuiltInLocalizationKeys.SubmissionAccepted
                    : BuiltInLocalizationKeys.SubmissionRejected,
                IxdeZaUiMessageSeverity.Warning);
        }

        private void ComposeNetworkDoorInteractionAuthority()
        {
            // The catalog is stored in the field so the client target capture can reuse it.
            _networkDoorTransitions = IxdeZaBuiltInPalette.CreateDoorTransitionCatalog(_content);
            // The service takes the interaction range and callbacks for distance, line of sight
            // and whether the destination is allowed.
            var service = new VoxelStateInteractionService(
                _backend, _chunkRevisions, _networkDoorTransitions,
                NetworkDoorInteractionRange,
                NetworkDoorDistanceSquared,
                NetworkDoorLineOfSight,
                NetworkDoorDestinationAllowed);
            _networkDoorInteractionHandler = new VoxelStateInteractionCommandHandler(service);
        }

        /// <summary>
        /// Clears the stored target first, so a failed capture never leaves an old target to be
        /// sent. Runs only on a ready non-server instance and builds the transition catalog lazily
        /// if needed.
        /// </summary>
        private IxdeZaTargetUiSnapshot? CaptureNetworkDoorInteractionTargetSnapshot()
        {
            _networkDoorInteractionTarget = default;
            if (!IsReady || IsServer || _controller == null || _backend == null
                || _chunkRevisions == null || _content == null)
            {
                return null;
            }
            if (_networkDoorTransitions == null)
            {
                _networkDoorTransitions = IxdeZaBuiltInPalette
                    .CreateDoorTransitionCatalog(_content);
            }
            var hit = _controller.crosshairHitInfo;
            // Needs a crosshair hit in a chunk, a resolvable address, a non-empty voxel and a
            // primary action for its content.
            if (hit.chunk == null || !TryGetAddress(hit.chunk, hit.voxelIndex, out var address)
                || !_backend.TryRead(address, out var value) || value.IsEmpty
                || !_networkDoorTransitions.TryGetPrimaryAction(
                    value.Content, out var action))
            {
                return null;
            }
            // Stores the chunk revision and content seen now; the command carries them as the
            // expected values.
            _networkDoorInteractionTarget = new NetworkDoorInteractionTarget(
                address, _chunkRevisions.GetRevision(address.Chunk),
                value.Content, action);
            return new IxdeZaTargetUiSnapshot(
                BuiltInLocalizationKeys.TargetDoor,
                action == VoxelInteractionAction.Open
                    ? BuiltInLocalizationKeys.ActionOpenDoor
                    : BuiltInLocalizationKeys.ActionCloseDoor,
                true,
                IxdeZaTargetPrimaryActionKind.SetState);
        }

        private bool TryExecuteNetworkDoorInteraction()
        {
            var target = _networkDoorInteractionTarget;
            if (!target.IsValid || _voxelReplication == null || !CanSubmit())
            {
                return false;
            }
            try
            {
                _voxelReplication.Submit(new VoxelStateInteractionCommand(
                    target.Address, target.ExpectedChunkRevision,
                    target.ExpectedContent, target.Action));
                // The target is used up after a successful submit, so another request needs a
                // fresh capture.
                _networkDoorInteractionTarget = default;
                _statusMessage = target.Action == VoxelInteractionAction.Open
                    ? "Đã gửi yêu cầu mở cửa tới server."
                    : "Đã gửi yêu cầu đóng cửa tới server.";
                return true;
            }
            catch (Exception exception)
            {
                _statusMessage = "Không thể gửi tương tác cửa: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// An accepted result shows a fixed message. A rejection shows the server message, or a
        /// generic one when that message is blank.
        /// </summary>
        private void HandleClientVoxelInteractionCompleted(
            ulong requestId, WorldCommandStatus status, string message)
        {
            if (status == WorldCommandStatus.Accepted)
            {
                _statusMessage = "Server đã chấp nhận tương tác cửa.";
                _playerUi?.ShowInteractionFeedback(
                    BuiltInLocalizationKeys.SubmissionAccepted,
                    IxdeZaUiMessageSeverity.Warning);
                return;
            }
            _statusMessage = string.IsNullOrWhiteSpace(message)
                ? "Server từ chối tương tác cửa."
                : message;
            _playerUi?.ShowInteractionFeedback(
                BuiltInLocalizationKeys.SubmissionRejected,
                IxdeZaUiMessageSeverity.Warning);
        }

        /// <summary>
        /// Returns null when the actor has no player, which the service receives as an unknown
        /// distance.
        /// </summary>
        private double? NetworkDoorDistanceSquared(EntityId actor, VoxelAddress address)
        {
            var player = FindAuthoritativePlayer(actor.Value);
            if (player == null)
            {
                return null;
            }
            return IxdeZaVoxelToolUse.DistanceSquared(
                _environment, player.transform.position, address);
        }

        private bool NetworkDoorLineOfSight(EntityId actor, VoxelAddress address)
        {
            var player = FindAuthoritativePlayer(actor.Value);
            if (player == null || !TryGetNetworkDoorVoxelCenter(address, out var target))
            {
                return false;
            }
            // The sight line starts 1.4 units above the player position.
            var eye = player.transform.position + Vector3.up * 1.4f;
            // When no point before the target cell can be found, line of sight counts as clear.
            if (!TryPointBeforeCell(eye, target, out var end))
            {
                return true;
            }
            var origin = new AbilityVector(eye.x, eye.y, eye.z);
            var destination = new AbilityVector(end.x, end.y, end.z);
            using var query = new VoxelPlay4ProjectileVoxelQuery(_environment);
            // Sweeps while ignoring the target voxel itself. Sight holds only when the sweep
            // succeeds and reports no collision.
            return query.TrySweepIgnoringVoxel(
                       origin, destination, 0, address,
                       out var sweep)
                   && !sweep.Collided;
        }
    }
}
