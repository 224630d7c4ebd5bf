/*
 * Captures a box of a Voxel Play world, at most 64 cells per axis, into a voxel design document.
 * The work is spread over frames and stays on the thread that created the session. Begin checks
 * the bounds and an optional selection mask, maps native voxel type indexes to frozen registry
 * keys, and records a fence for each chunk the box overlaps. Step reads cells in x-fastest order
 * into a paged buffer and the document builder within a per-frame time budget, and checks the
 * fences before and after. Complete rechecks fences and bindings, compares live chunk arrays with
 * what was read, and scans for per-cell payloads before it builds the document. Any mismatch goes
 * through Reject, which records an error and releases all per-capture state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelDesignCaptureSession
    {
        /// <summary>
        /// Hard cap on cells read by one Step call; a larger maximumCells argument is clamped to
        /// this.
        /// </summary>
        public const int MaxCellsPerStep = 1024;
        public const double FrameBudgetMilliseconds = 2.0;
        /// <summary>
        /// Step stops reading once the time spent in the current frame, across Step and Complete
        /// calls, reaches this many milliseconds.
        /// </summary>
        private const double CellBudgetMilliseconds = 1.75;

        /// <summary>
        /// Managed id of the constructing thread; CheckThread throws on any public call from
        /// another thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private readonly VoxelPlayEnvironment _environment;
        private readonly FrozenContentRegistry _registry;
        private readonly VoxelPlay4Binding[] _bindings;
        /// <summary>
        /// Native definition index to binding. Begin fills it and Release clears it, so it is empty
        /// outside a running or ready capture.
        /// </summary>
        private readonly Dictionary<ushort, Binding> _mapping = new Dictionary<ushort, Binding>();
        private readonly ChunkRevisionStore _revisions;
        private readonly Func<ContentKey> _activeDimension;
        private readonly Func<int> _frameId;
        private readonly ContentKey[] _packs;
        /// <summary>
        /// One fence per chunk overlapping the box, keyed by chunk coordinate, used by Fence, Read
        /// and Complete.
        /// </summary>
        private readonly Dictionary<ChunkCoord, ChunkFence> _chunks = new Dictionary<ChunkCoord, ChunkFence>();
        private WorldDefinition _world;
        private VoxelPlayTerrainGenerator _generator;
        private ContentKey _dimension;
        private bool _smoothTerrain;
        private Vector3Int _min;
        private Vector3Int _max;
        private Vector3Int _size;
        private Vector3Int _pivot;
        /// <summary>
        /// Voxel read for each cell in capture order, with default voxels at excluded cells so that
        /// positions line up with cell indexes.
        /// </summary>
        private CaptureBuffer<Voxel> _observed;
        private VoxelDesignDocumentBuilder _builder;
        private VoxelDesignDocument _prototype;
        private VoxelDesignNativeComparer _comparer;
        /// <summary>
        /// Live voxel arrays of the overlapped chunks, ordered x fastest, then y, then z across the
        /// chunk grid, and handed to the comparer in Complete.
        /// </summary>
        private Voxel[][] _nativeChunks;
        private int _volume;
        /// <summary>
        /// One bit per cell, low bit first within each byte; null means every cell is included.
        /// </summary>
        private byte[] _includedMask;
        /// <summary>
        /// Starts at -1 so the first frame id seen resets _frameSpent.
        /// </summary>
        private int _frame = -1;
        private double _frameSpent;

        /// <summary>
        /// Stays Cancelled until Begin runs, and returns to it on Cancel.
        /// </summary>
        public VoxelDesignCaptureStatus Status { get; private set; } = VoxelDesignCaptureStatus.Cancelled;
        public VoxelDesignCaptureError Error { get; private set; }
        public int CapturedCells { get; private set; }
        public bool NativeComparisonEnabled => VoxelDesignNativeComparer.IsBurstEnabled;

        /// <summary>
        /// The constructor checks the arguments, copies the bindings, takes the pack list back from
        /// a throwaway prototype document, prewarms the comparer, and builds and discards a
        /// one-cell document.
        /// </summary>
        public VoxelDesignCaptureSession(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry registry,
            IReadOnlyList<VoxelPlay4Binding> bindings,
            ChunkRevisionStore revisions,
            Func<ContentKey> activeDimension,
            IReadOnlyList<ContentKey> requiredPacks,
            Func<int> frameId = null)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            _environment = environment;
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
            _activeDimension = activeDimension ?? throw new ArgumentNullException(nameof(activeDimension));
            // Defaults to Unity's Time.frameCount; a caller may supply any other counter that
            // changes once per frame.
            _frameId = frameId ?? (() => Time.frameCount);
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            // More than 4096 bindings is refused before anything is copied.
            if (bindings.Count > 4096)
                throw new ArgumentException("Too many native bindings.", nameof(bindings));
            _bindings = new VoxelPlay4Binding[bindings.Count];
            for (var index = 0; index < bindings.Count; index++) _bindings[index] = bindings[index];
            var prototype = new VoxelDesignDocument(
                "capture", "capture",
                new VoxelDesignPoint(0, 0, 0), new VoxelDesignPoint(1, 1, 1), new VoxelDesignPoint(0, 0, 0),
                requiredPacks,
                Array.Empty<ContentKey>(),
                Array.Empty<VoxelDesignCell>(),
                new[] { true });
            // _packs is filled from prototype.RequiredPacks, as the document type exposes it, not
            // from the raw requiredPacks argument.
            _packs = new ContentKey[prototype.RequiredPacks.Count];
            for (var index = 0; index < _packs.Length; index++) _packs[index] = prototype.RequiredPacks[index];
            VoxelDesignNativeComparer.Prewarm();
            var builder = new VoxelDesignDocumentBuilder(
                "capture", "capture",
                new VoxelDesignPoint(0, 0, 0), new VoxelDesignPoint(1, 1, 1), new VoxelDesignPoint(0, 0, 0),
                _packs);
            // The one-cell document uses the first binding's key only if the registry knows it as
            // a stable runtime object. An unknown handle or a validation failure falls back to an
            // empty cell.
            var first = default(ContentKey);
            if (_bindings.Length > 0)
                try
                {
                    var binding = _registry.GetDeclaration(_bindings[0].Content);
                    if (binding.Kind == ContentKind.StableRuntimeObject) first = binding.Key;
                }
                catch (ArgumentOutOfRangeException) { }
            if (first.IsValid)
            {
                try { builder.AppendCell(first, 0, 0, 0, 255, 0); }
                catch (VoxelDesignValidationException) { builder.AppendEmpty(); }
            }
            else builder.AppendEmpty();
            // The finished document is only kept alive to this point; no field holds it.
            GC.KeepAlive(builder.Complete().WithMetadata("capture", "capture"));
        }

        /// <summary>
        /// No mask means every cell in the box is captured.
        /// </summary>
        public void Begin(Vector3Int min, Vector3Int max, Vector3Int pivot) { Begin(min, max, pivot, null); }

        public void Begin(Vector3Int min, Vector3Int max, Vector3Int pivot, IReadOnlyList<bool> includedCells)
        {
            CheckThread();
            // Any previous capture is released and the counters are reset first, so a failed Begin
            // never leaves old state behind.
            Cancel();
            // Widths are computed in long so extreme bounds cannot overflow. For example, min.x
            // int.MinValue and max.x int.MaxValue give 2^32, which then fails the 64 limit.
            var widthLong = (long)max.x - min.x + 1;
            var heightLong = (long)max.y - min.y + 1;
            var depthLong = (long)max.z - min.z + 1;
            if (widthLong < 1 || heightLong < 1 || depthLong < 1 ||
                widthLong > 64 ||
                heightLong > 64 || depthLong > 64 ||
                pivot.x < min.x || pivot.y < min.y || pivot.z < min.z ||
                pivot.x > max.x || pivot.y > max.y || pivot.z > max.z)
                throw new ArgumentException("Bounds must be ordered, at most 64 cells per axis, and contain the pivot.");
            // At most 64 × 64 × 64 = 262144, so the cast to int is exact.
            _volume = (int)(widthLong * heightLong * depthLong);
            if (includedCells != null)
            {
                if (includedCells.Count != _volume) throw new ArgumentException("Selection mask has wrong length.", nameof(includedCells));
                // Rounds up to whole bytes. With a volume of 10 there are 2 bytes, and index 9
                // sets bit 1 of byte 1.
                var bytes = new byte[(_volume + 7) / 8];
                var included = 0;
                for (var index = 0; index < _volume; index++)
                    if (includedCells[index])
                    {
                        bytes[index >> 3] |= (byte)(1 << (index & 7));
                        included++;
                    }
                if (included == 0) throw new ArgumentException("Select at least one cell.", nameof(includedCells));
                // A mask that selects every cell is stored as null, so Included takes its short
                // path.
                _includedMask = included == _volume ? null : bytes;
            }
            _min = min;
            _max = max;
            _size = new Vector3Int((int)widthLong, (int)heightLong, (int)depthLong);
            _pivot = pivot;
            _world = _environment.world;
            _dimension = _activeDimension();
            Status = VoxelDesignCaptureStatus.Running;
            // From here on, failures report through Reject instead of throwing, so callers see
            // Status Rejected and an Error.
            if (!_environment.initialized || _world == null || !_dimension.IsValid) { Reject(min, default, "An initialized world and stable active dimension are required."); return; }
            _generator = _world.terrainGenerator;
            // Recorded so Fence can detect a change to terrain smoothing during the capture.
            _smoothTerrain = SmoothTerrain();
            // The key set rejects two bindings to the same content key, and the _mapping check
            // rejects two bindings to the same native index.
            var declarations = new HashSet<ContentKey>();
            foreach (var entry in _bindings)
            {
                ContentDeclaration declaration;
                try { declaration = _registry.GetDeclaration(entry.Content); }
                catch (ArgumentOutOfRangeException) { Reject(min, default, "Binding handle is absent from the frozen registry."); return; }
                var definition = entry.Definition;
                // Native indexes 0 to 2 are never accepted as bindings; Read treats them as the
                // empty range.
                if (declaration.Kind != ContentKind.StableRuntimeObject || definition == null || definition.index <= 2 ||
                    !Current(definition.index, definition) || !declarations.Add(declaration.Key) || _mapping.ContainsKey(definition.index))
                { Reject(min, declaration.Key, "Stale, duplicate or non-voxel native binding."); return; }
                _mapping.Add(definition.index, new Binding(declaration.Key, definition));
            }
            // Right shift by 4 is floor division by 16, also for negatives: -1 >> 4 is -1, so cell
            // -1 lies in chunk -1.
            var first = new ChunkCoord(min.x >> 4, min.y >> 4, min.z >> 4);
            var last = new ChunkCoord(max.x >> 4, max.y >> 4, max.z >> 4);
            var stride = last.X - first.X + 1;
            var layer = stride * (last.Y - first.Y + 1);
            // For example, min.x 10 and max.x 20 span chunks 0 and 1 on x, so stride is 2.
            _nativeChunks = new Voxel[layer * (last.Z - first.Z + 1)][];
            for (var chunkZ = first.Z; chunkZ <= last.Z; chunkZ++)
                for (var chunkY = first.Y; chunkY <= last.Y; chunkY++)
                    for (var chunkX = first.X; chunkX <= last.X; chunkX++)
                    {
                        var coord = new ChunkCoord(chunkX, chunkY, chunkZ);
                        var chunk = Lookup(coord);
                        // First cell of the box inside this chunk, reported as the error location
                        // if the chunk is not loaded.
                        var origin = new Vector3Int(Math.Max(min.x, chunkX * 16), Math.Max(min.y, chunkY * 16), Math.Max(min.z, chunkZ * 16));
                        if (!Loaded(chunk, coord)) { Reject(origin, default, "Region contains an unloaded or unpopulated chunk."); return; }
                        // The fence snapshots the chunk object, its voxel array, position, content
                        // version and store revision at Begin.
                        _chunks.Add(coord, new ChunkFence(chunk, _revisions.GetRevision(coord)));
                        // Same x-fastest, then y, then z order as in the loop, relative to the
                        // first chunk.
                        _nativeChunks[(chunkX - first.X) + stride * ((chunkY - first.Y) + (last.Y - first.Y + 1) * (chunkZ - first.Z))] = chunk.voxels;
                    }
            // Builder and comparer are created only after every chunk passed, so a rejected Begin
            // leaves them null.
            _observed = new CaptureBuffer<Voxel>(_volume);
            _builder = new VoxelDesignDocumentBuilder("capture", "capture", Point(_min), Point(_size), Point(_pivot), _packs);
            _comparer = new VoxelDesignNativeComparer(min.x, min.y, min.z, _size.x, _size.y, _size.z);
        }

        /// <summary>
        /// Returns the current status. Running with no progress means the frame budget was used up;
        /// the caller should call again on a later frame.
        /// </summary>
        public VoxelDesignCaptureStatus Step(int maximumCells)
        {
            CheckThread();
            if (maximumCells < 1) throw new ArgumentOutOfRangeException(nameof(maximumCells));
            // Ready, Rejected and Cancelled are returned unchanged, so extra calls do nothing.
            if (Status != VoxelDesignCaptureStatus.Running) return Status;
            var frame = _frameId();
            // A new frame id resets the budget; repeated calls in one frame share it.
            if (frame != _frame) { _frame = frame; _frameSpent = 0.0; }
            if (_frameSpent >= CellBudgetMilliseconds) return Status;
            var started = Stopwatch.GetTimestamp();
            // The last cell read and its key, reported if the builder later throws a validation
            // error. They start at the box minimum.
            var failed = _min;
            var failedKey = default(ContentKey);
            try
            {
                // A failed fence has already rejected the capture and released its state.
                if (!Fence()) return Status;
                var processed = Math.Min(maximumCells, MaxCellsPerStep);
                for (var iteration = 0; iteration < processed && CapturedCells < _volume; iteration++)
                {
                    // Checked before each cell, adding time already spent this frame, so a long
                    // run can stop part way and resume on the next call.
                    if (_frameSpent + Elapsed(started) >= CellBudgetMilliseconds) break;
                    var index = CapturedCells;
                    // Excluded cells still advance the buffer and the builder, so later indexes
                    // stay aligned with Cell.
                    if (!Included(index))
                    {
                        _observed.Add(default(Voxel));
                        _builder.AppendExcluded();
                        CapturedCells++;
                        continue;
                    }
                    var cell = Cell(index);
                    // Read returns false only after it has rejected, so Status is now Rejected.
                    if (!Read(cell, out var voxel, out var key)) return Status;
                    failed = cell;
                    failedKey = key;
                    _observed.Add(voxel);
                    if (voxel.hasContent)
                    {
                        var color = voxel.color;
                        // Alpha is always 255; the texture rotation is cast to a byte.
                        _builder.AppendCell(key, color.r, color.g, color.b, 255, (byte)voxel.GetTextureRotation());
                    }
                    else _builder.AppendEmpty();
                    CapturedCells++;
                }
                // Ready is set only when every cell is read and the fence still holds after the
                // last one.
                if (Fence() && CapturedCells == _volume) Status = VoxelDesignCaptureStatus.Ready;
                return Status;
            }
            catch (VoxelDesignValidationException exception)
            {
                Reject(failed, failedKey, exception.Message);
                return Status;
            }
            finally { _frameSpent += Elapsed(started); }
        }

        /// <summary>
        /// Returns null if rejected or cancelled, and throws if the capture is still Running.
        /// </summary>
        public VoxelDesignDocument Complete(string name, string category)
        {
            CheckThread();
            if (Status == VoxelDesignCaptureStatus.Rejected || Status == VoxelDesignCaptureStatus.Cancelled) return null;
            if (Status != VoxelDesignCaptureStatus.Ready) throw new InvalidOperationException("Capture is not ready.");
            var frame = _frameId();
            // If this frame already spent time, it returns null and leaves Status at Ready; a
            // later frame can call again.
            if (frame == _frame && _frameSpent > 0.0) return null;
            _frame = frame;
            _frameSpent = 0.0;
            var started = Stopwatch.GetTimestamp();
            try
            {
                if (!Fence()) return null;
                // Bindings are rechecked with the exhaustive micro test, which Read skips per
                // cell.
                foreach (var pair in _mapping)
                    if (!Current(pair.Key, pair.Value.Definition) || !pair.Value.Unchanged(true))
                    { Reject(_min, pair.Value.Key, "Native voxel binding or definition changed during capture."); return null; }
                // A non-negative result is treated as the index of a cell whose live voxel differs
                // from the buffered one.
                var difference = _comparer.Compare(_nativeChunks, _observed.Pages, _includedMask, true);
                if (difference >= 0)
                {
                    var cell = Cell(difference);
                    // Chunk-local index is x + 16z + 256y. Cell (17, 3, 2) lies in chunk (1, 0, 0)
                    // at index 1 + 32 + 768 = 801.
                    var nativeIndex = _chunks[Coord(cell)].Voxels[(cell.x & 15) + ((cell.z & 15) << 4) + ((cell.y & 15) << 8)].typeIndex;
                    var key = _mapping.TryGetValue(nativeIndex, out var binding) ? binding.Key : default(ContentKey);
                    Reject(cell, key, "Selected cell changed during capture.");
                    return null;
                }
                // Step checks payload maps only at the moment each cell is read, so all selected
                // cells are scanned again here.
                foreach (var pair in _chunks)
                {
                    var fence = pair.Value;
                    // Chunks with no microvoxels, properties or placeholders are skipped without a
                    // per-cell scan.
                    if (!HasAnyPayload(fence.Chunk)) continue;
                    var origin = new Vector3Int(pair.Key.X << 4, pair.Key.Y << 4, pair.Key.Z << 4);
                    // Loops are clipped to the part of the chunk inside the box. With origin.x 16,
                    // min.x 10 and max.x 20, x runs from 0 to 4.
                    for (var z = Math.Max(0, _min.z - origin.z); z <= Math.Min(15, _max.z - origin.z); z++)
                        for (var y = Math.Max(0, _min.y - origin.y); y <= Math.Min(15, _max.y - origin.y); y++)
                            for (var x = Math.Max(0, _min.x - origin.x); x <= Math.Min(15, _max.x - origin.x); x++)
                            {
                                var cx = origin.x + x - _min.x;
                                var cy = origin.y + y - _min.y;
                                var cz = origin.z + z - _min.z;
                                // Box-relative index in the same order as Cell, so the selection
                                // mask lines up.
                                if (!Included(cx + _size.x * (cy + _size.y * cz))) continue;
                                var nativeIndex = x + (z << 4) + (y << 8);
                                if (!HasPayload(fence.Chunk, nativeIndex)) continue;
                                var failedCell = origin + new Vector3Int(x, y, z);
                                var castId = fence.Voxels[nativeIndex].typeIndex;
                                var key = _mapping.TryGetValue(castId, out var binding) ? binding.Key : default(ContentKey);
                                Reject(failedCell, key, "Selected cell or unsupported payload changed during capture.");
                                return null;
                            }
                }
                // Final fence just before building, so nothing changed during the scans above.
                if (!Fence()) return null;
                try
                {
                    // The builder is completed only once and the result is cached; later calls
                    // reuse it and only apply the new name and category.
                    _prototype = _prototype ?? _builder.Complete();
                    return _prototype.WithMetadata(name, category);
                }
                catch (VoxelDesignValidationException exception)
                {
                    // A build failure is reported at the box minimum with no key.
                    Reject(_min, default, exception.Message);
                    return null;
                }
            }
            finally { _frameSpent += Elapsed(started); }
        }

        /// <summary>
        /// Works from any state; it clears the error and count as well as the per-capture objects.
        /// </summary>
        public void Cancel() { CheckThread(); Release(); Status = VoxelDesignCaptureStatus.Cancelled; Error = null; CapturedCells = 0; }

        /// <summary>
        /// Returns true when the cell can be captured, and false after rejecting. The key is found
        /// before the checks so errors can name it.
        /// </summary>
        private bool Read(Vector3Int cell, out Voxel voxel, out ContentKey key)
        {
            var fence = _chunks[Coord(cell)];
            var nativeIndex = (cell.x & 15) + ((cell.z & 15) << 4) + ((cell.y & 15) << 8);
            voxel = fence.Voxels[nativeIndex];
            key = default(ContentKey);
            if (voxel.hasContent && _mapping.TryGetValue(voxel.typeIndex, out var binding)) key = binding.Key;
            // Any microvoxel, property or placeholder entry at the cell rejects it, even for an
            // empty voxel.
            if (HasPayload(fence.Chunk, nativeIndex)) return Reject(cell, key, "Microvoxels, per-cell properties and placeholders are unsupported by design capture.");
            // Indexes up to 2 count as empty only if the index is not 1, opacity is 0 and no flags
            // are set.
            if (voxel.typeIndex <= 2)
                return (voxel.typeIndex != 1 && voxel.opaque == 0 && voxel.GetFlags() == 0) ||
                    Reject(cell, key, "Empty cell contains reserved or unsupported native state.");
            // Types 3 and up need a mapped binding whose definition is still registered and
            // unchanged since Begin.
            if (!_mapping.TryGetValue(voxel.typeIndex, out binding) || !Current(voxel.typeIndex, binding.Definition) || !binding.Unchanged())
                return Reject(cell, key, "No current frozen stable binding for the native voxel.");
            var definition = binding.Definition;
            // Accepted only for cube render types, non-dynamic definitions with an empty micro
            // template, no flags within mask 207, opacity equal to the definition's, and, under
            // smooth terrain, smooth geometry enabled.
            return (Cube(definition.renderType) && !definition.isDynamic &&
                binding.EmptyMicroTemplate && (voxel.GetFlags() & 207) == 0 && voxel.opaque == definition.opaque &&
                (!_smoothTerrain || definition.smoothGeometry == SmoothGeometryMode.Enabled)) ||
                Reject(cell, key, "Custom, micro, smooth, water, dynamic or altered-opacity voxel state is unsupported by design capture.");
        }
        /// <summary>
        /// True if the cell has an entry in any of the three per-cell maps of the chunk.
        /// </summary>
        private static bool HasPayload(VoxelChunk chunk, int nativeIndex)
        {
            var micro = chunk.microVoxels;
            // The microvoxel map is read under a lock on the map itself.
            if (micro != null) lock (micro) if (micro.ContainsKey(nativeIndex)) return true;
            return ((chunk.voxelsProperties != null && chunk.voxelsProperties.ContainsKey(nativeIndex)) ||
                (chunk.placeholders != null && chunk.placeholders.ContainsKey(nativeIndex)));
        }
        /// <summary>
        /// Like HasPayload, but true for a non-empty map at any index.
        /// </summary>
        private static bool HasAnyPayload(VoxelChunk chunk)
        {
            var micro = chunk.microVoxels;
            if (micro != null) lock (micro) if (micro.Count > 0) return true;
            return (chunk.voxelsProperties != null && chunk.voxelsProperties.Count > 0) ||
                (chunk.placeholders != null && chunk.placeholders.Count > 0);
        }

        /// <summary>
        /// Returns true if the world, dimension, generator, smoothing flag and every fenced chunk
        /// match Begin. Otherwise it rejects at the first box cell of the offending chunk.
        /// </summary>
        private bool Fence()
        {
            if (_environment == null || !_environment.initialized || _world == null || !ReferenceEquals(_environment.world, _world) ||
                _activeDimension() != _dimension || !ReferenceEquals(_world.terrainGenerator, _generator) || SmoothTerrain() != _smoothTerrain)
                return Reject(_min, default, "World, dimension or terrain configuration changed during capture.");
            foreach (var pair in _chunks)
            {
                var fence = pair.Value;
                var chunk = Lookup(pair.Key);
                if (!ReferenceEquals(chunk, fence.Chunk) || !Loaded(chunk, pair.Key) || !ReferenceEquals(chunk.voxels, fence.Voxels) ||
                    chunk.contentVersion != fence.Version ||
                    chunk.position.x != fence.Position.x || chunk.position.y != fence.Position.y || chunk.position.z != fence.Position.z ||
                    _revisions.GetRevision(pair.Key) != fence.Revision)
                    return Reject(new Vector3Int(Math.Max(_min.x, pair.Key.X * 16), Math.Max(_min.y, pair.Key.Y * 16), Math.Max(_min.z, pair.Key.Z * 16)), default,
                        "Chunk identity, data, population or revision changed during capture.");
            }
            return true;
        }
        /// <summary>
        /// True only when the definition sits at its own index in the environment's live table,
        /// within both its length and its count.
        /// </summary>
        private bool Current(ushort index, VoxelDefinition definition) =>
            definition != null && definition.index == index && _environment.voxelDefinitions != null &&
            index < _environment.voxelDefinitions.Length && index < _environment.voxelDefinitionsCount && ReferenceEquals(_environment.voxelDefinitions[index], definition);
        /// <summary>
        /// The chunk is looked up by the world position of its minimum corner.
        /// </summary>
        private VoxelChunk Lookup(ChunkCoord coord) => _environment.GetChunk(new Vector3d(coord.X * 16.0, coord.Y * 16.0, coord.Z * 16.0), false);
        /// <summary>
        /// A usable chunk is populated, holds 16^3 = 4096 voxels, and has a position that floors to
        /// the requested coordinate.
        /// </summary>
        private static bool Loaded(VoxelChunk chunk, ChunkCoord coord) =>
            chunk != null && chunk.isPopulated && chunk.voxels != null && chunk.voxels.Length == 4096 &&
            (int)Math.Floor(chunk.position.x / 16.0) == coord.X && (int)Math.Floor(chunk.position.y / 16.0) == coord.Y && (int)Math.Floor(chunk.position.z / 16.0) == coord.Z;
        private bool SmoothTerrain() => _generator is Terrain3DGenerator generator && generator.enableSmoothTerrain;
        private static bool Cube(RenderType type) => VoxelDesignGeometry.IsCube(type);
        private static bool EmptyMicroHeader(MicroVoxels micro) => VoxelDesignGeometry.HasEmptyMicroHeader(micro);
        private static bool CanonicalEmptyMicro(MicroVoxels micro) => VoxelDesignGeometry.HasCanonicalEmptyMicro(micro);
        private static ChunkCoord Coord(Vector3Int cell) => new ChunkCoord(cell.x >> 4, cell.y >> 4, cell.z >> 4);
        /// <summary>
        /// Index to world cell, x fastest. With size (4, 3, 2), index 17 gives x 1, y 4 % 3 = 1, z
        /// 17 / 12 = 1.
        /// </summary>
        private Vector3Int Cell(int index) => _min + new Vector3Int(index % _size.x, (index / _size.x) % _size.y, index / (_size.x * _size.y));
        private bool Included(int index) => _includedMask == null || (_includedMask[index >> 3] & (1 << (index & 7))) != 0;
        private static VoxelDesignPoint Point(Vector3Int point) => new VoxelDesignPoint(point.x, point.y, point.z);
        /// <summary>
        /// Stopwatch ticks converted to milliseconds.
        /// </summary>
        private static double Elapsed(long started) => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        private void CheckThread() { if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Capture must stay on its Unity owner thread."); }
        /// <summary>
        /// Always returns false, so callers can write return Reject(...) or use it after ||. Status
        /// and Error survive the Release.
        /// </summary>
        private bool Reject(Vector3Int cell, ContentKey key, string message) { Error = new VoxelDesignCaptureError(cell, key, message); Status = VoxelDesignCaptureStatus.Rejected; Release(); return false; }
        /// <summary>
        /// Drops all per-capture state but leaves Status, Error and CapturedCells to the caller.
        /// </summary>
        private void Release()
        {
            _observed = null; _builder = null; _prototype = null; _comparer = null; _nativeChunks = null;
            _includedMask = null;
            _mapping.Clear(); _chunks.Clear(); _world = null; _generator = null;
        }
        /// <summary>
        /// Append-only buffer in pages of 1024, with the last page trimmed. A capacity of 2500
        /// gives 3 pages, the last holding 452. Pages not yet reached stay null.
        /// </summary>
        private sealed class CaptureBuffer<T> : IReadOnlyList<T>
        {
            private const int PageSize = 1024;
            private readonly T[][] _pages; private readonly int _capacity;
            public CaptureBuffer(int capacity) { _capacity = capacity; _pages = new T[(capacity + PageSize - 1) / PageSize][]; }
            public int Count { get; private set; }
            public T[][] Pages => _pages;
            public T this[int index] { get { if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index)); return _pages[index / PageSize][index % PageSize]; } }
            public void Add(T value) { if (Count == _capacity) throw new InvalidOperationException("Capture buffer is full."); var page = Count / PageSize; var position = Count % PageSize; if (position == 0) _pages[page] = new T[Math.Min(PageSize, _capacity - Count)]; _pages[page][position] = value; Count++; }
            public IEnumerator<T> GetEnumerator() { for (var index = 0; index < Count; index++) yield return this[index]; }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
        /// <summary>
        /// Snapshot of one chunk at Begin, compared field by field in Fence.
        /// </summary>
        private sealed class ChunkFence
        {
            public readonly VoxelChunk Chunk; public readonly Voxel[] Voxels; public readonly int Version; public readonly uint Revision; public readonly Vector3d Position;
            public ChunkFence(VoxelChunk chunk, uint revision) { Chunk = chunk; Voxels = chunk.voxels; Position = chunk.position; Version = chunk.contentVersion; Revision = revision; }
        }
        /// <summary>
        /// Records the definition's render, smoothing, micro, dynamic and opacity state at Begin so
        /// Unchanged can detect later edits.
        /// </summary>
        private sealed class Binding
        {
            public readonly ContentKey Key; public readonly VoxelDefinition Definition;
            private readonly RenderType _render; private readonly SmoothGeometryMode _smooth; private readonly MicroVoxels _micro;
            private readonly ulong[] _microGrid;
            public readonly bool EmptyMicroTemplate;
            private readonly bool _dynamic; private readonly byte _opaque;
            public Binding(ContentKey key, VoxelDefinition definition)
            {
                Key = key; Definition = definition; _render = definition.renderType; _smooth = definition.smoothGeometry;
                _micro = definition.microVoxels; _microGrid = _micro?.gridData;
                // Computed once at Begin; Read requires it to be true.
                EmptyMicroTemplate = CanonicalEmptyMicro(_micro);
                _dynamic = definition.isDynamic; _opaque = definition.opaque;
            }
            /// <summary>
            /// When the template was empty, it also checks the micro header and grid array
            /// identity. exhaustiveMicro adds the full canonical-empty check used by Complete.
            /// </summary>
            public bool Unchanged(bool exhaustiveMicro = false) =>
                Definition != null && Definition.renderType == _render && Definition.smoothGeometry == _smooth && ReferenceEquals(Definition.microVoxels, _micro) &&
                Definition.isDynamic == _dynamic && Definition.opaque == _opaque && (!EmptyMicroTemplate || (
                    VoxelDesignCaptureSession.EmptyMicroHeader(_micro) && ReferenceEquals(_micro?.gridData, _microGrid) &&
                    (!exhaustiveMicro || VoxelDesignCaptureSession.CanonicalEmptyMicro(_micro))));
        }
    }
}
