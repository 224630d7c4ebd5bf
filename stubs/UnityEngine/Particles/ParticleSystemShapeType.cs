// Stand-in for UnityEngine.ParticleSystemShapeType.
namespace UnityEngine
{
    /// <summary>
    /// Declares only some of Unity's shape types; others like MeshRenderer and Sprite are absent.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12,
        Donut = 17,
        Rectangle = 18,
    }
}
