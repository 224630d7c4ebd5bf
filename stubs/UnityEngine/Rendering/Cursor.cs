// Stand-in for UnityEngine.Cursor (the mouse cursor's lock state and visibility; nothing is shown).
namespace UnityEngine
{
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}
