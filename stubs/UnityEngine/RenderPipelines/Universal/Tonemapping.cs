// Stand-in for UnityEngine.Rendering.Universal.Tonemapping (tonemapping settings).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        public bool IsActive() => mode.value != TonemappingMode.None;
    }
}
