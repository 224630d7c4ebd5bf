using UnityEngine;

namespace VoxelPlayDemos
{
    /// <summary>
    /// Simple Y-axis billboard - makes a TextMesh always face the camera.
    /// </summary>
    public class DemoLabelBillboard : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            Vector3 dir = transform.position - cam.transform.position;
            // Dropping y keeps the label upright.
            dir.y = 0;
            // Within 0.1 units horizontally, for example with the camera straight overhead, the
            // direction is too short to rotate toward.
            if (dir.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(dir);
            }
        }
    }
}
