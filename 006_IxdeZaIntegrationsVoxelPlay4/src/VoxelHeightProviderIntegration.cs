/*
 * Declares the data layouts for a parent height cache: list nodes, hash slots, role entries and
 * payload records. These are declarations only and contain no logic.
 */
using System;
using System.Security.Cryptography;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4{
public sealed partial class VoxelFrozenColumnInputs {
/// <summary>
/// This payload links its neighbours through object references, while ParentHeightNode below uses
/// int fields.
/// </summary>
struct ParentHeightNativeEntryPayload{internal long Key;internal HeightMapInfo[]Values;internal bool Ready;internal bool Filling;internal object Previous,Next;}
internal struct ParentHeightNode
{
    internal long Key;
    internal int Previous;
    internal int Next;
    internal int Slot;
    internal int Array;
    internal bool Ready;
    internal bool Filling;
}
internal struct ParentHeightRole
{
    internal IxdeZa.Core.Content.ContentKey Key;
    internal int Generation;
}
/// <summary>
/// Each slot stores its key, a hash value, an int Next link and an int Node field.
/// </summary>
internal struct ParentHeightSlot
{
    internal long Key;
    internal int Hash;
    internal int Next;
    internal int Node;
}private struct ParentHeightTargetPayload{
internal HeightMapCache Cache;internal int Max,RoleCount;internal bool Tint;internal ParentHeightMetadata Metadata;internal object Map;internal object[] Nodes;internal HeightMapInfo[][]Arrays;
internal BiomeDefinition[] Roles;internal int[] Stamps;internal Array Entries;internal int[] Buckets;internal int Generation;internal ParentHeightTarget OwnerTarget;internal bool Expected;internal bool Adopted;internal bool Painting;internal long Growth;}}
}
