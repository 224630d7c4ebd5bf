// Stand-in for Voxel Play's VoxelPlayFirstPersonController: the first person player. Each frame
// it reads the environment's input controller, turns with the mouse, walks (or flies) with the
// movement axes, jumps, falls and stands on solid voxels, keeps the main camera at its eyes, ray
// casts the crosshair and reports mouse clicks on the voxel under it (OnVoxelClick) as the click
// completes: on the frame the button is released after a short press. Nothing is drawn.
using System.Collections;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayFirstPersonController : VoxelPlayCharacterControllerBase {

        const float GRAVITY = 20f;

        [Header("Look")]
        public MouseLook mouseLook = new MouseLook();

        [Tooltip("Ctrl+Space toggles flying")]
        public bool manageFly = true;

        float verticalSpeed;
        Vector3 externalForce;

        static VoxelPlayFirstPersonController _instance;

        public static VoxelPlayFirstPersonController instance {
            get {
                if (_instance == null) _instance = FindAnyObjectByType<VoxelPlayFirstPersonController>();
                return _instance;
            }
        }

        public virtual void OnEnable() {
            _instance = this;
        }

        public virtual void Start() {
            if (_characterController == null) _characterController = GetComponent<CharacterController>();
            env = VoxelPlayEnvironment.instance;
            if (env == null) return;
            if (env.characterController == null) env.characterController = this;
            // The player spawns once the world is up, and again each time the environment starts a world.
            env.OnInitialized += WaitForCurrentChunk;
            if (env.initialized) WaitForCurrentChunk();
        }

        public virtual void OnDestroy() {
            if (env != null) env.OnInitialized -= WaitForCurrentChunk;
            if (_instance == this) _instance = null;
        }

        public virtual void Update() {
            if (env == null) env = VoxelPlayEnvironment.instance;
            if (env == null || !env.initialized || env.input == null) return;
            VoxelPlayInputController input = env.input;
            if (mouseLook != null) UpdateLook();
            if (manageFly && input.GetButtonDown(InputButtonNames.Jump) && input.GetButton(InputButtonNames.LeftControl)) isFlying = !isFlying;
            isRunning = input.GetButton(InputButtonNames.LeftShift);
            Vector3 forward = transform.forward;
            forward.y = 0;
            forward.Normalize();
            Vector3 right = new Vector3(forward.z, 0, -forward.x);
            float dt = Time.deltaTime;
            float speed = isFlying ? flySpeed : isRunning ? runSpeed : walkSpeed;
            Vector3 delta = (forward * input.verticalAxis + right * input.horizontalAxis) * speed * dt;
            if (isFlying) {
                float up = (input.GetButton(InputButtonNames.Up) || input.GetButton(InputButtonNames.Jump) ? 1f : 0f) - (input.GetButton(InputButtonNames.Down) ? 1f : 0f);
                delta.y = up * flySpeed * dt;
                verticalSpeed = 0;
            } else {
                if (isGrounded && input.GetButtonDown(InputButtonNames.Jump)) {
                    verticalSpeed = jumpSpeed;
                    PlayJumpSound();
                }
                verticalSpeed -= GRAVITY * dt;
                delta.y = verticalSpeed * dt;
            }
            delta += externalForce * dt;
            externalForce = Vector3.MoveTowards(externalForce, Vector3.zero, GRAVITY * dt);
            Move(delta);
            UpdateCrosshair();
            if (crosshairOnBlock) {
                if (input.GetButtonClick(InputButtonNames.Button1)) env.TriggerVoxelClickEvent(crosshairHitInfo.chunk, crosshairHitInfo.voxelIndex, 0);
                if (input.GetButtonClick(InputButtonNames.Button2)) env.TriggerVoxelClickEvent(crosshairHitInfo.chunk, crosshairHitInfo.voxelIndex, 1);
                if (input.GetButtonClick(InputButtonNames.MiddleButton)) env.TriggerVoxelClickEvent(crosshairHitInfo.chunk, crosshairHitInfo.voxelIndex, 2);
            }
        }

        protected virtual void FixedUpdate() { }

        protected virtual void LateUpdate() {
            Camera cam = env != null && env.cameraMain != null ? env.cameraMain : Camera.main;
            if (cam == null || cam.transform == transform || cam.transform.IsChildOf(transform)) return;
            cam.transform.position = transform.position + new Vector3(0, GetCharacterHeight() * 0.4f, 0);
            cam.transform.rotation = Quaternion.Euler(mouseLook != null ? mouseLook.pitch : 0f, transform.eulerAngles.y, 0);
        }

        /// <summary>Turns the body with the mouse's x movement and tilts the view with its y movement.</summary>
        public virtual void UpdateLook() {
            if (env == null || env.input == null) return;
            float pitch = mouseLook.pitch;
            mouseLook.LookRotation(transform, env.input);
            // A camera held under the player tilts by this frame's change of the view's tilt.
            Camera cam = env.cameraMain != null ? env.cameraMain : Camera.main;
            if (cam != null && cam.transform != transform && cam.transform.IsChildOf(transform)) cam.transform.Rotate(mouseLook.pitch - pitch, 0, 0);
        }

        /// <summary>Moves horizontally unless solid voxels block the body, then falls onto or rises from the ground.</summary>
        public override void Move(Vector3 deltaPosition) {
            if (env == null) env = VoxelPlayEnvironment.instance;
            if (env == null || freeCamMode) {
                base.Move(deltaPosition);
                return;
            }
            float half = GetCharacterHeight() * 0.5f;
            Vector3 p = transform.position;
            Vector3 horizontal = new Vector3(p.x + deltaPosition.x, p.y, p.z + deltaPosition.z);
            // A body already standing in solid voxels (set there, as a teleport can) is not held by
            // them: the character controller's overlap recovery lets it out.
            if (!BodyBlocked(horizontal, half) || BodyBlocked(p, half)) p = horizontal;
            float feet = p.y - half + deltaPosition.y;
            isGrounded = false;
            if (deltaPosition.y <= 0) {
                float top = Mathf.Floor(p.y - half);
                if (feet <= top && env.GetVoxel(new Vector3d(p.x, top - 0.5, p.z), true, false).isSolid) {
                    if (verticalSpeed < -10f) PlayLandingSound();
                    feet = top;
                    verticalSpeed = 0;
                    isGrounded = true;
                }
            } else if (env.GetVoxel(new Vector3d(p.x, feet + 2 * half + 0.01, p.z), true, false).isSolid) {
                feet = p.y - half;
                verticalSpeed = 0;
            }
            p.y = feet + half;
            Voxel atBody = env.GetVoxel(new Vector3d(p.x, p.y, p.z), true, false);
            isInWater = atBody.hasWater;
            isUnderwater = env.GetVoxel(new Vector3d(p.x, p.y + half * 0.8, p.z), true, false).hasWater;
            transform.position = p;
        }

        /// <summary>True when a solid voxel holds any part of the body, from the cell of the feet to the cell of the head.</summary>
        bool BodyBlocked(Vector3 center, float half) {
            int feet = Mathf.FloorToInt(center.y - half + 0.01f), head = Mathf.FloorToInt(center.y + half - 0.01f);
            for (int y = feet; y <= head; y++) {
                Voxel v = env.GetVoxel(new Vector3d(center.x, y + 0.5, center.z), true, false);
                if (v.isSolid && !LiesAlongSide(v.type)) return true;
            }
            return false;
        }

        /// <summary>True for a custom voxel whose model is posed a quarter turn about Y (an open door's
        /// leaf, turned on its hinge): the leaf lies along the cell's side and the body walks through.</summary>
        static bool LiesAlongSide(VoxelDefinition type) {
            return type.renderType == RenderType.Custom && type.model != null && Mathf.Abs(Mathf.DeltaAngle(0, type.model.transform.localRotation.eulerAngles.y)) == 90f;
        }

        public override void MoveTo(Vector3 newPosition) {
            verticalSpeed = 0;
            base.MoveTo(newPosition);
        }

        public virtual void AddExternalForce(Vector3 force) {
            externalForce += force;
        }

        public virtual void ToggleCharacterController(bool state) {
            enabled = state;
        }

        /// <summary>Starts the spawn: the player waits for the chunks around it, then stands on the ground.</summary>
        public virtual void WaitForCurrentChunk() {
            StartCoroutine(WaitForCurrentChunkCoroutine());
        }

        /// <summary>Holds the spawn until the chunk under the player and the forced chunks around it are
        /// made (initialWorldLoaded), then lifts the player onto the terrain surface.</summary>
        protected virtual IEnumerator WaitForCurrentChunkCoroutine() {
            spawnWaitInProgress = true;
            try {
                while (!initialWorldLoaded) {
                    if (env != null && env.initialized) {
                        env.GetChunk(transform.position, true);
                        if (env.IsForcedChunksReady()) initialWorldLoaded = true;
                    }
                    if (!initialWorldLoaded) yield return null;
                }
                Unstuck(true);
            } finally {
                spawnWaitInProgress = false;
            }
        }

        /// <summary>Lifts the player out of solid voxels, to the terrain surface when toSurface is set.</summary>
        public virtual void Unstuck(bool toSurface = true) {
            if (env == null) return;
            Vector3 p = transform.position;
            float half = GetCharacterHeight() * 0.5f;
            if (toSurface) {
                p.y = env.GetTerrainHeight(p, true) + half + 0.01f;
            }
            while (BodyBlocked(p, half)) p.y += 1f;
            MoveTo(p);
        }

        public virtual bool CheckCharacterController() {
            return enabled;
        }

        protected virtual bool SetCrouchCapsule(bool crouched) {
            isCrouched = crouched;
            return true;
        }

        protected virtual void RegisterOriginShiftRoots() { }

        protected virtual bool OnOriginPreShift(Vector3 shift) {
            return true;
        }

        protected virtual void OnOriginPostShift(Vector3 shift) { }

        /// <summary>Sounds are not played by the stand-in.</summary>
        public virtual void PlayLandingSound() { }

        public virtual void PlayJumpSound() { }

        protected virtual void PlayFootStepAudio() { }

        /// <summary>Ray casts along the camera's view and keeps what the crosshair points at.</summary>
        public void UpdateCrosshair() {
            Camera cam = env.cameraMain != null ? env.cameraMain : Camera.main;
            // Without a camera the view is the player's own, tilted by the mouse look.
            Vector3 origin = cam != null ? cam.transform.position : transform.position;
            Vector3 forward = cam != null ? cam.transform.forward : Quaternion.Euler(mouseLook != null ? mouseLook.pitch : 0f, transform.eulerAngles.y, 0) * Vector3.forward;
            crosshairOnBlock = env.RayCast(origin, forward, out crosshairHitInfo, crosshairMaxDistance, 0, ColliderTypes.IgnorePlayer, crosshairHitLayerMask, false, false, ignoreWater);
        }
    }
}
