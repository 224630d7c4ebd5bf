using System.IO;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeEffectiveModelInputs
    {
        readonly partial struct BitFacts
        {
            /// <summary>
            /// UTF-8 length of the bit's content key; the portable tree image charges its text
            /// storage by it.
            /// </summary>
            internal long TreeKeyBytes => Utf8.GetByteCount(_key.Value);

            /// <summary>
            /// The portable tree row of this bit. The fallback is re-validated first, so a grid
            /// that gained a mask since capture is refused.
            /// </summary>
            internal TreeBit ExportTree(int property)
            {
                ValidateEmptyFallback(_fallback);
                return ComparableTree(property);
            }

            /// <summary>
            /// Index, rotation bits, empty, colours, smoothing, key, property presence, then the
            /// fallback's shape when there is one. The field order is part of the digest format.
            /// </summary>
            internal void Write(BinaryWriter writer)
            {
                writer.Write(_index); writer.Write(_rotation); writer.Write(_empty);
                writer.Write(_color); writer.Write(_final); writer.Write(_smooth);
                writer.Write(_key.Value);
                writer.Write(_properties != null);
                writer.Write(HasFallback);
                if (!HasFallback) return;
                writer.Write(_grid == null ? -1 : _grid.Length);
                writer.Write(_palette == null ? -1 : _palette.Length);
                writer.Write(_indices == null ? -1 : _indices.Length);
                writer.Write(_layout); writer.Write(_height);
                writer.Write(_needsUpdate); writer.Write(_shared); writer.Write(_placed);
            }
        }
    }
}
