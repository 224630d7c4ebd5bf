using System;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed partial class NativeOwnedPaintBindingsPreparation
    {
        sealed partial class CurrentChunkDataGroupInstallation
        {
            /// <summary>
            /// Each stable key must still resolve to the same owned clone, at a native index above
            /// the reserved ones, inside both definition bounds, with the native table holding this
            /// clone at that index.
            /// </summary>
            void RequireDefinitions()
            {
                for (int i = 0; i < _definitions.Length; i++)
                {
                    Passive();
                    VoxelDefinition clone = _owner._codec.RequirePaintBinding(ContentKey.Parse(_imageKeys[i]));
                    NativeCurrentChunkLayout.Need(clone != null && ReferenceEquals(clone, _definitions[i])
                        && VoxelPlay4RuntimeWorldOwnership.Owns(_world, clone)
                        && clone.index > 2 && clone.index <= ushort.MaxValue
                        && clone.index < _child.voxelDefinitionsCount && clone.index < _child.voxelDefinitions.Length
                        && ReferenceEquals(_child.voxelDefinitions[(int)clone.index], clone),
                        "owned stable/native definition mapping changed");
                }
            }
        }

        private sealed partial class TreeModelInstallation
        {
            /// <summary>
            /// With a default binding in the image, its key must resolve to an owned frozen clone;
            /// the receipt keeps the default the child holds now, so the assignment can be checked
            /// before and after it is written.
            /// </summary>
            private void PrepareDefaultAssignment()
            {
                NativeTreeDefaultValue image = _image.DefaultBinding;
                if (image == null) { _defaultAssignment = null; return; }
                QualifyDefaultAssignment();
                Passive();
                if (_defaultAssignment != null || image.Version != 1 || image.SourceIndex <= 2)
                    throw new InvalidOperationException("TREE default target profile is unsupported.");
                VoxelDefinition expected = Resolve(image.Key);
                if (expected == null) throw new InvalidOperationException("TREE default target has no owned frozen binding.");
                _defaultAssignment = new DefaultAssignment
                {
                    OldDefault = _child.defaultVoxel,
                    Expected = expected,
                    SourceAsset = expected,
                    ImageContext = image,
                    VersionField = NativeTreeDefaultSource.VersionDescriptor()
                };
                RequireDefault(false);
            }

            /// <summary>
            /// The child's default must be the old one before assignment and the owned clone after
            /// it; once native Init was captured, the table, count, version and index must also
            /// still be those captured.
            /// </summary>
            private void RequireDefault(bool assigned)
            {
                Passive();
                DefaultAssignment receipt = _defaultAssignment;
                if (receipt == null)
                {
                    if (_image.DefaultBinding != null) throw new InvalidOperationException("TREE default target absent profile changed.");
                    return;
                }
                if (!ReferenceEquals(receipt.ImageContext, _image.DefaultBinding) || receipt.Expected == null || receipt.Assigned != assigned
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(_world, receipt.Expected) || !ReferenceEquals(Resolve(receipt.ImageContext.Key), receipt.Expected))
                    throw new InvalidOperationException("TREE default target binding changed.");
                if (!ReferenceEquals(_child.defaultVoxel, assigned ? receipt.Expected : receipt.OldDefault))
                    throw new InvalidOperationException("TREE default target pointer changed.");
                if (receipt.Initialized && (receipt.Table == null || !ReferenceEquals(_child.voxelDefinitions, receipt.Table)
                    || _child.voxelDefinitionsCount != receipt.Count || receipt.VersionField == null || (int)receipt.VersionField.GetValue(_child) != receipt.Version
                    || receipt.Expected.index != receipt.Index || receipt.Index <= 2 || receipt.Index >= receipt.Count || receipt.Count > receipt.Table.Length
                    || !ReferenceEquals(receipt.Table[receipt.Index], receipt.Expected)))
                    throw new InvalidOperationException("TREE default target table/count/version changed.");
            }
        }
    }
}
