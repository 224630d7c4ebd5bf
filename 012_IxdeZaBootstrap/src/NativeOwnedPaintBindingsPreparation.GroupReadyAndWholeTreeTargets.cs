/*
 * Stages and re-verifies the in-memory write targets that vegetation installation checks against a
 * disabled Voxel Play environment child, for both the READY write profile and the whole-TREE
 * profile. Each Prepare method records the identity of every input envelope array and builds a
 * scratch envelope, holding a budget reservation in _seedCaptureFailure while it allocates. The
 * matching Require method re-checks those identities and shapes and the frozen binding keys and
 * owned definitions. It rebuilds the staged initial cells and metadata, re-runs the projection
 * into scratch, compares the result with the captured projection, checks the dispatch state and
 * then sets Stage to 1. Each Clear method throws unless every definition slot was nulled first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap;

internal sealed partial class NativeOwnedPaintBindingsPreparation
{
    private sealed partial class DeferredVegetationInstallation
    {
        /// <summary>
        /// Owner and image are assigned only in the constructor; the child, world and terrain are
        /// copied from the owner so later checks compare against the same objects the owner holds.
        /// </summary>
        private NativeOwnedPaintBindingsPreparation _owner;
        private NativeDeferredVegetationImage _image;
        private readonly VoxelPlay.VoxelPlayEnvironment _child;
        private readonly VoxelPlay.WorldDefinition _world;
        private readonly VoxelPlay.TerrainDefaultGenerator _terrain;
        private NativeDeferredGraph _old;
        private object[] _objects;
        private object[] _stagedRoots;
        private VoxelPlay.VoxelDefinition[] _definitions;
        /// <summary>
        /// Disposable held for the owner through Retain; this class stores it and never replaces it
        /// itself.
        /// </summary>
        private IDisposable _ticket;
        private IDisposable _codecLoan;
        private bool _loan;
        private bool _published;

        /// <summary>
        /// Captures the owner's child, world and terrain at construction, so a later change to the
        /// owner's fields does not redirect this installation.
        /// </summary>
        internal DeferredVegetationInstallation(
            NativeOwnedPaintBindingsPreparation owner,
            NativeDeferredVegetationImage image)
        {
            _owner = owner; _image = image;
            _child = owner._child; _world = owner._world; _terrain = owner._terrain;
        }
        internal void Retain(IDisposable ticket) { _ticket = ticket; }
        /// <summary>
        /// Gate run before each loop step: the image, owner expiry and context must still hold, and
        /// the global Voxel Play instance must be exactly this child, initialized, with its terrain
        /// generator initialized, the component disabled and pending tasks turned off.
        /// </summary>
        private void Passive()
        {
            _image.Check(false); _owner.CheckExpiry(); _owner.RequireContext();
            NativeDeferredLayout.Need(ReferenceEquals(VoxelPlayEnvironment.instance, _child) &&
                _child.initialized && _terrain.isInitialized && !_child.enabled &&
                !_child.executePendingTasks, "target is not the disabled genuine singleton child");
        }
        /// <summary>
        /// Resolves a chunk alias through the owner's tree ring installation instead of keeping
        /// chunk references here.
        /// </summary>
        private VoxelChunk Chunk(int alias) { return _owner._treeRingInstallation.ResolveDeferredChunk(alias); }
        /// <summary>
        /// For each staged definition, the key at the same position in the image graph must still
        /// resolve through the codec to that same object. It must be owned by this world, have an
        /// index above 2 and no larger than ushort.MaxValue, lie inside both the child's definition
        /// count and its array length, and occupy that slot. Keys must have at least as many
        /// entries as _definitions.
        /// </summary>
        private void RequireDefinitions()
        {
            for (int i = 0; i < _definitions.Length; ++i)
            {
                Passive();
                var def = _owner._codec.RequirePaintBinding(ContentKey.Parse(_image.Graph.Keys[i]));
                NativeDeferredLayout.Need(def != null && ReferenceEquals(def, _definitions[i]) &&
                    VoxelPlay4RuntimeWorldOwnership.Owns(_world, def) && def.index > 2 &&
                    def.index <= ushort.MaxValue && def.index < _child.voxelDefinitionsCount &&
                    def.index < _child.voxelDefinitions.Length &&
                    ReferenceEquals(_child.voxelDefinitions[def.index], def),
                    "stable key has no exact genuine owned native index");
            }
        }
    }

    private sealed partial class CurrentChunkDataGroupInstallation
    {
        /// <summary>
        /// Overlays an int and a float at offset 0, so Bits reads the exact bit pattern of Value
        /// without conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct NativeSampleBits
        {
            [FieldOffset(0)] internal int Bits; [FieldOffset(0)] internal float Value;
        }
        /// <summary>
        /// Returns without a target when the ring carries no READY envelope. It refuses to start if
        /// seed capture, derived facts, growth or orientation headers or plant rows are already in
        /// use, so this profile is never mixed with those.
        /// </summary>
        private void PrepareReadyWrite()
        {
            NativeReadyWriteEnvelope input = _image.Ring.ReadyWrite; if (input == null) return;
            NativeReadyWriteEnvelope.RequireShape(input, _image.Ring.Chunks == null ? 0 : _image.Ring.Chunks.Length);
            NativeReadyWriteEnvelope.Need(_seedCaptureFailure == null && _derivedFacts == null &&
                !_growthHeader.Enabled && !_orientationHeader.Enabled && _image.Ring.PlantRows == null,
                "target profile mixing");
            // Reserves 8192 bytes of authority-proof budget for the allocations below; if anything
            // throws before the target is built, the reservation stays held in
            // _seedCaptureFailure.
            _seedCaptureFailure = _owner._budget.ReserveAuthorityProof(8192L);
            NativeReadyLayout.Qualify(true); QualifyOrientationTarget();
            // Gates the size of ReadyTarget by reflection: the payload starts at 16, adds 4 per
            // int field and 8 per reference field, and any other value type is refused. With 12
            // reference fields this gives 16 + 12 × 8 = 112, exactly the limit; a 13th field fails
            // the count check.
            FieldInfo[] fields = typeof(ReadyTarget).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); int payload = 16;
            foreach (FieldInfo f in fields)
            {
                if (f.FieldType.IsValueType && f.FieldType != typeof(int))
                    throw new NotSupportedException("READY target unpriced inline field.");
                payload += f.FieldType == typeof(int) ? 4 : 8;
            }
            if (payload > 112 || fields.Length != 12)
                throw new NotSupportedException("READY target holder field count changed.");
            // Only the local FieldInfo array is cleared; ReadyTarget itself is untouched.
            global::System.Array.Clear(fields, 0, fields.Length);
            // The *Identity fields keep the original array references so RequireReadyShape can
            // detect a replaced array. Rows is shallow-cloned to compare later, while Cells and
            // Metadata are fresh buffers sized like the input. For L = 200 that is 400 cells and
            // min(256, 400) = 256 metadata slots; the checked multiplication throws on overflow
            // instead of wrapping.
            _readyWrite = new ReadyTarget
            {
                Input = input, SkipIdentity = input.Skip,
                RowsIdentity = input.Rows, CellsIdentity = input.Cells,
                MetadataIdentity = input.Metadata, BindingsIdentity = input.Bindings,
                KeysIdentity = input.Keys,
                Definitions = new VoxelDefinition[input.Header.K],
                Aliases = _owner._treeRingInstallation.ReadyAliases,
                Scratch = new NativeReadyWriteEnvelope {
                    Header = input.Header, Skip = input.Skip,
                    Rows = (NativeDeferredWriteRow[])input.Rows.Clone(),
                    Cells = new NativeReadyCell[checked(2 * input.Header.L)],
                    Metadata = new NativeReadyMetadata[Math.Min(256, checked(2 * input.Header.L))],
                    Bindings = input.Bindings, Keys = input.Keys }
            };
            // Releases the budget reservation once the target is fully built.
            _seedCaptureFailure.Dispose(); _seedCaptureFailure = null;
        }
        /// <summary>
        /// Without a target, the ring must still have no READY envelope. With one, the ring must
        /// still hold the very same envelope and arrays, with version 1 and lengths tied to the
        /// header: H skips, L rows, 2L cells, min(256, 2L) metadata and K keys and bindings, with A
        /// and U inside their buffers.
        /// </summary>
        private void RequireReadyShape()
        {
            ReadyTarget t = _readyWrite;
            if (t == null) { NativeReadyWriteEnvelope.Need(_image.Ring.ReadyWrite == null, "new target READY profile"); return; }
            NativeReadyWriteEnvelope input = t.Input;
            NativeReadyWriteEnvelope.RequireShape(input, _image.Ring.Chunks == null ? 0 : _image.Ring.Chunks.Length);
            NativeReadyWriteEnvelope.Need(ReferenceEquals(_image.Ring.ReadyWrite, input) &&
                input.Header.Same(t.Scratch.Header) && ReferenceEquals(input.Skip, t.SkipIdentity) &&
                ReferenceEquals(input.Rows, t.RowsIdentity) && ReferenceEquals(input.Cells, t.CellsIdentity) &&
                ReferenceEquals(input.Metadata, t.MetadataIdentity) && ReferenceEquals(input.Bindings, t.BindingsIdentity) &&
                ReferenceEquals(input.Keys, t.KeysIdentity), "target top identity/header changed");
            NativeReadyWriteEnvelope.Need(input.Header.Version == 1 &&
                input.Header.H == input.Skip.Length && input.Header.L == input.Rows.Length &&
                input.Header.A >= 0 && input.Header.A <= input.Cells.Length && input.Cells.Length == checked(2 * input.Header.L) &&
                input.Header.U >= 0 && input.Header.U <= input.Metadata.Length && input.Metadata.Length == Math.Min(256, checked(2 * input.Header.L)) &&
                input.Header.K == input.Keys.Length && input.Bindings.Length == input.Keys.Length, "target envelope shape changed");
            // Each selected row must still equal its copy taken at preparation time.
            for (int i = 0; i < input.Rows.Length; ++i) { Passive(); NativeReadyWriteEnvelope.Need(input.Rows[i].Same(t.Scratch.Rows[i]), "target selected row changed"); }
        }
        /// <summary>
        /// Linear search of the CURRENT members by alias; an alias reached by READY that was never
        /// staged is an error, never a skip.
        /// </summary>
        private int ReadyMember(int alias)
        {
            for (int i = 0; i < _members.Length; ++i) { Passive(); if (_members[i].Alias == alias) return i; }
            throw new InvalidOperationException("READY reached physical member missing from staged CURRENT union.");
        }
        /// <summary>
        /// Order matters: the shape is checked first, then definitions are resolved so key lookups
        /// for cells use the current objects, then the projection runs and its results are
        /// compared, and dispatch is checked last before Stage is set.
        /// </summary>
        private void RequireReadyWrite()
        {
            RequireReadyShape();
            ReadyTarget t = _readyWrite; if (t == null) return;
            NativeReadyWriteEnvelope input = t.Input; NativeReadyWriteEnvelope p = t.Scratch;
            for (int i = 0; i < input.Header.K; ++i)
            {
                // Binding i must still be the i-th frozen voxel binding with the same declared
                // key, and its definition must be owned, indexed inside the child's count, seated
                // in that slot and match the captured facts.
                Passive(); NativeReadyWriteEnvelope.Need(i < _owner._bindings.VoxelBindings.Count &&
                    _owner._content.GetDeclaration(_owner._bindings.VoxelBindings[i].Content).Key.Value == input.Keys[i], "target ordered frozen binding key changed");
                var def = _owner._codec.RequirePaintBinding(ContentKey.Parse(input.Keys[i])); NativeReadyWriteEnvelope.Need(def != null &&
                    VoxelPlay4RuntimeWorldOwnership.Owns(_world, def) && def.index < _child.voxelDefinitionsCount &&
                    ReferenceEquals(_child.voxelDefinitions[def.index], def) && NativeReadyWriteEnvelope.SameFacts(
                    NativeReadyWriteEnvelope.Facts(def), input.Bindings[i].Facts, false), "target owned definition fields differ");
                // Stage is 0 only on the first pass; on later passes the resolved definition must
                // be the same object recorded before, then the slot is refreshed.
                if (t.Stage != 0) NativeReadyWriteEnvelope.Need(ReferenceEquals(t.Definitions[i], def), "target definition identity changed"); t.Definitions[i] = def;
            }
            for (int i = 0; i < input.Header.A; ++i) {
                // Each cell must point at a staged member and an index below Limit. The prepared
                // voxel there must decode to the recorded initial key and match the recorded raw
                // fields. The scratch cell then starts with Projected equal to Initial, so the
                // projection has a clean base.
                Passive(); var cell = input.Cells[i]; int member = ReadyMember(cell.Alias);
                NativeReadyWriteEnvelope.Need(cell.Index >= 0 && cell.Index < Limit, "target cell index changed");
                Voxel raw = _members[member].Prepared.Voxels[cell.Index]; NativeReadyWriteEnvelope.Need(p.Key(raw.typeIndex, t.Definitions, null) == cell.InitialKey && RawReady(raw, cell.Initial), "target staged initial raw/key differs");
                p.Cells[i] = new NativeReadyCell { Alias = cell.Alias, Index = cell.Index, Initial = raw, Projected = raw, InitialKey = cell.InitialKey, ProjectedKey = cell.InitialKey };
            }
            // Staged metadata must match the recorded initial flags, and the member must have no
            // micro voxels in either its metadata or its prepared chunk; scratch metadata likewise
            // starts projected as initial.
            for (int i = 0; i < input.Header.U; ++i) { Passive(); var meta = input.Metadata[i]; TargetMember m = _members[ReadyMember(meta.Alias)]; var expected = meta.Initial; var physical = m.Metadata;
                NativeReadyWriteEnvelope.Need(expected.Alias == meta.Alias && expected.Modified == physical.Modified && expected.AllowTrees == physical.Trees && expected.Above == physical.Above && expected.Rebuild == physical.Light && !physical.Micro && m.Prepared.MicroVoxels == null, "target staged initial metadata differs");
                p.Metadata[i] = new NativeReadyMetadata { Alias = meta.Alias, Initial = expected, Projected = expected }; }
            // The child's lookup table is read by reflection and passed on only when it covers
            // every definition and its version equals the definitions version; otherwise null is
            // passed.
            byte[] lookup = (byte[])NativeReadyLayout.Lookup.GetValue(_child);
            int lookupVersion = NativeReadyLayout.Int(NativeReadyLayout.LookupVersion, _child);
            int definitionsVersion = NativeReadyLayout.Int(NativeReadyLayout.DefinitionsVersion, _child);
            if (lookup == null || lookup.Length < _child.voxelDefinitionsCount || lookupVersion != definitionsVersion)
                lookup = null;
            // Projects the whole scratch list at once; the results below must then equal what the
            // input envelope recorded, cell by cell and metadata by metadata.
            NativeReadyProjectionWork.Project(p, _child, t.Aliases, t.Definitions, _image.Ring.Models, lookup, null, false);
            for (int i = 0; i < input.Header.A; ++i) { Passive(); var a = p.Cells[i]; var b = input.Cells[i]; NativeReadyWriteEnvelope.Need(a.ProjectedKey == b.ProjectedKey && RawReady(a.Projected, b.Projected), "target whole-list projection differs"); }
            for (int i = 0; i < input.Header.U; ++i) { Passive(); NativeReadyWriteEnvelope.Need(NativeReadyWriteEnvelope.SameMeta(p.Metadata[i].Projected, input.Metadata[i].Projected), "target projected metadata differs"); }
            RequireReadyDispatch(); t.Stage = 1;
        }
        /// <summary>
        /// Compares everything but typeIndex; the voxel type is checked separately through its key.
        /// </summary>
        private static bool RawReady(Voxel a, Voxel b) { return a.opaque == b.opaque && a.light == b.light && a.torchLight == b.torchLight && a.red == b.red && a.green == b.green && a.blue == b.blue && a.GetFlags() == b.GetFlags(); }
        /// <summary>
        /// The child's chunk cache is read by reflection and must be a plain Dictionary&lt;long,
        /// CachedChunk&gt; with the comparer field read as null. Each skip entry is then replayed
        /// against it: outcome 0 is ignored, and outcome 1 requires the hash to be absent.
        /// </summary>
        private void RequireReadyDispatch()
        {
            ReadyTarget t = _readyWrite; NativeReadyWriteEnvelope input = t.Input;
            var cache = (Dictionary<long, CachedChunk>)NativeReadyLayout.Cache.GetValue(_child);
            NativeReadyWriteEnvelope.Need(cache != null && cache.GetType() == typeof(Dictionary<long,CachedChunk>) && NativeReadyLayout.CacheComparer.GetValue(cache) == null, "target cache profile changed");
            for (int i = 0; i < input.Header.H; ++i)
            {
                Passive(); var skip = input.Skip[i]; if (skip.Outcome == 0) continue;
                if (skip.Outcome == 1) { NativeReadyWriteEnvelope.Need(!cache.ContainsKey(skip.Hash), "target missing cache entry occupied"); continue; }
                // Any other outcome needs a live cached chunk, rejecting a null reference as well
                // as an object that compares equal to null, and the same object as the alias entry
                // at skip.Alias.
                CachedChunk cached; NativeReadyWriteEnvelope.Need(cache.TryGetValue(skip.Hash, out cached) && cached != null && cached.chunk != null && cached.chunk.Equals(null) == false && skip.Alias >= 0 && skip.Alias < t.Aliases.Length && ReferenceEquals(t.Aliases[skip.Alias], cached.chunk), "target dispatch physical alias changed");
                // Outcome 5 means a skipped chunk that must still be unpopulated and must not be a
                // CURRENT member.
                if (skip.Outcome == 5) { NativeReadyWriteEnvelope.Need(!cached.chunk.isPopulated, "target skipped unpopulated chunk populated"); foreach (TargetMember m in _members) NativeReadyWriteEnvelope.Need(m.Alias != skip.Alias, "manifest-only skipped alias became CURRENT"); continue; }
                // Any remaining outcome must be 6, on the last entry and for the selected alias,
                // which must be a staged member; once published, that chunk must be populated.
                NativeReadyWriteEnvelope.Need(skip.Outcome == 6 && i + 1 == input.Header.H && skip.Alias == input.Header.SelectedAlias, "target selected branch changed"); ReadyMember(skip.Alias); if (_published) NativeReadyWriteEnvelope.Need(cached.chunk.isPopulated, "target selected CURRENT missing");
            }
        }
        /// <summary>
        /// Both profiles are checked in turn when present. Each must belong to this image's ring
        /// and pass its shape, dispatch and graph proof; without a READY target the ring must carry
        /// no READY envelope.
        /// </summary>
        internal void RequireReadyGraph(NativeDeferredGraph graph, NativeTreeRingImage ring)
        {
            if (_wholeTree != null) { NativeWholeTreeEnvelope.Need(ReferenceEquals(ring, _image.Ring), "foreign wholeTREE write graph"); RequireWholeTreeShape(); RequireWholeTreeDispatch(); NativeWholeTreeGraphProof.Require(graph); }
            if (_readyWrite == null) { NativeReadyWriteEnvelope.Need(ring.ReadyWrite == null, "foreign READY graph profile"); return; }
            NativeReadyWriteEnvelope.Need(ReferenceEquals(ring, _image.Ring), "target graph foreign Ring"); RequireReadyShape(); RequireReadyDispatch(); NativeReadyGraphProof.Require(_readyWrite.Input, graph, _image.Ring.Models);
        }
        /// <summary>
        /// Refund path: every definition slot must already be null, otherwise it throws before
        /// anything is cleared.
        /// </summary>
        private void ClearReadyWrite()
        {
            if (_readyWrite == null) return;
            if (_readyWrite.Definitions != null) foreach (var definition in _readyWrite.Definitions) NativeReadyWriteEnvelope.Need(definition == null, "target owned READY definition remains natively live at refund");
            _readyWrite.Clear(); _readyWrite = null;
        }
        /// <summary>
        /// Byte estimate for a whole-TREE target, sized like the scratch buffers built in
        /// PrepareWholeTree. For K = 4 and B = 10: 2240 + 128 + 320 + 48 × 21 + 24 × 21 + 32 + 2048
        /// = 6280. It returns 0 when the ring has no whole-TREE envelope, and checked arithmetic
        /// throws on overflow.
        /// </summary>
        internal static long WholeTreeTargetBytes(NativeTreeRingImage ring)
        {
            var w = ring.WholeTree; if (w == null) return 0L;
            NativeWholeTreeEnvelope.RequireShape(w, ring.Chunks == null ? 0 : ring.Chunks.Length);
            return checked(2240L + 32L * w.Header.K + 32L * w.Header.B +
                48L * (1L + 2L * w.Header.B) + 24L * Math.Min(256L, 1L + 2L * w.Header.B) +
                8L * w.Header.K + 2048L);
        }
        /// <summary>
        /// Refuses to start when a READY target, derived facts, a seed owner or a seed reservation
        /// is already present, or growth, orientation or plant rows are in use.
        /// </summary>
        private void PrepareWholeTree()
        {
            NativeWholeTreeEnvelope input = _image.Ring.WholeTree; if (input == null) return;
            NativeWholeTreeEnvelope.RequireShape(input, _image.Ring.Chunks.Length);
            NativeWholeTreeEnvelope.Need(_readyWrite == null && _derivedFacts == null && _derivedSeedOwner == null &&
                _seedCaptureFailure == null && !_growthHeader.Enabled && !_orientationHeader.Enabled && _image.Ring.PlantRows == null, "mixed target profile");
            // Reserves 12288 bytes while the target is allocated, released at the end of the build
            // just as in the READY path.
            _seedCaptureFailure = _owner._budget.ReserveAuthorityProof(12288L);
            NativeWholeTreeLayout.Qualify(true); QualifyOrientationTarget();
            NativeWholeTreeLayout.Check(typeof(WholeTreeTarget), 13, 112);
            // Reads, Bindings and Cache are shallow-cloned for later comparison. Cells and
            // Metadata get 1 + 2B and min(256, 1 + 2B) slots, so B = 10 gives 21 of each.
            _wholeTree = new WholeTreeTarget {
                Input = input, SkipIdentity = input.Skip, ReadIdentity = input.Reads, CellsIdentity = input.Cells,
                MetadataIdentity = input.Metadata, BindingsIdentity = input.Bindings, KeysIdentity = input.Keys, CacheIdentity = input.Cache,
                Definitions = new VoxelDefinition[input.Header.K], Aliases = _owner._treeRingInstallation.ReadyAliases,
                Scratch = new NativeWholeTreeEnvelope { Header=input.Header, Skip=input.Skip, Reads=(NativeWholeTreeRead[])input.Reads.Clone(), Cells=new NativeReadyCell[checked(1 + 2 * input.Header.B)], Metadata=new NativeReadyMetadata[Math.Min(256, checked(1 + 2 * input.Header.B))], Bindings=(NativeReadyBinding[])input.Bindings.Clone(), Keys=input.Keys, Cache=(NativeWholeTreeCache[])input.Cache.Clone() }
            };
            _seedCaptureFailure.Dispose(); _seedCaptureFailure = null;
            // When the envelope used randomness, a seed owner is captured from the child. On
            // capture failure its cleanup owner is kept in _seedCaptureFailure before rethrowing,
            // and the captured context hash must equal the recorded one under ordinal comparison.
            if (input.Header.RandomUsed) {
                try { _derivedSeedOwner = NativeRootSeedInputs.CaptureOwned(_child, input.Header.Seed, _owner._budget); }
                catch (NativeRootSeedInputs.OwnedCaptureFailure failure) { _seedCaptureFailure = failure.CleanupOwner; throw; }
                NativeWholeTreeEnvelope.Need(string.Equals(_derivedSeedOwner.ContextHash, input.Header.SeedContextHash, StringComparison.Ordinal), "complete child seed context differs");
            }
        }
        /// <summary>
        /// Same identity check as the READY shape, plus the cache array. Every bit read, every
        /// binding (whose key must equal its position i) and exactly 128 cache receipts must equal
        /// their preparation-time clones.
        /// </summary>
        private void RequireWholeTreeShape()
        {
            WholeTreeTarget t = _wholeTree;
            if (t == null) { NativeWholeTreeEnvelope.Need(_image.Ring.WholeTree == null, "foreign target profile"); return; }
            NativeWholeTreeEnvelope input = t.Input;
            NativeWholeTreeEnvelope.RequireShape(input, _image.Ring.Chunks.Length);
            NativeWholeTreeEnvelope.Need(ReferenceEquals(_image.Ring.WholeTree, input) && input.Header.Same(t.Scratch.Header) &&
                ReferenceEquals(input.Skip, t.SkipIdentity) && ReferenceEquals(input.Reads, t.ReadIdentity) &&
                ReferenceEquals(input.Cells, t.CellsIdentity) && ReferenceEquals(input.Metadata, t.MetadataIdentity) &&
                ReferenceEquals(input.Bindings, t.BindingsIdentity) && ReferenceEquals(input.Keys, t.KeysIdentity) &&
                ReferenceEquals(input.Cache, t.CacheIdentity), "target top identity/header changed");
            for (int i = 0; i < input.Header.B; ++i) { Passive(); NativeWholeTreeEnvelope.Need(input.Reads[i].Same(t.Scratch.Reads[i]), "captured bit receipt changed"); }
            for (int i = 0; i < input.Header.K; ++i) {
                Passive(); NativeReadyBinding read = input.Bindings[i], empty = t.Scratch.Bindings[i];
                NativeWholeTreeEnvelope.Need(read.Key == i && empty.Key == i && read.CachedLight == empty.CachedLight && NativeReadyWriteEnvelope.SameFacts(read.Facts, empty.Facts, true), "captured source binding fields changed"); }
            for (int i = 0; i < 128; ++i) { Passive(); NativeWholeTreeEnvelope.Need(input.Cache[i].Same(t.Scratch.Cache[i]), "captured cache receipt changed"); }
        }
        private int WholeTreeMember(int alias)
        {
            for (int i = 0; i < _members.Length; ++i) { Passive(); if (_members[i].Alias == alias) return i; }
            throw new InvalidOperationException("TREE reached alias missing from CURRENT union.");
        }
        /// <summary>
        /// A seed owner must exist exactly when the header says randomness was used. Its bound
        /// sample at RandomIndex is compared by raw float bits, so 0 and -0 or differing NaN
        /// payloads count as different.
        /// </summary>
        private void RequireWholeTree()
        {
            RequireWholeTreeShape();
            WholeTreeTarget t = _wholeTree; if (t == null) return;
            NativeWholeTreeEnvelope input = t.Input; NativeWholeTreeEnvelope p = t.Scratch;
            NativeWholeTreeEnvelope.Need(input.Header.RandomUsed == (_derivedSeedOwner != null), "target random profile mismatch");
            if (_derivedSeedOwner != null) { _derivedSeedOwner.RequireBoundOwner(_child, input.Header.Seed); NativeWholeTreeEnvelope.Need(string.Equals(_derivedSeedOwner.ContextHash, input.Header.SeedContextHash, StringComparison.Ordinal) && BitConverter.SingleToInt32Bits(_derivedSeedOwner.ReadBoundSample(input.Header.RandomIndex)) == input.Header.RandomBits, "target seed sample/context changed"); }
            for (int i = 0; i < input.Header.K; ++i) {
                Passive(); NativeWholeTreeEnvelope.Need(i < _owner._bindings.VoxelBindings.Count && _owner._content.GetDeclaration(_owner._bindings.VoxelBindings[i].Content).Key.Value == input.Keys[i], "target ordered frozen key changed");
                // Unlike the READY path, this also requires the definition index to be above 2.
                var def = _owner._codec.RequirePaintBinding(ContentKey.Parse(input.Keys[i])); NativeWholeTreeEnvelope.Need(def != null && VoxelPlay4RuntimeWorldOwnership.Owns(_world, def) && def.index > 2 && def.index < _child.voxelDefinitionsCount && ReferenceEquals(_child.voxelDefinitions[def.index], def) && NativeReadyWriteEnvelope.SameFacts(NativeReadyWriteEnvelope.Facts(def), input.Bindings[i].Facts, false), "target owned definition fields changed");
                if (t.Stage != 0) NativeWholeTreeEnvelope.Need(ReferenceEquals(t.Definitions[i], def), "target owned definition identity changed"); t.Definitions[i] = def;
            }
            NativeTreeDefaultValue expectedDefault = _image.Ring.Models.DefaultBinding;
            // The child's default voxel must be the very definition the authenticated default key
            // resolves to, with version 1.
            NativeWholeTreeEnvelope.Need(expectedDefault != null && expectedDefault.Version == 1 && ReferenceEquals(_child.defaultVoxel, _owner._codec.RequirePaintBinding(expectedDefault.Key)), "target authenticated default key/pointer changed");
            // Cell keys here are resolved with the ring models as well, and raw voxels are
            // compared together with their keys.
            for (int i = 0; i < input.Header.A; ++i) { Passive(); var cell = input.Cells[i]; Voxel raw = _members[WholeTreeMember(cell.Alias)].Prepared.Voxels[cell.Index];
                NativeWholeTreeEnvelope.Need(input.Key(raw.typeIndex, t.Definitions, _image.Ring.Models) == cell.InitialKey && NativeWholeTreeEnvelope.RawKeySame(raw, cell.Initial, cell.InitialKey, cell.InitialKey), "target staged initial raw/key differs");
                p.Cells[i] = new NativeReadyCell { Alias = cell.Alias, Index = cell.Index, Initial = raw, Projected = raw, InitialKey = cell.InitialKey, ProjectedKey = cell.InitialKey }; }
            for (int i = 0; i < input.Header.U; ++i) { Passive(); var meta = input.Metadata[i]; TargetMember m = _members[WholeTreeMember(meta.Alias)]; var exp = meta.Initial; var raw = m.Metadata;
                NativeWholeTreeEnvelope.Need(exp.Alias == meta.Alias && exp.Modified == raw.Modified && exp.AllowTrees == raw.Trees && exp.Above == raw.Above && exp.Rebuild == raw.Light && !raw.Micro && m.Prepared.MicroVoxels == null, "target staged metadata differs");
                p.Metadata[i] = new NativeReadyMetadata { Alias = meta.Alias, Initial = exp, Projected = exp }; }
            // The lookup table is passed as read, without the length and version gate of the READY
            // path.
            byte[] lookup = (byte[])NativeWholeTreeLayout.Lookup.GetValue(_child);
            NativeWholeTreeWork.Project(p, _child, t.Aliases, t.Definitions, _image.Ring.Models, lookup, null, false);
            for (int i = 0; i < input.Header.A; ++i) { Passive(); var a = p.Cells[i]; var b = input.Cells[i]; NativeWholeTreeEnvelope.Need(NativeWholeTreeEnvelope.RawKeySame(a.Projected, b.Projected, a.ProjectedKey, b.ProjectedKey), "whole child projection differs"); }
            for (int i = 0; i < input.Header.U; ++i) { Passive(); NativeWholeTreeEnvelope.Need(NativeReadyWriteEnvelope.SameMeta(p.Metadata[i].Projected, input.Metadata[i].Projected), "whole child projected metadata differs"); }
            RequireWholeTreeDispatch(); t.Stage = 1;
        }
        /// <summary>
        /// By reflection, the child must have no pending creation or ready entries, no before or
        /// after callback and no deferral.
        /// </summary>
        private void RequireWholeTreeDispatch()
        {
            WholeTreeTarget t = _wholeTree; NativeWholeTreeEnvelope input = t.Input; NativeTreeRingRow[] rows = _image.Ring.Rows;
            NativeWholeTreeEnvelope.Need(NativeWholeTreeLayout.Int(NativeWholeTreeLayout.CreationCount, NativeWholeTreeLayout.Creation.GetValue(_child)) == 0 && NativeWholeTreeLayout.Int(NativeWholeTreeLayout.ReadyCount, NativeWholeTreeLayout.Ready.GetValue(_child)) == 0 && NativeWholeTreeLayout.Before.GetValue(_child) == null && NativeWholeTreeLayout.After.GetValue(_child) == null && !(bool)NativeWholeTreeLayout.Defer.GetValue(_child), "target preceding dispatch/callback mismatch");
            // Walks the ring from the slot after First, wrapping to 0 at the end. With 4 rows and
            // First = 3, the slots visited are 0, 1, 2 and so on.
            int i = 0; int slot = _image.Ring.First;
            for ( ; i < input.Header.H; ++i) { Passive(); if (++slot == rows.Length) slot = 0; NativeTreeRingRow row = rows[slot]; NativeWholeTreeSkip skip = input.Skip[i];
                NativeWholeTreeEnvelope.Need(skip.Slot == slot && row.Chunk == skip.Alias && row.Model == skip.Model, "target prefix alias/model changed");
                // Bounds are checked here, before row.Chunk is used to index Aliases on the next
                // line.
                NativeWholeTreeEnvelope.Need(row.Chunk >= -1 && row.Chunk < t.Aliases.Length && row.Model >= -1 && row.Model < _image.Ring.Models.Models.Length && skip.Reserved0 == 0 && skip.Reserved1 == 0, "target prefix bounds/reserved changed");
                // Recomputes each outcome: 0 for an empty row, 1 when the chunk disallows trees, 2
                // when it moved from its original position, and 3 when it is eligible.
                int expected = row.Chunk < 0 ? 0 : !t.Aliases[row.Chunk].allowTrees ? 1 : t.Aliases[row.Chunk].position != row.Original ? 2 : 3;
                // Only the last entry may be eligible, and it must match the selected slot, model
                // and root. Every earlier entry must be ineligible, so the selection is the first
                // eligible row.
                NativeWholeTreeEnvelope.Need(expected == skip.Outcome && (i + 1 == input.Header.H ? expected == 3 && slot == input.Header.SelectedSlot && row.Model == input.Header.SelectedModel && NativeTreeRingLayout.Same(row.Root, input.Header.RootPosition) : expected != 3), "target first eligible dispatch changed"); }
        }
        /// <summary>
        /// Refund path: every definition slot must already be null, otherwise it throws before the
        /// target is cleared.
        /// </summary>
        private void ClearWholeTree()
        {
            if (_wholeTree == null) return;
            if (_wholeTree.Definitions != null) foreach (var d in _wholeTree.Definitions) NativeWholeTreeEnvelope.Need(d == null, "target owned TREE definition alive at refund");
            _wholeTree.Clear(); _wholeTree = null;
        }

        /// <summary>
        /// Per-chunk staging record: the previous buffers and metadata are kept alongside the
        /// prepared and materialized codec output. The Require methods read cells from
        /// Prepared.Voxels by cell index.
        /// </summary>
        private struct TargetMember
        {
            internal ChunkCoord Coordinate; internal uint Revision; internal int Alias, Origin;
            internal VoxelChunk Chunk;
            internal Voxel[] OldBuffer, OldCells;
            internal NativeCurrentMetadata OldMetadata, Metadata;
            internal VoxelPlay4ChunkCodec.PreparedChunk Prepared, Materialized;
            internal bool Published;
        }
        private struct TargetGrowth
        {
            internal NativeExplicitVegetationGrowthRead Value;
            internal NativeExplicitVegetationGrowthRead[] Identity;
        }
        private struct TargetOrientation
        {
            internal NativeVegetationOrientationOperand Value;
            internal NativeVegetationOrientationOperand[] Identity;
        }
    }
}
