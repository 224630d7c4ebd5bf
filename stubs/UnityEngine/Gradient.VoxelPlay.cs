// Stand-in for UnityEngine.Gradient: colour and alpha keys along 0..1 (a plain holder; nothing is drawn).
namespace UnityEngine
{
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
    }
}
