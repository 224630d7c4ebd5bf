// Stand-in for UnityEngine.AnimatorStateInfo: which state an animator layer is in, by the hashes of
// its full path ("Base Layer.Walk") and short name ("Walk").
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        readonly int m_FullPathHash, m_ShortNameHash;

        internal AnimatorStateInfo(int fullPathHash, int shortNameHash)
        {
            m_FullPathHash = fullPathHash;
            m_ShortNameHash = shortNameHash;
        }

        public int fullPathHash => m_FullPathHash;
        public int shortNameHash => m_ShortNameHash;

        /// <summary>True when the state has this full path or short name.</summary>
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPathHash || hash == m_ShortNameHash;
        }
    }
}
