using System.Runtime.CompilerServices;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
	public static partial class IxdeZaNativeLightingDrain
	{
		private sealed partial class ChunkReferenceComparer
		{
			/// <summary>
			/// Hashes the object's identity, matching Equals, which compares chunk references.
			/// </summary>
			public int GetHashCode(VoxelChunk obj) { return RuntimeHelpers.GetHashCode(obj); }
		}
	}
}
