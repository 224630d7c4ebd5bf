/*
 * Covers two jobs of the offline composition root: offline agent enrollment and player archery.
 * For agents, it reattaches a Unity host to an agent that was admitted but has no live session,
 * saves agent poses, and tears agents down, with enrollment changes tracked by a depth counter and
 * an epoch counter. For archery, ServiceArchery runs on frame time: it steps the arrows already
 * flying, reads the fire button to draw or release, and then updates the bow on the avatar and in
 * the first-person view. A released arrow is a visual body that moves by BowDrawRule.Fly and is
 * tested against voxels first and then wildlife. The bow state (_bowDrawing, _bowHeld, _bowAtFull,
 * _bowFollowThrough) and the _arrows list are shared across these steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IHotbarView
    {
        /// <summary>
        /// Only an actor already in _offlineAgentActors with no session yet in _offlineAgents
        /// qualifies. It also needs a ready runtime that is not Creative and a record in the
        /// ability authority. The host is either the given GameObject or a new one, and the agent
        /// is started on it through IxdeZaOfflineAgentHost.Run.
        /// </summary>
        public IxdeZaOfflineAgentHost RebindAgentHost(
            EntityId actor,
            Func<OfflineAgentSession, BehaviorNode> compose,
            AbilityVector? originOffset = null,
            string hostName = null,
            GameObject targetGameObject = null)
        {
            using AgentEnrollmentMutationScope rebindScope =
                BeginAgentEnrollmentMutation();
            if (!IsReady ||
                _selectedGameplayMode == WorldGameplayMode.Creative)
                throw new InvalidOperationException(
                    "A ready non-creative runtime is required to rebind an agent host.");
            if (compose == null) throw new ArgumentNullException(nameof(compose));
            // An actor that already has a session in _offlineAgents is refused, so a live agent is
            // never bound to a second host.
            if (!actor.IsValid ||
                !_offlineAgentActors.Contains(actor) ||
                _offlineAgents.ContainsKey(actor))
            {
                throw new InvalidOperationException(
                    $"Actor {actor.Value} is not an unrestored admitted agent.");
            }
            if (_abilityAuthority == null ||
                !_abilityAuthority.TryGetActor(actor, out AbilityActorRuntimeSnapshot admitted))
            {
                throw new InvalidOperationException(
                    $"Actor {actor.Value} does not exist in ability authority.");
            }
            // The offset is how far the ability-authority position sits above the agent origin;
            // with no offset given it is one unit up.
            AbilityVector offset = originOffset ??
                                   new AbilityVector(0.0, 1.0, 0.0);
            if (!offset.IsFinite)
                throw new ArgumentException(
                    "Finite origin offset is required.", nameof(originOffset));
            // The origin is the authority position minus the offset. For example, a position of
            // (4, 11, 2) with the default offset gives an origin of (4, 10, 2).
            AbilityVector origin = new(
                admitted.Position.X - offset.X,
                admitted.Position.Y - offset.Y,
                admitted.Position.Z - offset.Z);
            GameObject host = targetGameObject;
            if (host == null)
            {
                host = new GameObject(string.IsNullOrEmpty(hostName)
                    ? $"RestoredAgent_{actor.Value}"
                    : hostName);
                // A new host is placed one unit above the origin, so the origin (4, 10, 2) puts
                // the transform at (4, 11, 2), the centre of the 2-unit capsule.
                host.transform.position = new UnityEngine.Vector3(
                    (float)origin.X,
                    (float)origin.Y + 1f,
                    (float)origin.Z);
                CapsuleCollider capsule = host.AddComponent<CapsuleCollider>();
                capsule.height = 2f;
                capsule.radius = 0.35f;
            }
            else
            {
                if (!string.IsNullOrEmpty(hostName)) host.name = hostName;
                // A supplied object keeps any collider it already has; a capsule of the same size
                // is added only when it has none.
                if (host.GetComponent<Collider>() == null)
                {
                    CapsuleCollider capsule = host.AddComponent<CapsuleCollider>();
                    capsule.height = 2f;
                    capsule.radius = 0.35f;
                }
            }
            // An existing host component on the object is reused rather than duplicated.
            IxdeZaOfflineAgentHost owner =
                host.GetComponent<IxdeZaOfflineAgentHost>();
            if (owner == null) owner = host.AddComponent<IxdeZaOfflineAgentHost>();
            // The same offset used to derive the origin is passed on to the host.
            owner.Run(this, actor, compose, offset, true);
            return owner;
        }

        /// <summary>
        /// Every live session must sync its save pose, with the optional lease, before the actor
        /// list is copied. One failure throws, so a partial admission list is never returned.
        /// </summary>
        private EntityId[] CaptureOfflineAgentAdmission(
            AbilityAuthority.TemplatePoseLease poseLease = null)
        {
            foreach (OfflineAgentSession agent in _offlineAgents.Values)
            {
                if (!agent.TrySynchronizeSavePose(poseLease))
                    throw new InvalidOperationException(
                        "Agent pose is unavailable for save.");
            }
            return CopySortedOfflineAgentActors();
        }

        // Physics-free world origin of any actor the world simulates: the shared
        // player (its live transform) or an offline agent's own host.
        private Vector3? ResolveVoxelActorPosition(EntityId actor)
        {
            // The player is read from the live controller transform. Agents use their session
            // origin, converted from double to float, and null means no usable origin.
            if (actor == _actor && controller != null)
                return controller.transform.position;
            return _offlineAgents.TryGetValue(actor, out OfflineAgentSession agent) &&
                   agent.TryGetOrigin(out AbilityVector origin)
                ? new Vector3((float)origin.X, (float)origin.Y, (float)origin.Z)
                : null;
        }

        // The physics source of a melee swing: the attacker's own body
        // collider. Null = no live body to trace from.
        private Collider ResolveMeleeSourceCollider(EntityId actor)
        {
            // For the player, the cached characterController field is tried first and the
            // component lookup is the fallback.
            if (actor == _actor && controller != null)
                return controller.characterController ??
                       controller.GetComponent<CharacterController>();
            // An agent session that may not simulate yields no collider, so a swing has nothing to
            // trace from.
            return _offlineAgents.TryGetValue(actor, out OfflineAgentSession agent) &&
                   agent.MaySimulate
                ? agent.BodyCollider
                : null;
        }

        /// <summary>
        /// Readiness is dropped first, and the template owner is cleared, so that
        /// RequireAgentEnrollmentAvailable does not block the teardown. The epoch is bumped both on
        /// entry and on exit.
        /// </summary>
        private void DisposeOfflineAgents()
        {
            IsReady = false;
            // A nested call while teardown is running throws instead of disposing sessions a
            // second time.
            if (_disposingOfflineAgents)
                throw new InvalidOperationException(
                    "Agent borrower teardown cannot be reentered.");
            _disposingOfflineAgents = true;
            _templateAgentEnrollmentOwner = null;
            _offlineAgentEnrollmentEpoch++;
            _offlineAgentEnrollmentMutationDepth++;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo failure = null;
            try
            {
                // The sessions are copied into an array first, so the loop stays valid if
                // disposing a session changes the dictionary.
                OfflineAgentSession[] agents =
                    new OfflineAgentSession[_offlineAgents.Count];
                _offlineAgents.Values.CopyTo(agents, 0);
                foreach (OfflineAgentSession agent in agents)
                {
                    try
                    {
                        agent.Dispose();
                    }
                    catch (Exception exception)
                    {
                        // Only the first exception is kept; later agents are still disposed, and
                        // their exceptions are dropped.
                        if (failure == null)
                            failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo
                                .Capture(exception);
                    }
                }
                // If sessions are still registered after disposal, the scheduler, reservations and
                // actor set are left intact so a later call can retry. ??= makes an earlier
                // dispose exception win over this one.
                if (_offlineAgents.Count != 0)
                    failure ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo
                        .Capture(new InvalidOperationException(
                            "Registered agent borrowers remain pending; retry " +
                            "teardown after they drain."));
                else
                {
                    // These three collections are cleared only once no session is left.
                    _offlineAgentScheduler.Clear();
                    _offlineAgentReservations.Clear();
                    _offlineAgentActors.Clear();
                }
            }
            finally
            {
                // The finally block restores the depth and clears the reentry flag even when a
                // step threw, so a retry is possible.
                _offlineAgentEnrollmentMutationDepth--;
                _offlineAgentEnrollmentEpoch++;
                _disposingOfflineAgents = false;
            }
            // The first failure is rethrown after cleanup, with its original stack trace kept.
            failure?.Throw();
        }

        private void RequireAgentEnrollmentAvailable()
        {
            // While a template occupancy owner is set, enrollment changes are refused, except
            // during disposal.
            if (_templateAgentEnrollmentOwner != null &&
                !_disposingOfflineAgents)
                throw new InvalidOperationException(
                    "Template occupancy owner excludes agent enrollment changes.");
        }

        private AgentEnrollmentMutationScope BeginAgentEnrollmentMutation()
        {
            // The check runs before the counters move, so a refused mutation leaves the depth and
            // epoch untouched.
            RequireAgentEnrollmentAvailable();
            AgentEnrollmentMutationScope scope = new(this);
            _offlineAgentEnrollmentMutationDepth++;
            _offlineAgentEnrollmentEpoch++;
            return scope;
        }

        public bool IsDrawingBow => _bowDrawing;

        /// <summary>
        /// The draw share is 0 when not drawing; otherwise it is BowDrawRule.Draw applied to the
        /// seconds the string has been held.
        /// </summary>
        public float BowDrawShare => _bowDrawing ? BowDrawRule.Draw(_bowHeld) : 0f;

        // The loosed arrows are in the world right now.
        public int ArrowsInTheWorld => _arrows.Count;

        // The draw waits only for a bow actually held in the selected hotbar slot.
        public bool HoldsBow()
        {
            // Archery exists only in the WildernessExpedition pack. The held item is matched by
            // its declaration key against the wooden bow.
            if (_inventory == null || _content == null ||
                _selectedPack != IxdeZaBuiltInPack.WildernessExpedition)
                return false;
            ItemStack held = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            return !held.IsEmpty &&
                   _content.GetDeclaration(held.Item).Key ==
                   BuiltInWorldPackIds.WoodenBowItem;
        }

        private void ServiceArchery()
        {
            float dt = UnityEngine.Time.deltaTime;
            // switching dimension clears the arrows in the world.
            if (_arrowsDimension != ActiveDimension)
            {
                // A dimension change removes every arrow in flight with no pick-up drop, then
                // records the new dimension.
                ClearArrows();
                _arrowsDimension = ActiveDimension;
            }
            // Arrows already loosed keep flying whether or not the bow can be used this frame.
            ServiceArrows(dt);

            bool holdingBow = HoldsBow();
            // The bow is live only with a held bow, a ready runtime, focused and enabled input,
            // and a UI that is not suppressing gameplay. The player must also not be stunned,
            // waiting to respawn or sleeping.
            bool live = holdingBow && IsReady && controller != null &&
                        environment != null && environment.input != null &&
                        environment.input.enabled &&
                        environment.input.focused &&
                        _playerUi != null &&
                        !_playerUi.GameplayInputSuppressed &&
                        !IsPlayerStunned && !IsRespawnPending && !_sleeping;

            // hold the button to draw, let go to loose.
            bool drawing = live &&
                           (environment.input.GetButtonDown(InputButtonNames.Button1) ||
                            environment.input.GetButton(InputButtonNames.Button1));

            // Losing the live state cancels a draw without loosing it.
            if (!live)
            {
                StopDrawing();
            }
            else if (drawing)
            {
                if (!_bowDrawing)
                {
                    // No arrow to draw: the string stays slack.
                    if (!HasArrow())
                    {
                        // The out-of-arrows callout and message appear once per press;
                        // _bowNoArrowSaid is cleared only when the button is up.
                        if (!_bowNoArrowSaid)
                        {
                            _bowNoArrowSaid = true;
                            _playerUi?.ShowCombatCallout(
                                "Hết tên!", new Color32(220, 220, 220, 255));
                            _statusMessage = "Không còn mũi tên sắt trong túi. " +
                                             "Mua ở chợ Pine Ridge hoặc rèn ở lò rèn.";
                        }
                    }
                    else
                    {
                        // A new draw starts from zero held time and zero time at full.
                        _bowDrawing = true;
                        _bowHeld = 0f;
                        _bowAtFull = 0f;
                    }
                }
                // Held time starts counting in the same frame the draw begins. Time at full draw
                // counts only while the share is full, and it feeds BowDrawRule.Shake when the
                // arrow is loosed.
                if (_bowDrawing)
                {
                    _bowHeld += dt;
                    if (BowDrawRule.IsFull(BowDrawShare)) _bowAtFull += dt;
                }
            }
            else
            {
                _bowNoArrowSaid = false;
                if (_bowDrawing)
                {
                    // The share is read before StopDrawing zeroes it. A release too weak for
                    // BowDrawRule.CanLoose drops the draw with no arrow.
                    float released = BowDrawShare;
                    if (BowDrawRule.CanLoose(released)) Loose(released);
                    StopDrawing();
                }
            }

            // The follow-through timer can go below zero; every reader only tests whether it is
            // above zero.
            if (_bowFollowThrough > 0f) _bowFollowThrough -= dt;
            PresentBow(holdingBow, dt);
        }

        private void StopDrawing()
        {
            _bowDrawing = false;
            _bowHeld = 0f;
            _bowAtFull = 0f;
        }

        // whether an arrow can be drawn now: Creative always can; any other
        // mode draws from the inventory.
        private bool HasArrow()
        {
            // Creative always counts as having an arrow; other modes need an iron arrow stack
            // somewhere in the inventory.
            return _selectedGameplayMode == WorldGameplayMode.Creative ||
                   FindArrowSlot(out int _, out ContentHandle _);
        }

        // the first inventory slot that holds an arrow.
        private bool FindArrowSlot(out int slot, out ContentHandle arrow)
        {
            // The outputs default to slot -1 and the default handle for every failure path. The
            // loop returns the lowest-index slot holding the arrow item.
            slot = -1;
            arrow = default;
            if (_inventory == null || _content == null ||
                !_content.TryResolve(
                    BuiltInWorldPackIds.IronArrowItem, out arrow))
                return false;
            for (int index = 0; index < _inventory.SlotCount; index++)
            {
                ItemStack candidate = _inventory.GetSlot(index);
                if (candidate.IsEmpty || candidate.Item != arrow) continue;
                slot = index;
                return true;
            }
            return false;
        }

        // arrows carried in the inventory.
        private int CountArrows()
        {
            // CountArrows sums quantities over every matching slot and returns 0 when the arrow
            // item cannot be resolved.
            if (_inventory == null || _content == null ||
                !_content.TryResolve(
                    BuiltInWorldPackIds.IronArrowItem, out ContentHandle arrow))
                return 0;
            int count = 0;
            for (int index = 0; index < _inventory.SlotCount; index++)
            {
                ItemStack candidate = _inventory.GetSlot(index);
                if (!candidate.IsEmpty && candidate.Item == arrow)
                    count += candidate.Quantity;
            }
            return count;
        }

        private void Loose(float draw)
        {
            Camera view = environment != null ? environment.cameraMain : null;
            // With no main camera nothing is fired and no arrow is taken from the inventory.
            if (view == null) return;

            // outside Creative the arrow leaves the inventory before the
            // projectile exists.
            if (_selectedGameplayMode != WorldGameplayMode.Creative)
            {
                // The removal is checked against the current inventory revision. If it fails, the
                // release ends quietly and no projectile is created.
                if (!FindArrowSlot(out int arrowSlot, out ContentHandle arrowContent) ||
                    _inventories == null ||
                    !_inventories.TryRemoveFromSlot(
                        _actor, _inventory.Revision, arrowSlot,
                        arrowContent, 1,
                        out InventorySnapshot loosed, out _))
                    return;
                ApplyInventory(loosed);
            }

            Vector3 direction = view.transform.forward;
            float shake =
                BowDrawRule.Shake(_bowAtFull);
            // Yaw and pitch are each drawn uniformly within ±shake degrees. For example, with
            // shake 2 and a random value of 0.75, the yaw is (1.5 − 1) × 2 = 1 degree about the
            // camera's up axis.
            if (shake > 0f)
            {
                float yaw =
                    ((float)_arrowLuck.NextDouble() * 2f - 1f) *
                    shake;
                float pitch =
                    ((float)_arrowLuck.NextDouble() * 2f - 1f) *
                    shake;
                direction = Quaternion.AngleAxis(yaw, view.transform.up) *
                            Quaternion.AngleAxis(pitch, view.transform.right) *
                            direction;
            }
            // The arrow tip starts TalkAimRadius ahead of the camera along the aimed direction,
            // and its speed comes from BowDrawRule.LaunchSpeed for the draw.
            Vector3 tip = view.transform.position + direction * TalkAimRadius;
            FlyingArrow arrow = new()
            {
                Tip = tip,
                Velocity = direction * BowDrawRule.LaunchSpeed(draw),
                Draw = draw,
                Body = MakeArrowBody()
            };
            PlaceArrowBody(arrow);
            // After the add, the oldest arrows at index 0 are removed without a pick-up drop until
            // at most 24 remain.
            _arrows.Add(arrow);
            while (_arrows.Count > 24) RemoveArrow(0, false);
            // The follow-through timer keeps the bow raised for CineMoveEase seconds after
            // release.
            _bowFollowThrough = CineMoveEase;

            EnsureCombatAudio()?.PlayLoose(draw);
            // Only a release at full draw shows the taut-shot callout.
            if (BowDrawRule.IsFull(draw))
                _playerUi?.ShowCombatCallout(
                    "Phát tên căng!", new Color32(255, 214, 90, 255));
            Debug.Log("IXDEZA_BOW_LOOSE draw=" + draw.ToString("0.00") +
                      " speed=" +
                      BowDrawRule.LaunchSpeed(draw).ToString("0.0") +
                      " shake=" + shake.ToString("0.0") +
                      " left=" + CountArrows());
        }

        /// <summary>
        /// The loop runs backwards because arrows are removed by index during the pass.
        /// </summary>
        private void ServiceArrows(float dt)
        {
            for (int i = _arrows.Count - 1; i >= 0; i--)
            {
                FlyingArrow arrow = _arrows[i];
                // An arrow whose body has been destroyed is dropped from the list with no drop and
                // no further work.
                if (arrow.Body == null)
                {
                    _arrows.RemoveAt(i);
                    continue;
                }

                // A StuckLeft of zero or more marks an arrow lodged in terrain. It counts down,
                // then leaves the world, dropping an item if it is recoverable.
                if (arrow.StuckLeft >= 0f)
                {
                    arrow.StuckLeft -= dt;
                    if (arrow.StuckLeft < 0f)
                        RemoveArrow(i, arrow.Recoverable);
                    continue;
                }

                arrow.Age += dt;
                // An arrow still flying after 6 seconds is removed with no drop.
                if (arrow.Age > 6f)
                {
                    RemoveArrow(i, false);
                    continue;
                }

                Vector3 from = arrow.Tip;
                // BowDrawRule.Fly gives the next tip position and velocity. The velocity is stored
                // before the hit tests, so a lodged arrow keeps its last flight direction.
                BowDrawRule.Fly(
                    from.x, from.y, from.z,
                    arrow.Velocity.x, arrow.Velocity.y, arrow.Velocity.z,
                    dt, out float toX, out float toY, out float toZ,
                    out float velX, out float velY, out float velZ);
                Vector3 to = new(toX, toY, toZ);
                arrow.Velocity = new Vector3(velX, velY, velZ);

                Vector3 step = to - from;
                float length = step.magnitude;
                // A step shorter than 0.00001 is skipped, which also avoids a zero-length ray
                // direction.
                if (length < 0.00001f) continue;
                Ray ray = new(from, step / length);

                // terrain first; the nearer of voxel and animal wins the step.
                float reach = length + 1f;
                bool rock = false;
                VoxelHitInfo rockHit = default;
                if (environment != null &&
                    environment.RayCast(new Vector3d(from.x, from.y, from.z), ray.direction,
                                        out rockHit, length, 3, ColliderTypes.OnlyVoxels,
                                        -1, false, false, default(IgnoreWaterOption)))
                {
                    reach = (float)rockHit.distance;
                    rock = reach <= length;
                }

                // The wildlife test gets the step length and the voxel reach, and an animal it
                // returns takes priority over the rock.
                IxdeZaWildlife.Animal hit = _wildlife != null
                    ? _wildlife.Aim(ray, length, reach)
                    : null;
                if (hit != null)
                {
                    // An animal hit consumes the arrow; it is never recoverable.
                    StrikeWithArrow(hit, ray.direction, arrow.Draw);
                    RemoveArrow(i, false);
                }
                else if (rock)
                {
                    // The tip is pushed 0.08 past the impact so the head sits in the block. The
                    // arrow then stays for 5 seconds, with a 60 percent chance of being
                    // recoverable.
                    arrow.Tip = from + ray.direction * (reach + 0.08f);
                    arrow.StuckLeft = 5f;
                    arrow.Recoverable = _arrowLuck.NextDouble() < 0.6f;
                    PlaceArrowBody(arrow);
                    EnsureCombatAudio()?.PlayArrowStrike(arrow.Tip);
                }
                else
                {
                    // With no hit, the arrow simply advances to the stepped position.
                    arrow.Tip = to;
                    PlaceArrowBody(arrow);
                }
            }
        }

        // An arrow lands through the same wildlife hooks as melee: critical on
        // a staggered target, with a callout when the blow breaks its poise.
        private void StrikeWithArrow(IxdeZaWildlife.Animal target,
                                     Vector3 direction, float draw)
        {
            // A hit is critical when the target's poise is staggered. Damage starts from a base of
            // 8, scaled by draw and critical.
            bool critical = MeleeSwingRule.IsCritical(
                target.Poise.Staggered);
            int points = BowDrawRule.Damage(8, draw, critical);
            string outcome = _wildlife.Land(target, direction, points,
                                            BowDrawRule.Knockback(draw),
                                            BowDrawRule.Stagger(points),
                                            out bool broke);
            // The status line carries the critical prefix, if any, followed by the outcome text
            // from the wildlife system.
            _statusMessage = (critical ? "Mũi tên chí mạng! " : string.Empty) +
                             outcome;
            // The critical callout takes priority; the poise-break callout shows only on a
            // non-critical blow.
            if (critical) _playerUi?.ShowCombatCallout(
                "Chí mạng!", new Color32(255, 90, 70, 255));
            else if (broke) _playerUi?.ShowCombatCallout(
                "Phá thế!", new Color32(255, 214, 90, 255));
            Debug.Log("IXDEZA_ARROW_HIT target=" +
                      target.Species.Model + " points=" + points +
                      " draw=" + draw.ToString("0.00") +
                      " critical=" + critical + " broke=" + broke +
                      " dead=" + target.Dead);
            // Effects need the target's root transform. The heavy version plays on a kill, a
            // critical or a poise break.
            if (target.Root != null)
            {
                PlayBlowDealt(
                    target.Root.position + Vector3.up * 0.5f,
                    target.Dead || critical || broke);
                if (critical)
                    PlayCriticalSpark(
                        target.Root.position +
                        Vector3.up * StockCameraRise);
            }
        }

        // an arrow leaves the world; one picked up drops back as an item.
        private void RemoveArrow(int index, bool pickUp)
        {
            // The arrow is removed from the list before its body is destroyed. A pick-up drop
            // needs the body to still exist.
            FlyingArrow arrow = _arrows[index];
            _arrows.RemoveAt(index);
            // The item drops CineMoveEase behind the tip along the last velocity. For example, a
            // tip at (0, 5, 0) with velocity straight down and an ease of 0.3 drops it at (0, 5.3,
            // 0).
            if (pickUp && arrow.Body != null)
                DropItemsAt(new List<(ContentKey, int)>
                {
                    (BuiltInWorldPackIds.IronArrowItem, 1)
                }, arrow.Tip - arrow.Velocity.normalized * CineMoveEase);
            if (arrow.Body != null) Destroy(arrow.Body);
        }

        private void ClearArrows()
        {
            // The loop clears backwards, so each RemoveArrow index stays valid, and nothing is
            // dropped.
            for (int i = _arrows.Count - 1; i >= 0; i--) RemoveArrow(i, false);
        }

        private void PlaceArrowBody(FlyingArrow arrow)
        {
            if (arrow.Body == null) return;
            // A near-zero velocity falls back to world forward, so LookRotation is never given a
            // zero vector.
            Vector3 along = arrow.Velocity.sqrMagnitude > 0.000001f
                ? arrow.Velocity.normalized
                : Vector3.forward;
            // The model's length runs along its local +Y axis. The 90° X rotation turns +Y onto
            // +Z, and LookRotation then aims +Z along the flight, so the body origin set
            // _arrowLength back puts the head exactly on Tip.
            arrow.Body.transform.SetPositionAndRotation(
                arrow.Tip - along * _arrowLength,
                Quaternion.LookRotation(along) *
                    Quaternion.Euler(90f, 0f, 0f));
        }

        // a live copy of the arrow template.
        private GameObject MakeArrowBody()
        {
            // Cloning the inactive template gives an inactive copy, so it is switched on after
            // naming.
            GameObject body = UnityEngine.Object.Instantiate(ArrowTemplate());
            body.name = "IxdeZa Arrow";
            body.SetActive(true);
            return body;
        }

        // The arrow template: the pack's hand-item arrow, parked inactive on a
        // bench at first use; if that model is missing, box geometry stands in.
        private GameObject ArrowTemplate()
        {
            // The template is built once and cached; later calls reuse it.
            if (_arrowTemplate != null) return _arrowTemplate;
            GameObject model = LoadHandItemPrefab(IsekaiHandItems.Arrow);
            GameObject bench = new("IxdeZa Arrow template");
            // The bench stays inactive, so the template is never drawn, and it is parented under
            // this object.
            bench.SetActive(false);
            bench.transform.SetParent(transform, false);
            if (model != null)
            {
                GameObject arrow = UnityEngine.Object.Instantiate(
                    model, bench.transform, false);
                arrow.transform.localPosition = UnityEngine.Vector3.zero;
                arrow.transform.localRotation =
                    UnityEngine.Quaternion.identity;
                // the flying arrow carries no colliders.
                foreach (Collider collider in arrow.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(collider);
                // the arrow's measured length, so the head lands on the
                // impact point.
                float tip = 0f;
                // The length is the highest renderer bound in bench space along Y. It is used only
                // when it exceeds 0.2, otherwise the current _arrowLength is kept.
                foreach (Renderer part in
                         arrow.GetComponentsInChildren<Renderer>(true))
                    tip = Mathf.Max(
                        tip, bench.transform.InverseTransformPoint(
                                 part.bounds.max).y);
                if (tip > 0.2f) _arrowLength = tip;
            }
            else
            {
                // This branch runs only when the hand-item model failed to load. It builds shaft,
                // head and fletching from cubes and uses a fixed length of 0.74.
                Shader lit = Shader.Find("Universal Render Pipeline/Lit") ??
                             Shader.Find("Universal Render Pipeline/Simple Lit");
                Box(bench.transform, "Shaft",
                    new Vector3(0f, BowViewPull, 0f), new Vector3(0.016f, VillageEdgeWear, 0.016f),
                    new Color(TalkAimRadius, 0.38f, 0.2f), lit);
                Box(bench.transform, "Head",
                    new Vector3(0f, 0.69f, 0f), new Vector3(0.012f, StoneLayerSeconds, 0.06f),
                    new Color(VillageEdgeWear, 0.64f, 0.68f), lit);
                Box(bench.transform, "Fletching",
                    new Vector3(0f, StoneLayerSeconds, 0f), new Vector3(0.06f, 0.12f, 0.006f),
                    new Color(0.92f, 0.9f, 0.84f), lit);
                _arrowLength = 0.74f;
            }
            _arrowTemplate = bench;
            return bench;
        }

        private static void Box(Transform parent, string name, Vector3 at,
                                Vector3 size, Color colour, Shader shader)
        {
            // Each piece is a cube primitive with its collider removed. With no shader found, the
            // primitive keeps its default material.
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            Collider collider = piece.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = at;
            piece.transform.localScale = size;
            Renderer renderer = piece.GetComponent<Renderer>();
            if (shader != null)
                renderer.material = new Material(shader) { color = colour };
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // the bow on the avatar, the draw bar and the bow in the first-person view.
        private void PresentBow(bool bow, float dt)
        {
            float draw = BowDrawShare;
            if (_avatar != null)
            {
                // The avatar raises the bow only while drawing or during follow-through, and only
                // if a bow is held.
                _avatar.BowRaised = bow &&
                    (_bowDrawing || _bowFollowThrough > 0f);
                _avatar.BowDraw = draw;
                _avatar.BowNocked = _bowDrawing;
                // the avatar's nock arrow is loaded once, when a bow is held.
                if (_avatar.ArrowModel == null && bow)
                    _avatar.ArrowModel = ArrowModelForTheString();
            }
            // the draw bar rides the hint strip while the string is held.
            if (bow && _bowDrawing) _playerUi?.ShowBowDraw(draw);
            PresentBowInView(bow, draw, dt);
        }

        // The arrow the string nocks: the pack's hand-item arrow.
        private GameObject ArrowModelForTheString() =>
            LoadHandItemPrefab(IsekaiHandItems.Arrow);

        // The held bow in the first-person view: raised toward the viewport
        // while drawing, and otherwise left in its ordinary hand pose.
        private void PresentBowInView(bool bow, float draw, float dt)
        {
            var held = _avatarPresentation;
            Camera view = environment != null ? environment.cameraMain : null;
            GameObject visual = held != null ? held.Visual : null;
            Transform anchor = held != null ? held.Anchor : null;
            // When the held visual changes, the raise is reset and the rest scale and position are
            // recorded. Scaling then multiplies from rest each frame instead of compounding, and
            // the bow string is looked up only when the visual is a bow.
            if (visual != _bowViewVisual)
            {
                _bowViewVisual = visual;
                _bowViewRaise = 0f;
                _bowViewString = null;
                if (visual != null)
                {
                    _bowViewRestScale = visual.transform.localScale;
                    _bowViewRestPosition =
                        visual.transform.localPosition;
                    if (bow)
                        _bowViewString = IxdeZaBowString.Find(
                            visual.transform);
                }
            }
            // The view pose is applied only with a held bow, a visual, an anchor and a camera.
            if (!bow || visual == null || anchor == null || view == null)
                return;
            // raise only while drawing or just after loosing, and only in
            // first person.
            bool want = (_bowDrawing || _bowFollowThrough > 0f) && !ThirdPersonView;
            float previous = _bowViewRaise;
            // The raise moves linearly at a rate of 1/BenchItemScale per second, so a full raise
            // or lowering takes BenchItemScale seconds.
            _bowViewRaise = Mathf.MoveTowards(
                _bowViewRaise, want ? 1f : 0f, dt / BenchItemScale);
            // Nothing is written once the bow has stayed fully lowered, which leaves the ordinary
            // hand pose untouched.
            if (_bowViewRaise <= 0f && previous <= 0f) return;
            float eased = Mathf.SmoothStep(0f, 1f, _bowViewRaise);
            // BowViewPlace is a viewport point. It is turned into a world point and then into
            // camera-local space for the anchor.
            Vector3 place = view.transform.InverseTransformPoint(
                view.ViewportToWorldPoint(BowViewPlace));
            // the bow turns when its string sits behind the grip.
            float behind = _bowViewString != null
                ? _bowViewString.Behind : 1f;
            Quaternion aim = Quaternion.Euler(0f,
                behind > 0f ? MealCooldownSeconds : 0f, 0f) *
                Quaternion.AngleAxis(14f, Vector3.forward);
            // leave the hand anchor alone while the held item is in use.
            if (!held.IsUsing)
            {
                anchor.localPosition = Vector3.Lerp(
                    held.AnchorRestPosition, place, eased);
                anchor.localRotation = Quaternion.Slerp(
                    held.AnchorRestRotation, aim, eased);
            }
            // Scale and position both grow from rest toward BowViewGrow times their rest values as
            // the eased raise goes from 0 to 1.
            visual.transform.localScale = _bowViewRestScale *
                Mathf.Lerp(1f, BowViewGrow, eased);
            visual.transform.localPosition = _bowViewRestPosition *
                Mathf.Lerp(1f, BowViewGrow, eased);
            // the string nocks the arrow once the bow is half raised and is
            // pulled back by the draw share.
            if (_bowViewString != null)
            {
                // The arrow is nocked only past half the eased raise, and the string is re-nocked
                // only when that state changes.
                bool nock = _bowDrawing && eased > 0.5f;
                if (nock != _bowViewString.Nocked)
                    _bowViewString.Nock(
                        nock ? ArrowModelForTheString() : null,
                        2);
                _bowViewString.Pull(BowViewPull * draw * eased);
            }
        }

        private void FaceSummoningCaller()
        {
            // in the floating islands the player turns to face the summoning
            // caller, by yaw only.
            if (controller == null ||
                ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension)
                return;
            // The caller is looked up from the player position, and turning is skipped when there
            // is none.
            Vector3 self = controller.transform.position;
            if (!TryFindSummoningCaller(self, out Vector3 caller, out string who))
                return;
            Vector3 toCaller = caller - self;
            // Only the horizontal direction counts. A caller within 0.5 units horizontally (0.25
            // squared) causes no turn.
            toCaller.y = 0f;
            if (toCaller.sqrMagnitude < 0.25f) return;
            float yaw = Quaternion.LookRotation(
                toCaller.normalized, UnityEngine.Vector3.up).eulerAngles.y;
            controller.transform.rotation =
                Quaternion.Euler(0f, yaw, 0f);
            // mouse look is re-initialised: a first-person camera child gets
            // a slight downward pitch; otherwise only the body is reset.
            Transform view = environment != null &&
                environment.cameraMain != null
                ? environment.cameraMain.transform : null;
            // A camera parented under the controller gets a 6° downward pitch, and mouse look is
            // re-initialised with the camera as view. Otherwise only the body is used for both.
            if (view != null && view.IsChildOf(controller.transform))
            {
                view.localRotation =
                    Quaternion.Euler(-6f, 0f, 0f);
                controller.mouseLook?.Init(controller.transform, view,
                    environment.input);
            }
            else
                controller.mouseLook?.Init(controller.transform,
                    controller.transform, environment != null
                        ? environment.input : null);
            // The message is sent without requiring a receiver, so a controller with no such
            // handler does not raise an error.
            controller.SendMessage("ResetVisualInterpolation",
                SendMessageOptions.DontRequireReceiver);
            Debug.Log("IXDEZA_SUMMONING face " + who +
                      " yaw=" + yaw.ToString("0") +
                      " distance=" + toCaller.magnitude.ToString("0.0"));
        }
    }
}
