// Stand-in for UnityEngine.BoneWeight1 (one bone's weight on a vertex).
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }
}
