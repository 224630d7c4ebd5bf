/*
 * Stages prebuilt native object graphs and tree models into a disabled VoxelPlay environment
 * child, then publishes them by reflection, with context checks repeated at every step. The two
 * deferred installations share one path: loan the image, capture the current native graph through
 * a chunk-to-alias mapper, borrow the codec's paint bindings and resolve one VoxelDefinition per
 * graph key, construct objects into staging arrays, re-check themselves and the sibling
 * installations on the shared owner, and only then write the staged roots into the child and
 * confirm them. The tree installation builds world-owned ModelDefinition instances and BiomeTree
 * arrays before swapping them into the world's biomes and assigning the default voxel. Release
 * undoes loans, tickets and staging only once a retirement proof for the child is presented.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeOwnedPaintBindingsPreparation
    {
        private sealed partial class DeferredVegetationInstallation
        {
            /// <summary>
            /// Every check and all construction run before the first write to the child, so an
            /// exception anywhere earlier leaves the child's vegetation fields untouched by this
            /// method. The loan flag is set right after Loan so Release knows to return the image
            /// even if installation stops partway.
            /// </summary>
            internal void Install(NativeDeferredCounts oldCounts)
            {
                Passive();
                _image.Loan();
                _loan = true;
                // The mapper turns a live chunk into its ring alias by testing every alias through
                // Chunk. A null chunk maps to -1, and a chunk outside the ring throws. For
                // example, a chunk equal to Chunk(3) yields 3. Passive is passed in so the capture
                // re-checks context while it walks.
                _old = NativeDeferredGraph.Capture(_child, _owner._bindings, _owner._content, oldCounts, chunk =>
                {
                    if (chunk == null) return -1;
                    for (int i = 0; i < _image.Ring.Chunks.Length; i++)
                    {
                        if (Chunk(i) == chunk) return i;
                    }
                    throw new InvalidOperationException("OLD refresh alias is outside genuine ring closure.");
                }, Passive, true);
                _old.RequireSource(_child);
                // The codec is created lazily on the owner and shared, and the borrow keeps its
                // owned paint bindings lent for as long as this installation holds _codecLoan.
                if (_owner._codec == null) _owner.CreateCodec();
                _codecLoan = _owner._codec.BorrowOwnedPaintBindings();
                // There is one definition per graph key, in key order, so _definitions[i] belongs
                // to Keys[i]. RequireDefinitions later demands that each key still resolves to
                // exactly that reference.
                _definitions = new VoxelDefinition[_image.Graph.KeyCount];
                for (int i = 0; i < _definitions.Length; i++)
                {
                    _definitions[i] = _owner._codec.RequirePaintBinding(ContentKey.Parse(_image.Graph.Keys[i]));
                }
                RequireDefinitions();
                _objects = new object[_image.Graph.Count];
                // The vegetation graph stages two roots: slot 0 is assigned straight into a child
                // field, and slot 1 only donates the contents of its stack.
                _stagedRoots = new object[2];
                _image.Graph.ConstructInto(_objects, _stagedRoots, _definitions, Chunk, Passive);
                // After construction the image gets the stronger check, and the source, tree ring,
                // definitions and constructed target are all verified again, so anything that
                // changed during construction is caught before publication.
                _image.Check(true);
                Passive();
                _old.RequireSource(_child);
                _owner._treeRingInstallation.RequireCurrent();
                RequireDefinitions();
                _image.Graph.RequireTarget(_objects, _definitions, Chunk, Passive);
                // Sibling installations sharing this owner must still be in place before
                // publishing. Each one is optional and skipped when null.
                if (_owner._currentChunkDataInstallation != null)
                {
                    _owner._currentChunkDataInstallation.RequireInstalled();
                }
                if (_owner._currentChunkDataGroupInstallation != null)
                {
                    _owner._currentChunkDataGroupInstallation.RequireInstalled();
                }
                if (_owner._deferredVoxelWriteInstallation != null)
                {
                    _owner._deferredVoxelWriteInstallation.RequireInstalled();
                }
                Passive();
                NativeDeferredLayout.Field(typeof(VoxelPlayEnvironment), NativeDeferredVegetationLayout.Names[0]).SetValue(_child, _stagedRoots[0]);
                // For root 1 the child's existing stack object is kept. Its _array, _size and
                // _version are overwritten from the staged stack, so the child keeps the same
                // stack reference but now sees the staged backing array, count and version.
                object writer = NativeDeferredLayout.Read(NativeDeferredVegetationLayout.Root(_child, 1), "stack");
                object staged = NativeDeferredLayout.Read(_stagedRoots[1], "stack");
                NativeDeferredLayout.Set(writer, "_array", NativeDeferredLayout.Read(staged, "_array"));
                NativeDeferredLayout.Set(writer, "_size", NativeDeferredLayout.Read(staged, "_size"));
                NativeDeferredLayout.Set(writer, "_version", NativeDeferredLayout.Read(staged, "_version"));
                // RequireInstalled later compares Counter(_child) with this same pending count.
                NativeDeferredLayout.Set(_child, "pendingDeferredVegetationCount", _image.Graph.PendingCount);
                // _published is set only after every write; RequireInstalled fails while it is
                // false.
                _published = true;
                RequireInstalled();
            }
            /// <summary>
            /// Confirms publication still stands: root 0 is the staged object, the counter is
            /// unchanged, the root-1 stack shares the staged array by reference with equal size and
            /// version, and the constructed graph still matches. Install ends with this call, and
            /// the voxel write installation calls it before publishing its own roots.
            /// </summary>
            internal void RequireInstalled()
            {
                Passive();
                RequireDefinitions();
                _owner._treeRingInstallation.RequireCurrent();
                NativeDeferredLayout.Need(NativeDeferredVegetationLayout.Root(_child,0) == _stagedRoots[0] && NativeDeferredVegetationLayout.Counter(_child) == _image.Graph.PendingCount,"published vegetation root/counter changed");
                object current = NativeDeferredLayout.Read(NativeDeferredVegetationLayout.Root(_child, 1), "stack");
                object staged = NativeDeferredLayout.Read(_stagedRoots[1], "stack");
                NativeDeferredLayout.Need(_published && NativeDeferredLayout.Read(current,"_array") == NativeDeferredLayout.Read(staged,"_array") && NativeDeferredLayout.Int(current,"_size") == NativeDeferredLayout.Int(staged,"_size") && NativeDeferredLayout.Int(current,"_version") == NativeDeferredLayout.Int(staged,"_version"),"published readonly-pool backing/header changed");
                _image.Graph.RequireTarget(_objects, _definitions, Chunk, Passive);
                Passive();
            }
            /// <summary>
            /// Release runs only after the proof retires this child and no child, world, terrain or
            /// definition reference remains. The tree ring must then accept the same proof before
            /// any staging is dropped.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                if (proof == null) throw new InvalidOperationException("Deferred graph requires exact native retirement proof.");
                proof.RequireRetired(_child);
                if (_child != null || _world != null || _terrain != null) throw new InvalidOperationException("Deferred native child remains live.");
                if (_definitions != null)
                {
                    foreach (VoxelDefinition definition in _definitions)
                    {
                        if (definition != null) throw new InvalidOperationException("Deferred bound definition remains live.");
                    }
                }
                _owner._treeRingInstallation.RequireDeferredRetired(proof);
                // Arrays are cleared element by element before being dropped, so any other holder
                // of the same array no longer reaches the staged objects.
                if (_old != null) _old.Clear();
                _old = null;
                if (_objects != null) Array.Clear(_objects, 0, _objects.Length);
                _objects = null;
                if (_stagedRoots != null) Array.Clear(_stagedRoots, 0, _stagedRoots.Length);
                _stagedRoots = null;
                if (_definitions != null) Array.Clear(_definitions, 0, _definitions.Length);
                _definitions = null;
                if (_ticket != null)
                {
                    _ticket.Dispose();
                    _ticket = null;
                }
                if (_codecLoan != null)
                {
                    _codecLoan.Dispose();
                    _codecLoan = null;
                }
                // The image is returned only if Install got far enough to loan it.
                if (_loan)
                {
                    _image.Return();
                    _loan = false;
                }
                _image = null;
                _owner = null;
            }
        }

        /// <summary>
        /// Installs the deferred voxel write graph: six roots assigned directly to child fields,
        /// plus a seventh whose stack contents are adopted by the child's existing stack.
        /// </summary>
        private sealed class DeferredVoxelWriteInstallation
        {
            private NativeOwnedPaintBindingsPreparation _owner;
            private NativeDeferredVoxelWriteImage _image;
            private readonly VoxelPlayEnvironment _child;
            private readonly WorldDefinition _world;
            private readonly TerrainDefaultGenerator _terrain;
            private NativeDeferredGraph _old;
            private object[] _objects;
            private object[] _stagedRoots;
            private VoxelDefinition[] _definitions;
            private IDisposable _ticket;
            private IDisposable _codecLoan;
            private bool _loan;
            private bool _published;
            /// <summary>
            /// The child, world and terrain are taken from the owner once, here. Passive and
            /// RequireDefinitions compare against these snapshots, not against the owner's current
            /// fields.
            /// </summary>
            internal DeferredVoxelWriteInstallation(
                NativeOwnedPaintBindingsPreparation owner,
                NativeDeferredVoxelWriteImage image)
            {
                _owner = owner;
                _image = image;
                _child = owner._child;
                _world = owner._world;
                _terrain = owner._terrain;
            }
            /// <summary>
            /// The ticket is disposed by Release.
            /// </summary>
            internal void Retain(IDisposable ticket)
            {
                _ticket = ticket;
            }
            /// <summary>
            /// Runs before and between steps, and is passed into graph capture and construction as
            /// a callback. It requires the child to be the current VoxelPlayEnvironment.instance,
            /// initialized, with initialized terrain, disabled, and not executing pending tasks.
            /// </summary>
            private void Passive()
            {
                _image.Check(false);
                _owner.CheckExpiry();
                _owner.RequireContext();
                NativeDeferredLayout.Need(
                    ReferenceEquals(
                        VoxelPlayEnvironment.instance, _child)
                    && _child.initialized
                    && _terrain.isInitialized
                    && !_child.enabled
                    && !_child.executePendingTasks,
                    "target is not the disabled genuine singleton child");
            }
            /// <summary>
            /// Alias-to-chunk resolution is delegated to the tree ring installation. The same
            /// resolver feeds construction, target checks and the capture mapper.
            /// </summary>
            private VoxelChunk Chunk(int alias)
                => _owner._treeRingInstallation.ResolveDeferredChunk(
                    alias);
            /// <summary>
            /// Re-resolves every key and requires the identical reference, world ownership, an
            /// index above 2 and at most ushort.MaxValue, below both the definition count and the
            /// table length, and the table slot at that index holding this definition. For example,
            /// index 40 passes only if the count and length both exceed 40 and voxelDefinitions[40]
            /// is that object; index 2 always fails.
            /// </summary>
            private void RequireDefinitions()
            {
                for (int i = 0; i < _definitions.Length; i++)
                {
                    Passive();
                    VoxelDefinition current =
                        _owner._codec.RequirePaintBinding(
                            ContentKey.Parse(_image.Graph.Keys[i]));
                    NativeDeferredLayout.Need(
                        current != null
                        && ReferenceEquals(current, _definitions[i])
                        && VoxelPlay4RuntimeWorldOwnership.Owns(_world, current)
                        && current.index > 2
                        && current.index <= ushort.MaxValue
                        && current.index < _child.voxelDefinitionsCount
                        && current.index
                           < _child.voxelDefinitions.Length
                        && ReferenceEquals(
                            _child.voxelDefinitions[current.index],
                            current),
                        "stable key has no exact genuine owned native index");
                }
            }
            internal void Install(NativeDeferredCounts oldCounts)
            {
                Passive();
                _image.Loan();
                _loan = true;
                // The same alias mapper as the vegetation installation: null gives -1, and a chunk
                // not found in the ring throws.
                _old = NativeDeferredGraph.Capture(
                    _child, _owner._bindings, _owner._content,
                    oldCounts, chunk =>
                    {
                        if (chunk == null) return -1;
                        for (int i = 0; i < _image.Ring.Chunks.Length; i++)
                        {
                            if (Chunk(i) == chunk) return i;
                        }
                        throw new InvalidOperationException("OLD refresh alias is outside genuine ring closure.");
                    }, Passive, true);
                // When a chunk data group installation exists, it must accept this graph and ring
                // as ready. The check is repeated after construction and in RequireInstalled.
                _owner._currentChunkDataGroupInstallation
                    ?.RequireReadyGraph(_image.Graph, _image.Ring);
                _old.RequireSource(_child);
                if (_owner._codec == null)
                    _owner.CreateCodec();
                _codecLoan =
                    _owner._codec.BorrowOwnedPaintBindings();
                _definitions =
                    new VoxelDefinition[_image.Graph.KeyCount];
                for (int i = 0; i < _definitions.Length; i++)
                {
                    _definitions[i] =
                        _owner._codec.RequirePaintBinding(
                            ContentKey.Parse(_image.Graph.Keys[i]));
                }
                RequireDefinitions();
                _objects = new object[_image.Graph.Count];
                // Seven roots: slots 0 to 5 go into the child fields named by Names[0] to
                // Names[5], and slot 6 donates its stack contents.
                _stagedRoots = new object[7];
                _image.Graph.ConstructInto(
                    _objects, _stagedRoots, _definitions,
                    Chunk, Passive);
                _image.Check(true);
                Passive();
                _owner._currentChunkDataGroupInstallation
                    ?.RequireReadyGraph(_image.Graph, _image.Ring);
                _old.RequireSource(_child);
                _owner._treeRingInstallation.RequireCurrent();
                RequireDefinitions();
                _image.Graph.RequireTarget(
                    _objects, _definitions, Chunk, Passive);
                if (_owner._currentChunkDataInstallation != null)
                {
                    _owner._currentChunkDataInstallation
                        .RequireInstalled();
                }
                if (_owner._currentChunkDataGroupInstallation != null)
                {
                    _owner._currentChunkDataGroupInstallation
                        .RequireInstalled();
                }
                // The vegetation installation must still verify as installed, mirroring its own
                // check of this installation.
                if (_owner._deferredVegetationInstallation != null)
                {
                    _owner._deferredVegetationInstallation
                        .RequireInstalled();
                }
                Passive();
                for (int i = 0; i < 6; i++)
                {
                    NativeDeferredLayout.Field(
                        typeof(VoxelPlayEnvironment),
                        NativeDeferredLayout.Names[i]).SetValue(
                        _child, _stagedRoots[i]);
                }
                // Root 6 adopts the staged stack header the same way vegetation root 1 does: the
                // existing stack object stays and takes the staged array, size and version.
                object current = NativeDeferredLayout.Read(NativeDeferredLayout.Root(_child, 6), "stack");
                object staged = NativeDeferredLayout.Read(_stagedRoots[6], "stack");
                NativeDeferredLayout.Set(current, "_array", NativeDeferredLayout.Read(staged, "_array"));
                NativeDeferredLayout.Set(current, "_size", NativeDeferredLayout.Read(staged, "_size"));
                NativeDeferredLayout.Set(current, "_version", NativeDeferredLayout.Read(staged, "_version"));
                _published = true;
                RequireInstalled();
            }
            /// <summary>
            /// Confirms that the chunk data group still accepts the graph, that all six roots are
            /// the staged objects by reference, that the root-6 stack shares the staged array with
            /// equal size and version, and that the constructed graph still matches.
            /// </summary>
            internal void RequireInstalled()
            {
                _owner._currentChunkDataGroupInstallation
                    ?.RequireReadyGraph(_image.Graph, _image.Ring);
                Passive();
                RequireDefinitions();
                _owner._treeRingInstallation.RequireCurrent();
                for (int i = 0; i < 6; i++)
                {
                    NativeDeferredLayout.Need(
                        ReferenceEquals(
                            NativeDeferredLayout.Root(_child, i),
                            _stagedRoots[i]),
                        "published native root changed");
                }
                object current = NativeDeferredLayout.Read(
                    NativeDeferredLayout.Root(_child, 6),
                    "stack");
                object staged = NativeDeferredLayout.Read(
                    _stagedRoots[6], "stack");
                NativeDeferredLayout.Need(_published
                    && ReferenceEquals(
                        NativeDeferredLayout.Read(current, "_array"),
                        NativeDeferredLayout.Read(staged, "_array"))
                    && NativeDeferredLayout.Int(current, "_size")
                       == NativeDeferredLayout.Int(staged, "_size")
                    && NativeDeferredLayout.Int(current, "_version")
                       == NativeDeferredLayout.Int(staged, "_version"),
                    "published readonly-pool backing/header changed");
                _image.Graph.RequireTarget(
                    _objects, _definitions, Chunk, Passive);
                Passive();
            }
            /// <summary>
            /// Follows the same steps as the vegetation Release: proof, no live references, tree
            /// ring retirement, then clearing staging and disposing the ticket, codec loan and
            /// image loan.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                if (proof == null)
                {
                    throw new InvalidOperationException(
                        "Deferred graph requires exact native retirement proof.");
                }
                proof.RequireRetired(_child);
                if (_child != null || _world != null || _terrain != null)
                {
                    throw new InvalidOperationException(
                        "Deferred native child remains live.");
                }
                if (_definitions != null)
                {
                    foreach (VoxelDefinition definition
                        in _definitions)
                    {
                        if (definition != null)
                        {
                            throw new InvalidOperationException(
                                "Deferred bound definition remains live.");
                        }
                    }
                }
                _owner._treeRingInstallation
                    .RequireDeferredRetired(proof);
                if (_old != null) _old.Clear();
                _old = null;
                if (_objects != null) Array.Clear(_objects, 0, _objects.Length);
                _objects = null;
                if (_stagedRoots != null) Array.Clear(_stagedRoots, 0, _stagedRoots.Length);
                _stagedRoots = null;
                if (_definitions != null) Array.Clear(_definitions, 0, _definitions.Length);
                _definitions = null;
                if (_ticket != null)
                {
                    _ticket.Dispose();
                    _ticket = null;
                }
                if (_codecLoan != null)
                {
                    _codecLoan.Dispose();
                    _codecLoan = null;
                }
                if (_loan)
                {
                    _image.Return();
                    _loan = false;
                }
                _image = null;
                _owner = null;
            }
        }

        /// <summary>
        /// Holds references for a ready write target. Clear nulls every envelope and array but
        /// leaves Stage and Used unchanged.
        /// </summary>
        private sealed class ReadyTarget
        {
            internal NativeReadyWriteEnvelope Input;
            internal NativeReadyWriteEnvelope Scratch;
            internal VoxelDefinition[] Definitions;
            internal NativeReadySkip[] SkipIdentity;
            internal NativeDeferredWriteRow[] RowsIdentity;
            internal NativeReadyCell[] CellsIdentity;
            internal NativeReadyMetadata[] MetadataIdentity;
            internal NativeReadyBinding[] BindingsIdentity;
            internal string[] KeysIdentity;
            internal VoxelChunk[] Aliases;
            internal int Stage;
            internal int Used;
            internal void Clear()
            {
                Input = null;
                Scratch = null;
                Definitions = null;
                SkipIdentity = null;
                RowsIdentity = null;
                CellsIdentity = null;
                MetadataIdentity = null;
                BindingsIdentity = null;
                KeysIdentity = null;
                Aliases = null;
            }
        }

        private sealed partial class TreeModelInstallation
        {
            /// <summary>
            /// Receipt for assigning the child's default voxel. It is null exactly when the image
            /// has no default binding, which AssignDefault enforces.
            /// </summary>
            private DefaultAssignment _defaultAssignment;
            private NativeOwnedPaintBindingsPreparation _owner;
            private NativeTreeModelImage _image;
            private VoxelPlayEnvironment _child;
            private WorldDefinition _world;
            private TerrainDefaultGenerator _terrain;
            private BiomeDefinition[] _worldBiomes;
            private BiomeDefinition[] _biomes;
            private BiomeDefinition _default;
            /// <summary>
            /// _arrays holds the new tree arrays and _oldArrays the biomes' previous ones, both
            /// index-aligned with _biomes. _oldArrays is kept only until publication, to check that
            /// nothing changed before the swap.
            /// </summary>
            private BiomeTree[][] _arrays;
            private BiomeTree[][] _oldArrays;
            private ModelDefinition[] _models;
            private ModelBit[][] _bits;
            private TorchBit[][] _torches;
            private bool[] _registered;
            private List<ModelBitProperty>[] _properties;
            /// <summary>
            /// Maps each content key to its bound definition, built from the owner's binding rows.
            /// Resolve answers only from this map.
            /// </summary>
            private Dictionary<ContentKey, VoxelDefinition> _keys;
            private IDisposable _ticket;
            private bool _loan;
            private bool _installed;
            private bool _cleared;
            /// <summary>
            /// With no receipt, the image must also have no default binding. Otherwise the
            /// pre-assignment state is checked, defaultVoxel is set and the receipt marked, and the
            /// post-assignment state is checked.
            /// </summary>
            private void AssignDefault()
            {
                if (_defaultAssignment == null)
                {
                    if (_image.DefaultBinding != null) throw new InvalidOperationException("TREE default target absent profile changed.");
                    return;
                }
                RequireDefault(false);
                _child.defaultVoxel = _defaultAssignment.Expected;
                _defaultAssignment.Assigned = true;
                RequireDefault(true);
            }
            /// <summary>
            /// Does nothing until the child is initialized. After that it requires the default to
            /// have been assigned beforehand, and on the first call it records the definition
            /// table, count, reflected version and index; later calls only re-check.
            /// ObserveDeadline calls it, so it is polled throughout installation.
            /// </summary>
            internal void CaptureDefaultInitialization()
            {
                DefaultAssignment receipt = _defaultAssignment;
                if (receipt == null || !_child.initialized) return;
                RequireDefault(receipt.Assigned);
                if (!receipt.Assigned) throw new InvalidOperationException("TREE default target was not assigned before native Init.");
                if (receipt.Initialized) return;
                receipt.Table = _child.voxelDefinitions;
                receipt.Count = _child.voxelDefinitionsCount;
                receipt.Version = (int)receipt.VersionField.GetValue(_child);
                receipt.Index = receipt.Expected.index;
                receipt.Initialized = true;
                RequireDefault(true);
            }
            /// <summary>
            /// The receipt can be dropped only after its Expected definition has already been
            /// cleared.
            /// </summary>
            private void ReleaseDefault()
            {
                DefaultAssignment receipt = _defaultAssignment;
                if (receipt == null) return;
                if (receipt.Expected != null) throw new InvalidOperationException("TREE default target owned asset remains live.");
                receipt.Clear();
                _defaultAssignment = null;
            }
            /// <summary>
            /// Checks the reflected shape the receipt relies on: exactly 21 declared instance
            /// fields here and 12 on DefaultAssignment, each a runtime field with a name of at most
            /// 64 characters, and no value types other than int and bool.
            /// </summary>
            private static void QualifyDefaultAssignment()
            {
                FieldInfo[] targetFields = typeof(TreeModelInstallation)
                    .GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                if (targetFields.Length != 21)
                {
                    throw new NotSupportedException(
                        "TREE default target wrapper field count changed.");
                }
                System.Array.Clear(targetFields, 0, targetFields.Length);
                FieldInfo[] fields = typeof(DefaultAssignment).GetFields(
                    BindingFlags.DeclaredOnly | BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                if (fields.Length != 12)
                    throw new NotSupportedException(
                        "TREE default target receipt field count changed.");
                // The estimate starts at 16 and adds 4 per int, 1 per bool and 8 per reference.
                // For example, three ints, two bools and seven references give 16+12+2+56 = 86,
                // within the 96 limit, while twelve references give 112 and throw.
                int required = 16;
                foreach (FieldInfo field in fields)
                {
                    if (field.GetType().FullName
                        != "System.Reflection.RuntimeFieldInfo"
                        || field.Name.Length > 64)
                    {
                        throw new NotSupportedException(
                            "TREE default target descriptor profile changed.");
                    }
                    if (field.FieldType.IsValueType
                        && field.FieldType != typeof(int)
                        && field.FieldType != typeof(bool))
                    {
                        throw new NotSupportedException(
                            "TREE default target inline type changed.");
                    }
                    required += field.FieldType == typeof(int) ? 4
                        : field.FieldType == typeof(bool) ? 1
                        : 8;
                }
                System.Array.Clear(fields, 0, fields.Length);
                // The 8-byte reference cost holds only for 64-bit pointers, so other sizes are
                // rejected.
                if (IntPtr.Size != 8 || required > 96)
                    throw new NotSupportedException(
                        "TREE default target receipt exceeds prepaid stride.");
            }
            internal TreeModelInstallation(NativeOwnedPaintBindingsPreparation owner, NativeTreeModelImage image)
            { _owner = owner; _image = image; _child = owner._child; _world = owner._world; _terrain = owner._terrain; }
            internal long End { get { return _image.End; } }
            /// <summary>
            /// Hands out a model only to the image this installation was built from, only after
            /// installation completes, and only for an alias within 0 to the model count minus one.
            /// </summary>
            internal ModelDefinition ResolveRingModel(NativeTreeModelImage image,int alias)
            {
                if (!ReferenceEquals(image,_image)||!_installed||alias<0||alias>=_models.Length) throw new InvalidOperationException("Tree ring model alias is foreign.");
                return _models[alias];
            }
            internal bool UsesImage(NativeTreeModelImage image) { return ReferenceEquals(image,_image); }
            /// <summary>
            /// Tightens the owner's deadline to the earlier of the two ends and never extends it.
            /// For example, an owner end of 500 with an image end of 300 becomes 300.
            /// </summary>
            internal void ObserveDeadline() { CaptureDefaultInitialization(); _image.Check(true); _owner._end = Math.Min(_owner._end, _image.End); _owner.CheckExpiry(); }
            /// <summary>
            /// Requires the child and terrain to belong to the world and be owned by it, and
            /// requires trees, vegetation, ores, detail generators and multithreaded generation all
            /// to be off.
            /// </summary>
            private void Passive()
            {
                _image.Check(false); _owner.CheckExpiry();
                if (_child == null || _world == null || !ReferenceEquals(_child.world, _world) || !ReferenceEquals(_world.terrainGenerator, _terrain)
                    || _terrain == null || _child.enableTrees || _child.enableVegetation || _child.enableOres || _child.enableDetailGenerators || _child.multiThreadGeneration
                    || !VoxelPlay4RuntimeWorldOwnership.Owns(_world, _child) || !VoxelPlay4RuntimeWorldOwnership.Owns(_world, _terrain)) throw new InvalidOperationException("Tree target context changed.");
            }
            /// <summary>
            /// With installed false, each biome's trees must still be the captured old array; with
            /// true, they must be the new one. The world's biome array and default biome must also
            /// be the same references captured at install.
            /// </summary>
            private void RequireBiomeShape(bool installed)
            {
                Passive();
                if (!ReferenceEquals(_world.biomes, _worldBiomes) || !ReferenceEquals(_world.defaultBiome, _default) || _biomes.Length != _image.Biomes.Length) throw new InvalidOperationException("Tree target biome inventory changed.");
                for (int i=0;i<_biomes.Length;i++)
                {
                    _image.Check(false); BiomeDefinition biome=_biomes[i]; NativeTreeModelImage.Biome expected=_image.Biomes[i]; BiomeDefinition current=i<_worldBiomes.Length?_worldBiomes[i]:_world.defaultBiome;
                    // A role has a negative alias exactly when its biome slot is null.
                    if (!ReferenceEquals(biome,current) || (expected.Alias<0)!=((object)biome==null)) throw new InvalidOperationException("Tree target biome role changed.");
                    if (expected.Alias>=0)
                    {
                        if (biome==null || !VoxelPlay4RuntimeWorldOwnership.Owns(_world,biome)) throw new InvalidOperationException("Tree target biome is not an owned clone.");
                        // Two slots must hold the same biome object exactly when their roles share
                        // an alias. For example, roles 1 and 3 with alias 1 need one object, and
                        // distinct aliases need distinct objects.
                        for(int p=0;p<i;p++) if (ReferenceEquals(biome,_biomes[p])!=(expected.Alias==_image.Biomes[p].Alias)) throw new InvalidOperationException("Tree target biome alias shape differs.");
                        if (!ReferenceEquals(biome.trees, installed?_arrays[i]:_oldArrays[i])) throw new InvalidOperationException("Tree target arrays changed.");
                    }
                }
            }
            /// <summary>
            /// An invalid key means no voxel and yields null. A valid key must map to a non-null
            /// definition owned by the world.
            /// </summary>
            private VoxelDefinition Resolve(ContentKey key)
            {
                if (!key.IsValid) return null;
                VoxelDefinition definition;
                if (!_keys.TryGetValue(key,out definition) || definition==null || !VoxelPlay4RuntimeWorldOwnership.Owns(_world,definition)) throw new InvalidOperationException("Tree voxel key has no current owned frozen binding.");
                return definition;
            }
            /// <summary>
            /// The key map must have one entry per binding row, and each row's key must still
            /// resolve to that row's definition.
            /// </summary>
            private void RequireBindings()
            {
                Passive();
                if (_owner._bindingRows==null||_keys.Count!=_owner._bindingRows.Length) throw new InvalidOperationException("Tree binding vector changed.");
                foreach(VoxelPlay4Binding row in _owner._bindingRows)
                {
                    _image.Check(false);
                    if (!ReferenceEquals(Resolve(_owner._content.GetDeclaration(row.Content).Key),row.Definition))
                        throw new InvalidOperationException("Tree owned stable binding association changed.");
                }
            }
            /// <summary>
            /// Loans the image, reserves budget, captures the biome slots and old tree arrays,
            /// builds the key map and default receipt, creates the models and new tree arrays, and
            /// only after final checks assigns the default and writes the biomes' trees.
            /// </summary>
            internal void Install()
            {
                _image.Loan(); _loan=true;
                NativeEffectiveModelInputs.TreeFields.Qualify();
                NativeTreeDefaultValue image=_image.DefaultBinding;
                // The reservation grows with each image part, and checked arithmetic throws on
                // overflow. For example, 10 roles, 4 models, 100 bits, 20 properties, 30 binding
                // rows and no default give 131072+5120+8192+12800+1280+15360 = 173824.
                long reserve=checked(131072L+512L*_image.Roles.Length+2048L*_image.Models.Length+128L*_image.BitCount+64L*_image.PropertyCount+512L*_owner._bindingRows.Length+(image==null?0L:8704L));
                _ticket=_owner._budget.ReserveAuthorityProof(reserve); ObserveDeadline(); _owner.RequireBeforeInitialization(); Passive();
                if (!ReferenceEquals(image, _image.DefaultBinding)) throw new InvalidOperationException("TREE default target profile changed during admission.");
                // The image has one biome role per world biome plus a final role for the default
                // biome.
                if (_world.biomes.Length+1 != _image.Biomes.Length) throw new InvalidOperationException("Tree target biome role count differs.");
                _worldBiomes=_world.biomes; _default=_world.defaultBiome; _biomes=new BiomeDefinition[_image.Biomes.Length]; _oldArrays=new BiomeTree[_biomes.Length][]; _arrays=new BiomeTree[_biomes.Length][];
                long support=0;
                // The old tree rows are summed across slots, and the sum may not exceed 256. For
                // example, three biomes with 100 old rows each throw at the third.
                for(int i=0;i<_biomes.Length;i++){BiomeDefinition biome=i<_worldBiomes.Length?_worldBiomes[i]:_default;_biomes[i]=biome;_oldArrays[i]=biome==null?null:biome.trees;support+=_oldArrays[i]==null?0:_oldArrays[i].Length;if(support>256L)throw new InvalidOperationException("Tree target old row overlap exceeds256.");}
                RequireBiomeShape(false);
                _keys=new Dictionary<ContentKey,VoxelDefinition>(_owner._bindingRows.Length);
                foreach(VoxelPlay4Binding row in _owner._bindingRows)
                {
                    _image.Check(false);
                    // Every row must be a voxel declaration with a world-owned definition. A
                    // duplicate key makes TryAdd fail and throws.
                    if(_owner._content.GetDeclaration(row.Content).Kind!=ContentKind.Voxel||row.Definition==null||!VoxelPlay4RuntimeWorldOwnership.Owns(_world,row.Definition)||!_keys.TryAdd(_owner._content.GetDeclaration(row.Content).Key,row.Definition))
                        throw new InvalidOperationException("Tree target has an ambiguous or foreign voxel binding.");
                }
                RequireBindings();
                PrepareDefaultAssignment();
                _properties=new List<ModelBitProperty>[_image.PropertyCount];
                for(int i=0;i<_properties.Length;i++){_image.Check(false);_properties[i]=new List<ModelBitProperty>(0);}
                _models=new ModelDefinition[_image.Models.Length];_registered=new bool[_models.Length];_bits=new ModelBit[_models.Length][];_torches=new TorchBit[_models.Length][];
                for(int i=0;i<_models.Length;i++)
                {
                    // Each model becomes world-owned and flagged in _registered immediately after
                    // creation. The deadline, pre-initialization state, bindings and biome shape
                    // are then checked again before it is filled.
                    Passive();ModelDefinition model=ScriptableObject.CreateInstance<ModelDefinition>();_models[i]=model;VoxelPlay4RuntimeWorldOwnership.Own(_world,model);_registered[i]=true;ObserveDeadline();_owner.RequireBeforeInitialization();RequireBindings();RequireBiomeShape(false);
                    // Torch rows get an empty TorchBit array, other rows null, and no model
                    // GameObject is attached.
                    model.hideFlags=HideFlags.DontSave;NativeTreeModelImage.Model row=_image.Models[i];_bits[i]=new ModelBit[row.Bits.Length];model.bits=_bits[i];_torches[i]=row.Torches?new TorchBit[0]:null;model.torches=_torches[i];model.modelGameObject=null;
                    // Each bit resolves its voxel through the frozen key map and shares the
                    // property lists allocated above.
                    for(int b=0;b<model.bits.Length;b++){_image.Check(false);model.bits[b]=row.Bits[b].Create(Resolve(row.Bits[b].Key),_properties);}
                    row.Header.Apply(model);
                }
                for(int i=0;i<_biomes.Length;i++)
                {
                    Passive();NativeTreeModelImage.Biome row=_image.Biomes[i];if(row.Alias<0||!row.HasTrees)continue;
                    // A biome whose alias points at another slot reuses that slot's array instead
                    // of building its own.
                    if(row.Alias!=i)_arrays[i]=_arrays[row.Alias];
                    else{BiomeTree[] output=new BiomeTree[row.Count];_arrays[i]=output;for(int e=0;e<output.Length;e++){NativeTreeModelImage.Role role=_image.Roles[row.Start+e];output[e]=new BiomeTree{tree=_models[role.Model],probability=BitConverter.Int32BitsToSingle(role.Probability)};}}
                }
                // AssignDefault runs before _installed is set, so a failed assignment leaves the
                // installation incomplete and RequireCurrent throws.
                ObserveDeadline();_owner.RequireBeforeInitialization();RequireBindings();RequireBiomeShape(false);RequireStagedData();Passive(); AssignDefault(); _installed=true;
                for(int i=0;i<_biomes.Length;i++){Passive();if(_biomes[i]!=null)_biomes[i].trees=_arrays[i];}
                // After the swap the old arrays are dropped, and RequireCurrent checks the biome
                // shape against _arrays.
                Array.Clear(_oldArrays,0,_oldArrays.Length);_oldArrays=null;
                RequireCurrent();
            }
            /// <summary>
            /// Fails until Install has completed, then re-checks the bindings, the assigned
            /// default, the installed biome arrays and the staged data.
            /// </summary>
            internal void RequireCurrent()
            {
                if(!_installed)throw new InvalidOperationException("Tree model installation did not complete.");
                RequireBindings();RequireDefault(true);RequireBiomeShape(true);RequireStagedData();
            }
        }
    }
}
