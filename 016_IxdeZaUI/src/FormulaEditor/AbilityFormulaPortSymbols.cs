/*
 * Draws a small UI port marker as a mesh: a direction triangle on the left and, to its right, a
 * glyph chosen by the bound value type. Bind stores the direction and type and marks the vertices
 * dirty, which makes OnPopulateMesh rebuild the mesh. OnPopulateMesh computes one scale and one
 * center, then builds every shape through Box, Quad, Triangle, Ring and Disk, which all emit
 * points through Vertex. Nothing is drawn until Bind has succeeded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;

namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>
    ///     Value-type affordance redundant with port position and role. All geometry
    ///     uses the same scale, derived from the smaller side of the rect.
    /// </summary>
    public sealed class AbilityFormulaPortSymbols : MaskableGraphic
    {
        public const float MinimumSize = 22f;
        public const float TypeSize = 14f;
        public const float StrokeWidth = 1.25f;
        /// <summary>
        /// In the worst case, an input or output triangle plus SearchArea, OnPopulateMesh emits 3 +
        /// 48 + 25 = 76 vertices and 3 + 144 + 72 = 219 indices.
        /// </summary>
        public const int MaximumVertices = 96;
        public const int MaximumIndices = 256;
        /// <summary>
        /// Edge count for Ring and Disk; Ring adds 48 triangles and Disk adds 24.
        /// </summary>
        private const int Segments = 24;
        private bool _configured;
        private bool _isInput;
        private FormulaValueType _valueType;
        public bool IsConfigured => _configured;
        public bool IsInput => _isInput;
        public FormulaValueType ValueType => _valueType;

        public void Bind(bool isInput, FormulaValueType valueType)
        {
            // Out-of-range values throw before any field changes, so a failed call keeps the
            // previous binding.
            if (valueType < FormulaValueType.Integer || valueType > FormulaValueType.ObjectTagSet)
                throw new ArgumentOutOfRangeException(nameof(valueType));
            _isInput = isInput; _valueType = valueType; _configured = true;
            // SetVerticesDirty queues the rebuild that draws the new symbol; raycasts are disabled
            // so the marker does not catch pointer events.
            raycastTarget = false; color = Color.black; SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            // Clearing first means every early return leaves an empty mesh rather than a stale
            // symbol.
            mesh.Clear();
            Rect rect = GetPixelAdjustedRect();
            if (!_configured || !Finite(rect.x) || !Finite(rect.y) || !Finite(rect.width) || !Finite(rect.height)
                || rect.width < MinimumSize || rect.height < MinimumSize)
                return;
            // Scale is the smaller side over 22, so a 44 by 30 rect gives s = 30 / 22 ≈ 1.36 and
            // the glyph stays square.
            float s = Mathf.Min(rect.width, rect.height) / MinimumSize; Vector2 c = rect.center;
            // ±10.5 in x and ±7 in y are the outermost local coordinates any shape reaches: the
            // triangle's far edge at -10.5 and the glyph edge at 3.5 + 7.
            if (!Finite(s) || !Finite(c.x) || !Finite(c.y)
                || !Finite(c.x - 10.5f * s) || !Finite(c.x + 10.5f * s)
                || !Finite(c.y - 7f * s) || !Finite(c.y + 7f * s)) return;
            // Both triangles span x from -10.5 to -4.5; an input triangle has its tip at -10.5 and
            // points left, an output triangle has its tip at -4.5 and points right.
            if (_isInput) Triangle(mesh, c, s, new Vector2(-10.5f, 0), new Vector2(-4.5f, -6), new Vector2(-4.5f, 6));
            else Triangle(mesh, c, s, new Vector2(-4.5f, 0), new Vector2(-10.5f, 6), new Vector2(-10.5f, -6));
            // Glyphs are centered 3.5 units right of center and fill a 14-unit square, one unit
            // clear of the triangle.
            Vector2 p = c + new Vector2(3.5f * s, 0);
            switch (_valueType)
            {
                case FormulaValueType.Integer: Outline(mesh, p, s); break;
                case FormulaValueType.DecimalSI: Box(mesh, p, s, -7, -7, 7, 7); break;
                case FormulaValueType.Position: Quad(mesh, p, s, new Vector2(0, -7), new Vector2(-7, 0), new Vector2(0, 7), new Vector2(7, 0)); break;
                case FormulaValueType.Direction: Disk(mesh, p, s, 7); break;
                // The ring's inner radius of 5.75 gives the same 1.25 stroke as Outline; the dot
                // of radius 2.5 fills the middle.
                case FormulaValueType.SearchArea: Ring(mesh, p, s); Disk(mesh, p, s, 2.5f); break;
                case FormulaValueType.ObjectSet:
                    Outline(mesh, p, s);
                    for (int d = -1; d <= 1; d += 2)
                    {
                        // Bars sit at ±7/3 ≈ ±2.33, splitting the 14-unit span into thirds, and
                        // end at ±5.75, where the outline starts.
                        float o = d * 7f / 3f;
                        Box(mesh, p, s, o - .625f, -5.75f, o + .625f, 5.75f);
                        Box(mesh, p, s, -5.75f, o - .625f, 5.75f, o + .625f);
                    }
                    break;
                case FormulaValueType.RelationSet:
                    Outline(mesh, p, s);
                    for (int d = -1; d <= 1; d += 2)
                    {
                        float o = d * 7f / 3f; Box(mesh, p, s, -5.75f, o - .625f, 5.75f, o + .625f);
                    }
                    break;
                case FormulaValueType.ObjectTagSet:
                    Outline(mesh, p, s);
                    for (int i = -1; i <= 1; i++)
                    {
                        // Each diagonal follows y = x + o, clipped to the ±5 square: o = 0 runs
                        // from (-5,-5) to (5,5), o = 5 from (-5,0) to (0,5), and o = -5 from
                        // (0,-5) to (5,0).
                        float o = i * 5f;
                        Vector2 l = new Vector2(Mathf.Max(-5, -5 - o), Mathf.Max(-5, -5 - o) + o),
                            r = new Vector2(Mathf.Min(5, 5 - o), Mathf.Min(5, 5 - o) + o);
                        // h is perpendicular to the diagonal with length 0.625, half of
                        // StrokeWidth, so each quad is a 1.25-wide stroke.
                        Vector2 h = new Vector2(-1, 1) * (StrokeWidth / (2f * Mathf.Sqrt(2)));
                        Quad(mesh, p, s, l - h, l + h, r + h, r - h);
                    }
                    break;
            }
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private void Outline(VertexHelper mesh, Vector2 origin, float scale)
        {
            // The top and bottom strips span the full width, and the side strips stop at ±5.75, so
            // no corner is covered twice.
            Box(mesh, origin, scale, -7, -7, 7, -5.75f); Box(mesh, origin, scale, -7, 5.75f, 7, 7);
            Box(mesh, origin, scale, -7, -5.75f, -5.75f, 5.75f); Box(mesh, origin, scale, 5.75f, -5.75f, 7, 5.75f);
        }

        private void Ring(VertexHelper mesh, Vector2 origin, float scale)
        {
            int b = mesh.currentVertCount;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2 / Segments; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Vertices alternate outer (radius 7) and inner (5.75): outer vertex i is at b +
                // 2i and inner vertex i at b + 2i + 1.
                Vertex(mesh, origin + d * (7 * scale)); Vertex(mesh, origin + d * (5.75f * scale));
            }
            for (int i = 0; i < Segments; i++)
            {
                // The modulo joins the last segment to pair 0, which closes the ring without
                // repeating any vertices.
                int x = b + 2 * i, y = b + 2 * ((i + 1) % Segments);
                mesh.AddTriangle(x, y, x + 1); mesh.AddTriangle(y, y + 1, x + 1);
            }
        }

        private void Disk(VertexHelper mesh, Vector2 origin, float scale, float radius)
        {
            // The center vertex is at index b and the rim vertices start at b + 1; the fan wraps
            // with a modulo, as in Ring.
            int b = mesh.currentVertCount; Vertex(mesh, origin);
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2 / Segments;
                Vertex(mesh, origin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (radius * scale));
            }
            for (int i = 0; i < Segments; i++) mesh.AddTriangle(b, b + 1 + i, b + 1 + ((i + 1) % Segments));
        }

        private void Box(VertexHelper mesh, Vector2 origin, float scale, float left, float bottom, float right, float top)
        { Quad(mesh, origin, scale, new Vector2(left, bottom), new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom)); }

        private void Quad(VertexHelper mesh, Vector2 origin, float scale, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            int start = mesh.currentVertCount; Vertex(mesh, origin + a * scale); Vertex(mesh, origin + b * scale);
            Vertex(mesh, origin + c * scale); Vertex(mesh, origin + d * scale);
            // Splits the quad along the a–c diagonal, so the corners must come in order around it,
            // as Box supplies them.
            mesh.AddTriangle(start, start + 1, start + 2); mesh.AddTriangle(start + 2, start + 3, start);
        }

        private void Triangle(VertexHelper mesh, Vector2 origin, float scale, Vector2 a, Vector2 b, Vector2 c)
        {
            int start = mesh.currentVertCount; Vertex(mesh, origin + a * scale);
            Vertex(mesh, origin + b * scale); Vertex(mesh, origin + c * scale);
            mesh.AddTriangle(start, start + 1, start + 2);
        }

        /// <summary>
        /// Each vertex takes the graphic's current color and a zero UV.
        /// </summary>
        private void Vertex(VertexHelper mesh, Vector2 position) => mesh.AddVert(position, color, Vector2.zero);
    }
}
