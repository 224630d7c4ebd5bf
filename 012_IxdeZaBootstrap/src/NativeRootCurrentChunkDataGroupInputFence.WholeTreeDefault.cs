namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeRootCurrentChunkDataGroupInputFence
    {
        /// <summary>
        /// A reserved native index (3 and below) is readable only as the whole-tree default: the
        /// ring carries a whole-tree envelope and a version 1 default binding at this source
        /// index, above 2, and the source still uses that definition as its default voxel.
        /// </summary>
        bool IsWholeTreeDefault(ushort type)
        {
            NativeTreeDefaultValue value = _ringImage == null || _ringImage.WholeTree == null || _ringImage.Models == null ? null : _ringImage.Models.DefaultBinding;
            return value != null && value.Version == 1 && type > 2 && type == value.SourceIndex && type < _definitionCount &&
                _definitions != null && _definitions[type] != null && ReferenceEquals(_source.defaultVoxel, _definitions[type]);
        }
    }
}
