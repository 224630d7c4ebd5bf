// Stand-in for UnityEngine.Rendering.Universal.CameraExtensions (URP data of a camera, added on first use).
namespace UnityEngine.Rendering.Universal
{
    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            if (camera == null) return null;
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
