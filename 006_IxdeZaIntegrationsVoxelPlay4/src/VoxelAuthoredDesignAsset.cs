using UnityEngine;
using IxdeZa.Core.Authoring;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>A canonical, opaque design aggregate plus its editor preview.</summary>
    public sealed class VoxelAuthoredDesignAsset : ScriptableObject
    {
        /// <summary>
        /// Canonical encoded bytes, decoded afresh on every ReadDocument call.
        /// </summary>
        [SerializeField] private byte[] _package;
        [SerializeField] private VoxelPlay.ModelDefinition _preview;
        public VoxelPlay.ModelDefinition Preview {get {return _preview;}}
        public VoxelDesignDocument ReadDocument()
        { return VoxelDesignCodec.Decode(_package); }
        public byte[] CopyPackage()
        { byte[] copy=(byte[])_package.Clone();return copy; }
        public void Initialize(byte[] package,VoxelPlay.ModelDefinition preview)
        {
            // Decode before Unity assignment: invalid bytes leave the asset unchanged.
            VoxelDesignCodec.Decode(package);
            // Cloned so later edits to the caller's array do not reach the asset.
            _package=(byte[])package.Clone();_preview=preview;
        }
    }
}
