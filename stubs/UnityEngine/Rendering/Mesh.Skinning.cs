// Stand-in for UnityEngine.Mesh: bone weights and bind poses of a skinned mesh (kept, not used).
using Unity.Collections;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        BoneWeight1[] m_BoneWeights = new BoneWeight1[0];
        byte[] m_BonesPerVertex = new byte[0];

        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            // Unlike Unity, which throws when bonesPerVertex does not match the vertex count, this
            // stub copies both arrays without checking them.
            m_BonesPerVertex = bonesPerVertex.ToArray();
            m_BoneWeights = weights.ToArray();
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights() => new NativeArray<BoneWeight1>(m_BoneWeights, Allocator.None);
        public NativeArray<byte> GetBonesPerVertex() => new NativeArray<byte>(m_BonesPerVertex, Allocator.None);
    }
}
