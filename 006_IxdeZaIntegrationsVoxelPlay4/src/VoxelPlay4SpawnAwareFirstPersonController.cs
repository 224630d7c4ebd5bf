/*
 * Extends the Voxel Play first-person controller with three guarded workflows: an exclusive motion
 * reservation for an outside owner, a staged restore of a saved owner position, and a tracked
 * initial spawn. A reservation snapshots the controller, capsule, camera, transform and mode bits.
 * RequireTemplateControllerMotion later demands that none of these changed, on the same thread and
 * in the same frame. While a reservation is held, the per-frame updates are skipped and the
 * mutating overrides throw, unless a lifecycle or origin-shift callback is running; such a
 * callback marks the reservation invalidated instead. An owner restore runs Begin, then repeated
 * Request calls until IsOwnerPositionRestoreReady, then Complete, while the spawn coroutine wraps
 * the native one and records completion only for the latest attempt in an unchanged environment
 * and world.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4SpawnAwareFirstPersonController : VoxelPlayFirstPersonController
    {
        internal const int TemplateControllerMetadataBytes = 512;
        /// <summary>
        /// Private base-class fields are read by name through reflection, and each is null when no
        /// such field exists. HasPendingStreamingWait treats a missing field as pending,
        /// RetireNativeWorldHitAliases throws, and the owner restore refuses to start.
        /// </summary>
        private static readonly FieldInfo StreamingWait =
            typeof(VoxelPlayFirstPersonController).GetField(
                "waitingForStreamingChunk",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo NativePlaceOnAirCells =
            typeof(VoxelPlayFirstPersonController).GetField(
                "placeOnAirCells",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Per-chunk requested and applied geometry revisions. A chunk counts as settled only when
        /// the two values are equal.
        /// </summary>
        private static readonly FieldInfo RequestedGeometry =
            typeof(VoxelChunk).GetField(
                "geometryRevisionRequested",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo AppliedGeometry =
            typeof(VoxelChunk).GetField(
                "geometryRevisionApplied",
                BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Non-null exactly while an owner holds a motion reservation. The snapshot fields below
        /// are filled when it is taken.
        /// </summary>
        private object _templateControllerOwner;
        private int _templateControllerThread;
        private int _templateControllerFrame;
        /// <summary>
        /// Nesting count of overridden controller calls currently running. Reservations are refused
        /// and confirmations throw while it is nonzero.
        /// </summary>
        private int _controllerExecutionDepth;
        /// <summary>
        /// Nesting count of lifecycle and origin-shift callbacks. While it is nonzero, mutations
        /// pass the reservation guard.
        /// </summary>
        private int _controllerInvalidatingDepth;
        /// <summary>
        /// Set when a lifecycle or origin-shift callback runs during a reservation, so the next
        /// RequireTemplateControllerMotion throws.
        /// </summary>
        private bool _templateControllerInvalidated;
        /// <summary>
        /// True from OnOriginPreShift until OnOriginPostShift finishes without throwing.
        /// </summary>
        private bool _templateOriginPending;
        private bool _templateControllerEnabled;
        /// <summary>
        /// Snapshot taken by TryReserveTemplateControllerMotion and compared field by field in
        /// RequireTemplateControllerMotion.
        /// </summary>
        private VoxelPlayEnvironment _templateControllerEnvironment;
        private WorldDefinition _templateControllerWorld;
        private CharacterController _templateControllerCapsule;
        private Camera _templateControllerCamera;
        private Transform _templateControllerCrouch;
        private ulong _templateControllerSpawnAttempt;
        private Vector3 _templateControllerPosition;
        private Vector3 _templateControllerScale;
        private Vector3 _templateCapsuleCenter;
        private Quaternion _templateControllerRotation;
        private float _templateCapsuleHeight;
        private float _templateCapsuleRadius;
        private float _templateCapsuleStep;
        private float _templateCapsuleSkin;
        private uint _templateControllerModes;
        /// <summary>
        /// Environment and world in which the last spawn attempt finished. _completed only counts
        /// together with these two.
        /// </summary>
        private VoxelPlayEnvironment _completedEnvironment;
        private WorldDefinition _completedWorld;
        private bool _completed;
        /// <summary>
        /// Incremented at the start of each spawn coroutine run, so an older run can tell that it
        /// has been superseded.
        /// </summary>
        private ulong _spawnAttempt;
        /// <summary>
        /// While a restore is pending, the controller is disabled and motion sounds are suppressed.
        /// </summary>
        private bool _ownerRestorePending;
        private Vector3 _ownerRestorePosition;
        private const float OwnerRestoreStallSeconds = 15f;
        /// <summary>
        /// Real-time deadline after which a pending restore counts as stalled. It is pushed forward
        /// by OwnerRestoreStallSeconds each time a stall is handled.
        /// </summary>
        private float _ownerRestoreStallAt;
        /// <summary>
        /// True only during one RequestOwnerPositionRestoreChunks call that found a stall.
        /// </summary>
        private bool _ownerRestoreStalled;
        /// <summary>
        /// Non-null only inside DescribeOwnerPositionRestoreWait. While set,
        /// VisitOwnerPositionChunks appends a reason for each unready chunk.
        /// </summary>
        private StringBuilder _ownerRestoreWaits;

        /// <summary>
        /// Packs the mode flags into bits so a reservation can compare them as one value. For
        /// example, flying with a character controller gives 1 + 16 = 17.
        /// </summary>
        private uint TemplateControllerModes()
        {
            return (uint)((isFlying ? 1 : 0)
                | (isCrouched ? 2 : 0)
                | (freeCamMode ? 4 : 0)
                | (useThirdPartyController ? 8 : 0)
                | (hasCharacterController ? 16 : 0));
        }

        /// <summary>
        /// Reads the base controller's streaming-wait flag. A missing or non-bool field, or a
        /// failed read, counts as pending, so the reservation is refused.
        /// </summary>
        private bool HasPendingStreamingWait()
        {
            if (StreamingWait == null || StreamingWait.FieldType != typeof(bool)) return true;
            try { return (bool)StreamingWait.GetValue(this); }
            catch (ArgumentException) { return true; }
            catch (TargetException) { return true; }
            catch (MemberAccessException) { return true; }
        }

        /// <summary>
        /// Grants the reservation only when all of these hold: no owner holds it, no controller
        /// code or origin shift is running, and the initial spawn completed in this environment and
        /// world. No restore or streaming wait may be pending, and the native character controller
        /// must be enabled and colliding. Any failed condition returns false with nothing changed.
        /// </summary>
        internal bool TryReserveTemplateControllerMotion(
            object owner,
            VoxelPlayEnvironment expectedEnvironment)
        {
            if (owner == null
                || _templateControllerOwner != null
                || _controllerExecutionDepth != 0
                || _templateOriginPending
                || this == null
                || expectedEnvironment == null
                || env != expectedEnvironment
                || !env.initialized
                || !HasCompletedInitialSpawn(env, env.world)
                || _ownerRestorePending
                || spawnWaitInProgress
                || HasPendingStreamingWait()
                || useThirdPartyController
                || !hasCharacterController
                || _characterController == null
                || !_characterController.enabled
                || !_characterController.detectCollisions) return false;

            // _templateControllerOwner is assigned last, so nothing is marked reserved before the
            // snapshot and the cleared invalidation flag are in place.
            _templateControllerEnvironment = env;
            _templateControllerWorld = env.world;
            _templateControllerCapsule = _characterController;
            _templateControllerCamera = m_Camera;
            _templateControllerCrouch = crouch;
            _templateControllerSpawnAttempt = _spawnAttempt;
            // Thread and frame pin the reservation: RequireTemplateControllerMotion fails on
            // another thread or in any later frame.
            _templateControllerThread = Thread.CurrentThread.ManagedThreadId;
            _templateControllerFrame = Time.frameCount;
            _templateControllerEnabled = enabled;
            _templateControllerPosition = transform.position;
            _templateControllerRotation = transform.rotation;
            _templateControllerScale = transform.lossyScale;
            _templateCapsuleCenter = _characterController.center;
            _templateCapsuleHeight = _characterController.height;
            _templateCapsuleRadius = _characterController.radius;
            _templateCapsuleStep = _characterController.stepOffset;
            _templateCapsuleSkin = _characterController.skinWidth;
            _templateControllerModes = TemplateControllerModes();
            _templateControllerInvalidated = false;
            _templateControllerOwner = owner;
            return true;
        }

        /// <summary>
        /// Throws unless the caller still owns a reservation taken in this same frame on this
        /// thread. Nothing may have invalidated it, and no controller code or origin shift may be
        /// running. Every snapshotted reference, transform value, capsule dimension and mode bit
        /// must still compare equal.
        /// </summary>
        internal void RequireTemplateControllerMotion(
            object owner,
            VoxelPlayEnvironment expectedEnvironment)
        {
            if (owner == null || owner != _templateControllerOwner
                || _templateControllerThread != Thread.CurrentThread.ManagedThreadId
                || _templateControllerInvalidated
                || _controllerExecutionDepth != 0
                || _templateOriginPending || this == null
                || _templateControllerFrame != Time.frameCount
                || _ownerRestorePending
                || spawnWaitInProgress
                || env != expectedEnvironment
                || env != _templateControllerEnvironment
                || env == null
                || !env.initialized
                || env.world != _templateControllerWorld
                || _spawnAttempt != _templateControllerSpawnAttempt
                || !HasCompletedInitialSpawn(env, env.world)
                || enabled != _templateControllerEnabled
                || _characterController != _templateControllerCapsule
                || _characterController == null
                || !_characterController.enabled
                || !_characterController.detectCollisions
                || m_Camera != _templateControllerCamera
                || crouch != _templateControllerCrouch
                || transform.position != _templateControllerPosition
                || transform.rotation != _templateControllerRotation
                || transform.lossyScale != _templateControllerScale
                || _characterController.center != _templateCapsuleCenter
                || _characterController.height != _templateCapsuleHeight
                || _characterController.radius != _templateCapsuleRadius
                || _characterController.stepOffset != _templateCapsuleStep
                || _characterController.skinWidth != _templateCapsuleSkin
                || TemplateControllerModes() != _templateControllerModes)
                throw new InvalidOperationException(
                    "Template player controller reservation is no longer current.");
        }

        /// <summary>
        /// Returns false for a caller that is not the owner. The owner must release on the
        /// reserving thread or the call throws. Only references and identifiers are cleared; the
        /// value snapshot is overwritten by the next reservation.
        /// </summary>
        internal bool ReleaseTemplateControllerMotionIfOwned(object owner)
        {
            if (owner == null || owner != _templateControllerOwner) return false;
            if (_templateControllerThread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException(
                    "Template player controller changed thread.");
            _templateControllerOwner = null;
            _templateControllerInvalidated = false;
            _templateControllerEnvironment = null;
            _templateControllerWorld = null;
            _templateControllerCapsule = null;
            _templateControllerCamera = null;
            _templateControllerCrouch = null;
            _templateControllerThread = _templateControllerFrame = 0;
            _templateControllerSpawnAttempt = 0L;
            return true;
        }

        /// <summary>
        /// Guard run first by the mutating overrides, the owner-restore steps and the spawn
        /// coroutine. While a reservation is held, only calls made inside a lifecycle or
        /// origin-shift callback may proceed.
        /// </summary>
        private void RequireTemplateControllerMutation()
        {
            if (_templateControllerOwner != null && _controllerInvalidatingDepth == 0)
                throw new InvalidOperationException(
                    "Template player controller excludes this mutation.");
        }

        /// <summary>
        /// Marks any live reservation stale and raises both depths. Code in the callback can then
        /// mutate the controller, but the reservation can no longer be confirmed.
        /// </summary>
        private void EnterControllerInvalidation()
        {
            if (_templateControllerOwner != null) _templateControllerInvalidated = true;
            _controllerExecutionDepth++;
            _controllerInvalidatingDepth++;
        }

        private void ExitControllerInvalidation()
        {
            _controllerInvalidatingDepth--;
            _controllerExecutionDepth--;
        }

        /// <summary>
        /// The mutating overrides share one pattern: check the guard, then run the base method with
        /// the execution depth raised. The finally block lowers the depth again even when the base
        /// method throws.
        /// </summary>
        public override void MoveTo(Vector3 newPosition)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.MoveTo(newPosition); }
            finally { _controllerExecutionDepth--; }
        }

        public override void Move(Vector3 deltaPosition)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.Move(deltaPosition); }
            finally { _controllerExecutionDepth--; }
        }

        public override void AddExternalForce(Vector3 force)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.AddExternalForce(force); }
            finally { _controllerExecutionDepth--; }
        }

        public override void SetFreeCamMode(bool enableFreeCam)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.SetFreeCamMode(enableFreeCam); }
            finally { _controllerExecutionDepth--; }
        }

        public override void ToggleCharacterController(bool state)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.ToggleCharacterController(state); }
            finally { _controllerExecutionDepth--; }
        }

        public override void WaitForCurrentChunk()
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.WaitForCurrentChunk(); }
            finally { _controllerExecutionDepth--; }
        }

        public override void Unstuck(bool toSurface = true)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.Unstuck(toSurface); }
            finally { _controllerExecutionDepth--; }
        }

        public override bool CheckCharacterController()
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { return base.CheckCharacterController(); }
            finally { _controllerExecutionDepth--; }
        }

        public override void UpdateLook()
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { base.UpdateLook(); }
            finally { _controllerExecutionDepth--; }
        }

        protected override bool SetCrouchCapsule(bool crouched)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try { return base.SetCrouchCapsule(crouched); }
            finally { _controllerExecutionDepth--; }
        }

        /// <summary>
        /// While a reservation is held, the per-frame updates do nothing, so the base controller
        /// cannot move the player under the owner.
        /// </summary>
        public override void Update()
        {
            if (_templateControllerOwner != null) return;
            _controllerExecutionDepth++;
            try { base.Update(); }
            finally { _controllerExecutionDepth--; }
        }

        protected override void FixedUpdate()
        {
            if (_templateControllerOwner != null) return;
            _controllerExecutionDepth++;
            try { base.FixedUpdate(); }
            finally { _controllerExecutionDepth--; }
        }

        protected override void LateUpdate()
        {
            if (_templateControllerOwner != null) return;
            _controllerExecutionDepth++;
            try { base.LateUpdate(); }
            finally { _controllerExecutionDepth--; }
        }

        /// <summary>
        /// Lifecycle callbacks invalidate any reservation and let base code mutate the controller
        /// freely.
        /// </summary>
        public override void Start()
        {
            EnterControllerInvalidation();
            try { base.Start(); }
            finally { ExitControllerInvalidation(); }
        }

        public override void OnEnable()
        {
            EnterControllerInvalidation();
            try { base.OnEnable(); }
            finally { ExitControllerInvalidation(); }
        }

        public override void OnDestroy()
        {
            EnterControllerInvalidation();
            try { base.OnDestroy(); }
            finally { ExitControllerInvalidation(); }
        }

        protected override void RegisterOriginShiftRoots()
        {
            EnterControllerInvalidation();
            try { base.RegisterOriginShiftRoots(); }
            finally { ExitControllerInvalidation(); }
        }

        /// <summary>
        /// The pending flag is set before the base call, so reservations are refused even if the
        /// shift throws partway.
        /// </summary>
        protected override bool OnOriginPreShift(Vector3 shift)
        {
            _templateOriginPending = true;
            EnterControllerInvalidation();
            try { return base.OnOriginPreShift(shift); }
            finally { ExitControllerInvalidation(); }
        }

        /// <summary>
        /// The pending flag is cleared only when the base post-shift returns normally. After a
        /// throw it stays set, and both reservation paths keep failing until a later post-shift
        /// succeeds.
        /// </summary>
        protected override void OnOriginPostShift(Vector3 shift)
        {
            EnterControllerInvalidation();
            bool completed = false;
            try { base.OnOriginPostShift(shift); completed = true; }
            finally { if (completed) _templateOriginPending = false; ExitControllerInvalidation(); }
        }

        /// <summary>
        /// Clears the crosshair and air-placement hit state, including the base class's private
        /// 128-entry cell buffer. The controller must be disabled or destroyed, idle, and in the
        /// expected environment. If the private field or its buffer has an unexpected shape, the
        /// call throws NotSupportedException before anything is cleared.
        /// </summary>
        internal void RetireNativeWorldHitAliases(VoxelPlayEnvironment expectedEnvironment)
        {
            if (expectedEnvironment == null || env != expectedEnvironment
                || (this != null && enabled) || _controllerExecutionDepth != 0)
                throw new InvalidOperationException(
                    "Controller native hit retirement context is unavailable.");
            FieldInfo cells = NativePlaceOnAirCells;
            if (cells == null
                || cells.DeclaringType != typeof(VoxelPlayFirstPersonController)
                || cells.IsStatic || !cells.IsPrivate
                || cells.FieldType != typeof(VoxelIndex[])
                || cells.GetType().Assembly != typeof(object).Assembly)
                throw new NotSupportedException(
                    "Controller native air-placement field layout changed.");
            // A null buffer is accepted; in that case only the hit-info fields are reset.
            object owned = cells.GetValue(this);
            if (owned != null && (owned.GetType() != typeof(VoxelIndex[])
                || ((VoxelIndex[])owned).Length != 128))
                throw new NotSupportedException(
                    "Controller native air-placement buffer layout changed.");
            _crosshairHitInfo = new VoxelHitInfo();
            airPlaceHitInfo = new VoxelHitInfo();
            crosshairOnBlock = false;
            crosshairOnAirPlace = false;
            if (owned != null) Array.Clear((VoxelIndex[])owned, 0, 128);
        }

        public bool MotionSoundsMuted { get; set; }

        /// <summary>
        /// Motion sounds stay silent while muted, during the initial spawn wait and during an owner
        /// restore.
        /// </summary>
        public override void PlayLandingSound()
        {
            if (MotionSoundsMuted || spawnWaitInProgress || _ownerRestorePending) return;
            base.PlayLandingSound();
        }

        public override void PlayJumpSound()
        {
            if (MotionSoundsMuted || spawnWaitInProgress || _ownerRestorePending) return;
            base.PlayJumpSound();
        }

        protected override void PlayFootStepAudio()
        {
            if (MotionSoundsMuted || spawnWaitInProgress || _ownerRestorePending) return;
            base.PlayFootStepAudio();
        }

        public bool IsOwnerPositionRestorePending => _ownerRestorePending;
        public Vector3 LastPublishedOwnerPosition { get; private set; }
        /// <summary>
        /// First step of an owner restore. The controller is disabled, flying is cleared, and the
        /// custom input gate, if env.input is one, captures UI input. The player is then moved to
        /// the target; MoveTo passes the same guard again and nests the execution depth.
        /// </summary>
        public void BeginOwnerPositionRestore(Vector3 position)
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try
            {
            if (!HasCompletedInitialSpawn(env, env != null ? env.world : null))
                throw new InvalidOperationException("Owner restore requires completed native initial spawn.");
            if (RequestedGeometry == null || AppliedGeometry == null)
                throw new InvalidOperationException("VP4 geometry revision observations unavailable; owner restore cannot publish.");
            // NaN or infinite coordinates are rejected here, before any state changes, so a
            // rejected call leaves the controller as it was.
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)
                || float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z))
                throw new ArgumentException("Finite owner position required.", "position");
            enabled = false; isFlying = false;
            if (env.input is VoxelPlay4PlayerInput gate) gate.SetUiCaptured(true);
            _ownerRestorePosition = position; _ownerRestorePending = true;
            // Real time is used, so the stall timeout is unaffected by the time scale.
            _ownerRestoreStallAt = Time.realtimeSinceStartup + OwnerRestoreStallSeconds;
            _ownerRestoreStalled = false;
            MoveTo(position);
            AnnotateNonCollidingPosition(position);
            }
            finally { _controllerExecutionDepth--; }
        }

        /// <summary>
        /// Ready only when all of these hold: a restore is pending, the player is still at the
        /// saved position, every chunk around the capsule is settled and collidable, and the
        /// environment's forced chunks are ready.
        /// </summary>
        public bool IsOwnerPositionRestoreReady() => VisitOwnerPositionChunks(request: false) && env.IsForcedChunksReady();

        /// <summary>
        /// Called repeatedly while waiting. Each call requests loading or a redraw for unready
        /// chunks around the target and pushes up to four forced chunks. Once the deadline passes,
        /// the call logs the wait state and moves the player back if it drifted. It also lets
        /// redraws be requested for chunks whose geometry is still pending, and then the deadline
        /// restarts.
        /// </summary>
        public void RequestOwnerPositionRestoreChunks()
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try
            {
            // The stall flag lives only for this call; the finally block resets it so later visits
            // behave normally.
            _ownerRestoreStalled = _ownerRestorePending && Time.realtimeSinceStartup >= _ownerRestoreStallAt;
            if (_ownerRestoreStalled)
            {
                _ownerRestoreStallAt = Time.realtimeSinceStartup + OwnerRestoreStallSeconds;
                Debug.Log("IXDEZA_OWNER_RESTORE_STALLED " + DescribeOwnerPositionRestoreWait());
                if (transform.position != _ownerRestorePosition)
                {
                    MoveTo(_ownerRestorePosition);
                    AnnotateNonCollidingPosition(_ownerRestorePosition);
                }
            }
            // The visit returns early, requesting nothing, when the player is away from the saved
            // position. That is why the stall branch moves the player back first.
            VisitOwnerPositionChunks(request: true);
            CompleteReservedForcedChunks(env);
            }
            finally { _ownerRestoreStalled = false; _controllerExecutionDepth--; }
        }

        /// <summary>
        /// Builds a diagnostic string by running the read-only visit with _ownerRestoreWaits set,
        /// which appends one entry per unready chunk. The builder is dropped in finally, so other
        /// visits collect no text.
        /// </summary>
        public string DescribeOwnerPositionRestoreWait()
        {
            if (!_ownerRestorePending || env == null || characterController == null) return "no restore pending";
            _ownerRestoreWaits = new StringBuilder();
            try
            {
                VisitOwnerPositionChunks(false);
                return "position=" + transform.position + " saved=" + _ownerRestorePosition +
                    " collider=" + characterController.enabled + " forced=" + env.IsForcedChunksReady() + _ownerRestoreWaits;
            }
            finally { _ownerRestoreWaits = null; }
        }

        /// <summary>
        /// Checks every chunk overlapped by a cube around the capsule, and when request is set also
        /// asks for them to be loaded or redrawn. Returns false at once unless a restore is
        /// pending, the initial spawn is complete, colliders are enabled, the capsule collides, and
        /// the player is at the saved position.
        /// </summary>
        private bool VisitOwnerPositionChunks(bool request)
        {
            if (!_ownerRestorePending || !HasCompletedInitialSpawn(env, env != null ? env.world : null) || !env.enableColliders
                || characterController == null || !characterController.enabled || !characterController.detectCollisions || transform.position != _ownerRestorePosition) return false;
            Vector3 center = _ownerRestorePosition + characterController.center;
            // The cube's half-size is one unit more than the larger of half the height and the
            // radius. For a capsule of height 2 and radius 0.5, that gives 2.
            float extent = Mathf.Max(characterController.height * 0.5f, characterController.radius) + 1f;
            const int ChunkSize = 16;
            // Chunk indices come from flooring by the 16-unit chunk size. A centre x of 15.5 with
            // extent 2 spans 13.5 to 17.5, so chunks 0 and 1; -0.5 floors into chunk -1.
            int minX = Mathf.FloorToInt((center.x - extent) / ChunkSize), maxX = Mathf.FloorToInt((center.x + extent) / ChunkSize);
            int minY = Mathf.FloorToInt((center.y - extent) / ChunkSize), maxY = Mathf.FloorToInt((center.y + extent) / ChunkSize);
            int minZ = Mathf.FloorToInt((center.z - extent) / ChunkSize), maxZ = Mathf.FloorToInt((center.z + extent) / ChunkSize);
            bool ready = true;
            for (int x = minX; x <= maxX; x++) for (int y = minY; y <= maxY; y++) for (int z = minZ; z <= maxZ; z++)
            {
                // Each chunk is addressed by its centre point, half a chunk in from its corner.
                Vector3d worldPosition = new Vector3d((double)x * ChunkSize + ChunkSize * 0.5, (double)y * ChunkSize + ChunkSize * 0.5, (double)z * ChunkSize + ChunkSize * 0.5);
                VoxelChunk chunk = env.GetChunk(worldPosition, false);
                // Only the requesting pass may create a missing chunk.
                if (request && chunk == null) chunk = env.GetChunk(worldPosition, true);
                // A chunk is unready if it is absent, unpopulated, unrendered, queued, awaiting a
                // mesh rebuild or upload, or if its requested and applied geometry revisions
                // differ.
                if (chunk == null || !chunk.isPopulated || !chunk.isRendered || chunk.inqueue || chunk.needsMeshRebuild || chunk.userEditAwaitingUpload ||
                    !Equals(RequestedGeometry.GetValue(chunk), AppliedGeometry.GetValue(chunk)))
                {
                    if (request)
                    {
                        // Absent or unpopulated chunks get an area check, and queued chunks get a
                        // redraw. Other unready chunks get a redraw only when their revisions
                        // already match or the wait has stalled; otherwise a chunk with a revision
                        // still catching up is left to finish.
                        if (chunk == null || !chunk.isPopulated) env.ChunkCheckArea(worldPosition, Vector3.zero, true);
                        else if (chunk.inqueue) env.ChunkRedraw(chunk, false, false, false, true);
                        else if (_ownerRestoreStalled || Equals(RequestedGeometry.GetValue(chunk), AppliedGeometry.GetValue(chunk)))
                            env.ChunkRedraw(chunk, false, false, true, true);
                    }
                    ready = false;
                    if (_ownerRestoreWaits != null) _ownerRestoreWaits.Append(" | ").Append(worldPosition)
                        .Append(chunk == null ? " absent" : " populated=" + chunk.isPopulated + " rendered=" + chunk.isRendered +
                        " queued=" + chunk.inqueue + " rebuild=" + chunk.needsMeshRebuild + " upload=" + chunk.userEditAwaitingUpload +
                        " revision=" + RequestedGeometry.GetValue(chunk) + "/" + AppliedGeometry.GetValue(chunk));
                }
                else if (chunk.hasColliderMesh && (!chunk.mc.enabled || !chunk.mc.gameObject.activeInHierarchy)) ready = false;
            }
            return ready;
        }

        /// <summary>
        /// Final step of an owner restore. It throws if the destination is not ready, then pushes
        /// transform changes to physics and publishes the position. Finally it releases UI capture
        /// and re-enables the controller.
        /// </summary>
        public void CompleteOwnerPositionRestore()
        {
            RequireTemplateControllerMutation();
            _controllerExecutionDepth++;
            try
            {
            if (!IsOwnerPositionRestoreReady()) throw new InvalidOperationException("Saved owner destination is not ready.");
            Physics.SyncTransforms();
            LastPublishedOwnerPosition = transform.position;
            _ownerRestorePending = false;
            if (env.input is VoxelPlay4PlayerInput gate) gate.SetUiCaptured(false);
            enabled = true;
            }
            finally { _controllerExecutionDepth--; }
        }

        public bool IsInitialSpawnWaitInProgress => spawnWaitInProgress;
        public bool HasNativeWorldLoaded => initialWorldLoaded;
        public ulong InitialSpawnAttempt => _spawnAttempt;

        /// <summary>
        /// True only if the latest spawn attempt finished in this same environment and world, both
        /// are still current, and no native spawn wait has started again.
        /// </summary>
        public bool HasCompletedInitialSpawn(VoxelPlayEnvironment expectedEnvironment, WorldDefinition expectedWorld)
        {
            return _completed
                   && !spawnWaitInProgress
                   && expectedEnvironment != null && expectedWorld != null
                   && env == expectedEnvironment && env.world == expectedWorld
                   && _completedEnvironment == expectedEnvironment
                   && _completedWorld == expectedWorld;
        }

        /// <summary>
        /// Wraps the native spawn coroutine. Because this is an iterator, the guard and the reset
        /// run on the first MoveNext, not at the call. The native coroutine is stepped by hand so
        /// that each step raises the execution depth and first helps forced chunks and the loaded
        /// flag along. The depth is back down while the coroutine is yielded.
        /// </summary>
        protected override IEnumerator WaitForCurrentChunkCoroutine()
        {
            RequireTemplateControllerMutation();
            _completed = false; _completedEnvironment = null; _completedWorld = null;
            // A later run increments the counter again, so this run can detect being superseded
            // before it records completion.
            ulong attempt = ++_spawnAttempt;
            VoxelPlayEnvironment spawningEnvironment = env;
            WorldDefinition spawningWorld = spawningEnvironment != null ? spawningEnvironment.world : null;
            IEnumerator native = base.WaitForCurrentChunkCoroutine();
            Stopwatch phase = Stopwatch.StartNew();
            Vector3 waitStart = transform.position;
            // The finally block disposes the native iterator, with the depth raised, even when
            // this coroutine is stopped early.
            try
            {
                for (;;)
                {
                    bool advanced;
                    object value;
                    _controllerExecutionDepth++;
                    try
                    {
                        CompleteReservedForcedChunks(spawningEnvironment);
                        MarkSpawnAreaLoaded(spawningEnvironment);
                        advanced = native.MoveNext();
                        value = advanced ? native.Current : null;
                    }
                    finally { _controllerExecutionDepth--; }
                    if (!advanced) break;
                    yield return value;
                }
            }
            finally { _controllerExecutionDepth++; try { (native as IDisposable)?.Dispose(); } finally { _controllerExecutionDepth--; } }
            LogSpawnPhase("spawn.native", phase, waitStart); waitStart = transform.position;
            yield return null;
            WaitForSeconds readinessWait = new WaitForSeconds(0.2f);
            // Polls every 0.2 seconds, pushing forced chunks each time, until they are ready or
            // the environment or world changes.
            while (spawningEnvironment != null && env == spawningEnvironment && env.world == spawningWorld && !env.IsForcedChunksReady())
            {
                CompleteReservedForcedChunks(spawningEnvironment);
                yield return readinessWait;
            }
            LogSpawnPhase("spawn.final-forced", phase, waitStart);
            // Completion is recorded only for the newest attempt with an unchanged environment and
            // world, and only when no native spawn wait is in progress. Otherwise _completed stays
            // false from the reset at the start.
            if (attempt != _spawnAttempt || spawningEnvironment == null || spawningWorld == null
                || env != spawningEnvironment || env.world != spawningWorld) yield break;
            if (spawnWaitInProgress) yield break;
            _completedEnvironment = spawningEnvironment; _completedWorld = spawningWorld;
            _completed = true;
        }

        /// <summary>
        /// Sets the base controller's loaded flag once three things hold: the player is within 16
        /// units of the anchor, the current chunk is rendered, and forced chunks are ready. It
        /// never clears the flag.
        /// </summary>
        private void MarkSpawnAreaLoaded(VoxelPlayEnvironment environment)
        {
            if (initialWorldLoaded || environment == null || env != environment || !environment.initialized) return;
            if (Vector3.Distance((Vector3)environment.currentAnchorPos, transform.position) > 16.0f) return;
            VoxelChunk chunk = environment.GetCurrentChunk();
            if (chunk == null || !chunk.isRendered || !environment.IsForcedChunksReady()) return;
            initialWorldLoaded = true;
        }

        /// <summary>
        /// Logs the phase time and the distance moved since from, then restarts the watch so the
        /// next phase is timed on its own.
        /// </summary>
        private void LogSpawnPhase(string name, Stopwatch watch, Vector3 from)
        {
            Debug.Log("IXDEZA_STARTUP_PHASE name=" + name + " ms=" + watch.ElapsedMilliseconds +
                " frame=" + Time.frameCount + " moved=" + Vector3.Distance(from, transform.position).ToString("0.0"));
            watch.Restart();
        }

        /// <summary>
        /// Submits area checks for up to four existing chunks per call that lie within
        /// forceChunkDistance chunks of the anchor but are not yet populated with rendering done.
        /// It does nothing while the near discovery queue is busy, while generation is off, or once
        /// forced chunks are ready. Missing chunks are skipped, not created.
        /// </summary>
        private static void CompleteReservedForcedChunks(VoxelPlayEnvironment environment)
        {
            if (environment == null || !environment.initialized || !environment.enableGeneration ||
                environment.chunksInNearDiscoveryQueueCount != 0 || environment.IsForcedChunksReady()) return;
            Vector3d anchor = environment.currentAnchorPos;
            const int ChunkSize = 16, Center = 8;
            int cx = (int)Math.Floor(anchor.x / ChunkSize), cy = (int)Math.Floor(anchor.y / ChunkSize), cz = (int)Math.Floor(anchor.z / ChunkSize);
            int radius = environment.forceChunkDistance;
            int submitted = 0;
            // The radius test is horizontal only and uses chunk centres. With forceChunkDistance
            // 2, the limit is 32 units, squared to 1024, while y is bounded only by the cube
            // loops.
            double radiusSqr = (double)radius * ChunkSize * radius * ChunkSize;
            for (int x = cx - radius; x <= cx + radius; x++)
            for (int y = cy - radius; y <= cy + radius; y++)
            for (int z = cz - radius; z <= cz + radius; z++)
            {
                Vector3d position = new Vector3d((double)x * ChunkSize + Center, (double)y * ChunkSize + Center, (double)z * ChunkSize + Center);
                double dx = position.x - anchor.x, dz = position.z - anchor.z;
                if (dx * dx + dz * dz > radiusSqr) continue;
                VoxelChunk chunk = environment.GetChunk(position, false);
                // Queued chunks, and chunks already populated with rendering done, are left alone.
                if (chunk == null || chunk.inqueue || (chunk.isPopulated && chunk.renderState == ChunkRenderState.RenderingDone)) continue;
                environment.ChunkCheckArea(position, Vector3.zero, true);
                if (++submitted == 4) return;
            }
        }
    }
}
