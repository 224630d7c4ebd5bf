/*
 * Defines an immutable voxel design: a box-shaped region of 1 to 64 cells per axis with a name, a
 * category, sorted required-pack and palette keys, and a list of occupied cells. It also holds
 * masks that mark which cells are explicitly empty and which are included. The public constructor
 * copies and validates every input, sorts keys and cells into one canonical order, and records
 * whether any cell is excluded. VoxelDesignCodec depends on these invariants and reuses the static
 * helpers ValidateBounds, CellIndex, Failure and Utf8. The builder constructor and WithMetadata
 * take their lists from a completed builder or an existing document without re-checking them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Authoring
{
    /// <summary>
    /// Thrown for every rejected design, both when constructing a document and when decoding one.
    /// </summary>
    public sealed class VoxelDesignValidationException : Exception
    {
        public VoxelDesignValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// Used both for region bounds and for local cell coordinates, which CellIndex requires to lie
    /// between 0 and size - 1 on each axis.
    /// </summary>
    public readonly struct VoxelDesignPoint
    {
        public VoxelDesignPoint(int x, int y, int z) { X = x; Y = y; Z = z; }
        public int X { get; } public int Y { get; } public int Z { get; }
    }

    /// <summary>
    /// The constructor requires Voxel to appear in the document palette and Yaw to be a
    /// quarter-turn count from 0 to 3.
    /// </summary>
    public readonly struct VoxelDesignCell
    {
        public VoxelDesignCell(VoxelDesignPoint local, ContentKey voxel, byte r, byte g, byte b, byte a, byte yaw)
        {
            Local = local; Voxel = voxel; R = r; G = g; B = b; A = a; Yaw = yaw;
        }
        public VoxelDesignPoint Local { get; }
        public ContentKey Voxel { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        public byte Yaw { get; }
    }

    public sealed class VoxelDesignDocument
    {
        public const int MaxAxis = 64;
        /// <summary>
        /// Equals 64 × 64 × 64, the largest volume ValidateBounds allows.
        /// </summary>
        public const int MaxCells = 262144;
        /// <summary>
        /// Ceiling on the size of an encoded payload, including its 32-byte digest.
        /// </summary>
        public const int MaxEncodedBytes = 16777216;
        public const int MaxPalette = 4096;
        public const int MaxDependencies = 256;
        public const int MaxKeyBytes = 256;
        public const int MaxNameBytes = 256;
        public const int MaxCategoryBytes = 64;
        /// <summary>
        /// Strict UTF-8 with no byte-order mark: encoding a lone surrogate or decoding bad bytes
        /// throws instead of substituting characters.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Overload for designs with no excluded cells; it passes null as the included mask.
        /// </summary>
        public VoxelDesignDocument(
            string name,
            string category,
            VoxelDesignPoint origin,
            VoxelDesignPoint size,
            VoxelDesignPoint pivot,
            IReadOnlyList<ContentKey> requiredPacks,
            IReadOnlyList<ContentKey> palette,
            IReadOnlyList<VoxelDesignCell> cells,
            IReadOnlyList<bool> emptyCells)
            : this(name, category, origin, size, pivot, requiredPacks, palette, cells, emptyCells, null)
        {
        }

        /// <summary>
        /// Copies each input list, so later changes to the caller's collections cannot reach the
        /// document. It then checks that occupied cells and explicitly empty cells together cover
        /// the included cells exactly.
        /// </summary>
        public VoxelDesignDocument(
            string name,
            string category,
            VoxelDesignPoint origin,
            VoxelDesignPoint size,
            VoxelDesignPoint pivot,
            IReadOnlyList<ContentKey> requiredPacks,
            IReadOnlyList<ContentKey> palette,
            IReadOnlyList<VoxelDesignCell> cells,
            IReadOnlyList<bool> emptyCells,
            IReadOnlyList<bool> includedCells)
        {
            ValidateText(name, MaxNameBytes, "name"); ValidateText(category, MaxCategoryBytes, "category");
            int volume = ValidateBounds(origin, size, pivot);
            ContentKey[] orderedPacks = CopyKeys(requiredPacks, MaxDependencies, "required packs");
            ContentKey[] orderedPalette = CopyKeys(palette, MaxPalette, "palette");
            if (cells == null || cells.Count > volume || cells.Count < 0) throw Failure("Cell count exceeds region volume.");
            if (emptyCells == null || emptyCells.Count != volume) throw Failure("Explicit empty mask must cover exactly the region volume.");
            if (includedCells != null && includedCells.Count != volume) throw Failure("Included mask must cover exactly the region volume.");
            // includedCount starts at the volume and is recounted only when a mask is given. A
            // mask whose entries are all true still leaves HasExcludedCells false, so the document
            // encodes as version 1.
            int includedCount = volume;
            if (includedCells == null)
            {
                IncludedCells = AllIncluded(volume);
            }
            else
            {
                bool[] included = new bool[volume]; includedCount = 0;
                for (int index = 0; index < volume; index++)
                {
                    included[index] = includedCells[index];
                    if (included[index]) includedCount++;
                }
                if (includedCount == 0) throw Failure("Design must include at least one cell.");
                IncludedCells = Array.AsReadOnly(included);
            }
            HasExcludedCells = includedCount != volume;
            bool[] empty = new bool[volume]; int emptyCount = 0;
            for (int index = 0; index < volume; index++)
            {
                empty[index] = emptyCells[index];
                if (empty[index])
                {
                    // An explicit empty mark is allowed only on an included cell.
                    if (!IncludedCells[index]) throw Failure("Excluded cell overlaps the explicit empty mask at index " + index + ".");
                    emptyCount++;
                }
            }
            // The loop below checks that each cell lies in the region, is included, is not
            // repeated and is not marked empty. Together with those checks, this count equality
            // makes every included cell exactly one of occupied or empty. For example, 10 included
            // cells with 3 marked empty need exactly 7 cells.
            if (cells.Count + emptyCount != includedCount) throw Failure("Every included cell must be occupied or explicitly empty.");
            VoxelDesignCell[] ordered = new VoxelDesignCell[cells.Count];
            // used is tracked only for masked designs, where the palette may hold no unused key.
            // Unmasked designs may carry unused palette keys.
            HashSet<ContentKey> available = new HashSet<ContentKey>(orderedPalette), used = HasExcludedCells ? new HashSet<ContentKey>() : null;
            // alreadyCanonical stays true while local indices keep rising, which lets input that
            // is already in order skip the sort.
            bool[] occupied = new bool[volume]; bool alreadyCanonical = true; int lastIndex = -1;
            for (int index = 0; index < cells.Count; index++)
            {
                VoxelDesignCell cell = cells[index]; int localIndex = CellIndex(cell.Local, size);
                if (!IncludedCells[localIndex]) throw Failure("Occupied cell is excluded at index " + localIndex + ".");
                if (localIndex < lastIndex) alreadyCanonical = false;
                lastIndex = localIndex;
                if (occupied[localIndex]) throw Failure("Duplicate local cell at index " + localIndex + ".");
                occupied[localIndex] = true;
                if (empty[localIndex]) throw Failure("Occupied cell overlaps the explicit empty mask at index " + localIndex + ".");
                if (!available.Contains(cell.Voxel)) throw Failure("Cell uses a key absent from the stable palette.");
                used?.Add(cell.Voxel);
                if (cell.Yaw > 3) throw Failure("Yaw must be a quarter-turn value from 0 to 3.");
                ordered[index] = cell;
            }
            // used is a subset of the palette, so equal counts mean every palette key is used by
            // some cell.
            if (used != null && used.Count != orderedPalette.Length) throw Failure("Masked design palette must contain only keys used by included voxels.");
            // Sorts by CellIndex, with x varying fastest, then y, then z, which is the order
            // Decode requires.
            if (!alreadyCanonical)
                Array.Sort(ordered, (VoxelDesignCell left, VoxelDesignCell right) =>
                    CellIndex(left.Local, size).CompareTo(CellIndex(right.Local, size)));
            Name = name; Category = category; Origin = origin; Size = size; Pivot = pivot;
            RequiredPacks = Array.AsReadOnly(orderedPacks); Palette = Array.AsReadOnly(orderedPalette);
            Cells = Array.AsReadOnly(ordered); EmptyCells = Array.AsReadOnly(empty);
        }

        /// <summary>
        /// Takes the builder's completed collections as they are, with no revalidation; the builder
        /// must report Completed first.
        /// </summary>
        internal VoxelDesignDocument(VoxelDesignDocumentBuilder builder)
        {
            if (!builder.Completed) throw new InvalidOperationException("Builder must transfer completed ownership.");
            Name = builder.Name; Category = builder.Category; Origin = builder.Origin; Size = builder.Size; Pivot = builder.Pivot;
            RequiredPacks = builder.Packs; Palette = builder.CompletedPalette;
            Cells = builder.CompletedCells; EmptyCells = builder.CompletedEmpty;
            IncludedCells = builder.CompletedIncluded; HasExcludedCells = builder.HasExcludedCells;
        }

        /// <summary>
        /// Shares the source document's lists rather than copying them; only the name and category
        /// change.
        /// </summary>
        VoxelDesignDocument(string name, string category, VoxelDesignDocument source)
        {
            Name = name; Category = category; Origin = source.Origin; Size = source.Size; Pivot = source.Pivot;
            RequiredPacks = source.RequiredPacks; Palette = source.Palette;
            Cells = source.Cells; EmptyCells = source.EmptyCells;
            IncludedCells = source.IncludedCells; HasExcludedCells = source.HasExcludedCells;
        }

        public string Name { get; }
        public IReadOnlyList<bool> IncludedCells { get; }
        internal bool HasExcludedCells { get; }
        public string Category { get; }
        public VoxelDesignPoint Origin { get; }
        public VoxelDesignPoint Size { get; }
        public VoxelDesignPoint Pivot { get; }
        public IReadOnlyList<ContentKey> RequiredPacks { get; }
        public IReadOnlyList<ContentKey> Palette { get; }
        public IReadOnlyList<VoxelDesignCell> Cells { get; }
        public IReadOnlyList<bool> EmptyCells { get; }
        /// <summary>
        /// Computed on every access by encoding the whole document, so each read costs a full
        /// encode plus a hash.
        /// </summary>
        public string Digest { get { return VoxelDesignCodec.GetDigest(this); } }

        /// <summary>
        /// Validates only the new text; the bounds, keys, cells and masks are reused from this
        /// document.
        /// </summary>
        public VoxelDesignDocument WithMetadata(string name, string category)
        {
            ValidateText(name, MaxNameBytes, "name"); ValidateText(category, MaxCategoryBytes, "category");
            return new VoxelDesignDocument(name, category, this);
        }

        /// <summary>
        /// Returns a read-only view that reports true at every valid index without allocating an
        /// array the size of the volume.
        /// </summary>
        internal static IReadOnlyList<bool> AllIncluded(int volume)
        {
            return new UniformIncluded(volume);
        }

        /// <summary>
        /// Flattens a local coordinate with x varying fastest. For size (4,3,2), point (1,2,1)
        /// gives 1 + 4 × (2 + 3 × 1) = 21, and indices run from 0 to volume - 1.
        /// </summary>
        internal static int CellIndex(VoxelDesignPoint point, VoxelDesignPoint size)
        {
            if (point.X < 0 || point.Y < 0 || point.Z < 0 || point.X >= size.X || point.Y >= size.Y || point.Z >= size.Z)
                throw Failure("Cell coordinate is outside the design region.");
            return point.X + size.X * (point.Y + size.Y * point.Z);
        }

        /// <summary>
        /// Returns the volume, which cannot overflow because each axis is capped at 64.
        /// </summary>
        internal static int ValidateBounds(VoxelDesignPoint origin, VoxelDesignPoint size, VoxelDesignPoint pivot)
        {
            if (size.X < 1 || size.Y < 1 || size.Z < 1 || size.X > MaxAxis || size.Y > MaxAxis || size.Z > MaxAxis)
                throw Failure("Each region axis must be between 1 and 64.");
            ValidateAxis(origin.X, size.X, pivot.X); ValidateAxis(origin.Y, size.Y, pivot.Y); ValidateAxis(origin.Z, size.Z, pivot.Z);
            return size.X * size.Y * size.Z;
        }
        /// <summary>
        /// Computes the last coordinate in long so that a large origin cannot wrap. For example,
        /// origin -2 with length 4 ends at 1, so the pivot must lie between -2 and 1.
        /// </summary>
        static void ValidateAxis(int min, int length, int pivot)
        {
            long end = (long)min + length - 1L;
            if (end > int.MaxValue || pivot < min || pivot > end) throw Failure("Pivot must lie inside non-overflowing design bounds.");
        }
        /// <summary>
        /// The character-count pre-check is sound because each UTF-16 character produces at least
        /// one UTF-8 byte. Whitespace-only text is refused.
        /// </summary>
        internal static void ValidateText(string text, int maxBytes, string field)
        {
            if (text == null || text.Length > maxBytes || string.IsNullOrWhiteSpace(text))
                throw Failure("Invalid or oversized " + field + ".");
            try
            {
                if (Utf8.GetByteCount(text) > maxBytes) throw Failure("UTF-8 byte limit exceeded for " + field + ".");
            }
            catch (EncoderFallbackException) { throw Failure("Invalid Unicode in " + field + "."); }
        }
        /// <summary>
        /// Rejects invalid, oversized or repeated keys and returns a new array sorted by the key's
        /// own comparison, the ascending order ReadKeys checks.
        /// </summary>
        internal static ContentKey[] CopyKeys(IReadOnlyList<ContentKey> source, int maxCount, string field)
        {
            if (source == null || source.Count < 0 || source.Count > maxCount) throw Failure("Invalid count for " + field + ".");
            ContentKey[] result = new ContentKey[source.Count]; HashSet<ContentKey> unique = new HashSet<ContentKey>();
            for (int index = 0; index < result.Length; index++)
            {
                ContentKey key = source[index]; if (!key.IsValid) throw Failure("Invalid stable key in " + field + ".");
                ValidateText(key.Value, MaxKeyBytes, field);
                if (!unique.Add(key)) throw Failure("Duplicate stable key in " + field + ".");
                result[index] = key;
            }
            Array.Sort(result); return result;
        }
        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw Failure(...) and
        /// the compiler sees that the path ends.
        /// </summary>
        internal static VoxelDesignValidationException Failure(string message)
        {
            return new VoxelDesignValidationException(message);
        }

        sealed class UniformIncluded : IReadOnlyList<bool>
        {
            public UniformIncluded(int count) { Count = count; }
            public int Count { get; }
            public bool this[int index]
            {
                get
                {
                    // Casting to uint turns a negative index into a large value, so one comparison
                    // rejects both negative indices and those at or past Count.
                    if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException("index");
                    return true;
                }
            }
            public IEnumerator<bool> GetEnumerator()
            {
                for (int index = 0; index < Count; index++) yield return true;
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
