// Stand-in for UnityEngine.RenderParams (settings of one Graphics.RenderMesh* call).
namespace UnityEngine
{
    public partial struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            layer = 0;
            renderingLayerMask = 1;
            rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            camera = null;
            motionVectorMode = 0;
            reflectionProbeUsage = 0;
            matProps = null;
            shadowCastingMode = Rendering.ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = 0;
            instanceID = 0;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        /// <summary>
        /// Unity types this field and the two probe-usage fields as enums; in this stub they are
        /// ints.
        /// </summary>
        public int motionVectorMode { get; set; }
        public int reflectionProbeUsage { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int lightProbeUsage { get; set; }
        public int instanceID { get; set; }
    }
}
