// Stand-in for UnityEngine.Rendering.GraphicsSettings (the active render pipeline: URP's defaults).
namespace UnityEngine.Rendering
{
    public sealed partial class GraphicsSettings : Object
    {
        static RenderPipelineAsset s_Pipeline;

        public static RenderPipelineAsset defaultRenderPipeline
        {
            // Creates a URP asset when none is set, whereas Unity returns null.
            get => s_Pipeline ?? (s_Pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>());
            set => s_Pipeline = value;
        }

        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
        public static bool lightsUseLinearIntensity { get; set; } = true;
    }
}
