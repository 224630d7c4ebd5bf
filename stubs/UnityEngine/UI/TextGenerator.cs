// Stand-in for UnityEngine.TextGenerator: lays text out by estimate (glyphs 0.55 of the font size
// wide, lines 1.15 of it tall), wrapping at the settings' width when wrapping is on; no glyph is drawn.
namespace UnityEngine
{
    public partial class TextGenerator
    {
        public int lineCount { get; private set; }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            return CountLines(str, settings) * settings.fontSize * (settings.lineSpacing > 0f ? settings.lineSpacing : 1f) * 1.15f;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            int longest = 0;
            foreach (string line in (str ?? string.Empty).Split('\n')) longest = Mathf.Max(longest, line.Length);
            return longest * settings.fontSize * 0.55f;
        }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            lineCount = CountLines(str, settings);
            return true;
        }

        static int CountLines(string str, TextGenerationSettings settings)
        {
            float glyph = Mathf.Max(1f, settings.fontSize) * 0.55f;
            int perLine = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f
                ? Mathf.Max(1, Mathf.FloorToInt(settings.generationExtents.x / glyph))
                : int.MaxValue;
            int lines = 0;
            foreach (string line in (str ?? string.Empty).Split('\n'))
            {
                lines += perLine == int.MaxValue ? 1 : Mathf.Max(1, (line.Length + perLine - 1) / perLine);
            }

            return lines;
        }
    }
}
