/*
 * Captures a set of role-labelled voxel models and their voxel-definition bindings into a
 * snapshot, after bounding every size and rejecting payloads it cannot carry: torches, explicit
 * micro voxels, non-empty property lists and non-empty fallbacks. Capture reserves storage from a
 * budget, records per-model and per-bit facts, and hashes a canonical binary form of those facts
 * with SHA-256. Later reads call RequireCurrent, which re-reads the live rows and bindings and
 * throws if any reference, count or value differs from the snapshot. The tree export path
 * deduplicates models and property lists by reference, in first-appearance order, and writes them
 * into a NativeTreeModelImage. RequireTransferredTreeValues recomputes the same aliases to check
 * an existing image against the snapshot, and every instance operation is bound to the creating
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeEffectiveModelInputs : IDisposable
    {
        /// <summary>
        /// Flat, comparable form of one exported bit. Rotation holds the raw float bits, colors are
        /// packed RGBA, and Property indexes the image's shared property-list table or is -1 for
        /// none. The fallback fields record only whether the definition's micro-voxel data exists
        /// and its scalar settings; palette and index arrays become presence flags.
        /// </summary>
        internal readonly struct TreeBit
        {
            internal readonly int Index;
            internal readonly int Rotation;
            internal readonly int Property;
            internal readonly bool Empty;
            internal readonly bool Smooth;
            internal readonly bool Fallback;
            internal readonly bool Palette;
            internal readonly bool Indices;
            internal readonly bool Mesh;
            internal readonly bool Shared;
            internal readonly bool Placed;
            internal readonly uint Color;
            internal readonly uint Final;
            internal readonly ContentKey Key;
            internal readonly int Layout;
            internal readonly int Height;

            /// <summary>
            /// The parameter order differs from the field order; ComparableTree passes the key, the
            /// fallback flags, layout and height, and then mesh, shared and placed, in exactly this
            /// order.
            /// </summary>
            internal TreeBit(int index, int rotation, int property, bool empty, bool smooth,
                uint color, uint final, ContentKey key, bool fallback, bool palette, bool indices,
                int layout, int height, bool mesh, bool shared, bool placed)
            {
                Index = index; Rotation = rotation; Property = property; Empty = empty; Smooth = smooth;
                Color = color; Final = final; Key = key; Fallback = fallback; Palette = palette;
                Indices = indices; Layout = layout; Height = height; Mesh = mesh; Shared = shared;
                Placed = placed;
            }

            /// <summary>
            /// Re-reads the definition's micro-voxel fallback, requires it to be empty-shaped, and
            /// rejects when its presence, palette or index presence, layout, height or any of the
            /// three flags differs from the captured values. A null definition counts as having no
            /// fallback.
            /// </summary>
            internal void RequireFallback(VoxelDefinition definition)
            {
                MicroVoxels value = definition == null ? null : definition.microVoxels;
                ValidateEmptyFallback(value);
                if ((value != null) != Fallback || value != null &&
                    (Palette != (value.palette != null) || Indices != (value.colorIndices != null) ||
                    Layout != (int)value.layout || Height != value.secondaryTypeHeight || Mesh != value.needsMeshDataUpdate ||
                    Shared != value.isShared || Placed != value.placedInCell))
                    Reject("owned tree voxel fallback differs from the captured values.");
            }

            /// <summary>
            /// Rebuilds a live ModelBit from the captured values, but only after confirming that
            /// the definition's fallback still matches. properties is the alias table, and Property
            /// indexes into it.
            /// </summary>
            internal ModelBit Create(VoxelDefinition definition, List<ModelBitProperty>[] properties)
            {
                RequireFallback(definition);
                // The fully formed value is boxed once for the reflected write.
                ModelBit bit = default;
                bit.voxelIndex = Index;
                FloatBits rotation = default;
                rotation.Bits = Rotation;
                bit.rotation = rotation.Value;
                bit.isEmpty = Empty;
                bit.smoothOverride = Smooth;
                bit.color = Unpack(Color);
                bit.finalColor = Unpack(Final);
                bit.voxelDefinition = definition;
                // SetValue on the box changes that box, so the unboxing cast on the return line
                // carries the property list. Passing bit itself would box a temporary copy, and
                // the write would be lost.
                object value = bit;
                // A negative Property leaves the list null; any other value must lie within
                // properties, or the array access throws.
                TreeFields.Properties.SetValue(value, Property < 0 ? null : properties[Property]);
                return (ModelBit)value;
            }

            /// <summary>
            /// Checks a live bit against the captured values. The definition must be the same
            /// object, the bit must have no explicit micro voxels, the property list must be the
            /// same reference as the aliased entry, and any list present must be empty. Rotation
            /// compares by raw bits, so 0 and -0 differ.
            /// </summary>
            internal bool Matches(ModelBit actual, VoxelDefinition definition, List<ModelBitProperty>[] properties)
            {
                RequireFallback(actual.voxelDefinition);
                return actual.voxelIndex == Index && Bits(actual.rotation) == Rotation &&
                    actual.isEmpty == Empty && actual.smoothOverride == Smooth && Rgba(actual.color) == Color &&
                    Rgba(actual.finalColor) == Final && ReferenceEquals(actual.voxelDefinition, definition) &&
                    actual.microVoxels == null && actual.properties == (Property < 0 ? null : properties[Property]) &&
                    (actual.properties == null || actual.properties.Count == 0);
            }
        }

        /// <summary>
        /// Resolves private fields of ModelBit and ModelDefinition once, in the static initializer.
        /// If a field is missing, static or of another type, Field throws there, so the first use
        /// of TreeFields fails with a type-initialization error instead of writing to the wrong
        /// field.
        /// </summary>
        internal static class TreeFields
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
            internal static readonly FieldInfo Properties = Field(typeof(ModelBit), "_properties",
                typeof(List<ModelBitProperty>));
            internal static readonly FieldInfo XMin = Field(typeof(ModelDefinition), "_xMin", typeof(int));
            internal static readonly FieldInfo XMax = Field(typeof(ModelDefinition), "_xMax", typeof(int));
            internal static readonly FieldInfo YMin = Field(typeof(ModelDefinition), "_yMin", typeof(int));
            internal static readonly FieldInfo YMax = Field(typeof(ModelDefinition), "_yMax", typeof(int));
            internal static readonly FieldInfo ZMin = Field(typeof(ModelDefinition), "_zMin", typeof(int));
            internal static readonly FieldInfo ZMax = Field(typeof(ModelDefinition), "_zMax", typeof(int));
            internal static readonly FieldInfo Bounds = Field(typeof(ModelDefinition), "_bounds", typeof(Bounds));

            static FieldInfo Field(Type owner, string name, Type type)
            {
                FieldInfo value = owner.GetField(name, Flags);
                if (value == null || value.FieldType != type || value.IsStatic)
                    throw new InvalidOperationException("Unsupported tree model field layout: " + name);
                return value;
            }

            /// <summary>
            /// Gate run before each tree export. It requires a 64-bit process and caps the
            /// unmanaged sizes of TreeBit and ModelBit at 96 bytes, Header at 128 bytes, and the
            /// image's Role, Biome and BiomeTree at 16 bytes each.
            /// </summary>
            internal static void Qualify()
            {
                if (Properties == null || Bounds == null || IntPtr.Size != 8 ||
                    UnsafeUtility.SizeOf<TreeBit>() > 96 || UnsafeUtility.SizeOf<ModelBit>() > 96 ||
                    UnsafeUtility.SizeOf<Header>() > 128 || UnsafeUtility.SizeOf<NativeTreeModelImage.Role>() > 16 ||
                    UnsafeUtility.SizeOf<NativeTreeModelImage.Biome>() > 16 ||
                    UnsafeUtility.SizeOf<BiomeTree>() > 16)
                    throw new InvalidOperationException("Tree model storage exceeds its qualified paid strides.");
            }
        }

        /// <summary>
        /// Captured model-level scalars: size, offset, build duration as raw float bits, the three
        /// placement flags, the private min/max extents, and the bounds center and size.
        /// </summary>
        internal readonly struct Header
        {
            readonly int _sx, _sy, _sz, _ox, _oy, _oz, _duration;
            readonly int _xmin, _xmax, _ymin, _ymax, _zmin, _zmax;
            readonly bool _exclusive, _rotation, _fit;
            readonly Vector3 _center, _size;

            /// <summary>
            /// Writes the captured values back onto a model. Public members are assigned directly,
            /// while the private extent and bounds fields are set through the reflected TreeFields
            /// handles.
            /// </summary>
            internal void Apply(ModelDefinition model)
            {
                model.sizeX = _sx; model.sizeY = _sy; model.sizeZ = _sz;
                model.offsetX = _ox; model.offsetY = _oy; model.offsetZ = _oz;
                FloatBits duration = default; duration.Bits = _duration;
                model.buildDuration = duration.Value;
                model.exclusiveTree = _exclusive; model.treeRandomRotation = _rotation; model.fitToTerrain = _fit;
                TreeFields.XMin.SetValue(model, _xmin); TreeFields.XMax.SetValue(model, _xmax);
                TreeFields.YMin.SetValue(model, _ymin); TreeFields.YMax.SetValue(model, _ymax);
                TreeFields.ZMin.SetValue(model, _zmin); TreeFields.ZMax.SetValue(model, _zmax);
                TreeFields.Bounds.SetValue(model, new Bounds(_center, _size));
            }

            /// <summary>
            /// Snapshots a model's header values. Build duration is stored by its bit pattern, so
            /// later comparisons are exact.
            /// </summary>
            internal Header(ModelDefinition model)
            {
                _sx = model.sizeX; _sy = model.sizeY; _sz = model.sizeZ;
                _ox = model.offsetX; _oy = model.offsetY; _oz = model.offsetZ;
                _duration = Bits(model.buildDuration); _exclusive = model.exclusiveTree;
                _rotation = model.treeRandomRotation; _fit = model.fitToTerrain;
                _xmin = model.xMin; _xmax = model.xMax; _ymin = model.yMin;
                _ymax = model.yMax; _zmin = model.zMin; _zmax = model.zMax;
                _center = model.bounds.center; _size = model.bounds.size;
            }

            /// <summary>
            /// Re-snapshots the model and compares every field. Floats compare by bit pattern, so a
            /// NaN equals an identical NaN, while 0 and -0 are unequal.
            /// </summary>
            internal bool Matches(ModelDefinition model)
            {
                Header other = new Header(model);
                return _sx == other._sx && _sy == other._sy && _sz == other._sz &&
                    _ox == other._ox && _oy == other._oy && _oz == other._oz &&
                    _duration == other._duration && _exclusive == other._exclusive &&
                    _rotation == other._rotation && _fit == other._fit && _xmin == other._xmin &&
                    _xmax == other._xmax && _ymin == other._ymin && _ymax == other._ymax &&
                    _zmin == other._zmin && _zmax == other._zmax && SameVector(_center, other._center) &&
                    SameVector(_size, other._size);
            }

            static bool SameVector(Vector3 a, Vector3 b)
            {
                return Bits(a.x) == Bits(b.x) && Bits(a.y) == Bits(b.y) && Bits(a.z) == Bits(b.z);
            }

            /// <summary>
            /// Canonical serialization that feeds the capture digest: thirteen ints and three bools
            /// in a fixed order, then the center and size as raw bits. Reordering these writes
            /// changes every digest.
            /// </summary>
            internal void Write(BinaryWriter writer)
            {
                writer.Write(_sx); writer.Write(_sy); writer.Write(_sz); writer.Write(_ox);
                writer.Write(_oy); writer.Write(_oz); writer.Write(_duration); writer.Write(_exclusive);
                writer.Write(_rotation); writer.Write(_fit); writer.Write(_xmin); writer.Write(_xmax);
                writer.Write(_ymin); writer.Write(_ymax); writer.Write(_zmin); writer.Write(_zmax);
                writer.Write(Bits(_center.x)); writer.Write(Bits(_center.y)); writer.Write(Bits(_center.z));
                writer.Write(Bits(_size.x)); writer.Write(Bits(_size.y)); writer.Write(Bits(_size.z));
            }

            /// <summary>
            /// Read-only accessors used to place exported trees; ymin is the captured lower Y
            /// extent, not the offset.
            /// </summary>
            internal void TreePlacementDimensions(out int sx, out int sy, out int sz, out int ox, out int oy, out int oz, out int ymin)
            { sx = _sx; sy = _sy; sz = _sz; ox = _ox; oy = _oy; oz = _oz; ymin = _ymin; }

            internal void TreePlacementPolicy(out bool exclusive, out bool random, out bool fit)
            { exclusive = _exclusive; random = _rotation; fit = _fit; }
        }

        readonly partial struct BitFacts
        {
            /// <summary>
            /// Captured per-bit values, plus the definition's fallback object and its array
            /// references. These are kept so that later checks can require the very same objects,
            /// not merely equal contents.
            /// </summary>
            readonly int _index, _rotation;
            readonly bool _empty;
            readonly uint _color, _final;
            readonly bool _smooth;
            readonly VoxelDefinition _definition;
            readonly ContentKey _key;
            readonly List<ModelBitProperty> _properties;
            readonly MicroVoxels _fallback;
            readonly ulong[] _grid;
            readonly Color32[] _palette;
            readonly byte[] _indices;
            readonly int _layout, _height;
            readonly bool _needsUpdate, _shared, _placed;

            internal List<ModelBitProperty> TreeProperties => _properties;
            /// <summary>
            /// Converts to the portable TreeBit form with the given property alias. The grid array
            /// itself is not carried over, and palette and indices become presence flags.
            /// </summary>
            internal TreeBit ComparableTree(int property) => new TreeBit(_index,
                _rotation, property, _empty, _smooth, _color, _final, _key, HasFallback,
                _palette != null, _indices != null, _layout, _height, _needsUpdate, _shared, _placed);

            internal bool HasFallback => _fallback != null;

            /// <summary>
            /// key is the binding key resolved for the definition, or the default key when the
            /// definition is null. The fallback is validated as empty-shaped before any of its
            /// members are copied.
            /// </summary>
            internal BitFacts(ModelBit bit, ContentKey key)
            {
                _index = bit.voxelIndex;
                _rotation = Bits(bit.rotation);
                _empty = bit.isEmpty;
                _color = Rgba(bit.color);
                _final = Rgba(bit.finalColor);
                _smooth = bit.smoothOverride;
                _definition = bit.voxelDefinition;
                _key = key;
                _properties = bit.properties;
                _fallback = bit.voxelDefinition != null ? bit.voxelDefinition.microVoxels : null;
                ValidateEmptyFallback(_fallback);
                _grid = _fallback?.gridData;
                _palette = _fallback?.palette;
                _indices = _fallback?.colorIndices;
                _layout = _fallback == null ? 0 : (int)_fallback.layout;
                _height = _fallback?.secondaryTypeHeight ?? 0;
                _needsUpdate = _fallback?.needsMeshDataUpdate ?? false;
                _shared = _fallback?.isShared ?? false;
                _placed = _fallback?.placedInCell ?? false;
            }

            /// <summary>
            /// Identity comparison. The definition, the property list and the fallback arrays must
            /// be the same objects; the scalars must be equal; colors compare in packed form and
            /// rotation by raw bits.
            /// </summary>
            internal bool Matches(ModelBit bit, ContentKey key)
            {
                return _index == bit.voxelIndex && _rotation == Bits(bit.rotation) && _empty == bit.isEmpty &&
                    _color == Rgba(bit.color) && _final == Rgba(bit.finalColor) && _smooth == bit.smoothOverride &&
                    ReferenceEquals(_definition, bit.voxelDefinition) && _key == key && _properties == bit.properties &&
                    FallbackMatches(bit.voxelDefinition != null ? bit.voxelDefinition.microVoxels : null);
            }

            /// <summary>
            /// Validates the live fallback first, so a fallback that has become non-empty is
            /// rejected even when its references are unchanged.
            /// </summary>
            bool FallbackMatches(MicroVoxels value)
            {
                ValidateEmptyFallback(value);
                return _fallback == value && (value == null ||
                    (_grid == value.gridData && _palette == value.palette && _indices == value.colorIndices &&
                    _layout == (int)value.layout && _height == value.secondaryTypeHeight &&
                    _needsUpdate == value.needsMeshDataUpdate &&
                    _shared == value.isShared && _placed == value.placedInCell));
            }
        }

        /// <summary>
        /// Snapshot of one input row: the model reference, its bit and torch arrays, the cache
        /// object and whether Unity considered it alive, the header, and per-bit facts in bit
        /// order.
        /// </summary>
        sealed class ModelFacts
        {
            readonly string _role;
            readonly ModelDefinition _model;
            readonly ModelBit[] _bits;
            readonly TorchBit[] _torches;
            readonly GameObject _cache;
            /// <summary>
            /// Computed with Unity's overloaded inequality, which reports a destroyed object as
            /// null, whereas _cache keeps the raw reference. RequireCurrent compares both, which
            /// detects a cache destroyed after capture.
            /// </summary>
            readonly bool _cacheLive;
            readonly Header _header;
            readonly BitFacts[] _values;

            internal Header TreeHeader => _header;
            internal bool TreeTorches => _torches != null;
            internal ModelDefinition TreeModel => _model;
            internal bool TreeCacheIsNull => ReferenceEquals(_cache, null);
            internal string TreeRole => _role;
            internal BitFacts[] TreeBits => _values;

            /// <summary>
            /// Builds the image model for this row. properties is the image-wide list table in
            /// alias order, and each bit's list must be found in it by reference, or the export
            /// throws.
            /// </summary>
            internal NativeTreeModelImage.Model ExportTree(
                List<ModelBitProperty>[] properties,
                NativeTreeModelImage image)
            {
                // ReferenceEquals is used so that a destroyed cache object, which Unity's equality
                // reports as null, is still rejected.
                if (!ReferenceEquals(_cache, null))
                    Reject("role=" + _role + "; populated or destroyed model cache is unsupported by the portable tree consumer.");
                NativeTreeModelImage.Model result = new NativeTreeModelImage.Model
                {
                    Header = _header,
                    Torches = _torches != null,
                    Bits = new TreeBit[_values.Length]
                };
                for (int i = 0; i < _values.Length; i++)
                {
                    image.Check();
                    int alias = -1;
                    if (_values[i].TreeProperties != null)
                    {
                        for (int a = 0; a < properties.Length; a++)
                        {
                            if (properties[a] == _values[i].TreeProperties) { alias = a; break; }
                        }
                        if (alias < 0)
                            throw new InvalidOperationException("Tree property alias export changed.");
                    }
                    result.Bits[i] = _values[i].ExportTree(alias);
                }
                return result;
            }

            /// <summary>
            /// Resolving each bit's definition here rejects any non-null definition that has no
            /// binding in owner.
            /// </summary>
            internal ModelFacts(NativeModelInputRow row, NativeEffectiveModelInputs owner)
            {
                _role = row.Role; _model = row.Model; _bits = row.Model.bits; _torches = row.Model.torches;
                _cache = row.Model.modelGameObject; _cacheLive = _cache != null;
                _header = new Header(row.Model);
                _values = new BitFacts[_bits.Length];
                for (int i = 0; i < _values.Length; i++)
                    _values[i] = new BitFacts(_bits[i], owner.Resolve(_bits[i].voxelDefinition));
            }

            /// <summary>
            /// Detects any change since capture. It requires the same role string and model object,
            /// a preflight that still passes, the same bit and torch arrays, the same cache object
            /// and liveness, an identical header, and per-bit identity matches in order.
            /// </summary>
            internal void RequireCurrent(NativeModelInputRow row, NativeEffectiveModelInputs owner)
            {
                if (row.Role != _role || !ReferenceEquals(row.Model, _model)) Reject("ordered model role changed.");
                PreflightModel(_model, _role);
                if (_bits != _model.bits || _torches != _model.torches || !ReferenceEquals(_cache, _model.modelGameObject) ||
                    (_model.modelGameObject != null) != _cacheLive || !_header.Matches(_model))
                    Reject("model arrays, effective header or cache identity changed.");
                for (int i = 0; i < _values.Length; i++)
                    if (!_values[i].Matches(_bits[i], owner.Resolve(_bits[i].voxelDefinition)))
                        Reject("ordered effective bit data changed.");
            }

            /// <summary>
            /// Counts bits whose definition carries a fallback. Capture compares this total with
            /// its pre-admission count.
            /// </summary>
            internal int FallbackCount
            {
                get
                {
                    int result = 0;
                    foreach (BitFacts item in _values) if (item.HasFallback) result++;
                    return result;
                }
            }

            /// <summary>
            /// BinaryWriter writes the role as a length-prefixed UTF-8 string; the header, the bit
            /// count and each bit follow in order.
            /// </summary>
            internal void Write(BinaryWriter writer)
            {
                writer.Write(_role);
                _header.Write(writer);
                writer.Write(_values.Length);
                foreach (BitFacts item in _values) item.Write(writer);
            }
        }

        /// <summary>
        /// The overlapping fields reinterpret a float's 32 bits as an int and back without numeric
        /// conversion. This is used for exact float comparison and serialization.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct FloatBits { [FieldOffset(0)] internal float Value; [FieldOffset(0)] internal int Bits; }

        /// <summary>
        /// Keys the resolver by object identity, ignoring any Equals override on the definition
        /// type. RuntimeHelpers.GetHashCode supplies the identity hash that is consistent with
        /// this.
        /// </summary>
        sealed class ReferenceComparer : IEqualityComparer<VoxelDefinition>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(VoxelDefinition x, VoxelDefinition y) { return ReferenceEquals(x, y); }
            public int GetHashCode(VoxelDefinition value) { return RuntimeHelpers.GetHashCode(value); }
        }

        /// <summary>
        /// Per-thread guard against nested Capture calls; it is cleared in Capture's finally block.
        /// </summary>
        [ThreadStatic] static bool _capturing;
        /// <summary>
        /// Emits no byte-order mark and throws on invalid text. An unpaired surrogate in a role or
        /// key therefore fails byte counting instead of being silently replaced.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Recorded when the instance is created; CheckThread compares the current thread against
        /// it.
        /// </summary>
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// The caller's live arrays, kept by reference so RequireCurrent can re-read them.
        /// _bindings and _keys are this instance's own copies, taken at capture.
        /// </summary>
        NativeModelInputRow[] _sourceRows;
        VoxelPlay4Binding[] _sourceBindings;
        FrozenContentRegistry _content;
        VoxelPlay4Binding[] _bindings;
        ContentKey[] _keys;
        /// <summary>
        /// Maps a definition object to its content key; _byHandle maps a handle to its definition.
        /// Both reject duplicates during Capture.
        /// </summary>
        Dictionary<VoxelDefinition, ContentKey> _resolver;
        Dictionary<ContentHandle, VoxelDefinition> _byHandle;
        ModelFacts[] _models;
        /// <summary>
        /// Storage reservation for the resident snapshot; Dispose releases it.
        /// </summary>
        IDisposable _retained;
        /// <summary>
        /// _validating blocks re-entry into RequireCurrent and blocks Dispose while validation
        /// runs.
        /// </summary>
        bool _closed, _disposing, _validating;
        Hash256 _digest;

        /// <summary>
        /// Inverse of Rgba, with red in the low byte and alpha in the high byte. For example,
        /// 0x44332211 unpacks to r=0x11, g=0x22, b=0x33, a=0x44.
        /// </summary>
        static Color32 Unpack(uint value)
        {
            return new Color32((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));
        }

        /// <summary>
        /// Confirms that an image holds exactly what the current snapshot would export for the
        /// first rows rows. It checks role aliases, model headers, torch flags, every bit in
        /// portable form, and the total model, bit and property counts. Aliases are recomputed from
        /// scratch rather than read from the image, at a cost quadratic in rows and bits.
        /// </summary>
        internal void RequireTransferredTreeValues(NativeTreeModelImage image, int rows)
        {
            int aliases = 0, properties = 0, values = 0;
            for (int row = 0; row < rows; row++)
            {
                image.Check();
                int first = FirstTreeModelRow(row);
                int role = 0;
                // A row's model alias is the number of distinct models whose first row comes
                // before this row's first row. For models A, B, A, the rows get aliases 0, 1, 0.
                for (int i = 0; i < first; i++) if (FirstTreeModelRow(i) == i) role++;
                if (image.Roles[row].Model != role)
                    throw new InvalidOperationException("Transfer model role alias changed.");
                // A repeated row shares the model that was already checked at its first row.
                if (first != row) continue;
                if (aliases >= image.Models.Length)
                    throw new InvalidOperationException("Transfer model alias count changed.");
                ModelFacts source = _models[row];
                NativeTreeModelImage.Model target = image.Models[aliases++];
                // Header comparison uses the struct's default field-wise equality.
                if (target == null || !source.TreeHeader.Equals(target.Header) ||
                    source.TreeTorches != target.Torches || target.Bits == null ||
                    target.Bits.Length != source.TreeBits.Length)
                    throw new InvalidOperationException("Transfer model header/bits changed.");
                for (int i = 0; i < source.TreeBits.Length; i++)
                {
                    image.Check();
                    BitFacts bit = source.TreeBits[i];
                    int propertyAlias = -1;
                    if (bit.TreeProperties != null)
                    {
                        propertyAlias = TreePropertyAlias(bit.TreeProperties, rows, image);
                        // The highest alias seen plus one must equal the image's property count,
                        // which holds only when the aliases are dense from zero.
                        properties = Math.Max(properties, checked(propertyAlias + 1));
                    }
                    if (!bit.ComparableTree(propertyAlias).Equals(target.Bits[i]))
                        throw new InvalidOperationException("Transfer model bit values changed.");
                    values++;
                }
            }
            // Every image model, bit and property slot must have been accounted for, with none
            // left over.
            if (aliases != image.Models.Length || values != image.BitCount || properties != image.PropertyCount)
                throw new InvalidOperationException("Transfer model value counts changed.");
        }

        /// <summary>
        /// Returns the earliest row whose model is the same object as this row's model, or the row
        /// itself if there is none; a linear scan.
        /// </summary>
        int FirstTreeModelRow(int row)
        {
            for (int i = 0; i < row; i++)
                if (ReferenceEquals(_models[i].TreeModel, _models[row].TreeModel)) return i;
            return row;
        }

        /// <summary>
        /// Recomputes the export's property alias for a list. It walks distinct models in first-row
        /// order and their bits in order, counting each list reference at its first occurrence, and
        /// returns the count reached when target is met. This reproduces the order in which
        /// ExportTreeValuesCore fills its alias table.
        /// </summary>
        int TreePropertyAlias(List<ModelBitProperty> target, int rows, NativeTreeModelImage image)
        {
            int canonical = 0;
            for (int row = 0; row < rows; row++)
            {
                if (FirstTreeModelRow(row) != row) continue;
                for (int i = 0; i < _models[row].TreeBits.Length; i++)
                {
                    image.Check();
                    List<ModelBitProperty> value = _models[row].TreeBits[i].TreeProperties;
                    if (value == null) continue;
                    if (value == target) return canonical;
                    bool earlier = false;
                    // Scans every earlier bit, both in earlier distinct models and earlier in this
                    // model, to see whether this list was already counted.
                    for (int r = 0; r <= row && !earlier; r++)
                    {
                        if (FirstTreeModelRow(r) != r) continue;
                        int end = r == row ? i : _models[r].TreeBits.Length;
                        for (int j = 0; j < end; j++)
                        {
                            image.Check();
                            if (value == _models[r].TreeBits[j].TreeProperties)
                            {
                                earlier = true;
                                break;
                            }
                        }
                    }
                    if (!earlier) canonical++;
                }
            }
            // Reached only when no bit in the first rows rows holds target.
            throw new InvalidOperationException("Transfer property alias disappeared.");
        }

        /// <summary>
        /// Returns the distinct models of the first treeRows rows in first-appearance order, which
        /// is the same order used for image model aliases. The array has treeRows slots, and slots
        /// past the distinct count stay null. For models A, B, A, the result is A, B, null.
        /// </summary>
        internal ModelDefinition[] TreeRingSourceModels(int treeRows)
        {
            var result = new ModelDefinition[treeRows];
            int count = 0;
            for (int row = 0; row < treeRows; row++)
            {
                ModelDefinition model = _models[row].TreeModel;
                int alias = 0;
                for (; alias < count; alias++) if (ReferenceEquals(result[alias], model)) break;
                if (alias == count) result[count++] = model;
            }
            return result;
        }

        /// <summary>
        /// Export with no default binding.
        /// </summary>
        internal NativeTreeModelImage ExportTreeValues(NativeStorageBudget budget,
            NativeTreeModelAllowance allowance, NativeTreeModelImage.Biome[] biomes,
            NativeTreeModelImage.Role[] roles, int treeRows)
        {
            return ExportTreeValuesCore(budget, allowance, biomes, roles, treeRows, null);
        }

        /// <summary>
        /// Same export, but pin's key and index are also recorded as the image's default binding,
        /// and storage is charged for them.
        /// </summary>
        internal NativeTreeModelImage ExportTreeValuesWithDefault(NativeStorageBudget budget,
            NativeTreeModelAllowance allowance, NativeTreeModelImage.Biome[] biomes,
            NativeTreeModelImage.Role[] roles, int treeRows, NativeTreeDefaultSource pin)
        {
            return ExportTreeValuesCore(budget, allowance, biomes, roles, treeRows, pin);
        }

        /// <summary>
        /// Validates, sizes, reserves and fills a tree image. The first passes assign model aliases
        /// and count bits, key text bytes and distinct property lists under the allowance deadline.
        /// The resulting estimate is reserved from the budget, and the image is built afterwards.
        /// RequireCurrent runs at the start, after construction and at the end, so a source change
        /// between passes is caught.
        /// </summary>
        NativeTreeModelImage ExportTreeValuesCore(NativeStorageBudget budget,
            NativeTreeModelAllowance allowance, NativeTreeModelImage.Biome[] biomes,
            NativeTreeModelImage.Role[] roles, int treeRows, NativeTreeDefaultSource pin)
        {
            allowance.Check();
            RequireCurrent();
            allowance.Check();
            TreeFields.Qualify();
            // end is compared with Stopwatch timestamps, so allowance.End is in timestamp ticks.
            long end = allowance.End;
            var modelAliases = new ModelFacts[treeRows];
            int aliases = 0, bits = 0, selectedProperties = 0;
            long textBytes = 0;
            for (int row = 0; row < treeRows; row++)
            {
                if (Stopwatch.GetTimestamp() >= end) throw new TimeoutException("Tree export expired.");
                ModelFacts model = _models[row];
                int alias = 0;
                for (; alias < aliases; alias++) if (ReferenceEquals(modelAliases[alias].TreeModel, model.TreeModel)) break;
                // The alias is written into the caller's roles array, which is cloned into the
                // image afterwards.
                roles[row].Model = alias;
                if (alias == aliases)
                {
                    if (!model.TreeCacheIsNull)
                        Reject("role=" + model.TreeRole + "; model cache cannot enter a portable tree image.");
                    modelAliases[aliases++] = model;
                    // The length is read unchecked, but the checked addition guards the running
                    // total.
                    bits = checked(bits + unchecked(model.TreeBits.Length));
                }
            }
            for (int model = 0; model < aliases; model++)
                for (int bitIndex = 0; bitIndex < modelAliases[model].TreeBits.Length; bitIndex++)
                {
                    if (Stopwatch.GetTimestamp() >= end) throw new TimeoutException("Tree alias counting expired.");
                    BitFacts bit = modelAliases[model].TreeBits[bitIndex];
                    textBytes = checked(textBytes + bit.TreeKeyBytes);
                    if (bit.TreeProperties == null) continue;
                    bool duplicate = false;
                    // A list counts only at its first occurrence among all earlier bits, in both
                    // earlier models and earlier in this model.
                    for (int earlierModel = 0; earlierModel <= model && !duplicate; earlierModel++)
                    {
                        int limit = earlierModel == model ? bitIndex : modelAliases[earlierModel].TreeBits.Length;
                        for (int j = 0; j < limit; j++)
                        {
                            // The deadline is polled once every 256 inner iterations to limit
                            // timestamp reads.
                            if ((j & 255) == 0 && Stopwatch.GetTimestamp() >= end)
                                throw new TimeoutException("Tree alias counting expired.");
                            if (modelAliases[earlierModel].TreeBits[j].TreeProperties == bit.TreeProperties)
                            { duplicate = true; break; }
                        }
                    }
                    if (!duplicate) selectedProperties++;
                }
            // Size estimate. For example, 2 rows, 1 distinct model, 10 bits, no lists and 100 text
            // bytes give 131072+1024+1024+1280+0+400 = 134800.
            long image = checked(131072L + 512L * treeRows + 1024L * aliases +
                128L * bits + 64L * selectedProperties + 4L * textBytes);
            if (pin != null) image = checked(image + 512L + NativeTreeDefaultSource.StringBytes(pin.Key));
            IDisposable imageStorage = budget.ReserveAuthorityProof(image);
            NativeTreeModelImage result = null;
            try
            {
            result = new NativeTreeModelImage(budget, _content, allowance, selectedProperties, bits, imageStorage);
            // The image now owns the reservation. Clearing the local keeps the catch block from
            // releasing it a second time.
            imageStorage = null;
            // string.Copy gives the parsed key its own string instance instead of sharing pin's.
            if (pin != null) result.DefaultBinding = new NativeTreeDefaultValue(ContentKey.Parse(string.Copy(pin.Key)), pin.Index);
            result.Check(true);
            RequireCurrent();
            result.Check();
            result.Biomes = (NativeTreeModelImage.Biome[])biomes.Clone();
            result.Roles = (NativeTreeModelImage.Role[])roles.Clone();
            result.Models = new NativeTreeModelImage.Model[aliases];
            // The alias table is filled in the same model-then-bit first-occurrence order that
            // TreePropertyAlias recomputes.
            var propertyAliases = new List<ModelBitProperty>[selectedProperties];
            int property = 0;
            for (int model = 0; model < aliases; model++)
                foreach (BitFacts bit in modelAliases[model].TreeBits)
                {
                    result.Check();
                    List<ModelBitProperty> value = bit.TreeProperties;
                    if (value == null) continue;
                    int alias = 0;
                    for (; alias < property; alias++) if (propertyAliases[alias] == value) break;
                    if (alias == property) propertyAliases[property++] = value;
                }
            for (int model = 0; model < aliases; model++)
                result.Models[model] = modelAliases[model].ExportTree(propertyAliases, result);
            // Clears the temporary table so it keeps no references to the models' lists.
            Array.Clear(propertyAliases, 0, propertyAliases.Length);
            result.Check(true);
            RequireCurrent();
            result.Check();
            NativeTreeModelImage exported = result;
            // Nulling result before returning keeps the catch block from disposing an image that
            // now belongs to the caller.
            result = null;
            return exported;
            }
            catch
            {
                // Cleanup disposes the partial image, or the bare reservation if the image was
                // never created. If cleanup itself throws, the allowance clock is retired, and a
                // cleanup-failure exception replaces the original one.
                var fault = new NativeModelCaptureCleanup(result, imageStorage, null);
                try { fault.Dispose(); }
                catch
                {
                    allowance.RetireClock();
                    throw new NativeModelCaptureCleanupFailure(fault);
                }
                throw;
            }
        }

        /// <summary>
        /// Revalidates before returning, so a digest is never read for a changed or disposed
        /// snapshot.
        /// </summary>
        internal Hash256 Digest { get { RequireCurrent(); return _digest; } }

        static int Bits(float value)
        {
            FloatBits bits = default;
            bits.Value = value;
            return bits.Bits;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Packs r into bits 0-7, g into bits 8-15, b into bits 16-23 and a into bits 24-31.
        /// </summary>
        static uint Rgba(Color32 value)
        {
            return value.r | ((uint)value.g << 8) | ((uint)value.b << 16) | ((uint)value.a << 24);
        }
        static void Reject(string reason) { throw new InvalidOperationException("Effective model inputs: " + reason); }

        /// <summary>
        /// Admits a snapshot in three passes over the same live rows and bindings. The first pass
        /// measures sizes and runs preflight, and storage is reserved after it. The second and
        /// third passes must reproduce the first pass's totals, so a graph that changes while
        /// reservation runs is rejected. The per-model facts are then serialized into a fixed-size
        /// buffer and hashed. On any failure, NativeModelCaptureCleanup releases whatever was
        /// created or reserved.
        /// </summary>
        internal static NativeEffectiveModelInputs Capture(NativeModelInputRow[] rows,
            IReadOnlyList<VoxelPlay4Binding> bindings, FrozenContentRegistry content, NativeStorageBudget budget)
        {
            if (rows == null || bindings == null || content == null || budget == null) throw new ArgumentNullException();
            // Only a real array is accepted, because the snapshot keeps this array by reference
            // and RequireCurrent re-reads it.
            if (!(bindings is VoxelPlay4Binding[])) Reject("binding storage must be a concrete array.");
            VoxelPlay4Binding[] capturedBindings = (VoxelPlay4Binding[])bindings;
            if (_capturing) throw new InvalidOperationException("Model input capture is already active on this thread.");
            _capturing = true;
            NativeEffectiveModelInputs result = null;
            IDisposable retained = null;
            IDisposable scratch = null;
            try
            {
                int bindingCount = capturedBindings.Length;
                if (bindingCount < 0 || bindingCount > content.Count) Reject("binding inventory exceeds the frozen registry.");
                // valueBytes counts bits, not bytes; its cap is 262144 across all rows.
                long roleBytes = 0, valueBytes = 0, keyBytes = 0, maxKeyBytes = 0, fallbacks = 0;
                if (rows.Length > 256) Reject("more than 256 model rows.");
                foreach (NativeModelInputRow row in rows)
                {
                    if (row.Role == null || row.Role.Length == 0 || Utf8.GetByteCount(row.Role) > 512) Reject("invalid bounded role.");
                    roleBytes = checked(roleBytes + Utf8.GetByteCount(row.Role));
                    PreflightModel(row.Model, row.Role);
                    valueBytes = checked(valueBytes + unchecked(row.Model.bits.Length));
                    fallbacks = checked(fallbacks + CountFallbacks(row.Model));
                    if (valueBytes > 262144) Reject("total bit count exceeds 262144.");
                }
                for (int i = 0; i < bindingCount; i++)
                {
                    VoxelPlay4Binding binding = capturedBindings[i];
                    ContentDeclaration declaration = content.GetDeclaration(binding.Content);
                    if (binding.Definition == null || declaration.Kind != ContentKind.VoxelDefinition) Reject("invalid voxel binding.");
                    long key = Utf8.GetByteCount(declaration.Key.Value);
                    keyBytes = checked(keyBytes + key);
                    maxKeyBytes = Math.Max(maxKeyBytes, key);
                }
                // Example: 1 row, 100 bits, 2 bindings, 4 role bytes, 20 key bytes, a 12-byte
                // longest key and no fallbacks give resident 35424, build 15284 and transfer
                // 23500.
                long resident = checked(8192 + 1024L * rows.Length + 256L * valueBytes + 256L * bindingCount + 4L * (roleBytes + keyBytes));
                long build = checked(1024 + (long)rows.Length * 256 + roleBytes + valueBytes * (128 + maxKeyBytes) + 512 * fallbacks);
                long transfer = checked(8192 + build + 2 * maxKeyBytes);
                // A null reservation is treated as a refusal, the same as a thrown one.
                retained = budget.ReserveAuthorityProof(resident) ?? throw new InvalidOperationException("Model retained storage was not admitted.");
                scratch = budget.ReserveAuthorityProof(transfer) ?? throw new InvalidOperationException("Model scratch storage was not admitted.");
                // From here on, every pass must reproduce the totals measured before storage was
                // reserved.
                if (capturedBindings.Length != bindingCount) Reject("binding count changed during admission.");
                long observedValues = 0, observedFallbacks = 0;
                foreach (NativeModelInputRow row in rows)
                {
                    PreflightModel(row.Model, row.Role);
                    observedValues = checked(observedValues + unchecked(row.Model.bits.Length));
                    observedFallbacks = checked(observedFallbacks + CountFallbacks(row.Model));
                }
                if (observedValues != valueBytes || observedFallbacks != fallbacks) Reject("model count changed during admission.");
                result = new NativeEffectiveModelInputs
                {
                    _sourceRows = rows,
                    _sourceBindings = capturedBindings,
                    _content = content,
                    _retained = retained,
                    _bindings = new VoxelPlay4Binding[bindingCount],
                    _keys = new ContentKey[bindingCount],
                    _resolver = new Dictionary<VoxelDefinition, ContentKey>(bindingCount, ReferenceComparer.Instance),
                    _byHandle = new Dictionary<ContentHandle, VoxelDefinition>(bindingCount),
                    _models = new ModelFacts[rows.Length]
                };
                retained = null; // exception cleanup ownership has been transferred.
                for (int i = 0; i < bindingCount; i++)
                {
                    VoxelPlay4Binding binding = capturedBindings[i];
                    ContentKey key = content.GetDeclaration(binding.Content).Key;
                    if (binding.Definition == null || content.GetDeclaration(binding.Content).Kind != ContentKind.VoxelDefinition ||
                        Utf8.GetByteCount(key.Value) > maxKeyBytes) Reject("binding changed during admission.");
                    // TryAdd fails on a second binding for the same definition object or the same
                    // content handle, which would make resolution ambiguous.
                    if (!result._resolver.TryAdd(binding.Definition, key) || !result._byHandle.TryAdd(binding.Content, binding.Definition))
                        Reject("voxel binding association is ambiguous.");
                    result._bindings[i] = binding;
                    result._keys[i] = key;
                }
                observedValues = 0; observedFallbacks = 0; long observedRoleBytes = 0;
                foreach (NativeModelInputRow row in rows)
                {
                    if (row.Role == null || row.Role.Length == 0 || Utf8.GetByteCount(row.Role) > 512) Reject("role changed during admission.");
                    observedRoleBytes = checked(observedRoleBytes + Utf8.GetByteCount(row.Role));
                    PreflightModel(row.Model, row.Role);
                    observedValues = checked(observedValues + unchecked(row.Model.bits.Length));
                    observedFallbacks = checked(observedFallbacks + CountFallbacks(row.Model));
                }
                if (observedValues != valueBytes || observedRoleBytes != roleBytes || observedFallbacks != fallbacks) Reject("modeled graph changed during admission.");
                // Resolving every bit before building facts rejects an unbound definition before
                // any ModelFacts exists.
                foreach (NativeModelInputRow row in rows)
                    foreach (ModelBit bit in row.Model.bits) result.Resolve(bit.voxelDefinition);
                for (int i = 0; i < rows.Length; i++) result._models[i] = new ModelFacts(rows[i], result);
                result.RequireCurrent();
                long variable = 0;
                foreach (ModelFacts model in result._models) variable = checked(variable + model.FallbackCount);
                if (variable != fallbacks) Reject("owned fallback count changed during admission.");
                if (build > int.MaxValue) Reject("canonical storage exceeds Int32.");
                // The stream wraps a buffer of exactly build bytes and cannot grow, so output
                // larger than the estimate throws and goes through cleanup. GetBuffer is allowed
                // because the stream is created publicly visible.
                byte[] buffer = new byte[(int)build];
                using (MemoryStream stream = new MemoryStream(buffer, 0, (int)build, true, true))
                {
                    // SetLength(0) makes Length count only what the writer produces, and that
                    // count bounds the hashed range.
                    stream.SetLength(0);
                    // leaveOpen keeps the stream usable for hashing after the writer is disposed.
                    using (BinaryWriter writer = new BinaryWriter(stream, Utf8, true))
                    {
                        // The format tag is written first as a length-prefixed string; changing it
                        // changes every digest.
                        writer.Write("IxdeZa.POST-native-Init.EffectiveModelData.v2");
                        writer.Write(result._models.Length);
                        foreach (ModelFacts model in result._models) model.Write(writer);
                        writer.Flush();
                    }
                    using (SHA256 digest = SHA256.Create())
                        result._digest = Hash256.FromBytes(digest.ComputeHash(stream.GetBuffer(), 0, checked((int)stream.Length)));
                }
                result.RequireCurrent();
                // Scratch storage covered only the serialization, so it is released on success,
                // while the retained reservation stays with result.
                scratch.Dispose();
                scratch = null;
                NativeEffectiveModelInputs success = result;
                result = null;
                return success;
            }
            catch
            {
                // Whichever of result, scratch and retained is still non-null at this point is
                // released. retained is null once result has taken ownership of it.
                var failure = new NativeModelCaptureCleanup(result, scratch, retained);
                try { failure.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(failure); }
                throw;
            }
            finally { _capturing = false; }
        }

        /// <summary>
        /// Rejects anything the snapshot cannot represent: a subclass of ModelDefinition,
        /// dimensions outside 1..256, more than 65536 bits, any torch, non-finite duration or
        /// bounds, out-of-range indices, non-finite rotation, explicit micro voxels, a non-empty
        /// fallback, non-empty properties, or a non-empty bit without a definition.
        /// </summary>
        static void PreflightModel(ModelDefinition model, string role)
        {
            if (model == null || model.GetType() != typeof(ModelDefinition)) Reject("missing or unsupported model type.");
            if (model.sizeX < 1 || model.sizeX > 256 || model.sizeY < 1 || model.sizeY > 256 || model.sizeZ < 1 || model.sizeZ > 256) Reject("invalid bounded dimensions.");
            // Each dimension is at most 256, so total is at most 16777216; it bounds voxelIndex.
            int total = checked(model.sizeX * model.sizeY * model.sizeZ);
            if (model.bits == null || model.bits.Length > 65536) Reject("missing or oversized bits.");
            if (model.torches != null && model.torches.Length != 0) Reject("torch payloads are unsupported.");
            if (!Finite(model.buildDuration) || !FiniteVector(model.bounds.center) || !FiniteVector(model.bounds.size))
                Reject("nonfinite model scalar.");
            int index = 0;
            foreach (ModelBit bit in model.bits)
            {
                if (bit.voxelIndex < 0 || bit.voxelIndex >= total || !Finite(bit.rotation)) Reject("invalid bit index or rotation.");
                if (bit.microVoxels != null)
                    Reject("role=" + role + "; bit=" + index + "; explicit micro payload unsupported.");
                if (bit.voxelDefinition != null) ValidateEmptyFallback(bit.voxelDefinition.microVoxels);
                if (bit.properties != null && bit.properties.Count != 0) Reject("property payloads are unsupported.");
                if (!bit.isEmpty && bit.voxelDefinition == null) Reject("nonempty bit has no voxel definition.");
                index++;
            }
        }

        static int CountFallbacks(ModelDefinition model)
        {
            int result = 0;
            foreach (ModelBit bit in model.bits)
                if (bit.voxelDefinition != null && bit.voxelDefinition.microVoxels != null) result++;
            return result;
        }

        /// <summary>
        /// A null fallback passes. Otherwise, the fallback must be an exact MicroVoxels with zero
        /// count, no prototype or secondary type, layout 0..2, height 0..16, empty or null palette
        /// and indices, and a grid of exactly 64 masks that are all zero.
        /// </summary>
        static void ValidateEmptyFallback(MicroVoxels value)
        {
            if (value == null) return;
            if (value.GetType() != typeof(MicroVoxels) || value.count != 0 || value.prototype != null ||
                value.secondaryType != null || (int)value.layout < 0 || (int)value.layout > 2 ||
                value.secondaryTypeHeight < 0 || value.secondaryTypeHeight > 16 ||
                value.gridData == null || value.gridData.Length != 64 ||
                (value.palette != null && value.palette.Length != 0) ||
                (value.colorIndices != null && value.colorIndices.Length != 0))
                Reject("unsupported or malformed empty fallback data.");
            foreach (ulong mask in value.gridData) if (mask != 0UL) Reject("nonzero empty fallback grid.");
        }
        static bool FiniteVector(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        /// <summary>
        /// A null definition maps to the default key; any other definition must have been bound
        /// during Capture, or the call rejects.
        /// </summary>
        ContentKey Resolve(VoxelDefinition definition)
        {
            if (definition == null) return default(ContentKey);
            ContentKey key;
            if (!_resolver.TryGetValue(definition, out key)) Reject("model voxel definition has no frozen stable binding.");
            return key;
        }

        /// <summary>
        /// Runs on the owning thread on an open instance, and never re-entrantly. It compares the
        /// live inventories' lengths, each binding's handle, definition identity and registry key,
        /// and then each model row.
        /// </summary>
        internal void RequireCurrent()
        {
            CheckThread();
            if (_closed) throw new ObjectDisposedException("NativeEffectiveModelInputs");
            if (_validating) throw new InvalidOperationException("Model validation is already active.");
            _validating = true;
            try
            {
                if (_sourceBindings.Length != _bindings.Length || _sourceRows.Length != _models.Length)
                    Reject("source inventory changed.");
                for (int i = 0; i < _bindings.Length; i++)
                {
                    VoxelPlay4Binding source = _sourceBindings[i], captured = _bindings[i];
                    if (source.Definition == null || source.Content != captured.Content || !ReferenceEquals(source.Definition, captured.Definition) ||
                        _content.GetDeclaration(source.Content).Key != _keys[i])
                        Reject("stable binding association changed.");
                }
                for (int i = 0; i < _models.Length; i++) _models[i].RequireCurrent(_sourceRows[i], this);
            }
            finally { _validating = false; }
        }

        void CheckThread()
        { if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Model data belongs to its original thread."); }

        /// <summary>
        /// Allowed only on the owning thread, and not during validation or another dispose. It
        /// marks the instance closed, drops all references and releases the retained reservation; a
        /// second call finds _retained null and releases nothing.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (_disposing || _validating) throw new InvalidOperationException("Model data is in use.");
            _disposing = true;
            _closed = true;
            try
            {
                _sourceRows = null; _sourceBindings = null; _models = null; _resolver = null; _byHandle = null;
                _bindings = null; _keys = null; _content = null;
                if (_retained != null) { _retained.Dispose(); _retained = null; }
            }
            finally { _disposing = false; }
        }
    }
}
