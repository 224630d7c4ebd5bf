/*
 * Captures a same-thread, same-frame snapshot of a world's model inventory and later re-checks it
 * against the live source. The snapshot covers biome tree arrays, the default biome, village
 * detail generators and voxel bindings. Capture reserves metadata bytes from a storage budget and
 * builds pins that copy each source array and append ordered role/model rows. It then hands those
 * rows and bindings to NativeEffectiveModelInputs. The tree-image entry points wrap Capture in a
 * deadline-bounded allowance and can pin the environment's default voxel; ExportTreeModels builds
 * a per-biome role table once, which RequireTransferredTreeValues rebuilds to compare against.
 * Dispose drops the captured references and releases the model inputs, default pin and metadata
 * reservations, but refuses while deferred-source borrows are outstanding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Pairs a role string such as "biome/0/tree/2", "default-biome/tree/0" or
    /// "detail/1/building/3" with the model it names; rows are stored in capture order.
    /// </summary>
    internal readonly struct NativeModelInputRow
    {
        internal NativeModelInputRow(string role, ModelDefinition model)
        {
            Role = role; Model = model;
        }
        internal string Role { get; }
        internal ModelDefinition Model { get; }
    }
    /// <summary>Same-thread exact model-authority line for current root/detail inventory.</summary>
    internal sealed partial class NativeRootModelInputFence : IDisposable
    {
        /// <summary>
        /// Owner thread and frame are fixed at construction; RequireCurrent rejects any call from
        /// another thread or after Time.frameCount has advanced, so a fence is only usable within
        /// the frame it was captured.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly int _frame = Time.frameCount;
        /// <summary>
        /// Live source references and array identities kept so RequireCurrent can compare them by
        /// reference against the world and bindings later.
        /// </summary>
        private WorldDefinition _world; private VoxelPlayTerrainGenerator _terrain;
        private BiomeDefinition[] _sourceBiomes; private BiomeDefinition _defaultBiome; private VoxelPlayDetailGenerator[] _sourceDetails;
        private BiomePin[] _biomes; private DetailPin[] _details;
        private IxdeZaPackRuntimeBindings _bindingOwner; private IReadOnlyList<VoxelPlay4Binding> _sourceBindings;
        private VoxelPlay4Binding[] _bindings; private NativeModelInputRow[] _rows; private NativeEffectiveModelInputs _models; private IDisposable _metadata;
        private bool _closed, _disposing;
        /// <summary>
        /// Outstanding RetainDeferredSource loans, capped at 64; Dispose and
        /// RetireUnexportedTreeClock refuse while it is nonzero, and RetireTreeClock needs it to
        /// equal the caller's expected count.
        /// </summary>
        private int _deferredSourceBorrows;
        /// <summary>
        /// Tree-export state, set only by the two CaptureForTreeModelImage entry points; a null
        /// _treeBudget marks a plain Capture, which ExportTreeModels rejects.
        /// </summary>
        private NativeStorageBudget _treeBudget; private FrozenContentRegistry _treeContent; private NativeTreeModelAllowance _treeAllowance;
        private IDisposable _treeExportMetadata; private bool _treeExported; private NativeTreeModelImage _exportedTreeImage;
        private NativeTreeDefaultSource _treeDefaultPin;
        /// <summary>
        /// Builds a fence that may export a tree image, with its clock limited to the earlier of
        /// sharedCeiling and the deadline's capture expiry measured from now in Stopwatch ticks.
        /// </summary>
        internal static NativeRootModelInputFence CaptureForTreeModelImage(
            WorldDefinition world, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content,
            NativeStorageBudget budget, NativeDeadline originalDeadline, long sharedCeiling)
        {
            if (budget == null || originalDeadline == null) throw new ArgumentNullException();
            // At most 255 source biomes, so the exported biome table, which adds one default slot,
            // has at most 256 entries.
            if (world == null || world.biomes == null || world.biomes.Length > 255) throw new InvalidOperationException("Portable trees require a bounded prepared-child biome inventory of at most255.");
            long start = Stopwatch.GetTimestamp();
            long captureExpiry = Math.Min(sharedCeiling, originalDeadline.CaptureSharedExpiry(() => start, Stopwatch.Frequency));
            if (Stopwatch.GetTimestamp() >= captureExpiry) throw new TimeoutException("Original tree capture allowance expired.");
            // Ownership of this 131072-byte reservation passes to the fence as
            // _treeExportMetadata, and the local is nulled at once so the catch block cannot
            // release it a second time.
            IDisposable metadata = budget.ReserveAuthorityProof(131072L);
            NativeRootModelInputFence f = null;
            try
            {
                var allowance = new NativeTreeModelAllowance(originalDeadline, captureExpiry);
                allowance.Check(true);
                NativeEffectiveModelInputs.TreeFields.Qualify();
                f = Capture(world, bindings, content, budget);
                f._treeBudget = budget; f._treeContent = content; f._treeAllowance = allowance;
                f._treeExportMetadata = metadata; metadata = null;
                allowance.Check(true);
                // Rechecks the whole inventory after capture; f is cleared before returning so the
                // cleanup path only ever owns a fence that has not been handed out.
                f.RequireCurrent(world, bindings); var r = f; f = null; return r;
            }
            catch (Exception exact)
            {
                // Cleanup bundles any owner carried by an inner NativeModelCaptureCleanupFailure,
                // the partly built fence and any still-unowned metadata; if it disposes cleanly
                // the original exception is rethrown, otherwise a new failure carrying the cleanup
                // replaces it.
                var cleanup = new NativeModelCaptureCleanup(
                    (exact as NativeModelCaptureCleanupFailure)?.CleanupOwner, f, metadata);
                try { cleanup.Dispose(); }
                catch
                {
                    // _treeAllowance is still null when the failure happened before the allowance
                    // was attached to the fence.
                    if (f != null) f._treeAllowance?.RetireClock();
                    throw new NativeModelCaptureCleanupFailure(cleanup);
                }
                throw;
            }
        }
        /// <summary>
        /// Valid only after ExportTreeModels and with the same image, budget, deadline and world;
        /// it sums tree rows over every pin, including the default biome. For example, pins with 3,
        /// 2 and 1 trees request 6 ring models.
        /// </summary>
        internal ModelDefinition[] RequireTreeRingModels(
            VoxelPlayEnvironment source, NativeTreeModelImage image,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            if (!_treeExported || !ReferenceEquals(image, _exportedTreeImage) || !ReferenceEquals(budget, _treeBudget) ||
                !ReferenceEquals(deadline, _treeAllowance.Deadline) || source == null || !ReferenceEquals(source.world, _world))
                throw new InvalidOperationException("Tree ring model inventory differs from its exact exported source.");
            image.Check(false);
            RequireCurrent(_world, _bindingOwner);
            int rows = 0; foreach (BiomePin b in _biomes) rows += b.TreeRows?.Length ?? 0;
            return _models.TreeRingSourceModels(rows);
        }
        /// <summary>
        /// Lighter check that only confirms the environment still points at the captured world,
        /// then runs the full RequireCurrent.
        /// </summary>
        internal void RequireTreeRingCurrent(VoxelPlayEnvironment source)
        {
            if (source == null || !ReferenceEquals(source.world, _world)) throw new InvalidOperationException("Tree ring source world changed.");
            RequireCurrent(_world, _bindingOwner);
        }
        /// <summary>
        /// Retires the clock for a fence that never exported and has no outstanding borrows; on a
        /// plain Capture fence there is no allowance and nothing happens.
        /// </summary>
        internal void RetireUnexportedTreeClock()
        {
            CheckThread();
            if (_treeExported || _deferredSourceBorrows != 0) throw new InvalidOperationException("Partial model retirement has an exported/borrowed graph.");
            _treeAllowance?.RetireClock();
        }
        /// <summary>
        /// Retirement after export needs the exact exported image and an exact borrow count; the
        /// image then checks that it alone holds the allowance across expectedRings before the
        /// clock is retired.
        /// </summary>
        internal void RetireTreeClock(NativeTreeModelImage image, int expectedSourceBorrows, int expectedRings = 1)
        {
            CheckThread();
            if (_closed || !_treeExported || !ReferenceEquals(image, _exportedTreeImage) || _treeAllowance == null || _deferredSourceBorrows != expectedSourceBorrows)
                throw new InvalidOperationException("Model retirement graph/loans differ from exact opt-in ownership.");
            image.RequireExclusiveRetirement(_treeAllowance, expectedRings);
            _treeAllowance.RetireClock();
        }
        /// <summary>
        /// Recomputes the biome and role layout that ExportTreeModels produced and compares it
        /// entry by entry with the transferred image. It throws on the first difference and then
        /// lets the model inputs check their own part of the image.
        /// </summary>
        internal void RequireTransferredTreeValues(NativeTreeModelImage image)
        {
            RequireDefaultTransfer(image);
            if (!ReferenceEquals(image, _exportedTreeImage) || image.Biomes == null || image.Roles == null || image.Models == null || image.Biomes.Length != _sourceBiomes.Length + 1) throw new InvalidOperationException("Transfer model exported owner changed.");
            int next = 0;
            for (int i = 0; i < image.Biomes.Length; i++)
            {
                image.Check(false);
                // Slot i below the source count maps to that source biome; the final slot maps to
                // the default biome, which may be null.
                BiomeDefinition b = i < _sourceBiomes.Length ? _sourceBiomes[i] : _defaultBiome;
                int alias = -1;
                // Alias is the alias of the first earlier slot holding the same BiomeDefinition
                // reference, otherwise the slot's own index, and -1 for a null default. For
                // example, biomes [A, B, A] with default A give aliases 0, 1, 0, 0.
                if (b != null) { alias = i; for (int j = 0; j < i; j++) { BiomeDefinition p = j < _sourceBiomes.Length ? _sourceBiomes[j] : _defaultBiome; if (ReferenceEquals(b, p)) { alias = image.Biomes[j].Alias; break; } } }
                // _biomes has a default slot only when a default biome was captured, so the last
                // image slot reads no trees when it is absent.
                BiomeTree[] trees = i < _biomes.Length ? _biomes[i].TreeRows : null;
                NativeTreeModelImage.Biome e = image.Biomes[i];
                // Start must equal the running cursor, so each biome's roles form a contiguous
                // range in biome order.
                if (e.Alias != alias || e.HasTrees != (trees != null) || e.Start != next || e.Count != (trees?.Length ?? 0)) throw new InvalidOperationException("Transfer biome role range changed.");
                if (trees != null) foreach (BiomeTree t in trees)
                {
                    // Probabilities are compared as raw bits, so 0.0 and -0.0, or NaNs with
                    // different payloads, count as different values.
                    if (next >= image.Roles.Length || image.Roles[next].Biome != i || image.Roles[next].Probability != Bits(t.probability)) throw new InvalidOperationException("Transfer biome role values changed.");
                    next++;
                }
            }
            // Every role in the image must have been matched by some biome row.
            if (next != image.Roles.Length) throw new InvalidOperationException("Transfer role count changed.");
            _models.RequireTransferredTreeValues(image, next);
        }
        /// <summary>
        /// Allowed once per fence, and only on a fence created through a tree-image capture; the
        /// result is remembered as the exported image.
        /// </summary>
        internal NativeTreeModelImage ExportTreeModels()
        {
            CheckThread();
            if (_closed || _treeBudget == null || _treeExported) throw new InvalidOperationException("Tree export requires a live unused opt-in fence.");
            _treeAllowance.Check(true);
            RequireCurrent(_world, _bindingOwner);
            int roleCount = 0; foreach (BiomePin b in _biomes) roleCount += b.TreeRows?.Length ?? 0;
            // One entry per source biome plus a default slot that is present even without a
            // default biome. For example, A with 2 trees, B with null trees and no default gives
            // {0,true,0,2}, {1,false,2,0}, {-1,false,2,0} and two roles with Biome 0.
            var biomes = new NativeTreeModelImage.Biome[_sourceBiomes.Length + 1];
            var roles = new NativeTreeModelImage.Role[roleCount];
            int cursor = 0;
            for (int i = 0; i < biomes.Length; i++)
            {
                BiomeDefinition src = i < _sourceBiomes.Length ? _sourceBiomes[i] : _defaultBiome;
                int alias = -1;
                if (src != null)
                {
                    alias = i;
                    for (int j = 0; j < i; j++)
                    {
                        BiomeDefinition o = j < _sourceBiomes.Length ? _sourceBiomes[j] : _defaultBiome;
                        if (ReferenceEquals(src, o)) { alias = biomes[j].Alias; break; }
                    }
                }
                BiomeTree[] t = i < _biomes.Length ? _biomes[i].TreeRows : null;
                biomes[i] = new NativeTreeModelImage.Biome
                { Alias = alias, HasTrees = t != null, Start = cursor, Count = t?.Length ?? 0 };
                if (t != null)
                    for (int j = 0; j < t.Length; j++)
                        roles[cursor++] = new NativeTreeModelImage.Role { Biome = i, Probability = Bits(t[j].probability) };
            }
            // The default-voxel variant is used only when the fence was built through
            // CaptureForTreeModelImageWithDefaultBinding.
            NativeTreeModelImage exported = _treeDefaultPin == null
                ? _models.ExportTreeValues(_treeBudget, _treeAllowance, biomes, roles, roleCount)
                : _models.ExportTreeValuesWithDefault(_treeBudget, _treeAllowance, biomes, roles, roleCount, _treeDefaultPin);
            try
            {
                exported.Check(true);
                RequireCurrent(_world, _bindingOwner);
                // The exported flag is set only after the image and the source both pass their
                // checks; on any failure the image is disposed and _treeExported stays false.
                exported.Check(false); _treeExported = true; _exportedTreeImage = exported; return exported;
            }
            catch
            {
                var cleanup = new NativeModelCaptureCleanup(exported, null, null);
                try { cleanup.Dispose(); }
                catch
                {
                    // The clock is retired before the cleanup failure is raised, because the
                    // exported image could not be released.
                    _treeAllowance.RetireClock();
                    throw new NativeModelCaptureCleanupFailure(cleanup);
                }
                throw;
            }
        }
        /// <summary>
        /// Null unless the fence came from CaptureForTreeModelImageWithDefaultBinding.
        /// </summary>
        internal NativeTreeDefaultSource TreeDefaultSource { get { return _treeDefaultPin; } }
        /// <summary>
        /// Like CaptureForTreeModelImage, but also pins the environment's default voxel together
        /// with the one frozen content key bound to it. The clock starts only after that pin is
        /// built and verified.
        /// </summary>
        internal static NativeRootModelInputFence CaptureForTreeModelImageWithDefaultBinding(
            VoxelPlayEnvironment source, WorldDefinition world, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content,
            NativeStorageBudget budget, NativeDeadline originalDeadline, long sharedCeiling)
        {
            if (source == null || world == null || bindings == null || content == null || budget == null || originalDeadline == null || !source.initialized || !ReferenceEquals(source.world, world))
                throw new InvalidOperationException("TREE default source requires exact initialized world/bindings.");
            if (world.biomes == null || world.biomes.Length > 255) throw new InvalidOperationException("Portable trees require at most255 prepared-child biomes.");
            VoxelDefinition dv = source.defaultVoxel; if (dv == null) throw new InvalidOperationException("TREE default source actual pointer missing.");
            // Table, index and count are snapshotted here and compared again once qualification
            // has run, before the pin is built.
            VoxelDefinition[] table = source.voxelDefinitions; int index = dv.index; int count = source.voxelDefinitionsCount;
            string key = null; int actualBindings = 0;
            // Each binding whose Definition is the default voxel by reference must be Voxel
            // content; its key is taken, and the count of matches must end at exactly one.
            foreach (VoxelPlay4Binding b in bindings.VoxelBindings) if (ReferenceEquals(b.Definition, dv))
            {
                ContentDeclaration d = content.GetDeclaration(b.Content); if (d.Kind != ContentKind.Voxel) throw new InvalidOperationException("TREE default source binding is not voxel content.");
                key = d.Key.Value; actualBindings++;
            }
            if (actualBindings != 1) throw new InvalidOperationException("TREE default source needs one actual frozen key; no implicit fallback key.");
            // The metadata price includes the key string's cost; checked arithmetic makes an
            // overflowing size throw instead of wrapping.
            long qualification = 12288L, metadataBytes = checked(131584L + NativeTreeDefaultSource.StringBytes(key));
            IDisposable metadata = budget.ReserveAuthorityProof(metadataBytes);
            DefaultConstruction built = null;
            try
            {
                // From here every reservation is held by DefaultConstruction, so the catch
                // releases each one exactly once through it.
                built = new DefaultConstruction { Metadata = metadata }; metadata = null;
                built.Qualification = budget.ReserveAuthorityProof(qualification); QualifyDefaultSource();
                // Non-mutating exact inputs and source pointers precede the later clock.
                if (!ReferenceEquals(source.defaultVoxel, dv) || source.voxelDefinitions != table || source.voxelDefinitionsCount != count || dv.index != index || !ReferenceEquals(source.world, world)) throw new InvalidOperationException("TREE default source admission pointer/table/count changed.");
                built.Pin = new NativeTreeDefaultSource
                {
                    Environment = source, Definition = dv, Table = table, BindingsOwner = bindings, Key = string.Copy(key), VersionField = NativeTreeDefaultSource.VersionDescriptor(),
                    Index = index, Count = count, QualReceipt = built.Qualification
                };
                // The qualification receipt now lives on the pin as QualReceipt; RequireCurrent
                // later asks the budget to confirm that exact reservation is still held.
                built.Qualification = null;
                // The version is read through a reflected field descriptor on the environment and
                // stored for later comparison by the pin.
                built.Pin.Version = (int)built.Pin.VersionField.GetValue(source);
                built.Pin.RequireCurrent(world, bindings, content);
                long start = Stopwatch.GetTimestamp(); long expiry = Math.Min(sharedCeiling, originalDeadline.CaptureSharedExpiry(() => start, Stopwatch.Frequency));
                var allowance = new NativeTreeModelAllowance(originalDeadline, expiry); allowance.Check(true);
                NativeEffectiveModelInputs.TreeFields.Qualify();
                // The pin is verified again after TreeFields.Qualify and before Capture, so a
                // change made in between is caught.
                built.Pin.RequireCurrent(world, bindings, content);
                built.Fence = Capture(world, bindings, content, budget);
                NativeRootModelInputFence f = built.Fence;
                f._treeBudget = budget; f._treeContent = content; f._treeAllowance = allowance; f._treeExportMetadata = built.Metadata; built.Metadata = null;
                f._treeDefaultPin = built.Pin; built.Pin = null;
                allowance.Check(true); f.RequireCurrent(world, bindings); built.Fence = null; return f;
            }
            catch (Exception exact)
            {
                // The owner carried by an inner cleanup failure is attached so it is released
                // together with this construction's pieces.
                if (built != null && exact is NativeModelCaptureCleanupFailure cf) built.Nested = cf.CleanupOwner;
                // Before DefaultConstruction exists, only the metadata reservation is owned.
                IDisposable owner = built == null ? metadata : built;
                try { owner?.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(owner); }
                throw;
            }
        }
        /// <summary>
        /// Holds the partly built pieces and releases them in order fence, pin, nested,
        /// qualification, metadata, nulling each so a repeated Dispose does nothing.
        /// </summary>
        private sealed class DefaultConstruction : IDisposable
        {
            internal NativeRootModelInputFence Fence; internal NativeTreeDefaultSource Pin; internal IDisposable Metadata; internal IDisposable Qualification; internal IDisposable Nested;
            public void Dispose()
            {
                if (Fence != null) { Fence.Dispose(); Fence = null; }
                if (Pin != null) { Pin.Dispose(); Pin = null; }
                if (Nested != null) { Nested.Dispose(); Nested = null; }
                if (Qualification != null) { Qualification.Dispose(); Qualification = null; }
                if (Metadata != null) { Metadata.Dispose(); Metadata = null; }
            }
        }
        /// <summary>
        /// Reflection check on the declared instance fields of four types: each field count must
        /// match exactly, so adding or removing a field in any of them makes default-binding
        /// capture throw NotSupportedException.
        /// </summary>
        private static void QualifyDefaultSource()
        {
            Type[] types = new[] { typeof(NativeRootModelInputFence), typeof(NativeTreeModelImage), typeof(NativeTreeDefaultSource), typeof(NativeTreeDefaultValue) };
            int[] expectedFields = { 25, 16, 10, 3 };
            for (int i = 0; i < types.Length; i++)
            {
                FieldInfo[] fields = types[i].GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fields.Length != expectedFields[i]) throw new NotSupportedException("TREE default closed wrapper field count changed.");
                int bytes = 16;
                foreach (FieldInfo field in fields)
                {
                    // Every field object must be the runtime's RuntimeFieldInfo; for the last two
                    // types names are limited to 64 characters.
                    if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" ||
                        (i >= 2 && field.Name.Length > 64)) throw new NotSupportedException("TREE default reflection profile changed.");
                    if (i >= 2)
                    {
                        if (field.FieldType.IsValueType && field.FieldType != typeof(int) && field.FieldType != typeof(IxdeZa.Core.Content.ContentKey))
                            throw new NotSupportedException("TREE default unpriced inline field.");
                        // Pricing starts at 16 and adds 4 per int and 8 per other field. For
                        // example, three ints and seven others price at 16+12+56=84, within the 96
                        // cap for NativeTreeDefaultSource.
                        bytes += field.FieldType == typeof(int) ? 4 : 8;
                    }
                }
                if ((i == 2 && bytes > 96) || (i == 3 && bytes > 48)) throw new NotSupportedException("TREE default retained holder exceeds paid bound.");
                // Clears the entries of the reflected fields array before moving to the next type.
                Array.Clear(fields, 0, fields.Length);
            }
        }
        /// <summary>
        /// Counts the inventory, reserves metadata sized from it, recounts to catch changes, then
        /// pins every biome and detail array and builds the ordered rows.
        /// </summary>
        internal static NativeRootModelInputFence Capture(WorldDefinition world, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content, NativeStorageBudget budget)
        {
            if (world == null || bindings == null || content == null || budget == null) throw new ArgumentNullException();
            if (world.biomes == null) throw new InvalidOperationException("Native model biome inventory is absent.");
            int rows = CountRows(world);
            int biomes = world.biomes.Length, details = world.detailGenerators?.Length ?? 0, boundVoxels = bindings.VoxelBindings.Count;
            // For example, 3 biomes, 1 detail, 10 rows and 20 bound voxels reserve
            // 8192+1024+256+2560+1280 = 13312 bytes; the +1 always prices a default-biome slot.
            long reserve = checked(8192L + 256L * (biomes + 1L) + 256L * details + 256L * rows + 64L * boundVoxels);
            IDisposable metadata = budget.ReserveAuthorityProof(reserve);
            NativeRootModelInputFence f = null;
            try
            {
                // Recounting after the reservation detects any inventory change made between the
                // first count and the reserve call.
                if (CountRows(world) != rows || world.biomes.Length != biomes ||
                    (world.detailGenerators?.Length ?? 0) != details || bindings.VoxelBindings.Count != boundVoxels)
                    throw new InvalidOperationException("Root model inventory changed during admission.");
                // _biomes gets a default slot only when the world has a default biome; _rows is
                // sized from the verified count, so the pins fill it exactly.
                f = new NativeRootModelInputFence
                { _world = world, _terrain = world.terrainGenerator, _sourceBiomes = world.biomes, _defaultBiome = world.defaultBiome,
                  _sourceDetails = world.detailGenerators, _bindingOwner = bindings, _sourceBindings = bindings.VoxelBindings, _metadata = metadata,
                  _biomes = new BiomePin[biomes + (world.defaultBiome == null ? 0 : 1)],
                  _details = new DetailPin[details], _rows = new NativeModelInputRow[rows], _bindings = new VoxelPlay4Binding[boundVoxels] };
                metadata = null;
                for (int i = 0; i < boundVoxels; i++) f._bindings[i] = bindings.VoxelBindings[i];
                int row = 0;
                // Pins copy source references/table identities only.
                for (int i = 0; i < biomes; i++) f._biomes[i] = new BiomePin(world.biomes[i], "biome/" + Number(i), f._rows, ref row);
                if (world.defaultBiome != null) f._biomes[biomes] = new BiomePin(world.defaultBiome, "default-biome", f._rows, ref row);
                // CountRows has already rejected any generator whose exact type is not
                // VillageDefaultGenerator.
                for (int i = 0; i < details; i++) f._details[i] = new DetailPin((VillageDefaultGenerator)world.detailGenerators[i], i, f._rows, ref row);
                f._models = NativeEffectiveModelInputs.Capture(f._rows, f._bindings, content, budget);
                f.RequireCurrent(world, bindings); var result = f; f = null; return result;
            }
            catch (Exception exact)
            {
                var cleanup = new NativeModelCaptureCleanup(
                    (exact as NativeModelCaptureCleanupFailure)?.CleanupOwner, f, metadata);
                try { cleanup.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(cleanup); }
                throw;
            }
        }
        /// <summary>
        /// Keeps the biome, its original trees array and a clone; RequireCurrent requires the same
        /// biome and array references and the same tree reference and probability bits in every
        /// cloned row.
        /// </summary>
        private sealed class BiomePin
        {
            private readonly BiomeDefinition _biome; private readonly BiomeTree[] _source; private readonly BiomeTree[] _rows;
            internal BiomePin(BiomeDefinition biome, string role, NativeModelInputRow[] destination, ref int next)
            {
                _biome = biome; _source = biome.trees; _rows = _source == null ? null : (BiomeTree[])_source.Clone();
                if (_rows != null) for (int i = 0; i < _rows.Length; i++) destination[next++] = new NativeModelInputRow(role + "/tree/" + Number(i), _rows[i].tree);
            }
            internal BiomeTree[] TreeRows { get { return _rows; } }
            internal void RequireCurrent(BiomeDefinition biome)
            {
                if (biome == null || !ReferenceEquals(biome, _biome) || biome.trees != _source) throw new InvalidOperationException("Actual root biome/tree-array identity changed.");
                if (_rows != null) for (int i = 0; i < _rows.Length; i++) if (!ReferenceEquals(_rows[i].tree, _source[i].tree) || Bits(_rows[i].probability) != Bits(_source[i].probability)) throw new InvalidOperationException("Actual root ordered tree row changed.");
            }
        }
        /// <summary>
        /// Same pattern for a village generator's buildings array, also recording its enabled and
        /// allowNestedExecutions flags so that changes to either are detected.
        /// </summary>
        private sealed class DetailPin
        {
            private readonly VillageDefaultGenerator _generator; private readonly ModelDefinition[] _source, _models; private readonly bool _enabled, _nested;
            internal DetailPin(VillageDefaultGenerator generator, int index, NativeModelInputRow[] rows, ref int next)
            {
                _generator = generator; _source = generator.buildings; _models = _source == null ? null : (ModelDefinition[])_source.Clone();
                _enabled = generator.enabled; _nested = generator.allowNestedExecutions;
                if (_models != null) for (int i = 0; i < _models.Length; i++) rows[next++] = new NativeModelInputRow("detail/" + Number(index) + "/building/" + Number(i), _models[i]);
            }
            internal void RequireCurrent(VoxelPlayDetailGenerator generator)
            {
                // An exact type check, not a subclass check; flag changes are treated as an
                // inventory change.
                if (generator == null || !ReferenceEquals(generator, _generator) || generator.GetType() != typeof(VillageDefaultGenerator) || _generator.buildings != _source || generator.enabled != _enabled || generator.allowNestedExecutions != _nested) throw new InvalidOperationException("Actual root detail/building-array identity changed.");
                if (_models != null) for (int i = 0; i < _models.Length; i++) if (!ReferenceEquals(_models[i], _source[i])) throw new InvalidOperationException("Actual root ordered building row changed.");
            }
        }
        /// <summary>
        /// Invariant culture keeps role strings independent of the current locale.
        /// </summary>
        private static string Number(int value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns the total tree and building rows, throwing on a null biome, an unsupported or
        /// null detail generator, or more than 256 rows.
        /// </summary>
        private static int CountRows(WorldDefinition world)
        {
            int rows = 0;
            foreach (BiomeDefinition b in world.biomes) { if (b == null) throw new InvalidOperationException("Native biome inventory contains a missing row."); rows = checked(rows + (b.trees?.Length ?? 0)); }
            // The object cast tests the raw reference, while Unity's overloaded == also treats a
            // destroyed object as null, so a captured but destroyed default biome reaches the
            // second test.
            if ((object)world.defaultBiome != null) { if (world.defaultBiome == null) throw new InvalidOperationException("Native default biome was destroyed."); rows = checked(rows + (world.defaultBiome.trees?.Length ?? 0)); }
            if (world.detailGenerators != null) foreach (VoxelPlayDetailGenerator g in world.detailGenerators)
                {
                    if (g == null || g.GetType() != typeof(VillageDefaultGenerator)) throw new InvalidOperationException("Native model inventory has an unsupported detail generator.");
                    rows = checked(rows + (((VillageDefaultGenerator)g).buildings?.Length ?? 0));
                }
            if (rows > 256) throw new InvalidOperationException("Native ordered model inventory exceeds 256 rows.");
            return rows;
        }
        /// <summary>
        /// Throws unless thread, frame, every captured reference and array identity, the bindings,
        /// each pin, the model inputs and any default pin are unchanged.
        /// </summary>
        internal void RequireCurrent(WorldDefinition world, IxdeZaPackRuntimeBindings bindings)
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException(nameof(NativeRootModelInputFence));
            // The extra terrain test uses Unity's == so a terrain generator that was captured and
            // later destroyed is caught even though the reference is identical.
            if (_frame != Time.frameCount || world == null || !ReferenceEquals(world, _world) || !ReferenceEquals(bindings, _bindingOwner) ||
                !ReferenceEquals(world.terrainGenerator, _terrain) || (_terrain != null && world.terrainGenerator == null) ||
                world.biomes != _sourceBiomes || !ReferenceEquals(world.defaultBiome, _defaultBiome) || world.detailGenerators != _sourceDetails ||
                !ReferenceEquals(bindings.VoxelBindings, _sourceBindings) || bindings.VoxelBindings.Count != _bindings.Length)
                throw new InvalidOperationException("Root model inventory owner changed.");
            // The allowance is checked both before and after the per-row comparisons, so the
            // deadline must still hold after the full scan.
            _treeAllowance?.Check(false);
            for (int i = 0; i < _bindings.Length; i++)
            {
                VoxelPlay4Binding b = bindings.VoxelBindings[i];
                // Content is compared by value and Definition by reference, position by position.
                if (b.Definition == null || b.Content != _bindings[i].Content || !ReferenceEquals(b.Definition, _bindings[i].Definition)) throw new InvalidOperationException("Actual root voxel binding inventory changed.");
            }
            for (int i = 0; i < _sourceBiomes.Length; i++) _biomes[i].RequireCurrent(_sourceBiomes[i]);
            // The default biome's pin sits right after the source biomes and exists only when a
            // default biome was captured.
            if (_biomes.Length > _sourceBiomes.Length) _biomes[_sourceBiomes.Length].RequireCurrent(_defaultBiome);
            for (int i = 0; i < _details.Length; i++) _details[i].RequireCurrent(_sourceDetails[i]);
            _models.RequireCurrent();
            if (_treeDefaultPin != null)
            {
                _treeBudget.RequireExactReservation(_treeDefaultPin.QualReceipt);
                _treeDefaultPin.RequireCurrent(world, bindings, _treeContent);
            }
            _treeAllowance?.Check(false);
        }
        /// <summary>
        /// Validates the source before taking a loan; each loan must be paired with
        /// ReturnDeferredSource before Dispose can succeed.
        /// </summary>
        internal void RetainDeferredSource(WorldDefinition world)
        {
            RequireCurrent(world, _bindingOwner);
            if (_deferredSourceBorrows >= 64) throw new InvalidOperationException("Root model deferred source borrow capacity exhausted.");
            _deferredSourceBorrows++;
        }
        internal void ReturnDeferredSource()
        {
            CheckThread();
            // Throws rather than letting the count go negative.
            if (_deferredSourceBorrows <= 0) throw new InvalidOperationException("Root model deferred source borrow underflow.");
            _deferredSourceBorrows--;
        }
        internal IxdeZaPackRuntimeBindings RequireDeferredBindings(WorldDefinition world)
        {
            RequireCurrent(world, _bindingOwner);
            return _bindingOwner;
        }
        private void CheckThread()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Root model fence belongs to its owner thread.");
        }
        /// <summary>
        /// Reinterprets the float's IEEE-754 bits as an int through overlapping fields. For
        /// example, 1.0f becomes 0x3F800000; zeroing Bits first gives the struct a definite value.
        /// </summary>
        private static int Bits(float value)
        { FloatWord word; word.Bits = 0; word.Value = value; return word.Bits; }
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatWord
        {
            [FieldOffset(0)] internal float Value;
            [FieldOffset(0)] internal int Bits;
        }
        /// <summary>Disposes only its source capture; no actual graph is destroyed/rebuilt here.</summary>
        public void Dispose()
        {
            // Throws while borrows remain or while another Dispose on this fence is running; the
            // fence is marked closed before anything is released, so later RequireCurrent calls
            // throw ObjectDisposedException.
            CheckThread();
            if (_deferredSourceBorrows != 0) throw new InvalidOperationException("Deferred source still borrows Root model pins/admission.");
            if (_disposing) throw new InvalidOperationException("Root model cleanup is already active.");
            _disposing = true;
            _closed = true;
            try
            {
                _world = null; _terrain = null; _sourceBiomes = null; _defaultBiome = null; _sourceDetails = null;
                _biomes = null; _details = null; _bindingOwner = null; _sourceBindings = null; _bindings = null; _rows = null;
                // Releases the default pin, then the model inputs, then both metadata
                // reservations; a second Dispose finds every field null and releases nothing.
                if (_treeDefaultPin != null) { _treeDefaultPin.Dispose(); _treeDefaultPin = null; }
                if (_models != null) { _models.Dispose(); _models = null; }
                _metadata?.Dispose(); _metadata = null;
                _treeExportMetadata?.Dispose(); _treeExportMetadata = null; _treeBudget = null; _treeContent = null; _treeAllowance = null; _exportedTreeImage = null;
            }
            finally { _disposing = false; }
        }
    }
}
