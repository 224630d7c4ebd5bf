using VoxelPlay;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Pairs a content handle with the VoxelPlay voxel definition it maps to.
    /// </summary>
    public readonly struct VoxelPlay4Binding
    {
        public VoxelPlay4Binding(ContentHandle content, VoxelDefinition definition)
        {
            Content = content;
            Definition = definition;
        }

        public ContentHandle Content { get; }
        public VoxelDefinition Definition { get; }
    }
}
