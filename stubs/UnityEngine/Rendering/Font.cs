// Stand-in for UnityEngine.Font (a named font; glyphs are never rasterized).
namespace UnityEngine
{
    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public bool dynamic => true;
        public int fontSize { get; private set; } = 16;
        public int ascent => fontSize;
        public int lineHeight => fontSize + 2;
        public string[] fontNames { get; set; } = new string[0];
        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames };
        /// <summary>
        /// Returns fixed names, whereas Unity lists the fonts installed on the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial", "DejaVu Sans", "Liberation Sans" };
        public static string[] GetPathsToOSFonts() => new string[0];

        /// <summary>
        /// Always true, whereas Unity checks the font for the glyph.
        /// </summary>
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }
}
