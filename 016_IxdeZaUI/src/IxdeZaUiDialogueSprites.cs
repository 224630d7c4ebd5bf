/*
 * Builds each sprite on first access and caches it in a static field. Each one is a white RGBA32
 * texture whose alpha is computed per pixel from (x, y, width, height), so its colour comes from
 * whatever tints it. Both textures and sprites are flagged HideAndDontSave, which keeps them out
 * of the hierarchy and out of scene saves.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Small procedural sprites for the dialogue view: a bottom fade, a fading rule, a disc and
    /// an arrow.
    /// </summary>
    internal static class IxdeZaUiDialogueSprites
    {
        private static Sprite _bottomFade;
        private static Sprite _ruleFade;
        private static Sprite _disc;
        private static Sprite _arrow;

        public static Sprite BottomFade
        {
            get
            {
                return _bottomFade != null
                    ? _bottomFade
                    : _bottomFade = Build(
                        "DialogueFade", 4, 64,
                        (x, y, w, h) =>
                        {
                            // Row 0 is the bottom of the texture, so u is 1 on the bottom row and
                            // 0 on the top row. y=0 gives 0.95+0.05=1. y=31 gives u≈0.508 and
                            // alpha≈0.245. There is a 0.05 step where u crosses 0.55.
                            float u = 1f - y / (h - 1f);
                            return Mathf.Clamp01(u * u * 0.95f + (u > 0.55f ? 0.05f : 0f));
                        });
            }
        }

        public static Sprite RuleFade
        {
            get
            {
                // This is a horizontal tent: alpha is 0 at both end columns and almost 1 in the
                // middle (x=31 gives about 0.984).
                return _ruleFade != null
                    ? _ruleFade
                    : _ruleFade = Build(
                        "DialogueRule", 64, 2,
                        (x, y, w, h) => 1f - Mathf.Abs(x / (w - 1f) * 2f - 1f));
            }
        }

        /// <summary>Eases its own edge, so the button ring can stay a flat fill.</summary>
        public static Sprite Disc
        {
            get
            {
                return _disc != null
                    ? _disc
                    : _disc = Build(
                        "DialogueDisc", 32, 32,
                        (x, y, w, h) =>
                        {
                            float dx = x + 0.5f - w * 0.5f;
                            float dy = y + 0.5f - h * 0.5f;
                            // Alpha is the radius minus the distance from the pixel centre, so the
                            // edge fades over one pixel; a pixel 15.5 from the centre gets 0.5.
                            return Mathf.Clamp01(w * 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                        });
            }
        }

        public static Sprite Arrow
        {
            get
            {
                return _arrow != null
                    ? _arrow
                    : _arrow = Build(
                        "DialogueArrow", 16, 16,
                        (x, y, w, h) =>
                        {
                            float apex = Mathf.Abs(y + 0.5f - h * 0.5f);
                            // The shape is full on the left and narrows to a point at the right
                            // middle. On 16x16, the middle rows are opaque up to x=14, while the
                            // top row keeps x=0 fully and x=1 at half.
                            return Mathf.Clamp01((h * 0.5f - apex) * (w / (h * 0.5f)) - (x + 0.5f) + 1f);
                        });
            }
        }

        private static Sprite Build(string name, int width, int height, System.Func<int, int, int, int, float> alphaAt)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(alphaAt(x, y, width, height)) * 255f);
                    // The index y*width+x lays rows out bottom-up, which is the order SetPixels32
                    // reads from the lower-left corner.
                    pixels[y * width + x] = new Color32(255, 255, 255, a);
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps are generated, and the CPU-side pixel copy is released, so the texture
            // can no longer be read or rewritten.
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
