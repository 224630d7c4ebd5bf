/*
 * Records the inputs and results of one derived vegetation growth resolution as a single witness
 * value. Same compares every field, so two resolutions can be checked for exact agreement.
 */
using System;
using System.Security.Cryptography;
using VoxelPlay;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Bootstrap{
internal struct NativeDerivedGrowthWitness{
internal int Profile,OriginalRemaining,MinRaw,MaxRaw,MinClamped,MaxClamped,ResolvedRemaining,ResolvedDirection,RandomIndex,RandomBits,OrientationCount;
internal bool IsUpsideDown,RandomUsed,RootWritable;
internal Vector3d Anchor;
internal uint Seed;
internal string SeedContextHash;
/// <summary>
/// Anchor goes through NativeTreeRingLayout.Same. SeedContextHash uses an ordinal static
/// comparison, so two nulls compare equal.
/// </summary>
internal bool Same(NativeDerivedGrowthWitness x){return Profile==x.Profile&&OriginalRemaining==x.OriginalRemaining&&MinRaw==x.MinRaw&&MaxRaw==x.MaxRaw&&MinClamped==x.MinClamped&&MaxClamped==x.MaxClamped&&ResolvedRemaining==x.ResolvedRemaining&&ResolvedDirection==x.ResolvedDirection&&RandomIndex==x.RandomIndex&&RandomBits==x.RandomBits&&OrientationCount==x.OrientationCount&&IsUpsideDown==x.IsUpsideDown&&RandomUsed==x.RandomUsed&&RootWritable==x.RootWritable&&NativeTreeRingLayout.Same(Anchor,x.Anchor)&&Seed==x.Seed&&string.Equals(SeedContextHash,x.SeedContextHash,StringComparison.Ordinal);}}
/// <summary>
/// Wraps the witness in a readonly field, so holders share one immutable reference to a fixed
/// witness.
/// </summary>
internal sealed class NativeDerivedGrowthValue{internal readonly NativeDerivedGrowthWitness Witness;internal NativeDerivedGrowthValue(NativeDerivedGrowthWitness witness){Witness=witness;}}
}
