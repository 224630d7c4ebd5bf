// Stand-in for UnityEngine.Shader's property list. The stand-in's shaders declare no properties (nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Shader
    {
        public int GetPropertyCount() => 0;

        public string GetPropertyName(int propertyIndex) => throw new System.ArgumentOutOfRangeException(nameof(propertyIndex));

        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new System.ArgumentOutOfRangeException(nameof(propertyIndex));
    }
}
