using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
 /// <summary>One exact cell fact read by native template planning: the voxel there, whether it is reserved or carries an upper face, the chunk's revision and whether a foundation may replace it.</summary>
 internal sealed class NativeTemplateReadV2
 {internal NativeTemplateReadV2(VoxelAddress address,ContentKey contentKey,bool reserved,bool supportsUpperFace,uint chunkRevision,bool canReplaceForFoundation)
  {NativeChunkTopology.ValidateCoordinateBounds(address.Chunk);if((uint)address.LocalIndex>=4096)throw new ArgumentOutOfRangeException(nameof(address));if(contentKey.IsValid)NativeProcessCanonical.ValidateKey(contentKey.Value,nameof(contentKey));Address=address;ContentKey=contentKey;Reserved=reserved;SupportsUpperFace=supportsUpperFace;ChunkRevision=chunkRevision;CanReplaceForFoundation=canReplaceForFoundation;}
  public VoxelAddress Address{get;}public ContentKey ContentKey{get;}public bool Reserved{get;}public bool SupportsUpperFace{get;}public uint ChunkRevision{get;}public bool CanReplaceForFoundation{get;}
 }
}
