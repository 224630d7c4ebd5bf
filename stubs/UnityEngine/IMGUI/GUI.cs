// Stand-in for UnityEngine.GUI (the immediate-mode GUI; nothing is drawn). The engine loop does not call
// OnGUI; the player's screen runs a pass of it through Read (not a Unity member) to read the texts that
// labels and boxes show.
namespace UnityEngine
{
    public partial class GUI
    {
        static GUISkin s_Skin;
        static System.Collections.Generic.List<string> s_Read;

        /// <summary>Runs an OnGUI pass and returns the texts its labels and boxes show, in order (not a Unity member).</summary>
        public static System.Collections.Generic.List<string> Read(System.Action pass)
        {
            var read = new System.Collections.Generic.List<string>();
            s_Read = read;
            try { pass(); }
            finally { s_Read = null; }
            return read;
        }

        static void Shown(string text)
        {
            if (s_Read != null && !string.IsNullOrWhiteSpace(text)) s_Read.Add(text);
        }

        public static GUISkin skin
        {
            get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>());
            set => s_Skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        public static void Label(Rect position, string text) => Shown(text);
        public static void Label(Rect position, string text, GUIStyle style) => Shown(text);
        public static void Label(Rect position, GUIContent content) => Shown(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Shown(content?.text);
        public static void Box(Rect position, string text) => Shown(text);
        public static void Box(Rect position, string text, GUIStyle style) => Shown(text);
        public static void Box(Rect position, GUIContent content) => Shown(content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Shown(content?.text);
        public static void Box(Rect position, Texture image) { }
        /// <summary>
        /// Always false, so no click is ever reported; Unity's Button returns true in the event
        /// where the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        /// <summary>
        /// Returns the value unchanged, where Unity's Toggle flips it on a click.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => value;
        /// <summary>
        /// Returns the text unchanged, where Unity's TextField returns the edited text.
        /// </summary>
        public static string TextField(Rect position, string text) => text;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }
}
