// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset (URP settings).
namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        /// <summary>
        /// Not clamped here, whereas Unity clamps render scale to a fixed range.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
        public int maxAdditionalLightsCount { get; set; } = 4;
    }
}
