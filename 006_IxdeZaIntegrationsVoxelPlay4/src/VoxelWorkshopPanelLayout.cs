/*
 * Moves the panel once at startup to a point offset from the camera or player, after the voxel
 * world is ready. Start runs as a coroutine. It fills missing references from the environment
 * singleton and a scene search. It waits without limit for the environment to initialize, then up
 * to groundedWaitTimeout real seconds for the character to be grounded, then settleDelay seconds.
 * Configure only affects placement when called before Start runs.
 */
using System.Collections;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [DisallowMultipleComponent]
    public sealed class VoxelWorkshopPanelLayout : MonoBehaviour
    {
        [SerializeField]
        private Vector3 anchorOffset = new Vector3(0f, 0.5f, 0f);

        [SerializeField]
        [Min(0f)]
        private float settleDelay = 0.35f;

        [SerializeField]
        [Min(0.5f)]
        private float groundedWaitTimeout = 8f;

        [SerializeField]
        private VoxelPlayEnvironment environment;

        [SerializeField]
        private VoxelPlayCharacterControllerBase characterController;

        public void Configure(
            VoxelPlayEnvironment nextEnvironment,
            VoxelPlayCharacterControllerBase nextController,
            Vector3 nextOffset)
        {
            environment = nextEnvironment;
            characterController = nextController;
            anchorOffset = nextOffset;
        }

        private IEnumerator Start()
        {
            if (environment == null)
                environment = VoxelPlayEnvironment.instance;
            if (characterController == null)
                characterController = FindAnyObjectByType<VoxelPlayCharacterControllerBase>();

            // With no environment this wait is skipped. Otherwise it yields every frame with no
            // timeout.
            while (environment != null && !environment.initialized)
                yield return null;

            // Real time ignores the time scale. Starting at 3 s with the default 8 s timeout, it
            // gives up at 11 s even if the character never lands.
            float groundedDeadline = Time.realtimeSinceStartup + groundedWaitTimeout;
            while (characterController != null &&
                   !characterController.isGrounded &&
                   Time.realtimeSinceStartup < groundedDeadline)
            {
                yield return null;
            }

            if (settleDelay > 0f)
                yield return new WaitForSeconds(settleDelay);

            Transform targetTransform = null;
            // The main camera is preferred and the character is the fallback. With neither, the
            // panel stays where it is.
            if (environment != null && environment.cameraMain != null)
                targetTransform = environment.cameraMain.transform;
            else if (characterController != null)
                targetTransform = characterController.transform;

            if (targetTransform != null)
                transform.position = targetTransform.position + anchorOffset;
        }
    }
}
