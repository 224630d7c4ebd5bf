using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Immutable server-side proof that a frozen template use may affect authoritative voxel state.
    /// Client save data is intentionally absent from this type.
    /// </summary>
    public sealed class OfflineVoxelTemplatePolicy
    {
        public OfflineVoxelTemplatePolicy(
            FrozenVoxelTemplateUseCatalog catalog,
            VoxelGridLayout layout)
        {
            Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        }

        public FrozenVoxelTemplateUseCatalog Catalog { get; }

        public VoxelGridLayout Layout { get; }

        internal void ValidateActivation(ActiveWorldPackSet packs)
        {
            // Reference identity is required, so a catalog built from an equal but separate
            // registry instance is rejected, as is a null pack set.
            if (ReferenceEquals(packs, null) || !ReferenceEquals(Catalog.Content, packs.Content))
            {
                throw new ArgumentException("Template policy must belong to the active frozen WorldPack registry.");
            }
        }
    }
}
