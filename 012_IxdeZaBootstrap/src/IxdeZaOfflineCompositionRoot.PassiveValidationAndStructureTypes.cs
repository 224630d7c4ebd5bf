/*
 * Nested helpers of the offline composition root fall into three groups. The prepared passive
 * validation's teardown and its receipt types snapshot object references, headers, versions and
 * reflected field descriptors at capture time. Each later Require call re-checks them and throws
 * InvalidOperationException or NotSupportedException as soon as any captured identity or value
 * differs. A projectile collision query wraps an inner world query, shortens a ray to the nearest
 * living animal or eligible figure, and logs each such meeting. A tick clock can freeze and resume
 * ability time across frames, and the remaining classes carry structure placement, ground,
 * profiling and ward state for the root's own methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private sealed partial class TemplateSourceCaptureRequest
        {
            internal sealed partial class PreparedPassiveValidation : IDisposable
            {
                /// <summary>
                /// Releases every reference the validation holds and disposes the members it owns.
                /// It must pass RequireThread and refuses to run while a pass is marked busy, so
                /// teardown cannot pull state out from under work in progress.
                /// </summary>
                public void Dispose()
                {
                    RequireThread();
                    // Throwing here, before any field is touched, leaves the object intact so
                    // Dispose can be called again once the busy pass ends.
                    if (_busy)
                    {
                        throw new InvalidOperationException("Prepared ROOT validation is busy.");
                    }

                    _closed = true;
                    _request = null;
                    _preset = null;
                    _bindingRegistry = null;
                    _registry = null;
                    _bindings = null;
                    _content = null;
                    _nativeExecution = null;
                    _model = null;
                    _seed = null;
                    _columnSource = null;
                    _materialSource = null;
                    _producerSource = null;
                    _cleanupFacts = null;
                    _cleanupCount = 0;
                    _runtimeFieldType = null;
                    // Receipt-style collections are cleared in place before the reference is
                    // dropped, so any other reference to the same instance also sees them emptied.
                    if (_qualifiedCompositionFacts != null)
                    {
                        _qualifiedCompositionFacts.Clear();
                        _qualifiedCompositionFacts = null;
                    }

                    _compositionFacts = null;
                    // The graph facts are handed to _graphSourceCleanup to clear, so this block
                    // has to stay ahead of the line that nulls _graphSourceCleanup. Swapping them
                    // would dereference null whenever graph facts exist.
                    if (_graphFacts != null)
                    {
                        _graphSourceCleanup.ClearFamilyTransferFacts(_graphFacts);
                        _graphFacts = null;
                    }

                    _graphSourceCleanup = null;
                    // Both transfer receipts are cleared rather than just dropped, which releases
                    // every reference they pinned: envelopes, arrays, the pin, the seed and the
                    // environment.
                    if (_wholeTreeReceipt != null)
                    {
                        _wholeTreeReceipt.Clear();
                        _wholeTreeReceipt = null;
                    }

                    if (_readyReceipt != null)
                    {
                        _readyReceipt.Clear();
                        _readyReceipt = null;
                    }

                    _imageModels = null;
                    _imageRing = null;
                    // Struct-valued headers, witnesses and the growth LUT receipt cannot be null,
                    // so they are reset by assigning fresh default values.
                    _orientationHeader = new NativeVegetationOrientationHeader();
                    _growthSourceHeader = new NativeExplicitVegetationGrowthHeader();
                    _growthImageHeader = new NativeExplicitVegetationGrowthHeader();
                    _growthHolder = null;
                    _growthOption = false;
                    _growthLut = new GrowthLutReceipt();
                    _nativeGrowthProfile = 0;
                    _nativeSourceWitness = new NativeDerivedGrowthWitness();
                    _nativeImageWitness = new NativeDerivedGrowthWitness();
                    _nativeSeedBorrow = null;
                    _imageCurrent = null;
                    _imageGroup = null;
                    _payload = null;
                    _payloadDigest = null;
                    _payloadOwner = null;
                    _groupPayloads = null;
                    _groupDigests = null;
                    _groupOwners = null;
                    // From here on the members the validation owns are disposed, each only when
                    // present and then nulled, so a second Dispose passes over them instead of
                    // disposing twice. The two cleanup tickets come last, after the payload hash,
                    // column, material and producer.
                    if (_payloadHash != null)
                    {
                        _payloadHash.Dispose();
                        _payloadHash = null;
                    }

                    if (_column != null)
                    {
                        _column.Dispose();
                        _column = null;
                    }

                    if (_material != null)
                    {
                        _material.Dispose();
                        _material = null;
                    }

                    if (_producer != null)
                    {
                        _producer.Dispose();
                        _producer = null;
                    }

                    if (_compositionCleanupTicket != null)
                    {
                        _compositionCleanupTicket.Dispose();
                        _compositionCleanupTicket = null;
                    }

                    if (_cleanupTicket != null)
                    {
                        _cleanupTicket.Dispose();
                        _cleanupTicket = null;
                    }
                }

                /// <summary>
                /// Identity snapshot of a whole-tree transfer. It records the source envelope held
                /// by a NativeWholeTreeSource, the ring's whole-tree image, every array on both
                /// sides, the reflected field list, the borrowed seed and the default-voxel pin, so
                /// later Require calls can prove none of them was swapped or rebound.
                /// </summary>
                private sealed class WholeTreeTransferReceipt
                {
                    internal NativeWholeTreeSource Holder;
                    internal NativeWholeTreeEnvelope Source;
                    internal NativeWholeTreeEnvelope Image;
                    internal NativeWholeTreeSkip[] SourceSkip;
                    internal NativeWholeTreeSkip[] ImageSkip;
                    internal NativeWholeTreeRead[] SourceReads;
                    internal NativeWholeTreeRead[] ImageReads;
                    internal NativeReadyCell[] SourceCells;
                    internal NativeReadyCell[] ImageCells;
                    internal NativeReadyMetadata[] SourceMetadata;
                    internal NativeReadyMetadata[] ImageMetadata;
                    internal NativeReadyBinding[] SourceBindings;
                    internal NativeReadyBinding[] ImageBindings;
                    internal string[] SourceKeys;
                    internal string[] ImageKeys;
                    internal NativeWholeTreeCache[] SourceCache;
                    internal NativeWholeTreeCache[] ImageCache;
                    internal FieldInfo[] Fields;
                    internal NativeRootSeedInputs SeedBorrow;
                    internal NativeTreeDefaultSource DefaultPin;
                    internal VoxelPlayEnvironment Environment;
                    internal NativeTreeDefaultValue DefaultValue;
                    internal VoxelDefinition DefaultDefinition;
                    internal VoxelDefinition[] DefaultTable;
                    internal FieldInfo DefaultVersionField;
                    internal NativeWholeTreeHeader SourceHeader;
                    internal NativeWholeTreeHeader ImageHeader;
                    internal ContentKey DefaultKey;
                    internal int DefaultIndex;
                    internal int DefaultCount;
                    internal int DefaultVersion;
                    internal int ValueVersion;
                    internal int ValueIndex;

                    /// <summary>
                    /// Copies every reference and scalar from the holder, ring image and pin into
                    /// this receipt, then calls Require with the same arguments. A capture whose
                    /// inputs already break the rules, such as a default binding whose version is
                    /// not 1, throws instead of returning.
                    /// </summary>
                    internal void Capture(NativeWholeTreeSource holder,
                        NativeTreeRingImage ring, NativeTreeDefaultSource pin,
                        NativeRootSeedInputs seed, VoxelPlayEnvironment environment)
                    {
                        Holder = holder; Source = holder.Envelope;
                        Image = ring.WholeTree;
                        SourceSkip = Source.Skip; SourceReads = Source.Reads;
                        SourceCells = Source.Cells; SourceMetadata = Source.Metadata;
                        SourceBindings = Source.Bindings; SourceKeys = Source.Keys;
                        SourceCache = Source.Cache;
                        ImageSkip = Image.Skip; ImageReads = Image.Reads;
                        ImageCells = Image.Cells; ImageMetadata = Image.Metadata;
                        ImageBindings = Image.Bindings; ImageKeys = Image.Keys;
                        ImageCache = Image.Cache;
                        SourceHeader = Source.Header; ImageHeader = Image.Header;
                        Fields = holder.Fields; SeedBorrow = seed;
                        // Environment is taken from the pin, not from the environment argument;
                        // Require then insists that the argument is that same instance.
                        Environment = pin.Environment; DefaultPin = pin;
                        DefaultValue = ring.Models.DefaultBinding;
                        DefaultDefinition = pin.Definition; DefaultTable = pin.Table;
                        DefaultVersionField = pin.VersionField;
                        DefaultIndex = pin.Index; DefaultCount = pin.Count;
                        DefaultVersion = pin.Version;
                        // The default binding's key, version and source index are copied out so
                        // Require can catch a binding that keeps the same reference but has its
                        // contents changed.
                        DefaultKey = DefaultValue.Key;
                        ValueVersion = DefaultValue.Version;
                        ValueIndex = DefaultValue.SourceIndex;
                        Require(holder, ring, pin, seed, environment);
                    }

                    /// <summary>
                    /// Throws InvalidOperationException if anything captured differs now. Arrays
                    /// and objects are compared by reference, so an array replaced by an
                    /// equal-content copy still fails, while a change to an element inside a kept
                    /// array passes. Headers use their own Same comparison.
                    /// </summary>
                    internal void Require(NativeWholeTreeSource holder,
                        NativeTreeRingImage ring, NativeTreeDefaultSource pin,
                        NativeRootSeedInputs seed, VoxelPlayEnvironment environment)
                    {
                        // Beyond identity, the check fixes shape rules. There must be exactly 19
                        // reflected fields and the source header must match the image header. The
                        // default binding must be at version 1, with a source index equal to the
                        // pin's index. The pin's key must equal the captured key's Value, and the
                        // caller's environment must be the pin's environment.
                        if (!ReferenceEquals(holder, Holder)
                            || !ReferenceEquals(holder.Envelope, Source)
                            || !ReferenceEquals(ring.WholeTree, Image)
                            || !SourceHeader.Same(Source.Header)
                            || !ImageHeader.Same(Image.Header)
                            || !SourceHeader.Same(ImageHeader)
                            || !ReferenceEquals(Source.Skip, SourceSkip)
                            || !ReferenceEquals(Source.Reads, SourceReads)
                            || !ReferenceEquals(Source.Cells, SourceCells)
                            || !ReferenceEquals(Source.Metadata, SourceMetadata)
                            || !ReferenceEquals(Source.Bindings, SourceBindings)
                            || !ReferenceEquals(Source.Keys, SourceKeys)
                            || !ReferenceEquals(Source.Cache, SourceCache)
                            || !ReferenceEquals(Image.Skip, ImageSkip)
                            || !ReferenceEquals(Image.Reads, ImageReads)
                            || !ReferenceEquals(Image.Cells, ImageCells)
                            || !ReferenceEquals(Image.Metadata, ImageMetadata)
                            || !ReferenceEquals(Image.Bindings, ImageBindings)
                            || !ReferenceEquals(Image.Keys, ImageKeys)
                            || !ReferenceEquals(Image.Cache, ImageCache)
                            || !ReferenceEquals(holder.Fields, Fields)
                            || Fields == null || Fields.Length != 19
                            || !ReferenceEquals(seed, SeedBorrow)
                            || !ReferenceEquals(holder.SeedBorrow, seed)
                            || !ReferenceEquals(pin, DefaultPin)
                            || !ReferenceEquals(pin.Environment, Environment)
                            || !ReferenceEquals(Environment, environment)
                            || !ReferenceEquals(pin.Definition, DefaultDefinition)
                            || !ReferenceEquals(pin.Table, DefaultTable)
                            || !ReferenceEquals(pin.VersionField, DefaultVersionField)
                            || pin.Index != DefaultIndex
                            || pin.Count != DefaultCount
                            || pin.Version != DefaultVersion
                            || pin.Key != DefaultKey.Value
                            || !ReferenceEquals(ring.Models.DefaultBinding, DefaultValue)
                            || DefaultValue.Version != ValueVersion
                            || ValueVersion != 1
                            || DefaultValue.SourceIndex != ValueIndex
                            || ValueIndex != DefaultIndex
                            || DefaultValue.Key != DefaultKey)
                        {
                            throw new InvalidOperationException("WholeTREE original source/image/default/seed receipt changed.");
                        }
                    }

                    /// <summary>
                    /// Drops every reference so the receipt no longer keeps the source, image, pin
                    /// or environment alive. The key and both headers return to default values,
                    /// while the integer snapshots keep their last values until the next Capture
                    /// overwrites them.
                    /// </summary>
                    internal void Clear()
                    {
                        Holder = null;
                        Source = Image = null;
                        SourceSkip = ImageSkip = null;
                        SourceReads = ImageReads = null;
                        SourceCells = ImageCells = null;
                        SourceMetadata = ImageMetadata = null;
                        SourceBindings = ImageBindings = null;
                        SourceKeys = ImageKeys = null;
                        SourceCache = ImageCache = null;
                        Fields = null;
                        SeedBorrow = null;
                        DefaultPin = null;
                        Environment = null;
                        DefaultValue = null;
                        DefaultDefinition = null;
                        DefaultTable = null;
                        DefaultVersionField = null;
                        DefaultKey = new ContentKey();
                        SourceHeader = ImageHeader = new NativeWholeTreeHeader();
                    }
                }

                /// <summary>
                /// Identity snapshot of a ready-write transfer. It covers the
                /// NativeReadyWriteSource, its source envelope, the separate image envelope, all
                /// paired arrays, the three reflected fields, and the lookup byte array with its
                /// two versions and its length.
                /// </summary>
                private sealed class ReadyTransferReceipt
                {
                    internal NativeReadyWriteSource Holder;
                    internal NativeReadyWriteEnvelope Source;
                    internal NativeReadyWriteEnvelope Image;
                    internal NativeReadySkip[] SourceSkip;
                    internal NativeReadySkip[] ImageSkip;
                    internal NativeDeferredWriteRow[] SourceRows;
                    internal NativeDeferredWriteRow[] ImageRows;
                    internal NativeReadyCell[] SourceCells;
                    internal NativeReadyCell[] ImageCells;
                    internal NativeReadyMetadata[] SourceMetadata;
                    internal NativeReadyMetadata[] ImageMetadata;
                    internal NativeReadyBinding[] SourceBindings;
                    internal NativeReadyBinding[] ImageBindings;
                    internal string[] SourceKeys;
                    internal string[] ImageKeys;
                    internal NativeReadyHeader SourceHeader;
                    internal NativeReadyHeader ImageHeader;
                    internal FieldInfo[] Fields;
                    internal byte[] Lookup;
                    internal int LookupVersion;
                    internal int DefinitionVersion;
                    internal int Length;

                    internal void Capture(NativeReadyWriteSource holder,
                        NativeReadyWriteEnvelope image)
                    {
                        // Capture refuses a header type larger than 48 bytes, a null holder or
                        // image, and any holder not at stage 2. Require repeats the stage 2 check
                        // on every call.
                        if (UnsafeUtility.SizeOf<NativeReadyHeader>() > 48
                            || holder == null || holder.Stage != 2 || image == null)
                        {
                            throw new InvalidOperationException("READY prepared graph links incomplete.");
                        }
                        Holder = holder; Source = holder.Envelope; Image = image;
                        SourceSkip = Source.Skip; SourceRows = Source.Rows;
                        SourceCells = Source.Cells; SourceMetadata = Source.Metadata;
                        SourceBindings = Source.Bindings; SourceKeys = Source.Keys;
                        ImageSkip = Image.Skip; ImageRows = Image.Rows;
                        ImageCells = Image.Cells; ImageMetadata = Image.Metadata;
                        ImageBindings = Image.Bindings; ImageKeys = Image.Keys;
                        SourceHeader = Source.Header; ImageHeader = Image.Header;
                        Fields = holder.Fields; Lookup = holder.Lookup;
                        LookupVersion = holder.LookupVersion;
                        DefinitionVersion = holder.DefinitionVersion;
                        // A null lookup is recorded as length 0; Require compares the live length
                        // the same way, so null stays comparable without a null dereference.
                        Length = Lookup == null ? 0 : Lookup.Length;
                        Require(holder, image);
                    }

                    /// <summary>
                    /// Throws InvalidOperationException on any change since Capture. That covers a
                    /// different holder or image, a holder no longer at stage 2, a header mismatch,
                    /// a replaced array, and changed lookup versions or length.
                    /// </summary>
                    internal void Require(NativeReadyWriteSource holder,
                        NativeReadyWriteEnvelope image)
                    {
                        // The three reflected fields must be, in this exact order,
                        // NativeReadyLayout.Lookup, LookupVersion and DefinitionsVersion, each
                        // compared by reference.
                        if (!ReferenceEquals(holder, Holder) || holder.Stage != 2
                            || !ReferenceEquals(holder.Envelope, Source)
                            || !ReferenceEquals(image, Image)
                            || !SourceHeader.Same(Source.Header)
                            || !ImageHeader.Same(Image.Header)
                            || !SourceHeader.Same(ImageHeader)
                            || !ReferenceEquals(Source.Skip, SourceSkip)
                            || !ReferenceEquals(Source.Rows, SourceRows)
                            || !ReferenceEquals(Source.Cells, SourceCells)
                            || !ReferenceEquals(Source.Metadata, SourceMetadata)
                            || !ReferenceEquals(Source.Bindings, SourceBindings)
                            || !ReferenceEquals(Source.Keys, SourceKeys)
                            || !ReferenceEquals(Image.Skip, ImageSkip)
                            || !ReferenceEquals(Image.Rows, ImageRows)
                            || !ReferenceEquals(Image.Cells, ImageCells)
                            || !ReferenceEquals(Image.Metadata, ImageMetadata)
                            || !ReferenceEquals(Image.Bindings, ImageBindings)
                            || !ReferenceEquals(Image.Keys, ImageKeys)
                            || !ReferenceEquals(holder.Fields, Fields)
                            || !ReferenceEquals(holder.Lookup, Lookup)
                            || holder.LookupVersion != LookupVersion
                            || holder.DefinitionVersion != DefinitionVersion
                            || (Lookup == null ? 0 : Lookup.Length) != Length
                            || Fields == null || Fields.Length != 3
                            || !ReferenceEquals(Fields[0], NativeReadyLayout.Lookup)
                            || !ReferenceEquals(Fields[1],
                                NativeReadyLayout.LookupVersion)
                            || !ReferenceEquals(Fields[2],
                                NativeReadyLayout.DefinitionsVersion))
                        {
                            throw new InvalidOperationException("READY original typed receipt/arrays/LUT changed.");
                        }
                    }

                    /// <summary>
                    /// Drops every reference the receipt holds. The headers and integer snapshots
                    /// are left as they are and are overwritten by the next Capture.
                    /// </summary>
                    internal void Clear()
                    {
                        Holder = null;
                        Source = Image = null;
                        SourceSkip = ImageSkip = null;
                        SourceRows = ImageRows = null;
                        SourceCells = ImageCells = null;
                        SourceMetadata = ImageMetadata = null;
                        SourceBindings = ImageBindings = null;
                        SourceKeys = ImageKeys = null;
                        Fields = null; Lookup = null;
                    }
                }

                /// <summary>
                /// Value-type snapshot of the growth lookup: the reflected field vector, the byte
                /// array, its version and length, and the three field descriptors. Being a struct,
                /// Capture changes only the copy it is called on, so it has to be called on the
                /// stored field itself for the snapshot to stick.
                /// </summary>
                private struct GrowthLutReceipt
                {
                    internal FieldInfo[] Vector;
                    internal byte[] Bytes;
                    internal FieldInfo ArrayField;
                    internal FieldInfo LookupVersionField;
                    internal FieldInfo DefinitionsVersionField;
                    internal int Version;
                    internal int Length;

                    internal void Capture(NativeVegetationOrientationSource holder,
                        VoxelPlayEnvironment environment)
                    {
                        // Caps the struct's size, as UnsafeUtility reports it, at 64 bytes; a
                        // larger layout throws NotSupportedException before anything is captured.
                        if (UnsafeUtility.SizeOf<GrowthLutReceipt>() > 64)
                        {
                            throw new NotSupportedException("Growth LUT receipt exceeds paid64 bytes.");
                        }
                        Vector = holder.LookupFields; Bytes = holder.Lookup;
                        Version = holder.LookupVersion;
                        // A null field vector is the absent profile. It is accepted only with no
                        // byte array and a version of 0, and then nothing else is captured, so
                        // Require stops after its first identity check.
                        if (Vector == null)
                        {
                            if (Bytes != null || Version != 0)
                            {
                                throw new InvalidOperationException("Growth LUT absent profile changed.");
                            }
                            return;
                        }
                        // When present, the vector must hold exactly three descriptors and a byte
                        // array must exist alongside it.
                        if (Vector.Length != 3 || Bytes == null)
                        {
                            throw new InvalidOperationException("Growth LUT vector shape changed.");
                        }
                        // Slot order is fixed: index 0 is the byte-array field, 1 the lookup
                        // version, 2 the definitions version. Each is then checked by name and
                        // type before the first Require.
                        ArrayField = Vector[0]; LookupVersionField = Vector[1];
                        DefinitionsVersionField = Vector[2]; Length = Bytes.Length;
                        Check(ArrayField, "lightIntensityByType", typeof(byte[]));
                        Check(LookupVersionField, "lightIntensityLookupVersion",
                            typeof(int));
                        Check(DefinitionsVersionField, "voxelDefinitionsVersion",
                            typeof(int));
                        Require(holder, environment);
                    }

                    /// <summary>
                    /// Accepts a descriptor only if it is declared directly on
                    /// VoxelPlayEnvironment, is the runtime's own RuntimeFieldInfo type and not
                    /// another FieldInfo subclass, and has exactly the given name and field type.
                    /// Anything else throws NotSupportedException.
                    /// </summary>
                    private static void Check(FieldInfo field, string name, Type type)
                    {
                        if (field == null || field.DeclaringType != typeof(VoxelPlayEnvironment)
                            || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo"
                            || field.Name != name || field.Name.Length > 64
                            || field.FieldType != type)
                        {
                            throw new NotSupportedException("Growth LUT exact descriptor profile changed.");
                        }
                    }

                    /// <summary>
                    /// Confirms that the holder still exposes the same vector, byte array and
                    /// version. For a present profile it then reads the live values off the
                    /// environment by reflection.
                    /// </summary>
                    internal void Require(NativeVegetationOrientationSource holder,
                        VoxelPlayEnvironment environment)
                    {
                        if (!ReferenceEquals(holder.LookupFields, Vector)
                            || !ReferenceEquals(holder.Lookup, Bytes)
                            || holder.LookupVersion != Version)
                        {
                            throw new InvalidOperationException("Growth LUT source receipt changed.");
                        }
                        if (Vector == null) return;
                        // The environment's array field must still hold the captured byte array
                        // instance, and both int fields must equal the single captured Version.
                        // For example, with Version 7, a lookup version of 7 and a definitions
                        // version of 8 throws.
                        if (Vector.Length != 3 || !ReferenceEquals(Vector[0], ArrayField)
                            || !ReferenceEquals(Vector[1], LookupVersionField)
                            || !ReferenceEquals(Vector[2], DefinitionsVersionField)
                            || Bytes.Length != Length
                            || !ReferenceEquals(ArrayField.GetValue(environment), Bytes)
                            || (int)LookupVersionField.GetValue(environment) != Version
                            || (int)DefinitionsVersionField.GetValue(environment) != Version)
                        {
                            throw new InvalidOperationException("Growth LUT native identity/version/length changed.");
                        }
                    }
                }

                private struct CleanupFact
                {
                    internal object Owner;
                    internal object Value;
                    internal FieldInfo Field;
                    internal int Index;
                    internal bool MemberField;
                }
            }
        }

        /// <summary>
        /// Collision query decorator that keeps the inner query's world hit but lets a living
        /// animal or eligible figure in between cut the projectile short, recording where each such
        /// cut happens.
        /// </summary>
        private sealed class SpellBystanderQuery : IIxdeZaAbilityProjectileCollisionQuery
        {
            private readonly IxdeZaOfflineCompositionRoot _root;

            public IIxdeZaAbilityProjectileCollisionQuery Inner { get; }
            /// <summary>
            /// Meetings accumulate across calls; this class only appends to the list and never
            /// removes from it.
            /// </summary>
            public readonly List<Meeting> Met = new List<Meeting>();

            public SpellBystanderQuery(IxdeZaOfflineCompositionRoot root,
                IIxdeZaAbilityProjectileCollisionQuery inner)
            {
                _root = root;
                Inner = inner;
            }

            /// <summary>
            /// Returns the stopping point as a fraction of the segment from start to end, and true
            /// if anything was hit. For example, take a segment from (0,0,0) to (10,0,0) with a
            /// world hit at 0.8, an animal hitbox at distance 3 and a figure at 5. The animal gives
            /// 0.3 and the figure's 0.5 is not closer, so the result is true with fraction 0.3 and
            /// a meeting at (3,0,0).
            /// </summary>
            public bool TryGetWorldHitFraction(Vector3 start, Vector3 end,
                out float fraction)
            {
                bool hitWorld = Inner.TryGetWorldHitFraction(start, end, out fraction);
                // With no world hit the fraction becomes positive infinity, which acts as an
                // unlimited bound for the actor scans below. If no actor is hit either, the caller
                // receives false with that infinite fraction.
                if (!hitWorld) fraction = float.PositiveInfinity;

                Vector3 travel = end - start;
                float distance = travel.magnitude;
                // A segment of near-zero length has no direction to cast along, so the inner
                // result is returned unchanged, including any infinity set above.
                if (distance <= 0.00001f) return hitWorld;
                Vector3 direction = travel / distance;
                Ray ray = new Ray(start, direction);

                float limit = fraction;
                IxdeZaWildlife.Animal animal = null;
                IxdeZaFigure figure = null;
                // Without wildlife the animal scan is skipped; figures are still checked.
                if (_root._wildlife != null)
                {
                    IReadOnlyList<IxdeZaWildlife.Animal> herd = _root._wildlife.Animals;
                    for (int i = 0; i < herd.Count; i++)
                    {
                        IxdeZaWildlife.Animal beast = herd[i];
                        if (beast == null || beast.Dead || beast.Hitbox == null
                            || !beast.Hitbox.enabled) continue;
                        RaycastHit hit;
                        // Collider.Raycast tests only this hitbox and is capped at the segment
                        // length, so hits beyond end are ignored.
                        if (!beast.Hitbox.Raycast(ray, out hit, distance)) continue;
                        float fromStart = Mathf.Clamp01(hit.distance / distance);
                        // The 0.0001 tolerance lets an animal hit up to 0.0001 beyond the current
                        // best still take over, so among near-equal animal hits the later one in
                        // the herd list wins.
                        if (fromStart > limit + 0.0001f) continue;
                        limit = fromStart;
                        animal = beast;
                        figure = null;
                    }
                }

                IReadOnlyList<IxdeZaFigure> figures = _root._figures;
                for (int i = 0; i < figures.Count; i++)
                {
                    IxdeZaFigure body = figures[i];
                    // Figures that are inactive, indoors, fainted or without a placement are never
                    // struck. The cast to object makes the placement check a plain reference test,
                    // bypassing any equality operator the placement type defines.
                    if (body == null || !body.isActiveAndEnabled
                        || body.Indoors || body.Fainted
                        || (object)body.Placement == null) continue;
                    float hitDistance;
                    // FigureRayDistance reports the distance along the unit direction at which the
                    // ray meets this figure; figures it reports no hit for are skipped.
                    if (!FigureRayDistance(body, start, direction, distance,
                            out hitDistance)) continue;
                    float fromStart = Mathf.Clamp01(hitDistance / distance);
                    // Unlike the animal scan, a figure must be strictly closer. On an exact tie an
                    // animal already chosen is kept, and among figures the earlier one in the list
                    // is kept.
                    if (fromStart >= limit) continue;
                    limit = fromStart;
                    figure = body;
                    animal = null;
                }

                // If neither scan found an actor, the inner query's answer stands untouched.
                if (animal == null && figure == null) return hitWorld;
                // Exactly one of animal and figure is non-null here, because each scan clears the
                // other when it takes the lead. The meeting point is the segment position at the
                // winning fraction.
                fraction = limit;
                Met.Add(new Meeting(Vector3.Lerp(start, end, fraction),
                    animal, figure));
                // True is returned even when the world itself was not hit, because an actor
                // stopped the projectile.
                return true;
            }

            /// <summary>
            /// Record of one interception: the world point, plus whichever of animal or figure was
            /// struck, with the other left null.
            /// </summary>
            public readonly struct Meeting
            {
                public Meeting(Vector3 point, IxdeZaWildlife.Animal animal,
                    IxdeZaFigure figure)
                {
                    Point = point;
                    Animal = animal;
                    Figure = figure;
                }

                public Vector3 Point { get; }
                public IxdeZaWildlife.Animal Animal { get; }
                public IxdeZaFigure Figure { get; }
            }
        }

        /// <summary>
        /// Tick source for abilities during startup. Before the first resume it reports floor(now ×
        /// ticksPerSecond) directly; after a hold and resume it reports the frozen tick plus the
        /// time elapsed since the resume anchor.
        /// </summary>
        private sealed class StartupAbilityClock
        {
            // Held, the reading is the frozen tick; resumed, elapsed accrues
            // from the first read on a later frame.
            private readonly uint _ticksPerSecond;
            private bool _held;
            /// <summary>
            /// Set once a resume has taken its anchor; from then on, readings are relative to
            /// _anchor instead of absolute.
            /// </summary>
            private bool _anchored;
            /// <summary>
            /// True between Resume and the first Read on a later frame; readings stay frozen during
            /// that window.
            /// </summary>
            private bool _resumePending;
            private int _attempt;
            private int _resumeFrame;
            private ulong _tick;
            private double _anchor;

            /// <summary>
            /// The rate is fixed for the clock's lifetime, and zero is refused outright.
            /// </summary>
            public StartupAbilityClock(uint ticksPerSecond)
            {
                if (ticksPerSecond == 0u) throw new ArgumentOutOfRangeException(
                    "ticksPerSecond");
                _ticksPerSecond = ticksPerSecond;
            }

            /// <summary>
            /// Example at 20 ticks per second: a Hold at now 2.5 freezes 50, and Resume comes on
            /// frame 100. A Read on frame 100 returns 50, and the first Read on frame 101 at now
            /// 3.0 anchors there and also returns 50. A later Read at now 3.26 returns 50 +
            /// floor(0.26 × 20) = 55.
            /// </summary>
            public ulong Read(double now, int frame)
            {
                if (_held) return _tick;
                if (_resumePending)
                {
                    // Reads on the same frame as the resume stay frozen, so every reader in that
                    // frame gets the same tick.
                    if (frame == _resumeFrame) return _tick;
                    // The first later read becomes the anchor, so neither the held time nor the
                    // rest of the resume frame is counted.
                    _anchor = now;
                    _anchored = true;
                    _resumePending = false;
                    return _tick;
                }
                if (!_anchored)
                    return (ulong)Math.Floor(now * _ticksPerSecond);
                // Elapsed time is clamped at zero so a now earlier than the anchor cannot move the
                // tick backwards. The sum is checked, so overflow throws OverflowException instead
                // of wrapping.
                return checked(_tick + (ulong)Math.Floor(
                    Math.Max(0d, now - _anchor) * _ticksPerSecond));
            }

            /// <summary>
            /// Freezes the clock at its current reading and tags the hold with an attempt number;
            /// only a Resume with that same number can release it.
            /// </summary>
            public void Hold(int attempt, double now, int frame)
            {
                // Read runs before _held is set, so the frozen value is the live reading. Holding
                // again while already held keeps the existing frozen tick and only rebinds the
                // attempt, and any pending resume is cancelled.
                _tick = Read(now, frame); _attempt = attempt;
                _held = true; _resumePending = false;
            }

            public void Resume(int attempt, int frame)
            {
                // A resume for a stale attempt, or when the clock is not held, is ignored, so a
                // late resume from an earlier attempt cannot release a newer hold.
                if (!_held || attempt != _attempt) return;
                _held = false; _resumePending = true; _resumeFrame = frame;
            }
        }

        private sealed class StructureGenerationPrepare
        {
            public StructurePrepareContext Context;
            public int GroundCursor;
        }

        private sealed partial class StructureLandFollow
        {
            public int[] Lift;
            public bool[] Bare;
            public ContentHandle Sheet;
            public ContentHandle Under;
            /// <summary>
            /// SheetY is the y level of the sheet layer in the structure's local cell grid;
            /// IsGround and SheetAt both branch on it.
            /// </summary>
            public int SheetY;
            public StructureGroundMaterials Ground;
            public VoxelValue Turf;
            public VoxelValue Soil;
            public int Lifted;
            public int Sunk;
            public int Highest;
            public int Lowest;
            public int LevelColumns;
            public int BareColumns;

            /// <summary>
            /// Decides whether the cell at local (x, y, z) is ground: either the Sheet cell at
            /// SheetY, or one of up to two Under cells in an unbroken Under run directly below a
            /// Sheet cell. Coordinates are not bounds-checked, so callers must stay inside the
            /// grid.
            /// </summary>
            public bool IsGround(ContentHandle[] cells, int sizeX, int sizeZ,
                int x, int y, int z)
            {
                if (!Sheet.IsValid) return false;
                // Cells are laid out x fastest, then z, then y. For sizeX 4 and sizeZ 3, cell (1,
                // 2, 2) sits at (2 × 3 + 2) × 4 + 1 = 33.
                ContentHandle cell = cells[(y * sizeZ + z) * sizeX + x];
                if (y == SheetY) return cell == Sheet;
                // Only the two levels just under the sheet qualify. With SheetY 5, y 3 counts only
                // when the cells at y 3 and 4 are Under and y 5 is Sheet; y 2 or y 6 never counts.
                if (y >= SheetY || y < SheetY - 2 || cell != Under) return false;
                for (int above = y + 1; above < SheetY; above++)
                {
                    if (cells[(above * sizeZ + z) * sizeX + x] != Under)
                        return false;
                }
                return cells[(SheetY * sizeZ + z) * sizeX + x] == Sheet;
            }

            /// <summary>
            /// Picks content for a sheet-level or other cell at local (x, y, z). When Ground is
            /// present it uses ground materials sampled at the site's world column; otherwise it
            /// uses the stored Turf and Soil. An empty value falls back to Sheet or Under.
            /// </summary>
            public ContentHandle SheetAt(IsekaiStructureSite site,
                int x, int y, int z)
            {
                VoxelValue turf = Turf; VoxelValue soil = Soil;
                if (Ground != null)
                {
                    Ground.At(site.OriginX + x, site.OriginZ + z, out turf, out soil);
                }
                // SheetY gets the turf layer; every other y, above or below, gets the soil layer.
                return y == SheetY
                    ? (!turf.IsEmpty ? turf.Content : Sheet)
                    : (!soil.IsEmpty ? soil.Content : Under);
            }
        }

        /// <summary>
        /// Mutable per-placement state carried across frames as public fields with no behaviour of
        /// its own. Nominal and Site are separate fields, so the site in use can differ from the
        /// nominal one.
        /// </summary>
        private sealed class StructurePlacementJob
        {
            public IsekaiStructureSite Nominal;
            public IsekaiStructureSite Site;
            public ContentHandle[] Cells;
            public bool Settled;
            public bool Grounded;
            public bool HasRoadLevel;
            public int RoadLevel;
            /// <summary>
            /// WaterFloor starts at int.MinValue, the lowest value an int can hold, instead of 0.
            /// </summary>
            public int WaterFloor = int.MinValue;
            public float[] Heights;
            public int LatticeX;
            public int LatticeZ;
            public int LatticeCountX;
            public int LatticeCountZ;
            public int HeightCursor;
            public Stopwatch SettleTimer;
            public List<ChunkCoord> Chunks;
            public Dictionary<ChunkCoord, List<VoxelWrite>> Writes;
            public HashSet<ChunkCoord> OpenSky;
            public string SkipReason;
            public bool WideSearch;
            public long CutVolume;
            public long FillVolume;
            public long EarthworksVolume;
            public Dictionary<long, int> WorkedGround;
            public int SkyColumns;
            public int FootprintColumns;
            public List<IsekaiStructureSite> SitedNeighbours;
            public bool Spread;
            public List<EarthworksCutColumn> TidyColumns;
            public bool Tidied;
            public int TidyWaitFrames;
            public VoxelAddress Marker;
            public VoxelValue MarkerValue;
            public VoxelAddress WardCore;
            public VoxelValue WardCrystal;
            public int Cursor;
            public int Rejections;
            public int GeneratedCutCleared;
            public int GeneratedCutColumns;
            public int WaitFrames;
            public bool MarkerChecked;
            public bool Recorded;
            public bool Built;
            public bool Finished;
            public bool WaitLogged;
            public StructureBuildProfile Profile;

            // EN: Land placements pull their ground off the frame. CN:
            // 陆上落位把地面采样移出帧。
            public Task<StructurePlacementJob> Preparing;
            public float SettleSpread;
            public Task<StructureGroundChoice> Choosing;
            public Task<float[]> Sampling;
            public bool Sited;
            public int PendingGroundCursor;
            public StructurePrepareContext PendingContext;
            public Dictionary<ChunkCoord, int> ChunkOrder;
        }

        private sealed class StructureGroundChoice
        {
            public bool Found;
            public int ArrivalX;
            public int ArrivalZ;
            public int GroundY;
            public float Spread;
            public string SkipReason;
            public long EarthworksVolume;
        }

        /// <summary>
        /// Accumulates timing and counts for one structure build. Touch stamps the start time once
        /// and counts distinct frames, and Describe formats the totals as one line of key=value
        /// pairs.
        /// </summary>
        private sealed class StructureBuildProfile
        {
            /// <summary>
            /// A Start of -1 and a LastFrame of -1 mark the profile as not yet touched; Describe
            /// reports 0 seconds until the first Touch.
            /// </summary>
            public float Start = -1f;
            public int LastFrame = -1;
            public int Frames;
            public double LatticeMs;
            public double PrepareMs;
            public double EarthworksMs;
            public double GenerateMs;
            public double CommitMs;
            public double ClearMs;
            public int Generated;
            public int Committed;
            public int SkySkipped;
            public int ClearSkipped;

            public void Touch()
            {
                if (Start < 0f) Start = UnityEngine.Time.realtimeSinceStartup;
                // Several calls within one frame count once, because only a new Time.frameCount
                // increments Frames.
                if (LastFrame == UnityEngine.Time.frameCount) return;
                LastFrame = UnityEngine.Time.frameCount;
                Frames++;
            }

            /// <summary>
            /// Seconds get two decimals and millisecond totals none. ToString is called without a
            /// format provider, so the current culture decides the decimal separator.
            /// </summary>
            public string Describe()
            {
                return "seconds=" + (Start < 0f ? 0f
                    : UnityEngine.Time.realtimeSinceStartup - Start).ToString("F2")
                    + " frames=" + Frames.ToString()
                    + " latticeMs=" + LatticeMs.ToString("F0")
                    + " prepareMs=" + PrepareMs.ToString("F0")
                    + " earthworksMs=" + EarthworksMs.ToString("F0")
                    + " generated=" + Generated.ToString()
                    + " generateMs=" + GenerateMs.ToString("F0")
                    + " committed=" + Committed.ToString()
                    + " commitMs=" + CommitMs.ToString("F0")
                    + " skySkipped=" + SkySkipped.ToString()
                    + " clearSkipped=" + ClearSkipped.ToString()
                    + " clearMs=" + ClearMs.ToString("F0");
            }
        }

        /// <summary>
        /// Adapter that exposes the root's structure-ward test and rejection note through
        /// IRootVoxelWriteWard, holding no state beyond the root reference.
        /// </summary>
        private sealed class StructureWard : IRootVoxelWriteWard
        {
            private readonly IxdeZaOfflineCompositionRoot _root;
            public StructureWard(IxdeZaOfflineCompositionRoot root) { _root = root; }
            public bool IsWarded(VoxelAddress address) { return _root.IsStructureWarded(address); }
            public void NoteRejected(VoxelAddress address) { _root.NoteStructureWardRejection(address); }
        }

        private sealed class StructurePrepareContext
        {
            public IsekaiStructureSite Host;
            public FrozenVoxelShapeGraph Shapes;
            public HashSet<ContentHandle> Gates;
            public bool HasFoundation;
            public VoxelValue Rock;
            public VoxelValue Turf;
            public VoxelValue Soil;
            public StructureGroundMaterials Ground;
            public List<IsekaiStructureSite> Neighbours;
            public IsekaiStructureSite Site;

            // EN: Native noise snapshot for ground neighbour sampling.
            // CN: 地面邻居采样使用的原生噪声快照。
            public Terrain3DGenerator SurfaceTerrain;
            public int SurfaceScratchLength;
            public bool FollowsLand;
            public HashSet<UnityEngine.Vector2Int> RoadKeepOut;
        }

        private sealed partial class StructureTidyCells
        {
            /// <summary>
            /// These are readonly, so they are set once when the object is built and cannot be
            /// rebound afterwards.
            /// </summary>
            private readonly IxdeZaOfflineCompositionRoot _root;
            private readonly VoxelPlayEnvironment _environment;
            private readonly IsekaiStructureSite _host;
        }
    }
}
