// Stand-in for UnityEngine.Avatar (a humanoid rig description).
namespace UnityEngine
{
    public partial class Avatar : Object
    {
        public bool isValid => true;
        public bool isHuman => false;
    }
}
