/*
 * Spins its object continuously about a local axis at a fixed rate in scaled time. It does nothing
 * when the axis is near zero length or the rate is zero.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelWorkshopRotator : MonoBehaviour
    {
        [SerializeField]
        private Vector3 localAxis = Vector3.up;

        [SerializeField]
        private float degreesPerSecond = 45f;

        private void Update()
        {
            if (localAxis.sqrMagnitude < 0.0001f || Mathf.Approximately(degreesPerSecond, 0f))
                return;
            // The axis is normalized so its length never changes the spin speed.
            transform.Rotate(localAxis.normalized, degreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
