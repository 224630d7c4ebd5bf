// Stand-in for UnityEngine.GameObject: its components by position (the Transform first).
namespace UnityEngine
{
    public partial class GameObject
    {
        public int GetComponentCount() => m_Components.Count;

        public Component GetComponentAtIndex(int index) => m_Components[index];
    }
}
