// Stand-in for UnityEngine.UI.BaseMeshEffect (changes the mesh of the graphic beside it).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public virtual void ModifyMesh(Mesh mesh) { }
        public abstract void ModifyMesh(VertexHelper vh);
    }
}
