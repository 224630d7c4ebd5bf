// Stand-in for UnityEngine.UI.Outline (four shadows around a graphic).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public partial class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int n = verts.Count;
            // Only two copies are made; Unity's Outline adds four, one for each sign pairing.
            ApplyShadow(verts, effectColor, 0, n, effectDistance.x, effectDistance.y);
            ApplyShadow(verts, effectColor, n, verts.Count, effectDistance.x, -effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
