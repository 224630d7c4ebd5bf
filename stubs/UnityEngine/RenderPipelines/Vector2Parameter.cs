// Stand-in for UnityEngine.Rendering.Vector2Parameter (a 2D vector setting of a volume).
namespace UnityEngine.Rendering
{
    public partial class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }
}
