/*
 * Spreads the glyphs of a one-line UI Text apart by shifting each glyph's four-vertex quad
 * sideways as the mesh is built. It skips the mesh unless the text is a single line whose quads
 * map one to one onto its non-whitespace characters. It then measures the drawn width from the
 * vertex extremes and caps per-gap tracking by the rect's free width.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Widens the tracking of a single-line heading: up to 0.12 em per gap, and never
    /// more than the space the text's rect leaves free.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Text))]
    public sealed class IxdeZaUiLetterSpacing : BaseMeshEffect
    {
        private Text _text;

        public override void ModifyMesh(VertexHelper vertices)
        {
            // Fewer than eight vertices means at most one glyph quad, so there is no gap to widen.
            if (!IsActive() || vertices.currentVertCount < 8)
            {
                return;
            }

            if (_text == null)
            {
                _text = GetComponent<Text>();
            }

            var content = _text.text;
            if (string.IsNullOrEmpty(content) || content.IndexOf('\n') >= 0 || _text.cachedTextGenerator.lineCount > 1)
            {
                // Only single-line text is spaced.
                return;
            }

            var glyphs = 0;
            for (var i = 0; i < content.Length; i++)
            {
                if (!char.IsWhiteSpace(content[i]))
                {
                    glyphs++;
                }
            }

            var quads = vertices.currentVertCount / 4;
            if (quads != glyphs)
            {
                // The quads no longer map one to one onto the glyphs, for instance
                // when another effect has added vertices.
                return;
            }

            var vertex = default(UIVertex);
            var left = float.MaxValue;
            var right = float.MinValue;
            for (var v = 0; v < quads * 4; v++)
            {
                vertices.PopulateUIVertex(ref vertex, v);
                left = Mathf.Min(left, vertex.position.x);
                right = Mathf.Max(right, vertex.position.x);
            }

            // Gaps count every character, whitespace included, so a space still adds one tracking
            // step although it has no quad.
            var gaps = content.Length - 1;
            var slack = _text.rectTransform.rect.width - (right - left);
            // For example, a 28-pixel font caps tracking at 3.36, but 10 pixels of slack over 4
            // gaps gives 2.5.
            var tracking = Mathf.Min(_text.fontSize * 0.12f, slack / gaps);
            if (tracking <= 0f)
            {
                return;
            }

            var anchor = _text.alignment;
            var pivot = Text.GetTextAnchorPivot(anchor);
            // This is the character index that stays put: 0 for left-aligned text, gaps/2 for
            // centred, and gaps for right-aligned.
            var centre = gaps * pivot.x;
            var quad = 0;
            for (var index = 0; index < content.Length; index++)
            {
                if (char.IsWhiteSpace(content[index]))
                {
                    continue;
                }

                var pull = (index - centre) * tracking;
                var end = quad * 4 + 4;
                for (var v = quad * 4; v < end; v++)
                {
                    vertices.PopulateUIVertex(ref vertex, v);
                    vertex.position.x += pull;
                    vertices.SetUIVertex(vertex, v);
                }

                quad++;
            }
        }
    }
}
