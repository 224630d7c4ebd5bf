/*
 * Pools short one-shot particle-and-sound bursts, wraps a projectile capture in a ref struct that
 * can start detonation writes, and throttles per-frame chunk generation requests. The burst pool
 * reuses up to 16 inactive child objects and deactivates each one in Update once its expiry time
 * passes. The capture session holds either a legacy snapshot list or an owned capture view, and
 * only the owned form can begin a detonation write. The chunk readiness class queues missing chunk
 * origins during a frame and later requests them from VoxelPlay under a mutation guard and a
 * per-frame budget, dropping all per-frame state when the frame count changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using IxdeZa.Core;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The pool grows lazily: four bursts exist after Awake, TryPlay adds one only when every
    /// existing burst is active, and never beyond Capacity.
    /// </summary>
    public sealed class IxdeZaProjectileBurstPool : MonoBehaviour
    {
        /// <summary>
        /// Hard limit on allocated bursts; once 16 are all playing, TryPlay returns false instead
        /// of allocating.
        /// </summary>
        public const int Capacity = 16;
        private readonly List<Burst> _bursts = new List<Burst>();
        /// <summary>
        /// One material shared by every burst renderer, owned by this component and destroyed in
        /// OnDestroy.
        /// </summary>
        private Material _material;
        public int AllocatedCount => _bursts.Count;
        /// <summary>
        /// Counts successful TryPlay calls only; rejected calls do not increment it.
        /// </summary>
        public int PlayedCount { get; private set; }
        /// <summary>
        /// A burst counts as active by its host's activeSelf, the same flag TryPlay uses to find a
        /// free burst and Update uses to expire one.
        /// </summary>
        public int ActiveCount
        {
            get
            {
                var active = 0;
                foreach (var burst in _bursts) if (burst.Host.activeSelf) ++active;
                return active;
            }
        }

        private void Awake()
        {
            // The material is created once and shared, and four bursts are prewarmed so early
            // plays need no allocation.
            var shader = Shader.Find("UI/Default");
            if (shader == null) throw new InvalidOperationException("Projectile burst shader is unavailable.");
            _material = new Material(shader) { name = "IxdeZa projectile burst" };
            for (var index = 0; index < 4; ++index) CreateBurst();
        }

        public bool TryPlay(Vector3 position, AudioClip clip)
        {
            // Non-finite coordinates are rejected before a burst is claimed, so a NaN position
            // never takes a slot or bumps PlayedCount.
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return false;
            Burst burst = null;
            // First-fit search in creation order; an inactive burst is always reused before a new
            // one is allocated.
            foreach (var candidate in _bursts) if (!candidate.Host.activeSelf) { burst = candidate; break; }
            if (burst == null)
            {
                if (_bursts.Count >= Capacity) return false;
                burst = CreateBurst();
            }
            burst.Host.transform.position = position;
            burst.Host.SetActive(true);
            // Clear drops leftovers before the explicit Emit; since emission is disabled in
            // CreateBurst, these 40 are the only particles, matching maxParticles.
            burst.Particles.Clear();
            burst.Particles.Play();
            burst.Particles.Emit(40);
            burst.Audio.clip = clip;
            if (clip != null) burst.Audio.Play();
            // The burst stays active at least 0.9 s, longer for a longer clip: a 1.4 s clip
            // expires at now + 1.4, a null or 0.3 s clip at now + 0.9. Unscaled time matches the
            // particles' useUnscaledTime, so timeScale changes do not stretch it.
            burst.Expires = Time.unscaledTime + Mathf.Max(0.9f, clip == null ? 0f : clip.length);
            ++PlayedCount;
            return true;
        }

        private Burst CreateBurst()
        {
            // Created inactive so nothing shows or plays before TryPlay positions it.
            var go = new GameObject("Committed projectile burst");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            go.layer = 2;
            var particles = go.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.8f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new Color(1f, .7f, .18f);
            main.gravityModifier = .25f;
            main.maxParticles = 40;
            // World space leaves particles where they were emitted instead of following the host.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.useUnscaledTime = true;
            var emission = particles.emission;
            // Emission is off so particles come only from the Emit call in TryPlay.
            emission.enabled = false;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .12f;
            var collision = particles.collision;
            collision.enabled = false;
            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Particles fade from white through orange to dark brown while alpha falls from 1 to 0
            // over each lifetime.
            gradient.colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, .25f, .05f), .45f),
                new GradientColorKey(new Color(.15f, .1f, .08f), 1f),
            };
            gradient.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            color.color = gradient;
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, so it is fetched
            // rather than added.
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var audio = go.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = false;
            // Fully 3D sound with linear falloff between 3 and 40 units.
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 3f;
            audio.maxDistance = 40f;
            audio.volume = .7f;
            audio.dopplerLevel = 0f;
            audio.ignoreListenerVolume = false;
            // Binds the source to the effects group with the same 0.7 level set on the source
            // above.
            IxdeZaAudioChannel.Bind(audio, IxdeZaAudioGroup.Effects, .7f);
            var burst = new Burst { Host = go, Particles = particles, Audio = audio };
            _bursts.Add(burst);
            return burst;
        }

        private void Update()
        {
            // Only active bursts whose deadline has passed are released; idle bursts are left
            // untouched.
            foreach (var burst in _bursts) if (burst.Host.activeSelf && Time.unscaledTime >= burst.Expires) Release(burst);
        }
        /// <summary>
        /// Stops and clears audio and particles, then deactivates the host, which returns the burst
        /// to the free set TryPlay searches.
        /// </summary>
        private static void Release(Burst burst)
        {
            burst.Audio.Stop();
            burst.Audio.clip = null;
            burst.Particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            burst.Host.SetActive(false);
        }
        /// <summary>
        /// Disabling the pool releases every burst at once, regardless of expiry.
        /// </summary>
        private void OnDisable() { foreach (var burst in _bursts) Release(burst); }
        private void OnDestroy()
        {
            if (_material == null) return;
            // Destroy is the play-mode call; DestroyImmediate handles edit-mode teardown.
            if (Application.isPlaying) Destroy(_material);
            else DestroyImmediate(_material);
        }
        /// <summary>
        /// Expires is an unscaledTime deadline and matters only while Host is active.
        /// </summary>
        private sealed class Burst { public GameObject Host; public ParticleSystem Particles; public AudioSource Audio; public float Expires; }
    }
    internal readonly ref partial struct IxdeZaProjectileCaptureSession
    {
        /// <summary>
        /// The legacy constructor sets only _legacy; the owned constructor sets _capture and
        /// _ownedIO; _owned records which form the session is.
        /// </summary>
        private readonly IReadOnlyList<TimedProjectileSnapshot> _legacy;
        private readonly ProjectileCaptureView _capture;
        private readonly TimedProjectileOwnedIO _ownedIO;
        private readonly bool _owned;
        private IxdeZaProjectileCaptureSession(IReadOnlyList<TimedProjectileSnapshot> legacy)
        {
            _legacy = legacy;
            _capture = default;
            _ownedIO = default;
            _owned = false;
        }
        /// <summary>
        /// Marks the session owned, which is what lets TryBeginDetonationWrite forward to the
        /// capture view.
        /// </summary>
        internal IxdeZaProjectileCaptureSession(ProjectileCaptureView capture, TimedProjectileOwnedIO ownedIO = default)
        {
            _legacy = null;
            _capture = capture;
            _ownedIO = ownedIO;
            _owned = true;
        }
        internal static CoreMemoryStatus TryBegin(bool owned, TimedProjectileItemAuthority source, out IxdeZaProjectileCaptureSession session, bool allowMissingLegacy = false)
        {
            // Maps the flag to the Owned or Legacy profile and passes the default engine context
            // and no owned IO.
            return TryBegin(owned ? CoreCaptureProfile.Owned : CoreCaptureProfile.Legacy, in DefaultEngineContext, in NoOwnedIO, source, out session, allowMissingLegacy);
        }
        internal static CoreMemoryStatus TryBegin(
            CoreCaptureProfile profile,
            in CoreCaptureRuntimeContext engineContext,
            in TimedProjectileOwnedIO ownedIO,
            TimedProjectileItemAuthority source,
            out IxdeZaProjectileCaptureSession session,
            bool allowMissingLegacy = false)
        {
            session = default;
            if (profile == CoreCaptureProfile.Legacy)
            {
                // A null source with allowMissingLegacy set yields an empty snapshot list;
                // otherwise the source's snapshots are captured. The legacy path always reports
                // Success.
                IReadOnlyList<TimedProjectileSnapshot> legacy = !allowMissingLegacy || source != null
                    ? source.CaptureProjectiles()
                    : Array.Empty<TimedProjectileSnapshot>();
                session = new IxdeZaProjectileCaptureSession(legacy);
                return CoreMemoryStatus.Success;
            }
            // Non-legacy profiles delegate to IxdeZaCoreCaptureHost; on any other status the
            // session stays default and that status is returned as is.
            var status = IxdeZaCoreCaptureHost.TryCaptureForProfile(profile, in engineContext, source, out var capture);
            if (status == CoreMemoryStatus.Success) session = new IxdeZaProjectileCaptureSession(capture, ownedIO);
            return status;
        }
        internal CoreMemoryStatus TryBeginDetonationWrite(
            in ProjectileDetonationOutput output,
            TimedProjectileItemAuthority producer,
            FrozenContentRegistry registry,
            out ProjectileDetonationWriter writer)
        {
            writer = default;
            // Only owned sessions can write; a legacy session returns Unsupported with writer left
            // default.
            if (_owned) return output.TryBeginWrite(in _capture, producer, registry, out writer);
            return CoreMemoryStatus.Unsupported;
        }
    }
    public sealed class IxdeZaProjectileChunkReadiness
    {
        /// <summary>
        /// Caps distinct origins captured in one frame and is also the upper bound for the request
        /// budget.
        /// </summary>
        public const int MaximumCapturedChunksPerFrame = 16;
        private readonly IxdeZaTimedProjectileWorldQuery _query;
        private readonly int _maximumRequestsPerFrame;
        private readonly ChunkRevisionStore _mutationAdmission;
        // Main-process only. It serializes all VoxelPlay chunk-array/callback reentrancy,
        // including captures invoked by VoxelPlay from inside its own voxel handler.
        private bool _requesting;
        /// <summary>
        /// Origins already requested this frame; asking again counts as success without a second
        /// VoxelPlay call.
        /// </summary>
        private readonly HashSet<Vector3Int> _requested = new HashSet<Vector3Int>();
        private readonly HashSet<Vector3Int> _captured = new HashSet<Vector3Int>();
        /// <summary>
        /// Pending keeps capture order for RequestCapturedChunks, while _captured removes
        /// duplicates.
        /// </summary>
        private readonly Queue<Vector3Int> _pending = new Queue<Vector3Int>();
        /// <summary>
        /// Starts at -1 so the first call in any frame runs ResetFrame's clear.
        /// </summary>
        private int _frame = -1;
        public IxdeZaProjectileChunkReadiness(
            IxdeZaTimedProjectileWorldQuery query,
            int maximumRequestsPerFrame = 2,
            ChunkRevisionStore mutationAdmission = null)
        {
            _query = query ?? throw new ArgumentNullException(nameof(query));
            _mutationAdmission = mutationAdmission ?? new ChunkRevisionStore();
            // The budget must be 1 to 16 requests per frame; the default is 2.
            if (maximumRequestsPerFrame < 1 || maximumRequestsPerFrame > MaximumCapturedChunksPerFrame)
                throw new ArgumentOutOfRangeException(nameof(maximumRequestsPerFrame));
            _maximumRequestsPerFrame = maximumRequestsPerFrame;
        }
        public bool TryRequestMissingChunk()
        {
            using (var mutation = _mutationAdmission.EnterMutation())
            {
                // If the revision store refuses the mutation, nothing is requested.
                if (!mutation.IsEntered) return false;
                var missing = _query.MissingChunkOrigin;
                ResetFrame();
                return missing.HasValue && TryRequest(missing.Value);
            }
        }
        public bool CaptureMissingChunk()
        {
            ResetFrame();
            var missing = _query.MissingChunkOrigin;
            if (!missing.HasValue) return false;
            // Capturing the same origin twice in a frame succeeds without queuing it again; after
            // 16 distinct origins further ones are refused.
            if (_captured.Contains(missing.Value)) return true;
            if (_captured.Count >= MaximumCapturedChunksPerFrame) return false;
            _captured.Add(missing.Value);
            _pending.Enqueue(missing.Value);
            return true;
        }
        public int RequestCapturedChunks()
        {
            using (var mutation = _mutationAdmission.EnterMutation())
            {
                if (!mutation.IsEntered) return 0;
                ResetFrame();
                if (_requesting || !_query.CanRequestChunks) return 0;
                var requests = 0;
                // Example with budget 2 and pending A, B, C: A and B are requested and dequeued,
                // C's request fails, the loop stops and returns 2, and C stays queued until
                // ResetFrame clears it next frame. Origins already requested are dequeued without
                // counting.
                while (_pending.Count > 0)
                {
                    var next = _pending.Peek();
                    if (_requested.Contains(next)) { _pending.Dequeue(); continue; }
                    if (!TryRequest(next)) break;
                    _pending.Dequeue();
                    ++requests;
                }
                return requests;
            }
        }
        /// <summary>
        /// On a new frame all sets and the queue are cleared, so captured but unrequested origins
        /// do not carry over.
        /// </summary>
        private void ResetFrame() { if (_frame != Time.frameCount) { _frame = Time.frameCount; _requested.Clear(); _captured.Clear(); _pending.Clear(); } }
        private bool TryRequest(Vector3Int origin)
        {
            var environment = _query.Environment;
            // Refuses during a reentrant call, when chunk requests are disallowed, or before the
            // environment exists and is initialized.
            if (_requesting || !_query.CanRequestChunks || environment == null || !environment.initialized) return false;
            if (_requested.Contains(origin)) return true;
            if (_requested.Count >= _maximumRequestsPerFrame) return false;
            _requested.Add(origin);
            // The sample point sits half a unit inside the origin on each axis, so it falls in the
            // target chunk.
            var point = new VoxelPlay.Vector3d(origin.x + .5, origin.y + .5, origin.z + .5);
            // Set before the VoxelPlay calls and cleared in finally even on exceptions, so any
            // request reached from inside those calls returns false.
            _requesting = true;
            try
            {
                // Synchronous attempt without suppressing adjacent rings. This drives the authored
                // generation methods and must not repeatedly purge entities already spawned nearby.
                environment.ChunkCheckArea(point, Vector3.zero, false);
                environment.GetChunk(point, true);
            }
            finally { _requesting = false; }
            return true;
        }
    }
}
