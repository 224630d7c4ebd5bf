/*
 * Bobs its object up and down along local Y in a sine wave around a stored resting position,
 * driven by unscaled time. The resting position is captured on Awake and on every enable, and
 * restored on disable, so the offset never builds up. Configure sets the phase so that several
 * panels can bob out of step.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [DisallowMultipleComponent]
    public sealed class VoxelWorkshopFloatingPanel : MonoBehaviour
    {
        [SerializeField]
        [Min(0f)]
        private float amplitude = 0.06f;

        [SerializeField]
        [Min(0f)]
        private float speed = 1.15f;

        [SerializeField]
        private float phase;

        private Vector3 restingLocalPosition;

        private void Awake()
        {
            restingLocalPosition = transform.localPosition;
        }

        private void OnEnable()
        {
            restingLocalPosition = transform.localPosition;
        }

        private void Update()
        {
            if (!Application.isPlaying || amplitude <= 0f) return;
            Vector3 position = restingLocalPosition;
            // With the default amplitude of 0.06, y swings from rest-0.06 to rest+0.06. At speed
            // 1.15 one cycle takes 2π/1.15, about 5.5 seconds.
            position.y += Mathf.Sin(Time.unscaledTime * speed + phase) * amplitude;
            transform.localPosition = position;
        }

        private void OnDisable()
        {
            transform.localPosition = restingLocalPosition;
        }

        public void Configure(float nextPhase)
        {
            phase = nextPhase;
        }
    }
}
