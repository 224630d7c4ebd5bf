// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData (URP settings of a camera).
namespace UnityEngine.Rendering.Universal
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        /// <summary>
        /// This is a plain flag, whereas Unity's getter defers to the pipeline asset by default.
        /// </summary>
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
    }
}
