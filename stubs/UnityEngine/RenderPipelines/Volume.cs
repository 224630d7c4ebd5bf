// Stand-in for UnityEngine.Rendering.Volume (applies a post-processing profile; nothing is rendered).
namespace UnityEngine.Rendering
{
    public partial class Volume : MonoBehaviour
    {
        VolumeProfile m_Profile;

        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    m_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                        foreach (VolumeComponent c in sharedProfile.components) m_Profile.components.Add(Object.Instantiate(c));
                }
                return m_Profile;
            }
            set => m_Profile = value;
        }

        public bool HasInstantiatedProfile() => m_Profile != null;
    }
}
