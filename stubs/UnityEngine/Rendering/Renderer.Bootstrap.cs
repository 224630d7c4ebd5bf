// Stand-in for UnityEngine.Renderer: its transform's matrix, its shared materials copied into a list
// and how it writes motion vectors (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer
    {
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }
    }
}
