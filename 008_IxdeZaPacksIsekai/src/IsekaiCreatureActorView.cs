/*
 * Shows one creature's authoritative interaction state in Unity. It tints renderers for a captured
 * creature, hides a consumed one, bobs the visual root and toggles a target aura. An owner object
 * can reserve the view as a template for the current frame and thread. While it is reserved,
 * identity and snapshot changes throw, targeting requests are deferred until `Update` after
 * release, and bobbing stops. `_presentationExecutionDepth` counts calls in progress so that a
 * reservation cannot begin mid-call, and `RequireTemplatePresentation` checks that nothing has
 * disturbed the view since it was reserved.
 */
using System;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>Renders authoritative creature state; source outcomes never depend on this disposable view.</summary>
    [DisallowMultipleComponent]
    public sealed class IsekaiCreatureActorView : MonoBehaviour
    {
        [SerializeField] string displayName = "Creature";
        [SerializeField, Min(0f)] float bobAmplitude = 0.08f;
        [SerializeField, Min(0f)] float bobSpeed = 1.8f;
        [SerializeField] Transform visualRoot;
        [SerializeField] GameObject targetAura;

        /// <summary>
        /// Starts empty, so `ApplySnapshot` before `Initialize` tints nothing.
        /// </summary>
        Renderer[] _renderers = Array.Empty<Renderer>();
        MaterialPropertyBlock _propertyBlock;
        Vector3 _visualBasePosition;
        float _phase;
        object _templatePresentationOwner;
        int _templatePresentationThread;
        int _templatePresentationFrame;
        /// <summary>
        /// Raised for the duration of each presentation call; a nonzero value blocks new
        /// reservations and fails reservation checks.
        /// </summary>
        int _presentationExecutionDepth;
        bool _templatePresentationInvalidated;
        /// <summary>
        /// Last targeting request made while reserved, replayed by `Update` once the reservation is
        /// gone.
        /// </summary>
        bool _templateHasPendingTarget, _templatePendingTarget;
        EntityId _templatePresentationEntity;
        ContentKey _templatePresentationCreature;
        /// <summary>
        /// The shader property ID is looked up once and shared by all instances.
        /// </summary>
        static readonly int ColorProperty = Shader.PropertyToID("_Color");

        public EntityId EntityId { get; private set; }
        public ContentKey CreatureKey { get; private set; }
        public CreatureInteractionSnapshot Snapshot { get; private set; }
        public string DisplayName => displayName;
        public bool IsInitialized => EntityId.IsValid;
        public bool IsTargeted { get; private set; }

        public void ConfigurePrefab(string creatureDisplayName, Transform creatureVisualRoot, GameObject creatureTargetAura)
        {
            RequireTemplatePresentationMutation();
            _presentationExecutionDepth++;
            try
            {
                if (string.IsNullOrWhiteSpace(creatureDisplayName)) throw new ArgumentException("Display name is required.", nameof(creatureDisplayName));
                // Without a visual root, the view animates its own transform.
                displayName = creatureDisplayName; visualRoot = creatureVisualRoot != null ? creatureVisualRoot : transform; targetAura = creatureTargetAura;
            }
            finally { _presentationExecutionDepth--; }
        }

        public void Initialize(EntityId entityId, ContentKey creatureKey, CreatureInteractionSnapshot snapshot)
        {
            RequireTemplatePresentationMutation();
            _presentationExecutionDepth++;
            try
            {
                if (!entityId.IsValid) throw new ArgumentException("Creature entity ID must be valid.", nameof(entityId));
                if (!creatureKey.IsValid) throw new ArgumentException("Creature key must be valid.", nameof(creatureKey));
                // The snapshot must describe the same entity and creature as the identity being
                // assigned.
                if (snapshot.EntityId != entityId || snapshot.CreatureKey != creatureKey) throw new ArgumentException("Creature snapshot does not match the view identity.", nameof(snapshot));
                EntityId = entityId; CreatureKey = creatureKey;
                if (visualRoot == null) visualRoot = transform;
                // Includes inactive child renderers, so hidden parts also get the capture tint.
                _renderers = visualRoot.GetComponentsInChildren<Renderer>(true); _propertyBlock = new MaterialPropertyBlock();
                // The phase spreads bobbing between creatures. Example: entity 20 gives 20 % 17 =
                // 3, so the phase is 3 × 0.37 = 1.11 radians.
                _visualBasePosition = visualRoot.localPosition; _phase = (entityId.Value % 17) * 0.37f;
                // The snapshot is applied after the identity is set, so its identity check runs
                // against the new values.
                name = displayName + " [" + entityId.Value + "]"; SetTargeted(false); ApplySnapshot(snapshot);
            }
            finally { _presentationExecutionDepth--; }
        }

        public void ApplySnapshot(CreatureInteractionSnapshot snapshot)
        {
            RequireTemplatePresentationMutation();
            _presentationExecutionDepth++;
            try
            {
                // Before initialization no identity exists, so any snapshot is accepted.
                if (IsInitialized && (snapshot.EntityId != EntityId || snapshot.CreatureKey != CreatureKey))
                    throw new ArgumentException("Cannot apply a snapshot belonging to another creature.", nameof(snapshot));
                Snapshot = snapshot;
                // A consumed creature is deactivated and gets no tint; deactivation runs
                // `OnDisable` on this component.
                if (snapshot.Resolution == CreatureInteractionResolution.Consumed)
                {
                    SetTargeted(false); gameObject.SetActive(false); return;
                }
                // Only captured creatures get a tint; other resolutions clear the block, removing
                // earlier overrides.
                Color? tint = snapshot.Resolution == CreatureInteractionResolution.Captured ? new Color(0.56f, 1f, 0.91f) : null;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    var renderer = _renderers[i]; if (renderer == null) continue;
                    // One block instance is reused for all renderers by reading each renderer's
                    // current block into it before editing.
                    renderer.GetPropertyBlock(_propertyBlock);
                    if (tint != null) _propertyBlock.SetColor(ColorProperty, tint.Value); else _propertyBlock.Clear();
                    renderer.SetPropertyBlock(_propertyBlock);
                }
            }
            finally { _presentationExecutionDepth--; }
        }

        public void SetTargeted(bool targeted)
        {
            // While reserved, only the latest request is kept and neither the aura nor
            // `IsTargeted` changes.
            if (_templatePresentationOwner != null) { _templatePendingTarget = targeted; _templateHasPendingTarget = true; return; }
            _templateHasPendingTarget = false;
            _presentationExecutionDepth++;
            try { IsTargeted = targeted; if (targetAura != null) targetAura.SetActive(targeted); }
            finally { _presentationExecutionDepth--; }
        }

        void Update()
        {
            if (_templatePresentationOwner != null) return;
            _presentationExecutionDepth++;
            try
            {
                // Applies a deferred targeting request on the first unreserved frame.
                if (_templateHasPendingTarget) SetTargeted(_templatePendingTarget);
                if (!IsInitialized || visualRoot == null) return;
                // Any resolution other than Active bobs at a quarter of the amplitude.
                float amplitude = Snapshot.Resolution == CreatureInteractionResolution.Active ? bobAmplitude : bobAmplitude * 0.25f;
                // The offset is relative to the position captured at `Initialize`, so bobbing
                // never drifts.
                visualRoot.localPosition = _visualBasePosition + Vector3.up * (Mathf.Sin(Time.time * bobSpeed + _phase) * amplitude);
            }
            finally { _presentationExecutionDepth--; }
        }

        internal bool IsTemplatePresentationReservedBy(object owner) => owner != null && owner == _templatePresentationOwner;
        internal bool TryReserveTemplatePresentation(object owner)
        {
            // Refuses while another owner holds the view, during a view call, after the object is
            // destroyed (Unity's null comparison), or before initialization.
            if (owner == null || _templatePresentationOwner != null || _presentationExecutionDepth != 0 || this == null || !IsInitialized) return false;
            // Thread, frame and identity are recorded so `RequireTemplatePresentation` can detect
            // any change since reservation.
            _templatePresentationThread = Thread.CurrentThread.ManagedThreadId;
            _templatePresentationFrame = Time.frameCount;
            _templatePresentationEntity = EntityId;
            _templatePresentationCreature = CreatureKey;
            _templatePresentationInvalidated = false;
            _templatePresentationOwner = owner;
            return true;
        }

        internal void RequireTemplatePresentation(object owner)
        {
            // Throws if the caller is not the owner, or if the thread, frame or identity changed,
            // the object was enabled, disabled or destroyed, or a view call is in progress.
            if (!IsTemplatePresentationReservedBy(owner) || _templatePresentationThread != Thread.CurrentThread.ManagedThreadId ||
                _templatePresentationInvalidated || _presentationExecutionDepth != 0 || this == null || _templatePresentationFrame != Time.frameCount ||
                _templatePresentationEntity != EntityId || _templatePresentationCreature != CreatureKey)
                throw new InvalidOperationException("Template creature view reservation is no longer current.");
        }

        internal bool ReleaseTemplatePresentationIfOwned(object owner)
        {
            // A non-owner gets false and the reservation stays in place.
            if (!IsTemplatePresentationReservedBy(owner)) return false;
            if (_templatePresentationThread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Template creature view changed thread.");
            _templatePresentationOwner = null; _templatePresentationInvalidated = false;
            // Clears every recorded value so the next reservation starts fresh.
            _templatePresentationThread = _templatePresentationFrame = 0;
            _templatePresentationEntity = default; _templatePresentationCreature = default;
            return true;
        }
        void RequireTemplatePresentationMutation() { if (_templatePresentationOwner != null) throw new InvalidOperationException("Template creature view excludes this mutation."); }
        /// <summary>
        /// Any activation change while reserved invalidates the reservation until it is released.
        /// </summary>
        void OnEnable() { if (_templatePresentationOwner != null) _templatePresentationInvalidated = true; }
        void OnDisable() { if (_templatePresentationOwner != null) _templatePresentationInvalidated = true; }
    }
}
