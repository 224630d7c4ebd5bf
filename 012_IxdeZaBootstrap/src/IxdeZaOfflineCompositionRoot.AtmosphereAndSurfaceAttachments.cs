/*
 * Runs the offline world's weather and its surface attachments (placed objects that sit on voxel
 * faces). It also finds who summons the player near the king or throne, and exposes avatar
 * properties. ServiceAtmosphere drives the atmosphere, a shelter probe, the weather audio and a
 * rain object that it creates lazily. Placement, recovery, sweeping and presentation of
 * attachments each run inside a template-root scene-mutation guard. Their Core bodies submit
 * requests to the attachment authority, using the last checkpointed sequence plus one. The
 * authority's occupancy reads call back into ReadAttachmentReservations, which answers free,
 * occupied or unknown (null) for one cell.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Entities;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Finds a summoner within 120 units of here, by Flat distance. The first king figure in
        /// _figures wins, then the summoning hall's king seat, then the demon hall's throne. Each
        /// seat is the recorded site anchor plus the seat's offset from the blueprint's arrival
        /// anchor, raised one unit. For example, arrival (0,0,0) and king (5,2,-3) put the caller
        /// at hallAt + (5,3,-3).
        /// </summary>
        private bool TryFindSummoningCaller(Vector3 here, out Vector3 caller, out string who)
        {
            // Outputs are reset first so a false return leaves default position and null name.
            caller = default;
            who = null;

            foreach (var figure in _figures)
            {
                // Null entries and figures other than the king are skipped; only a king within 120
                // units qualifies.
                if (figure == null || figure.Placement.Character != IsekaiFigures.King || Flat(figure.transform.position - here) > 120f)
                    continue;
                caller = figure.transform.position;
                who = "king";
                return true;
            }

            // The summoning hall's king seat, taken from the recorded site anchor.
            ContentKey dimension = ActiveDimension;
            var hall = IsekaiStructureBlueprints.SummoningHall;
            // Every condition must hold: the site was recorded in the active dimension, it is
            // close enough, and both blueprint anchors exist.
            if (TryGetRecordedSiteAnchor(dimension, IsekaiStructureBlueprints.SummoningHallSite, out Vector3 hallAt)
                && Flat(here - hallAt) < 120f
                && hall.TryGetAnchor("arrival", out WorldStructureAnchor hallArrival)
                && hall.TryGetAnchor("king", out WorldStructureAnchor hallKing))
            {
                caller = hallAt + new Vector3(
                    hallKing.X - hallArrival.X,
                    hallKing.Y - hallArrival.Y + 1,
                    hallKing.Z - hallArrival.Z);
                who = "king_seat";
                return true;
            }

            // The demon hall's throne seat.
            var demonHall = IsekaiStructureBlueprints.DemonThrone;
            if (TryGetRecordedSiteAnchor(dimension, IsekaiStructureBlueprints.DemonThroneSite, out Vector3 demonAt)
                && Flat(here - demonAt) < 120f
                && demonHall.TryGetAnchor("arrival", out WorldStructureAnchor demonArrival)
                && demonHall.TryGetAnchor("throne", out WorldStructureAnchor demonThrone))
            {
                caller = demonAt + new Vector3(
                    demonThrone.X - demonArrival.X,
                    demonThrone.Y - demonArrival.Y + 1,
                    demonThrone.Z - demonArrival.Z);
                who = "throne";
                return true;
            }

            return false;
        }

        // ── The world's weather and our place in it ────────────────────────────────────
        /// <summary>The small world's weather.</summary>
        public IxdeZaAtmosphere Atmosphere { get { return _atmosphere; } }
        /// <summary>The world's rain, drawn around the camera.</summary>
        public IxdeZaRain Rain { get { return _rain; } }
        /// <summary>
        /// Refreshed by ServiceAtmosphere no more than every half second of unscaled time, so it
        /// can lag the player's movement slightly.
        /// </summary>
        public bool IsSheltered { get { return _sheltered; } }

        /// <summary>
        /// Service the small world's weather: the atmosphere, the shelter probe, the weather audio and the rain.
        /// </summary>
        private void ServiceAtmosphere()
        {
            // Outside the default isekai pack, or before the world and voxel environment are
            // ready, the atmosphere is restored and any rain is silenced.
            if (_selectedPack != IxdeZaBuiltInPack.DefaultIsekai || !IsReady || environment == null || !environment.initialized)
            {
                _atmosphere?.Restore();
                SetRain(0f, 1f);
                return;
            }

            // The atmosphere is created on first use and released by DisposeAtmosphere.
            _atmosphere ??= new IxdeZaAtmosphere();
            // Weather is held clear while nightfall is running (a non-negative start time) or
            // while a summoning dialog or offer is pending.
            _atmosphere.HoldClear = _nightfallStartedAt >= 0f
                || IsSummoningDialogOpen || IsSummoningOfferPending;
            // A missing identity generation seed is passed as zero.
            _atmosphere.Service(environment, IsekaiAtmosphere.For(ActiveDimension),
                _identityGenerationSeed ?? 0);
            var mix = _atmosphere.Current;

            // The upward voxel cast is throttled to twice a second; between probes the previous
            // result stands.
            if (Time.unscaledTime >= _nextShelterProbe)
            {
                _nextShelterProbe = Time.unscaledTime + 0.5f;
                _sheltered = ProbeShelter();
            }

            // Under a roof, wind and rain are heard damped.
            if (_worldAudio != null)
            {
                // Under shelter, wind and rain audio are multiplied by CineMoveEase and
                // BareHandSwingSeconds respectively; in the open, by 1.
                _worldAudio.WeatherWind = mix.Wind * (_sheltered ? CineMoveEase : 1f);
                _worldAudio.RainLevel = mix.Rain * (_sheltered ? BareHandSwingSeconds : 1f);
            }

            // The rain's light follows the daylight, keeping a floor at night.
            float daylight = environment.sun != null ? IxdeZaAtmosphereMix.Daylight(environment.sun.transform.forward) : 1f;
            // Rain shows only where voxel effects are enabled and no travel arrival is held.
            SetRain(
                IxdeZaVoxelVfx.Enabled && !IsTravelArrivalHeld ? mix.Rain : 0f,
                CineMoveEase + 0.7f * daylight);
        }

        /// <summary>Creates the rain object on first use and drives its level, light and density.</summary>
        private void SetRain(float level, float light)
        {
            // Near-zero levels only zero an existing rain object and never create one, so dry
            // weather allocates nothing.
            if (level <= 0.01f)
            {
                if (_rain != null) _rain.Level = 0f;
                return;
            }
            if (_rain == null)
            {
                // The rain lives on a child of this component's object, so it is destroyed along
                // with it.
                var slot = new GameObject("Rain");
                slot.transform.SetParent(transform, false);
                _rain = slot.AddComponent<IxdeZaRain>();
                // The camera is looked up on each call: the environment's main camera if present,
                // otherwise Camera.main.
                _rain.CameraSource = () => environment != null && environment.cameraMain != null
                    ? environment.cameraMain
                    : Camera.main;
                _rain.GroundProbe = RainGround;
            }
            // Density follows the current voxel effects setting on every call, so a changed
            // setting is picked up without recreating the rain.
            _rain.Level = level;
            _rain.Light = light;
            _rain.Density = IxdeZaVoxelVfx.Density;
        }

        /// <summary>The ground under a rain spot, found by a downward voxel cast.</summary>
        private float? RainGround(float x, float z, float from)
        {
            // Null tells the rain that no ground is known, either because the environment isn't
            // ready or because the downward cast hits nothing.
            if (environment == null || !environment.initialized)
                return null;
            VoxelHitInfo hit;
            return environment.RayCast(new Vector3d(x, from, z), Vector3.down, out hit)
                ? (float)hit.point.y
                : (float?)null;
        }

        /// <summary>True when a voxel lies above the player.</summary>
        private bool ProbeShelter()
        {
            if (controller == null || environment == null || !environment.initialized)
                return false;
            Vector3 foot = controller.transform.position;
            // The upward cast starts DropMergeRadius above the controller's position; any voxel
            // hit above counts as shelter.
            return environment.RayCast(new Vector3d(foot.x, foot.y + DropMergeRadius, foot.z), Vector3.up, out _);
        }

        private void DisposeAtmosphere()
        {
            // Both fields are nulled so a later ServiceAtmosphere or SetRain builds fresh objects.
            _atmosphere?.Dispose();
            _atmosphere = null;
            if (_rain != null) Destroy(_rain.gameObject);
            _rain = null;
        }

        // ── Cell occupancy for surface attachments ─────────────────────────────
        // The player, known actors, dropped items and existing attachments may occupy a cell. Any state that cannot be
        // read reliably makes the answer unknown.

        /// <summary>False only proves the exact integer cell is free of actors/drops/attachments; null is unknown.</summary>
        private bool? ReadAttachmentReservations(VoxelAddress cell)
        {
            // Any missing service, controller, or a cell outside the representable range makes the
            // answer unknown.
            if (!IsReady || _abilityAuthority is null || _drops is null || _surfaceAttachmentAuthority is null
                || controller == null || !TryAttachmentCellBounds(cell, out Bounds cellBounds))
                return null;
            // A prepared drop spawn or any live ability or timed projectile means occupancy may be
            // about to change, so the answer is unknown.
            if (_drops.HasPreparedSpawn || (_abilityProjectiles != null && _abilityProjectiles.ActiveCount != 0)
                || (_timedProjectileAuthority != null && _timedProjectileAuthority.ActiveProjectileCount != 0))
                return null;

            var actorRuntime = _abilityAuthority.CaptureActors();
            // Each actor must appear only once; a duplicate makes the capture unreliable. Because
            // seenActors grows by exactly one per iteration, seenActors.Count - 1 is the index of
            // the current runtime.
            var seenActors = new HashSet<EntityId>();
            bool occupied = false;
            foreach (var runtime in actorRuntime)
            {
                EntityId actor = runtime.AbilityState.Actor;
                if (!seenActors.Add(actor))
                    return null;

                if (actor == _actor)
                {
                    // The local player is measured from its CharacterController: radius on every
                    // axis, and half the height (at least the radius) vertically.
                    var body = controller.GetComponent<CharacterController>();
                    if (body == null || !TryAttachmentBodyBounds(body.transform, body.center,
                            new Vector3(body.radius, Math.Max(body.height * 0.5f, body.radius), body.radius),
                            out Bounds playerBounds))
                        return null;
                    occupied |= cellBounds.Intersects(playerBounds);
                    continue;
                }

                Transform visualRoot; Vector3 authorityOrigin;
                // Agents with a motor use the motor's foot plus the agent's attachment origin
                // offset as the point the authority places them at. Other actors must be creatures
                // with both a snapshot and a scene view, and their view's position serves as that
                // point.
                if (_offlineAgentReservations.TryGetValue(actor, out OfflineAgentSession agent) && agent.VoxelPlayMotor != null)
                {
                    VoxelPlay4AgentMotor motor = agent.VoxelPlayMotor;
                    visualRoot = motor.transform;
                    AbilityVector foot = motor.FootPosition;
                    AbilityVector origin = agent.AttachmentOriginOffset;
                    authorityOrigin = new Vector3((float)(foot.X + origin.X), (float)(foot.Y + origin.Y),
                        (float)(foot.Z + origin.Z));
                }
                else
                {
                    if (_creatureAuthority is null
                        || !_creatureAuthority.TryGetSnapshot(actor, out CreatureInteractionSnapshot creature)
                        || _creatureScene == null || !_creatureScene.TryGetActor(actor, out IxdeZa.Packs.Isekai.IsekaiCreatureActorView view)
                        || view == null)
                        return null;
                    visualRoot = view.transform;
                    authorityOrigin = visualRoot.position;
                }

                // The body must be exactly one capsule collider along axis 0, 1 or 2. Any other
                // shape makes the answer unknown rather than guessed.
                Collider[] colliders = visualRoot.GetComponentsInChildren<Collider>(true);
                if (colliders.Length != 1 || !(colliders[0] is CapsuleCollider capsule)
                    || (capsule.direction != 0 && capsule.direction != 1 && capsule.direction != 2))
                    return null;
                // The capsule's extent is its radius on every axis, except along its own axis,
                // where it is half its height or the radius, whichever is larger.
                var extent = Vector3.one * capsule.radius;
                extent[capsule.direction] = Math.Max(capsule.height * 0.5f, capsule.radius);
                if (!TryAttachmentBodyBounds(capsule.transform, capsule.center, extent, out Bounds creatureBounds))
                    return null;
                // The body is tested twice, where it is drawn and where the authority says it is,
                // and either overlap marks the cell occupied.
                occupied |= cellBounds.Intersects(creatureBounds);
                // The same body, moved to where the authority places the actor.
                var authorityPosition = new Vector3(
                    (float)actorRuntime[seenActors.Count - 1].Position.X,
                    (float)actorRuntime[seenActors.Count - 1].Position.Y,
                    (float)actorRuntime[seenActors.Count - 1].Position.Z);
                // Shifting by the gap between authority position and drawn origin moves the drawn
                // bounds onto the authority's placement.
                creatureBounds.center += authorityPosition - authorityOrigin;
                if (!AttachmentFinite(creatureBounds.center))
                    return null;
                occupied |= cellBounds.Intersects(creatureBounds);
            }

            // The local player and every creature the creature authority knows must have been
            // among the captured actors. Otherwise someone went unchecked and the answer is
            // unknown.
            if (!seenActors.Contains(_actor))
                return null;
            if (_creatureAuthority != null)
            {
                foreach (CreatureInteractionSnapshot creature in _creatureAuthority.CaptureSnapshots())
                    if (!seenActors.Contains(creature.EntityId))
                        return null;
            }
            foreach (DroppedItemSnapshot drop in _drops.CaptureAll())
            {
                // A drop occupies its cell, raised by half a cell and two cells tall.
                if (!TryAttachmentCellBounds(drop.Origin, out Bounds dropBounds))
                    return null;
                // The cell box centred half a cell higher and made two tall spans from the drop's
                // cell floor to two cells above it.
                dropBounds.center += Vector3.up * 0.5f;
                dropBounds.size = new Vector3(1f, 2f, 1f);
                occupied |= cellBounds.Intersects(dropBounds);
            }
            // Existing attachments occupy their target cell.
            foreach (SurfaceAttachmentObject attachment in _surfaceAttachmentAuthority.Capture())
                occupied |= attachment.Target == cell;
            return occupied;
        }

        /// <summary>
        /// Decodes a chunk-relative index into a unit cube centred on the cell in world space.
        /// Chunks are 16 cells per side, with x = index % 16, z = index / 16 % 16, y = index / 256.
        /// For example, chunk (1,0,-1) with index 300 gives x 12, y 1, z 2, so the centre is (28.5,
        /// 1.5, -13.5).
        /// </summary>
        private static bool TryAttachmentCellBounds(VoxelAddress cell, out Bounds bounds)
        {
            bounds = default;
            // 4096 is 16 cubed; the unsigned compare also rejects negative indexes.
            if ((uint)cell.LocalIndex >= 4096u)
                return false;
            double x = cell.Chunk.X * 16d + cell.LocalIndex % 16 + 0.5;
            double y = cell.Chunk.Y * 16d + cell.LocalIndex / 256 + 0.5;
            double z = cell.Chunk.Z * 16d + cell.LocalIndex / 16 % 16 + 0.5;
            // Centres at or beyond 32768 in magnitude are rejected, matching the limit
            // AttachmentFinite applies elsewhere.
            if (Math.Abs(x) >= 32768.0 || Math.Abs(y) >= 32768.0 || Math.Abs(z) >= 32768.0)
                return false;
            bounds = new Bounds(new Vector3((float)x, (float)y, (float)z), Vector3.one);
            return true;
        }

        /// <summary>
        /// World bounds of a body given in local space: exact axis half-widths for an evenly scaled, axis-aligned pose,
        /// otherwise a conservative sphere-like box.
        /// </summary>
        private static bool TryAttachmentBodyBounds(Transform transform, Vector3 center, Vector3 extent, out Bounds bounds)
        {
            // Fails when the centre or extent is non-finite or any extent is not positive.
            bounds = default;
            if (!AttachmentFinite(center) || !AttachmentFinite(extent) || extent.x <= 0f || extent.y <= 0f || extent.z <= 0f)
                return false;
            Vector3 scale = transform.lossyScale;
            // A non-finite or degenerate scale gives no usable bounds.
            if (!AttachmentFinite(scale) || Math.Abs(scale.x) < 0.0001f || Math.Abs(scale.y) < 0.0001f
                || Math.Abs(scale.z) < 0.0001f)
                return false;
            Vector3 point = transform.TransformPoint(center);
            if (!AttachmentFinite(point))
                return false;
            // These are the transform's local axes in world space; their lengths are the per-axis
            // scale and their dot products show any skew.
            Vector3 x = transform.TransformVector(Vector3.right), y = transform.TransformVector(Vector3.up),
                z = transform.TransformVector(Vector3.forward);
            float scaleX = x.magnitude, scaleY = y.magnitude, scaleZ = z.magnitude;
            float scaleMax = Math.Max(scaleX, Math.Max(scaleY, scaleZ));
            float tolerance = scaleMax * 0.0001f;
            // Evenly scaled, orthogonal axes: exact half extents. Anything else uses the conservative bound below.
            if (scaleMax > 0f && Math.Abs(scaleX - scaleY) <= tolerance && Math.Abs(scaleX - scaleZ) <= tolerance
                && Math.Abs(Vector3.Dot(x, y)) <= scaleMax * scaleMax * 0.0001f
                && Math.Abs(Vector3.Dot(x, z)) <= scaleMax * scaleMax * 0.0001f
                && Math.Abs(Vector3.Dot(y, z)) <= scaleMax * scaleMax * 0.0001f)
            {
                Vector3 half = new Vector3(
                    Math.Abs(x.x) * extent.x + Math.Abs(y.x) * extent.y + Math.Abs(z.x) * extent.z,
                    Math.Abs(x.y) * extent.x + Math.Abs(y.y) * extent.y + Math.Abs(z.y) * extent.z,
                    Math.Abs(x.z) * extent.x + Math.Abs(y.z) * extent.y + Math.Abs(z.z) * extent.z) + Vector3.one * 0.1f;
                if (!AttachmentFinite(half))
                    return false;
                bounds = new Bounds(point, half * 2f);
                return true;
            }
            // For skewed or unevenly scaled poses, a cube is sized from a radius. The radius is
            // the extent's length times the larger of the lossy scale's length and the root of the
            // summed squared axis lengths.
            float sqrMagnitude = transform.TransformVector(Vector3.right).sqrMagnitude
                + transform.TransformVector(Vector3.up).sqrMagnitude
                + transform.TransformVector(Vector3.forward).sqrMagnitude;
            float radius = extent.magnitude * Math.Max(scale.magnitude, Mathf.Sqrt(sqrMagnitude));
            if (!AttachmentFinite(point) || float.IsNaN(radius) || float.IsInfinity(radius) || radius >= 32768f)
                return false;
            bounds = new Bounds(point, Vector3.one * (2f * radius));
            return true;
        }

        /// <summary>
        /// Rejects NaN and any component of magnitude 32768 or more; infinities fail the magnitude
        /// test.
        /// </summary>
        private static bool AttachmentFinite(Vector3 value)
            => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
               && Math.Abs(value.x) < 32768f && Math.Abs(value.y) < 32768f && Math.Abs(value.z) < 32768f;

        /// <summary>
        /// Returns false only when the mutation guard can't be entered. The guard is always
        /// released, even if the core throws.
        /// </summary>
        private bool TryPlaceSelectedAttachment(VoxelChunk chunk, int voxelIndex, VoxelHitInfo hit)
        {
            if (!TryEnterTemplateRootSceneMutation())
                return false;
            try { return TryPlaceSelectedAttachmentCore(chunk, voxelIndex, hit); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// False means this input is not an attachment placement: a missing service, a hit that
        /// doesn't match chunk and index, or a selected item the catalog doesn't list. From then
        /// on, the input is claimed and true is returned even when nothing is placed.
        /// </summary>
        private bool TryPlaceSelectedAttachmentCore(VoxelChunk chunk, int voxelIndex, VoxelHitInfo hit)
        {
            if (_surfaceAttachmentAuthority is null || _surfaceAttachmentCatalog is null || _inventory is null
                || hit.chunk != chunk || hit.voxelIndex != voxelIndex
                || !_surfaceAttachmentCatalog.TryGet(_inventory.GetSlot(_inventory.SelectedHotbarSlot).Item, out _))
                return false;

            // One attempt per frame; further calls in the same frame count as handled.
            if (_attachmentInputFrame == Time.frameCount)
                return true;
            // The frame is recorded before the readiness checks, so a blocked attempt still uses
            // up this frame's single try.
            _attachmentInputFrame = Time.frameCount;
            if (!IsReady || _identitySession is null || !_identitySession.IsAdmitted || HasGenerationWorkInProgress()
                || HasPendingCreativePublication || controller == null || !controller.enabled
                || environment?.input == null || !environment.input.enabled || !environment.input.focused
                || (_playerUi != null && _playerUi.GameplayInputSuppressed) || !TryGetAddress(chunk, voxelIndex, out VoxelAddress cell))
                return true;

            Transform direction = environment.cameraMain != null ? environment.cameraMain.transform : controller.transform;
            // The face is found from the hit and the camera's transform, or the controller's when
            // there is no main camera.
            IxdeZa.Core.World.VoxelHitFace face = IxdeZaVoxelPlacementInput.FromHit(hit, direction).HitFace;
            // A missing entry leaves the sequence at zero, so the first request uses 1. At
            // ulong.MaxValue the next number would wrap to 0, so no request is sent.
            _surfaceAttachmentAuthority.CaptureCheckpoint().Sequences.TryGetValue(_actor, out ulong lastSequence);
            if (lastSequence == ulong.MaxValue)
                return true;
            InventoryTransactionResult result = _surfaceAttachmentAuthority.Place(_actor, lastSequence + 1,
                _inventory.Revision, _inventory.SelectedHotbarSlot, cell, face);
            if (result.IsAccepted)
            {
                // After acceptance the local inventory snapshot is reread, since the placement
                // changed the held items and the revision.
                _inventories.TryGetSnapshot(_actor, out _inventory);
                PresentSurfaceAttachments();
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Info);
            }
            else
            {
                // The authority's rejection message goes to the status line; the player sees only
                // the generic rejected feedback.
                SetRejectedStatus(result.Message);
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Info);
            }
            return true;
        }

        private bool TryRecoverAimedAttachment()
        {
            if (!TryEnterTemplateRootSceneMutation())
                return false;
            try { return TryRecoverAimedAttachmentCore(); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        /// <summary>
        /// Picks the attachment nearest along the screen-centre ray. The attachment must be owned
        /// by the player, drawn and active, at most 6 units ahead, and within
        /// sqrt(StoneLayerSeconds) of the ray. For example, an anchor 3 units ahead and 0.2 off the
        /// ray has off² 0.04 and beats any farther candidate.
        /// </summary>
        private bool TryRecoverAimedAttachmentCore()
        {
            if (!IsReady || _surfaceAttachmentAuthority is null || _surfaceAttachmentPresentation is null
                || _identitySession is null || !_identitySession.IsAdmitted || HasGenerationWorkInProgress() || HasPendingCreativePublication
                || _inventory is null || controller == null || !controller.enabled || environment?.input == null
                || !environment.input.enabled || !environment.input.focused
                || (_playerUi != null && _playerUi.GameplayInputSuppressed) || environment.cameraMain == null)
                return false;

            Ray ray = environment.cameraMain.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            float bestDistance = float.PositiveInfinity;
            EntityId bestAttachment = EntityId.Invalid;
            foreach (SurfaceAttachmentObject candidate in _surfaceAttachmentAuthority.Capture())
            {
                if (candidate.Owner != _actor || _surfaceAttachmentPresentation.GetVisual(candidate.Id)?.activeInHierarchy != true
                    || !VoxelPlay4SurfaceAttachmentView.TryGetAnchor(candidate, out Vector3 anchor))
                    continue;
                Vector3 offset = anchor - ray.origin;
                float forward = Vector3.Dot(offset, ray.direction);
                // Anchors behind the camera, no nearer than the current best, or beyond 6 units
                // ahead are skipped.
                if (forward <= 0f || forward >= bestDistance || forward > 6f)
                    continue;
                Vector3 off = offset - ray.direction * forward;
                if (off.sqrMagnitude > StoneLayerSeconds)
                    continue;
                bestDistance = forward;
                bestAttachment = candidate.Id;
            }
            // With no candidate it returns false, before the frame guard, so the input stays free
            // for other uses.
            if (!bestAttachment.IsValid)
                return false;
            if (_attachmentInputFrame == Time.frameCount)
                return true;
            _attachmentInputFrame = Time.frameCount;

            // A voxel between the camera and the anchor blocks the recovery.
            if (environment.RayCast(ray.origin, ray.direction, out VoxelHitInfo occlusion,
                    Mathf.Max(0.01f, bestDistance - 0.2f), layers: controller.crosshairHitLayerMask))
                return true;
            _surfaceAttachmentAuthority.CaptureCheckpoint().Sequences.TryGetValue(_actor, out ulong lastSequence);
            if (lastSequence == ulong.MaxValue)
                return true;
            // Recovery uses the same sequence rule as placement: last checkpoint entry plus one,
            // never past ulong.MaxValue.
            InventoryTransactionResult result = _surfaceAttachmentAuthority.Recover(_actor, lastSequence + 1,
                _inventory.Revision, bestAttachment);
            if (result.IsAccepted)
            {
                _inventories.TryGetSnapshot(_actor, out _inventory);
                PresentSurfaceAttachments();
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Info);
            }
            else
            {
                SetRejectedStatus(result.Message);
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Info);
            }
            return true;
        }

        private void SweepSurfaceAttachments(ulong tick)
        {
            if (!TryEnterTemplateRootSceneMutation())
                return;
            try { SweepSurfaceAttachmentsCore(tick); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        private void SweepSurfaceAttachmentsCore(ulong tick)
        {
            // Sweeping waits until the identity session is admitted and generation work has
            // finished, and it needs the drop store.
            if (_identitySession is null || !_identitySession.IsAdmitted || _surfaceAttachmentAuthority is null
                || _drops is null || HasGenerationWorkInProgress())
                return;

            // Unsupported attachments are handed to the authority along with the drop store, so
            // removals can go through drops. The numeric limits are passed as given.
            _surfaceAttachmentAuthority.SweepUnsupported(
                tick, _drops, 8,
                2,
                StructureTidyLargestFloatingGroup, StructureTidyLargestFloatingGroup);
        }

        private void PresentSurfaceAttachments()
        {
            if (!TryEnterTemplateRootSceneMutation())
                return;
            try { PresentSurfaceAttachmentsCore(); }
            finally { ExitTemplateRootSceneMutation(); }
        }

        private void PresentSurfaceAttachmentsCore()
        {
            if (_surfaceAttachmentAuthority is null || controller == null)
                return;
            // The presentation is built on first use, attached under this component's transform.
            if (_surfaceAttachmentPresentation == null)
                _surfaceAttachmentPresentation = new IxdeZaSurfaceAttachmentPresentation(transform, environment, _content);
            // The player's position goes along with the captured attachments on every call.
            _surfaceAttachmentPresentation.Present(_surfaceAttachmentAuthority.Capture(), controller.transform.position);
        }

        /// <summary>
        /// Wires the authority so that its occupancy reads go through ReadAttachmentReservations.
        /// The grid layout's 16 matches the chunk size used by TryAttachmentCellBounds.
        /// </summary>
        private SurfaceAttachmentAuthority CreateSurfaceAttachmentAuthority(InventoryStore inventories,
            IEntityIdAllocator entities)
        {
            _surfaceAttachmentOccupancy = new VoxelPlay4AttachmentOccupancy(environment, ReadAttachmentReservations);
            var reads = new VoxelPlay4AttachmentReadView(environment, _surfaceAttachmentOccupancy.Read);
            _surfaceAttachmentCatalog = IxdeZaSurfaceAttachmentCatalog.Create(_content);
            return new SurfaceAttachmentAuthority(
                inventories,
                entities,
                _surfaceAttachmentCatalog,
                reads,
                new IxdeZa.Core.World.VoxelGridLayout(16),
                (actor, cell) => IxdeZaVoxelToolUse.DistanceSquared(environment,
                    IsReady && actor == _actor && controller != null ? controller.transform.position : (Vector3?)null,
                    cell),
                actor => actor == _actor && _selectedGameplayMode == WorldGameplayMode.Creative,
                _itemCatalog);
        }

        public IxdeZaPlayerAvatar Avatar { get { return _avatar; } }

        /// <summary>
        /// Null whenever there is no avatar, whatever the stored body name.
        /// </summary>
        public string AvatarModel { get { return _avatar != null ? _avatarBody : null; } }

        public CharacterDna PlayerDna { get { return _playerDna; } }

        public bool ThirdPersonView { get; set; }

        public float PlayerEyeHeight
        {
            // Eye height is DNA height in metres times EyeLevel; invalid DNA yields zero.
            get { return _playerDna.IsValid ? _playerDna.HeightMeters * EyeLevel : 0f; }
        }
    }
}
