// Stand-in for UnityEngine.GUIStyleState (text color and background of a GUIStyle state).
namespace UnityEngine
{
    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }
}
