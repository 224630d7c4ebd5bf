// Stand-in for UnityEngine.Renderer (materials and settings of a drawn object; nothing is drawn).
namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Unity answers whether any camera renders the object; this stub only checks that the
        /// renderer is enabled and its object is active, with no camera involved.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }

        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                // Unity gives the world-space box around the rotated mesh; this stub moves the
                // centre and scales the size but ignores rotation.
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }

        public Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? new Material[0]).Clone();
        }

        // Unity copies a shared material on first access of .material; the stand-in does the same.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                if (m_Materials[0] != null && !m_Materials[0].name.EndsWith(" (Instance)"))
                    m_Materials[0] = new Material(m_Materials[0]) { name = m_Materials[0].name + " (Instance)" };
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (m_Materials[i] != null && !m_Materials[i].name.EndsWith(" (Instance)"))
                        m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        MaterialPropertyBlock m_Block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (var kv in m_Block.m_Values) dest.m_Values[kv.Key] = kv.Value;
        }

        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
    }
}
