/*
 * Checks, sizes, deep-copies and compares a flattened snapshot of micro-voxel data whose records
 * refer to shared tables by integer index. Validate enforces the snapshot's shape: index ranges,
 * distinct inner arrays, list kinds, voxel bit counts and the bucket and entry layout of each map.
 * Bytes estimates a snapshot's memory; Copy reserves that estimate on the storage budget, then
 * CopyInto clones every array and string. RequireSame then confirms that a copy matches its source
 * element for element while sharing no array or string reference with it. Nearly every loop step
 * passes end to NativeMicroGraph.Tick, and NativeMicroSourceDirectories holds reusable lists named
 * after the snapshot tables.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal static class NativeMicroValueCopy
    {
        /// <summary>
        /// Every rule broken in this class throws the same InvalidOperationException, so the
        /// message does not say which check failed.
        /// </summary>
        private static void Need(bool ok)
        {
            if (!ok) throw new InvalidOperationException("CURRENT Micro portable shape/topology invalid.");
        }
        /// <summary>
        /// Accepts an index into a table of the given length, or -1 for no reference; with length
        /// 3, the values -1, 0, 1 and 2 pass, while 3 and -2 throw. With length 0, only -1 passes.
        /// </summary>
        private static void Alias(int value, int length)
        {
            Need(value >= -1 && value < length);
        }
        /// <summary>
        /// Requires the jagged table and each inner array to be non-null, and no two slots to hold
        /// the same array instance, so an edit through one slot cannot change another. The pairwise
        /// scan is quadratic in the table length.
        /// </summary>
        private static void Table<T>(T[][] values, long end)
        {
            Need(values != null);
            for (int a = 0; a < values.Length; a++)
            {
                NativeMicroGraph.Tick(end);
                Need(values[a] != null);
                for (int b = 0; b < a; b++)
                {
                    NativeMicroGraph.Tick(end);
                    Need(!object.ReferenceEquals(values[a], values[b]));
                }
            }
        }
        internal static void Validate(NativeCurrentMicroValues s, long end, NativeStorageBudget.GrowingReservation storage)
        {
            {
                // Version must be 1, there must be 1 to 256 member roots with one flag per root,
                // and the flat tables must exist; the jagged tables get their null checks from
                // Table below.
                Need(s != null && s.Version == 1 && s.SyncCount >= 0 &&
                    s.MemberRoots != null && s.MemberRoots.Length != 0 && s.MemberRoots.Length <= 256 &&
                    s.MemberFlags != null && s.MemberFlags.Length == s.MemberRoots.Length && s.Maps != null &&
                    s.Instances != null && s.Prototypes != null && s.Lists != null && s.DefinitionKeys != null);
                Table(s.Entries, end); Table(s.Sides, end); Table(s.Integers, end); Table(s.Words, end);
                Table(s.Vertices, end); Table(s.UVs, end); Table(s.Colors, end); Table(s.Bytes, end);
                // An Integers array that was the MemberRoots instance would let bucket data and
                // member roots change together, so the two must be different arrays.
                foreach (int[] values in s.Integers) Need(!object.ReferenceEquals(values, s.MemberRoots));
                // Definition keys must be non-empty and distinct under ordinal comparison; the
                // check compares every pair.
                for (int a = 0; a < s.DefinitionKeys.Length; a++)
                {
                    NativeMicroGraph.Tick(end);
                    Need(!string.IsNullOrEmpty(s.DefinitionKeys[a]));
                    for (int b = 0; b < a; b++)
                    {
                        NativeMicroGraph.Tick(end);
                        Need(!string.Equals(s.DefinitionKeys[a], s.DefinitionKeys[b], StringComparison.Ordinal));
                    }
                }
                for (int i = 0; i < s.Instances.Length; i++)
                {
                    NativeMicroGraph.Tick(end);
                    NativeMicroInstanceValue value = s.Instances[i];
                    // Each alias here may be -1 except the grid, which the next check requires to
                    // be non-negative.
                    Alias(value.PrototypeAlias, s.Prototypes.Length); Alias(value.DefinitionKey, s.DefinitionKeys.Length);
                    Alias(value.GridAlias, s.Words.Length); Alias(value.PaletteAlias, s.Colors.Length); Alias(value.ColorAlias, s.Bytes.Length);
                    // The && order matters: GridAlias >= 0 is tested before Words is indexed. A
                    // grid is 64 words, so it holds 4096 bits.
                    Need(value.Flags >= 0 && value.Flags <= 7 && value.GridAlias >= 0 && s.Words[value.GridAlias].Length == 64);
                    int counted = 0;
                    // Counts the set bits across the grid, and that total must equal the
                    // instance's Count. Each bits &= bits - 1 clears the lowest set bit, e.g.
                    // 0b1011 becomes 0b1010, then 0b1000, then 0, which is three passes.
                    foreach (ulong word in s.Words[value.GridAlias])
                    {
                        NativeMicroGraph.Tick(end);
                        ulong bits = word;
                        while (bits != 0UL) { bits &= bits - 1UL; counted++; }
                    }
                    Need(counted == value.Count);
                }
                foreach (NativeMicroPrototypeValue value in s.Prototypes)
                {
                    NativeMicroGraph.Tick(end);
                    Alias(value.SideAlias, s.Sides.Length); Alias(value.FaceHashAlias, s.Words.Length);
                    // MinY and MaxY are each checked only against the 0..255 range.
                    Need(value.Flags >= 0 && value.Flags <= 3 && value.MinY >= 0 && value.MinY <= 255 && value.MaxY >= 0 && value.MaxY <= 255);
                }
                foreach (NativeMicroSideValue[] sides in s.Sides) foreach (NativeMicroSideValue side in sides)
                {
                    NativeMicroGraph.Tick(end);
                    // Each side's three list references must land on lists of the matching kind, 0
                    // for vertices, 1 for UVs and 2 for colors; a -1 reference skips the kind
                    // check.
                    Alias(side.Vertices, s.Lists.Length); Alias(side.UVs, s.Lists.Length); Alias(side.Colors, s.Lists.Length);
                    Need((side.Vertices < 0 || s.Lists[side.Vertices].Kind == 0) && (side.UVs < 0 || s.Lists[side.UVs].Kind == 1) && (side.Colors < 0 || s.Lists[side.Colors].Kind == 2));
                }
                foreach (NativeMicroListValue value in s.Lists)
                {
                    NativeMicroGraph.Tick(end);
                    Need(value.Kind >= 0 && value.Kind <= 2); Alias(value.SyncAlias, s.SyncCount);
                    // Kind selects which array table ArrayAlias indexes. Unlike most aliases it
                    // must be present, and Size may cover only a prefix of the array: with Kind 1
                    // and UVs[ArrayAlias].Length 10, Size can be 0 to 10.
                    int arrays = value.Kind == 0 ? s.Vertices.Length : value.Kind == 1 ? s.UVs.Length : s.Colors.Length;
                    Alias(value.ArrayAlias, arrays); Need(value.ArrayAlias >= 0);
                    int count = value.Kind == 0 ? s.Vertices[value.ArrayAlias].Length : value.Kind == 1 ? s.UVs[value.ArrayAlias].Length : s.Colors[value.ArrayAlias].Length;
                    Need(value.Size >= 0 && value.Size <= count);
                }
                // Here an entry's micro alias may still be -1; entries reached from a map bucket
                // are held to >= 0 further down.
                foreach (NativeMicroEntryValue[] entries in s.Entries)
                    foreach (NativeMicroEntryValue value in entries)
                    {
                        NativeMicroGraph.Tick(end);
                        Alias(value.MicroAlias, s.Instances.Length);
                    }
                for (int i = 0; i < s.MemberRoots.Length; i++)
                {
                    Alias(s.MemberRoots[i], s.Maps.Length);
                    // A member root with no map must have its flag cleared.
                    if (s.MemberRoots[i] < 0) Need(!s.MemberFlags[i]);
                }
                for (int i = 0; i < s.Maps.Length; i++)
                {
                    NativeMicroGraph.Tick(end);
                    NativeMicroMapValue value = s.Maps[i];
                    Alias(value.BucketAlias, s.Integers.Length); Alias(value.EntryAlias, s.Entries.Length); Alias(value.SyncAlias, s.SyncCount);
                    // Only comparer tag 0 is accepted, key and value views are 0 or 1, and free
                    // entries cannot outnumber Count.
                    Need(value.ComparerTag == 0 && value.KeyView >= 0 && value.KeyView <= 1 && value.ValueView >= 0 && value.ValueView <= 1 &&
                        value.Count >= 0 && value.FreeCount >= 0 && value.FreeCount <= value.Count);
                    // A map without storage must be fully empty: both aliases -1, zero counts,
                    // FreeList 0, and every member rooted on it must be flagged false.
                    if (value.BucketAlias < 0 || value.EntryAlias < 0)
                    {
                        Need(value.BucketAlias == -1 && value.EntryAlias == -1 && value.Count == 0 && value.FreeCount == 0 && value.FreeList == 0);
                        for (int j = 0; j < s.MemberRoots.Length; j++)
                            if (s.MemberRoots[j] == i) Need(!s.MemberFlags[j]);
                        continue;
                    }
                    // The layout follows .NET Dictionary: each bucket holds a first entry index
                    // plus one, with 0 meaning empty, and entries chain through Next. There must
                    // be exactly one entry slot per bucket.
                    int[] buckets = s.Integers[value.BucketAlias]; NativeMicroEntryValue[] entries = s.Entries[value.EntryAlias];
                    Need(buckets.Length != 0 && buckets.Length == entries.Length && value.Count <= entries.Length);
                    // The seen array is charged to the storage budget, 32 bytes plus one per
                    // entry, before it is allocated.
                    storage.Add(checked(32L + entries.Length));
                    // In seen, 0 means unvisited, 1 means reached from a bucket chain and 2 means
                    // on the free list, so an entry reached twice, or reached from both paths,
                    // fails.
                    byte[] seen = new byte[entries.Length];
                    try
                    {
                    int occupied = 0, free = 0;
                    for (int bucket = 0; bucket < buckets.Length; bucket++)
                    {
                        NativeMicroGraph.Tick(end);
                        // Subtracting one undoes the plus-one encoding; an empty bucket's 0
                        // becomes -1, which ends the walk at once.
                        int current = buckets[bucket] - 1;
                        while (current != -1)
                        {
                            NativeMicroGraph.Tick(end);
                            // Requiring seen[current] == 0 also stops a chain that loops back on
                            // itself.
                            Need(current >= 0 && current < value.Count && seen[current] == 0); seen[current] = 1; NativeMicroEntryValue entry = entries[current];
                            // Keys lie in 0..4095 and the hash is the key itself, so an entry's
                            // bucket must be Key % buckets.Length; for example, key 7 with 3
                            // buckets belongs in bucket 1.
                            Need(entry.Hash >= 0 && entry.Key >= 0 && entry.Key < 4096 && entry.Hash == entry.Key && entry.Hash % buckets.Length == bucket && entry.MicroAlias >= 0);
                            // Walks from the chain head up to the current entry so that a key
                            // repeated within one bucket fails; equal keys always share a bucket,
                            // so this finds every duplicate.
                            for (int prior = buckets[bucket] - 1; prior != current; prior = entries[prior].Next)
                            {
                                NativeMicroGraph.Tick(end);
                                Need(prior >= 0 && prior < value.Count && entries[prior].Key != entry.Key);
                            }
                            occupied++; current = entry.Next;
                        }
                    }
                    // Free-list entries must carry hash -1 and micro alias -1, and no bucket chain
                    // may reach them.
                    int freeCurrent = value.FreeList;
                    while (freeCurrent != -1)
                    {
                        NativeMicroGraph.Tick(end);
                        Need(freeCurrent >= 0 && freeCurrent < value.Count && seen[freeCurrent] == 0);
                        seen[freeCurrent] = 2; NativeMicroEntryValue entry = entries[freeCurrent];
                        Need(entry.Hash == -1 && entry.MicroAlias == -1);
                        free++; freeCurrent = entry.Next;
                    }
                    // Together with the scan below, these counts require each of the first Count
                    // entries to be either in a chain or on the free list; slots past Count are
                    // not examined.
                    Need(free == value.FreeCount && occupied == value.Count - value.FreeCount);
                    for (int j = 0; j < value.Count; j++)
                    {
                        NativeMicroGraph.Tick(end);
                        Need(seen[j] != 0);
                    }
                    // A member's flag must say whether its map holds at least one live entry.
                    for (int j = 0; j < s.MemberRoots.Length; j++) if (s.MemberRoots[j] == i) Need(s.MemberFlags[j] == (occupied > 0));
                    }
                    finally { Array.Clear(seen, 0, seen.Length); }
                }
            }
        }
        /// <summary>
        /// Estimates the snapshot's size: 640 fixed bytes, a fixed size per flat record, 8 bytes
        /// per outer-table slot, and for each inner array a 32-byte header plus its element size
        /// times its length. Checked arithmetic throws OverflowException instead of wrapping.
        /// </summary>
        internal static long Bytes(NativeCurrentMicroValues s)
        {
            {
                long bytes = checked(640L + 5L * s.MemberRoots.Length + 40L * s.Maps.Length + 36L * s.Instances.Length + 44L * s.Prototypes.Length +
                    20L * s.Lists.Length + 8L * (s.Entries.Length + s.Sides.Length + s.Integers.Length + s.Words.Length + s.Vertices.Length + s.UVs.Length + s.Colors.Length + s.Bytes.Length + s.DefinitionKeys.Length));
                foreach (NativeMicroEntryValue[] items in s.Entries) bytes = checked(bytes + 32L + 16L * items.Length);
                foreach (NativeMicroSideValue[] items in s.Sides) bytes = checked(bytes + 32L + 12L * items.Length);
                foreach (int[] items in s.Integers) bytes = checked(bytes + 32L + 4L * items.Length);
                foreach (ulong[] items in s.Words) bytes = checked(bytes + 32L + 8L * items.Length);
                foreach (Vector3[] items in s.Vertices) bytes = checked(bytes + 32L + 12L * items.Length);
                foreach (Vector2[] items in s.UVs) bytes = checked(bytes + 32L + 8L * items.Length);
                foreach (Color32[] items in s.Colors) bytes = checked(bytes + 32L + 4L * items.Length);
                foreach (byte[] items in s.Bytes) bytes = checked(bytes + 32L + items.Length);
                // Each string is charged 24 bytes plus two per character and one more character,
                // rounded up to a multiple of 8; "abc" gives 24 + 8 = 32, and (32 + 7) & ~7 keeps
                // it at 32.
                foreach (string text in s.DefinitionKeys) bytes = checked(bytes + ((24L + 2L * (text.Length + 1L) + 7L) & ~7L));
                return bytes;
            }
        }
        /// <summary>
        /// The whole estimate is added to the reservation before any part of the copy is allocated.
        /// </summary>
        internal static NativeCurrentMicroValues Copy(NativeCurrentMicroValues s, long end, NativeStorageBudget.GrowingReservation storage)
        {
            storage.Add(Bytes(s));
            NativeCurrentMicroValues a = new NativeCurrentMicroValues();
            CopyInto(s,a,end); return a;
        }
        /// <summary>
        /// Overwrites every field of a. Every array and inner array in s must be non-null, as
        /// Validate requires; a null throws NullReferenceException partway through the copy.
        /// </summary>
        internal static void CopyInto(NativeCurrentMicroValues s,NativeCurrentMicroValues a,long end)
        {
            // Flat tables are copied with Array.Clone, which copies one level into a new array.
            a.Version=s.Version; a.SyncCount=s.SyncCount; a.MemberRoots=(int[])s.MemberRoots.Clone();
            a.MemberFlags=(bool[])s.MemberFlags.Clone(); a.Maps=(NativeMicroMapValue[])s.Maps.Clone();
            a.Instances=(NativeMicroInstanceValue[])s.Instances.Clone(); a.Prototypes=(NativeMicroPrototypeValue[])s.Prototypes.Clone();
            // Jagged tables get new outer arrays, and each inner array is cloned in the loops
            // below, so the copy shares no inner array with the source.
            a.Lists=(NativeMicroListValue[])s.Lists.Clone(); a.Entries=new NativeMicroEntryValue[s.Entries.Length][];
            a.Sides=new NativeMicroSideValue[s.Sides.Length][]; a.Integers=new int[s.Integers.Length][]; a.Words=new ulong[s.Words.Length][];
            a.Vertices=new Vector3[s.Vertices.Length][]; a.UVs=new Vector2[s.UVs.Length][]; a.Colors=new Color32[s.Colors.Length][];
            a.Bytes=new byte[s.Bytes.Length][]; a.DefinitionKeys=new string[s.DefinitionKeys.Length];
            for (int i=0;i<s.Entries.Length;i++) { NativeMicroGraph.Tick(end); a.Entries[i]=(NativeMicroEntryValue[])s.Entries[i].Clone(); }
            for (int i=0;i<s.Sides.Length;i++) { NativeMicroGraph.Tick(end); a.Sides[i]=(NativeMicroSideValue[])s.Sides[i].Clone(); }
            for (int i=0;i<s.Integers.Length;i++) { NativeMicroGraph.Tick(end); a.Integers[i]=(int[])s.Integers[i].Clone(); }
            for (int i=0;i<s.Words.Length;i++) { NativeMicroGraph.Tick(end); a.Words[i]=(ulong[])s.Words[i].Clone(); }
            for (int i=0;i<s.Vertices.Length;i++) { NativeMicroGraph.Tick(end); a.Vertices[i]=(Vector3[])s.Vertices[i].Clone(); }
            for (int i=0;i<s.UVs.Length;i++) { NativeMicroGraph.Tick(end); a.UVs[i]=(Vector2[])s.UVs[i].Clone(); }
            for (int i=0;i<s.Colors.Length;i++) { NativeMicroGraph.Tick(end); a.Colors[i]=(Color32[])s.Colors[i].Clone(); }
            for (int i=0;i<s.Bytes.Length;i++) { NativeMicroGraph.Tick(end); a.Bytes[i]=(byte[])s.Bytes[i].Clone(); }
            // string.Copy returns a new instance even for equal text, which RequireSame checks by
            // reference.
            for (int i=0;i<s.DefinitionKeys.Length;i++) { NativeMicroGraph.Tick(end); a.DefinitionKeys[i]=string.Copy(s.DefinitionKeys[i]); }
        }
        /// <summary>
        /// Both arrays must exist, have the same length and be different instances.
        /// </summary>
        private static void Independent<T>(T[]a,T[]e){ Need(a!=null&&e!=null&&a.Length==e.Length&&!object.ReferenceEquals(a,e)); }
        /// <summary>
        /// a is the candidate copy and e the source it must equal. The checks apply
        /// NativeMicroGraph.Need rather than this class's Need.
        /// </summary>
        internal static void RequireSame(NativeCurrentMicroValues a,NativeCurrentMicroValues e,long end)
        {
            NativeMicroGraph.Need(a.Version==e.Version && a.SyncCount==e.SyncCount);
            Independent(a.MemberRoots,e.MemberRoots); Independent(a.MemberFlags,e.MemberFlags); Independent(a.Maps,e.Maps); Independent(a.Entries,e.Entries);
            Independent(a.Instances,e.Instances); Independent(a.Prototypes,e.Prototypes); Independent(a.Sides,e.Sides); Independent(a.Lists,e.Lists);
            Independent(a.Integers,e.Integers); Independent(a.Words,e.Words); Independent(a.Vertices,e.Vertices); Independent(a.UVs,e.UVs); Independent(a.Colors,e.Colors);
            Independent(a.Bytes,e.Bytes); Independent(a.DefinitionKeys,e.DefinitionKeys);
            for (int i=0;i<e.MemberRoots.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(a.MemberRoots[i]==e.MemberRoots[i]);}
            for (int i=0;i<e.MemberFlags.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(a.MemberFlags[i]==e.MemberFlags[i]);}
            // Record equality is left to NativeMicroGraph.Same for each element pair.
            for (int i=0;i<e.Maps.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(NativeMicroGraph.Same(a.Maps[i],e.Maps[i]));}
            for (int i=0;i<e.Instances.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(NativeMicroGraph.Same(a.Instances[i],e.Instances[i]));}
            for (int i=0;i<e.Prototypes.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(NativeMicroGraph.Same(a.Prototypes[i],e.Prototypes[i]));}
            for (int i=0;i<e.Lists.Length;i++){NativeMicroGraph.Tick(end); NativeMicroGraph.Need(NativeMicroGraph.Same(a.Lists[i],e.Lists[i]));}
            for (int i=0;i<e.Entries.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Entries[i],e.Entries[i]);
                // Each inner array of a must differ from every inner array of e, not only the one
                // in the same slot, and from the earlier inner arrays of a.
                for (int j=0;j<e.Entries.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Entries[i],e.Entries[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Entries[i],a.Entries[j])); }
                for (int j=0;j<e.Entries[i].Length;j++) { NativeMicroGraph.Tick(end); NativeMicroEntryValue left=a.Entries[i][j]; NativeMicroEntryValue right=e.Entries[i][j]; NativeMicroGraph.Need(NativeMicroGraph.Same(left,right)); }
            }
            for (int i=0;i<e.Sides.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Sides[i],e.Sides[i]);
                for (int j=0;j<e.Sides.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Sides[i],e.Sides[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Sides[i],a.Sides[j])); }
                for (int j=0;j<e.Sides[i].Length;j++) { NativeMicroGraph.Tick(end); NativeMicroSideValue left=a.Sides[i][j]; NativeMicroSideValue right=e.Sides[i][j]; NativeMicroGraph.Need(NativeMicroGraph.Same(left,right)); }
            }
            for (int i=0;i<e.Integers.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Integers[i],e.Integers[i]);
                for (int j=0;j<e.Integers.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Integers[i],e.Integers[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Integers[i],a.Integers[j])); }
                // An Integers array must not be either snapshot's MemberRoots, checked in both
                // directions across the two snapshots.
                NativeMicroGraph.Need(!object.ReferenceEquals(a.Integers[i],a.MemberRoots)&&!object.ReferenceEquals(a.MemberRoots,e.Integers[i])&&!object.ReferenceEquals(a.Integers[i],e.MemberRoots));
                for (int j=0;j<e.Integers[i].Length;j++) { NativeMicroGraph.Tick(end); int left=a.Integers[i][j]; int right=e.Integers[i][j]; NativeMicroGraph.Need(left==right); }
            }
            for (int i=0;i<e.Words.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Words[i],e.Words[i]);
                for (int j=0;j<e.Words.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Words[i],e.Words[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Words[i],a.Words[j])); }
                for (int j=0;j<e.Words[i].Length;j++) { NativeMicroGraph.Tick(end); ulong left=a.Words[i][j]; ulong right=e.Words[i][j]; NativeMicroGraph.Need(left==right); }
            }
            for (int i=0;i<e.Vertices.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Vertices[i],e.Vertices[i]);
                for (int j=0;j<e.Vertices.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Vertices[i],e.Vertices[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Vertices[i],a.Vertices[j])); }
                // Vertex components are compared one by one through NativeMicroGraph.Float.
                for (int j=0;j<e.Vertices[i].Length;j++) { NativeMicroGraph.Tick(end); Vector3 left=a.Vertices[i][j]; Vector3 right=e.Vertices[i][j]; NativeMicroGraph.Need(NativeMicroGraph.Float(left.x,right.x)&&NativeMicroGraph.Float(left.y,right.y)&&NativeMicroGraph.Float(left.z,right.z)); }
            }
            for (int i=0;i<e.UVs.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.UVs[i],e.UVs[i]);
                for (int j=0;j<e.UVs.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.UVs[i],e.UVs[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.UVs[i],a.UVs[j])); }
                for (int j=0;j<e.UVs[i].Length;j++) { NativeMicroGraph.Tick(end); Vector2 left=a.UVs[i][j]; Vector2 right=e.UVs[i][j]; NativeMicroGraph.Need(NativeMicroGraph.Float(left.x,right.x)&&NativeMicroGraph.Float(left.y,right.y)); }
            }
            for (int i=0;i<e.Colors.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Colors[i],e.Colors[i]);
                for (int j=0;j<e.Colors.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Colors[i],e.Colors[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Colors[i],a.Colors[j])); }
                // Colors are compared channel by channel as bytes.
                for (int j=0;j<e.Colors[i].Length;j++) { NativeMicroGraph.Tick(end); Color32 left=a.Colors[i][j]; Color32 right=e.Colors[i][j]; NativeMicroGraph.Need(left.r==right.r&&left.g==right.g&&left.b==right.b&&left.a==right.a); }
            }
            for (int i=0;i<e.Bytes.Length;i++)
            {
                NativeMicroGraph.Tick(end);
                Independent(a.Bytes[i],e.Bytes[i]);
                for (int j=0;j<e.Bytes.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Bytes[i],e.Bytes[j])); }
                for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.Bytes[i],a.Bytes[j])); }
                for (int j=0;j<e.Bytes[i].Length;j++) { NativeMicroGraph.Tick(end); byte left=a.Bytes[i][j]; byte right=e.Bytes[i][j]; NativeMicroGraph.Need(left==right); }
            }
            // Each key must be non-empty and equal to its source under ordinal comparison, yet it
            // must be a different instance from every source key and from the earlier keys of a.
            for (int i=0;i<e.DefinitionKeys.Length;i++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!string.IsNullOrEmpty(a.DefinitionKeys[i])&&string.Equals(a.DefinitionKeys[i],e.DefinitionKeys[i],StringComparison.Ordinal)); for (int j=0;j<e.DefinitionKeys.Length;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.DefinitionKeys[i],e.DefinitionKeys[j])); } for (int j=0;j<i;j++) { NativeMicroGraph.Tick(end); NativeMicroGraph.Need(!object.ReferenceEquals(a.DefinitionKeys[i],a.DefinitionKeys[j])); } }
        }
    }
    /// <summary>
    /// Holds a flat snapshot in which maps, instances, prototypes, sides and lists refer to each
    /// other and to the jagged tables by index, with -1 meaning no reference.
    /// </summary>
    internal class NativeCurrentMicroValues
    {
        internal int Version; internal int[]MemberRoots; internal bool[]MemberFlags; internal NativeMicroMapValue[]Maps; internal NativeMicroEntryValue[][]Entries;
        internal NativeMicroInstanceValue[]Instances; internal NativeMicroPrototypeValue[]Prototypes; internal NativeMicroSideValue[][]Sides; internal NativeMicroListValue[]Lists;
        internal int[][]Integers; internal ulong[][]Words; internal Vector3[][]Vertices; internal Vector2[][]UVs; internal Color32[][]Colors; internal byte[][]Bytes; internal string[]DefinitionKeys; internal int SyncCount;
    }
    internal sealed class NativeMicroSourceDirectories
    {
        /// <summary>
        /// Empties all fourteen lists in place, so the same list instances can be filled again.
        /// </summary>
        internal void Clear()
        {
            Maps.Clear(); Entries.Clear(); Instances.Clear(); Prototypes.Clear(); Sides.Clear(); Lists.Clear(); Integers.Clear(); Words.Clear(); Vertices.Clear(); UVs.Clear(); Colors.Clear(); Bytes.Clear(); Syncs.Clear(); Definitions.Clear();
        }
        /// <summary>
        /// The lists are readonly fields, so each instance lives as long as its owner, and their
        /// names follow the tables of NativeCurrentMicroValues.
        /// </summary>
        internal readonly List<Dictionary<int,MicroVoxels>>Maps=new List<Dictionary<int,MicroVoxels>>(); internal readonly List<Array>Entries=new List<Array>(); internal readonly List<MicroVoxels>Instances=new List<MicroVoxels>(); internal readonly List<MicroVoxelsPrototype>Prototypes=new List<MicroVoxelsPrototype>(); internal readonly List<MicroVoxelsPrototype.SideVertexData[]>Sides=new List<MicroVoxelsPrototype.SideVertexData[]>(); internal readonly List<object>Lists=new List<object>(); internal readonly List<int[]>Integers=new List<int[]>(); internal readonly List<ulong[]>Words=new List<ulong[]>(); internal readonly List<Vector3[]>Vertices=new List<Vector3[]>(); internal readonly List<Vector2[]>UVs=new List<Vector2[]>(); internal readonly List<Color32[]>Colors=new List<Color32[]>(); internal readonly List<byte[]>Bytes=new List<byte[]>(); internal readonly List<object>Syncs=new List<object>(); internal readonly List<VoxelDefinition>Definitions=new List<VoxelDefinition>();
    }
}
