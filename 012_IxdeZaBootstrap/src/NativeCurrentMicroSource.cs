using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Indexed lifetime aliases are valid only while the original retained graph
    // remains listed exclusively in the directories/values from which they were
    // assigned; they are not root-retaining direct references.
    internal sealed class NativeCurrentMicroSource : IDisposable
    {
        /// <summary>
        /// Id of the thread that ran the field initializer, which is the thread that called
        /// Capture; ThreadOnly compares against it on every guarded entry point.
        /// </summary>
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Environment singleton and world taken at admission. Passive requires the environment to
        /// be still initialized and its world to be this same reference, and DropFailed nulls both.
        /// </summary>
        VoxelPlayEnvironment _environment;
        WorldDefinition _world;
        /// <summary>
        /// Per-member arrays, all indexed by member ordinal and filled together in Capture.
        /// RequireCurrent and ValidateMaps rely on them staying the same length as _members.
        /// </summary>
        VoxelChunk[] _members;
        Vector3d[] _positions;
        Voxel[][] _buffers;
        /// <summary>
        /// Root dictionary and usesMicroVoxels flag as read at admission; RequireCurrent fails if a
        /// live chunk later points at another dictionary or reports another flag.
        /// </summary>
        Dictionary<int, MicroVoxels>[] _roots;
        bool[] _flags;
        IxdeZaPackRuntimeBindings _bindings;
        FrozenContentRegistry _content;
        NativeStorageBudget _budget;
        /// <summary>
        /// Growing reservation that every discovery and allocation is charged to before it happens;
        /// disposing it in DropFailed returns the whole charge to _budget.
        /// </summary>
        NativeStorageBudget.GrowingReservation _storage;
        /// <summary>
        /// Lists of original objects by kind. The position of an object in its list is the alias
        /// number stored in snapshot values, so entries must never be reordered or removed while a
        /// snapshot exists.
        /// </summary>
        NativeMicroSourceDirectories _originals;
        NativeCurrentMicroValues _snapshot;
        /// <summary>
        /// Deadline as a Stopwatch timestamp; Passive throws a TimeoutException once GetTimestamp
        /// reaches it.
        /// </summary>
        long _end;
        bool _retired;
        bool _closed;
        /// <summary>
        /// Count of open PassiveExportLease objects registered against this source; Dispose and
        /// RetireSource both refuse to run while it is non-zero.
        /// </summary>
        int _passiveLoans;

        /// <summary>
        /// Linear reference search, used only to decide whether an object is new and must be
        /// charged. Each step calls Passive, so a long directory cannot outlive the deadline.
        /// </summary>
        bool Known<T>(List<T> values, T value) where T : class
        {
            for (var i = 0; i < values.Count; i++)
            { Passive(); if (ReferenceEquals(values[i], value)) return true; }
            return false;
        }
        /// <summary>
        /// Aliases a dictionary, charging 128 bytes the first time it is seen; null gives -1 so
        /// absent roots map to alias -1.
        /// </summary>
        int Map(Dictionary<int, MicroVoxels> value)
        {
            if (value == null) return -1;
            if (!Known(_originals.Maps, value)) _storage.Add(128L);
            return Alias(_originals.Maps, value);
        }
        int Instance(MicroVoxels value)
        {
            if (value == null) return -1;
            // Exact type equality rather than an is-check, so a derived class with extra state is
            // refused instead of being snapshotted partially.
            if (value.GetType() != typeof(MicroVoxels))
                throw new NotSupportedException("CURRENT Micro instance subclass unsupported.");
            if (!Known(_originals.Instances, value)) _storage.Add(96L);
            return Alias(_originals.Instances, value);
        }
        int Prototype(MicroVoxelsPrototype value)
        {
            if (value == null) return -1;
            if (value.GetType() != typeof(MicroVoxelsPrototype))
                throw new NotSupportedException("CURRENT Micro prototype subclass unsupported.");
            if (!Known(_originals.Prototypes, value)) _storage.Add(96L);
            return Alias(_originals.Prototypes, value);
        }
        /// <summary>
        /// The kind returned by NativeCurrentMicroLayout.ListKind is discarded here; CaptureValues
        /// asks again when it walks the Lists directory and uses the kind to pick the backing
        /// directory.
        /// </summary>
        int List(object value)
        {
            if (value == null) return -1; NativeCurrentMicroLayout.ListKind(value);
            if (!Known(_originals.Lists, value)) _storage.Add(48L);
            return Alias(_originals.Lists, value);
        }
        int Sync(object value)
        {
            if (value == null) return -1;
            // Only a bare System.Object instance is accepted as a sync root; any other type is
            // refused.
            if (value.GetType() != typeof(object))
                throw new NotSupportedException("CURRENT Micro unknown sync-root provider.");
            if (!Known(_originals.Syncs, value)) _storage.Add(32L); return Alias(_originals.Syncs, value);
        }
        /// <summary>
        /// Charges 32 bytes plus stride per element for a newly seen array; for example, a 16-slot
        /// int[] bucket array with stride 4 costs 32 + 64 = 96 bytes. The multiply is done in long
        /// under checked so a huge length cannot wrap.
        /// </summary>
        int Backing<T>(List<T[]> directory, T[] value, int stride)
        {
            if (value == null) return -1;
            if (!Known(directory, value)) _storage.Add(checked(32L + stride * (long)value.Length));
            return Alias(directory, value);
        }
        int EntryArray(Array value)
        {
            if (value == null) return -1;
            // The entry array's runtime type must equal the declared type of the dictionary's
            // entries field, as resolved by NativeCurrentMicroLayout. 24 bytes per element are
            // charged for a new array.
            if (value.GetType() != NativeCurrentMicroLayout.Entries.FieldType)
                throw new NotSupportedException("CURRENT Micro native map entry array type changed.");
            if (!Known(_originals.Entries, value)) _storage.Add(checked(32L + 24L * value.Length));
            return Alias(_originals.Entries, value);
        }

        /// <summary>
        /// Aliases a voxel definition only when exactly one content binding refers to it and that
        /// binding passes all admission checks. An already known definition keeps its earlier
        /// index.
        /// </summary>
        int Definition(VoxelDefinition value)
        {
            if (ReferenceEquals(value, null)) return -1;
            // A reference that is not null yet compares equal to null through the type's
            // overloaded == is reported as destroyed instead of being treated as absent.
            if (value == null) throw new InvalidOperationException("CURRENT Micro secondary definition is destroyed.");
            var original = -1;
            // Looks up an existing index first. The admission checks below still run for known
            // definitions, because RequireValues calls this again on every pass.
            for (var i = 0; i < _originals.Definitions.Count; i++)
            { Passive(); if (ReferenceEquals(_originals.Definitions[i], value)) { original = i; break; } }
            var matches = 0;
            foreach (var binding in _bindings.VoxelBindings)
            {
                Passive();
                if (!ReferenceEquals(binding.Definition, value)) continue;
                var declaration = _content.GetDeclaration(binding.Content);
                // Each matching binding must name a valid Voxel declaration, and the definition's
                // index must be above 2, below both the definitions count and the array length,
                // and must point back at this very object in the environment table.
                if (!declaration.Key.IsValid || declaration.Kind != ContentKind.Voxel
                    || value.index <= 2
                    || value.index >= _environment.voxelDefinitionsCount
                    || value.index >= _environment.voxelDefinitions.Length
                    || !ReferenceEquals(_environment.voxelDefinitions[value.index], value))
                    throw new InvalidOperationException("CURRENT Micro secondary key/index is not admitted.");
                matches++;
            }
            // Zero bindings and two or more bindings are both rejected, so each aliased definition
            // has a single stable content key for DefinitionKey to return.
            if (matches != 1)
                throw new InvalidOperationException("CURRENT Micro secondary definition has no unique admitted stable key.");
            return original >= 0 ? original : Alias(_originals.Definitions, value);
        }
        /// <summary>
        /// Discovers the whole graph with a worklist: each loop reads Count again on every
        /// iteration and adds objects to directories that later loops consume. The order is maps,
        /// then instances, prototypes and lists, so each kind is only produced by loops that run
        /// before its own loop.
        /// </summary>
        void CaptureValues()
        {
            // Verifies the reflected layout before any GetValue call uses the cached FieldInfo
            // objects.
            NativeCurrentMicroLayout.Qualify();
            // Only member roots seed the Maps directory; two members sharing one dictionary get
            // one alias.
            foreach (var root in _roots) Map(root);
            for (var i = 0; i < _originals.Maps.Count; i++)
            {
                // Every map is charged a further 256 bytes and checked with RequireMap before its
                // private buckets, entries and sync fields are read.
                Passive(); _storage.Add(256L); var map = _originals.Maps[i]; NativeCurrentMicroLayout.RequireMap(map);
                Backing(_originals.Integers, (int[])NativeCurrentMicroLayout.Buckets.GetValue(map), 4);
                var entries = (Array)NativeCurrentMicroLayout.Entries.GetValue(map); EntryArray(entries);
                Sync(NativeCurrentMicroLayout.Sync.GetValue(map));
                // Each entry slot costs 64 bytes. Slots whose value is null alias to -1 in
                // Instance, so free and unused slots add nothing to Instances.
                if (entries != null) for (var e = 0; e < entries.Length; e++) { Passive(); _storage.Add(64L); Instance((MicroVoxels)NativeCurrentMicroLayout.EntryValue.GetValue(entries.GetValue(e))); }
            }
            for (var i = 0; i < _originals.Instances.Count; i++)
            {
                // The occupancy grid is validated before the instance's arrays are aliased, so a
                // mismatched count fails before any backing array is charged.
                Passive(); var instance = _originals.Instances[i]; ValidateGridCount(instance);
                Prototype(instance.prototype); Definition(instance.secondaryType);
                // Words collects both grid data and prototype face hashes, and Colors collects
                // both palettes and list colour arrays; Backing deduplicates by reference, so an
                // array shared between uses is stored once.
                Backing(_originals.Words, instance.gridData, 8); Backing(_originals.Colors, instance.palette, 4); Backing(_originals.Bytes, instance.colorIndices, 1);
            }
            for (var i = 0; i < _originals.Prototypes.Count; i++)
            {
                Passive(); var prototype = _originals.Prototypes[i]; Backing(_originals.Sides, prototype.sidesVertexData, 24); Backing(_originals.Words, prototype.faceHashes, 8);
                // Every side contributes three lists, vertices, uvs and colors; null lists alias
                // to -1 and are skipped.
                if (prototype.sidesVertexData != null) foreach (var side in prototype.sidesVertexData) { List(side.vertices); List(side.uvs); List(side.colors); }
            }
            for (var i = 0; i < _originals.Lists.Count; i++)
            {
                Passive(); var value = _originals.Lists[i]; var kind = NativeCurrentMicroLayout.ListKind(value);
                // Kind 0 is read as Vector3 items, kind 1 as Vector2 items, and any other kind as
                // Color32 items.
                if (kind == 0) Backing(_originals.Vertices, (Vector3[])NativeCurrentMicroLayout.Items(value, kind), 12);
                else if (kind == 1) Backing(_originals.UVs, (Vector2[])NativeCurrentMicroLayout.Items(value, kind), 8);
                else Backing(_originals.Colors, (Color32[])NativeCurrentMicroLayout.Items(value, kind), 4);
                Sync(NativeCurrentMicroLayout.ListSync(value, kind));
            }
            // The snapshot must be built before ValidateMaps, because that method checks topology
            // on the copied values and not on the live dictionaries.
            BuildSnapshot(); ValidateMaps();
        }

        /// <summary>
        /// A grid is 64 ulong words, which gives 4096 bits, matching the 4096-voxel member buffers
        /// checked in Capture.
        /// </summary>
        void ValidateGridCount(MicroVoxels value)
        {
            if (value.gridData == null || value.gridData.Length != 64) throw new InvalidOperationException("CURRENT Micro grid/count shape invalid.");
            var count = 0;
            // Counts set bits by clearing the lowest one each round; for example, 0b1011 takes
            // three rounds and adds 3. The total must equal the instance's stored count.
            foreach (var word in value.gridData)
            { Passive(); var bits = word; while (bits != 0UL) { bits &= bits - 1UL; count++; } }
            if (count != value.count) throw new InvalidOperationException("CURRENT Micro count differs from occupancy grid.");
        }

        /// <summary>
        /// Shared failure for any drift between live state, snapshot and image; callers use it
        /// instead of returning false.
        /// </summary>
        static void Need(bool valid)
        {
            if (!valid) throw new InvalidOperationException("CURRENT Micro physical source graph changed.");
        }
        /// <summary>
        /// Compares raw bit patterns, so NaN matches only an identical NaN and 0.0 does not match
        /// -0.0.
        /// </summary>
        static bool Float(float a, float b)
        {
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }
        /// <summary>
        /// Field-by-field equality of copied map values; alias fields compare directory indices,
        /// not object references.
        /// </summary>
        static bool Same(NativeMicroMapValue a, NativeMicroMapValue b)
        {
            return a.BucketAlias == b.BucketAlias && a.EntryAlias == b.EntryAlias && a.Count == b.Count
                && a.FreeList == b.FreeList && a.FreeCount == b.FreeCount && a.Version == b.Version
                && a.ComparerTag == b.ComparerTag && a.KeyView == b.KeyView && a.ValueView == b.ValueView
                && a.SyncAlias == b.SyncAlias;
        }
        static bool Same(NativeMicroEntryValue a, NativeMicroEntryValue b)
        {
            return a.Hash == b.Hash && a.Next == b.Next && a.Key == b.Key && a.MicroAlias == b.MicroAlias;
        }
        static bool Same(NativeMicroInstanceValue a, NativeMicroInstanceValue b)
        {
            return a.PrototypeAlias == b.PrototypeAlias && a.DefinitionKey == b.DefinitionKey && a.Layout == b.Layout
                && a.Height == b.Height && a.Flags == b.Flags && a.GridAlias == b.GridAlias
                && a.PaletteAlias == b.PaletteAlias && a.ColorAlias == b.ColorAlias && a.Count == b.Count;
        }
        static bool Same(NativeMicroPrototypeValue a, NativeMicroPrototypeValue b)
        {
            return a.SideAlias == b.SideAlias && a.FaceHashAlias == b.FaceHashAlias && a.Flags == b.Flags
                && a.MinY == b.MinY && a.MaxY == b.MaxY && a.CenterX == b.CenterX && a.CenterY == b.CenterY
                && a.CenterZ == b.CenterZ && a.ExtentX == b.ExtentX && a.ExtentY == b.ExtentY
                && a.ExtentZ == b.ExtentZ;
        }
        static bool Same(NativeMicroSideValue a, NativeMicroSideValue b)
        {
            return a.Vertices == b.Vertices && a.UVs == b.UVs && a.Colors == b.Colors;
        }
        static bool Same(NativeMicroListValue a, NativeMicroListValue b)
        {
            return a.Kind == b.Kind && a.ArrayAlias == b.ArrayAlias && a.Size == b.Size
                && a.Version == b.Version && a.SyncAlias == b.SyncAlias;
        }

        /// <summary>
        /// Re-verifies the snapshot against the live graph: NativeMicroGraph.Require compares the
        /// directories and values, then the member roots, flags and definition keys are checked
        /// here.
        /// </summary>
        void RequireValues()
        {
            NativeMicroGraph.Require(_originals, _snapshot, _end, _storage);
            Need(_snapshot.MemberRoots.Length == _members.Length && _snapshot.MemberFlags.Length == _members.Length);
            for (var i = 0; i < _members.Length; i++)
            {
                Passive();
                // Find throws if the member's root is no longer in the Maps directory, so a root
                // replaced by an unknown dictionary also fails.
                Need(_snapshot.MemberRoots[i] == Find(_originals.Maps, _roots[i])
                     && _snapshot.MemberFlags[i] == _flags[i]);
            }
            // The key must still match the snapshot, and Definition re-runs the admission checks
            // to catch a binding or table slot that has changed since capture.
            for (var i = 0; i < _originals.Definitions.Count; i++)
            { Passive(); Need(DefinitionKey(i) == _snapshot.DefinitionKeys[i]); Definition(_originals.Definitions[i]); }
        }

        /// <summary>
        /// Produces an image of the snapshot that holds its own copies, checked against the live
        /// source before it is returned.
        /// </summary>
        internal NativeCurrentMicroImage ExportMemberMicro()
        {
            RequireCurrent();
            // The 65536-byte reservation is handed to the image; payment is set to null right
            // after so that exactly one of the two owns it when the catch block runs.
            var payment = _budget.ReserveGrowing(65536L);
            NativeCurrentMicroImage image = null;
            try
            {
                image = new NativeCurrentMicroImage(_budget, payment, _end);
                // The order matters: the image must pass Check before it is filled, and
                // RequireExport runs last so the caller never receives an unproven image.
                payment = null; image.Check(); CopyImage(image); RequireExport(image); return image;
            }
            catch
            {
                // Cleans up whichever object owns the reservation. If cleanup itself throws, a
                // NativeModelCaptureCleanupFailure carrying that object replaces the original
                // exception; otherwise the original is rethrown.
                IDisposable cleanup = image ?? (IDisposable)payment;
                try { cleanup?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(cleanup); }
                throw;
            }
        }
        /// <summary>
        /// Proves an image equal to the snapshot while sharing no array or string with the snapshot
        /// or with the live originals. Without that, a later change to the source could silently
        /// alter an exported image.
        /// </summary>
        internal void RequireExport(NativeCurrentMicroImage image)
        {
            RequireCurrent();
            if (image == null || !ReferenceEquals(image.Budget, _budget)) throw new InvalidOperationException("CURRENT Micro export ledger changed.");
            image.Check();
            var expected = _snapshot;
            var actual = image;
            // The image must not reuse the source's flag array, which the snapshot itself has
            // already cloned.
            Need(actual.Version == expected.Version && actual.SyncCount == expected.SyncCount
                 && !ReferenceEquals(actual.MemberFlags, _flags));
            // Independent only compares top-level arrays: each must be non-null, the same length
            // as its expected array and a different object. The element loops below check
            // contents.
            Independent(actual.MemberRoots, expected.MemberRoots); Independent(actual.MemberFlags, expected.MemberFlags);
            Independent(actual.Maps, expected.Maps); Independent(actual.Entries, expected.Entries);
            Independent(actual.Instances, expected.Instances); Independent(actual.Prototypes, expected.Prototypes);
            Independent(actual.Sides, expected.Sides); Independent(actual.Lists, expected.Lists);
            Independent(actual.Integers, expected.Integers); Independent(actual.Words, expected.Words);
            Independent(actual.Vertices, expected.Vertices); Independent(actual.UVs, expected.UVs);
            Independent(actual.Colors, expected.Colors); Independent(actual.Bytes, expected.Bytes);
            Independent(actual.DefinitionKeys, expected.DefinitionKeys);
            for (var i = 0; i < expected.MemberRoots.Length; i++)
            {
                Passive();
                Need(actual.MemberRoots[i] == expected.MemberRoots[i]);
            }
            for (var i = 0; i < expected.MemberFlags.Length; i++)
            {
                Passive();
                Need(actual.MemberFlags[i] == expected.MemberFlags[i]);
            }
            // Map, instance, prototype and list values compare by alias and scalar fields only,
            // since their arrays hold no nested references.
            for (var i = 0; i < expected.Maps.Length; i++)
            {
                Passive(); Need(Same(actual.Maps[i], expected.Maps[i]));
            }
            for (var i = 0; i < expected.Instances.Length; i++)
            {
                Passive(); Need(Same(actual.Instances[i], expected.Instances[i]));
            }
            for (var i = 0; i < expected.Prototypes.Length; i++)
            {
                Passive(); Need(Same(actual.Prototypes[i], expected.Prototypes[i]));
            }
            for (var i = 0; i < expected.Lists.Length; i++)
            {
                Passive(); Need(Same(actual.Lists[i], expected.Lists[i]));
            }
            // For each jagged row: it must differ from every snapshot row, not only its own, and
            // from every earlier image row, so no two image rows alias. Then its elements must
            // match. The cost is quadratic in the row count, and each step goes through Passive to
            // stay within the deadline.
            for (var i = 0; i < expected.Entries.Length; i++)
            {
                Passive(); Independent(actual.Entries[i], expected.Entries[i]);
                for (var p = 0; p < expected.Entries.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Entries[i], expected.Entries[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Entries[i], actual.Entries[p]));
                }
                for (var l = 0; l < expected.Entries[i].Length; l++)
                {
                    Passive();
                    Need(Same(actual.Entries[i][l], expected.Entries[i][l]));
                }
            }
            for (var i = 0; i < expected.Sides.Length; i++)
            {
                Passive(); Independent(actual.Sides[i], expected.Sides[i]);
                for (var p = 0; p < expected.Sides.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Sides[i], expected.Sides[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Sides[i], actual.Sides[p]));
                }
                for (var s = 0; s < expected.Sides[i].Length; s++)
                {
                    Passive();
                    Need(Same(actual.Sides[i][s], expected.Sides[i][s]));
                }
            }
            // Integer rows also must not be one of the live bucket arrays in the originals, and
            // must not share an object with MemberRoots, which is also an int[].
            for (var i = 0; i < expected.Integers.Length; i++)
            {
                Passive(); Independent(actual.Integers[i], expected.Integers[i]);
                for (var p = 0; p < expected.Integers.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Integers[i], expected.Integers[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Integers[i], actual.Integers[p]));
                }
                foreach (var original in _originals.Integers)
                {
                    Passive(); Need(!ReferenceEquals(actual.Integers[i], original));
                }
                Need(!ReferenceEquals(actual.Integers[i], actual.MemberRoots)
                     && !ReferenceEquals(actual.MemberRoots, expected.Integers[i])
                     && !ReferenceEquals(actual.Integers[i], expected.MemberRoots));
                for (var v = 0; v < expected.Integers[i].Length; v++)
                {
                    Passive(); var value = actual.Integers[i][v]; var source = expected.Integers[i][v];
                    Need(value == source);
                }
            }
            for (var i = 0; i < expected.Words.Length; i++)
            {
                Passive(); Independent(actual.Words[i], expected.Words[i]);
                for (var p = 0; p < expected.Words.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Words[i], expected.Words[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Words[i], actual.Words[p]));
                }
                foreach (var original in _originals.Words)
                {
                    Passive(); Need(!ReferenceEquals(actual.Words[i], original));
                }
                for (var v = 0; v < expected.Words[i].Length; v++)
                {
                    Passive(); var value = actual.Words[i][v]; var source = expected.Words[i][v];
                    Need(value == source);
                }
            }
            for (var i = 0; i < expected.Vertices.Length; i++)
            {
                Passive(); Independent(actual.Vertices[i], expected.Vertices[i]);
                for (var p = 0; p < expected.Vertices.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Vertices[i], expected.Vertices[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Vertices[i], actual.Vertices[p]));
                }
                foreach (var original in _originals.Vertices)
                {
                    Passive(); Need(!ReferenceEquals(actual.Vertices[i], original));
                }
                // Vertex and UV components compare by bit pattern through Float, so a NaN or
                // signed zero in the source must be reproduced exactly.
                for (var v = 0; v < expected.Vertices[i].Length; v++)
                {
                    Passive(); var value = actual.Vertices[i][v]; var source = expected.Vertices[i][v];
                    Need(Float(value.x, source.x) && Float(value.y, source.y) && Float(value.z, source.z));
                }
            }
            for (var i = 0; i < expected.UVs.Length; i++)
            {
                Passive(); Independent(actual.UVs[i], expected.UVs[i]);
                for (var p = 0; p < expected.UVs.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.UVs[i], expected.UVs[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.UVs[i], actual.UVs[p]));
                }
                foreach (var original in _originals.UVs)
                {
                    Passive(); Need(!ReferenceEquals(actual.UVs[i], original));
                }
                for (var v = 0; v < expected.UVs[i].Length; v++)
                {
                    Passive(); var value = actual.UVs[i][v]; var source = expected.UVs[i][v];
                    Need(Float(value.x, source.x) && Float(value.y, source.y));
                }
            }
            for (var i = 0; i < expected.Colors.Length; i++)
            {
                Passive(); Independent(actual.Colors[i], expected.Colors[i]);
                for (var p = 0; p < expected.Colors.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Colors[i], expected.Colors[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Colors[i], actual.Colors[p]));
                }
                foreach (var original in _originals.Colors)
                {
                    Passive(); Need(!ReferenceEquals(actual.Colors[i], original));
                }
                for (var v = 0; v < expected.Colors[i].Length; v++)
                {
                    Passive(); var value = actual.Colors[i][v]; var source = expected.Colors[i][v];
                    Need(value.r == source.r && value.g == source.g && value.b == source.b && value.a == source.a);
                }
            }
            for (var i = 0; i < expected.Bytes.Length; i++)
            {
                Passive(); Independent(actual.Bytes[i], expected.Bytes[i]);
                for (var p = 0; p < expected.Bytes.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Bytes[i], expected.Bytes[p]));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.Bytes[i], actual.Bytes[p]));
                }
                foreach (var original in _originals.Bytes)
                {
                    Passive(); Need(!ReferenceEquals(actual.Bytes[i], original));
                }
                for (var v = 0; v < expected.Bytes[i].Length; v++)
                {
                    Passive(); var value = actual.Bytes[i][v]; var source = expected.Bytes[i][v];
                    Need(value == source);
                }
            }
            // MemberRoots must not be any live bucket array either.
            foreach (var integers in _originals.Integers)
            {
                Passive(); Need(!ReferenceEquals(actual.MemberRoots, integers));
            }
            // Keys must be non-empty and ordinally equal, yet be distinct string objects from the
            // snapshot keys and from the keys freshly read from content, so the image holds its
            // own copies.
            for (var i = 0; i < expected.DefinitionKeys.Length; i++)
            {
                Passive(); Need(!string.IsNullOrEmpty(actual.DefinitionKeys[i])
                    && string.Equals(actual.DefinitionKeys[i], expected.DefinitionKeys[i], StringComparison.Ordinal));
                for (var p = 0; p < expected.DefinitionKeys.Length; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.DefinitionKeys[i], expected.DefinitionKeys[p])
                                    && !ReferenceEquals(actual.DefinitionKeys[i], DefinitionKey(p)));
                }
                for (var p = 0; p < i; p++)
                {
                    Passive(); Need(!ReferenceEquals(actual.DefinitionKeys[i], actual.DefinitionKeys[p]));
                }
            }
            // Checking the image, then the live source, then the image again brackets the source
            // check, so a change in either during validation is not missed.
            image.Check(); RequireCurrent(); image.Check();
        }
        /// <summary>
        /// Only the array identities and lengths are checked here; equal contents are checked by
        /// the caller.
        /// </summary>
        static void Independent<T>(T[] actual, T[] expected)
        {
            Need(actual != null && expected != null && actual.Length == expected.Length
                 && !ReferenceEquals(actual, expected));
        }
        /// <summary>
        /// Reserves the snapshot's estimated size on the image first, then copies, so the copy
        /// cannot grow the image beyond what was paid for.
        /// </summary>
        void CopyImage(NativeCurrentMicroImage image)
        {
            image.ReserveCopy(SnapshotBytes()); NativeMicroValueCopy.CopyInto(_snapshot, image, _end);
        }
        /// <summary>
        /// Opens a lease that allows up to maximumPasses later validation passes against this
        /// source and the given image; the image must first pass RequireExport.
        /// </summary>
        internal PassiveExportLease PreparePassiveExport(NativeCurrentMicroImage image, int maximumPasses)
        {
            if (maximumPasses <= 0) throw new ArgumentOutOfRangeException(nameof(maximumPasses));
            RequireExport(image);
            // Ownership of the 40960-byte reservation moves to the lease in its constructor;
            // payment is nulled at once so cleanup disposes only one of them.
            var payment = _budget.ReserveGrowing(40960L); PassiveExportLease loan = null;
            try
            {
                loan = new PassiveExportLease(this, image, payment, maximumPasses);
                payment = null; loan.Capture();
                // Both counters are raised only after Capture succeeds, and each flag is set
                // immediately after its own counter changes. Lease Dispose undoes exactly the
                // registrations that happened, even if AddPassiveLoan throws.
                _passiveLoans = checked(_passiveLoans + 1);
                loan._sourceRegistered = true;
                image.AddPassiveLoan();
                loan._imageRegistered = true;
                return loan;
            }
            catch
            {
                IDisposable cleanup = loan ?? (IDisposable)payment;
                try { cleanup?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(cleanup); }
                throw;
            }
        }
        /// <summary>
        /// Returns the alias of an object already known to be in the directory; null gives -1, and
        /// an unknown object throws instead of being added.
        /// </summary>
        int Find<T>(List<T> directory, T value) where T : class
        {
            if (value == null) return -1;
            for (int i = 0; i < directory.Count; i++) { Passive(); if (ReferenceEquals(directory[i], value)) return i; }
            throw new InvalidOperationException("CURRENT Micro native reference alias changed.");
        }
        /// <summary>
        /// Returns the content key of the single binding for an aliased definition, throwing if the
        /// binding is missing or if there is more than one.
        /// </summary>
        string DefinitionKey(int ordinal)
        {
            var definition = _originals.Definitions[ordinal]; string key = null;
            foreach (var binding in _bindings.VoxelBindings)
            {
                Passive(); if (!ReferenceEquals(binding.Definition, definition)) continue;
                if (key != null) throw new InvalidOperationException("CURRENT Micro definition binding became ambiguous.");
                key = _content.GetDeclaration(binding.Content).Key.Value;
            }
            if (key == null) throw new InvalidOperationException("CURRENT Micro definition binding disappeared.");
            return key;
        }
        /// <summary>
        /// Estimates the byte size of the snapshot from directory counts and row lengths, in
        /// checked long arithmetic. The same figure is charged in BuildSnapshot and reserved on the
        /// image in CopyImage.
        /// </summary>
        long SnapshotBytes()
        {
            var x = _originals; var bytes = checked(480L + 5L * _members.Length + 40L * x.Maps.Count
                + 36L * x.Instances.Count + 44L * x.Prototypes.Count + 20L * x.Lists.Count
                + 8L * (x.Entries.Count + x.Sides.Count + x.Integers.Count + x.Words.Count + x.Vertices.Count
                + x.UVs.Count + x.Colors.Count + x.Bytes.Count + x.Definitions.Count));
            // Entry rows are charged 16 plus 128 bytes per element on top of a 32-byte header;
            // other rows are charged 32 plus their element size times length.
            foreach (var entries in x.Entries) bytes = checked(bytes + 32L + 16L * entries.Length + 128L * entries.Length);
            foreach (var sides in x.Sides) bytes = checked(bytes + 32L + 12L * sides.Length);
            foreach (var values in x.Integers) bytes = checked(bytes + 32L + 4L * values.Length);
            foreach (var values in x.Words) bytes = checked(bytes + 32L + 8L * values.Length);
            foreach (var values in x.Vertices) bytes = checked(bytes + 32L + 12L * values.Length);
            foreach (var values in x.UVs) bytes = checked(bytes + 32L + 8L * values.Length);
            foreach (var values in x.Colors) bytes = checked(bytes + 32L + 4L * values.Length);
            foreach (var values in x.Bytes) bytes = checked(bytes + 32L + values.Length);
            for (var i = 0; i < x.Definitions.Count; i++)
            {
                // Rounds each key's charge up to a multiple of 8; for a key of length 2, 24 + 6 +
                // 7 = 37 and masking the low bits gives 32.
                var key = DefinitionKey(i); bytes = checked(bytes + ((0x18L + 2L * (key.Length + 1L) + 7L) & ~7L));
            }
            // Adds 256 per map and 64 per list on top; with one member, one empty map and nothing
            // else, the total is 480 + 5 + 40 + 256 = 781.
            return checked(bytes + 256L * x.Maps.Count + 64L * x.Lists.Count);
        }
        /// <summary>
        /// Fills the snapshot from the directories. Every reference in the values becomes a
        /// directory index, and every row array is cloned, so the snapshot shares no arrays with
        /// the live originals.
        /// </summary>
        void BuildSnapshot()
        {
            // Charged before any allocation; if the budget refuses, nothing is allocated.
            _storage.Add(SnapshotBytes()); var x = _originals;
            _snapshot = new NativeCurrentMicroValues
            {
                Version = 1,
                MemberRoots = new int[_members.Length], MemberFlags = (bool[])_flags.Clone(),
                Maps = new NativeMicroMapValue[x.Maps.Count],
                Entries = new NativeMicroEntryValue[x.Entries.Count][],
                Instances = new NativeMicroInstanceValue[x.Instances.Count],
                Prototypes = new NativeMicroPrototypeValue[x.Prototypes.Count],
                Sides = new NativeMicroSideValue[x.Sides.Count][],
                Lists = new NativeMicroListValue[x.Lists.Count],
                Integers = new int[x.Integers.Count][], Words = new ulong[x.Words.Count][],
                Vertices = new Vector3[x.Vertices.Count][], UVs = new Vector2[x.UVs.Count][],
                Colors = new Color32[x.Colors.Count][], Bytes = new byte[x.Bytes.Count][],
                DefinitionKeys = new string[x.Definitions.Count], SyncCount = x.Syncs.Count
            };
            // Find is safe here because CaptureValues already aliased every root.
            for (var i = 0; i < _members.Length; i++) _snapshot.MemberRoots[i] = Find(x.Maps, _roots[i]);
            for (var i = 0; i < x.Maps.Count; i++) { Passive(); _snapshot.Maps[i] = MapValue(x.Maps[i]); }
            for (var i = 0; i < x.Entries.Count; i++)
            {
                Passive(); var entries = x.Entries[i]; _snapshot.Entries[i] = new NativeMicroEntryValue[entries.Length];
                for (var e = 0; e < entries.Length; e++) { Passive(); _snapshot.Entries[i][e] = EntryValue(entries, e); }
            }
            for (var i = 0; i < x.Instances.Count; i++) { Passive(); _snapshot.Instances[i] = InstanceValue(x.Instances[i]); }
            for (var i = 0; i < x.Prototypes.Count; i++) { Passive(); _snapshot.Prototypes[i] = PrototypeValue(x.Prototypes[i]); }
            for (var i = 0; i < x.Sides.Count; i++)
            {
                Passive(); var sides = x.Sides[i]; _snapshot.Sides[i] = new NativeMicroSideValue[sides.Length];
                for (var s = 0; s < sides.Length; s++) { Passive(); _snapshot.Sides[i][s] = SideValue(sides[s]); }
            }
            for (var i = 0; i < x.Lists.Count; i++) { Passive(); _snapshot.Lists[i] = ListValue(x.Lists[i]); }
            // Clone gives shallow copies, which is enough here: the element types of these rows
            // are value types.
            for (var i = 0; i < x.Integers.Count; i++) { Passive(); _snapshot.Integers[i] = (int[])x.Integers[i].Clone(); }
            for (var i = 0; i < x.Words.Count; i++) { Passive(); _snapshot.Words[i] = (ulong[])x.Words[i].Clone(); }
            for (var i = 0; i < x.Vertices.Count; i++) { Passive(); _snapshot.Vertices[i] = (Vector3[])x.Vertices[i].Clone(); }
            for (var i = 0; i < x.UVs.Count; i++) { Passive(); _snapshot.UVs[i] = (Vector2[])x.UVs[i].Clone(); }
            for (var i = 0; i < x.Colors.Count; i++) { Passive(); _snapshot.Colors[i] = (Color32[])x.Colors[i].Clone(); }
            for (var i = 0; i < x.Bytes.Count; i++) { Passive(); _snapshot.Bytes[i] = (byte[])x.Bytes[i].Clone(); }
            // string.Copy creates a new string instance, so snapshot keys are never the same
            // objects as the content keys; RequireExport later checks image keys against both.
            for (var i = 0; i < x.Definitions.Count; i++) { Passive(); _snapshot.DefinitionKeys[i] = string.Copy(DefinitionKey(i)); }
        }
        /// <summary>
        /// These wrappers pass the directories and deadline to NativeMicroGraph, which builds each
        /// value and resolves its references to aliases.
        /// </summary>
        NativeMicroMapValue MapValue(Dictionary<int, MicroVoxels> map)
        {
            return NativeMicroGraph.MapValue(_originals, map, _end);
        }
        NativeMicroEntryValue EntryValue(Array entries, int index)
        {
            return NativeMicroGraph.EntryValue(_originals, entries, index, _end);
        }
        NativeMicroInstanceValue InstanceValue(MicroVoxels value)
        {
            return NativeMicroGraph.InstanceValue(_originals, value, _end);
        }
        NativeMicroPrototypeValue PrototypeValue(MicroVoxelsPrototype value)
        {
            return NativeMicroGraph.PrototypeValue(_originals, value, _end);
        }
        NativeMicroSideValue SideValue(MicroVoxelsPrototype.SideVertexData value)
        {
            return NativeMicroGraph.SideValue(_originals, value, _end);
        }
        NativeMicroListValue ListValue(object value)
        {
            return NativeMicroGraph.ListValue(_originals, value, _end);
        }
        /// <summary>
        /// Failure used for any dictionary whose counts, chain layout, keys or member links are
        /// outside the accepted profile.
        /// </summary>
        static void MapNeed(bool valid) { if (!valid) throw new InvalidOperationException("CURRENT Micro dictionary key/topology profile invalid."); }
        /// <summary>
        /// Checks every snapshotted dictionary as an integer-keyed hash table. Bucket chains and
        /// the free list must cover each used slot exactly once, and each live key must name a
        /// voxel in the members rooted there whose type is a bound voxel definition.
        /// </summary>
        void ValidateMaps()
        {
            var s = _snapshot;
            for (var map = 0; map < s.Maps.Length; map++)
            {
                Passive(); var value = s.Maps[map];
                // FreeCount cannot exceed Count, and only the comparer tag 0 is accepted.
                MapNeed(value.Count >= 0 && value.FreeCount >= 0 && value.FreeCount <= value.Count && value.ComparerTag == 0);
                // A dictionary without buckets or entries must be wholly empty, and any member
                // rooted at it must have its flag off.
                if (value.BucketAlias < 0 || value.EntryAlias < 0)
                {
                    MapNeed(value.BucketAlias == -1 && value.EntryAlias == -1 && value.Count == 0
                            && value.FreeCount == 0 && value.FreeList == 0);
                    for (var member = 0; member < s.MemberRoots.Length; member++)
                    { Passive(); if (s.MemberRoots[member] == map) MapNeed(!s.MemberFlags[member]); }
                    continue;
                }
                MapNeed(value.BucketAlias < s.Integers.Length && value.EntryAlias < s.Entries.Length);
                var buckets = s.Integers[value.BucketAlias]; var entries = s.Entries[value.EntryAlias];
                // Buckets and entries must be equally long, and Count can only cover slots that
                // exist.
                MapNeed(buckets.Length != 0 && buckets.Length == entries.Length && value.Count <= entries.Length);
                _storage.Add(checked(32L + entries.Length));
                // One status byte per slot: 0 means unseen, 1 means reached from a bucket chain, 2
                // means reached on the free list. The 32 plus one byte per slot is charged first.
                var state = new byte[entries.Length];
                try
                {
                    var inserted = 0;
                    for (var bucket = 0; bucket < buckets.Length; bucket++)
                    {
                        // Bucket values are stored one higher than the slot they name, so 0 yields
                        // scan -1 and marks an empty bucket.
                        Passive(); var scan = buckets[bucket] - 1;
                        while (scan != -1)
                        {
                            // Each slot reached must lie below Count and be unseen; a slot reached
                            // twice, whether through a cycle or a shared chain, fails here.
                            Passive(); MapNeed(scan >= 0 && scan < value.Count && state[scan] == 0);
                            state[scan] = 1; var entry = entries[scan];
                            // Runtime Int32 keys intentionally use hash == key;
                            // modulo remains authoritative for every bucket walk.
                            MapNeed(entry.Hash >= 0 && entry.Key >= 0 && entry.Key < 4096
                                    && entry.Hash == entry.Key && entry.Hash % buckets.Length == bucket
                                    && entry.MicroAlias >= 0 && entry.MicroAlias < s.Instances.Length);
                            // Walks the chain again from its head up to the current slot and
                            // requires every earlier key to differ, so a duplicate key inside a
                            // chain fails. For example, with 3 buckets, keys 4 and 7 both land in
                            // bucket 1 and must not be equal.
                            for (var before = buckets[bucket] - 1; before != scan; before = entries[before].Next)
                            { Passive(); MapNeed(before >= 0 && before < value.Count && entries[before].Key != entry.Key); }
                            inserted++; scan = entry.Next;
                        }
                    }
                    // Free slots are linked through Next; the walk ends at -1.
                    var free = 0; var item = value.FreeList;
                    while (item != -1)
                    {
                        // A free slot must be unseen, including not already on a bucket chain, and
                        // must carry hash -1 and alias -1.
                        Passive(); MapNeed(item >= 0 && item < value.Count && state[item] == 0); state[item] = 2;
                        var entry = entries[item]; MapNeed(entry.Hash == -1 && entry.MicroAlias == -1); free++; item = entry.Next;
                    }
                    // Chain slots plus free slots must account for every slot below Count.
                    MapNeed(free == value.FreeCount && inserted == value.Count - value.FreeCount);
                    // Slots beyond Count must be untouched and fully zeroed with alias -1, so no
                    // slot past the used range holds live data.
                    for (var i = 0; i < entries.Length; i++)
                    {
                        Passive(); var entry = entries[i];
                        if (i < value.Count) MapNeed(state[i] != 0);
                        else MapNeed(state[i] == 0 && entry.Hash == 0 && entry.Next == 0
                                     && entry.Key == 0 && entry.MicroAlias == -1);
                    }
                    for (var member = 0; member < s.MemberRoots.Length; member++)
                    {
                        Passive(); if (s.MemberRoots[member] != map) continue;
                        // A rooted member's flag must be on exactly when the dictionary holds at
                        // least one live entry.
                        MapNeed(s.MemberFlags[member] == (inserted > 0));
                        for (var i = 0; i < value.Count; i++)
                        {
                            Passive(); if (state[i] != 1) continue;
                            // The key indexes the member's 4096-voxel buffer, which Capture
                            // checked; keys were bounded to 0..4095 above.
                            var voxel = _buffers[member][entries[i].Key];
                            MapNeed(voxel.typeIndex > 2
                                    && voxel.typeIndex < _environment.voxelDefinitionsCount
                                    && voxel.typeIndex < _environment.voxelDefinitions.Length);
                            var definition = _environment.voxelDefinitions[voxel.typeIndex];
                            // The voxel's type must be a real definition whose render type is not
                            // (RenderType)5.
                            MapNeed(definition != null && definition.renderType != (RenderType)5);
                            var links = 0;
                            foreach (var binding in _bindings.VoxelBindings)
                            {
                                Passive(); if (!ReferenceEquals(binding.Definition, definition)) continue;
                                MapNeed(_content.GetDeclaration(binding.Content).Kind == ContentKind.Voxel
                                        && definition.index == voxel.typeIndex); links++;
                            }
                            // Exactly one Voxel binding, with an index matching the voxel's type,
                            // must refer to that definition.
                            MapNeed(links == 1);
                        }
                    }
                }
                finally { Array.Clear(state, 0, state.Length); }
            }
            // Members with no root dictionary must have the flag off.
            for (var member = 0; member < s.MemberRoots.Length; member++)
            { Passive(); if (s.MemberRoots[member] == -1) MapNeed(!s.MemberFlags[member]); }
        }
        void ThreadOnly()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("CURRENT Micro source belongs to its owner thread.");
        }
        /// <summary>
        /// Guard run at every loop step. It checks the owner thread, that the source is neither
        /// closed nor retired, that the environment is still initialized with the same world, and
        /// that the shared deadline has not passed.
        /// </summary>
        void Passive()
        {
            ThreadOnly();
            if (_closed || _retired || _environment == null || !_environment.initialized
                || _world == null || !ReferenceEquals(_environment.world, _world))
                throw new InvalidOperationException("CURRENT Micro original source environment/world changed.");
            if (Stopwatch.GetTimestamp() >= _end) throw new TimeoutException("Original CURRENT Micro shared expiry elapsed.");
        }
        /// <summary>
        /// Admits 1 to 256 distinct live chunks and returns a fully captured and validated source.
        /// On any failure it releases everything it charged and rethrows.
        /// </summary>
        internal static NativeCurrentMicroSource Capture(
            VoxelChunk[] members, IxdeZaPackRuntimeBindings bindings,
            FrozenContentRegistry content, NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (members == null || members.Length == 0 || members.Length > 256 || bindings == null
                || content == null || budget == null || deadline == null)
                throw new ArgumentException("CURRENT Micro requires exact bounded members/bindings/ledger.");
            // The reservation is owned by the source as soon as it exists; payment is nulled so
            // the catch block does not dispose it twice.
            var payment = budget.ReserveGrowing(65536L); NativeCurrentMicroSource source = null;
            try
            {
                source = new NativeCurrentMicroSource { _storage = payment, _budget = budget,
                    _environment = VoxelPlayEnvironment.instance, _bindings = bindings, _content = content };
                payment = null;
                if (source._environment == null || !source._environment.initialized || source._environment.world == null)
                    throw new InvalidOperationException("CURRENT Micro requires the initialized source singleton at admission.");
                source._world = source._environment.world;
                // The deadline is derived from Stopwatch timestamps so that Passive can compare
                // GetTimestamp directly.
                source._end = deadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency);
                source.Passive();
                // 160 bytes plus 81 per member covers the per-member arrays allocated next.
                source._storage.Add(checked(160L + 81L * members.Length));
                source._members = (VoxelChunk[])members.Clone();
                source._positions = new Vector3d[members.Length]; source._buffers = new Voxel[members.Length][];
                source._roots = new Dictionary<int, MicroVoxels>[members.Length]; source._flags = new bool[members.Length];
                for (var i = 0; i < members.Length; i++)
                {
                    source.Passive(); var member = source._members[i];
                    // Each member must expose a 4096-voxel buffer, matching the 64-word occupancy
                    // grid size.
                    if (member == null || member.voxels == null || member.voxels.Length != 4096)
                        throw new InvalidOperationException("CURRENT Micro member is not a live genuine chunk.");
                    // Quadratic duplicate check, bounded by the 256-member limit; the same chunk
                    // listed twice is refused.
                    for (var previous = 0; previous < i; previous++)
                        if (ReferenceEquals(source._members[previous], member))
                            throw new InvalidOperationException("CURRENT Micro duplicate physical member.");
                    source._positions[i] = member.position; source._buffers[i] = member.voxels;
                    source._roots[i] = member.microVoxels; source._flags[i] = member.usesMicroVoxels;
                    // Only the exact generic Dictionary type is accepted, because its private
                    // fields are read by reflection.
                    if (source._roots[i] != null && source._roots[i].GetType() != typeof(Dictionary<int, MicroVoxels>))
                        throw new NotSupportedException("CURRENT Micro dictionary subclass is unsupported.");
                    NativeTreeRingLayout.RequireMember(source._environment, member, source._positions[i], source._buffers[i]);
                }
                source._originals = new NativeMicroSourceDirectories();
                // RequireCurrent runs once more at the end, so a source is returned only after a
                // complete recheck against the live chunks.
                source.CaptureValues(); source.RequireCurrent();
                return source;
            }
            catch
            {
                // Marking the source retired makes later Passive calls fail. DropFailed then
                // releases its charge, while payment is still non-null only when the source was
                // never created.
                IDisposable cleanup = source ?? (IDisposable)payment;
                if (source != null) source._retired = true;
                try { source?.DropFailed(); payment?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(cleanup); }
                throw;
            }
        }
        /// <summary>
        /// Returns an existing index or appends. Capacity is doubled by hand, starting at 4, so the
        /// cost of the larger list is charged before the list grows; for example, growing from 4 to
        /// 8 charges 32 + 8 * 8 = 96 bytes.
        /// </summary>
        int Alias<T>(List<T> values, T value, int stride = 8) where T : class
        {
            if (value == null) return -1;
            for (int i = 0; i < values.Count; i++) { Passive(); if (ReferenceEquals(values[i], value)) return i; }
            if (values.Count == values.Capacity)
            {
                var capacity = values.Capacity == 0 ? 4 : checked(values.Capacity * 2);
                _storage.Add(checked(32L + stride * (long)capacity)); values.Capacity = capacity;
            }
            values.Add(value); return values.Count - 1;
        }
        /// <summary>
        /// Rechecks that every live chunk still has its captured root, flag, position and buffer,
        /// then rechecks the whole value graph through RequireValues.
        /// </summary>
        internal void RequireCurrent()
        {
            // Charges 32 bytes per member on every call, so each recheck draws on the reservation.
            Passive(); _storage.Add(checked(32L * _members.Length));
            for (var i = 0; i < _members.Length; i++)
            {
                VoxelChunk member = _members[i];
                if (member == null || !ReferenceEquals(member.microVoxels, _roots[i]) || member.usesMicroVoxels != _flags[i])
                    throw new InvalidOperationException("CURRENT Micro original member/root/flag changed.");
                NativeTreeRingLayout.RequireMember(_environment, member, _positions[i], _buffers[i]);
            }
            RequireValues();
        }
        /// <summary>
        /// Marks the source retired so that Dispose may release it. It requires the owner thread,
        /// no open leases, and a proof that accepts the environment.
        /// </summary>
        internal void RetireSource(NativeWorkerRetirementProof proof)
        {
            ThreadOnly();
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT Micro source has live passive loans.");
            if (proof == null) throw new ArgumentNullException(nameof(proof));
            proof.RequireRetired(_environment);
            // Retirement is refused while the environment or world field, or any member slot, is
            // still set.
            if (_environment != null || _world != null) throw new InvalidOperationException("CURRENT Micro original native source remains live.");
            if (_members != null) foreach (var member in _members) if (member != null) throw new InvalidOperationException("CURRENT Micro member remains native-live.");
            if (_members != null)
                for (var i = 0; i < _members.Length; i++)
                {
                    var value = _members[i];
                    if (!ReferenceEquals(value, null) && value.microVoxels != null && !ReferenceEquals(value.microVoxels, _roots[i]))
                        throw new InvalidOperationException("CURRENT retired Micro member has a foreign graph.");
                }
            if (_members != null)
                foreach (var value in _members)
                    if (!ReferenceEquals(value, null)) { value.microVoxels = null; value.usesMicroVoxels = false; }
            _retired = true;
        }
        /// <summary>
        /// Releases all references and disposes the reservation, returning its charge to the
        /// budget; it leaves the source closed.
        /// </summary>
        void DropFailed()
        {
            _environment = null; _world = null; _bindings = null; _content = null; _snapshot = null;
            if (_members != null) Array.Clear(_members, 0, _members.Length); _members = null;
            if (_buffers != null) Array.Clear(_buffers, 0, _buffers.Length); _buffers = null;
            if (_roots != null) Array.Clear(_roots, 0, _roots.Length); _roots = null;
            _positions = null; _flags = null; _originals?.Clear(); _originals = null;
            if (_storage != null) { _storage.Dispose(); _storage = null; }
            _budget = null; _closed = true;
        }
        /// <summary>
        /// Refuses to run while leases are open, does nothing on a closed source, and throws unless
        /// RetireSource has run.
        /// </summary>
        public void Dispose()
        {
            ThreadOnly();
            if (_passiveLoans != 0) throw new InvalidOperationException("CURRENT Micro source has live passive loans.");
            if (_closed) return;
            if (!_retired) throw new InvalidOperationException("CURRENT Micro pins require exact native death before refund.");
            DropFailed();
        }

        /// <summary>
        /// Holds pinned copies of the source's directories and references so that bounded
        /// validation passes can prove neither the source nor the image has changed. Each pass
        /// costs one credit, and all passes are paid for in Capture.
        /// </summary>
        internal sealed class PassiveExportLease : IDisposable
        {
            NativeCurrentMicroSource _source; NativeCurrentMicroImage _image;
            NativeStorageBudget.GrowingReservation _storage; NativeStorageBudget _budget;
            /// <summary>
            /// _credits starts at the pass limit given to PreparePassiveExport and falls by one on
            /// each RequireCurrent.
            /// </summary>
            readonly long _end; int _credits;
            /// <summary>
            /// The two registration flags tell Dispose which loan counters to undo;
            /// PreparePassiveExport sets them after each counter changes.
            /// </summary>
            internal bool _sourceRegistered, _imageRegistered; bool _closed, _validating;
            NativeStorageBudget.GrowingReservation _sourceStorage, _imageStorage;
            NativeCurrentMicroValues _snapshot, _sourceReceipt, _imageReceipt;
            NativeMicroSourceDirectories _originals, _pins;
            VoxelChunk[] _members, _sourceMembers; Vector3d[] _positions, _sourcePositions;
            Voxel[][] _buffers, _sourceBuffers;
            Dictionary<int, MicroVoxels>[] _roots, _sourceRoots; bool[] _flags, _sourceFlags;
            /// <summary>
            /// Per-directory records indexed by directory ordinal 0 to 13: the List object, its
            /// private backing array, size and version at pin time.
            /// </summary>
            object[] _lists; Array[] _backings; int[] _sizes, _versions;
            /// <summary>
            /// _fields holds three list fields per directory in slots 0 to 41, then the
            /// environment's pool fields and the cache comparer field in slots 42 to 45. _nested
            /// records every row and key reference of snapshot and image in traversal order.
            /// </summary>
            FieldInfo[] _fields; object[] _nested;
            VoxelPlayEnvironment _environment; WorldDefinition _world;
            IxdeZaPackRuntimeBindings _bindings; FrozenContentRegistry _content;
            VoxelDefinition[] _definitionTable; int _definitionCount;
            /// <summary>
            /// Chunk pool, cache dictionary and pool load index read from the environment's private
            /// fields; each pass requires every member to be found in them.
            /// </summary>
            VoxelChunk[] _pool; Dictionary<long, CachedChunk> _cache; int _poolLoaded;
            readonly int _thread = Thread.CurrentThread.ManagedThreadId;
            internal PassiveExportLease(NativeCurrentMicroSource source, NativeCurrentMicroImage image,
                NativeStorageBudget.GrowingReservation payment, int credits)
            {
                _source = source; _image = image; _storage = payment; _budget = source._budget;
                // The lease deadline is the earlier of the source deadline and the image's
                // original deadline.
                _end = Math.Min(source._end, image.OriginalEnd); _credits = credits;
            }
            void ThreadOnly()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("CURRENT Micro passive scope belongs to its owner thread.");
            }
            static void Need(bool ok) { if (!ok) throw new InvalidOperationException("CURRENT Micro passive receipt/source/image changed."); }
            /// <summary>
            /// Deadline check via NativeMicroGraph.Tick; unlike the source's Passive, it does not
            /// check the environment.
            /// </summary>
            void Tick()
            {
                NativeMicroGraph.Tick(_end);
            }
            /// <summary>
            /// Records everything later passes compare against, charges for all passes up front,
            /// and ends with one complete validation.
            /// </summary>
            internal void Capture()
            {
                ThreadOnly(); Tick();
                // Refuses to run if this class declares more than 48 instance fields, if any field
                // metadata is not the runtime FieldInfo type, or if any field name is longer than
                // 64 characters. The metadata array is cleared afterwards.
                var wrapperFields = typeof(NativeCurrentMicroSource.PassiveExportLease).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                try
                {
                    if (wrapperFields.Length > 48) throw new NotSupportedException("CURRENT Micro passive wrapper quote exceeded.");
                    foreach (var field in wrapperFields)
                        if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64)
                            throw new NotSupportedException("CURRENT Micro passive metadata unsupported.");
                } finally { Array.Clear(wrapperFields, 0, wrapperFields.Length); }
                // References are copied from the source, not cloned, so RequireReceipts can later
                // compare them by identity.
                _environment = _source._environment; _world = _source._world; _bindings = _source._bindings; _content = _source._content;
                _definitionTable = _environment.voxelDefinitions; _definitionCount = _environment.voxelDefinitionsCount;
                _sourceStorage = _source._storage; _imageStorage = _image.PassiveStorage;
                _snapshot = _source._snapshot; _originals = _source._originals;
                _storage.Add(checked(2176L + 91L * _source._members.Length));
                // Receipts keep the array references of the snapshot and the image as they are
                // now; ReceiptSame later requires those exact arrays.
                _sourceReceipt = Receipt(_snapshot); _imageReceipt = Receipt(_image);
                _sourceMembers = _source._members; _sourcePositions = _source._positions; _sourceBuffers = _source._buffers;
                _sourceRoots = _source._roots; _sourceFlags = _source._flags;
                // Member arrays are cloned so the lease has its own record to compare with the
                // source's arrays.
                _members = (VoxelChunk[])_sourceMembers.Clone(); _positions = (Vector3d[])_sourcePositions.Clone();
                _buffers = (Voxel[][])_sourceBuffers.Clone(); _roots = (Dictionary<int, MicroVoxels>[])_sourceRoots.Clone();
                _flags = (bool[])_sourceFlags.Clone(); _pins = new NativeMicroSourceDirectories();
                _lists = new object[14]; _backings = new Array[14];
                _sizes = new int[14]; _versions = new int[14];
                // 46 slots: 14 directories times 3 list fields, plus 4 environment and cache
                // fields.
                _fields = new FieldInfo[46];
                _fields[42] = DirectoryField(typeof(VoxelPlayEnvironment), "chunksPool", typeof(VoxelChunk[]));
                _fields[43] = DirectoryField(typeof(VoxelPlayEnvironment), "cachedChunks", typeof(Dictionary<long, CachedChunk>));
                _fields[44] = DirectoryField(typeof(VoxelPlayEnvironment), "chunksPoolLoadIndex", typeof(int));
                _fields[45] = DirectoryField(typeof(Dictionary<long, CachedChunk>), "_comparer", typeof(IEqualityComparer<long>));
                _pool = (VoxelChunk[])_fields[42].GetValue(_environment);
                _cache = (Dictionary<long, CachedChunk>)_fields[43].GetValue(_environment);
                _poolLoaded = (int)_fields[44].GetValue(_environment);
                // The cache must be exactly the generic dictionary type, and its private comparer
                // field must be null.
                Need(_pool != null && _cache != null && _cache.GetType() == typeof(Dictionary<long, CachedChunk>)
                     && _fields[45].GetValue(_cache) == null);
                // Ordinals must match those used in RequireReceipts, since they select the
                // _fields, _lists, _backings, _sizes and _versions slots.
                Pin(_originals.Maps, _pins.Maps, 0); Pin(_originals.Entries, _pins.Entries, 1);
                Pin(_originals.Instances, _pins.Instances, 2); Pin(_originals.Prototypes, _pins.Prototypes, 3);
                Pin(_originals.Sides, _pins.Sides, 4); Pin(_originals.Lists, _pins.Lists, 5);
                Pin(_originals.Integers, _pins.Integers, 6); Pin(_originals.Words, _pins.Words, 7);
                Pin(_originals.Vertices, _pins.Vertices, 8); Pin(_originals.UVs, _pins.UVs, 9);
                Pin(_originals.Colors, _pins.Colors, 10); Pin(_originals.Bytes, _pins.Bytes, 11);
                Pin(_originals.Syncs, _pins.Syncs, 12); Pin(_originals.Definitions, _pins.Definitions, 13);
                // Counts the rows and keys of both snapshot and image, then records their
                // references in one shared sequence for later comparison.
                var nested = checked(NestedCount(_snapshot) + NestedCount(_image)); _storage.Add(checked(32L + 8L * nested));
                _nested = new object[nested]; var at = 0; Nested(_snapshot, ref at, true); Nested(_image, ref at, true);
                var frameBytes = checked(896L + 32L * _members.Length + NativeMicroGraph.BoxBytes(_pins));
                // Prepays one frame per credit plus one for this initial check; for example, 2
                // credits and 1 member give 3 * (928 + box bytes).
                _storage.Add(checked((_credits + 1L) * frameBytes)); RequireReceipts();
                NativeMicroValueCopy.RequireSame(_image, _snapshot, _end);
            }
            /// <summary>
            /// Resolves a field declared on exactly this type, with the exact expected type.
            /// Anything else, such as a renamed, retyped or inherited field, refuses the lease.
            /// </summary>
            static FieldInfo DirectoryField(Type type, string name, Type expected)
            {
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field == null || field.IsStatic || field.DeclaringType != type || field.FieldType != expected
                    || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo"
                    || field.Name.Length > 64)
                    throw new NotSupportedException("CURRENT Micro passive directory profile unsupported.");
                return field;
            }
            /// <summary>
            /// Records a directory's list object together with its private backing array, size and
            /// version, and copies its elements into a pinned list sized exactly to Count.
            /// </summary>
            void Pin<T>(List<T> source, List<T> target, int ordinal) where T : class
            {
                Tick(); Need(source.GetType() == typeof(List<T>));
                var offset = ordinal * 3;
                _fields[offset] = DirectoryField(typeof(List<T>), "_items", typeof(T[]));
                _fields[offset + 1] = DirectoryField(typeof(List<T>), "_size", typeof(int));
                _fields[offset + 2] = DirectoryField(typeof(List<T>), "_version", typeof(int));
                _lists[ordinal] = source; _backings[ordinal] = (Array)_fields[offset].GetValue(source);
                _sizes[ordinal] = (int)_fields[offset + 1].GetValue(source); _versions[ordinal] = (int)_fields[offset + 2].GetValue(source);
                // The reflected size must equal Count, and the backing array length must equal
                // Capacity.
                Need(_sizes[ordinal] == source.Count && _backings[ordinal] != null && source.Capacity == _backings[ordinal].Length);
                _storage.Add(checked(32L + 8L * source.Count)); target.Capacity = source.Count;
                for (var i = 0; i < source.Count; i++)
                {
                    Tick();
                    target.Add(source[i]);
                }
            }
            /// <summary>
            /// Proves a directory list is unchanged since pinning. Because the private version must
            /// also be equal, any mutation fails, even one that restores the same contents.
            /// </summary>
            void Directory<T>(List<T> actual, List<T> pinned, int ordinal) where T : class
            {
                Tick(); var offset = ordinal * 3;
                Need(ReferenceEquals(actual, _lists[ordinal]) && _fields[offset].GetValue(actual) == _backings[ordinal]
                     && (int)_fields[offset + 1].GetValue(actual) == _sizes[ordinal]
                     && (int)_fields[offset + 2].GetValue(actual) == _versions[ordinal]
                     && actual.Count == _sizes[ordinal] && actual.Capacity == _backings[ordinal].Length
                     && pinned.Count == _sizes[ordinal]);
                for (var i = 0; i < pinned.Count; i++)
                {
                    Tick();
                    Need(ReferenceEquals(actual[i], pinned[i]));
                }
            }
            /// <summary>
            /// Shallow receipt: it copies only the top-level array references and scalars, never
            /// the arrays themselves.
            /// </summary>
            static NativeCurrentMicroValues Receipt(NativeCurrentMicroValues s)
            {
                return new NativeCurrentMicroValues { Version = s.Version, SyncCount = s.SyncCount,
                    MemberRoots = s.MemberRoots, MemberFlags = s.MemberFlags, Maps = s.Maps, Entries = s.Entries,
                    Instances = s.Instances, Prototypes = s.Prototypes, Sides = s.Sides, Lists = s.Lists,
                    Integers = s.Integers, Words = s.Words, Vertices = s.Vertices, UVs = s.UVs, Colors = s.Colors,
                    Bytes = s.Bytes, DefinitionKeys = s.DefinitionKeys };
            }
            /// <summary>
            /// Compares by reference, so replacing any array in the snapshot or the image fails;
            /// the s != null test catches a snapshot that has been released.
            /// </summary>
            static void ReceiptSame(NativeCurrentMicroValues s, NativeCurrentMicroValues r)
            {
                Need(s != null && s.Version == r.Version && s.SyncCount == r.SyncCount && s.MemberRoots == r.MemberRoots
                     && s.MemberFlags == r.MemberFlags && s.Maps == r.Maps && s.Entries == r.Entries
                     && s.Instances == r.Instances && s.Prototypes == r.Prototypes && s.Sides == r.Sides
                     && s.Lists == r.Lists && s.Integers == r.Integers && s.Words == r.Words
                     && s.Vertices == r.Vertices && s.UVs == r.UVs && s.Colors == r.Colors
                     && s.Bytes == r.Bytes && s.DefinitionKeys == r.DefinitionKeys);
            }
            static int NestedCount(NativeCurrentMicroValues s)
            {
                return checked(s.Entries.Length + s.Sides.Length + s.Integers.Length + s.Words.Length
                    + s.Vertices.Length + s.UVs.Length + s.Colors.Length + s.Bytes.Length + s.DefinitionKeys.Length);
            }
            /// <summary>
            /// In capture mode it stores the reference; otherwise it requires the same object at
            /// the same position. The shared cursor ties both modes to one ordering.
            /// </summary>
            void NestedOne(object value, ref int at, bool capture)
            {
                Tick();
                if (capture) _nested[at] = value; else Need(ReferenceEquals(value, _nested[at]));
                at++;
            }
            /// <summary>
            /// The traversal order here defines the layout of _nested, so it must not change
            /// between capture and verification.
            /// </summary>
            void Nested(NativeCurrentMicroValues s, ref int at, bool capture)
            {
                foreach (var value in s.Entries) NestedOne(value, ref at, capture);
                foreach (var value in s.Sides) NestedOne(value, ref at, capture);
                foreach (var value in s.Integers) NestedOne(value, ref at, capture);
                foreach (var value in s.Words) NestedOne(value, ref at, capture);
                foreach (var value in s.Vertices) NestedOne(value, ref at, capture);
                foreach (var value in s.UVs) NestedOne(value, ref at, capture);
                foreach (var value in s.Colors) NestedOne(value, ref at, capture);
                foreach (var value in s.Bytes) NestedOne(value, ref at, capture);
                foreach (var value in s.DefinitionKeys) NestedOne(value, ref at, capture);
            }
            /// <summary>
            /// One full comparison of the lease against the live state: source and image identity,
            /// reservation ownership, receipts, nested references, all 14 directories, the pool and
            /// cache, each member, and each definition binding.
            /// </summary>
            void RequireReceipts()
            {
                // Source Passive also checks thread, world and environment; then each reservation
                // must still belong to the same budget.
                _source.Passive(); _image.Check(); _storage.RequireTransferOwner(_budget);
                Need(ReferenceEquals(_source._environment, _environment) && ReferenceEquals(_source._world, _world)
                     && ReferenceEquals(_source._bindings, _bindings) && ReferenceEquals(_source._content, _content)
                     && _environment.voxelDefinitions == _definitionTable
                     && _environment.voxelDefinitionsCount == _definitionCount);
                Need(ReferenceEquals(_source._budget, _budget) && ReferenceEquals(_image.Budget, _budget)
                     && ReferenceEquals(_source._storage, _sourceStorage)
                     && ReferenceEquals(_image.PassiveStorage, _imageStorage)
                     && ReferenceEquals(_source._snapshot, _snapshot) && ReferenceEquals(_source._originals, _originals));
                _sourceStorage.RequireTransferOwner(_budget); _imageStorage.RequireTransferOwner(_budget);
                Need(ReferenceEquals(_source._members, _sourceMembers) && ReferenceEquals(_source._positions, _sourcePositions)
                     && ReferenceEquals(_source._buffers, _sourceBuffers) && ReferenceEquals(_source._roots, _sourceRoots)
                     && ReferenceEquals(_source._flags, _sourceFlags) && _sourceMembers.Length == _members.Length
                     && _sourcePositions.Length == _members.Length && _sourceBuffers.Length == _members.Length
                     && _sourceRoots.Length == _members.Length && _sourceFlags.Length == _members.Length);
                ReceiptSame(_snapshot, _sourceReceipt); ReceiptSame(_image, _imageReceipt);
                // The cursor must end exactly at the recorded length, so both the contents and the
                // count of nested references are unchanged.
                var at = 0; Nested(_snapshot, ref at, false); Nested(_image, ref at, false);
                Need(at == _nested.Length);
                Directory(_originals.Maps, _pins.Maps, 0); Directory(_originals.Entries, _pins.Entries, 1);
                Directory(_originals.Instances, _pins.Instances, 2); Directory(_originals.Prototypes, _pins.Prototypes, 3);
                Directory(_originals.Sides, _pins.Sides, 4); Directory(_originals.Lists, _pins.Lists, 5);
                Directory(_originals.Integers, _pins.Integers, 6); Directory(_originals.Words, _pins.Words, 7);
                Directory(_originals.Vertices, _pins.Vertices, 8); Directory(_originals.UVs, _pins.UVs, 9);
                Directory(_originals.Colors, _pins.Colors, 10); Directory(_originals.Bytes, _pins.Bytes, 11);
                Directory(_originals.Syncs, _pins.Syncs, 12); Directory(_originals.Definitions, _pins.Definitions, 13);
                // The environment must still hold the same pool array, the same cache, the same
                // load index and a null comparer.
                Need(_fields[42].GetValue(_environment) == _pool && _fields[43].GetValue(_environment) == _cache
                     && (int)_fields[44].GetValue(_environment) == _poolLoaded
                     && _fields[45].GetValue(_cache) == null);
                for (var i = 0; i < _members.Length; i++)
                {
                    Tick(); var member = _members[i];
                    Need(ReferenceEquals(member, _sourceMembers[i]) && NativeTreeRingLayout.Same(_positions[i], _sourcePositions[i])
                         && ReferenceEquals(_buffers[i], _sourceBuffers[i]) && ReferenceEquals(_roots[i], _sourceRoots[i])
                         && _flags[i] == _sourceFlags[i] && member != null && ReferenceEquals(member.microVoxels, _roots[i])
                         && member.usesMicroVoxels == _flags[i]);
                    // Each member must sit at its own pool index below the load index, keep its
                    // position and buffer, and be the chunk cached under its position hash.
                    Need(member.poolIndex >= 0 && member.poolIndex < _poolLoaded
                         && member.poolIndex < _pool.Length && ReferenceEquals(_pool[member.poolIndex], member)
                         && NativeTreeRingLayout.Same(member.position, _positions[i]) && ReferenceEquals(member.voxels, _buffers[i])
                         && _buffers[i] != null && _buffers[i].Length == 4096
                         && _cache.TryGetValue(NativeTreeRingLayout.Hash(_positions[i]), out var cached)
                         && cached != null && ReferenceEquals(cached.chunk, member));
                    // The member root must still resolve to the same alias through the pinned Maps
                    // list, and its flag must match the snapshot.
                    Need(_snapshot.MemberRoots[i] == NativeMicroGraph.Find(_pins.Maps, _roots[i], _end) && _snapshot.MemberFlags[i] == _flags[i]);
                }
                // Each pinned definition must still occupy its own slot in the environment table,
                // with exactly one Voxel binding whose key ordinally equals the snapshot key.
                for (var i = 0; i < _pins.Definitions.Count; i++)
                {
                    Tick(); var definition = _pins.Definitions[i]; var environment = _source._environment;
                    Need(definition != null && definition.index > 2
                         && definition.index < environment.voxelDefinitionsCount
                         && definition.index < environment.voxelDefinitions.Length
                         && ReferenceEquals(environment.voxelDefinitions[definition.index], definition));
                    var links = 0;
                    foreach (var binding in _source._bindings.VoxelBindings)
                    {
                        Tick();
                        if (!ReferenceEquals(binding.Definition, definition)) continue;
                        var declaration = _source._content.GetDeclaration(binding.Content);
                        Need(declaration.Kind == ContentKind.Voxel && string.Equals(
                            declaration.Key.Value, _snapshot.DefinitionKeys[i], StringComparison.Ordinal));
                        links++;
                    }
                    Need(links == 1);
                }
            }
            /// <summary>
            /// Lets callers confirm that an open lease was made for the given environment, world,
            /// budget, bindings and content.
            /// </summary>
            internal void RequireParentContext(VoxelPlayEnvironment environment, WorldDefinition world,
                NativeStorageBudget budget, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content)
            {
                ThreadOnly();
                Need(!_closed && ReferenceEquals(_environment, environment) && ReferenceEquals(_world, world)
                     && ReferenceEquals(_budget, budget) && ReferenceEquals(_bindings, bindings)
                     && ReferenceEquals(_content, content));
            }
            /// <summary>
            /// Succeeds only while RequireCurrent is in progress with these exact pins and snapshot
            /// objects, as NativeMicroGraph.RequirePrepaid passes them.
            /// </summary>
            internal void RequirePass(NativeMicroSourceDirectories pins, NativeCurrentMicroValues snapshot)
            {
                ThreadOnly();
                Need(!_closed && _validating && ReferenceEquals(pins, _pins) && ReferenceEquals(snapshot, _snapshot));
            }
            /// <summary>
            /// Checks that at least minimum credits remain, without consuming any.
            /// </summary>
            internal void RequireCredits(int minimum)
            {
                ThreadOnly();
                if (_closed || minimum < 0 || _credits < minimum)
                    throw new InvalidOperationException("CURRENT family passive validation credit unavailable.");
            }
            /// <summary>
            /// Runs one prepaid validation pass. A credit is spent before validating, so a failed
            /// pass still uses it up, and once the credits are exhausted further calls throw.
            /// </summary>
            internal void RequireCurrent()
            {
                ThreadOnly();
                if (_closed) throw new InvalidOperationException("CURRENT Micro passive lease closed.");
                if (_credits <= 0) throw new InvalidOperationException("CURRENT Micro passive validation credit exhausted.");
                // _validating is set only for the duration of the pass, so RequirePass fails
                // outside this window.
                _credits--; _validating = true;
                try
                {
                    Tick();
                    // Live state is checked first, then the pinned graph against the snapshot,
                    // then the image against the snapshot.
                    RequireReceipts(); NativeMicroGraph.RequirePrepaid(_pins, _snapshot, _end, this);
                    NativeMicroValueCopy.RequireSame(_image, _snapshot, _end);
                }
                finally { _validating = false; }
            }
            /// <summary>
            /// Releases everything once. It also returns the image and source loans only if they
            /// were registered, which lets the source be disposed or retired.
            /// </summary>
            public void Dispose()
            {
                ThreadOnly(); if (_closed) return; _credits = 0; _validating = false;
                var source = _source; var image = _image;
                _pool = null; _cache = null; _environment = null;
                _world = null; _bindings = null; _content = null;
                _definitionTable = null; _snapshot = null; _sourceReceipt = null; _imageReceipt = null;
                _originals = null; _sourceStorage = null; _imageStorage = null; _pins?.Clear(); _pins = null;
                if (_members != null) Array.Clear(_members, 0, _members.Length); _members = null; _positions = null;
                if (_buffers != null) Array.Clear(_buffers, 0, _buffers.Length); _buffers = null;
                if (_roots != null) Array.Clear(_roots, 0, _roots.Length); _roots = null; _flags = null;
                _sourceMembers = null; _sourcePositions = null; _sourceBuffers = null; _sourceRoots = null; _sourceFlags = null;
                if (_lists != null) Array.Clear(_lists, 0, _lists.Length); _lists = null;
                if (_backings != null) Array.Clear(_backings, 0, _backings.Length); _backings = null;
                _sizes = null; _versions = null;
                if (_fields != null) Array.Clear(_fields, 0, _fields.Length); _fields = null;
                if (_nested != null) Array.Clear(_nested, 0, _nested.Length); _nested = null;
                if (_imageRegistered) { image.ReturnPassiveLoan(); _imageRegistered = false; }
                if (_sourceRegistered)
                {
                    source.ThreadOnly();
                    // A non-positive count here means the source's loan count no longer matches
                    // this lease's registration.
                    if (source._passiveLoans <= 0) throw new InvalidOperationException("CURRENT Micro passive source loan ownership changed.");
                    source._passiveLoans--; _sourceRegistered = false;
                }
                _source = null; _image = null; source = null; image = null;
                _budget = null;
                // Disposing the reservation last returns the prepaid pass frames and pinned copies
                // to the budget.
                if (_storage != null) { _storage.Dispose(); _storage = null; }
                _closed = true;
            }
        }
    }
}
