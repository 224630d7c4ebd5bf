/*
 * Defines two plain records for vegetation growth: a per-voxel read and a per-slot header. Each
 * has a Same method that compares every field by value, so two captured records can be checked for
 * exact agreement.
 */
using VoxelPlay;
using Unity.Collections.LowLevel.Unsafe;
namespace IxdeZa.Bootstrap{internal struct NativeExplicitVegetationGrowthRead{internal IxdeZa.Core.Kernel.ChunkCoord Coordinate;internal int VoxelIndex;internal int Alias;internal int Remaining;internal byte Opaque;internal byte StopReason;internal bool Same(NativeExplicitVegetationGrowthRead x){return Coordinate==x.Coordinate&&VoxelIndex==x.VoxelIndex&&Alias==x.Alias&&Remaining==x.Remaining&&Opaque==x.Opaque&&StopReason==x.StopReason;}}
/// <summary>
/// Same checks all twelve fields with ==, including Potential as a long and StopReason as an int. A
/// field added to this struct takes no part in the comparison until it is also added to Same.
/// </summary>
internal struct NativeExplicitVegetationGrowthHeader{internal bool Enabled;internal int Slot;internal int DefinitionKey;internal int Remaining;internal int Direction;internal bool AllowModified;internal bool EnableVegetation;internal bool IsVegetation;internal long Potential;internal int ReachedCount;internal int StopReason;internal bool RefreshTrue;internal bool Same(NativeExplicitVegetationGrowthHeader x){return Enabled==x.Enabled&&Slot==x.Slot&&DefinitionKey==x.DefinitionKey&&Remaining==x.Remaining&&Direction==x.Direction&&AllowModified==x.AllowModified&&EnableVegetation==x.EnableVegetation&&IsVegetation==x.IsVegetation&&Potential==x.Potential&&ReachedCount==x.ReachedCount&&StopReason==x.StopReason&&RefreshTrue==x.RefreshTrue;}}}
