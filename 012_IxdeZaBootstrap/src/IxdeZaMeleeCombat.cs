/*
 * Holds three pieces of gameplay glue. A melee line-of-sight query raises a segment between two
 * positions to eye height and checks it against physics colliders, ignoring those tied to the
 * attacker or target, and then samples voxel collision along it. A mining feedback component maps
 * request ids to voxel addresses and shows a local crack overlay at a reported percentage. It
 * hides the overlay when the crosshair leaves that block, and clears it when the chunk revision
 * changes, ten seconds pass or the request is accepted. A static class pushes fixed walk, sprint,
 * jump and gravity values onto a first-person controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Adapts Unity's world-aware collision traversal to the headless melee LOS contract.
    /// Raycasts ignore triggers and the source's and target's own colliders, and voxel
    /// occupancy is sampled between origin and target.
    /// </summary>
    public sealed class IxdeZaMeleeWorldCollisionQuery : IMeleeWorldQuery
    {
        /// <summary>
        /// Voxel samples are taken every quarter unit along the segment. SightHeight lifts both
        /// ends above the given positions.
        /// </summary>
        private const float SampleSpacing = 0.25f;
        private const float SightHeight = 1.35f;
        private readonly VoxelPlayEnvironment _environment;
        private readonly Func<EntityId, Collider> _sourceCollider;
        private readonly Func<EntityId, Collider> _targetCollider;

        /// <summary>
        /// The source collider comes from the controller for any actor id: its characterController
        /// field, else a CharacterController component. A null controller yields no source
        /// collider.
        /// </summary>
        public IxdeZaMeleeWorldCollisionQuery(VoxelPlayEnvironment environment,
            VoxelPlayFirstPersonController controller,
            Func<EntityId, Collider> targetCollider)
            : this(
                environment,
                _ => controller == null ? null : controller.characterController ?? controller.GetComponent<CharacterController>(),
                targetCollider)
        {
        }

        public IxdeZaMeleeWorldCollisionQuery(VoxelPlayEnvironment environment,
            Func<EntityId, Collider> sourceCollider,
            Func<EntityId, Collider> targetCollider)
        {
            _environment = environment;
            _sourceCollider = sourceCollider;
            _targetCollider = targetCollider;
        }

        public bool IsLegalTarget(EntityId actor, EntityId target)
        {
            // Every actor–target pair is accepted here.
            return true;
        }

        public bool HasLineOfSight(EntityId actor, AbilityVector origin, EntityId target, AbilityVector targetPosition)
        {
            // Non-finite positions, or start and end at the same point, report no line of sight.
            if (!origin.IsFinite || !targetPosition.IsFinite) { return false; }
            Vector3 start = new Vector3((float)origin.X, (float)origin.Y + SightHeight, (float)origin.Z);
            Vector3 end = new Vector3((float)targetPosition.X, (float)targetPosition.Y + SightHeight, (float)targetPosition.Z);
            Vector3 delta = end - start;
            float distance = delta.magnitude;
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= Mathf.Epsilon) { return false; }
            Vector3 direction = delta / distance;
            Collider sourceCollider = _sourceCollider?.Invoke(actor);
            Collider targetCollider = _targetCollider?.Invoke(target);
            // All layers are tested with triggers ignored; the first hit that is unrelated to
            // either party blocks, regardless of hit order.
            RaycastHit[] hits = Physics.RaycastAll(start, direction, distance, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; ++i)
            {
                Collider candidate = hits[i].collider;
                if (candidate == null) { continue; }
                // Colliders that belong to the source or the target do not block the line;
                // any other collider does.
                if (!IsRelatedCollider(candidate, sourceCollider) &&
                    !IsRelatedCollider(candidate, targetCollider))
                {
                    return false;
                }
            }
            // Without an environment, only the physics raycast decides.
            if (_environment == null) { return true; }
            // Only interior points are sampled, since step 0 and step == steps are skipped. A
            // 2-unit segment gives 8 steps and 7 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / SampleSpacing));
            for (int step = 1; step < steps; ++step)
            {
                Vector3 point = Vector3.Lerp(start, end, step / (float)steps);
                if (_environment.CheckCollision((Vector3d)point)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Related means the same collider, or either transform lies in the other's hierarchy;
        /// IsChildOf also returns true for the transform itself.
        /// </summary>
        private static bool IsRelatedCollider(Collider candidate, Collider target)
        {
            return target != null &&
                   (candidate == target || candidate.transform.IsChildOf(target.transform) ||
                    target.transform.IsChildOf(candidate.transform));
        }
    }

    /// <summary>
    /// Client-local crack overlay for a mining request sent to the host. Crack progress
    /// stays local; a change of the block's chunk revision cancels the overlay.
    /// </summary>
    public sealed class IxdeZaMiningFeedback : MonoBehaviour
    {
        /// <summary>
        /// State of the single overlay: target block, percent (0 means none), real-time expiry and
        /// the chunk revision captured when shown.
        /// </summary>
        private VoxelAddress _target;
        private int _percent;
        private float _until;
        private IxdeZaOfflineCompositionRoot _offline;
        private IxdeZaNetworkCompositionRoot _network;
        private IxdeZaGameplayHud _hud;
        private IxdeZa.Integrations.VoxelPlay4.VoxelPlay4MiningCracks _cracks;
        private uint _revision;
        /// <summary>
        /// Pending request ids mapped to their blocks; Report and Complete remove entries.
        /// </summary>
        private readonly Dictionary<ulong, VoxelAddress> _requests = new Dictionary<ulong, VoxelAddress>();

        public static IxdeZaMiningFeedback For(GameObject owner)
        {
            return owner.TryGetComponent(out IxdeZaMiningFeedback feedback) ? feedback :
                   owner.AddComponent<IxdeZaMiningFeedback>();
        }

        private void Awake()
        {
            _offline = GetComponent<IxdeZaOfflineCompositionRoot>();
            _network = GetComponent<IxdeZaNetworkCompositionRoot>();
            _hud = FindAnyObjectByType<IxdeZaGameplayHud>();
            // The component adds its own crack renderer on the same object, which LateUpdate hides
            // and shows.
            _cracks = gameObject.AddComponent<IxdeZa.Integrations.VoxelPlay4.VoxelPlay4MiningCracks>();
        }

        public void Track(ulong request, VoxelAddress address)
        {
            // When 128 requests are pending, all of them are dropped, so older unanswered ids no
            // longer produce feedback.
            if (_requests.Count >= 128) { _requests.Clear(); }
            _requests[request] = address;
        }

        public void Report(ulong request, int percent)
        {
            // Unknown ids are ignored. A report consumes the entry, so a later Complete for the
            // same id finds nothing.
            if (!_requests.TryGetValue(request, out VoxelAddress address)) { return; }
            _requests.Remove(request);
            Show(address, percent);
        }

        public void Complete(ulong request, IxdeZa.Core.Application.WorldCommandStatus status)
        {
            if (!_requests.TryGetValue(request, out VoxelAddress address)) { return; }
            _requests.Remove(request);
            // Only an accepted result for the block currently shown clears the overlay; other
            // outcomes leave it to expire or be cancelled by a revision change.
            if (status == IxdeZa.Core.Application.WorldCommandStatus.Accepted && address.Equals(_target))
            {
                Clear();
            }
        }

        public void Show(VoxelAddress address, int percent)
        {
            _target = address;
            // Clamping to 1–99 keeps a shown overlay distinct from the cleared state 0 and short
            // of full, e.g. 0 becomes 1 and 100 becomes 99.
            _percent = Mathf.Clamp(percent, 1, 99);
            _until = Time.realtimeSinceStartup + 10f;
            // Revision snapshot compared in LateUpdate; any chunk change afterwards cancels the
            // overlay.
            _revision = Revision(address);
        }

        private uint Revision(VoxelAddress address)
        {
            // The offline root takes precedence over the network root, and 0 is returned when
            // neither is present.
            if (_offline != null) { return _offline.GetChunkRevision(address); }
            return _network != null ? _network.GetChunkRevision(address) : 0;
        }

        public void Clear()
        {
            _percent = 0;
            if (_cracks != null) { _cracks.Hide(); }
        }

        private void LateUpdate()
        {
            // The overlay is hidden every frame and shown again only if all checks pass, so it
            // disappears as soon as any condition fails.
            _cracks.Hide();
            if (_percent == 0 || Time.realtimeSinceStartup >= _until || Revision(_target) != _revision)
            {
                Clear();
                return;
            }
            // An unfocused window or suppressed gameplay input keeps the overlay hidden without
            // clearing it, so it can return later.
            if (!Application.isFocused || (_hud != null && _hud.GameplayInputSuppressed)) { return; }
            VoxelPlayFirstPersonController controller = _offline != null
                ? _offline.Controller : VoxelPlayFirstPersonController.instance;
            if (controller == null || !controller.crosshairOnBlock) { return; }
            VoxelHitInfo hit = controller.crosshairHitInfo;
            // The crosshair's chunk and voxel index are resolved to an address through whichever
            // root exists and must match the tracked block.
            if (!(_offline != null ? _offline.TryGetAddress(hit.chunk, hit.voxelIndex, out VoxelAddress address)
                : _network != null && _network.TryGetAddress(hit.chunk, hit.voxelIndex, out address)) ||
                !address.Equals(_target)) { return; }
            _cracks.Show(VoxelPlayEnvironment.instance, hit.chunk, hit.voxelIndex, _percent);
        }

        private void OnDisable() { Clear(); }
    }

    /// <summary>
    /// Code-side movement tuning applied to the active first-person controller.
    /// </summary>
    public static class IxdeZaMovementTuning
    {
        public const float WalkSpeed = 4.3f;
        public const float SprintSpeed = 6.2f;
        public const float JumpSpeed = 7.2f;
        public const float GravityMultiplier = 2.0f;
        public static float JumpRise
        {
            // Jump apex from v² / (2 g m): 7.2² / (2 × 9.8 × 2) = 51.84 / 39.2 ≈ 1.32 units.
            get { return JumpSpeed * JumpSpeed / (2.0f * 9.8f * GravityMultiplier); }
        }

        public static void Apply(VoxelPlayFirstPersonController controller)
        {
            if (controller == null) { return; }
            controller.walkSpeed = WalkSpeed;
            controller.runSpeed = SprintSpeed;
            controller.jumpSpeed = JumpSpeed;
            controller.gravityMultiplier = GravityMultiplier;
            Debug.Log("IXDEZA_MOVEMENT walk=" + WalkSpeed + " sprint=" + SprintSpeed + " jump=" + JumpSpeed + " rise=" + JumpRise.ToString("0.00"));
        }
    }
}
