/*
 * Drives the camera-shake and escape-direction feedback for the dungeon lifecycle. The simulation
 * pushes state into UpdateDungeonState, which stores the lifecycle, the countdowns and the boss
 * flag, and raises events on the calls where a value changes. Unity's per-frame Update then turns
 * that stored state into a shake intensity and a noise-driven camera offset, which callers read
 * back through the public properties. TryGetEscapeHeading is a static helper with no shared state;
 * it turns player and exit positions into an eight-way arrow and a horizontal distance.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Presentation controller for the Isekai dungeon lifecycle.
    /// Drives intensity-scaled camera shake and a directional escape heading.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IsekaiDungeonPresentationController : MonoBehaviour
    {
        /// <summary>
        /// Fixed shake intensity for the whole Warning phase.
        /// </summary>
        [SerializeField] private float _baseWarningShake = 0.08f;
        /// <summary>
        /// Collapse shake starts at this intensity when the escape timer is full and rises to
        /// _maxCollapseShake as the timer runs out.
        /// </summary>
        [SerializeField] private float _baseCollapseShake = 0.25f;
        [SerializeField] private float _maxCollapseShake = 0.85f;
        /// <summary>
        /// Scales real seconds into noise-sample time; at 25 the sampling coordinate moves 25 units
        /// per second, so a larger value gives faster jitter.
        /// </summary>
        [SerializeField] private float _shakeFrequency = 25f;

        private DungeonLifecycle _lifecycle = DungeonLifecycle.Available;
        private float _warningRemainingSeconds;
        private float _escapeRemainingSeconds;
        /// <summary>
        /// Length of the escape window, used as the denominator for collapse progress; it is
        /// replaced only when a collapse begins with a positive remaining time, otherwise 60 or the
        /// last captured value remains.
        /// </summary>
        private float _initialEscapeSeconds = 60f;
        private bool _bossDefeated;

        // Public state for presentation feedback
        public DungeonLifecycle CurrentLifecycle => _lifecycle;
        public float ShakeIntensity { get; private set; } = 0f;
        /// <summary>
        /// Zero outside Warning and Collapsing; callers add it to the camera position each frame.
        /// </summary>
        public Vector3 CurrentCameraOffset => _cameraOffset;

        // Lifecycle milestone events
        public event Action OnWarningTremorStarted;
        public event Action OnCollapsePhaseStarted;
        public event Action OnBossDefeated;
        public event Action OnEscapeCompleted;

        private Vector3 _cameraOffset;
        /// <summary>
        /// Accumulated noise coordinate; it only advances while a shaking phase is active, so the
        /// noise resumes where it stopped.
        /// </summary>
        private float _shakeTimer = 0f;

        /// <summary>
        /// Updates the dungeon lifecycle state from the simulation runtime.
        /// </summary>
        public void UpdateDungeonState(DungeonLifecycle lifecycle, float warningRemaining, float escapeRemaining, bool bossDefeated)
        {
            // Earlier values are kept so events fire only on transitions, not on every repeated
            // update with the same state.
            var previousLifecycle = _lifecycle;
            var previousBossDefeated = _bossDefeated;

            _lifecycle = lifecycle;
            _warningRemainingSeconds = warningRemaining;
            _escapeRemainingSeconds = escapeRemaining;
            _bossDefeated = bossDefeated;

            // The transition branches form an else-if chain, so at most one lifecycle event fires
            // per call, for the lifecycle just entered.
            if (lifecycle == DungeonLifecycle.Collapsing && previousLifecycle != DungeonLifecycle.Collapsing)
            {
                // The remaining time at the moment of collapse becomes the full-scale reference; a
                // zero or negative value would make progress meaningless, so the earlier reference
                // is kept instead.
                if (escapeRemaining > 0f)
                {
                    _initialEscapeSeconds = escapeRemaining;
                }
                OnCollapsePhaseStarted?.Invoke();
            }
            else if (lifecycle == DungeonLifecycle.Warning && previousLifecycle != DungeonLifecycle.Warning)
            {
                OnWarningTremorStarted?.Invoke();
            }
            else if (lifecycle == DungeonLifecycle.Escaped && previousLifecycle != DungeonLifecycle.Escaped)
            {
                OnEscapeCompleted?.Invoke();
            }

            // Checked apart from the lifecycle chain, so a boss defeat can be announced in the
            // same call as a phase change.
            if (_bossDefeated && !previousBossDefeated)
            {
                OnBossDefeated?.Invoke();
            }
        }

        /// <summary>
        /// Runs once per frame with the frame's delta time, so the offset stays current without the
        /// simulation calling in.
        /// </summary>
        private void Update()
        {
            UpdateShake(Time.deltaTime);
        }

        /// <summary>
        /// Computes and updates continuous camera shake offset based on lifecycle state.
        /// </summary>
        public void UpdateShake(float deltaTime)
        {
            switch (_lifecycle)
            {
                case DungeonLifecycle.Warning:
                    ShakeIntensity = _baseWarningShake;
                    break;
                case DungeonLifecycle.Collapsing:
                    // Progress is the fraction of the escape window already spent: with 60 seconds
                    // captured and 15 left, progress is 1 - 15/60 = 0.75, and the default range
                    // gives 0.25 + (0.85 - 0.25) * 0.75 = 0.7.
                    float progress = _initialEscapeSeconds > 0f
                        ? Mathf.Clamp01(1f - (_escapeRemainingSeconds / _initialEscapeSeconds))
                        : 0.5f;
                    ShakeIntensity = Mathf.Lerp(_baseCollapseShake, _maxCollapseShake, progress);
                    break;
                // Any other lifecycle clears both the intensity and the offset and returns before
                // the timer advances, so no stale offset lingers after the phase ends.
                default:
                    ShakeIntensity = 0f;
                    _cameraOffset = Vector3.zero;
                    return;
            }

            _shakeTimer += deltaTime * _shakeFrequency;

            // Continuous pseudo-random seismic shaking noise
            float offsetX = (Mathf.PerlinNoise(_shakeTimer, 0f) * 2f - 1f) * ShakeIntensity;
            float offsetY = (Mathf.PerlinNoise(0f, _shakeTimer) * 2f - 1f) * (ShakeIntensity * 0.75f);
            float offsetZ = (Mathf.PerlinNoise(_shakeTimer * 0.5f, _shakeTimer * 0.5f) * 2f - 1f) * (ShakeIntensity * 0.5f);

            _cameraOffset = new Vector3(offsetX, offsetY, offsetZ);
        }

        /// <summary>
        /// Computes a directional heading arrow to the extraction point.
        /// </summary>
        public static bool TryGetEscapeHeading(Vector3 playerPosition, Vector3 playerForward, Vector3 extractionPosition, out string arrow, out float distance)
        {
            // Only the horizontal plane counts, so height differences affect neither the distance
            // nor the heading.
            Vector2 playerXZ = new Vector2(playerPosition.x, playerPosition.z);
            Vector2 exitXZ = new Vector2(extractionPosition.x, extractionPosition.z);
            Vector2 delta = exitXZ - playerXZ;
            distance = delta.magnitude;

            // Within 1 cm the direction is undefined, so a dot marks that the player has arrived;
            // the method still reports success.
            if (distance < 0.01f)
            {
                arrow = "●"; // Exit is right on top of player
                return true;
            }

            Vector3 flatForward = new Vector3(playerForward.x, 0f, playerForward.z);
            // A forward vector pointing almost straight up or down has no usable horizontal part,
            // so world forward stands in for it.
            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = Vector3.forward;
            }

            Vector3 toExit = new Vector3(delta.x, 0f, delta.y);
            // The angle is measured around world up and is positive when the exit lies to the
            // player's right; with forward along +Z and the exit one unit ahead and one to the
            // right, the angle is 45 and the arrow is the forward-right one.
            float angle = Vector3.SignedAngle(flatForward, toExit, Vector3.up);

            // Eight 45-degree sectors centred on the arrow directions, each closed at its lower
            // bound and open at its upper bound.
            if (angle >= -22.5f && angle < 22.5f)
            {
                arrow = "↑"; // Straight ahead
            }
            else if (angle >= 22.5f && angle < 67.5f)
            {
                arrow = "↗"; // Forward-right
            }
            else if (angle >= 67.5f && angle < 112.5f)
            {
                arrow = "→"; // Right
            }
            else if (angle >= 112.5f && angle < 157.5f)
            {
                arrow = "↘"; // Right-back
            }
            else if (angle >= -67.5f && angle < -22.5f)
            {
                arrow = "↖"; // Forward-left
            }
            else if (angle >= -112.5f && angle < -67.5f)
            {
                arrow = "←"; // Left
            }
            else if (angle >= -157.5f && angle < -112.5f)
            {
                arrow = "↙"; // Left-back
            }
            else
            {
                arrow = "↓"; // Straight back
            }

            // Every path assigns an arrow, so this method reports success for any input.
            return true;
        }
    }
}
