/*
 * Holds an immutable snapshot of sky generation inputs together with a hash string. It also checks
 * that this snapshot and any supplementary payload fit fixed byte budgets. WithHash rebuilds the
 * snapshot with only the hash changed.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal readonly struct VoxelFrozenSkyInputs
    {
        internal readonly bool PolicyPresent;
        internal readonly bool Infinite;
        internal readonly int Rock, Surface, MinHeight, MaxHeight, Spacing, Radius, Thickness, Seed, GroundOffsetY;
        internal readonly Vector3 Center, Extents;
        internal readonly float MaxHeightBranch;
        internal readonly string InputsHash;
        internal VoxelFrozenSkyInputs(bool present,int rock,int surface,int min,int max,int spacing,int radius,int thickness,int seed,bool infinite,Vector3 center,Vector3 extents,float maxHeightBranch,int groundOffsetY,string hash)
        {PolicyPresent=present;Rock=rock;Surface=surface;MinHeight=min;MaxHeight=max;Spacing=spacing;Radius=radius;Thickness=thickness;Seed=seed;Infinite=infinite;Center=center;Extents=extents;MaxHeightBranch=maxHeightBranch;GroundOffsetY=groundOffsetY;InputsHash=hash;}
        internal VoxelFrozenSkyInputs WithHash(string hash)
        {return new VoxelFrozenSkyInputs(PolicyPresent,Rock,Surface,MinHeight,MaxHeight,Spacing,Radius,Thickness,Seed,Infinite,Center,Extents,MaxHeightBranch,GroundOffsetY,hash);}

        /// <summary>
        /// Throws when the size of T plus two pointers exceeds 128 bytes: on a 64-bit runtime a
        /// 112-byte T passes at exactly 128, but a 113-byte T fails.
        /// </summary>
        internal static void RequireSupplementStorage<T>()where T:struct
        {RequireStorageModel();if(UnsafeUtility.SizeOf<T>()+2*IntPtr.Size>128)throw new InvalidOperationException("Sky supplementary payload exceeds its fixed metadata model.");}
        internal static void RequireStorageModel()
        {
            // Besides pointer width, struct size and an 8-byte ulong, two fixed sums are bounded:
            // with 8-byte pointers they come to 40 ≤ 64 and 157 ≤ 192.
            if(IntPtr.Size!=4&&IntPtr.Size!=8||UnsafeUtility.SizeOf<VoxelFrozenSkyInputs>()>128||UnsafeUtility.SizeOf<ulong>()!=8||3*IntPtr.Size+16>64||2L*IntPtr.Size+4+130L+IntPtr.Size-1>192L)
            throw new InvalidOperationException("Sky scalar/hash exceeds its admitted storage model.");
        }
    }
}
