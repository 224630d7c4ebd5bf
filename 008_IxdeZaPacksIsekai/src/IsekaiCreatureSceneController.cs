/*
 * Spawns and drives scene views for creatures held by a creature-interaction authority, in three
 * modes: a local authority (Initialize), a replicated session (InitializeReplicated), or saved
 * snapshots backed by an ability authority (InitializePersisted). Each Update refreshes persisted
 * views, casts a ray from the screen centre to pick a target, and turns Q and E presses into
 * weaken or defeat requests. Results come back either straight from the authority (TryExecute) or
 * later through session events, and both paths apply the returned snapshot to the matching view,
 * set the feedback text and raise InteractionCompleted. A separate template-presentation
 * reservation lets one owner object lock the current view set to one thread and one frame;
 * persisted initialization throws while it is held, and view refresh pauses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>Optional local presenter for the two representative creature entities.</summary>
    [DisallowMultipleComponent]
    public sealed class IsekaiCreatureSceneController : MonoBehaviour
    {
        /// <summary>
        /// Views in spawn order; TryFindActor searches it linearly and the template reservation
        /// compares it index by index.
        /// </summary>
        private readonly List<IsekaiCreatureActorView> _actors = new List<IsekaiCreatureActorView>(2);
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; hits beyond 32 in one frame are dropped.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[32];
        /// <summary>
        /// Assigned only by InitializePersisted; while it stays null, IsPersistedTargetAlive treats
        /// every target as alive and RefreshPersistedViews does nothing.
        /// </summary>
        private AbilityAuthority _persistedAbilities;
        private ResolvedCombatProfile _persistedCombat;
        private string _feedback = "Hướng tâm ngắm vào sinh vật để nhận diện mục tiêu.";
        /// <summary>
        /// Non-null while a template reservation is held; the thread, frame, view array and
        /// acquired count below belong to that reservation and are reset together on release.
        /// </summary>
        private object _templatePresentationOwner;
        private int _templatePresentationThread;
        private int _templatePresentationFrame;
        /// <summary>
        /// Above zero while persisted initialization or view refresh is running, so a reservation
        /// cannot start or stay valid in the middle of those changes.
        /// </summary>
        private int _presentationExecutionDepth;
        /// <summary>
        /// Set by OnEnable or OnDisable during a reservation, which makes
        /// RequireTemplatePresentation fail until the owner releases.
        /// </summary>
        private bool _templatePresentationInvalidated;
        private IsekaiCreatureActorView[] _templatePresentationViews;
        /// <summary>
        /// Count of views in _templatePresentationViews that have actually been reserved, so a
        /// failed or later release only touches those.
        /// </summary>
        private int _templatePresentationAcquired;

        /// <summary>
        /// Resources paths for the two supported prefabs; PersistedResourcePath maps creature keys
        /// to these.
        /// </summary>
        private const string ForestSpriteResourcePath = "Worlds/Isekai/Creatures/ForestSprite";
        private const string RoadMimicResourcePath = "Worlds/Isekai/Creatures/RoadMimic";
        /// <summary>Bounded player targeting range shared by both action keys.</summary>
        public const float TargetRange = 12f;

        /// <summary>Whether both supported creatures have been spawned.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Local or persisted authority; in replicated mode requests go through _session instead.
        /// </summary>
        private CreatureInteractionAuthority _authority;
        private IIsekaiCreatureInteractionSession _session;
        private EntityId _actorId;
        private Camera _camera;
        private IsekaiCreatureActorView _target;
        [SerializeField] private bool showDeveloperDiagnostics;

        /// <summary>Gets or sets the local diagnostic panel without changing authority state.</summary>
        public bool ShowDeveloperDiagnostics
        {
            // Only affects OnGUI; authority state is untouched.
            get => showDeveloperDiagnostics;
            set => showDeveloperDiagnostics = value;
        }

        /// <summary>Raised only when authority has processed a requested action.</summary>
        public event Action<CreatureInteractionExecutionResult> InteractionCompleted;
        /// <summary>Represented creature presenters.</summary>
        public IReadOnlyList<IsekaiCreatureActorView> Actors => _actors;
        /// <summary>Currently raycast-targeted creature, if any.</summary>
        public IsekaiCreatureActorView CurrentTarget => _target;
        /// <summary>Latest authority-result message shown locally.</summary>
        public string Feedback => _feedback;
        /// <summary>Current actor mana read from Core.Simulation resource state.</summary>
        public int Mana => IsInitialized
            ? (_session?.Mana ?? _authority.GetActorStat(_actorId, BuiltInWorldPackIds.Mana))
            : 0;

        /// <summary>
        /// Throws unless the pack's root manifest is Isekai with a combat profile, and unless every
        /// species maps to a supported path whose prefab loads and carries an
        /// IsekaiCreatureActorView. An empty species list passes once the pack check succeeds.
        /// </summary>
        public static void ValidatePersistedPopulation(ActiveWorldPackSet pack, IEnumerable<ContentKey> species)
        {
            if (pack is null || pack.RootManifest.Id != BuiltInWorldPackIds.Isekai || pack.CombatProfile is null)
                throw new InvalidOperationException("Persisted creature presentation requires the Isekai combat pack.");
            foreach (ContentKey key in species)
            {
                // An unknown key throws inside PersistedResourcePath before any load is attempted.
                GameObject prefab = Resources.Load<GameObject>(PersistedResourcePath(key));
                if (prefab == null || prefab.GetComponent<IsekaiCreatureActorView>() == null) throw new InvalidOperationException(
                    "Persisted creature has no supported view: " + key.Value);
            }
        }

        /// <summary>
        /// Only the forest-sprite and road-mimic keys have views; every other key throws.
        /// </summary>
        private static string PersistedResourcePath(ContentKey key)
        {
            if (key == BuiltInWorldPackIds.ForestSpriteCreature) return ForestSpriteResourcePath;
            if (key == BuiltInWorldPackIds.RoadMimicCreature) return RoadMimicResourcePath;
            throw new InvalidOperationException("Persisted creature has no supported view: " + key.Value);
        }

        /// <summary>
        /// Converts a saved position to a Unity vector and rejects it if any component is NaN or
        /// infinite after conversion to float, so a bad save cannot place a view at an unusable
        /// position.
        /// </summary>
        public static Vector3 PersistedScenePosition(AbilityVector position)
        {
            var value = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
            if (float.IsNaN(value.x) || float.IsInfinity(value.x) || float.IsNaN(value.y) ||
                float.IsInfinity(value.y) || float.IsNaN(value.z) || float.IsInfinity(value.z))
                throw new InvalidOperationException("Persisted creature position is outside the supported scene range.");
            return value;
        }

        /// <summary>
        /// Reads saved creature snapshots and spawns their supported views.
        /// </summary>
        public void InitializePersisted(
            ActiveWorldPackSet pack,
            CreatureInteractionAuthority creatures,
            AbilityAuthority abilities,
            EntityId owner,
            Camera targetCamera)
        {
            // Persisted initialization is refused while a template reservation is held, and the
            // depth counter keeps a reservation from starting while it runs.
            RequireTemplatePresentationMutation();
            _presentationExecutionDepth++;
            try
            {
            // Each initializer refuses a second call, so one controller serves a single mode.
            if (IsInitialized) throw new InvalidOperationException("Isekai creature scene is already initialized.");
            // The creature authority has to be bound to this pack and this ability authority,
            // otherwise health and positions would come from a different store.
            if (abilities is null || creatures is null || !creatures.IsBoundTo(pack, abilities))
                throw new InvalidOperationException("Creature presentation requires the authoritative shared resource store.");
            if (!owner.IsValid || !abilities.TryGetActor(owner, out _))
                throw new InvalidOperationException("Creature presentation requires the admitted owner.");
            // First pass: every snapshot needs an ability actor with a finite position and a
            // supported species before any field is assigned, so a bad save fails without leaving
            // a half-built scene.
            IReadOnlyList<CreatureInteractionSnapshot> snapshots = creatures.CaptureSnapshots();
            var ordered = new List<ContentKey>();
            foreach (CreatureInteractionSnapshot snapshot in snapshots)
            {
                if (!abilities.TryGetActor(snapshot.EntityId, out var creature))
                    throw new InvalidOperationException("Creature presentation is missing its ability actor.");
                // Called only for its validation; the result is discarded.
                PersistedScenePosition(creature.Position);
                ordered.Add(snapshot.CreatureKey);
            }
            ValidatePersistedPopulation(pack, ordered);
            _authority = creatures;
            _actorId = owner;
            // Falls back to the main camera when none is given; UpdateTarget looks again each
            // frame if this is still null.
            _camera = targetCamera != null ? targetCamera : Camera.main;
            _persistedAbilities = abilities;
            _persistedCombat = pack.CombatProfile;
            foreach (CreatureInteractionSnapshot snapshot in snapshots)
            {
                // The result is ignored because the first pass already confirmed each actor
                // exists.
                abilities.TryGetActor(snapshot.EntityId, out var creature);
                Spawn(PersistedResourcePath(snapshot.CreatureKey), snapshot.EntityId, snapshot.CreatureKey,
                    PersistedScenePosition(creature.Position), null);
            }
            IsInitialized = true;
            // Runs right after spawning so defeated creatures are hidden and positions match the
            // store before the first frame.
            RefreshPersistedViews();
            }
            finally
            {
                _presentationExecutionDepth--;
            }
        }
        /// <summary>
        /// Alive means the actor still exists, has the profile's health resource, and that health
        /// is above DefeatedAt. With DefeatedAt 0, health 1 is alive and health 0 is not. Outside
        /// persisted mode it always returns true.
        /// </summary>
        private bool IsPersistedTargetAlive(EntityId actor)
        {
            return _persistedAbilities is null || _persistedAbilities.TryGetActor(actor, out var creature) &&
                creature.TryGetResource(_persistedCombat.Health, out int health) && health > _persistedCombat.DefeatedAt;
        }

        /// <summary>
        /// Runs every Update: it hides defeated creatures, moves views to their stored positions
        /// and reapplies the authority snapshot. It returns at once while a template reservation is
        /// held, which freezes the reserved views.
        /// </summary>
        private void RefreshPersistedViews()
        {
            if (_templatePresentationOwner != null) return;
            _presentationExecutionDepth++;
            try
            {
                if (_persistedAbilities is null) return;
                foreach (IsekaiCreatureActorView view in _actors)
                {
                    // Unity's null check also skips views whose objects were destroyed.
                    if (view == null) continue;
                    bool alive = IsPersistedTargetAlive(view.EntityId);
                    view.gameObject.SetActive(alive);
                    if (_persistedAbilities.TryGetActor(view.EntityId, out AbilityActorRuntimeSnapshot creature))
                        view.transform.position = PersistedScenePosition(creature.Position);
                    if (_authority.TryGetSnapshot(view.EntityId, out CreatureInteractionSnapshot snapshot))
                        view.ApplySnapshot(snapshot);
                }
            }
            finally
            {
                _presentationExecutionDepth--;
            }
        }


        /// <summary>
        /// Byte estimate of 512 plus 256 per view; two views give 512 + 512 = 1024. A negative
        /// count throws.
        /// </summary>
        internal static long TemplatePresentationMetadataBytes(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            return checked(512L + 256L * count);
        }

        /// <summary>
        /// Returns false without changing state unless no reservation or presentation step is
        /// active, the controller exists and is initialized, it is not in replicated mode, it uses
        /// exactly these authorities, and the view count equals prepaidCount.
        /// </summary>
        internal bool TryReserveTemplatePresentation(
            object owner,
            CreatureInteractionAuthority creatures,
            AbilityAuthority abilities,
            int prepaidCount)
        {
            if (owner is null || _templatePresentationOwner != null || _presentationExecutionDepth != 0 ||
                this == null || !IsInitialized || _session != null || !ReferenceEquals(_authority, creatures) ||
                !ReferenceEquals(_persistedAbilities, abilities) || creatures is null || abilities is null ||
                _actors.Count != prepaidCount)
                return false;
            // Copies the current membership so RequireTemplatePresentation can detect views added
            // or replaced later.
            IsekaiCreatureActorView[] views = _actors.ToArray();
            _templatePresentationThread = Thread.CurrentThread.ManagedThreadId;
            _templatePresentationFrame = Time.frameCount;
            _templatePresentationViews = views;
            _templatePresentationAcquired = 0;
            _templatePresentationInvalidated = false;
            // State is recorded before any view is reserved so that a failure partway through can
            // be undone by ReleaseTemplatePresentationIfOwned.
            _templatePresentationOwner = owner;
            bool success = false;
            try
            {
                foreach (IsekaiCreatureActorView view in views)
                {
                    // A view that is missing, uninitialized, already held by this owner or refuses
                    // the reservation ends the attempt; views already reserved are released in the
                    // finally block.
                    if (view == null || !view.IsInitialized || view.IsTemplatePresentationReservedBy(owner) ||
                        !view.TryReserveTemplatePresentation(owner)) return false;
                    _templatePresentationAcquired++;
                }
                // Runs the full check once so a reservation only succeeds if it would also pass
                // validation right away.
                RequireTemplatePresentation(owner, creatures, abilities);
                success = true;
                return true;
            }
            finally
            {
                if (!success) ReleaseTemplatePresentationIfOwned(owner);
            }
        }

        /// <summary>
        /// Throws unless the reservation still belongs to this owner, on the same thread and Unity
        /// frame, with no enable or disable since, no presentation step running, the same
        /// authorities, and views identical in number and order to those captured. Each view then
        /// checks its own reservation.
        /// </summary>
        internal void RequireTemplatePresentation(
            object owner,
            CreatureInteractionAuthority creatures,
            AbilityAuthority abilities)
        {
            if (owner is null || !ReferenceEquals(owner, _templatePresentationOwner) ||
                _templatePresentationThread != Thread.CurrentThread.ManagedThreadId ||
                _templatePresentationInvalidated || _presentationExecutionDepth != 0 ||
                this == null || _templatePresentationFrame != Time.frameCount || !IsInitialized ||
                _session != null || !ReferenceEquals(_authority, creatures) ||
                !ReferenceEquals(_persistedAbilities, abilities) ||
                _templatePresentationViews is null || _actors.Count != _templatePresentationViews.Length)
                throw new InvalidOperationException("Template creature presentation owner is no longer current.");
            for (int index = 0; index < _templatePresentationViews.Length; index++)
            {
                IsekaiCreatureActorView view = _templatePresentationViews[index];
                // Compares by reference so a different view at the same index counts as a
                // membership change.
                if (!ReferenceEquals(view, _actors[index]) || view == null)
                    throw new InvalidOperationException("Template creature presentation membership changed.");
                view.RequireTemplatePresentation(owner);
            }
        }

        /// <summary>
        /// Returns false for a non-owner and changes nothing. For the owner it releases only the
        /// acquired views and resets every reservation field, so a new reservation can start.
        /// </summary>
        internal bool ReleaseTemplatePresentationIfOwned(object owner)
        {
            if (owner is null || !ReferenceEquals(owner, _templatePresentationOwner)) return false;
            // Release from another thread throws instead of clearing state.
            if (_templatePresentationThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Template creature presentation changed thread.");
            for (int index = 0; index < _templatePresentationAcquired; index++)
                _templatePresentationViews[index].ReleaseTemplatePresentationIfOwned(owner);
            _templatePresentationAcquired = 0;
            _templatePresentationViews = null;
            _templatePresentationOwner = null;
            _templatePresentationInvalidated = false;
            _templatePresentationThread = _templatePresentationFrame = 0;
            return true;
        }

        private void RequireTemplatePresentationMutation()
        {
            if (_templatePresentationOwner != null)
                throw new InvalidOperationException("Template creature presentation excludes this mutation.");
        }

        /// <summary>
        /// Enabling or disabling during a reservation does not release it; later checks fail until
        /// the owner calls release.
        /// </summary>
        private void OnEnable()
        {
            if (_templatePresentationOwner != null) _templatePresentationInvalidated = true;
        }

        private void OnDisable()
        {
            if (_templatePresentationOwner != null) _templatePresentationInvalidated = true;
        }

        /// <summary>Spawns both supported creatures against a local authority.</summary>
        public void Initialize(
            CreatureInteractionAuthority authority,
            EntityId actorId,
            EntityId forestSpriteEntity,
            EntityId roadMimicEntity,
            Camera targetCamera,
            System.Func<Vector3, float> groundHeight)
        {
            // Sets up local mode: IDs are checked, then both creatures are placed by the shared
            // layout around the origin.
            if (IsInitialized) throw new InvalidOperationException("Isekai creature scene is already initialized.");
            // Assigned before the ID checks, so a rejected ID still leaves this authority set,
            // with IsInitialized false.
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            if (!actorId.IsValid) throw new ArgumentException("Actor ID must be valid.", nameof(actorId));
            if (!forestSpriteEntity.IsValid) throw new ArgumentException("Forest-sprite entity ID must be valid.", nameof(forestSpriteEntity));
            if (!roadMimicEntity.IsValid) throw new ArgumentException("Road-mimic entity ID must be valid.", nameof(roadMimicEntity));
            _actorId = actorId;
            _camera = targetCamera != null ? targetCamera : Camera.main;
            InitializeViews(forestSpriteEntity, roadMimicEntity, groundHeight, Vector3.zero);
        }

        /// <summary>Spawns every supported replicated creature using one authoritative request lane.</summary>
        public void InitializeReplicated(
            IIsekaiCreatureInteractionSession session,
            EntityId forestSpriteEntity,
            EntityId roadMimicEntity,
            Camera targetCamera,
            System.Func<Vector3, float> groundHeight,
            Vector3 layoutAnchor)
        {
            // Replicated mode: later snapshots and command results arrive through session events,
            // subscribed before spawning and removed in OnDestroy.
            if (IsInitialized) throw new InvalidOperationException("Isekai creature scene is already initialized.");
            _session = session ?? throw new ArgumentNullException(nameof(session));
            if (!forestSpriteEntity.IsValid) throw new ArgumentException("Forest-sprite entity ID must be valid.", nameof(forestSpriteEntity));
            if (!roadMimicEntity.IsValid) throw new ArgumentException("Road-mimic entity ID must be valid.", nameof(roadMimicEntity));
            _camera = targetCamera != null ? targetCamera : Camera.main;
            _session.CommandCompleted += HandleReplicatedCommandCompleted;
            _session.SnapshotChanged += HandleReplicatedSnapshotChanged;
            InitializeViews(forestSpriteEntity, roadMimicEntity, groundHeight, layoutAnchor);
        }

        /// <summary>
        /// Shared by local and replicated setup: both creatures are placed by
        /// IsekaiNetworkCreatureLayout relative to the anchor, and the controller is marked
        /// initialized only after both spawns succeed.
        /// </summary>
        private void InitializeViews(
            EntityId forestSpriteEntity,
            EntityId roadMimicEntity,
            System.Func<Vector3, float> groundHeight,
            Vector3 layoutAnchor)
        {
            Spawn(
                ForestSpriteResourcePath,
                forestSpriteEntity,
                BuiltInWorldPackIds.ForestSpriteCreature,
                IsekaiNetworkCreatureLayout.Resolve(BuiltInWorldPackIds.ForestSpriteCreature, layoutAnchor, groundHeight),
                null);
            Spawn(
                RoadMimicResourcePath,
                roadMimicEntity,
                BuiltInWorldPackIds.RoadMimicCreature,
                IsekaiNetworkCreatureLayout.Resolve(BuiltInWorldPackIds.RoadMimicCreature, layoutAnchor, groundHeight),
                null);
            IsInitialized = true;
        }

        /// <summary>Finds the target view and lets its authority adapter resolve the requested action.</summary>
        public bool TryExecute(EntityId targetId, ContentKey actionKey, out CreatureInteractionExecutionResult result)
        {
            // A false return can still mean a processed request; only the Executed status returns
            // true, while feedback and the event follow every request the authority handled.
            result = default;
            if (!IsInitialized || !TryFindActor(targetId, out IsekaiCreatureActorView actor)) return false;
            // In persisted mode a defeated target is refused before reaching the authority; in
            // other modes this check always passes.
            if (!IsPersistedTargetAlive(targetId)) return false;
            if (!_authority.TryGetSnapshot(targetId, out var target)) return false;
            // Passes the revision just read so the authority can report RevisionConflict if the
            // target changed in the meantime.
            result = _authority.Execute(_actorId, targetId, target.Revision, actionKey);
            // Applies the returned snapshot only if it names a valid entity.
            if (result.Snapshot.EntityId.IsValid) actor.ApplySnapshot(result.Snapshot);
            _feedback = FormatFeedback(actor, result);
            InteractionCompleted?.Invoke(result);
            return result.Status == CreatureInteractionExecutionStatus.Executed;
        }

        /// <summary>Submits an explicit target and revision to authority without optimistic replication state.</summary>
        public bool TrySubmit(EntityId targetId, ContentKey actionKey)
        {
            // Without a session the request runs at once against the local authority.
            if (_session is null)
            {
                return TryExecute(targetId, actionKey, out _);
            }
            if (!IsInitialized || !TryFindActor(targetId, out IsekaiCreatureActorView actor) ||
                !_session.TryGetSnapshot(targetId, out CreatureInteractionSnapshot target)) return false;
            // The session only queues the request; the outcome arrives later through
            // HandleReplicatedCommandCompleted, so this feedback confirms sending, not success.
            bool submitted = _session.Submit(targetId, target.Revision, actionKey);
            _feedback = submitted
                ? "Đã gửi yêu cầu " + (actionKey == BuiltInWorldPackIds.WeakenMonster ? "làm suy yếu" : "hạ gục") + " " + actor.DisplayName + "."
                : "Không thể gửi yêu cầu tương tác lúc này.";
            return submitted;
        }

        /// <summary>Resolves a presenter by authority entity without exposing Unity component lookup to callers.</summary>
        public bool TryGetActor(EntityId entityId, out IsekaiCreatureActorView actor)
        {
            return TryFindActor(entityId, out actor);
        }

        /// <summary>
        /// Takes the initial snapshot from the session if there is one, else from the authority,
        /// and throws if it is missing, so every view starts with authority state.
        /// </summary>
        private void Spawn(
            string resourcePath,
            EntityId entityId,
            ContentKey creatureKey,
            Vector3 horizontalPosition,
            System.Func<Vector3, float> groundHeight)
        {
            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null) throw new InvalidOperationException($"Isekai creature prefab is missing at Resources/{resourcePath}.");
            if (!(_session != null
                ? _session.TryGetSnapshot(entityId, out CreatureInteractionSnapshot snapshot)
                : _authority.TryGetSnapshot(entityId, out snapshot)))
                throw new InvalidOperationException($"Creature authority has no snapshot for {entityId}.");
            Vector3 position = horizontalPosition;
            // If a height sampler is given, a finite height h sets y to h + 0.55 (h = 2 gives
            // 2.55); NaN or infinite heights keep the given position.
            if (groundHeight != null)
            {
                float height = groundHeight(position);
                if (!float.IsNaN(height) && !float.IsInfinity(height))
                {
                    position.y = height + 0.55f;
                }
            }
            // Views are parented under this controller's transform.
            var instance = Instantiate(prefab, position, Quaternion.identity, transform);
            var actor = instance.GetComponent<IsekaiCreatureActorView>();
            if (actor == null)
            {
                // Destroys the instance before throwing so no unrecognized object is left in the
                // scene.
                Destroy(instance);
                throw new InvalidOperationException($"Creature prefab has no IsekaiCreatureActorView: {resourcePath}");
            }
            actor.Initialize(entityId, creatureKey, snapshot);
            _actors.Add(actor);
        }

        private void Update()
        {
            // Order matters: views are refreshed first so the raycast sees current positions and
            // visibility, then input acts on the target just chosen.
            if (!IsInitialized) return;
            RefreshPersistedViews();
            UpdateTarget();
            Keyboard keyboard = Keyboard.current;
            if (keyboard is null || _target == null) return;
            // Q takes precedence when both keys are pressed in the same frame.
            if (keyboard.qKey.wasPressedThisFrame)
            {
                TrySubmit(_target.EntityId, BuiltInWorldPackIds.WeakenMonster);
            }
            else if (keyboard.eKey.wasPressedThisFrame)
            {
                TrySubmit(_target.EntityId, BuiltInWorldPackIds.DefeatMonster);
            }
        }

        /// <summary>
        /// Results without a valid snapshot entity or with no matching view still raise the event,
        /// with a generic refusal message that includes the status.
        /// </summary>
        private void HandleReplicatedCommandCompleted(CreatureInteractionExecutionResult result)
        {
            if (!result.Snapshot.EntityId.IsValid || !TryFindActor(result.Snapshot.EntityId, out IsekaiCreatureActorView actor))
            {
                _feedback = "Tương tác bị từ chối: " + result.Status + ".";
                InteractionCompleted?.Invoke(result);
                return;
            }
            actor.ApplySnapshot(result.Snapshot);
            _feedback = FormatFeedback(actor, result);
            InteractionCompleted?.Invoke(result);
        }

        /// <summary>
        /// Pushed state changes update the matching view; snapshots for unknown entities are
        /// ignored.
        /// </summary>
        private void HandleReplicatedSnapshotChanged(CreatureInteractionSnapshot snapshot)
        {
            if (TryFindActor(snapshot.EntityId, out IsekaiCreatureActorView actor)) actor.ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Casts a ray from the viewport centre up to TargetRange, ignoring triggers.
        /// RaycastNonAlloc returns hits in no set order, so each hit closer than the best so far
        /// replaces it. With a wall at 3 and a creature at 5 the result is null whatever the order;
        /// with the creature at 2 it wins.
        /// </summary>
        private void UpdateTarget()
        {
            if (_camera == null) _camera = Camera.main;
            IsekaiCreatureActorView next = null;
            if (_camera != null)
            {
                Ray ray = _camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
                int count = Physics.RaycastNonAlloc(ray, _hits, TargetRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                for (int index = 0; index < count; index++)
                {
                    RaycastHit hit = _hits[index];
                    if (hit.distance >= nearest)
                    {
                        continue;
                    }
                    IsekaiCreatureActorView actor = hit.collider.GetComponentInParent<IsekaiCreatureActorView>();
                    if (actor == null)
                    {
                        // Obstructing world geometry ends this frame's target even if an actor appears behind it.
                        nearest = hit.distance;
                        next = null;
                        continue;
                    }
                    nearest = hit.distance;
                    next = actor;
                }
            }
            // The highlight is only switched when the target changes, so the old view is cleared
            // before the new one is marked.
            if (ReferenceEquals(next, _target)) return;
            if (_target != null) _target.SetTargeted(false);
            _target = next;
            if (_target != null) _target.SetTargeted(true);
        }

        /// <summary>
        /// Linear search is enough for the small view list; the first match wins and destroyed
        /// views are skipped.
        /// </summary>
        private bool TryFindActor(EntityId entityId, out IsekaiCreatureActorView actor)
        {
            for (int index = 0; index < _actors.Count; index++)
            {
                IsekaiCreatureActorView candidate = _actors[index];
                if (candidate != null && candidate.EntityId == entityId)
                {
                    actor = candidate;
                    return true;
                }
            }
            actor = null;
            return false;
        }

        /// <summary>
        /// Turns the status into player feedback; on success it shows the new corruption from the
        /// snapshot and the mana left from the resource result. Statuses without their own case
        /// fall back to a refusal that includes the status name.
        /// </summary>
        private static string FormatFeedback(IsekaiCreatureActorView view, CreatureInteractionExecutionResult result)
        {
            switch (result.Status)
            {
                case CreatureInteractionExecutionStatus.Executed:
                    // Any action other than WeakenMonster gets the defeat label.
                    string label = result.ActionKey == BuiltInWorldPackIds.WeakenMonster ? "Làm suy yếu" : "Hạ gục";
                    return label + " " + view.DisplayName + " thành công — nguy hiểm "
                        + result.Snapshot.Corruption + ", mana " + result.ResourceResult.CurrentValue + ".";
                case CreatureInteractionExecutionStatus.CannotDefeatCandidate:
                    return view.DisplayName + " còn quá nguy hiểm; hãy làm suy yếu trước khi hạ gục.";
                case CreatureInteractionExecutionStatus.NotEnoughMana:
                    return "Không đủ mana để dùng kỹ năng.";
                case CreatureInteractionExecutionStatus.TargetDefeated:
                    return view.DisplayName + " đã được xử lý.";
                case CreatureInteractionExecutionStatus.RevisionConflict:
                    return "Trạng thái mục tiêu vừa thay đổi; hãy thử lại.";
                default:
                    return "Tương tác bị từ chối: " + result.Status + ".";
            }
        }

        private void OnGUI()
        {
            if (!showDeveloperDiagnostics || !IsInitialized) return;
            // The maximum shown after the slash is fixed text, not read from the resource.
            string text = "Mana " + Mana + "/100   |   Q Làm suy yếu   |   E Hạ gục";
            if (_target != null)
            {
                CreatureInteractionSnapshot snapshot = _target.Snapshot;
                text += "\nMục tiêu: " + _target.DisplayName
                    + "   Nguy hiểm " + snapshot.Corruption
                    + "   Rev " + snapshot.Revision
                    + "   " + FormatResolution(snapshot.Resolution);
            }
            else text += "\nMục tiêu: —";
            text += "\n" + _feedback;
            // Width is capped at 560 and otherwise leaves 12-pixel margins; on a 480-pixel screen
            // it is 456.
            GUI.Box(new Rect(12f, 48f, Mathf.Min(Screen.width - 24f, 560f), 68f), text);
        }

        /// <summary>
        /// Every value except Neutralized and Defeated is shown as still in combat.
        /// </summary>
        private static string FormatResolution(CreatureInteractionResolution resolution)
        {
            switch (resolution)
            {
                case CreatureInteractionResolution.Neutralized: return "Đã trấn an";
                case CreatureInteractionResolution.Defeated: return "Đã hạ";
                default: return "Đang giao chiến";
            }
        }

        /// <summary>
        /// Removes the session handlers this controller added and clears the target highlight, so
        /// no callbacks or highlight point back at a destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            if (_session != null)
            {
                _session.CommandCompleted -= HandleReplicatedCommandCompleted;
                _session.SnapshotChanged -= HandleReplicatedSnapshotChanged;
            }
            if (_target != null)
            {
                _target.SetTargeted(false);
            }
            _actors.Clear();
        }
    }
}
