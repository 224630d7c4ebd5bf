using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content
{
    /// <summary>Immutable voxel material to item recovery catalog.</summary>
    public sealed class FrozenMicroVoxelMaterialRecoveryCatalog
    {
        private readonly IReadOnlyDictionary<ContentHandle, MicroVoxelMaterialRecoveryDefinition> _definitions;

        /// <summary>Constructs a catalog from already validated definitions.</summary>
        public FrozenMicroVoxelMaterialRecoveryCatalog(
            IReadOnlyDictionary<ContentHandle, MicroVoxelMaterialRecoveryDefinition> definitions)
        {
            // A null dictionary gives an empty catalog, with Count 0 and TryGet always false.
            _definitions = definitions ??
                new Dictionary<ContentHandle, MicroVoxelMaterialRecoveryDefinition>();
        }

        /// <summary>Attempts to resolve a voxel handle's recovery mapping.</summary>
        public bool TryGet(
            ContentHandle voxel,
            out MicroVoxelMaterialRecoveryDefinition recovery)
        {
            // Keyed by voxel handle, not by MaterialKey. On a miss, recovery is the default value,
            // with UnitsPerFullBlock 0.
            return _definitions.TryGetValue(voxel, out recovery);
        }

        /// <summary>Number of explicit recovery mappings.</summary>
        public int Count => _definitions.Count;
    }
}
