/*
 * Turns a knockback ability effect into a destination for the acting entity, and scales a
 * VoxelPlay first-person controller's movement speeds from the values captured when the controller
 * was attached. TryResolveKnockback accepts only a knockback aimed at the given actor, with a
 * selected vector and a positive magnitude. The locomotion adapter must be initialized with a
 * controller before any speeds or limits are applied. Each apply recomputes every speed from the
 * captured bases, so repeated calls do not compound, and Restore or destruction writes the bases
 * back.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaAbilityDisplacement
    {
        /// <summary>
        /// On every false return the destination equals the origin, so callers can use it either
        /// way.
        /// </summary>
        public static bool TryResolveKnockback(AbilityEffectRuntimeEvent? effect, EntityId actor,
            Vector3 origin, out Vector3 destination)
        {
            destination = origin;
            if (effect is null || effect.Family != AbilityEffectFamily.Knockback || effect.AffectedEntity != actor ||
                effect.Target.Mode != AbilityTargetMode.SelectedVector || effect.Magnitude <= 0)
                return false;
            var v = effect.Target.Vector;
            var direction = new Vector3((float)v.X, (float)v.Y, (float)v.Z);
            // A zero or near-zero vector has no direction to normalize, so it is refused.
            if (!IsFinite(direction) || direction.sqrMagnitude <= Mathf.Epsilon) return false;
            // Magnitude is read in thousandths: Magnitude 2500 with vector (3,0,4) normalizes to
            // (0.6,0,0.8) and moves the origin by (1.5,0,2).
            destination = origin + direction.normalized * (effect.Magnitude / 1000f);
            return IsFinite(destination);
        }

        private static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) &&
            !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    [DisallowMultipleComponent]
    // Applies effective character movement through VoxelPlay's runtime movement speeds and captured from actual initialization.
    public sealed class IxdeZaAbilityLocomotionAdapter : MonoBehaviour
    {
        private VoxelPlayFirstPersonController? _controller;
        private float _baseWalkSpeed;
        private float _baseRunSpeed;
        private float _baseFlySpeed;
        private float _baseSwimSpeed;
        private float _baseClimbSpeed;
        private float _baseJumpSpeed;
        private bool _initialized;
        private bool _noSprint;
        private bool _noJump;
        /// <summary>
        /// The worn factor survives Restore and Initialize, so a factor set before initialization
        /// is applied once a controller is attached.
        /// </summary>
        public ushort WornSpeedPermille { get; private set; } = 1000;
        public ushort AppliedMovementSpeedPermille { get; private set; } = 1000;

        /// <summary>
        /// Worn speed factor in permille (500 to 2000); it scales the effective speed on top of the
        /// applied movement permille. Sprint/Jump policy untouched.
        /// </summary>
        public void SetWornSpeedPermille(ushort permille)
        {
            if (permille < 500 || permille > 2000) throw new System.ArgumentOutOfRangeException(nameof(permille));
            WornSpeedPermille = permille;
            // Re-applies the last movement permille so the new worn factor takes effect
            // immediately.
            if (_initialized) ApplyMovementSpeedPermille(AppliedMovementSpeedPermille);
        }
        public void Initialize(VoxelPlayFirstPersonController controller)
        {
            if (controller == null) throw new System.ArgumentNullException(nameof(controller));
            // Restores any previously attached controller before capturing the new controller's
            // current speeds as bases.
            Restore();
            _controller = controller;
            _baseWalkSpeed = controller.walkSpeed;
            _baseRunSpeed = controller.runSpeed;
            _baseFlySpeed = controller.flySpeed;
            _baseSwimSpeed = controller.swimSpeed;
            _baseClimbSpeed = controller.climbSpeed;
            _baseJumpSpeed = controller.jumpSpeed;
            _noSprint = false;
            _noJump = false;
            _initialized = true;
            ApplyMovementSpeedPermille(1000);
        }
        public void ApplyMovementSpeedPermille(ushort movementSpeedPermille)
        {
            if (!_initialized) throw new System.InvalidOperationException("The locomotion adapter is not initialized.");
            if (movementSpeedPermille > 1000) throw new System.ArgumentOutOfRangeException(nameof(movementSpeedPermille));
            // The two factors multiply: movement 500 with worn 1500 gives 0.5 × 1.5 = 0.75, so a
            // base walk of 4 becomes 3. Movement is capped at 1000 but worn reaches 2000, so the
            // result can exceed the base.
            var mod = movementSpeedPermille / 1000f * (WornSpeedPermille / 1000f);
            _controller!.walkSpeed = _baseWalkSpeed * mod;
            // With sprint blocked, a base walk of 4 and a base run of 6 at factor 0.75 both give
            // 3, so running is no faster than walking.
            _controller.runSpeed = (_noSprint ? _baseWalkSpeed : _baseRunSpeed) * mod;
            // Fly, swim and climb scale from their captured base; the sprint block only affects running.
            _controller.flySpeed = _baseFlySpeed * mod;
            _controller.swimSpeed = _baseSwimSpeed * mod;
            _controller.climbSpeed = _baseClimbSpeed * mod;
            // Jump speed is never scaled by either factor; it is either the captured base or zero.
            _controller.jumpSpeed = _noJump ? 0f : _baseJumpSpeed;
            AppliedMovementSpeedPermille = movementSpeedPermille;
        }

        /// <summary>
        /// Applies locomotion policy: Sprint-blocked characters keep the same base cadence even while running,
        /// and Jump-blocked characters receive zero jump velocity while retaining the captured Walk/Run/Fly speeds.
        /// </summary>
        public bool SprintBlocked => _noSprint;
        public bool JumpBlocked => _noJump;
        /// <summary>
        /// The limits persist through later ApplyMovementSpeedPermille and SetWornSpeedPermille
        /// calls until they are changed or Restore clears them.
        /// </summary>
        public void ApplyLimits(ushort movementSpeedPermille, bool noSprint, bool noJump)
        {
            if (!_initialized) throw new System.InvalidOperationException("The locomotion adapter is not initialized.");
            _noSprint = noSprint;
            _noJump = noJump;
            ApplyMovementSpeedPermille(movementSpeedPermille);
        }

        /// <summary>
        /// Does nothing if the adapter was never initialized; afterwards it must be initialized
        /// again before any apply call.
        /// </summary>
        public void Restore()
        {
            if (!_initialized || _controller == null) return;
            _controller.walkSpeed = _baseWalkSpeed;
            _controller.runSpeed = _baseRunSpeed;
            _controller.flySpeed = _baseFlySpeed;
            _controller.swimSpeed = _baseSwimSpeed;
            _controller.climbSpeed = _baseClimbSpeed;
            _controller.jumpSpeed = _baseJumpSpeed;
            _noSprint = _noJump = false;
            _controller = null;
            _initialized = false;
            AppliedMovementSpeedPermille = 1000;
        }

        private void OnDestroy() => Restore();
    }
}
