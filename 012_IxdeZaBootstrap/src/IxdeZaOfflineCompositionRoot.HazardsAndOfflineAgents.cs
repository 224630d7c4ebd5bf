/*
 * Handles the player's world hazards and afflictions, and the lifecycle of offline agent sessions,
 * for the composition root. Meals, random cause rolls and heavy world damage all lead into
 * TryAfflictPlayer. ServiceHazards is called per update: it tracks the highest point reached while
 * airborne and the remaining breath, turning landings into damage through HurtByWorld and empty
 * lungs into the Drowning condition. For agents, BindOfflineAgent publishes a session into
 * _offlineAgents, composes its behavior and then records the actor in _offlineAgentActors and
 * _offlineAgentReservations; RebindOfflineAgent ends in that call, and TickOfflineAgents steps
 * scheduled sessions under a clamped budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Explicit offline dependency graph and native host for the single-player gameplay loop.
    /// </summary>
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Returns false only when afflictions are off, there is no affliction service, or the
        /// apply result is Invalid or RuntimeOwnerMismatch; every other result, Refreshed included,
        /// counts as success. The status line changes only for catalogued afflictions that were not
        /// merely refreshed. Intensified gets the worsening wording and any other accepted result
        /// gets the new-affliction wording, so re-applying a running affliction only logs.
        /// </summary>
        public bool TryAfflictPlayer(IxdeZa.Core.Content.ContentKey affliction, float seconds)
        {
            if (!AfflictionsApply || _afflictions == null)
                return false;
            var result = _afflictions.Apply(_actor, affliction, seconds);
            if (result == IxdeZa.Core.Simulation.AfflictionApplyResult.Invalid ||
                result == IxdeZa.Core.Simulation.AfflictionApplyResult.RuntimeOwnerMismatch)
                return false;
            if (IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.TryGet(affliction, out var entry) &&
                result != IxdeZa.Core.Simulation.AfflictionApplyResult.Refreshed)
            {
                _statusMessage = result == IxdeZa.Core.Simulation.AfflictionApplyResult.Intensified
                    ? $"{entry.Name} nặng thêm ({entry.Note})"
                    : $"Bạn bị {entry.Name.ToLowerInvariant()}. {entry.Note}";
            }
            Debug.Log($"IXDEZA_AFFLICTION {affliction} {result} seconds={seconds}");
            return true;
        }

        /// <summary>
        /// Each cause is rolled on its own, so one call can inflict several afflictions. NextDouble
        /// is in [0, 1), so after WornWardedChance adjusts for worn gear, a chance of 0 never fires
        /// and a chance of 1 or more always fires; with chance 0.25, a draw of 0.2 inflicts and a
        /// draw of 0.3 does not.
        /// </summary>
        private void RollAfflictions(
            System.Collections.Generic.IReadOnlyList<IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Cause> causes)
        {
            if (causes == null) return;
            for (int i = 0; i < causes.Count; i++)
            {
                double chance = WornWardedChance(causes[i].Affliction, causes[i].Chance);
                if (_afflictionRandom.NextDouble() < chance)
                    TryAfflictPlayer(causes[i].Affliction, causes[i].Seconds);
            }
        }

        /// <summary>
        /// Cures run before the meal's causes are rolled, so a meal that both cures and causes the
        /// same affliction can give it straight back. Each successful cure overwrites the status
        /// line, so the last cure's message wins unless a newly caused affliction replaces it.
        /// </summary>
        private void ApplyMealAfflictions(IxdeZa.Core.Content.ContentKey food)
        {
            if (!AfflictionsApply || _afflictions == null ||
                !IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.TryGetMeal(food, out var meal))
                return;
            for (int i = 0; i < meal.Cures.Count; i++)
                if (_afflictions.Cure(_actor, meal.Cures[i]) &&
                    IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.TryGet(meal.Cures[i], out var cured))
                    _statusMessage = $"Hết {cured.Name.ToLowerInvariant()}.";
            RollAfflictions(meal.Causes);
        }

        /// <summary>
        /// Gives the player a half-second window against repeated hits. A blow at t=10.0 is
        /// accepted and arms the guard until 10.5; a blow at 10.3 is refused, and one at exactly
        /// 10.5 is accepted because the check is strictly less-than.
        /// </summary>
        private bool TryTakePlayerBlow()
        {
            if (Time.time < _playerHurtGuardUntil) return false;
            _playerHurtGuardUntil = Time.time + 0.5f;
            return true;
        }

        /// <summary>
        /// While airborne, climbing is turned off and the character controller's step offset is
        /// capped at 0.2. _stepClimbHeld remembers that this method disabled climbing, so canClimb
        /// is switched back on only on landing, and only if this method turned it off.
        /// </summary>
        private void KeepStepClimbOnTheGround()
        {
            if (controller == null || controller.isFlying) return;
            // Nothing to do when climbing is already off and this method is not the one holding it
            // off.
            if (!_stepClimbHeld && !controller.canClimb) return;
            var cc = controller.characterController;
            if (controller.isGrounded)
            {
                if (_stepClimbHeld) { controller.canClimb = true; _stepClimbHeld = false; }
                return;
            }
            controller.canClimb = false;
            _stepClimbHeld = true;
            if (cc != null && cc.stepOffset > 0.2f) cc.stepOffset = 0.2f;
        }

        /// <summary>
        /// Drops any pending fall apex and the last known position, so the next ServiceHazards call
        /// cannot read a relocation as a fall or a jump. Breath is refilled to the full 12 seconds,
        /// and Drowning is cleared only when the player actor is valid.
        /// </summary>
        private void ResetHazards()
        {
            _fallTop = null;
            _hazardPositionKnown = false;
            _breath = 12f;
            if (_afflictions != null && _actor.IsValid)
                _afflictions.SetCondition(_actor, IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Drowning, false);
        }

        private void ServiceHazards()
        {
            Vector3 here = controller.transform.position;
            // A move of more than 8 units since the last call (64 is 8 squared) is treated as a
            // relocation rather than movement, so it cancels fall tracking instead of causing fall
            // damage.
            bool jumped = _hazardPositionKnown && (here - _hazardLastPosition).sqrMagnitude > 64f;
            _hazardLastPosition = here;
            _hazardPositionKnown = true;
            bool frozen = IsTravelArrivalHeld || IsSummoningDialogOpen || !controller.enabled;
            // Paused states, relocations, flight and water all discard the fall apex, so falls
            // into water or while flying never deal damage.
            if (frozen || jumped || controller.isFlying || controller.isInWater)
            {
                _fallTop = null;
            }
            else if (!controller.isGrounded)
            {
                // Keeps the highest y seen since leaving the ground; the first airborne call seeds
                // it with the current height.
                _fallTop = Mathf.Max(_fallTop ?? here.y, here.y);
            }
            else if (_fallTop is float top)
            {
                // Runs on the first grounded call after a tracked fall. An apex of 20 and landing
                // at 12 gives dropped = 8, which FallDamage converts to hit points.
                float dropped = top - here.y;
                _fallTop = null;
                int fall = IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.FallDamage(dropped);
                // SoftPaws halves fall damage rounding up: 5 becomes 3 and 1 stays 1, so a
                // damaging fall is never fully cancelled.
                if (fall > 0 && WornDoes(IxdeZa.Packs.BuiltIn.IsekaiAccessoryContent.Effect.SoftPaws))
                    fall = (fall + 1) / 2;
                if (fall > 0)
                    HurtByWorld(fall, $"Bạn ngã từ độ cao {dropped:0.#} khối: mất ");
            }
            // DeepLungs halves the breath drain, stretching a full 12-second breath to 24 seconds
            // underwater.
            float lungs = WornDoes(IxdeZa.Packs.BuiltIn.IsekaiAccessoryContent.Effect.DeepLungs)
                ? 0.5f
                : 1f;
            // Breath drains only while underwater and not frozen; otherwise it recovers at 4 per
            // second up to 12, so empty lungs refill in 3 seconds.
            if (!frozen && controller.isUnderwater)
                _breath = Mathf.Max(0f, _breath - Time.deltaTime * lungs);
            else
                _breath = Mathf.Min(12f, _breath + Time.deltaTime * 4f);
            // Drowning needs both empty breath and still being underwater, so surfacing ends it at
            // once even before breath recovers.
            bool drowning = _breath <= 0f && controller.isUnderwater;
            // The warning is set only on the call where Drowning is not yet present, not on every
            // drowning call.
            if (drowning && !_afflictions.Has(_actor, IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Drowning))
                _statusMessage = "Bạn hết hơi! Ngoi lên mặt nước ngay.";
            // Set every call, on or off, so the condition follows the breath state without
            // separate clear logic.
            _afflictions.SetCondition(_actor, IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Drowning, drowning);
        }

        /// <summary>
        /// Skipped for non-positive magnitude or while a creative publication is pending. The
        /// actor's current ability-state revision is read first and passed to the damage call, and
        /// nothing further happens if the damage is refused or deals nothing.
        /// </summary>
        private void HurtByWorld(int magnitude, string message)
        {
            if (magnitude <= 0 || HasPendingCreativePublication) return;
            IxdeZa.Core.Simulation.AbilityActorRuntimeSnapshot snap;
            if (!_abilityAuthority.TryGetActor(_actor, out snap)) return;
            int dealt;
            if (!_abilityAuthority.TryApplyDirectDamage(_actor, snap.AbilityState.Revision,
                    _activePack.CombatProfile.Health, magnitude,
                    out _, out dealt) || dealt <= 0) return;
            // The message passed in is a prefix; the damage actually dealt and a trailing word are
            // appended.
            _statusMessage = message + dealt + " máu.";
            Debug.Log($"IXDEZA_WORLD_HARM damage={dealt} {message}");
            // Any world hit of 10 or more also stuns for 0.8 seconds unless worn gear shakes it
            // off.
            if (dealt >= 10 && !WornShakesOffStun())
                TryAfflictPlayer(IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Stun, 0.8f);
        }

        /// <summary>
        /// Maps the catalog look of an affliction to the HUD look; any look not listed here shows
        /// as Plain.
        /// </summary>
        private static IxdeZa.UI.IxdeZaAfflictionLook HudLook(
            IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look look)
        {
            switch (look)
            {
                case IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look.Poison:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Poison;
                case IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look.Nausea:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Nausea;
                case IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look.Stun:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Stun;
                case IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look.Drowning:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Drowning;
                case IxdeZa.Packs.Isekai.Runtime.IsekaiAfflictions.Look.Bleeding:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Bleeding;
                default:
                    return IxdeZa.UI.IxdeZaAfflictionLook.Plain;
            }
        }

        public IsekaiAgentActions BindIsekaiAgentActions(OfflineAgentSession session)
        {
            // The session must be the exact object now stored for its actor, so a disposed or
            // replaced session for the same actor is refused by the reference check, and the guild
            // services must exist.
            if (session == null || _guildGameplay == null || _guildQuestHandoff == null ||
                !_offlineAgents.TryGetValue(session.Actor, out var current) || !ReferenceEquals(current, session))
                throw new InvalidOperationException("An admitted Isekai agent session is required.");
            return new IsekaiAgentActions(this, session);
        }

        public bool PopulateDefaultNpcs
        {
            get => populateDefaultNpcs;
            set => populateDefaultNpcs = value;
        }
        /// <summary>
        /// Fallback behavior source, used when a caller passes no compose function and before
        /// CreateDefaultNpcBehavior.
        /// </summary>
        public Func<OfflineAgentSession, BehaviorNode> DefaultNpcBehaviorFactory { get; set; }
        /// <summary>
        /// Builds a new list on each read, in dictionary enumeration order, leaving out sessions
        /// that have no host; with no sessions it returns a shared empty array.
        /// </summary>
        public IReadOnlyList<IxdeZaOfflineAgentHost> ActiveAgentHosts
        {
            get
            {
                if (_offlineAgents.Count == 0)
                {
                    return Array.Empty<IxdeZaOfflineAgentHost>();
                }
                var agents = new List<IxdeZaOfflineAgentHost>(_offlineAgents.Count);
                foreach (var session in _offlineAgents.Values)
                {
                    if (session.Host != null)
                    {
                        agents.Add(session.Host);
                    }
                }
                return agents;
            }
        }

        public IxdeZaOfflineAgentHost PopulateDefaultNpcHost(
            Vector3? spawnPosition = null,
            string hostName = null,
            Func<OfflineAgentSession, BehaviorNode> compose = null)
        {
            // Throws rather than spawning when the runtime is not ready or the mode is Creative.
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative)
                throw new InvalidOperationException("A ready non-creative runtime is required to populate an NPC host.");

            Vector3 position;
            if (spawnPosition.HasValue)
            {
                position = spawnPosition.Value;
            }
            else if (_selectedPack == IxdeZaBuiltInPack.Isekai && environment != null && environment.world != null)
            {
                // Scans the world's detail generators for the landmark generator; finding more
                // than one throws instead of picking one.
                var generators = environment.world.detailGenerators;
                IsekaiLandmarkGenerator landmark = null;
                for (int i = 0; i < generators.Length; ++i)
                {
                    if (generators[i] is IsekaiLandmarkGenerator generator)
                    {
                        if (landmark != null) throw new InvalidOperationException("Multiple IsekaiLandmarkGenerator instances found.");
                        landmark = generator;
                    }
                }

                if (landmark != null)
                {
                    // Spawns 2 units along x from the Moonfall centre and 1 unit above the
                    // published village floor.
                    position = new Vector3(
                        landmark.MoonfallCenterPosition.x + 2f,
                        landmark.PublishedVillageFloorY + 1f,
                        landmark.MoonfallCenterPosition.z);
                }
                else
                {
                    // Without a landmark, spawns 2 units along x and z from the player, or at the
                    // root's own position when there is no controller.
                    position = controller != null ? controller.transform.position + new Vector3(2f, 0f, 2f) : transform.position;
                }
            }
            else
            {
                position = controller != null ? controller.transform.position + new Vector3(2f, 0f, 2f) : transform.position;
            }

            // Factory order is the caller's compose, then DefaultNpcBehaviorFactory, then
            // CreateDefaultNpcBehavior.
            var behaviorFactory = compose ?? DefaultNpcBehaviorFactory ?? (s => CreateDefaultNpcBehavior(s));
            var name = string.IsNullOrEmpty(hostName) ? "NPC_MoonfallApprentice" : hostName;
            return SpawnNewAgentHost(position, behaviorFactory, hostName: name);
        }

        /// <summary>
        /// Rebinds each recorded agent actor that has no live session and returns how many rebind
        /// calls were made. An actor with a live session is skipped, so a second call rebinds only
        /// what is still missing.
        /// </summary>
        public int AutoRebindRestoredAgentHosts(
            Func<EntityId, OfflineAgentSession, BehaviorNode> compose = null)
        {
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative)
                throw new InvalidOperationException("A ready non-creative runtime is required to rebind agent hosts.");

            int rebound = 0;
            foreach (var actor in _offlineAgentActors)
            {
                if (_offlineAgents.ContainsKey(actor))
                    continue;

                // Copied per iteration so each lambda passes its own actor to the caller's compose
                // function.
                var currentActor = actor;
                Func<OfflineAgentSession, BehaviorNode> behaviorFactory = compose != null
                    ? s => compose(currentActor, s)
                    : DefaultNpcBehaviorFactory ?? (s => CreateDefaultNpcBehavior(s));

                var name = $"RestoredAgent_{actor.Value}";
                RebindAgentHost(currentActor, behaviorFactory, hostName: name);
                rebound++;
            }
            return rebound;
        }

        /// <summary>
        /// Does nothing when not ready or in Creative. A restored save with recorded agents rebinds
        /// them; with no recorded agents one default NPC is spawned; recorded agents without a
        /// restored save leave things unchanged.
        /// </summary>
        public void PopulateDefaultNpcHosts()
        {
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative)
                return;

            if (HasRestoredSave && _offlineAgentActors.Count > 0)
            {
                AutoRebindRestoredAgentHosts();
                return;
            }

            if (_offlineAgentActors.Count == 0)
            {
                PopulateDefaultNpcHost();
            }
        }

        /// <summary>
        /// Every path that cannot build commission work returns an action that fails at once: no
        /// motor, a pack other than Isekai, missing guild services, or no pickaxe in any inventory
        /// slot.
        /// </summary>
        public BehaviorNode CreateDefaultNpcBehavior(OfflineAgentSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            var motor = session.VoxelPlayMotor;
            if (motor == null)
                return new BehaviorAction(_ => BehaviorStatus.Failed);

            if (_selectedPack == IxdeZaBuiltInPack.Isekai && _guildGameplay != null && _guildQuestHandoff != null)
            {
                // Throws if the session is not the current admitted one for its actor.
                var actions = BindIsekaiAgentActions(session);
                var pickaxeId = _content.Resolve(BuiltInCraftingContent.PickaxeItemKey);
                bool hasPickaxe = false;
                if (session.TryGetInventory(out var inv))
                {
                    for (int slot = 0; slot < inv.SlotCount; ++slot)
                    {
                        if (inv.GetSlot(slot).Item == pickaxeId) { hasPickaxe = true; break; }
                    }
                }
                if (hasPickaxe)
                    return actions.ComposeNativeCommissionBehavior(motor, pickaxeId);
            }

            return new BehaviorAction(_ => BehaviorStatus.Failed);
        }

        /// <summary>
        /// Clamps the configured budget into 1..256, so 0 ticks one agent and 1000 ticks 256.
        /// </summary>
        public int OfflineAgentTickBudget => Mathf.Clamp(offlineAgentTickBudget, 1, 256);
        public int ScheduledOfflineAgentCount => _offlineAgentScheduler.Count;
        /// <summary>
        /// Returns a fresh sorted copy on each read, so callers cannot change the internal actor
        /// set.
        /// </summary>
        public IReadOnlyList<EntityId> OfflineAgentActors => CopySortedOfflineAgentActors();
        private EntityId[] CopySortedOfflineAgentActors()
        {
            if (_offlineAgentActors.Count == 0)
            {
                return Array.Empty<EntityId>();
            }
            var copy = new EntityId[_offlineAgentActors.Count];
            _offlineAgentActors.CopyTo(copy);
            Array.Sort(copy);
            return copy;
        }
        /// <summary>
        /// Linear scan over live sessions, used to stop one motor from driving two actors.
        /// </summary>
        private bool IsMotorBound(IAgentMotor motor)
        {
            foreach (var session in _offlineAgents.Values)
                if (session.OwnsMotor(motor)) return true;
            return false;
        }
        public void ScheduleOfflineAgent(OfflineAgentSession session)
        {
            // Only a simulating session that is still the current entry for its actor may be
            // scheduled; the scheduler keys its tick and completion callbacks by actor.
            if (session == null || !session.MaySimulate ||
                !_offlineAgents.TryGetValue(session.Actor, out var current) || !ReferenceEquals(current, session))
                throw new InvalidOperationException("A live admitted offline session is required.");
            _offlineAgentScheduler.Register(session.Actor, session.TickScheduled, session.CompleteScheduled);
        }
        private void TickOfflineAgents(double seconds)
        {
            // While a template enrollment holds the scene reservation, ticking pauses but the
            // schedule is kept.
            if (_templateAgentEnrollmentOwner?.HoldsSceneReservation == true)
                return;
            // Not ready or a pending creative publication clears the whole schedule, so sessions
            // must be scheduled again afterwards.
            if (!IsReady || HasPendingCreativePublication) { _offlineAgentScheduler.Clear(); return; }
            _offlineAgentScheduler.Tick(seconds, OfflineAgentTickBudget);
        }
        public OfflineAgentSession BindOfflineAgent(EntityId actor, IAgentMotor motor,
            Func<OfflineAgentSession, BehaviorNode> compose, AbilityVector originOffset = default)
        {
            // The enrollment mutation scope stays open until the method returns, across the throw
            // paths too.
            using var mutation = BeginAgentEnrollmentMutation();
            // The actor must be ready, distinct from the player, and already registered with the
            // ability authority and inventories.
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative || actor == _actor ||
                !_abilityAuthority.TryGetActor(actor, out _) || !_inventories.TryGetSnapshot(actor, out _) ||
                _agentVoxelTransactions == null)
                throw new InvalidOperationException("A ready, distinct registered actor and inventory are required.");
            if (_offlineAgents.ContainsKey(actor))
                throw new InvalidOperationException("Actor already has a behavior session.");
            if (IsMotorBound(motor)) throw new InvalidOperationException("A motor cannot be shared by different actor sessions.");
            // The runtime epoch is captured so that a runtime restart during construction or
            // composition is detected and the enrollment aborted.
            int attempt = _runtimeAttemptEpoch;
            var session = new OfflineAgentSession(this, actor, motor, originOffset);
            bool published = false;
            try
            {
                if (!session.MaySimulate || _runtimeAttemptEpoch != attempt)
                    throw new InvalidOperationException("Agent constructor lost its offline runtime owner.");
                // The session goes into the directory before composing, so compose code can see
                // it; the published flag picks Dispose or AbandonBeforeDirectoryPublication for
                // cleanup.
                _offlineAgents.Add(actor, session); published = true;
                _offlineAgentEnrollmentEpoch++;
                session.InitializeMotor(attempt);
                session.Compose(compose);
                // Checked again because composition runs caller code that may have changed
                // readiness, the epoch or the directory entry.
                if (!IsReady || _runtimeAttemptEpoch != attempt ||
                    !_offlineAgents.TryGetValue(actor, out var stillReserved) || !ReferenceEquals(stillReserved, session))
                    throw new InvalidOperationException("Agent enrollment lost its runtime owner during composition.");
                // Only after this point is the actor recorded as a saved agent and reserved; the
                // enrollment epoch rises once at publication and again here.
                _offlineAgentActors.Add(actor);
                _offlineAgentReservations[actor] = session;
                _offlineAgentEnrollmentEpoch++;
                return session;
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one rethrown.
                try { if (published) session.Dispose(); else session.AbandonBeforeDirectoryPublication(); } catch (Exception) { }
                throw;
            }
        }
        /// <summary>
        /// Needs an actor already recorded as an agent but without a live session, with ability,
        /// inventory and progression records, plus a fresh unbound motor and a finite offset.
        /// </summary>
        public OfflineAgentSession RebindOfflineAgent(EntityId actor, VoxelPlay4AgentMotor motor,
            Func<OfflineAgentSession, BehaviorNode> compose, AbilityVector originOffset = default)
        {
            using var mutation = BeginAgentEnrollmentMutation();
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative || compose == null ||
                !_offlineAgentActors.Contains(actor) || _offlineAgents.ContainsKey(actor) ||
                !_abilityAuthority.TryGetActor(actor, out var snapshot) ||
                !_inventories.TryGetSnapshot(actor, out _) ||
                !_progressions.TryGetSnapshot(actor, out _) ||
                motor == null || IsMotorBound(motor) || !originOffset.IsFinite)
                throw new InvalidOperationException(
                    "A restored admitted actor and a fresh unbound native motor are required.");
            // The saved position includes the origin offset, so it is subtracted: saved (10, 6, 3)
            // with offset (0, 1, 0) gives foot (10, 5, 3).
            var footPosition = new AbilityVector(
                snapshot.Position.X - originOffset.X,
                snapshot.Position.Y - originOffset.Y,
                snapshot.Position.Z - originOffset.Z);
            if (!motor.TryInitializeFootPosition(footPosition))
                throw new InvalidOperationException("The saved agent pose cannot initialize this native motor.");
            // BindOfflineAgent repeats its own checks and adds the actor to the directory.
            return BindOfflineAgent(actor, motor, compose, originOffset);
        }
        public IxdeZaOfflineAgentHost SpawnNewAgentHost(
            Vector3 position,
            Func<OfflineAgentSession, BehaviorNode> compose,
            AbilityVector? originOffset = null,
            EntityId actor = default,
            int inventorySlots = 16,
            int hotbarSlots = 8,
            string hostName = null,
            GameObject targetGameObject = null)
        {
            using var mutation = BeginAgentEnrollmentMutation();
            if (!IsReady || _selectedGameplayMode == WorldGameplayMode.Creative)
                throw new InvalidOperationException("A ready non-creative runtime is required to spawn an agent host.");

            if (compose == null)
                throw new ArgumentNullException(nameof(compose));

            // The default origin offset raises the occupied point 1 unit above the foot.
            AbilityVector offset = originOffset ?? new AbilityVector(0, 1.0, 0);
            if (!offset.IsFinite)
                throw new ArgumentException("Finite origin offset is required.", nameof(originOffset));

            // An invalid actor gets a new id; a supplied id must not be the player or an existing
            // agent, and is reserved when the allocator is the concrete EntityIdAllocator.
            if (!actor.IsValid)
            {
                if (_entityIds == null)
                    throw new InvalidOperationException("Entity ID allocator is not ready.");
                actor = _entityIds.Allocate();
            }
            else
            {
                if (actor == _actor)
                    throw new ArgumentException("Cannot spawn agent host using the player entity.", nameof(actor));
                if (_offlineAgentActors.Contains(actor) || _offlineAgents.ContainsKey(actor))
                    throw new InvalidOperationException($"Actor {actor.Value} is already registered as an agent.");
                if (_entityIds is EntityIdAllocator a)
                    a.Reserve(actor);
            }

            // Inventory and progression records are created only when missing, so a reused actor
            // keeps its existing records.
            if (!_inventories.TryGetSnapshot(actor, out _))
            {
                _inventories.Create(actor, inventorySlots, hotbarSlots);
            }

            if (!_progressions.TryGetSnapshot(actor, out _))
            {
                _progressions.Create(actor);
            }

            if (_abilityAuthority != null && !_abilityAuthority.TryGetActor(actor, out _))
            {
                // The spawn position is treated as one unit above the foot. Position (4, 11, 7)
                // gives foot (4, 10, 7), and with the default offset the occupied point is back at
                // (4, 11, 7).
                var footPosition = new AbilityVector(position.x, position.y - 1f, position.z);
                var occupiedPosition = new AbilityVector(
                    footPosition.X + offset.X,
                    footPosition.Y + offset.Y,
                    footPosition.Z + offset.Z);
                _abilityAuthority.RegisterActor(actor, occupiedPosition);
            }

            if (_creatureAuthority != null)
            {
                _creatureAuthority.RegisterActor(actor);
            }

            // A supplied GameObject is renamed only when a name is given, and gets a capsule
            // collider only if it has no collider at all.
            var gameObject = targetGameObject;
            if (gameObject == null)
            {
                gameObject = new GameObject(string.IsNullOrEmpty(hostName) ? $"OfflineAgent_{actor.Value}" : hostName);
                gameObject.transform.position = position;
                var capsule = gameObject.AddComponent<CapsuleCollider>();
                capsule.height = 2f;
                capsule.radius = 0.35f;
            }
            else
            {
                if (!string.IsNullOrEmpty(hostName))
                {
                    gameObject.name = hostName;
                }
                gameObject.transform.position = position;

                if (gameObject.GetComponent<Collider>() == null)
                {
                    var capsule = gameObject.AddComponent<CapsuleCollider>();
                    capsule.height = 2f;
                    capsule.radius = 0.35f;
                }
            }

            // An existing host component is reused instead of adding a second one.
            var host = gameObject.GetComponent<IxdeZaOfflineAgentHost>();
            if (host == null)
            {
                host = gameObject.AddComponent<IxdeZaOfflineAgentHost>();
            }

            // Run runtime wiring
            host.Run(this, actor, compose, offset, false);
            // The host returned here has already been wired by Run.
            return host;
        }
    }
}
